using Sage.CloudID.OAuthClient.Storage;
using System.Collections.Generic;

namespace Sage.CloudID.OAuthClient.Storage
{
    /// <summary>
    /// Provides in-memory access token storage.
    /// </summary>
    public class InMemoryOAuthAccessTokenStorage : IOAuthAccessTokenStorageOverride
    {
        /// <summary>
        /// List of cached access tokens. This is static to ensure that all concurrent
        /// instances access the same shared state.
        /// </summary>
        private static readonly Dictionary<string, Token> _accessTokens = new Dictionary<string, Token>();

        /// <summary>
        /// Access token lock to protect writes to the cached tokens. Static
        /// shared access - must be threadsafe!
        /// </summary>
        private static readonly object _accessTokensLock = new object();

        /// <summary>
        /// Sanitises incoming parameters
        /// </summary>
        private readonly IParameterSanitiser _parameterSanitiser;

        /// <summary>
        /// Initialises a new instance of the <see cref="InMemoryOAuthAccessTokenStorage"/> class.
        /// </summary>
        /// <param name="parameterSanitiser">Optional parameter sanitisation method</param>
        public InMemoryOAuthAccessTokenStorage(IParameterSanitiser parameterSanitiser = null) {
            // A null sanitiser gets the default one. The cache is static, so instances with
            // different sanitisers share entries but may build different keys for the same inputs.
            _parameterSanitiser = parameterSanitiser ?? new ParameterSanitiser();
        }

        /// <summary>
        /// Read a cached access token
        /// </summary>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Storage partition</param>
        /// <returns>Access token or null if invalid/non-existent/expired</returns>
        public Token Read(string clientID, string scope, string audience, string storagePartition = null) {
            // Generate storage key
            string storageKey = GenerateStorageKey(clientID, scope, audience, storagePartition);

            // Read from cache
            lock (_accessTokensLock) {
                // The key is built before the lock, so blank client ID, scope or audience throws
                // ArgumentNullException without touching the cache.
                if (!_accessTokens.TryGetValue(storageKey, out var cachedToken))
                    return null;
                // Expired entries are removed only here, when read. Entries never read again stay
                // in memory until Clear.
                if (cachedToken.Expiry.HasExpired) {
                    _accessTokens.Remove(storageKey);
                    return null;
                }
                return cachedToken;
            }
        }

        /// <summary>
        /// Store access token associated with a given client ID, scope and optional storage partition value
        /// </summary>
        /// <param name="accessToken">Access token to be stored</param>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Optional storage partition value</param>
        public void Store(Token accessToken, string clientID, string scope, string audience, string storagePartition = null) {
            // Generate storage key
            string storageKey = GenerateStorageKey(clientID, scope, audience, storagePartition);

            // Remove from cache
            lock (_accessTokensLock) {
                // Removing first lets a null or expired token clear the old entry, and it keeps
                // Add from throwing on an existing key.
                _accessTokens.Remove(storageKey);

                // Don't cache expired tokens
                if (accessToken != null && !accessToken.Expiry.HasExpired)
                    _accessTokens.Add(storageKey, accessToken);
            }
        }

        /// <summary>
        /// Clear cached access tokens
        /// </summary>
        public void Clear() {
            // The dictionary is static, so this empties the cache for every instance in the
            // process.
            lock (_accessTokensLock) {
                _accessTokens.Clear();
            }
        }

        /// <summary>
        /// Clear a specific cached access token
        /// </summary>
        /// <param name="clientID">Client ID</param>
        /// <param name="scope">Scope</param>
        /// <param name="audience">Audience</param>
        /// <param name="storagePartition">Optional storage partition value</param>
        public void Clear(string clientID, string scope, string audience, string storagePartition = null) {
            // Generate storage key
            string storageKey = GenerateStorageKey(clientID, scope, audience, storagePartition);

            // Remove from cache
            lock (_accessTokensLock) {
                // Removing a missing key is a no-op, so clearing twice is harmless.
                _accessTokens.Remove(storageKey);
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
            // Sanitise inputs
            clientID = _parameterSanitiser.SanitiseClientID(clientID);
            // Example with the default sanitiser: (" app ", "read", "api", " EU ") gives
            // "app:read:api:eu".
            scope = _parameterSanitiser.SanitiseScope(scope);
            audience = _parameterSanitiser.SanitiseAudience(audience);
            // A null partition stays null and concatenates as empty, so null, "" and " " all end
            // in "app:read:api:".
            if (storagePartition != null)
                storagePartition = _parameterSanitiser.SanitiseStoragePartition(storagePartition);

            // We combine the sanitised Client ID, Scope, Audience and Storage Partition values into a storage key.
            // This means that authentication requests for different Client ID/Scope/Audience/Storage Partition combinations
            // will be handled individually and the appropriate results returned/stored.
            return clientID + ":" + scope + ":" + audience + ":" + storagePartition;
        }
    }
}
