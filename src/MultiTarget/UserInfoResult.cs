using System.Collections.Generic;
using System.Security.Claims;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Result of a user information request
    /// </summary>
    public class UserInfoResult
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="UserInfoResult"/> class.
        /// </summary>
        /// <param name="claims">The user's claims</param>
        public UserInfoResult(IEnumerable<Claim> claims) {
            Claims = claims;
        }

        /// <summary>
        /// The user's claims
        /// </summary>
        public IEnumerable<Claim> Claims { get; }
    }
}
