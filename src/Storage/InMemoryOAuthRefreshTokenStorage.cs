using System.Collections.Generic;
using System.Security;

namespace Sage.CloudID.OAuthClient.Storage
{
    /// <summary>
    /// Provides in-memory refresh token storage.
    /// </summary>
    public class InMemoryOAuthRefreshTokenStorage : IOAuthRefreshTokenStorageOverride
    {
        /// <summary>
        /// List of cached refresh tokens. This is static to ensure that all concurrent
        /// instances access the same shared state.
        /// </summary>
        private static readonly Dictionary<string, Token> _refreshTokens = new Dictionary<string, Token>();

        /// <summary>
        /// Refresh token lock to protect writes to the cached tokens. Static
        /// shared access - must be threadsafe!
        /// </summary>
        private static readonly object _refreshTokensLock = new object();

        /// <summary>
        /// Sanitises incoming parameters
        /// </summary>
        private readonly IParameterSanitiser _parameterSanitiser;

        /// <summary>
        /// Initialises a new instance of the <see cref="InMemoryOAuthRefreshTokenStorage"/> class.
        /// </summary>
        /// <param name="parameterSanitiser">Optional parameter sanitisation method</param>
        public InMemoryOAuthRefreshTokenStorage(IParameterSanitiser parameterSanitiser = null) {
            // Without a sanitiser the default is used. Every instance shares one static
            // dictionary, so a custom sanitiser changes which keys match entries stored by other
            // instances.
            _parameterSanitiser = parameterSanitiser ?? new ParameterSanitiser();
        }

        /// <summary>
        /// Read a cached refresh token
        /// </summary>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Storage partition</param>
        /// <returns>Refresh token or null if invalid/non-existent/expired</returns>
        public Token Read(string clientID, string scope, string audience, string storagePartition = null) {
            // Generate storage key
            string storageKey = GenerateStorageKey(clientID, scope, audience, storagePartition);

            // Read from cache
            lock (_refreshTokensLock) {
                // Sanitisation runs outside the lock, so invalid arguments throw before the cache
                // is locked.
                if (!_refreshTokens.TryGetValue(storageKey, out var cachedToken))
                    return null;
                // An expired entry is dropped when read, and nothing else evicts it.
                if (cachedToken.Expiry.HasExpired) {
                    _refreshTokens.Remove(storageKey);
                    return null;
                }
                return cachedToken;
            }
        }

        /// <summary>
        /// Store refresh token associated with a given client ID, scope, audience and optional storage partition value
        /// </summary>
        /// <param name="refreshToken">Refresh token to be stored</param>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Optional storage partition value</param>
        public void Store(Token refreshToken, string clientID, string scope, string audience, string storagePartition = null) {
            // Generate storage key
            string storageKey = GenerateStorageKey(clientID, scope, audience, storagePartition);

            // Remove from cache
            lock (_refreshTokensLock) {
                // The old entry is always removed first, so storing null or an expired token
                // simply clears the key, and Add never meets a duplicate.
                _refreshTokens.Remove(storageKey);

                // Don't cache expired tokens
                if (refreshToken != null && !refreshToken.Expiry.HasExpired)
                    _refreshTokens.Add(storageKey, refreshToken);
            }
        }

        /// <summary>
        /// Clear cached refresh tokens
        /// </summary>
        public void Clear() {
            // This clears refresh tokens for all instances but leaves the separate access token
            // cache untouched.
            lock (_refreshTokensLock) {
                _refreshTokens.Clear();
            }
        }

        /// <summary>
        /// Clear a specific cached refresh token
        /// </summary>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Optional storage partition value</param>
        public void Clear(string clientID, string scope, string audience, string storagePartition = null) {
            // Generate storage key
            string storageKey = GenerateStorageKey(clientID, scope, audience, storagePartition);

            // Remove from cache
            lock (_refreshTokensLock) {
                // Removing an absent key does nothing.
                _refreshTokens.Remove(storageKey);
            }
        }

        /// <summary>
        /// Helper method to generate storage key value consistently
        /// </summary>
        /// <remarks>OverrideIdempotent storage key value</remarks>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Optional storage partition</param>
        protected virtual string GenerateStorageKey(string clientID, string scope, string audience, string storagePartition) {
            // Blank client ID, scope or audience throws ArgumentNullException here.
            clientID = _parameterSanitiser.SanitiseClientID(clientID);
            scope = _parameterSanitiser.SanitiseScope(scope);
            audience = _parameterSanitiser.SanitiseAudience(audience);
            // Null partition is not sanitised and adds nothing after the last colon, giving the
            // same key as "" or whitespace.
            if (storagePartition != null)
                storagePartition = _parameterSanitiser.SanitiseStoragePartition(storagePartition);
            // The key format matches the access token storage, but the two dictionaries are
            // separate, so the same key never clashes.
            return clientID + ":" + scope + ":" + audience + ":" + storagePartition;
        }
    }
}
