using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using IdentityModel.OidcClient.Browser;

using Auth0.OidcClient;
using IdentityModel.OidcClient;
using Sage.CloudID.OAuthClient.Storage;
using Sage.CloudID.OAuthClient.Exceptions;

namespace Sage.CloudID.OAuthClient.LowLevel
{
    /// <summary>
    /// Provides low level OAuth services allowing one-shot access to the OAuth service.
    /// </summary>
    public class OAuthLowLevel : IOAuthLowLevel
    {
        private readonly Action<LogLevel, string> _loggingOverride;
        private readonly IOAuthAccessTokenStorageOverride _accessTokenStorageOverride;
        private readonly IOAuthRefreshTokenStorageOverride _refreshTokenStorageOverride;
        private readonly IParameterSanitiser _parameterSanitiser;

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="OAuthLowLevel"/> class.
        /// </summary>
        /// <param name="loggingOverride">
        ///     A custom routine replacing the library's own logging mechanism.
        /// </param>
        /// <param name="accessTokenStorageOverride">
        ///     An object that will handle storing of the OAuth access tokens.
        /// </param>
        /// <param name="refreshTokenStorageOverride">
        ///     An object that will handle storing of the OAuth refresh tokens.
        /// </param>
        /// <param name="persistentStorageLocation">
        ///     The location of persistent storage (a path, or a connection string), if the default <see cref="PersistentOAuthRefreshTokenStorage"/> is being used.
        /// </param>
        /// <param name="parameterSanitiser">
        ///     The parameter sanitiser. If not provided, the default sanitiser will be used.
        /// </param>
        public OAuthLowLevel(Action<LogLevel, string> loggingOverride = null, IOAuthAccessTokenStorageOverride accessTokenStorageOverride = null, IOAuthRefreshTokenStorageOverride refreshTokenStorageOverride = null, string persistentStorageLocation = null, IParameterSanitiser parameterSanitiser = null)
        {
            // A null override selects the default: in-memory access tokens, persistent refresh
            // tokens at persistentStorageLocation, and the default sanitiser. Only logging stays
            // off when null.
            this._loggingOverride = loggingOverride;
            this._accessTokenStorageOverride = accessTokenStorageOverride ?? new InMemoryOAuthAccessTokenStorage();
            this._refreshTokenStorageOverride = refreshTokenStorageOverride ?? new PersistentOAuthRefreshTokenStorage(persistentStorageLocation);
            this._parameterSanitiser = parameterSanitiser ?? new ParameterSanitiser();
        }

        #endregion

        #region Logging and error handling

