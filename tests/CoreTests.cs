extern alias app;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using app::GardeVio;
using app::GardeVio.Integrations;
using app::GardeVio.Services;
using GoogleSignInStandIn;
using Microsoft.Win32;
using netDumbster.smtp;
using Xunit;

namespace GardeVio.Tests
{
    /// <summary>The app's core services: encryption of stored values, alert email, Google sign-in, dispatch stats, watch list.</summary>
    public class CoreTests
    {
        [Fact]
        public void EncryptionHelper_RoundTripsRefusesForeignTextAndKeepsItsSalt()
        {
            string cipher = EncryptionHelper.EncryptText("2026-01-31T00:00:00.0000000Z");
            Assert.Equal("2026-01-31T00:00:00.0000000Z", EncryptionHelper.DecryptText(cipher));
            // The same text encrypts to a different cipher each time, so two ciphers cannot be
            // compared to tell whether their plain texts match.
            Assert.NotEqual(cipher, EncryptionHelper.EncryptText("2026-01-31T00:00:00.0000000Z"));

            // Tampered, foreign or empty values read as "" instead of throwing.
            Assert.Equal("", EncryptionHelper.DecryptText("not base64!"));
            // Well-formed Base64 that EncryptText did not produce.
            Assert.Equal("", EncryptionHelper.DecryptText(Convert.ToBase64String(new byte[47])));
            Assert.Equal("", EncryptionHelper.DecryptText(null));

            // The salt behind the licence HMAC is stored, so it is the same on every read.
            Assert.Equal(EncryptionHelper.GetOrCreateSalt(), EncryptionHelper.GetOrCreateSalt());
        }

        [Fact]
        public async Task EmailSender_Smtp_DeliversTheAlert_AndReportsAFailedServer()
        {
            // Random.Next(90) gives 0 to 89, so the port falls between 47900 and 47989. For
            // example, 12 gives 47912, and the failing send below then uses 48012.
            int port = 47900 + new Random().Next(90);
            using (var server = SimpleSmtpServer.Start(port))
            {
                var settings = new AppSettings
                {
                    AuthMethod = AuthMethod.Smtp,
                    SmtpServer = "127.0.0.1",
                    SmtpPort = port,
                    UseSsl = false,
                    SenderEmail = "alerts@example.com",
                    RecipientEmail = "owner@example.com"
                };
                var sender = new EmailSender(null, new SettingsManager(), new Authenticator());

                bool ok = await sender.SendEmail(settings, new EmailContent { Subject = "Login detected", Body = "<p>SessionLogon</p>" });

                Assert.True(ok);
                Assert.Equal(1, server.ReceivedEmailCount);
                var mail = server.ReceivedEmail[0];
                Assert.Equal("Login detected", mail.Subject);
                Assert.Equal("owner@example.com", mail.ToAddresses[0].Address);
                // The HTML body is searched for across all of the message's parts.
                Assert.Contains(mail.MessageParts, p => p.BodyData.Contains("SessionLogon"));

                settings.SmtpPort = port + 100; // nothing listens there
                // A refused connection comes back as false, not as an exception.
                Assert.False(await sender.SendEmail(settings, new EmailContent { Subject = "x", Body = "y" }));
                settings.RecipientEmail = "";
                Assert.False(await sender.SendEmail(settings, new EmailContent { Subject = "x", Body = "y" }));
            }
        }

