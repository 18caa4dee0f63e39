using System;
using System.Configuration;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Gmail.v1;
using Google.Apis.Util.Store;
using Newtonsoft.Json.Linq;

namespace GardeVio.Integrations
{
    public enum OAuthProvider
    {
        Google
    }

    /// <summary>The tokens a sign-in hands back, and the account they belong to.</summary>
    public struct OAuthToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>The signed-in account's email address.</summary>
        public string AccountId { get; set; }
        /// <summary>When the access token runs out (UTC).</summary>
        public DateTime Expiry { get; set; }
    }

    /// <summary>
    /// Google sign-in (OAuth 2.0 authorization code flow with PKCE, Google.Apis.Auth) for sending
    /// alerts through the Gmail API. The browser opens Google's consent page and hands the code
    /// back to a loopback listener. The app keeps the tokens in its own settings, so nothing is
    /// cached by the library.
    ///
    /// appSettings of the app's .exe.config: GoogleClientId / GoogleClientSecret (the app's OAuth
    /// client); GoogleSignInBaseUrl (empty = Google's own endpoints; else a sign-in server serving
    /// o/oauth2/v2/auth, token and revoke under that address); BrowserCommand (empty = the
    /// system's default browser; else a program, with arguments, run with the sign-in address).
    /// </summary>
    public class Authenticator
    {
        private static readonly string[] GoogleScopes = { "openid", "email", GmailService.Scope.GmailSend };

        // Read once, on first use, so every later call (on any thread) sees the same values.
        private static readonly string SignInBaseUrl = ConfigurationManager.AppSettings["GoogleSignInBaseUrl"];
        private static readonly string ClientId = ConfigurationManager.AppSettings["GoogleClientId"] ?? "";
        private static readonly string ClientSecret = ConfigurationManager.AppSettings["GoogleClientSecret"] ?? "";
        private static readonly string BrowserCommand = ConfigurationManager.AppSettings["BrowserCommand"];

        public async Task<OAuthToken?> AuthenticateAsync(OAuthProvider provider, IWin32Window owner, CancellationToken cancellationToken)
        {
            if (provider != OAuthProvider.Google)
                throw new NotSupportedException("Sign-in provider not supported: " + provider);

            var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                CreateGoogleInitializer(), GoogleScopes, "user", true, cancellationToken,
                new NullDataStore(), new BrowserCodeReceiver()).ConfigureAwait(false);

            var token = credential?.Token;
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
            {
                Logger.Log("[Authenticator] Google sign-in returned no access token.");
                return null;
            }

            var result = new OAuthToken
            {
                AccessToken = token.AccessToken,
                RefreshToken = token.RefreshToken,
                AccountId = ReadEmailFromIdToken(token.IdToken),
                Expiry = token.IssuedUtc.AddSeconds(token.ExpiresInSeconds ?? 3600)
            };
            Logger.Log($"[Authenticator] Google sign-in succeeded for {result.AccountId}.");

            // The browser had the focus; bring the window that asked back to the front.
            if (owner is Control window && !window.IsDisposed)
                window.BeginInvoke(new Action(() => window.FindForm()?.Activate()));
            return result;
        }

        /// <summary>Revokes a Google token at the sign-in server (sign-out).</summary>
        public async Task SignOutAsync(OAuthProvider provider, string token, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(token)) return;
            using (var flow = CreateGoogleFlow())
                await flow.RevokeTokenAsync("user", token, cancellationToken).ConfigureAwait(false);
            Logger.Log("[Authenticator] Google token revoked.");
        }

        /// <summary>
        /// A credential over stored tokens; it refreshes the access token at the sign-in server
        /// when it has run out.
        /// </summary>
        public UserCredential CreateGoogleCredential(string accessToken, string refreshToken, DateTime expiryUtc)
        {
            var token = new TokenResponse
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresInSeconds = 3600,
                IssuedUtc = expiryUtc.ToUniversalTime().AddSeconds(-3600)
            };
            return new UserCredential(CreateGoogleFlow(), "user", token);
        }

        private GoogleAuthorizationCodeFlow CreateGoogleFlow()
        {
            var initializer = CreateGoogleInitializer();
            initializer.Scopes = GoogleScopes;
            initializer.DataStore = new NullDataStore();
            return new GoogleAuthorizationCodeFlow(initializer);
        }

        private static GoogleAuthorizationCodeFlow.Initializer CreateGoogleInitializer()
        {
            var initializer = string.IsNullOrWhiteSpace(SignInBaseUrl)
                ? new GoogleAuthorizationCodeFlow.Initializer()
                : new SignInServerInitializer(SignInBaseUrl.TrimEnd('/') + "/");
            initializer.ClientSecrets = new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret };
            return initializer;
        }

        /// <summary>The email claim of the OpenID id_token (its middle, Base64url JSON part).</summary>
        private static string ReadEmailFromIdToken(string idToken)
        {
            try
            {
                string[] parts = idToken?.Split('.');
                if (parts == null || parts.Length < 2) return null;
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                return (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["email"];
            }
            catch (Exception ex)
            {
                Logger.Log("[Authenticator] Could not read the account from the id_token: " + ex.Message);
                return null;
            }
        }

        private sealed class SignInServerInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            public SignInServerInitializer(string baseUrl)
                : base(baseUrl + "o/oauth2/v2/auth", baseUrl + "token", baseUrl + "revoke")
            {
            }
        }

        /// <summary>The loopback code receiver, opening the sign-in page with BrowserCommand when one is set.</summary>
        private sealed class BrowserCodeReceiver : LocalServerCodeReceiver
        {
            protected override bool OpenBrowser(string url)
            {
                string browser = BrowserCommand;
                if (string.IsNullOrWhiteSpace(browser)) return base.OpenBrowser(url);
                // "program [arguments]": the address is added as the last argument.
                browser = browser.Trim();
                int split = browser.IndexOf(' ');
                string program = split > 0 ? browser.Substring(0, split) : browser;
                string arguments = split > 0 ? browser.Substring(split + 1) + " " : "";
                Process.Start(new ProcessStartInfo(program, arguments + "\"" + url + "\"") { UseShellExecute = false });
                return true;
            }
        }
    }
}
