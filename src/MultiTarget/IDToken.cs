using System.Security.Claims;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// An identity token and the user it identifies
    /// </summary>
    public class IDToken
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="IDToken"/> class.
        /// </summary>
        /// <param name="identityToken">Raw identity token</param>
        public IDToken(string identityToken)
            : this(identityToken, null) {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="IDToken"/> class.
        /// </summary>
        /// <param name="identityToken">Raw identity token</param>
        /// <param name="user">The user the token identifies</param>
        public IDToken(string identityToken, ClaimsPrincipal user) {
            IdentityToken = identityToken;
            User = user;
        }

        /// <summary>
        /// Raw identity token
        /// </summary>
        public string IdentityToken { get; }

        /// <summary>
        /// The user the token identifies, or null when not known
        /// </summary>
        public ClaimsPrincipal User { get; }
    }
}
