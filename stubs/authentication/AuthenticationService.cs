// Stand-in for the authentication library that AuthenticationController imports (not served by
// NuGet). It holds only the namespaces and members the controller uses. The service asks the given
// server URL for a platform sign-in (POST {ServerURL}platform/token, as the stand-in server in
// stubs/secret-server answers it): where the URL is no platform (404) it answers with no error and
// IsPlatformLogin false; where it is, it fills Token, TokenExpiration and VaultURL; on refused
// credentials or an unreachable server it fills Error.
using System.Net;
using System.Text.Json;
using Delinea.Authentication.Model;

namespace Delinea.Authentication.Model
{
    public class AuthenticationModel
    {
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? ServerURL { get; set; }
        public string? Error { get; set; }
        public bool IsPlatformLogin { get; set; }
        public string? Token { get; set; }
        public DateTime TokenExpiration { get; set; }
        public string? VaultURL { get; set; }
    }
}

namespace Delinea.Authentication
{
    public interface IAuthenticationService
    {
        Task<AuthenticationModel?> AuthenticateAsync(AuthenticationModel model);
    }

    public class AuthenticationService : IAuthenticationService
    {
        private readonly HttpClient _httpClient;

        public AuthenticationService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<AuthenticationModel?> AuthenticateAsync(AuthenticationModel model)
        {
            try
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["username"] = model.UserName ?? "",
                    ["password"] = model.Password ?? ""
                });
                var response = await _httpClient.PostAsync(model.ServerURL + "platform/token", form);
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return model;
                if (!response.IsSuccessStatusCode)
                {
                    model.Error = "Platform sign-in refused: " + (int)response.StatusCode;
                    return model;
                }

                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                model.IsPlatformLogin = true;
                model.Token = body.RootElement.GetProperty("access_token").GetString();
                model.TokenExpiration = DateTime.UtcNow.AddSeconds(body.RootElement.GetProperty("expires_in").GetInt32());
                model.VaultURL = body.RootElement.GetProperty("vault_url").GetString();
            }
            catch (Exception ex)
            {
                model.Error = ex.Message;
            }
            return model;
        }
    }
}
