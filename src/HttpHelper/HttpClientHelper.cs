/*
 * Makes the secret server calls for a signed-in user. GetToken trades a user name and password for
 * an OAuth token and fills a UserModel. The GET helpers look the user up in Program's signed-in
 * maps and attach that user's bearer token. Platform users are resolved through ssPlatformMapping
 * to their vault URL, and their requests go to the vault with the platform token.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DelineaCredentialCache.HttpHelper
{
    /// <summary>
    /// Calls the secret server's REST API with the token of a signed-in user.
    /// </summary>
    public class HttpClientHelper : IHttpClientHelper
    {
        private readonly HttpClient _httpClient;

        public HttpClientHelper(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<UserModel> GetToken(string baseUrl, string userName, string password, UserModel userModel, string domain = "")
        {
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = userName,
                ["password"] = password
            };
            if (!string.IsNullOrEmpty(domain))
            {
                form["domain"] = domain;
            }

            // baseUrl must end in a slash, so a base ending in SecretServer/ gives
            // SecretServer/oauth2/token.
            var response = await PostTokenURI(new System.Uri(baseUrl + "oauth2/token"), form);
            if (!response.IsSuccessStatusCode)
            {
                // A refused sign-in yields null and leaves userModel untouched.
                return null;
            }

            var token = JsonConvert.DeserializeObject<TokenModel>(await response.Content.ReadAsStringAsync());
            // Absolute UTC expiry: expires_in 1200 gives twenty minutes from now.
            token.ExpiresTime = DateTime.UtcNow.AddSeconds(token.ExpiresIn);
            userModel ??= new UserModel();
            userModel.BaseUrl = baseUrl;
            userModel.Username = userName;
            userModel.Password = password;
            userModel.Token = token;
            return userModel;
        }

        public Task<HttpResponseMessage> PostTokenURI(System.Uri requestUri, Dictionary<string, string> httpContent)
        {
            return _httpClient.PostAsync(requestUri, new FormUrlEncodedContent(httpContent));
        }

        public Task<HttpResponseMessage> GetSecretById(int Id, string url, string username, string autoComment = "")
        {
            // The comment is escaped, so "nightly job" becomes ?autoComment=nightly%20job. An
            // empty comment adds no query.
            string query = string.IsNullOrEmpty(autoComment) ? "" : "?autoComment=" + System.Uri.EscapeDataString(autoComment);
            return GetWithUserToken($"api/v1/secrets/{Id}{query}", url, username);
        }

        public Task<HttpResponseMessage> GetSecretFileField(int id, string slugName, string url, string username)
        {
            return GetWithUserToken($"api/v1/secrets/{id}/fields/{slugName}", url, username);
        }

        public UserModel GetUserData(string baseUrl, string userName)
        {
            // A platform user is kept under its vault URL.
            if (Program.ssPlatformMapping.TryGetValue(baseUrl + "||" + userName, out string? vaultUrl))
            {
                baseUrl = vaultUrl;
            }
            // Returns null when nobody with that name signed in at the resolved URL. The stored
            // JSON is deserialized anew on each call.
            return Program.SignedInUsers.TryGetValue(baseUrl + "||" + userName, out string? entry) ? JsonConvert.DeserializeObject<UserModel>(entry) : null;
        }

        private async Task<HttpResponseMessage> GetWithUserToken(string path, string url, string username)
        {
            UserModel user = GetUserData(url, username);
            if (user == null)
            {
                // An unknown user gets a made-up 401 with no network call, and RefreshSecret
                // handles it like any other failed answer.
                return new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized);
            }

            // The path is appended directly, so the stored base or vault URL has to end in a
            // slash.
            var request = new HttpRequestMessage(HttpMethod.Get, (user.IsPlatform ? user.VaultURL : user.BaseUrl) + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", user.IsPlatform ? user.PlatformToken : user.Token?.AccessToken);
            return await _httpClient.SendAsync(request);
        }
    }
}
