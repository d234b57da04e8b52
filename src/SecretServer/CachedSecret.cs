using Microsoft.Extensions.Caching.Memory;

namespace DelineaCredentialCache.SecretServer
{
    /// <summary>
    /// A secret as the cache keeps it: its fields by slug, and what a refresh needs to fetch it again.
    /// </summary>
    public class CachedSecret
    {
        public int Id { get; set; }
        public string BaseUrl { get; set; } = "";
        public string UserName { get; set; } = "";
        public string AutoComment { get; set; } = "";
        public DateTime ExpiresAt { get; set; }
        public Dictionary<string, string?> Fields { get; set; } = new();

        /// <summary>
        /// The secrets held in the cache now.
        /// </summary>
        public static List<CachedSecret> InCache(IMemoryCache cache)
        {
            return ((MemoryCache)cache).Keys.Select(key => cache.Get(key)).OfType<CachedSecret>().ToList();
        }
    }
}
