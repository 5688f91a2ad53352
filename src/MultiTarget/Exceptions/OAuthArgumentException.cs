using System;

namespace Sage.CloudID.OAuthClient.Exceptions
{
    /// <summary>
    /// Thrown when an argument is invalid
    /// </summary>
    public class OAuthArgumentException : OAuthException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="OAuthArgumentException"/> class.
        /// </summary>
        /// <param name="argumentException">The argument exception thrown</param>
        public OAuthArgumentException(ArgumentException argumentException)
            : base(argumentException) {
        }
    }
}
