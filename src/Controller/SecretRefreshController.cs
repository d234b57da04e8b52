/*
 * Accepts notices that a secret changed, given as a JSON body with a string secretId such as {
 * "secretId": "123" }. Secret IDs that are not cached are acknowledged with 202 and nothing else
 * happens; cached ones are handed to SecretCacheManager.NotifySecretChangedAsync and also answered
 * with 202.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DelineaCredentialCache.SecretServer;
using System.Security.Claims;
using DelineaCredentialCache.Filters;
using DelineaCredentialCache.Extensions;

namespace DelineaCredentialCache.Controller
{
    // The secretId of the secret that was updated.
    //Example: { "secretId": "123" }

    [ApiController]
    [Authorize]
    [Log]
    [Route("api/secretchanged")]
    public class SecretRefreshController : ControllerBase
    {
        private readonly ILogger<SecretRefreshController> _logger;
        private readonly SecretCacheManager _cacheManager;

        public SecretRefreshController(ILogger<SecretRefreshController> logger, SecretCacheManager cacheManager)
        {
            _logger = logger;
            _cacheManager = cacheManager;
        }

        [HttpPost]
        public async Task<IActionResult> SecretChanged([FromBody] SecretChangeDto dto)
        {
            _logger.CredentialCacheDebug("SecretChanged called for secret ID: " + dto.SecretId);

            // A null or empty secretId is rejected with 400 before the cache is touched.
            if (string.IsNullOrEmpty(dto.SecretId))
            {
                _logger.CredentialCacheWarning("SecretChanged called with invalid secretId");
                return BadRequest("Invalid secretId");
            }

            // The cache is checked first so only secrets already held trigger a refresh.
            if (!_cacheManager.IsSecretCached(dto.SecretId))
            {
                _logger.CredentialCacheInformation("Secret ID " + dto.SecretId + " is not cached. Skipping refresh.");
                return Accepted(new { message = "Secret not cached", secretId = dto.SecretId });
            }

            // The notification is awaited before the response is sent, and the reply still uses
            // 202 Accepted rather than 200.
            await _cacheManager.NotifySecretChangedAsync(dto.SecretId);

            
            _logger.CredentialCacheInformation("Secret change notification accepted for secret ID: " + dto.SecretId);

            return Accepted(new { message = "Secret refresh queued", secretId = dto.SecretId });
        }
    }
}
