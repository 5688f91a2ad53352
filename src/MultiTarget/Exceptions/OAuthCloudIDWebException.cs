namespace Sage.CloudID.OAuthClient.Exceptions
{
    /// <summary>
    /// Thrown when the sign-in service answers with an error
    /// </summary>
    public class OAuthCloudIDWebException : OAuthException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="OAuthCloudIDWebException"/> class.
        /// </summary>
        /// <param name="error">The error the service answered with</param>
        public OAuthCloudIDWebException(string error)
            : base(error) {
            Error = error;
        }

        /// <summary>
        /// The error the service answered with
        /// </summary>
        public string Error { get; }
    }
}
