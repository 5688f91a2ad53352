using Auth0.OidcClient;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Creates the clients of the sign-in service; handed in by the library's caller
    /// </summary>
    public interface IAuth0ClientFactory
    {
        /// <summary>
        /// Client ID
        /// </summary>
        string ClientID { get; }

        /// <summary>
        /// Scope
        /// </summary>
        string Scope { get; }

        /// <summary>
        /// Create a client of the sign-in service
        /// </summary>
        /// <returns>Client instance</returns>
        IAuth0Client CreateClientInstance();
    }
}
