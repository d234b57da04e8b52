namespace DelineaCredentialCache
{
    /// <summary>
    /// Interface for encryption services.
    /// </summary>
    public interface IEncryptionService
    {
        /// <summary>
        /// Ciphertext is carried as a string, and Decrypt takes Encrypt's output as is.
        /// </summary>
        string Encrypt(string plainText);
        string Decrypt(string cipherText);
    }
}
