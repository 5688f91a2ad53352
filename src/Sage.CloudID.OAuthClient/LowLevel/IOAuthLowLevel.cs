using System;
using System.Threading;
using System.Threading.Tasks;
using Auth0.OidcClient;

namespace Sage.CloudID.OAuthClient.LowLevel
{
    /// <summary>
    ///     Low level OAuth services allowing one-shot access to the OAuth service.
    /// </summary>
    public interface IOAuthLowLevel
    {
        /// <summary>
        ///     Log a message.
        /// </summary>
        /// <param name="logLevel">
        ///     The log level
        /// </param>
        /// <param name="message">
        ///     The message.
        /// </param>
        /// <param name="parameters">
        ///     Parameters for message formatting.
        /// </param>
        void Log(LogLevel logLevel, string message, params object[] parameters);

        /// <summary>
        ///     Processes the thrown exception, sanitising it if necessary.
        /// </summary>
        /// <param name="exception">
        ///     The thrown exception to process.
        /// </param>
        /// <param name="logCategory">
        ///     The log category, to simplify debugging
        /// </param>
        /// <returns>
        ///     The processed exception.
        /// </returns>
        Exception ProcessThrownException(Exception exception, string logCategory = null);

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

        /// <summary>
        ///     Clears all existing tokens of both kinds for a particular client ID, scope, audience, and storage partition
        /// </summary>
        /// <param name="clientID">
        ///    The client ID.
        /// </param>
        /// <param name="scope">
        ///     The requested OAuth scope.
        /// </param>
        /// <param name="audience">
        ///     The target audience for the ID.
        /// </param>
        /// <param name="storagePartition">
        ///     An ID to allow you to partition your stored keys if required.
        /// </param>
        void ClearExistingTokens(string clientID, string scope, string audience, string storagePartition = null);

        /// <summary>
        ///     Return the existing access token matching the specified parameters (if there is one)
        /// </summary>
        /// <param name="clientID">
        ///    The client ID.
        /// </param>
        /// <param name="scope">
        ///     The requested OAuth scope.
        /// </param>
        /// <param name="audience">
        ///     The target audience for the ID.
        /// </param>
        /// <param name="storagePartition">
        ///     An ID to allow you to partition your stored tokens if required.
        /// </param>
        /// <returns>
        ///     An existing token, or <c>null</c>.
        /// </returns>
        Token RetrieveExistingAccessToken(string clientID, string scope, string audience, string storagePartition = null);

        /// <summary>
        ///     Return the existing refresh token matching the specified parameters (if there is one)
        /// </summary>
        /// <param name="clientID">
        ///    The client ID.
        /// </param>
        /// <param name="scope">
        ///     The requested OAuth scope.
        /// </param>
        /// <param name="audience">
        ///     The target audience for the ID.
        /// </param>
        /// <param name="storagePartition">
        ///     An ID to allow you to partition your stored tokens if required.
        /// </param>
        /// <returns>
        ///     An existing token, or <c>null</c>.
        /// </returns>
        Token RetrieveExistingRefreshToken(string clientID, string scope, string audience, string storagePartition = null);