        /// <summary>
        ///     Log a message.
        /// </summary>
        /// <param name="logCategory">
        ///     The log category, to simplify debugging
        /// </param>
        /// <param name="logLevel">
        ///     The log level.
        /// </param>
        /// <param name="message">
        ///     The message.
        /// </param>
        /// <param name="parameters">
        ///     Parameters for message formatting.
        /// </param>
        public void Log(string logCategory, LogLevel logLevel, string message, params object[] parameters)
        {
            // Blank messages are dropped. A category is prefixed in brackets, so "Sending request"
            // under "Get Access Token" becomes "[Get Access Token] Sending request".
            if (String.IsNullOrWhiteSpace(message))
            {
                return;
            }
            if (!String.IsNullOrWhiteSpace(logCategory))
            {
                message = String.Format("[{0}] {1}", logCategory, message);
            }
            this.Log(logLevel, message, parameters);
        }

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
        public void Log(LogLevel logLevel, string message, params object[] parameters)
        {
            // Nothing is logged without an override. The message always goes through
            // String.Format, even when no parameters are passed.
            if (this._loggingOverride != null && !String.IsNullOrWhiteSpace(message))
            {
                this._loggingOverride(logLevel, String.Format(message, parameters));
            }
        }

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
        public virtual Exception ProcessThrownException(Exception exception, string logCategory = null)
        {
            // The order of these steps matters. Every path ends in exactly one of three kinds: a
            // cancellation, an argument error, or an OAuthException. The result is returned for
            // the caller to throw.
            if (exception == null)
            {
                exception = new OAuthException("Unknown error");
            }
            // Both cancellation types become a cancellation that is not flagged as user-initiated,
            // whether it came from a cancellation token or a timeout.
            if (exception is TaskCanceledException || exception is OperationCanceledException)
            {
                exception = new OAuthCancelledException();
            }
            OAuthCloudIDWebException webException = exception as OAuthCloudIDWebException;
            if (webException != null)
            {
                // The web error strings "UserCancel" and "Timeout" are mapped to cancellations.
                // Only "UserCancel" is marked as cancelled by the user. Any other web error falls
                // through and is logged as an error.
                if (webException.Error == "UserCancel")
                {
                    exception = new OAuthCancelledException(true);
                }
                else if (webException.Error == "Timeout")
                {
                    exception = new OAuthCancelledException();
                }
            }
            // Cancellations are logged as warnings and returned as they are, without being wrapped
            // in OAuthException.
            OAuthCancelledException cancelledException = exception as OAuthCancelledException;
            if (cancelledException != null)
            {
                bool isUserCancelled = cancelledException.CancelledByUser;
                this.Log(logCategory, LogLevel.Warning, isUserCancelled ? "Authorisation cancelled by user" : "Authorisation cancelled");
                return cancelledException;
            }
            // This also catches ArgumentNullException and any other subclass of ArgumentException,
            // including those thrown by the library or by Enum.Parse. All of them surface as
            // OAuthArgumentException.
            ArgumentException argumentException = exception as ArgumentException;
            if (argumentException != null)
            {
                exception = new OAuthArgumentException(argumentException);
            }
            OAuthArgumentException oauthArgumentException = exception as OAuthArgumentException;
            if (oauthArgumentException != null)
            {
                this.Log(logCategory, LogLevel.Warning, "Invalid arguments: {0}", exception.Message);
                return oauthArgumentException;
            }
            // Any other exception is wrapped so callers only ever see OAuthException types. Types
            // marked IOAuthNotLoggedException are returned without an error log entry.
            if (!(exception is OAuthException))
            {
                exception = new OAuthException(exception);
            }
            if (!(exception is IOAuthNotLoggedException))
            {
                this.Log(logCategory, LogLevel.Error, "Error: {0}", exception.Message);
            }
            return exception;
        }

        #endregion

        #region Parameter sanitisation

        /// <summary>
        ///     Sanitise a client ID.
        /// </summary>
        /// <param name="clientID">
        ///     The client ID.
        /// </param>
        /// <returns>
        ///     The sanitised client ID.
        /// </returns>
        public virtual string SanitiseClientID(string clientID)
        {
            return this._parameterSanitiser.SanitiseClientID(clientID);
        }

        /// <summary>
        ///     Sanitise a scope.
        /// </summary>
        /// <param name="scope">
        ///     The scope.
        /// </param>
        /// <returns>
        ///     The sanitised scope.
        /// </returns>
        public virtual string SanitiseScope(string scope)
        {
            return this._parameterSanitiser.SanitiseScope(scope);
        }

        /// <summary>
        ///     Sanitise an audience.
        /// </summary>
        /// <param name="audience">
        ///     The audience.
        /// </param>
        /// <returns>
        ///     The sanitised audience.
        /// </returns>
        public virtual string SanitiseAudience(string audience)
        {
            return this._parameterSanitiser.SanitiseAudience(audience);
        }

        /// <summary>
        ///     Sanitise a storage partition.
        /// </summary>
        /// <param name="storagePartition">
        ///     The storage partition to sanitise.
        /// </param>
        /// <returns>
        ///     The sanitised storage partition.
        /// </returns>
        public virtual string SanitiseStoragePartition(string storagePartition)
        {
            return this._parameterSanitiser.SanitiseStoragePartition(storagePartition);
        }

        #endregion

        #region Token manipulation

