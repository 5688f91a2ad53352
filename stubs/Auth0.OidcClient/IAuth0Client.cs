// Stand-in for the IAuth0Client interface of the Auth0.OidcClient packages, which the package
// registry does not serve: only the members that Sage.CloudID.OAuthClient calls, written from
// those calls. The result types are the real ones of IdentityModel.OidcClient.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;

namespace Auth0.OidcClient
{
    /// <summary>
    /// Client of an Auth0 sign-in service.
    /// </summary>
    public interface IAuth0Client
    {
        /// <summary>
        /// Signs the user in, interactively, and returns the tokens issued.
        /// </summary>
        /// <param name="extraParameters">Extra parameters of the authorisation request, or null</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<LoginResult> LoginAsync(IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Prepares a sign-in that a browser elsewhere completes: the start URL and the state to keep.
        /// </summary>
        /// <param name="extraParameters">Extra parameters of the authorisation request, or null</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<AuthorizeState> PrepareLoginAsync(IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Completes a sign-in prepared by <see cref="PrepareLoginAsync"/> from the URL the browser was sent back to.
        /// </summary>
        /// <param name="data">The result URL</param>
        /// <param name="state">The state returned by <see cref="PrepareLoginAsync"/></param>
        /// <param name="extraParameters">Extra parameters of the token request, or null</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<LoginResult> ProcessResponseAsync(string data, AuthorizeState state, IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Exchanges a refresh token for a new access token.
        /// </summary>
        /// <param name="refreshToken">The refresh token</param>
        /// <param name="extraParameters">Extra parameters of the token request, or null</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the claims of the user an access token was issued to.
        /// </summary>
        /// <param name="accessToken">The access token</param>
        Task<UserInfoResult> GetUserInfoAsync(string accessToken);

        /// <summary>
        /// Ends the user's session.
        /// </summary>
        /// <param name="federated">True to also end the session at the federated identity provider</param>
        /// <param name="extraParameters">Extra parameters of the logout request, or null</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<BrowserResultType> LogoutAsync(bool federated = false, IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default);
    }
}
