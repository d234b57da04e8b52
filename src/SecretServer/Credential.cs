namespace DelineaCredentialCache.SecretServer
{
    /// <summary>
    /// Represents a credential retrieved from the Secret Server.
    /// This model stores username and password information.
    /// </summary>
    public class Credential
    {
        /// <summary>
        /// Gets or sets the username associated with the credential.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password associated with the credential.
        /// </summary>
        public string Password { get; set; }
    }
}
