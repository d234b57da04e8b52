using Microsoft.AspNetCore.DataProtection;

namespace DelineaCredentialCache
{
    /// <summary>
    /// Encrypts and decrypts sensitive credential data using the ASP.NET Core
    /// Data Protection stack. Encryption keys are managed automatically —
    /// no manual key configuration is required.
    ///
    /// To provide your own key (e.g. Azure Key Vault, HSM):
    ///   Replace this implementation with one that uses AES-256-GCM directly,
    ///   and register it in Program.cs instead.
    /// </summary>
    public class DataProtectionEncryptionService : IEncryptionService
    {
        private readonly IDataProtector _protector;

        public DataProtectionEncryptionService(IDataProtectionProvider provider)
        {
            // The purpose string isolates these payloads from other protectors. Changing it makes
            // every previously protected value undecryptable.
            _protector = provider.CreateProtector("DelineaCredentialCache.SensitiveData.v1");
        }

        public string Encrypt(string plainText)
        {
            // Whitespace-only input is rejected as well as null and empty.
            if (string.IsNullOrWhiteSpace(plainText))
                throw new ArgumentException("Plain text cannot be null or empty.");

            return _protector.Protect(plainText);
        }

        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrWhiteSpace(cipherText))
                throw new ArgumentException("Cipher text cannot be null or empty.");

            // Unprotect throws CryptographicException for tampered input or input protected under
            // another key ring or purpose.
            return _protector.Unprotect(cipherText);
        }
    }
}
