using Newtonsoft.Json;

namespace DelineaCredentialCache
{
    /// <summary>
    /// A signed-in user, kept as JSON in Program.SignedInUsers under "{BaseUrl or VaultURL}||{Username}".
    /// </summary>
    public class UserModel
    {
        public string? BaseUrl { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? JwtToken { get; set; }
        public TokenModel? Token { get; set; }
        public bool IsPlatform { get; set; }
        public string? PlatformToken { get; set; }
        public DateTime PTokenExpiry { get; set; }
        public string? VaultURL { get; set; }
    }

    /// <summary>
    /// The secret server's answer to oauth2/token.
    /// </summary>
    public class TokenModel
    {
        [JsonProperty("access_token")]
        public string? AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        public DateTime ExpiresTime { get; set; }
    }
}
