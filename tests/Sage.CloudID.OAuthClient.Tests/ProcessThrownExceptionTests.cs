using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sage.CloudID.OAuthClient.Exceptions;
using Sage.CloudID.OAuthClient.LowLevel;
using Sage.CloudID.OAuthClient.Storage;
using Xunit;

namespace Sage.CloudID.OAuthClient.Tests
{
    /// <summary>
    /// Error processing of <see cref="OAuthLowLevel.ProcessThrownException"/>
    /// </summary>
    public class ProcessThrownExceptionTests
    {
        /// <summary>
        /// Messages logged through the logging override
        /// </summary>
        private readonly List<(LogLevel level, string message)> _log = new List<(LogLevel, string)>();

        /// <summary>
        /// Low-level API under test
        /// </summary>
        private readonly OAuthLowLevel _lowLevel;

        /// <summary>
        /// Initialises a new instance of the <see cref="ProcessThrownExceptionTests"/> class.
        /// </summary>
        public ProcessThrownExceptionTests() {
            // Log messages are collected into _log so tests can check level and text. The
            // in-memory storages keep these tests off disk.
            _lowLevel = new OAuthLowLevel((level, message) => _log.Add((level, message)), new InMemoryOAuthAccessTokenStorage(), new InMemoryOAuthRefreshTokenStorage());
        }

        /// <summary>
        /// Cancellations become <see cref="OAuthCancelledException"/>, by the user for a "UserCancel" web error
        /// </summary>
        [Fact]
        public void CancellationsBecomeCancelledExceptions() {
            // A plain task cancellation counts as not cancelled by the user.
            var cancelled = Assert.IsType<OAuthCancelledException>(_lowLevel.ProcessThrownException(new TaskCanceledException()));
            Assert.False(cancelled.CancelledByUser);
            // A "Timeout" web error is also turned into a cancellation.
            Assert.IsType<OAuthCancelledException>(_lowLevel.ProcessThrownException(new OAuthCloudIDWebException("Timeout")));

            var byUser = Assert.IsType<OAuthCancelledException>(_lowLevel.ProcessThrownException(new OAuthCloudIDWebException("UserCancel")));
            Assert.True(byUser.CancelledByUser);
            Assert.Contains((LogLevel.Warning, "Authorisation cancelled by user"), _log);
        }

        /// <summary>
        /// An argument exception becomes <see cref="OAuthArgumentException"/>, logged as a warning
        /// </summary>
        [Fact]
        public void ArgumentExceptionBecomesOAuthArgumentException() {
            // The second argument is a context tag, which prefixes the logged message as "[Test]".
            var exception = Assert.IsType<OAuthArgumentException>(_lowLevel.ProcessThrownException(new ArgumentNullException("clientID"), "Test"));
            Assert.IsType<ArgumentNullException>(exception.InnerException);
            Assert.Equal(LogLevel.Warning, Assert.Single(_log).level);
            Assert.StartsWith("[Test] Invalid arguments:", _log[0].message);
        }

        /// <summary>
        /// Any other exception is wrapped and logged as an error; a suppressed sign-in is not logged
        /// </summary>
        [Fact]
        public void OtherExceptionsAreWrappedAndLoggedUnlessNotLogged() {
            var inner = new InvalidOperationException("boom");
            var wrapped = _lowLevel.ProcessThrownException(inner);
            // The exact type is checked, so any other exception becomes a plain OAuthException and
            // not a subclass.
            Assert.Equal(typeof(OAuthException), wrapped.GetType());
            Assert.Same(inner, wrapped.InnerException);
            Assert.Equal((LogLevel.Error, "Error: boom"), Assert.Single(_log));

            var suppressed = new OAuthUserInteractionSuppressedException("User interaction suppressed");
            // The suppressed exception comes back unwrapped, as the same instance, and adds
            // nothing to the log.
            Assert.Same(suppressed, _lowLevel.ProcessThrownException(suppressed));
            Assert.Single(_log);
        }
    }
}
