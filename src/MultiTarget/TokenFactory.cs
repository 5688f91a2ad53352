using System;
using System.Security;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Builds tokens whose Expiry is fixed at creation. Refresh tokens get DateTime.MaxValue.
    /// </summary>
    internal static class TokenFactory
    {
        /// <summary>
        /// Create a new access token
        /// </summary>
        /// <param name="rawToken">Source access token data</param>
        /// <param name="validFrom">Time when token was issued</param>
        /// <returns>Access token instance</returns>
        public static Token CreateAccessToken(SecureString rawToken, DateTime validFrom) {
            // ToUniversalTime treats an Unspecified kind as local time, so pass UTC or Local
            // values.
            return new Token(rawToken, new Expiry(validFrom.ToUniversalTime()));
        }

        /// <summary>
        /// Create a new refresh token
        /// </summary>
        /// <param name="rawToken">Source refresh token data</param>
        /// <returns>Refresh token instance</returns>
        public static Token CreateRefreshToken(SecureString rawToken) {
            // Refresh tokens have no explicit expiry
            return new Token(rawToken, new Expiry(DateTime.MaxValue));
        }
    }
}
