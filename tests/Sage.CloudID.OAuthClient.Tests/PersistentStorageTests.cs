/*
 * Tests for PersistentOAuthRefreshTokenStorage, which keeps refresh tokens encrypted either under
 * a fresh temporary folder from TemporaryFolderTest or in isolated storage when given no folder.
 * Tokens are often stored through one instance and read through another, so the checks cover what
 * lands on disk rather than what stays in memory. Token files are found by the "rt-*" pattern and
 * the key file by the name "ek.oa.cid". Later tests rewrite these files directly to check that an
 * altered or damaged file fails, and that a token file in an older layout, encrypted under the key
 * file's IV with no authentication code, still reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Sage.CloudID.OAuthClient.Exceptions;
using Sage.CloudID.OAuthClient.Storage;
using Sage.CloudID.OAuthClient.Storage.Internal;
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
            // The storing instance is discarded, so the second instance can only find the token
            // through the files it wrote.
            new PersistentOAuthRefreshTokenStorage(Folder).Store(TestTokens.Live("refresh-secret"), clientID, "scope", "aud", "one");
            var storage = new PersistentOAuthRefreshTokenStorage(Folder);

            // Reading with "One" finds the token stored under "one", so partitions match
            // regardless of case.
            Assert.Equal("refresh-secret", storage.Read(clientID, "scope", "aud", "One").RawToken.FromSecureString());
            // Every file under the folder is searched for the raw secret as text; a match anywhere
            // would mean it was written unencrypted.
            Assert.DoesNotContain(Directory.GetFiles(Folder, "*", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains("refresh-secret"));
            Assert.Null(storage.Read(clientID, "scope", "other", "one"));
            Assert.Null(storage.Read(clientID, "scope", "aud", "two"));

            storage.Clear(clientID, "scope", "aud", "one");
            Assert.Null(storage.Read(clientID, "scope", "aud", "one"));

            storage.Store(TestTokens.Live("a"), clientID, "scope", "aud", "one");
            // Storing an expired token over a live one leaves nothing to read.
            storage.Store(TestTokens.Expired("b"), clientID, "scope", "aud", "one");
            Assert.Null(storage.Read(clientID, "scope", "aud", "one"));
            storage.Store(TestTokens.Live("c"), clientID, "scope", "aud", "one");
            storage.Store(null, clientID, "scope", "aud", "one");
            Assert.Null(storage.Read(clientID, "scope", "aud", "one"));

            storage.Store(TestTokens.Live("d"), clientID, "scope", "aud", "one");
            storage.Store(TestTokens.Live("e"), clientID, "scope", "aud", "two");
            // ClearAll takes only the client ID and removes the tokens of both partitions.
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
            // With no folder, the token goes to isolated storage, which is not removed by Dispose,
            // so the finally block clears it even when an assert fails.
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
        /// The same token stored twice is encrypted afresh each time, and a token file whose
        /// authentication code is changed is refused
        /// </summary>
        [Fact]
        public void EncryptsEachStoreAfreshAndRefusesAlteredFile() {
            const string clientID = "persistent-iv";
            var storage = new PersistentOAuthRefreshTokenStorage(Folder);
            Token token = TestTokens.Live("same-secret");
            storage.Store(token, clientID, "scope", "aud");
            // Single also asserts that the store created exactly one token file.
            string tokenFile = Directory.GetFiles(Folder, "rt-*", SearchOption.AllDirectories).Single();
            string first = File.ReadAllText(tokenFile);
            storage.Store(token, clientID, "scope", "aud");
            string second = File.ReadAllText(tokenFile);
            // Storing the same token twice must give different file text, showing that each store
            // encrypts afresh.
            Assert.NotEqual(first, second);

            // Everything up to and including the first ':' is kept and the rest decoded from
            // Base64; if there were no ':', IndexOf would return -1 and start would be 0.
            int start = second.IndexOf(':') + 1;
            byte[] data = Convert.FromBase64String(second.Substring(start));
            // Flipping the lowest bit of the last byte keeps the file parseable but breaks its
            // authentication code, so Read must throw.
            data[data.Length - 1] ^= 1;
            File.WriteAllText(tokenFile, second.Substring(0, start) + Convert.ToBase64String(data));
            Assert.Throws<OAuthStorageException>(() => storage.Read(clientID, "scope", "aud"));
        }

        /// <summary>
        /// A token file written under the key file's IV, with no authentication code, still reads
        /// </summary>
        [Fact]
        public void ReadsTokenFileWrittenUnderKeyFileIV() {
            const string clientID = "persistent-legacy";
            var storage = new PersistentOAuthRefreshTokenStorage(Folder);
            storage.Store(TestTokens.Live("legacy-secret"), clientID, "scope", "aud");
            string tokenFile = Directory.GetFiles(Folder, "rt-*", SearchOption.AllDirectories).Single();
            var keyHelper = new EncryptionKeyHelper();
            // The key and IV are read from the client's key file, then the token file is rewritten
            // as bare Base64 of the encrypted serialised token, with no ':' prefix and no
            // authentication code.
            using (var context = new FileStreamContext(clientID, false, Folder)) {
                keyHelper.ReadKeyFile(context, "ek.oa.cid", clientID, out SecureString key, out SecureString iv);
                byte[] plain = Encoding.UTF8.GetBytes(new SerialisableToken(TestTokens.Live("legacy-secret")).Serialise());
                using (var encryptor = keyHelper.GetRijndaelManaged(key, iv).CreateEncryptor())
                    File.WriteAllText(tokenFile, Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length)));
            }

            Assert.Equal("legacy-secret", storage.Read(clientID, "scope", "aud").RawToken.FromSecureString());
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
            // The key file is replaced by four bytes; ThrowsAny accepts any exception type, so the
            // test checks only that Read fails, not how.
            File.WriteAllBytes(keyFile, new byte[] { 1, 2, 3, 4 });

            Assert.ThrowsAny<Exception>(() => storage.Read(clientID, "scope", "aud"));
        }
    }
}
