using System;

namespace Sage.CloudID.OAuthClient.Tests
{
    /// <summary>
    /// Tokens for tests
    /// </summary>
    internal static class TestTokens
    {
        /// <summary>
        /// A token that expires in an hour
        /// </summary>
        public static Token Live(string raw) => new Token(raw.ToSecureString(), new Expiry(DateTime.UtcNow.AddHours(1)));

        /// <summary>
        /// A token that has expired
        /// </summary>
        public static Token Expired(string raw) => new Token(raw.ToSecureString(), new Expiry(DateTime.UtcNow.AddMinutes(-1)));
    }
}
