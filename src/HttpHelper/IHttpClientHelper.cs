/*
 * Contract for the HTTP calls the cache makes against the vault: getting a user token, posting to
 * a token URI, fetching a secret by ID or a single file field by slug, and looking up a stored
 * user record by base URL and username.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace DelineaCredentialCache.HttpHelper
{

    /// <summary>
    /// Interface for HttpClientHelper.
    /// </summary>
    public interface IHttpClientHelper
    {
        /// <summary>
        /// AuthenticationController passes the existing record, which may be null, and an empty
        /// domain when the login form has none.
        /// </summary>
        Task<UserModel> GetToken(string baseUrl, string userName, string password, UserModel userModel , string domain = "");
        Task<HttpResponseMessage> PostTokenURI(System.Uri requestUri, Dictionary<string, string> httpContent);
        Task<HttpResponseMessage> GetSecretById(int Id, string url, string username, string autoComment = "");
        Task<HttpResponseMessage> GetSecretFileField(int id, string slugName, string url, string username);
        UserModel GetUserData(string baseUrl, string userName);
    }

}
