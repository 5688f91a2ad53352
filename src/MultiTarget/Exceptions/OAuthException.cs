using System;

namespace Sage.CloudID.OAuthClient.Exceptions
{
    /// <summary>
    /// Base of the exceptions thrown by the library
    /// </summary>
    public class OAuthException : Exception
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="OAuthException"/> class.
        /// </summary>
        /// <param name="message">Message</param>
        public OAuthException(string message)
            : base(message) {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="OAuthException"/> class wrapping another exception.
        /// </summary>
        /// <param name="innerException">The wrapped exception, whose message this exception takes</param>
        public OAuthException(Exception innerException)
            : base(innerException?.Message, innerException) {
        }
    }
}
