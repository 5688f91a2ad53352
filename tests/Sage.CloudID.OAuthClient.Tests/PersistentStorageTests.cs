using System;
using System.IO;
using System.Linq;
using Sage.CloudID.OAuthClient.Storage;
using Xunit;

namespace Sage.CloudID.OAuthClient.Tests
{
    /// <summary>
    /// Encrypted refresh token storage on disk, as <see cref="LowLevel.OAuthLowLevel"/> uses it
    /// </summary>
    public class PersistentStorageTests : TemporaryFolderTest
    {
        /// <summary>
        /// A stored token is read back by a new instance, encrypted on disk, seen only under its own
        /// audience and partition, and removed by Clear, ClearAll, an expired token or null
        /// </summary>
        [Fact]
        public void StoresEncryptedTokensPerAudienceAndPartition() {
            const string clientID = "persistent-folder";
            new PersistentOAuthRefreshTokenStorage(Folder).Store(TestTokens.Live("refresh-secret"), clientID, "scope", "aud", "one");
            var storage = new PersistentOAuthRefreshTokenStorage(Folder);

            Assert.Equal("refresh-secret", storage.Read(clientID, "scope", "aud", "One").RawToken.FromSecureString());
            Assert.DoesNotContain(Directory.GetFiles(Folder, "*", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains("refresh-secret"));
            Assert.Null(storage.Read(clientID, "scope", "other", "one"));
            Assert.Null(storage.Read(clientID, "scope", "aud", "two"));

            storage.Clear(clientID, "scope", "aud", "one");
            Assert.Null(storage.Read(clientID, "scope", "aud", "one"));

            storage.Store(TestTokens.Live("a"), clientID, "scope", "aud", "one");
            storage.Store(TestTokens.Expired("b"), clientID, "scope", "aud", "one");
            Assert.Null(storage.Read(clientID, "scope", "aud", "one"));
            storage.Store(TestTokens.Live("c"), clientID, "scope", "aud", "one");
            storage.Store(null, clientID, "scope", "aud", "one");
            Assert.Null(storage.Read(clientID, "scope", "aud", "one"));

            storage.Store(TestTokens.Live("d"), clientID, "scope", "aud", "one");
            storage.Store(TestTokens.Live("e"), clientID, "scope", "aud", "two");
            storage.ClearAll(clientID);
            Assert.Null(storage.Read(clientID, "scope", "aud", "one"));
            Assert.Null(storage.Read(clientID, "scope", "aud", "two"));
        }

        /// <summary>
        /// With no folder, tokens are kept in isolated storage
        /// </summary>
        [Fact]
        public void StoresTokensInIsolatedStorage() {
            const string clientID = "persistent-isolated";
            new PersistentOAuthRefreshTokenStorage().Store(TestTokens.Live("isolated-secret"), clientID, "scope", "aud");
            var storage = new PersistentOAuthRefreshTokenStorage();
            try {
                Assert.Equal("isolated-secret", storage.Read(clientID, "scope", "aud").RawToken.FromSecureString());
                storage.ClearAll(clientID);
                Assert.Null(storage.Read(clientID, "scope", "aud"));
            }
            finally {
                storage.ClearAll(clientID);
            }
        }

        /// <summary>
        /// A damaged key file makes Read of a token stored before fail
        /// </summary>
        [Fact]
        public void DamagedKeyFileFailsRead() {
            const string clientID = "persistent-key";
            var storage = new PersistentOAuthRefreshTokenStorage(Folder);
            storage.Store(TestTokens.Live("keyed-secret"), clientID, "scope", "aud");
            string keyFile = Directory.GetFiles(Folder, "ek.oa.cid", SearchOption.AllDirectories).Single();
            File.WriteAllBytes(keyFile, new byte[] { 1, 2, 3, 4 });

            Assert.ThrowsAny<Exception>(() => storage.Read(clientID, "scope", "aud"));
        }
    }
}
