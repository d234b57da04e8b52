/*
 * Settings holder for the token issuer, audience and lifetime, the credential cache expiry in
 * minutes, and the logging switch, path and frequency.
 */
namespace DelineaCredentialCache
{
    public class CredSettings
    {
        public string Issuer { get; set; }
        public string Audience { get; set; }
        public int ExpirationInMinutes { get; set; }
        public int CredCacheExpirationInMinutes { get; set; }
        public bool EnableLogging { get; set; }
        public string LogPath { get; set; }
        public string LogFrequency { get; set; }
    }
}
