// Plain stand-in for the Auth0 sign-in service and for the browser in which its user signs in:
// neither can be had here. It issues and checks tokens in memory for one user, from what it is
// given, so that the library's authorisation jobs can run; it is not a sign-in service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;

namespace Auth0.OidcClient
{
    /// <summary>
    /// Stand-in client that does the sign-in service's and the browser's part in memory.
    /// </summary>
    public class StandInAuth0Client : IAuth0Client
    {
        private readonly string _domain;
        private readonly string _clientID;
        private readonly string _userName;

        /// <summary>
        /// Authorisation codes issued and not yet used, with the audience of each
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _codes = new();

        /// <summary>
        /// Refresh tokens issued and not revoked, with the audience of each
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _refreshTokens = new();

        /// <summary>
        /// Access tokens issued and not revoked, with the audience and expiration of each
        /// </summary>
        private readonly ConcurrentDictionary<string, (string audience, DateTime expiration)> _accessTokens = new();

        /// <summary>
        /// Initialises a new instance of the <see cref="StandInAuth0Client"/> class.
        /// </summary>
        /// <param name="domain">Domain of the sign-in service</param>
        /// <param name="clientID">Client ID of the application</param>
        /// <param name="userName">Name of the user who signs in</param>
        public StandInAuth0Client(string domain, string clientID, string userName)
        {
            _domain = domain;
            _clientID = clientID;
            _userName = userName;
        }

        /// <summary>
        /// Lifetime of the access tokens issued; negative to issue tokens that have already expired
        /// </summary>
        public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);

        /// <inheritdoc/>
        public async Task<LoginResult> LoginAsync(IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default)
        {
            // The user signs in through the browser meanwhile
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            return new IssuedLoginResult(Issue(Parameter(extraParameters, "audience")));
        }

        /// <inheritdoc/>
        public Task<AuthorizeState> PrepareLoginAsync(IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default)
        {
            var state = new AuthorizeState { State = NewToken(), Nonce = NewToken(), CodeVerifier = NewToken(), RedirectUri = $"https://{_domain}/callback" };
            var query = new Dictionary<string, string> { ["client_id"] = _clientID, ["redirect_uri"] = state.RedirectUri, ["state"] = state.State, ["nonce"] = state.Nonce }
                .Concat(extraParameters?.Where(parameter => parameter.Value != null) ?? Enumerable.Empty<KeyValuePair<string, string>>());
            state.StartUrl = $"https://{_domain}/authorize?" + string.Join("&", query.Select(parameter => parameter.Key + "=" + Uri.EscapeDataString(parameter.Value)));
            return Task.FromResult(state);
        }

