/*
 * Issues JWTs to clients that post a vault base URL, username and password as a form.
 * GenerateToken normalises the URL, fetches the user record through the HTTP helper, and returns
 * that record's JWT as is while it is unexpired and the password matches. Otherwise
 * AuthenticateUser reuses or renews the upstream vault or platform token, and GenerateJSONWebToken
 * signs a new HMAC-SHA256 JWT whose expiry follows that token. The user record, JWT included, is
 * serialised to JSON into the shared Program.SignedInUsers dictionary under a "url||username" key,
 * and new platform logins are also recorded in Program.ssPlatformMapping.
 */
using Delinea.Authentication;
using Delinea.Authentication.Model;
using DelineaCredentialCache.Extensions;
using DelineaCredentialCache.Filters;
using DelineaCredentialCache.HttpHelper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;

namespace DelineaCredentialCache.Controller
{
    [Route("api/token")]
    [ApiController]
    [Log]
    public class AuthenticationController : ControllerBase
    {
        private readonly ILogger<AuthenticationController> _logger;
        private readonly Delinea.Authentication.IAuthenticationService _authService;
        private readonly IHttpClientHelper _httpClientHelper;

        public AuthenticationController(ILogger<AuthenticationController> logger, Delinea.Authentication.IAuthenticationService authService, IHttpClientHelper httpClientHelper)
        {
            _logger = logger;
            _authService = authService;
            _httpClientHelper = httpClientHelper;
        }

        /// <summary>
        /// Generates a JWT token for a valid user.
        /// </summary>
        /// <param name="login">Login request containing BaseUrl, Username and Password.</param>
        /// <returns>A JWT token if authentication is successful.</returns>
        [AllowAnonymous]
        [HttpPost]
        [Consumes("application/x-www-form-urlencoded")]
        public async Task<IActionResult> GenerateToken([FromForm] LoginModel login)
        {
            _logger.CredentialCacheDebug($"GenerateToken called");
            if (login != null && !string.IsNullOrEmpty(login.BaseUrl) && !string.IsNullOrEmpty(login.Username) && !string.IsNullOrEmpty(login.Password))
            {
                login.BaseUrl = login.BaseUrl.EndsWith('/') ? login.BaseUrl : login.BaseUrl + "/";

                UserModel userModel = _httpClientHelper.GetUserData(login.BaseUrl, login.Username);

                // The stored JWT is handed out only when the posted password equals the stored one
                // and a token exists; any mismatch falls through to full authentication below.
                if (userModel != null && login.Password == userModel.Password && userModel.JwtToken != null)
                {
                    var handler = new JwtSecurityTokenHandler();
                    var jwt = handler.ReadJwtToken(userModel.JwtToken);

                    // ValidTo is in UTC, so it is compared with UtcNow; an expired token falls
                    // through to renewal.
                    if (DateTime.UtcNow < jwt.ValidTo)
                    {
                        _logger.CredentialCacheInformation("Returning cached token");
                        //token sharing
                        return Ok(new
                        {
                            jwtToken = jwt.RawData,
                            expiryDateTime = jwt.ValidTo
                        });
                    }
                }

                // AuthenticateUser yields either an IActionResult (400 or 401), passed straight
                // back, or a UserModel holding a usable upstream token.
                dynamic result = await AuthenticateUser(login, userModel);

                if (result is IActionResult)
                {
                    return (IActionResult)result;
                }

                // A null result here means the record lacked a URL or username or the signing key
                // is empty, which is answered with 401.
                dynamic token = GenerateJSONWebToken((UserModel)result);

                if (token != null)
                {
                    _logger.CredentialCacheInformation("Successfully generated token");
                    return Ok(token);
                }
                else
                {
                    _logger.CredentialCacheWarning("Failed to generate token");
                    return Unauthorized();
                }

            }
            else
            {
                _logger.CredentialCacheWarning("Invalid request body for GenerateToken");
                return BadRequest("Invalid Request Body");
            }
        }



