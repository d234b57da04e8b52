/*
 * Serves secrets from the in-memory cache and goes to the secret server on a miss: GetSecret
 * answers a cached entry or calls RefreshSecret, which fetches the secret through
 * IHttpClientHelper, caches it until its ExpiresAt and rewrites the encrypted file holding every
 * cached secret. When a fetch fails, RefreshSecret returns whatever copy the cache still holds, or
 * null. Program calls ReadSecretCacheFromFile once at startup to refill the cache from that file.
 */
using DelineaCredentialCache.Extensions;
using DelineaCredentialCache.HttpHelper;
using DelineaCredentialCache.SecretServer;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DelineaCredentialCache
{
    /// <summary>
    /// Fetches secrets from the secret server, keeps them in the memory cache, and keeps a copy of
    /// the cache in a file under the keys folder, encrypted with IEncryptionService.
    /// </summary>
    public class CredentialService : ICredentialService
    {
        /// <summary>
        /// Static, so every CredentialService instance in the process writes the cache file one at
        /// a time.
        /// </summary>
        private static readonly object _fileLock = new();
        private readonly IHttpClientHelper _httpClientHelper;
        private readonly IMemoryCache _cache;
        private readonly IEncryptionService _encryptionService;
        private readonly ILogger<CredentialService> _logger;
        private readonly CredSettings _settings;
        private readonly string _cacheFile;

        public CredentialService(IHttpClientHelper httpClientHelper, IMemoryCache cache, IEncryptionService encryptionService, ILogger<CredentialService> logger, IOptions<CredSettings> settings, IHostEnvironment environment)
        {
            _httpClientHelper = httpClientHelper;
            _cache = cache;
            _encryptionService = encryptionService;
            _logger = logger;
            _settings = settings.Value;
            _cacheFile = Path.Combine(environment.ContentRootPath, "keys", "secret-cache.dat");
        }

        public async Task<CachedSecret> GetSecret(int id, string baseUrl, string userName, string autoComment = "")
        {
            // One lookup, so an entry that expires in between is not answered as null.
            if (_cache.TryGetValue(CacheKey(id, baseUrl), out CachedSecret? cached))
            {
                _logger.CredentialCacheDebug($"Secret {id} answered from the cache");
                return cached!;
            }
            return await RefreshSecret(id, baseUrl, userName, autoComment);
        }

        public async Task<CachedSecret> RefreshSecret(int id, string baseUrl, string userName, string autoComment = "")
        {
            try
            {
                var response = await _httpClientHelper.GetSecretById(id, baseUrl, userName, autoComment);
                if (response.IsSuccessStatusCode)
                {
                    // Expiry is fixed at fetch time: with CredCacheExpirationInMinutes at 30, a
                    // secret fetched at 10:00 UTC lives until 10:30 UTC, both in the cache and in
                    // the file.
                    var secret = new CachedSecret { Id = id, BaseUrl = baseUrl, UserName = userName, AutoComment = autoComment, ExpiresAt = DateTime.UtcNow.AddMinutes(_settings.CredCacheExpirationInMinutes) };
                    // A body without items yields a secret with no fields, and that secret is
                    // still cached.
                    foreach (var item in JObject.Parse(await response.Content.ReadAsStringAsync())["items"] ?? new JArray())
                    {
                        string slug = (string)item["slug"];
                        if ((bool?)item["isFile"] == true)
                        {
                            var file = await _httpClientHelper.GetSecretFileField(id, slug, baseUrl, userName);
                            // File fields need a second request. A failed one throws, so the whole
                            // refresh falls back to the cached copy and nothing new is stored.
                            secret.Fields[slug] = await file.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
                        }
                        else
                        {
                            secret.Fields[slug] = (string)item["itemValue"];
                        }
                    }

                    // Absolute expiry at ExpiresAt. The entry is set before the file is written so
                    // that the file includes it.
                    _cache.Set(CacheKey(id, baseUrl), secret, secret.ExpiresAt);
                    WriteSecretCacheToFile();
                    return secret;
                }
                _logger.CredentialCacheWarning($"Secret server answered {(int)response.StatusCode} for secret {id}");
            }
            catch (Exception ex)
            {
                _logger.CredentialCacheError($"Could not fetch secret {id}", ex);
            }
            // The server failed: keep the cached copy, if there is one.
            return _cache.Get<CachedSecret>(CacheKey(id, baseUrl));
        }

        public bool IsSecretCached(int id, string baseUrl)
        {
            return _cache.TryGetValue(CacheKey(id, baseUrl), out CachedSecret _);
        }

        public void ReadSecretCacheFromFile()
        {
            if (!File.Exists(_cacheFile))
            {
                return;
            }
            try
            {
                // A failed decryption, bad JSON or a file that decodes to null all end in the
                // catch below and add nothing to the cache.
                var secrets = JsonConvert.DeserializeObject<List<CachedSecret>>(_encryptionService.Decrypt(File.ReadAllText(_cacheFile)));
                // Entries already past ExpiresAt are dropped, and the rest keep their original
                // expiry rather than a fresh one.
                foreach (var secret in secrets.Where(secret => secret.ExpiresAt > DateTime.UtcNow))
                {
                    _cache.Set(CacheKey(secret.Id, secret.BaseUrl), secret, secret.ExpiresAt);
                }
            }
            catch (Exception ex)
            {
                _logger.CredentialCacheError("Could not read the secret cache file", ex);
            }
        }

        private void WriteSecretCacheToFile()
        {
            lock (_fileLock)
            {
                // Replaces the whole file with every CachedSecret in the cache at this moment,
                // whatever its base URL.
                File.WriteAllText(_cacheFile, _encryptionService.Encrypt(JsonConvert.SerializeObject(CachedSecret.InCache(_cache))));
            }
        }

        /// <summary>
        /// For base URL u and id 1 the key is u followed by "||1". The user name is not part of it,
        /// so users reading the same secret at the same base URL share one entry.
        /// </summary>
        private static string CacheKey(int id, string baseUrl)
        {
            return baseUrl + "||" + id;
        }
    }
}
