namespace Sage.CloudID.OAuthClient.Storage
{
    /// <summary>
    /// Stores refresh tokens per client ID, scope, audience and storage partition
    /// </summary>
    public interface IOAuthRefreshTokenStorageOverride
    {
        /// <summary>
        /// Read a stored refresh token
        /// </summary>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Optional storage partition value</param>
        /// <returns>Refresh token, or null if none is stored</returns>
        Token Read(string clientID, string scope, string audience, string storagePartition = null);

        /// <summary>
        /// Store a refresh token, or remove the stored one
        /// </summary>
        /// <param name="refreshToken">Refresh token to be stored, or null to remove the stored one</param>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Optional storage partition value</param>
        void Store(Token refreshToken, string clientID, string scope, string audience, string storagePartition = null);
    }
}
