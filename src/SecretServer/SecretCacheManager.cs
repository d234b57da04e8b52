/*
 * Finds every cached copy of a secret by scanning the whole memory cache, then refreshes each copy
 * through ICredentialService, one after another.
 */
using Microsoft.Extensions.Caching.Memory;

namespace DelineaCredentialCache.SecretServer
{
    /// <summary>
    /// Finds the cached copies of a secret that the server reports as changed and refreshes them.
    /// </summary>
    public class SecretCacheManager
    {
        private readonly IMemoryCache _cache;
        private readonly ICredentialService _credentialService;

        public SecretCacheManager(IMemoryCache cache, ICredentialService credentialService)
        {
            _cache = cache;
            _credentialService = credentialService;
        }

        public bool IsSecretCached(string secretId)
        {
            return CachedCopies(secretId).Any();
        }

        public async Task NotifySecretChangedAsync(string secretId)
        {
            foreach (var secret in CachedCopies(secretId))
            {
                // Each refresh also rewrites the cache file.
                await _credentialService.RefreshSecret(secret.Id, secret.BaseUrl, secret.UserName, secret.AutoComment);
            }
        }

        private IEnumerable<CachedSecret> CachedCopies(string secretId)
        {
            // Matches the id as text, so "01" finds nothing for id 1. One secret can have one copy
            // per base URL.
            return CachedSecret.InCache(_cache).Where(secret => secret.Id.ToString() == secretId);
        }
    }
}
