namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// State of an authorisation begun by <see cref="OAuthClientService.BeginAuthorisationAsync"/>,
    /// kept until <see cref="OAuthClientService.EndAuthorisationAsync"/> completes it
    /// </summary>
    public class AuthorisationState
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="AuthorisationState"/> class.
        /// </summary>
        /// <param name="startUrl">URL the browser opens to sign in</param>
        /// <param name="nonce">Nonce of the request</param>
        /// <param name="state">State of the request</param>
        /// <param name="codeVerifier">PKCE code verifier</param>
        /// <param name="redirectUri">URI the browser is sent back to</param>
        public AuthorisationState(string startUrl, string nonce, string state, string codeVerifier, string redirectUri) {
            StartUrl = startUrl;
            Nonce = nonce;
            State = state;
            CodeVerifier = codeVerifier;
            RedirectUri = redirectUri;
        }

        /// <summary>
        /// URL the browser opens to sign in
        /// </summary>
        public string StartUrl { get; }

        /// <summary>
        /// Nonce of the request
        /// </summary>
        public string Nonce { get; }

        /// <summary>
        /// State of the request
        /// </summary>
        public string State { get; }

        /// <summary>
        /// PKCE code verifier
        /// </summary>
        public string CodeVerifier { get; }

        /// <summary>
        /// URI the browser is sent back to
        /// </summary>
        public string RedirectUri { get; }
    }
}
