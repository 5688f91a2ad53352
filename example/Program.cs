/*
 * Runs the library's flows in a fixed order and prints one line per step. The exit code is 2 for
 * too few arguments, 1 when an OAuthException escapes, and 0 otherwise. Program acts as its own
 * IAuth0ClientFactory, so each step gets the same client instance back. The OAuth and
 * OAuthClientService objects share one storage folder. The first sign-in must run before the later
 * steps, which look for the tokens it stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Auth0.OidcClient;
using Sage.CloudID.OAuthClient;
using Sage.CloudID.OAuthClient.Exceptions;
using Sage.CloudID.OAuthClient.Storage;

namespace Example
{
    /// <summary>
    /// Signs a user in through the library, against the stand-in sign-in service of stubs/, and
    /// prints one line a step: sign-in, existing token, user info, refresh, server flow, logout.
    /// </summary>
    public class Program : IAuth0ClientFactory
    {
        /// <summary>
        /// The stand-in sign-in service and browser
        /// </summary>
        private readonly StandInAuth0Client _client;

        /// <summary>
        /// ClientID and Scope are handed back through the factory interface, so the library reads
        /// them from here rather than from the calls' arguments.
        /// </summary>
        private Program(string clientID, string scope, string userName) {
            ClientID = clientID;
            Scope = scope;
            _client = new StandInAuth0Client("id.example.test", clientID, userName);
        }

        /// <inheritdoc/>
        public string ClientID { get; }

        /// <inheritdoc/>
        public string Scope { get; }

        /// <inheritdoc/>
        public IAuth0Client CreateClientInstance() => _client;

        /// <summary>
        /// Example.exe CLIENT_ID SCOPE AUDIENCE USER [STORAGE_FOLDER]
        /// </summary>
        public static async Task<int> Main(string[] args) {
            // Four arguments are required, and an optional fifth picks the storage folder. Exit
            // code 2 keeps wrong usage apart from code 1 for an OAuth failure.
            if (args.Length < 4) {
                Console.Error.WriteLine("usage: Example.exe CLIENT_ID SCOPE AUDIENCE USER [STORAGE_FOLDER]");
                return 2;
            }
            string audience = args[2];
            // With no folder given, a random name under the temp path is used, so each such run
            // starts with no stored tokens.
            string folder = args.Length > 4 ? args[4] : Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var factory = new Program(args[0], args[1], args[3]);
            Action<LogLevel, string> log = (level, message) => Console.Error.WriteLine($"[{level}] {message}");

            try {
                var oauth = new OAuth(log, persistentStorageLocation: folder);
                var signedIn = await oauth.AuthoriseAsync(factory, audience, new OAuthOptions { ForceUserInteraction = true });
                // IDToken and User may be null, so the null-conditional chain prints an empty name
                // instead of throwing. AccessToken is not guarded.
                Console.WriteLine($"signed in: {signedIn.IDToken?.User?.FindFirst("name")?.Value}, access token expires {signedIn.AccessToken.Expiry}");

                var existing = await oauth.AuthoriseAsync(factory, audience);
                // This call passes no options, and it compares the raw token text of both results.
                // If they are equal, the second call returned the stored token.
                Console.WriteLine($"existing token reused: {existing.AccessToken.RawToken.FromSecureString() == signedIn.AccessToken.RawToken.FromSecureString()}");

                var userInfo = await oauth.GetUserInfoAsync(factory, existing.AccessToken);
                Console.WriteLine("user info: " + string.Join(", ", userInfo.Claims.Select(claim => claim.Type + "=" + claim.Value)));

                new InMemoryOAuthAccessTokenStorage().Clear();
                // SupressUserInteraction makes the call throw
                // OAuthUserInteractionSuppressedException instead of signing in, so this step
                // succeeds only without a new sign-in.
                var refreshed = await oauth.AuthoriseAsync(factory, audience, new OAuthOptions { SupressUserInteraction = true });
                Console.WriteLine($"refreshed: new access token, expires {refreshed.AccessToken.Expiry}");

                var service = new OAuthClientService(log, persistentStorageLocation: folder);
                var begun = await service.BeginAuthorisationAsync(factory, audience, new OAuthOptions { ForceUserInteraction = true });
                Console.WriteLine("server flow start: " + begun.AuthorisationState.StartUrl);
                // The URL that the client's SignIn returns for the start URL is used as the URL
                // the browser was sent back to.
                string resultUrl = factory._client.SignIn(begun.AuthorisationState.StartUrl);
                // The checker accepts any absolute URL whose query holds a code or error parameter
                // name, so true does not mean the sign-in succeeded.
                Console.WriteLine("server flow result URL accepted: " + begun.AuthorisationResultUrlChecker.IsAuthorisationResultUrl(resultUrl));
                // The AuthorisationState from the begin step must be passed back, since it carries
                // the nonce, state, code verifier and redirect URI of the request.
                var ended = await service.EndAuthorisationAsync(factory, begun.AuthorisationState, resultUrl, audience);
                Console.WriteLine("server flow signed in: " + ended.IDToken?.User?.FindFirst("name")?.Value);

                Console.WriteLine("logout: " + await oauth.LogoutAsync(factory));
                return 0;
            }
            catch (OAuthException exception) {
                // Only OAuthException and its subclasses are caught here. Any other exception
                // leaves Main unhandled.
                Console.Error.WriteLine("error: " + exception.Message);
                return 1;
            }
        }
    }
}
