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
    public class PersistentStorageTests : IDisposable
    {
        /// <summary>
        /// Fresh temporary folder of this test
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Delete the temporary folder
        /// </summary>
        public void Dispose() {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, recursive: true);
        }

        /// <summary>
        /// A stored token is read back by a new instance, encrypted on disk, seen only under its own
        /// audience and partition, and removed by Clear, ClearAll, an expired token or null
        /// </summary>
        [Fact]
        public void StoresEncryptedTokensPerAudienceAndPartition() {
            const string clientID = "persistent-folder";
            new PersistentOAuthRefreshTokenStorage(_folder).Store(TestTokens.Live("refresh-secret"), clientID, "scope", "aud", "one");
            var storage = new PersistentOAuthRefreshTokenStorage(_folder);

            Assert.Equal("refresh-secret", storage.Read(clientID, "scope", "aud", "One").RawToken.FromSecureString());
            Assert.DoesNotContain(Directory.GetFiles(_folder, "*", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains("refresh-secret"));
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
            var storage = new PersistentOAuthRefreshTokenStorage(_folder);
            storage.Store(TestTokens.Live("keyed-secret"), clientID, "scope", "aud");
            string keyFile = Directory.GetFiles(_folder, "ek.oa.cid", SearchOption.AllDirectories).Single();
            File.WriteAllBytes(keyFile, new byte[] { 1, 2, 3, 4 });

            Assert.ThrowsAny<Exception>(() => storage.Read(clientID, "scope", "aud"));
        }
    }
}
