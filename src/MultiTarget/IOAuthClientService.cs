using System.Threading;
using System.Threading.Tasks;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Provides authorisation for server runtimes, where a browser elsewhere completes the sign-in
    /// between the begin and end phases
    /// </summary>
    public interface IOAuthClientService
    {
        /// <summary>
        /// Begin an authorisation: an existing or refreshed token, or the state of a sign-in for a browser to complete
        /// </summary>
        /// <param name="clientFactory">Client factory</param>
        /// <param name="audience">Audience</param>
        /// <param name="options">Options of this request</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Result of this request, or null if the authorisation precondition aborted it</returns>
        Task<ServerAuthorisationResult> BeginAuthorisationAsync(IAuth0ClientFactory clientFactory, string audience, OAuthOptions options = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Complete an authorisation begun by <see cref="BeginAuthorisationAsync"/>
        /// </summary>
        /// <param name="clientFactory">Client factory</param>
        /// <param name="authorisationState">State from <see cref="BeginAuthorisationAsync"/></param>
        /// <param name="authorisationResultUrl">URL the browser was sent back to</param>
        /// <param name="audience">Audience</param>
        /// <param name="options">Options of this request</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>Result of this request, or null if the authorisation precondition aborted it</returns>
        Task<AuthorisationResult> EndAuthorisationAsync(IAuth0ClientFactory clientFactory, AuthorisationState authorisationState, string authorisationResultUrl, string audience, OAuthOptions options = null, CancellationToken cancellationToken = default(CancellationToken));
    }
}
