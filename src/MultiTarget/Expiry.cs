using System;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// The moment (UTC) at which a token expires
    /// </summary>
    [Serializable]
    public class Expiry
    {
        /// <summary>
        /// The moment (UTC) at which the token expires
        /// </summary>
        private readonly DateTime _expiresAt;

        /// <summary>
        /// Initialises a new instance of the <see cref="Expiry"/> class.
        /// </summary>
        /// <param name="expiresAt">The moment (UTC) at which the token expires</param>
        public Expiry(DateTime expiresAt) {
            _expiresAt = expiresAt;
        }

        /// <summary>
        /// True once the current UTC time has reached the expiry
        /// </summary>
        public bool HasExpired => DateTime.UtcNow >= _expiresAt;

        /// <summary>
        /// Returns the moment at which the token expires
        /// </summary>
        /// <returns>The expiry time</returns>
        public override string ToString() {
            return _expiresAt.ToString("u");
        }
    }
}
