using System.Threading;
using System.Threading.Tasks;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Provides authorisation for use of APIs by native desktop and mobile applications
    /// </summary>
    public interface IOAuth
    {
        /// <summary>
        /// Perform a full authorisation request: an existing token, a refresh or a new sign-in
        /// </summary>
        /// <param name="clientFactory">Client factory</param>
        /// <param name="audience">Audience</param>
        /// <param name="options">Options of this request</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Result of this request</returns>
        Task<AuthorisationResult> AuthoriseAsync(IAuth0ClientFactory clientFactory, string audience, OAuthOptions options = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Fetch user information with an access token
        /// </summary>
        /// <param name="clientFactory">Client factory</param>
        /// <param name="accessToken">Access token</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Result of this request</returns>
        Task<UserInfoResult> GetUserInfoAsync(IAuth0ClientFactory clientFactory, Token accessToken, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Log out the current session
        /// </summary>
        /// <param name="clientFactory">Client factory</param>
        /// <param name="federated">If true, also logs out from the federated identity provider</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Result of the logout</returns>
        Task<LogoutResult> LogoutAsync(IAuth0ClientFactory clientFactory, bool federated = false, CancellationToken cancellationToken = default);
    }
}
