namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Options of one authorisation request
    /// </summary>
    public class OAuthOptions
    {
        /// <summary>
        /// If true, stored tokens are ignored and the user signs in again
        /// </summary>
        public bool ForceUserInteraction { get; set; }

        /// <summary>
        /// If true, an authorisation that needs the user to sign in throws
        /// <see cref="Exceptions.OAuthUserInteractionSuppressedException"/> instead
        /// </summary>
        public bool SupressUserInteraction { get; set; }

        /// <summary>
        /// Partition under which tokens are stored, or null
        /// </summary>
        public string StoragePartition { get; set; }

        /// <summary>
        /// Name of the device, sent with the authorisation request
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Locales of the sign-in user interface, or null
        /// </summary>
        public string UILocales { get; set; }
    }
}
