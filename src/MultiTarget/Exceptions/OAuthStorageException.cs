using System;

namespace Sage.CloudID.OAuthClient.Exceptions
{
    /// <summary>
    /// Thrown when token storage fails
    /// </summary>
    public class OAuthStorageException : OAuthException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="OAuthStorageException"/> class.
        /// </summary>
        /// <param name="message">Message</param>
        public OAuthStorageException(string message)
            : base(message) {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="OAuthStorageException"/> class.
        /// </summary>
        /// <param name="innerException">The exception thrown by the storage</param>
        public OAuthStorageException(Exception innerException)
            : base(innerException) {
        }
    }
}
