namespace DelineaCredentialCache
{
    /// <summary>
    /// Sign-in form of api/token.
    /// </summary>
    public class LoginModel
    {
        public string? BaseUrl { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? Domain { get; set; }
    }
}
