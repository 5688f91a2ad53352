namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Each method takes a raw value and returns the form used for requests and as part of the
    /// token storage key, so store, read and clear calls all match.
    /// </summary>
    public interface IParameterSanitiser
    {
        /// <summary>
        ///     Sanitise a client ID.
        /// </summary>
        /// <param name="clientID">
        ///     The client ID.
        /// </param>
        /// <returns>
        ///     The sanitised client ID.
        /// </returns>
        string SanitiseClientID(string clientID);

        /// <summary>
        ///     Sanitise a scope.
        /// </summary>
        /// <param name="scope">
        ///     The scope.
        /// </param>
        /// <returns>
        ///     The sanitised scope.
        /// </returns>
        string SanitiseScope(string scope);

        /// <summary>
        ///     Sanitise an audience.
        /// </summary>
        /// <param name="audience">
        ///     The audience.
        /// </param>
        /// <returns>
        ///     The sanitised audience.
        /// </returns>
        string SanitiseAudience(string audience);

        /// <summary>
        ///     Sanitise a storage partition.
        /// </summary>
        /// <param name="storagePartition">
        ///     The storage partition to sanitise.
        /// </param>
        /// <returns>
        ///     The sanitised storage partition.
        /// </returns>
        string SanitiseStoragePartition(string storagePartition);
    }
}
