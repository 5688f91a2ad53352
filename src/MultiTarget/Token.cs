using System.Security;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// An access or refresh token with its expiry
    /// </summary>
    public class Token
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="Token"/> class.
        /// </summary>
        /// <param name="rawToken">Raw token data</param>
        /// <param name="expiry">Token expiry</param>
        public Token(SecureString rawToken, Expiry expiry) {
            RawToken = rawToken;
            Expiry = expiry;
        }

        /// <summary>
        /// Raw token data
        /// </summary>
        public SecureString RawToken { get; }

        /// <summary>
        /// Token expiry
        /// </summary>
        public Expiry Expiry { get; }
    }
}
