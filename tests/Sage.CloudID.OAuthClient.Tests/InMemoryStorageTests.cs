using System;
using Sage.CloudID.OAuthClient.Storage;
using Xunit;

namespace Sage.CloudID.OAuthClient.Tests
{
    /// <summary>
    /// Rules of <see cref="InMemoryOAuthAccessTokenStorage"/> and <see cref="InMemoryOAuthRefreshTokenStorage"/>
    /// </summary>
    public class InMemoryStorageTests
    {
        /// <summary>
        /// A storage under test, by name
        /// </summary>
        private static (Func<string, string, string, string, Token> read, Action<Token, string, string, string, string> store) Storage(string kind) {
            // Any kind other than "access" gives the refresh token storage.
            if (kind == "access") {
                var access = new InMemoryOAuthAccessTokenStorage();
                // Passing the methods as delegates lets both storages run through the same
                // assertions.
                return (access.Read, access.Store);
            }
            var refresh = new InMemoryOAuthRefreshTokenStorage();
            return (refresh.Read, refresh.Store);
        }

        /// <summary>
        /// A token is found only under its own client ID, scope, audience and partition
        /// </summary>
        [Theory]
        [InlineData("access")]
        [InlineData("refresh")]
        public void TokenIsFoundOnlyUnderItsOwnKey(string kind) {
            var (read, store) = Storage(kind);
            // The client ID differs per kind and per test, so each case reads only what it stored.
            string clientID = "memory-key-" + kind;
            Token token = TestTokens.Live("secret");
            store(token, clientID, "scope", "aud", "Partition");

            // Keys are trimmed and the partition is matched lower-cased, so " id", "scope " and
            // "partition" find what was stored under "Partition". Assert.Same shows the stored
            // instance itself is returned.
            Assert.Same(token, read(" " + clientID, "scope ", "aud", "partition"));
            Assert.Null(read(clientID + "x", "scope", "aud", "partition"));
            Assert.Null(read(clientID, "other", "aud", "partition"));
            Assert.Null(read(clientID, "scope", "other", "partition"));
            Assert.Null(read(clientID, "scope", "aud", "other"));
            // A null partition is not a wildcard; it differs from a named one.
            Assert.Null(read(clientID, "scope", "aud", null));
        }

        /// <summary>
        /// An expired token is not kept, and storing null removes the stored token
        /// </summary>
        [Theory]
        [InlineData("access")]
        [InlineData("refresh")]
        public void ExpiredOrNullTokenRemovesStoredOne(string kind) {
            var (read, store) = Storage(kind);
            string clientID = "memory-remove-" + kind;
            store(TestTokens.Live("first"), clientID, "scope", "aud", null);
            // Storing an expired token removes the live one before it rather than being ignored.
            store(TestTokens.Expired("second"), clientID, "scope", "aud", null);
            Assert.Null(read(clientID, "scope", "aud", null));

            store(TestTokens.Live("third"), clientID, "scope", "aud", null);
            store(null, clientID, "scope", "aud", null);
            Assert.Null(read(clientID, "scope", "aud", null));
        }
    }
}
