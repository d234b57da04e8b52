/*
 * Contract for a secret cache: fetching a secret for a user, forcing a refresh, testing whether a
 * secret is cached for a base URL, and loading the cache from a file.
 */
using DelineaCredentialCache.SecretServer;
using System.Threading.Tasks;

namespace DelineaCredentialCache
{
    public interface ICredentialService
    {

        Task<CachedSecret> GetSecret(int id, string baseUrl, string userName, string autoComment = "");
        Task<CachedSecret> RefreshSecret(int id, string baseUrl, string userName, string autoComment = "");
        bool IsSecretCached(int id, string baseUrl);
        void ReadSecretCacheFromFile();
    }
}
