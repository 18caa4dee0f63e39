// Stand-in for Google's sign-in service (accounts.google.com consent page, oauth2.googleapis.com
// token and revoke endpoints), listening on 127.0.0.1. The account given at start is the one
// "signed in" in the browser: the consent page at o/oauth2/v2/auth hands an authorization code
// for it straight back to the app's redirect_uri; /token exchanges the code (checking PKCE) or a
// refresh token for an access token and an id_token naming the account; /revoke forgets a token.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using StandIns;

namespace GoogleSignInStandIn
{
    public sealed class SignInServer : IDisposable
    {
        private readonly LoopbackHttpServer _http;
        private readonly string _account;
        private readonly ConcurrentDictionary<string, (string Challenge, string RedirectUri)> _codes = new ConcurrentDictionary<string, (string, string)>();
        private readonly ConcurrentDictionary<string, bool> _refreshTokens = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _accessTokens = new ConcurrentDictionary<string, bool>();

        public SignInServer(int port, string account)
        {
            _account = account;
            _http = new LoopbackHttpServer(port, "sign-in stand-in", Handle, ctx => { ctx.Response.StatusCode = 500; ctx.Response.Close(); });
        }

        public string BaseUrl => _http.BaseUrl;

        /// <summary>Lets a refresh token stored before this server started be used (as a real account's would be).</summary>
        public void AcceptRefreshToken(string refreshToken) => _refreshTokens[refreshToken] = true;

        /// <summary>
        /// Access tokens stay valid here until revoked or the server stops, although expires_in
        /// says 3599 seconds; Google's stop working after that time.
        /// </summary>
        public bool IsValidAccessToken(string accessToken) => accessToken != null && _accessTokens.ContainsKey(accessToken);

        public void Start() => _http.Start();

        public void Dispose() => _http.Dispose();

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            // Parameters come in the query string or, for POST, the form body.
            var form = new NameValueCollection(ctx.Request.QueryString);
            if (ctx.Request.HttpMethod == "POST")
                form.Add(LoopbackHttpServer.ParseForm(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd()));

            if (path.EndsWith("/o/oauth2/v2/auth"))
            {
                string redirect = form["redirect_uri"];
                // Only redirect_uri is required here, and any value is taken, whereas Google
                // refuses a request with no client_id or with an unregistered redirect_uri.
                if (string.IsNullOrEmpty(redirect))
                {
                    Reply(ctx, 400, new { error = "invalid_request", error_description = "redirect_uri is required" });
                    return;
                }
                string code = NewToken("code");
                _codes[code] = (form["code_challenge"], redirect);
                string location = redirect + (redirect.Contains("?") ? "&" : "?") +
                                  "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(form["state"] ?? "") +
                                  "&scope=" + Uri.EscapeDataString(form["scope"] ?? "");
                Console.WriteLine($"[sign-in stand-in] {_account} signed in; code sent to {redirect}");
                ctx.Response.Redirect(location);
                ctx.Response.Close();
            }
            else if (path.EndsWith("/token"))
            {
                string grant = form["grant_type"];
                if (grant == "authorization_code")
                {
                    // code_challenge_method is ignored and the challenge is always compared as
                    // S256, so a plain challenge fails here, though Google accepts plain.
                    if (!_codes.TryRemove(form["code"] ?? "", out var issued) || issued.RedirectUri != form["redirect_uri"] ||
                        (issued.Challenge != null && issued.Challenge != S256(form["code_verifier"])))
                    {
                        Reply(ctx, 400, new { error = "invalid_grant", error_description = "Malformed auth code." });
                        return;
                    }
                    string refresh = NewToken("1//refresh");
                    _refreshTokens[refresh] = true;
                    Reply(ctx, 200, IssueAccessToken(refresh, form["client_id"]));
                }
                else if (grant == "refresh_token" && _refreshTokens.ContainsKey(form["refresh_token"] ?? ""))
                {
                    Reply(ctx, 200, IssueAccessToken(null, form["client_id"]));
                }
                else
                {
                    Reply(ctx, 400, new { error = "invalid_grant", error_description = "Token has been expired or revoked." });
                }
            }
            else if (path.EndsWith("/revoke"))
            {
                string token = form["token"] ?? "";
                // Only the given token is forgotten, whereas Google, revoking an access token,
                // also revokes its refresh token.
                bool known = _refreshTokens.TryRemove(token, out _) | _accessTokens.TryRemove(token, out _);
                Reply(ctx, known ? 200 : 400, known ? (object)new { } : new { error = "invalid_token" });
            }
            else
            {
                Reply(ctx, 404, new { error = "not_found" });
            }
        }

        private object IssueAccessToken(string refreshToken, string clientId)
        {
            string access = NewToken("ya29.");
            _accessTokens[access] = true;
            // The id_token is unsigned (alg none), unlike Google's signed one, so a check of its
            // signature rejects it.
            string idToken = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." +
                             Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                             {
                                 iss = BaseUrl, aud = clientId ?? "", email = _account, email_verified = true,
                                 iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()
                             }))) + ".";
            return new
            {
                access_token = access,
                expires_in = 3599,
                refresh_token = refreshToken,
                scope = "openid email https://www.googleapis.com/auth/gmail.send",
                token_type = "Bearer",
                id_token = idToken
            };
        }

        private static void Reply(HttpListenerContext ctx, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string NewToken(string prefix)
        {
            byte[] bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return prefix + Base64Url(bytes);
        }

        private static string S256(string verifier)
        {
            if (verifier == null) return null;
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