        /// <summary>
        /// Signs a JWT for the user, stores it on the record, writes the record to SignedInUsers
        /// and returns an anonymous object with the raw token and its expiry, or null when a
        /// precondition fails.
        /// </summary>
        private object GenerateJSONWebToken(UserModel userInfo)
        {
            if (userInfo != null && !string.IsNullOrEmpty(userInfo.BaseUrl) && !string.IsNullOrEmpty(userInfo.Username))
            {
                string key = Program.JwtSigningKey;
                if (!string.IsNullOrEmpty(key))
                {
                    // Program.JwtSigningKey must be Base64 text; Convert.FromBase64String throws
                    // FormatException otherwise.
                    var securityKey = new SymmetricSecurityKey(Convert.FromBase64String(key));
                    var credentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);
                    // Subject carries the normalised base URL and unique_name the username; under
                    // the default inbound claim mapping these arrive as the NameIdentifier and
                    // Name claims that CredentialController reads. A fresh GUID as jti makes every
                    // token distinct.
                    var claims = new[]{
                               new Claim(JwtRegisteredClaimNames.Sub, userInfo.BaseUrl.EndsWith('/')? userInfo.BaseUrl : userInfo.BaseUrl + "/"),
                               new Claim(JwtRegisteredClaimNames.UniqueName, userInfo.Username),
                               new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                    };

                    // Non-platform tokens lapse 30 seconds before the upstream token: ExpiresIn
                    // 1200 gives now plus 1170 s. A null Token converts to 0, giving an expiry 30
                    // s in the past. Platform tokens take PTokenExpiry directly.
                    var tokenDescriptor = new SecurityTokenDescriptor
                    {
                        Subject = new ClaimsIdentity(claims),
                        Expires = !userInfo.IsPlatform  ?DateTime.UtcNow.AddSeconds(Convert.ToInt32(userInfo.Token?.ExpiresIn) - 30) : userInfo.PTokenExpiry,
                        SigningCredentials = credentials,
                    };
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var token = tokenHandler.CreateToken(tokenDescriptor);

                    if (token is not null)
                    {
                        // The whole record, with the new JWT, is serialised so the next
                        // GenerateToken call can find and reuse the token.
                        userInfo.JwtToken = tokenHandler.WriteToken(token);
                        string entry = JsonConvert.SerializeObject(userInfo);
                        // Platform records are keyed by vault URL, others by base URL; AddOrUpdate
                        // replaces any earlier entry for the same key.
                        if (userInfo.IsPlatform) { 
                            Program.SignedInUsers.AddOrUpdate(userInfo.VaultURL + "||" + userInfo.Username, entry, (k, e) =>
                            {
                                return entry;
                            });
                        }
                        else
                        {
                            Program.SignedInUsers.AddOrUpdate(userInfo.BaseUrl + "||" + userInfo.Username, entry, (k, e) =>
                            {
                                return entry;
                            });
                        }
                        return new
                        {
                            jwtToken = userInfo.JwtToken,
                            expiryDateTime = token.ValidTo
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the stored record unchanged while its upstream token is still valid and the
        /// password matches; otherwise calls the authentication service and builds or updates the
        /// record from its answer.
        /// </summary>
        private async Task<object> AuthenticateUser(LoginModel login, UserModel userModel)
        {
            if (login != null && !string.IsNullOrEmpty(login.BaseUrl) && !string.IsNullOrEmpty(login.Username) && !string.IsNullOrEmpty(login.Password))
            {
                if (userModel != null)
                {
                    if (userModel.IsPlatform)
                    {
                        // Platform reuse needs a matching password, a platform token and a
                        // PTokenExpiry still in the future.
                        if (login.Password == userModel.Password && userModel.PlatformToken != null && DateTime.UtcNow < userModel.PTokenExpiry)
                        {
                            return userModel;
                        }
                    }
                    else if (login.Password == userModel.Password && userModel.Token != null && DateTime.UtcNow < userModel.Token?.ExpiresTime)
                    {
                        return userModel;
                    }
                }

                AuthenticationModel authModel = new AuthenticationModel()
                {
                    UserName = login.Username,
                    Password = login.Password,
                    ServerURL = login.BaseUrl
                };

                // Upstream login with the posted credentials; success means a non-null result with
                // an empty Error.
                AuthenticationModel? result = await _authService.AuthenticateAsync(authModel);

                if (result is not null && string.IsNullOrEmpty(result.Error))
                {
                    if (result.IsPlatformLogin)
                    {
                        
                        // An existing record is updated in place with the new password, platform
                        // token and expiry.
                        if (userModel != null)
                        {
                            userModel.Password = login.Password;
                            userModel.PlatformToken = result.Token;
                            userModel.PTokenExpiry = result.TokenExpiration;
                        }
                        else
                        {
                            // Only new platform records add the server URL to vault URL mapping;
                            // AddOrUpdate overwrites any earlier mapping for the same key.
                            Program.ssPlatformMapping.AddOrUpdate(result.ServerURL + "||" + login.Username, result.VaultURL, (k, e) =>
                            {
                                return result.VaultURL;
                            });
                            userModel = new UserModel()
                            {
                                BaseUrl = login.BaseUrl,
                                Username = login.Username,
                                Password = login.Password,
                                PlatformToken = result.Token,
                                IsPlatform = true,
                                PTokenExpiry = result.TokenExpiration,
                                VaultURL = result.VaultURL
                            };
                        }

                        string entry = JsonConvert.SerializeObject(userModel);
                        // Stored here before a JWT exists; GenerateJSONWebToken later overwrites
                        // this entry with the version that carries the JWT.
                        Program.SignedInUsers.AddOrUpdate(result.VaultURL + "||" + userModel.Username, entry, (k, e) =>
                        {
                            return entry;
                        });
                    }
                    else
                    {
                        // Non-platform logins get their vault token through the helper, which
                        // receives the existing record (possibly null) and an empty domain when
                        // none was posted.
                        userModel = await _httpClientHelper.GetToken(login.BaseUrl, login.Username, login.Password, userModel, login.Domain ?? "");
                    }


                }
                else if (userModel != null && login.Password != userModel.Password)
                {
                    userModel = null;
                }

                // A null record gives 401 whose body is the upstream result, which may itself be
                // null.
                if (userModel == null)
                {
                    return Unauthorized(result);
                }
                return userModel;
            }
            else
            {
                return BadRequest("Invalid Request Body");
            }
        }
    }
}
