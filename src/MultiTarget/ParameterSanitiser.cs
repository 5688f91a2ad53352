using System;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Sanitises input parameters
    /// </summary>
    public class ParameterSanitiser : IParameterSanitiser
    {
        /// <summary>
        /// Sanitise the client ID
        /// </summary>
        /// <param name="clientID">Client ID</param>
        /// <returns>Sanitised client ID</returns>
        public string SanitiseClientID(string clientID) {
            // Null, empty and whitespace-only input all throw ArgumentNullException, even when the
            // value is not null; catching ArgumentException also catches it.
            if (string.IsNullOrWhiteSpace(clientID))
                throw new ArgumentNullException(nameof(clientID));
            // Only the ends are trimmed, so " abc " and "abc" give the same key, while inner
            // spaces and case are kept and "ABC" stays distinct.
            return clientID.Trim();
        }

        /// <summary>
        /// Sanitise the scope
        /// </summary>
        /// <param name="scope">Scope</param>
        /// <returns>Sanitised scope</returns>
        public string SanitiseScope(string scope) {
            // Same rule as the client ID: blank input throws rather than producing an empty key
            // part.
            if (string.IsNullOrWhiteSpace(scope))
                throw new ArgumentNullException(nameof(scope));
            return scope.Trim();
        }

        /// <summary>
        /// Sanitise the audience
        /// </summary>
        /// <param name="audience">Audience</param>
        /// <returns>Sanitised audience</returns>
        public string SanitiseAudience(string audience) {
            // Same rule again, so every storage key has a non-empty audience.
            if (string.IsNullOrWhiteSpace(audience))
                throw new ArgumentNullException(nameof(audience));
            return audience.Trim();
        }

        /// <summary>
        /// Sanitise the instance storage partition value
        /// </summary>
        /// <param name="storagePartition">Instance storage partition value</param>
        /// <returns>Sanitised instance storage partition value</returns>
        public string SanitiseStoragePartition(string storagePartition) {
            // Ensure never null and that it is lower cased without any whitespace
            return (storagePartition ?? string.Empty).Trim().ToLower();
        }
    }
}