        [Fact]
        public async Task GoogleSignIn_HandsBackTheAccountsToken_AndGmailSendRefreshesIt()
        {
            // BrowserCommand (tests/App.config) runs the browser stand-in from the test folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            using (var signIn = new SignInServer(47832, "alice@example.com"))
            {
                signIn.Start();
                var authenticator = new Authenticator();
                OAuthToken? token;
                // Bounds the whole browser round trip to 60 s. AuthenticateAsync returns a
                // nullable token.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                    token = await authenticator.AuthenticateAsync(OAuthProvider.Google, null, cts.Token);

                Assert.NotNull(token);
                Assert.Equal("alice@example.com", token.Value.AccountId);
                Assert.True(signIn.IsValidAccessToken(token.Value.AccessToken));
                Assert.False(string.IsNullOrEmpty(token.Value.RefreshToken));

                string outbox = Path.Combine(Path.GetTempPath(), "GardeVio-GmailStandIn", "sent");
                string subject = "Gmail alert " + Guid.NewGuid().ToString("N");
                var settings = new AppSettings
                {
                    AuthMethod = AuthMethod.GoogleOAuth,
                    SenderEmail = token.Value.AccountId,
                    RecipientEmail = "owner@example.com",
                    GoogleAccessToken = token.Value.AccessToken,
                    GoogleRefreshToken = token.Value.RefreshToken,
                    GoogleTokenExpiry = DateTime.UtcNow.AddMinutes(-5) // run out: the send refreshes it first
                };
                bool ok = await new EmailSender(null, null, authenticator).SendEmail(settings, new EmailContent { Subject = subject, Body = "<p>alert</p>" });

                Assert.True(ok);
                // SendEmail writes the refreshed access token back into the settings object it was
                // given.
                Assert.NotEqual(token.Value.AccessToken, settings.GoogleAccessToken);
                Assert.True(signIn.IsValidAccessToken(settings.GoogleAccessToken));
                Assert.Contains(Directory.GetFiles(outbox, "*.eml"), f => File.ReadAllText(f).Contains(subject));

                // Signed out (token revoked), the stored refresh token no longer sends.
                await authenticator.SignOutAsync(OAuthProvider.Google, settings.GoogleRefreshToken, CancellationToken.None);
                // The token is expired again, so this send has to refresh with the revoked token,
                // and it fails.
                settings.GoogleTokenExpiry = DateTime.UtcNow.AddMinutes(-5);
                Assert.False(await new EmailSender(null, null, authenticator).SendEmail(settings, new EmailContent { Subject = subject, Body = "x" }));
            }
        }

        [Fact]
        public void DispatchStatsReader_ReadsTheRecordedSendTimes()
        {
            string user = "gv_test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string path = @"SOFTWARE\GardeVio\Users\" + user;
            using (var key = Registry.LocalMachine.CreateSubKey(path))
                key.SetValue("LastEmailSentUtc", "2026-03-05T14:07:00.0000000Z");
            try
            {
                var stats = DispatchStatsReader.Read(user);
                // The stored text parses to this UTC instant, with Kind set to Utc rather than
                // Local.
                Assert.Equal(new DateTime(2026, 3, 5, 14, 7, 0, DateTimeKind.Utc), stats.LastEmailSentUtc);
                Assert.Equal(DateTimeKind.Utc, stats.LastEmailSentUtc.Value.Kind);
                // A value never written reads as null, and so does every value of a user who has
                // no key.
                Assert.Null(stats.LastPushSentUtc);
                Assert.Null(DispatchStatsReader.Read(user + "_none").LastEmailSentUtc);
            }
            finally
            {
                // Passing false means no exception is thrown if the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(path, false);
            }
        }

        [Fact]
        public void TrustedAccountsManager_AddToggleRemove_KeepsTheWatchList()
        {
            string old = Environment.GetEnvironmentVariable("ProgramData");
            // ProgramData points at a new temporary folder, so the watch list starts empty. The
            // finally restores the earlier value.
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Path.GetTempPath(), "gv-pd-" + Guid.NewGuid().ToString("N")));
            try
            {
                Assert.True(TrustedAccountsManager.AddAccount("bob", "Bob B", false, "owner"));
                // Toggling BOB finds bob, so names are matched without regard to case. The stored
                // name keeps the case it was added with.
                Assert.True(TrustedAccountsManager.ToggleAccount("BOB", false));
                var bob = TrustedAccountsManager.GetAll().Single();
                Assert.Equal("bob", bob.Username);
                Assert.False(bob.IsEnabled);
                Assert.Equal("Bob B", TrustedAccountsManager.GetUserDisplayName("bob"));
                Assert.Null(TrustedAccountsManager.GetDesignatedOwner());

                Assert.True(TrustedAccountsManager.RemoveAccount("bob"));
                // Removing or toggling an account that is not there gives false rather than
                // throwing.
                Assert.False(TrustedAccountsManager.RemoveAccount("bob"));
                Assert.False(TrustedAccountsManager.ToggleAccount("bob", true));
                Assert.Empty(TrustedAccountsManager.GetAll());
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramData", old);
            }
        }
    }
}
