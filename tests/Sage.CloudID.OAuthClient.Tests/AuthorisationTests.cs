using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Auth0.OidcClient;
using Sage.CloudID.OAuthClient.Exceptions;
using Sage.CloudID.OAuthClient.Storage;
using Xunit;

namespace Sage.CloudID.OAuthClient.Tests
{
    /// <summary>
    /// The authorisation jobs through <see cref="OAuth"/> and <see cref="OAuthClientService"/>,
    /// against the stand-in sign-in service
    /// </summary>
    public class AuthorisationTests : TemporaryFolderTest, IAuth0ClientFactory, IAuthorisationPrecondition
    {
        private const string Audience = "https://api.example.test";
        private const string UserName = "alice";

        /// <summary>
        /// The stand-in client the factory hands out
        /// </summary>
        private readonly StandInAuth0Client _client;

        /// <summary>
        /// Initialises a new instance of the <see cref="AuthorisationTests"/> class, with its own client ID.
        /// </summary>
        public AuthorisationTests() {
            // xUnit builds a new instance for each test, so each test has its own client ID and
            // finds only the tokens it stored itself.
            ClientID = "client-" + Guid.NewGuid().ToString("N");
            _client = new StandInAuth0Client("id.example.test", ClientID, UserName);
        }

        /// <inheritdoc/>
        public string ClientID { get; }

        /// <inheritdoc/>
        public string Scope => "openid offline_access";

        /// <inheritdoc/>
        public IAuth0Client CreateClientInstance() => _client;

        /// <summary>
        /// The precondition of these tests refuses
        /// </summary>
        public Task<bool> ShouldBeginAuthorisationAsync() => Task.FromResult(false);

        /// <summary>
        /// Every OAuth a test makes shares the test's folder, so a new instance sees what an
        /// earlier one stored on disk.
        /// </summary>
        private OAuth NewOAuth() => new OAuth(persistentStorageLocation: Folder);

        private OAuthClientService NewService(IAuthorisationPrecondition precondition = null) => new OAuthClientService(persistentStorageLocation: Folder, authorisationPrecondition: precondition);

        /// <summary>
        /// Reads under the same client ID, scope and audience the calls under test use. Gives null
        /// when nothing is stored.
        /// </summary>
        private string StoredRefreshToken() => new PersistentOAuthRefreshTokenStorage(Folder).Read(ClientID, Scope, Audience)?.RawToken.FromSecureString();

        private static string Raw(AuthorisationResult result) => result.AccessToken.RawToken.FromSecureString();

        /// <summary>
        /// A sign-in keeps the refresh token on disk; the next call reuses the access token
        /// </summary>
        [Fact]
        public async Task SignInThenExistingTokenIsReused() {
            var oauth = NewOAuth();
            var signedIn = await oauth.AuthoriseAsync(this, Audience);
            Assert.Equal(UserName, signedIn.IDToken.User.FindFirst("name").Value);
            Assert.NotNull(StoredRefreshToken());

            var existing = await oauth.AuthoriseAsync(this, Audience);
            Assert.Equal(Raw(signedIn), Raw(existing));
            // A reused access token comes back without an ID token, so a null ID token shows that
            // no second sign-in took place.
            Assert.Null(existing.IDToken);
        }

        /// <summary>
        /// A new instance refreshes through the persisted refresh token and stores the new one
        /// </summary>
        [Fact]
        public async Task RefreshesThroughPersistedRefreshToken() {
            // A lifetime in the past makes the first access token expired at once, so the next
            // instance cannot reuse it and must refresh.
            _client.AccessTokenLifetime = TimeSpan.FromMinutes(-1);
            var signedIn = await NewOAuth().AuthoriseAsync(this, Audience);
            string firstRefreshToken = StoredRefreshToken();
            // Set back before the refresh so that the refreshed access token is live.
            _client.AccessTokenLifetime = TimeSpan.FromHours(1);

            // Suppressing user interaction proves the new token came from the stored refresh token
            // and not from a sign-in.
            var refreshed = await NewOAuth().AuthoriseAsync(this, Audience, new OAuthOptions { SupressUserInteraction = true });
            Assert.NotEqual(Raw(signedIn), Raw(refreshed));
            Assert.False(refreshed.AccessToken.Expiry.HasExpired);
            // The refresh stores a new refresh token in place of the first one.
            Assert.NotEqual(firstRefreshToken, StoredRefreshToken());
            Assert.NotNull(StoredRefreshToken());
        }

        /// <summary>
        /// User info gives the user's claims for the audience
        /// </summary>
        [Fact]
        public async Task GetsUserInfo() {
            var oauth = NewOAuth();
            var signedIn = await oauth.AuthoriseAsync(this, Audience);
            var info = await oauth.GetUserInfoAsync(this, signedIn.AccessToken);
            Assert.Equal(new[] { "sub=stand-in|alice", "name=alice", "aud=" + Audience }, info.Claims.Select(claim => claim.Type + "=" + claim.Value));
        }

        /// <summary>
        /// Logout succeeds, and the old access token no longer gives user info
        /// </summary>
        [Fact]
        public async Task LogoutEndsTheSession() {
            var oauth = NewOAuth();
            var signedIn = await oauth.AuthoriseAsync(this, Audience);
            Assert.Equal(LogoutResult.Success, await oauth.LogoutAsync(this));
            await Assert.ThrowsAnyAsync<OAuthException>(() => oauth.GetUserInfoAsync(this, signedIn.AccessToken));
        }

