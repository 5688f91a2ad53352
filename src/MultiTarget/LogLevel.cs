namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Level of a message logged by the library
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Information
        /// </summary>
        Info,

        /// <summary>
        /// Information (the same level as <see cref="Info"/>)
        /// </summary>
        Information = Info,

        /// <summary>
        /// Warning
        /// </summary>
        Warning,

        /// <summary>
        /// Error
        /// </summary>
        Error
    }
}
