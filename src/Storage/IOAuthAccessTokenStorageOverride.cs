namespace Sage.CloudID.OAuthClient.Storage
{
    /// <summary>
    /// Stores access tokens per client ID, scope, audience and storage partition
    /// </summary>
    public interface IOAuthAccessTokenStorageOverride
    {
        /// <summary>
        /// Read a stored access token
        /// </summary>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Optional storage partition value</param>
        /// <returns>Access token, or null if none is stored</returns>
        Token Read(string clientID, string scope, string audience, string storagePartition = null);

        /// <summary>
        /// Store a access token, or remove the stored one
        /// </summary>
        /// <param name="accessToken">Access token to be stored, or null to remove the stored one</param>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Optional storage partition value</param>
        void Store(Token accessToken, string clientID, string scope, string audience, string storagePartition = null);
    }
}
