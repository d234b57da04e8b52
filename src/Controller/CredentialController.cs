/*
 * Returns secret fields to callers holding a JWT from the token endpoint. GetCredentials takes the
 * vault base URL and username from the token's NameIdentifier and Name claims, passes them with
 * the secret ID and optional autoComment to ICredentialService.GetSecret, and sends back only the
 * Fields of the result.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DelineaCredentialCache.Filters;
using DelineaCredentialCache.Extensions;
using System.Security.Claims;
using System;

namespace DelineaCredentialCache.Controller
{
    [Authorize]
    [ApiController]
    [Log]
    [Route("api/credential")]
    public class CredentialController : ControllerBase
    {
        private readonly ILogger<CredentialController> _logger;
        private readonly ICredentialService _credentialService;

        public CredentialController(ILogger<CredentialController> logger, ICredentialService credentialService)
        {
            _logger = logger;
            _credentialService = credentialService;

        }

        /// <summary>
        /// Gets secret information for a given secret ID.
        /// </summary>
        /// <param name="id">The ID of the secret to retrieve.</param>
        /// <param name="autoComment">The auto-comment for the request.</param>
        /// <returns>The secret information if found, otherwise 404.</returns>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetCredentials(int id, [FromQuery] string autoComment = "")
        {
            _logger.CredentialCacheDebug($"GetCredentials called for ID: {id}");

            // Both claims must be present and non-empty; a token that passed [Authorize] but lacks
            // either one still gets 401.
            if (HttpContext.User.Identity is ClaimsIdentity identity && !string.IsNullOrEmpty(identity.FindFirst(ClaimTypes.NameIdentifier)?.Value) && !string.IsNullOrEmpty(identity.FindFirst(ClaimTypes.Name)?.Value))
            {
                string baseUrl = identity.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? string.Empty;
                string userName = identity.FindFirst(ClaimTypes.Name)?.Value ?? string.Empty;
               
                _logger.CredentialCacheDebug($"User '{userName}' requesting credentials for secret ID: {id}");

                // The service receives the caller's identity from the token, not from the request,
                // so a caller asks for a secret only as the user named in its JWT.
                var result = await _credentialService.GetSecret(id, baseUrl, userName, autoComment);

                // A null result from the service is reported as 404.
                if (result == null)
                {
                    _logger.CredentialCacheWarning($"Credentials not found for secret ID: {id}");
                    return NotFound();
                }

                _logger.CredentialCacheInformation($"Successfully retrieved credentials for secret ID: {id}");
                // Only the Fields collection is serialised; the rest of the cached secret stays on
                // the server.
                return Ok(result.Fields);
            }

            _logger.CredentialCacheWarning("Unauthorized access attempt to GetCredentials");
            return Unauthorized();
        }

    }
}