        /// <summary>
        /// The server flow from begin to end stores the tokens, and the next begin returns them
        /// </summary>
        [Fact]
        public async Task ServerFlowBeginsAndEnds() {
            var service = NewService();
            var begun = await service.BeginAuthorisationAsync(this, Audience);
            Assert.Null(begun.AuthorisationResult);
            // SignIn acts as the user at the start URL and gives back the redirect URL the app
            // would receive.
            string resultUrl = _client.SignIn(begun.AuthorisationState.StartUrl);
            Assert.True(begun.AuthorisationResultUrlChecker.IsAuthorisationResultUrl(resultUrl));

            var ended = await service.EndAuthorisationAsync(this, begun.AuthorisationState, resultUrl, Audience);
            Assert.Equal(UserName, ended.IDToken.User.FindFirst("name").Value);
            Assert.Contains((await NewOAuth().GetUserInfoAsync(this, ended.AccessToken)).Claims, claim => claim.Type == "aud" && claim.Value == Audience);

            // The tokens are now stored, so begin returns them and no state for a new flow.
            var again = await service.BeginAuthorisationAsync(this, Audience);
            Assert.Null(again.AuthorisationState);
            Assert.Equal(Raw(ended), Raw(again.AuthorisationResult));
        }

        /// <summary>
        /// With nothing stored, suppressed user interaction throws
        /// </summary>
        [Fact]
        public async Task SuppressedInteractionThrowsWhenOnlySignInWouldDo() {
            await Assert.ThrowsAsync<OAuthUserInteractionSuppressedException>(() => NewOAuth().AuthoriseAsync(this, Audience, new OAuthOptions { SupressUserInteraction = true }));
        }

        /// <summary>
        /// A rejected refresh token gives no result and is cleared; the next call signs in
        /// </summary>
        [Fact]
        public async Task RejectedRefreshTokenIsCleared() {
            // This refresh token was never issued by the client, so the first call's refresh is
            // rejected.
            new PersistentOAuthRefreshTokenStorage(Folder).Store(TestTokens.Live("not-issued"), ClientID, Scope, Audience);
            var oauth = NewOAuth();
            // A rejected refresh gives null and does not fall through to a sign-in. Only the next
            // call signs in.
            Assert.Null(await oauth.AuthoriseAsync(this, Audience));
            Assert.Null(StoredRefreshToken());
            Assert.NotNull(await oauth.AuthoriseAsync(this, Audience));
        }

        /// <summary>
        /// An error result URL, and one with another state, each fail
        /// </summary>
        [Fact]
        public async Task ServerFlowFailsOnErrorOrForeignState() {
            var service = NewService();
            var state = (await service.BeginAuthorisationAsync(this, Audience)).AuthorisationState;
            // This URL carries the right state, so the error parameter alone makes it fail.
            await Assert.ThrowsAsync<OAuthCloudIDWebException>(() => service.EndAuthorisationAsync(this, state, state.RedirectUri + "?error=access_denied&state=" + state.State, Audience));

            // Signing in under another state gives a result URL whose state does not match the
            // begun one.
            string foreignResultUrl = _client.SignIn(state.StartUrl.Replace("state=" + state.State, "state=other"));
            await Assert.ThrowsAsync<OAuthCloudIDWebException>(() => service.EndAuthorisationAsync(this, state, foreignResultUrl, Audience));
        }

        /// <summary>
        /// A precondition that says no makes begin and end return null
        /// </summary>
        [Fact]
        public async Task RefusingPreconditionAborts() {
            // This class's precondition always answers false.
            var service = NewService(precondition: this);
            Assert.Null(await service.BeginAuthorisationAsync(this, Audience));
            // The state comes from a service without a precondition, because the refusing service
            // returns null from begin.
            var state = (await NewService().BeginAuthorisationAsync(this, Audience)).AuthorisationState;
            Assert.Null(await service.EndAuthorisationAsync(this, state, _client.SignIn(state.StartUrl), Audience));
        }

        /// <summary>
        /// Two authorisations at once sign in once
        /// </summary>
        [Fact]
        public async Task ConcurrentAuthorisationsSignInOnce() {
            var oauth = NewOAuth();
            // Both calls start on one instance before either finishes. The same access token from
            // both shows they did not each sign in.
            var results = await Task.WhenAll(oauth.AuthoriseAsync(this, Audience), oauth.AuthoriseAsync(this, Audience));
            Assert.Equal(Raw(results[0]), Raw(results[1]));
        }

        /// <summary>
        /// A cancelled sign-in throws <see cref="OAuthCancelledException"/>
        /// </summary>
        [Fact]
        public async Task CancelledSignInThrows() {
            // The token is cancelled before the call, so the sign-in is cancelled at once.
            await Assert.ThrowsAsync<OAuthCancelledException>(() => NewOAuth().AuthoriseAsync(this, Audience, null, new CancellationToken(true)));
        }

        /// <summary>
        /// The checker accepts absolute URLs with a code or an error, and nothing else
        /// </summary>
        [Theory]
        [InlineData("https://app.example.test/callback?code=abc&state=xyz", true)]
        [InlineData("https://app.example.test/callback?state=xyz&error=access_denied", true)]
        [InlineData("https://app.example.test/callback?state=xyz&codes=1", false)]
        [InlineData("callback?code=abc", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void CheckerRecognisesResultUrls(string url, bool expected) {
            // The parameter name must match exactly, so "codes" does not count. Relative, empty
            // and null URLs give false rather than throwing.
            Assert.Equal(expected, new AuthorisationResultUrlChecker().IsAuthorisationResultUrl(url));
        }
    }
}