        /// <summary>
        ///     Gets the access token. May prompt the user to authorise access via the launch of a web browser.
        /// </summary>
        /// <param name="auth0Client">
        ///     The auth0 client.
        /// </param>
        /// <param name="clientID">
        ///    The client ID.
        /// </param>
        /// <param name="scope">
        ///     The requested OAuth scope.
        /// </param>
        /// <param name="audience">
        ///     The target audience for the ID.
        /// </param>
        /// <param name="storagePartition">
        ///     An ID to allow you to partition your stored keys if required.
        /// </param>
        /// <param name="options">
        ///     Optional OAuth settings, to customise the authorisation process.
        /// </param>
        /// <param name="cancellationToken">
        ///     The cancellation token.
        /// </param>
        /// <returns>
        ///     The authorisation result.
        /// </returns>
        Task<AuthorisationResult> GetAccessTokenAsync(IAuth0Client auth0Client, string clientID, string scope, string audience, string storagePartition = null, OAuthOptions options = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        ///     Refreshes the access token.
        /// </summary>
        /// <param name="auth0Client">
        ///     The auth0 client.
        /// </param>
        /// <param name="refreshToken">
        ///     The refresh token.
        /// </param>
        /// <param name="clientID">
        ///    The client ID.
        /// </param>
        /// <param name="scope">
        ///     The requested OAuth scope.
        /// </param>
        /// <param name="audience">
        ///     The target audience for the ID.
        /// </param>
        /// <param name="storagePartition">
        ///     An ID to allow you to partition your stored keys if required.
        /// </param>
        /// <param name="options">
        ///     Optional OAuth settings, to customise the authorisation process.
        /// </param>
        /// <param name="cancellationToken">
        ///     The cancellation token.
        /// </param>
        /// <returns>
        ///     The authorisation result. If there was an error detected, the result will be null.
        /// </returns>
        Task<AuthorisationResult> RefreshAccessTokenAsync(IAuth0Client auth0Client, Token refreshToken, string clientID, string scope, string audience, string storagePartition = null, OAuthOptions options = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        ///     Gets the user information for a currently authorised user.
        /// </summary>
        /// <param name="auth0Client">
        ///     The auth0 client.
        /// </param>
        /// <param name="accessToken">
        ///     The access token.
        /// </param>
        /// <returns>
        ///     The user information.
        /// </returns>
        Task<UserInfoResult> GetUserInfoAsync(IAuth0Client auth0Client, Token accessToken);

        /// <summary>
        ///     Logout the session associated with the currently logged-in user.
        /// </summary>
        /// <param name="auth0Client">
        ///     The auth0 client.
        /// </param>
        /// <param name="federated">
        ///     If <c>true</c>, perform federated logout of session.
        /// </param>
        /// <param name="cancellationToken">
        ///     The cancellation token.
        /// </param>
        /// <returns>
        ///     The logout result.
        /// </returns>
        Task<LogoutResult> LogoutAsync(IAuth0Client auth0Client, bool federated = false, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        ///     Begin authorisation of the OAuth access token. Performs non-interactive portion of authorisation.
        /// </summary>
        /// <param name="auth0Client">
        ///     The auth0 client.
        /// </param>
        /// <param name="audience">
        ///     The target audience for the ID.
        /// </param>
        /// <param name="options">
        ///     Optional OAuth settings, to customise the authorisation process.
        /// </param>
        /// <param name="cancellationToken">
        ///     The cancellation token.
        /// </param>
        /// <returns>
        ///     The authorisation state.
        /// </returns>
        Task<AuthorisationState> BeginAuthorisationAsync(IAuth0Client auth0Client, string audience, OAuthOptions options = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        ///     Completes the authorisation of the OAuth access token.
        /// </summary>
        /// <param name="auth0Client">
        ///     The auth0 client.
        /// </param>
        /// <param name="authorisationState">
        ///     The authorisation state retrieved from the initial authorisation attempt.
        /// </param>
        /// <param name="authorisationResultUrl">
        ///     The result callback URL from the web browser as it was redirected.
        /// </param>
        /// <param name="clientID">
        ///    The client ID.
        /// </param>
        /// <param name="scope">
        ///     The requested OAuth scope.
        /// </param>
        /// <param name="audience">
        ///     The target audience for the ID.
        /// </param>
        /// <param name="storagePartition">
        ///     An ID to allow you to partition your stored keys if required.
        /// </param>
        /// <param name="cancellationToken">
        ///     The cancellation token.
        /// </param>
        /// <returns>
        ///     The authorisation result.
        /// </returns>
        Task<AuthorisationResult> EndAuthorisationAsync(IAuth0Client auth0Client, AuthorisationState authorisationState, string authorisationResultUrl, string clientID, string scope, string audience, string storagePartition = null, CancellationToken cancellationToken = default(CancellationToken));
    }
}
