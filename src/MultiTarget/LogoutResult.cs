namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Result of a logout (named as the sign-in client's browser results)
    /// </summary>
    public enum LogoutResult
    {
        /// <summary>
        /// Logged out
        /// </summary>
        Success,

        /// <summary>
        /// The logout request failed with an HTTP error
        /// </summary>
        HttpError,

        /// <summary>
        /// The user cancelled the logout
        /// </summary>
        UserCancel,

        /// <summary>
        /// The logout timed out
        /// </summary>
        Timeout,

        /// <summary>
        /// The logout failed for an unknown reason
        /// </summary>
        UnknownError
    }
}
