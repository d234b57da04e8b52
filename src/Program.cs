/*
 * Starts the credential cache web service. It loads or creates the JWT signing key from the
 * content root's keys folder and registers JWT bearer authentication, the memory cache, data
 * protection, the HTTP helpers and the credential services. It then restores the secret cache from
 * its file before serving requests. The static members hold process-wide state: the configuration,
 * the logging switch and the signed-in user maps that HttpClientHelper reads.
 */
using System.Collections.Concurrent;
using Delinea.Authentication;
using DelineaCredentialCache.Filters;
using DelineaCredentialCache.HttpHelper;
using DelineaCredentialCache.SecretServer;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.IdentityModel.Tokens;

namespace DelineaCredentialCache
{
    public class Program
    {
        public static IConfiguration? configuration;
        public static string? JwtSigningKey;
        public static bool IsLogEnabled;

        /// <summary>
        /// Signed-in users as JSON UserModels, keyed "{BaseUrl or VaultURL}||{Username}".
        /// </summary>
        public static ConcurrentDictionary<string, string> SignedInUsers = new();

        /// <summary>
        /// "{platform URL}||{Username}" -> the vault URL of a platform user.
        /// </summary>
        public static ConcurrentDictionary<string, string> ssPlatformMapping = new();

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            string keysFolder = Path.Combine(builder.Environment.ContentRootPath, "keys");
            // The bearer options below decode this value from base64 into the symmetric signing
            // key.
            JwtSigningKey = JwtKeyManager.GetOrCreateSigningKey(keysFolder);

            builder.Services.AddControllers();
            builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                // The tokens AuthenticationController signs carry no issuer or audience.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = new SymmetricSecurityKey(Convert.FromBase64String(JwtSigningKey))
                };
            });
            builder.Services.AddMemoryCache();
            // Keys persist in the same keys folder as the cache file, so both survive a restart.
            builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(keysFolder));
            builder.Services.AddSingleton<IEncryptionService, DataProtectionEncryptionService>();
            builder.Services.AddHttpClient<IHttpClientHelper, HttpClientHelper>();
            builder.Services.AddHttpClient<IAuthenticationService, AuthenticationService>();
            builder.Services.Configure<CredSettings>(builder.Configuration.GetSection("CredSettings"));
            // Singleton, so one instance and its injected services serve every request as well as
            // the startup restore below.
            builder.Services.AddSingleton<ICredentialService, CredentialService>();
            builder.Services.AddSingleton<SecretCacheManager>();
            builder.Services.AddHostedService<CacheRefreshBackgroundService>();
            builder.Services.AddSwaggerGen(options => options.OperationFilter<ModifySwaggerOperationFilter>());

            var app = builder.Build();
            configuration = app.Configuration;
            IsLogEnabled = configuration.GetValue<bool>("CredSettings:EnableLogging");
            // Runs before app.Run, so requests arriving at start can already be answered from
            // restored entries.
            app.Services.GetRequiredService<ICredentialService>().ReadSecretCacheFromFile();

            app.UseSwagger();
            app.UseSwaggerUI();
            // Authentication has to come before authorization so that the bearer identity exists
            // when access is checked.
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            app.Run();
        }
    }
}
