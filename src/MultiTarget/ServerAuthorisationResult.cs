namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Result of <see cref="OAuthClientService.BeginAuthorisationAsync"/>: either an authorisation
    /// result, or the state of an authorisation that a browser must complete
    /// </summary>
    public class ServerAuthorisationResult
    {
        /// <summary>
        /// Authorisation result, when an existing or refreshed token was available
        /// </summary>
        public AuthorisationResult AuthorisationResult { get; set; }

        /// <summary>
        /// Authorisation state, when a browser must complete the authorisation
        /// </summary>
        public AuthorisationState AuthorisationState { get; set; }

        /// <summary>
        /// Checks the URL the browser is sent back to, before it is handed to <see cref="OAuthClientService.EndAuthorisationAsync"/>
        /// </summary>
        public AuthorisationResultUrlChecker AuthorisationResultUrlChecker { get; set; }
    }
}
