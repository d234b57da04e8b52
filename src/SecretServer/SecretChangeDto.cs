namespace DelineaCredentialCache.SecretServer
{
    /// <summary>
    /// Body of api/secretchanged: the id of the secret that was updated.
    /// </summary>
    public class SecretChangeDto
    {
        public string? SecretId { get; set; }
    }
}
