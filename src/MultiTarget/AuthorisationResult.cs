namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Result of a successful authorisation
    /// </summary>
    public class AuthorisationResult
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="AuthorisationResult"/> class.
        /// </summary>
        /// <param name="accessToken">Access token</param>
        /// <param name="idToken">Identity token, or null</param>
        public AuthorisationResult(Token accessToken, IDToken idToken) {
            AccessToken = accessToken;
            IDToken = idToken;
        }

        /// <summary>
        /// Access token
        /// </summary>
        public Token AccessToken { get; }

        /// <summary>
        /// Identity token, or null when none was issued
        /// </summary>
        public IDToken IDToken { get; }
    }
}
