namespace Sage.CloudID.OAuthClient.Exceptions
{
    /// <summary>
    /// Thrown when an authorisation was cancelled
    /// </summary>
    public class OAuthCancelledException : OAuthException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="OAuthCancelledException"/> class.
        /// </summary>
        public OAuthCancelledException()
            : this(false) {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="OAuthCancelledException"/> class.
        /// </summary>
        /// <param name="cancelledByUser">True if the user cancelled</param>
        public OAuthCancelledException(bool cancelledByUser)
            : base(cancelledByUser ? "Authorisation cancelled by user" : "Authorisation cancelled") {
            CancelledByUser = cancelledByUser;
        }

        /// <summary>
        /// True if the user cancelled
        /// </summary>
        public bool CancelledByUser { get; }
    }
}
