using System.Security.Cryptography;

namespace DelineaCredentialCache
{
    /// <summary>
    /// Manages the HMAC signing key used for JWT token security.
    /// Generates a cryptographically random key on first startup and persists it
    /// to the keys directory. On subsequent restarts the same key is reloaded,
    /// so previously issued tokens remain valid.
    ///
    /// To provide your own key (e.g. Azure Key Vault, HSM):
    ///   Replace GetOrCreateSigningKey with a method that returns your Base64-encoded key.
    ///   Ensure the key is at least 256 bits (32 bytes) of random data.
    /// </summary>
    public static class JwtKeyManager
    {
        private static readonly object _lock = new();
        private static string? _cachedKey;

        /// <summary>
        /// Returns the Base64-encoded HMAC signing key.
        /// Generates and persists a new key if one does not already exist.
        /// Creates the keys directory if it does not exist.
        /// </summary>
        public static string GetOrCreateSigningKey(string keyDirectory)
        {
            // This fast path skips the lock once a key is cached. The second check inside the lock
            // stops two first callers from generating different keys.
            if (_cachedKey is not null)
                return _cachedKey;

            lock (_lock)
            {
                if (_cachedKey is not null)
                    return _cachedKey;

                // The file name is fixed. Removing the file yields a new key on the next start, so
                // previously issued tokens stop validating.
                var keyFile = Path.Combine(keyDirectory, "jwt-signing-key.bin");

                if (File.Exists(keyFile))
                {
                    // The stored raw bytes are used as they are, whatever their length.
                    var existing = File.ReadAllBytes(keyFile);
                    _cachedKey = Convert.ToBase64String(existing);
                    return _cachedKey;
                }

                // Generate a cryptographically random 32-byte (256-bit) key
                var keyBytes = RandomNumberGenerator.GetBytes(32);

                // The directory is created only when a new key has to be written.
                if (!Directory.Exists(keyDirectory))
                    Directory.CreateDirectory(keyDirectory);

                File.WriteAllBytes(keyFile, keyBytes);
                _cachedKey = Convert.ToBase64String(keyBytes);
                return _cachedKey;
            }
        }
    }
}
