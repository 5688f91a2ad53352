using System;
using System.Threading;
using System.Threading.Tasks;
using Sage.CloudID.OAuthClient.AsyncHelpers;
using Xunit;

namespace Sage.CloudID.OAuthClient.Tests
{
    /// <summary>
    /// String, secure string and asynchronous lock helpers
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// GetSHA1 gives the first 12 characters of the base32 SHA-1
        /// </summary>
        [Theory]
        [InlineData("abc", "vgmt4nsha2aw")]
        [InlineData("client1", "2zbp55bayw5k")]
        public void GetSHA1GivesBase32Hash(string value, string expected) {
            // Changing the hash, the base32 alphabet, the casing or the cut at 12 characters
            // changes these expected values.
            Assert.Equal(expected, value.GetSHA1(base32Encode: true, maximumHashCharacters: 12));
        }

        /// <summary>
        /// A secure string gives back its text; blank text gives null
        /// </summary>
        [Fact]
        public void SecureStringRoundTrips() {
            Assert.Equal("token-1", "token-1".ToSecureString().FromSecureString());
            // Whitespace-only text gives null, not an empty secure string.
            Assert.Null(" ".ToSecureString());
        }

        /// <summary>
        /// A second lock on the same key waits for the first to be released; another key does not wait
        /// </summary>
        [Fact]
        public async Task KeyedLockSerialisesSameKeyOnly() {
            var keyedLock = new KeyedAsyncLock<string>();
            var first = await keyedLock.LockAsync("a");
            // Not awaited, so the test can see this lock still pending while the first is held.
            var second = keyedLock.LockAsync("a");
            var other = keyedLock.LockAsync("b");

            Assert.True(other.IsCompleted);
            Assert.False(second.IsCompleted);
            // Releasing the first lock lets the second through. The five-second timeout turns a
            // hang into a failure instead of a blocked run.
            first.Dispose();
            (await second.WithCancellation(new CancellationTokenSource(5000).Token)).Dispose();
            (await other).Dispose();
        }

        /// <summary>
        /// WithCancellation throws when cancelled while waiting
        /// </summary>
        [Fact]
        public async Task WithCancellationThrowsWhenCancelled() {
            var never = new TaskCompletionSource<bool>().Task;
            var source = new CancellationTokenSource();
            // The wait starts before the cancel, so the cancel arrives while waiting on a task
            // that never completes.
            var waiting = never.WithCancellation(source.Token);
            source.Cancel();
            await Assert.ThrowsAsync<OperationCanceledException>(() => waiting);
        }
    }
}
