namespace Sage.CloudID.OAuthClient.Exceptions
{
    /// <summary>
    /// Thrown when only a sign-in could authorise but user interaction is suppressed
    /// (<see cref="OAuthOptions.SupressUserInteraction"/>); an expected outcome, so not logged as an error
    /// </summary>
    public class OAuthUserInteractionSuppressedException : OAuthException, IOAuthNotLoggedException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="OAuthUserInteractionSuppressedException"/> class.
        /// </summary>
        /// <param name="message">Message</param>
        public OAuthUserInteractionSuppressedException(string message)
            : base(message) {
        }
    }
}