        /// <summary>
        /// The browser's and the user's part of a sign-in prepared by <see cref="PrepareLoginAsync"/>:
        /// the user signs in at the start URL, and the browser is sent back with a new authorisation code.
        /// </summary>
        /// <param name="startUrl">The start URL of the sign-in</param>
        /// <returns>The URL the browser is sent back to</returns>
        public string SignIn(string startUrl)
        {
            var query = Query(startUrl);
            string code = NewToken();
            _codes[code] = Parameter(query, "audience");
            return $"{query["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(query["state"])}";
        }

        /// <inheritdoc/>
        public Task<LoginResult> ProcessResponseAsync(string data, AuthorizeState state, IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default)
        {
            var query = Query(data);
            if (query.TryGetValue("error", out string error))
            {
                return Task.FromResult(new LoginResult(error));
            }
            if (Parameter(query, "state") != state.State)
            {
                return Task.FromResult(new LoginResult("invalid_state"));
            }
            if (!query.TryGetValue("code", out string code) || !_codes.TryRemove(code, out string audience))
            {
                return Task.FromResult(new LoginResult("invalid_grant"));
            }
            return Task.FromResult<LoginResult>(new IssuedLoginResult(Issue(audience)));
        }

        /// <inheritdoc/>
        public Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default)
        {
            if (refreshToken == null || !_refreshTokens.TryRemove(refreshToken, out string audience))
            {
                return Task.FromResult(new RefreshTokenResult { Error = "invalid_grant" });
            }
            return Task.FromResult<RefreshTokenResult>(new IssuedRefreshTokenResult(Issue(audience)));
        }

        /// <inheritdoc/>
        public Task<UserInfoResult> GetUserInfoAsync(string accessToken)
        {
            if (accessToken == null || !_accessTokens.TryGetValue(accessToken, out var issued) || issued.expiration <= DateTime.UtcNow)
            {
                return Task.FromResult(new UserInfoResult { Error = "Unauthorized" });
            }
            return Task.FromResult<UserInfoResult>(new ClaimsResult(UserClaims().Append(new Claim("aud", issued.audience ?? string.Empty))));
        }

        /// <inheritdoc/>
        public Task<BrowserResultType> LogoutAsync(bool federated = false, IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default)
        {
            // The user's session ends: every token issued to the user is revoked
            _codes.Clear();
            _refreshTokens.Clear();
            _accessTokens.Clear();
            return Task.FromResult(BrowserResultType.Success);
        }

        /// <summary>
        /// Issue new tokens to the user for an audience
        /// </summary>
        private IssuedTokens Issue(string audience)
        {
            var user = new ClaimsPrincipal(new ClaimsIdentity(UserClaims(), "stand-in"));
            var tokens = new IssuedTokens
            {
                AccessToken = NewToken(),
                AccessTokenExpiration = DateTime.UtcNow + AccessTokenLifetime,
                RefreshToken = NewToken(),
                IdentityToken = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken($"https://{_domain}/", _clientID, user.Claims)),
                User = user
            };
            _accessTokens[tokens.AccessToken] = (audience, tokens.AccessTokenExpiration);
            _refreshTokens[tokens.RefreshToken] = audience;
            return tokens;
        }

        /// <summary>
        /// The user's claims
        /// </summary>
        private IEnumerable<Claim> UserClaims()
        {
            return new[] { new Claim("sub", "stand-in|" + _userName), new Claim("name", _userName) };
        }

        private static string NewToken() => Guid.NewGuid().ToString("N");

        private static string Parameter(IDictionary<string, string> parameters, string name)
        {
            return parameters != null && parameters.TryGetValue(name, out string value) ? value : null;
        }

        /// <summary>
        /// The parameters of a URL's query
        /// </summary>
        private static Dictionary<string, string> Query(string url)
        {
            return new Uri(url).Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(parameter => parameter.Split(new[] { '=' }, 2))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty);
        }

        /// <summary>
        /// Tokens issued together
        /// </summary>
        private class IssuedTokens
        {
            public string AccessToken;
            public DateTime AccessTokenExpiration;
            public string RefreshToken;
            public string IdentityToken;
            public ClaimsPrincipal User;
        }

        /// <summary>
        /// Login result of issued tokens
        /// </summary>
        private class IssuedLoginResult : LoginResult
        {
            private readonly IssuedTokens _tokens;

            public IssuedLoginResult(IssuedTokens tokens) => _tokens = tokens;

            public override string AccessToken => _tokens.AccessToken;
            public override DateTime AccessTokenExpiration => _tokens.AccessTokenExpiration;
            public override string RefreshToken => _tokens.RefreshToken;
            public override string IdentityToken => _tokens.IdentityToken;
            public override ClaimsPrincipal User => _tokens.User;
        }

        /// <summary>
        /// Refresh result of issued tokens
        /// </summary>
        private class IssuedRefreshTokenResult : RefreshTokenResult
        {
            private readonly IssuedTokens _tokens;

            public IssuedRefreshTokenResult(IssuedTokens tokens) => _tokens = tokens;

            public override string AccessToken => _tokens.AccessToken;
            public override DateTime AccessTokenExpiration => _tokens.AccessTokenExpiration;
            public override string RefreshToken => _tokens.RefreshToken;
            public override string IdentityToken => _tokens.IdentityToken;
        }

        /// <summary>
        /// User info result of the user's claims
        /// </summary>
        private class ClaimsResult : UserInfoResult
        {
            private readonly IEnumerable<Claim> _claims;

            public ClaimsResult(IEnumerable<Claim> claims) => _claims = claims;

            public override IEnumerable<Claim> Claims => _claims;
        }
    }
}