        /// <summary>
        ///     Clears all existing tokens of both kinds for a particular client ID, scope, audience, and persistence category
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
        ///     An ID to allow you to partition your stored keys if required. If <c>null</c>, <paramref name="clientID"/> will be used as the storage partition ID.
        /// </param>
        public void ClearExistingTokens(string clientID, string scope, string audience, string storagePartition = null)
        {
            try
            {
                // The arguments are sanitised here, just as they are on store and read, so that
                // this clears the same entries that were written.
                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);
                audience = this.SanitiseAudience(audience);
                storagePartition = this.SanitiseStoragePartition(storagePartition);

                // Store nulls in both access and refresh tokens to clear existing ones
                this._accessTokenStorageOverride.Store(null, clientID, scope, audience, storagePartition);
                this._refreshTokenStorageOverride.Store(null, clientID, scope, audience, storagePartition);
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "Clear Existing Tokens");
            }
        }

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
        ///     An ID to allow you to partition your stored tokens if required. If <c>null</c>, <paramref name="clientID"/> will be used as the storage partition ID.
        /// </param>
        /// <returns>
        ///     An existing token, or <c>null</c>.
        /// </returns>
        public virtual Token RetrieveExistingAccessToken(string clientID, string scope, string audience, string storagePartition = null)
        {
            try
            {
                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);
                audience = this.SanitiseAudience(audience);
                storagePartition = this.SanitiseStoragePartition(storagePartition);

                Token existingToken = _accessTokenStorageOverride.Read(clientID, scope, audience, storagePartition);
                // An expired access token is reported as absent, but it is not removed from
                // storage.
                return existingToken == null || existingToken.Expiry.HasExpired ? null : existingToken;
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "Retrieve existing access token");
            }
        }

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
        ///     An ID to allow you to partition your stored tokens if required. If <c>null</c>, <paramref name="clientID"/> will be used as the storage partition ID.
        /// </param>
        /// <returns>
        ///     An existing token, or <c>null</c>.
        /// </returns>
        public virtual Token RetrieveExistingRefreshToken(string clientID, string scope, string audience, string storagePartition = null)
        {
            try
            {
                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);
                audience = this.SanitiseAudience(audience);
                storagePartition = this.SanitiseStoragePartition(storagePartition);

                // Refresh tokens carry no expiry check here. Whether one is still accepted is only
                // known when a refresh is tried.
                return _refreshTokenStorageOverride.Read(clientID, scope, audience, storagePartition);
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "Retrieve existing refresh token");
            }
		}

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
        ///     An ID to allow you to partition your stored keys if required. If <c>null</c>, <paramref name="clientID"/> will be used as the storage partition ID.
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
        public virtual async Task<AuthorisationResult> GetAccessTokenAsync(IAuth0Client auth0Client, string clientID, string scope, string audience, string storagePartition = null, OAuthOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
        {
			try
			{
				// Argument checks sit inside the try, so a null client surfaces as
				// OAuthArgumentException through ProcessThrownException.
				if (auth0Client == null)
				{
					throw new ArgumentNullException(nameof(auth0Client));
				}

				clientID = this.SanitiseClientID(clientID);
				scope = this.SanitiseScope(scope);
				audience = this.SanitiseAudience(audience);
				storagePartition = this.SanitiseStoragePartition(storagePartition);

				Dictionary<string, string> extraParameters = this.BuildExtraParameters(audience, options);

				this.Log("Get Access Token", LogLevel.Info, "Sending request");
				LoginResult loginResult = await auth0Client.LoginAsync(extraParameters, cancellationToken).ConfigureAwait(false);
				if (loginResult.IsError)
				{
					this.Log("Get Access Token", LogLevel.Warning, "Response is error: {0}", loginResult.Error);
					// The server's error string is passed on, so ProcessThrownException can turn
					// "UserCancel" and "Timeout" into cancellations.
					throw new OAuthCloudIDWebException(loginResult.Error);
				}
				Token accessToken = TokenFactory.CreateAccessToken(loginResult.AccessToken.ToSecureString(), loginResult.AccessTokenExpiration);
				this._accessTokenStorageOverride.Store(accessToken, clientID, scope, audience, storagePartition);
				Token refreshToken = null;
				// A stored refresh token is only replaced when the response carries a new one.
				// Otherwise the previous one stays in storage.
				if (loginResult.RefreshToken != null)
				{
					refreshToken = TokenFactory.CreateRefreshToken(loginResult.RefreshToken.ToSecureString());
					this._refreshTokenStorageOverride.Store(refreshToken, clientID, scope, audience, storagePartition);
				}
				IDToken idToken = null;
				if (loginResult.IdentityToken != null)
				{
					idToken = new IDToken(loginResult.IdentityToken, loginResult.User);
				}
				this.Log("Get Access Token", LogLevel.Info, "Authorisation successful: Access Token Expiry = {0}, Refresh Token Obtained = {1}", accessToken.Expiry, (refreshToken != null ? "Yes" : "No"));
				return new AuthorisationResult(accessToken, idToken);
			}
			catch (Exception exception)
			{
				throw this.ProcessThrownException(exception, "Get Access Token");
			}
        }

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
        ///     An ID to allow you to partition your stored keys if required. If <c>null</c>, <paramref name="clientID"/> will be used as the storage partition ID.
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
        public virtual async Task<AuthorisationResult> RefreshAccessTokenAsync(IAuth0Client auth0Client, Token refreshToken, string clientID, string scope, string audience, string storagePartition = null, OAuthOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null refresh token returns null before any validation and leaves storage
            // untouched.
            if (refreshToken == null)
            {
                return null;
            }
            try
            {
                if (auth0Client == null)
                {
                    throw new ArgumentNullException(nameof(auth0Client));
                }

                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);
                audience = this.SanitiseAudience(audience);
                storagePartition = this.SanitiseStoragePartition(storagePartition);

                try
                {
                    this.Log("Refresh Access Token", LogLevel.Info, "Sending request");
					// No audience is sent on refresh, only the option parameters.
					Dictionary<string, string> extraParameters = this.BuildExtraParameters(null, options);
					IdentityModel.OidcClient.Results.RefreshTokenResult refreshTokenResult = await auth0Client.RefreshTokenAsync(refreshToken.RawToken.FromSecureString(), extraParameters, cancellationToken).ConfigureAwait(false);
                    if (refreshTokenResult.IsError)
                    {
                        this.Log("Refresh Access Token", LogLevel.Warning, "Response is error: {0}", refreshTokenResult.Error);
                        if (refreshTokenResult.Error == "Forbidden")
                        {
                            this.Log("Refresh Access Token", LogLevel.Warning, "Server has likely rejected the refresh token");
                        }
                        throw new OAuthCloudIDWebException(refreshTokenResult.Error);
                    }
                    // On success the access token is always overwritten. The refresh token is only
                    // overwritten when the server returns a new one.
                    Token accessToken = TokenFactory.CreateAccessToken(refreshTokenResult.AccessToken.ToSecureString(), refreshTokenResult.AccessTokenExpiration);
                    this._accessTokenStorageOverride.Store(accessToken, clientID, scope, audience, storagePartition);
                    Token newRefreshToken = null;
                    if (refreshTokenResult.RefreshToken != null)
                    {
                        newRefreshToken = TokenFactory.CreateRefreshToken(refreshTokenResult.RefreshToken.ToSecureString());
                        this._refreshTokenStorageOverride.Store(newRefreshToken, clientID, scope, audience, storagePartition);
                    }
                    IDToken idToken = null;
                    if (refreshTokenResult.IdentityToken != null)
                    {
                        // Unlike the login paths, this ID token is built without user claims.
                        idToken = new IDToken(refreshTokenResult.IdentityToken);
                    }
                    this.Log("Refresh Access Token", LogLevel.Info, "Authorisation successful (Via refresh): Access Token Expiry = {0}, Refresh Token Obtained = {1}", accessToken.Expiry, (newRefreshToken != null ? "Yes" : "No"));
                    return new AuthorisationResult(accessToken, idToken);
                }
                catch (OAuthCloudIDWebException exception)
                {
                    this.Log("Refresh Access Token", LogLevel.Warning, "Refresh of access token failed, continuing: {0}", exception.Error);
                    this._refreshTokenStorageOverride.Store(null, clientID, scope, audience, storagePartition);
                    return null;
                }
            }
            catch (Exception exception)
            {
                // Every other failure also clears the stored refresh token, including cancellation
                // and argument errors, and is then thrown as a processed exception.
                this._refreshTokenStorageOverride.Store(null, clientID, scope, audience, storagePartition);
                throw this.ProcessThrownException(exception, "Refresh Access Token");
            }
        }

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
        public virtual async Task<UserInfoResult> GetUserInfoAsync(IAuth0Client auth0Client, Token accessToken)
        {
            try
            {
                if (auth0Client == null)
                {
                    throw new ArgumentNullException(nameof(auth0Client));
                }

                if (accessToken == null)
                {
                    throw new ArgumentNullException(nameof(accessToken));
                }
                this.Log("Get user info", LogLevel.Info, "Sending request");
                // No cancellation token is passed, so this request cannot be cancelled.
                IdentityModel.OidcClient.Results.UserInfoResult result = await auth0Client.GetUserInfoAsync(accessToken.RawToken.FromSecureString()).ConfigureAwait(false);
                if (result.IsError)
                {
                    this.Log("Get user info", LogLevel.Warning, "Response is error: {0}", result.Error);
                    throw new OAuthCloudIDWebException(result.Error);
                }
                return new UserInfoResult(result.Claims);
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "Get user info");
            }
        }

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
        public virtual async Task<LogoutResult> LogoutAsync(IAuth0Client auth0Client, bool federated = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                if (auth0Client == null)
                {
                    throw new ArgumentNullException(nameof(auth0Client));
                }

                this.Log("Logout existing session", LogLevel.Info, "Sending request");
                BrowserResultType browserResult = await auth0Client.LogoutAsync(federated, null, cancellationToken).ConfigureAwait(false);
                // The browser result is converted by member name, so LogoutResult needs a member
                // with the same name for every BrowserResultType value. Any name without a match
                // makes Enum.Parse throw ArgumentException, which surfaces as
                // OAuthArgumentException.
                LogoutResult logoutResult = (LogoutResult)Enum.Parse(typeof(LogoutResult), browserResult.ToString());
                this.Log("Logout existing session", LogLevel.Info, "Logout result = {0}, Success = {1}", logoutResult, logoutResult == LogoutResult.Success ? "Yes" : "No");
                return logoutResult;
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "Logout existing session");
            }
        }

        /// <summary>
        ///     Begin authorisation of the OAuth access token. Performs non-interactive portion of authorisation. The caller is responsible for activating a web browser and navigating to the URL contained in the ouput authorisation state.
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
        public virtual async Task<AuthorisationState> BeginAuthorisationAsync(IAuth0Client auth0Client, string audience, OAuthOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                if (auth0Client == null)
                {
                    throw new ArgumentNullException(nameof(auth0Client));
                }

                // Only the audience is used here, and nothing is stored. The returned state must
                // be kept and passed unchanged to EndAuthorisationAsync.
                audience = this.SanitiseAudience(audience);
                Dictionary<string, string> extraParameters = this.BuildExtraParameters(audience, options);

                this.Log("Begin authorisation", LogLevel.Info, "Sending request");
                AuthorizeState result = await auth0Client.PrepareLoginAsync(extraParameters, cancellationToken).ConfigureAwait(false);
                this.Log("Begin authorisation", LogLevel.Info, "Begin authorisation successful: Start Url = {0}", result.StartUrl);
                // All five values are needed later to rebuild the AuthorizeState that the response
                // is checked against.
                return new AuthorisationState(result.StartUrl, result.Nonce, result.State, result.CodeVerifier, result.RedirectUri);
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "Begin authorisation");
            }
        }

        /// <summary>
        ///     Completes the authorisation of the OAuth access token. May prompt the user to authorise access via the launch of a web browser.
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
        ///     An ID to allow you to partition your stored keys if required. If <c>null</c>, <paramref name="clientID"/> will be used as the storage partition ID.
        /// </param>
        /// <param name="cancellationToken">
        ///     The cancellation token.
        /// </param>
        /// <returns>
        ///     The authorisation result.
        /// </returns>
        public virtual async Task<AuthorisationResult> EndAuthorisationAsync(IAuth0Client auth0Client, AuthorisationState authorisationState, string authorisationResultUrl, string clientID, string scope, string audience, string storagePartition = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                if (auth0Client == null)
                {
                    throw new ArgumentNullException(nameof(auth0Client));
                }

                if (authorisationState == null)
                {
                    throw new ArgumentNullException(nameof(authorisationState));
                }

                // The callback URL must be a well-formed absolute URI. A relative or blank value
                // is rejected before any request is made.
                if (String.IsNullOrWhiteSpace(authorisationResultUrl) || !Uri.IsWellFormedUriString(authorisationResultUrl, UriKind.Absolute))
                {
                    throw new ArgumentException("Must be a valid URI", nameof(authorisationResultUrl));
                }

                clientID = this.SanitiseClientID(clientID);
                scope = this.SanitiseScope(scope);
                audience = this.SanitiseAudience(audience);
                storagePartition = this.SanitiseStoragePartition(storagePartition);

                this.Log("End authorisation", LogLevel.Info, "Sending request");
                // The AuthorizeState is rebuilt field by field from the saved state. Any change
                // between begin and end makes the response fail to match.
                LoginResult result = await auth0Client.ProcessResponseAsync(authorisationResultUrl, new AuthorizeState()
                {
                    StartUrl = authorisationState.StartUrl,
                    Nonce = authorisationState.Nonce,
                    State = authorisationState.State,
                    CodeVerifier = authorisationState.CodeVerifier,
                    RedirectUri = authorisationState.RedirectUri
                }, null, cancellationToken).ConfigureAwait(false);
                if (result.IsError)
                {
                    this.Log("End authorisation", LogLevel.Warning, "Response is error: {0}", result.Error);
                    throw new OAuthCloudIDWebException(result.Error);
                }
                // Tokens are stored under the sanitised key, the same way as in
                // GetAccessTokenAsync, so later retrieval finds them.
                Token accessToken = TokenFactory.CreateAccessToken(result.AccessToken.ToSecureString(), result.AccessTokenExpiration);
                this._accessTokenStorageOverride.Store(accessToken, clientID, scope, audience, storagePartition);
                Token refreshToken = null;
                if (result.RefreshToken != null)
                {
                    refreshToken = TokenFactory.CreateRefreshToken(result.RefreshToken.ToSecureString());
                    this._refreshTokenStorageOverride.Store(refreshToken, clientID, scope, audience, storagePartition);
                }
                IDToken idToken = null;
                if (result.IdentityToken != null)
                {
                    idToken = new IDToken(result.IdentityToken, result.User);
                }
                this.Log("End authorisation", LogLevel.Info, "End authorisation successful: Access Token Expiry = {0}, Refresh Token Obtained = {1}", accessToken.Expiry, (refreshToken != null ? "Yes" : "No"));
                return new AuthorisationResult(accessToken, idToken);
            }
            catch (Exception exception)
            {
                throw this.ProcessThrownException(exception, "End authorisation");
            }
        }
		#endregion

		#region Helpers

		/// <summary>
		/// Builds the extra authorise parameters. deviceName is added whenever options are given,
		/// even if it is blank. ui_locales is added only when it is non-blank, prompt=login forces
		/// the login screen, and audience is added only when non-blank. For example, DeviceName
		/// "PC1", ForceUserInteraction true and audience "api" give deviceName=PC1, prompt=login
		/// and audience=api. The keys are all distinct, so Add never throws for a duplicate key.
		/// </summary>
		private Dictionary<string, string> BuildExtraParameters(string audience, OAuthOptions options)
		{
			Dictionary<string, string> extraParameters = new Dictionary<string, string>();

			if (options != null)
			{
				extraParameters.Add("deviceName", options.DeviceName);
				if (!String.IsNullOrWhiteSpace(options.UILocales))
				{
					extraParameters.Add("ui_locales", options.UILocales);
				}
				if (options.ForceUserInteraction)
				{
					extraParameters.Add("prompt", "login");
				}
			}

			if (!String.IsNullOrWhiteSpace(audience))
			{
				extraParameters.Add("audience", audience);
			}

			return extraParameters;
		}

		#endregion
	}
}
