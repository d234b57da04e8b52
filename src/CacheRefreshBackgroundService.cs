/*
 * Runs a refresh pass as soon as the host starts it and then every ten minutes until the host
 * stops it. Each pass walks the secrets that CachedSecret.InCache finds in the shared memory cache
 * and asks the credential service to refresh each one. Refreshes run one at a time and block until
 * each finishes. Stopping during the delay cancels the wait, which ends ExecuteAsync.
 */
using DelineaCredentialCache.SecretServer;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;

namespace DelineaCredentialCache
{
    /// <summary>
    /// Background service that runs a cache refresh pass at a fixed interval.
    /// </summary>
    public class CacheRefreshBackgroundService : BackgroundService
    {
        private readonly ICredentialService _credentialService;
        private readonly IMemoryCache _cache;
        private readonly TimeSpan _refreshInterval = TimeSpan.FromMinutes(10);

        public CacheRefreshBackgroundService(ICredentialService credentialService, IMemoryCache cache)
        {
            _credentialService = credentialService;
            _cache = cache;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                RefreshCache();
                await Task.Delay(_refreshInterval, stoppingToken);
            }
        }

        private void RefreshCache()
        {
            foreach (var secret in CachedSecret.InCache(_cache))
            {
                // Blocks on each refresh, so one pass takes the sum of all the refresh times. An
                // exception thrown here leaves the loop in ExecuteAsync.
                _credentialService.RefreshSecret(secret.Id, secret.BaseUrl, secret.UserName, secret.AutoComment).GetAwaiter().GetResult();
            }
        }
    }
}
