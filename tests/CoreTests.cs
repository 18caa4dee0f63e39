extern alias app;
using System;
using System.IO;
using System.Threading.Tasks;
using app::GardeVio;
using app::GardeVio.Integrations;
using app::GardeVio.Services;
using GoogleSignInStandIn;
using Xunit;

namespace GardeVio.Tests
{
    /// <summary>The app's core services: encryption of stored values, a failed alert email, the Gmail token refresh.</summary>
    public class CoreTests
    {
        [Fact]
        public void EncryptionHelper_RoundTripsRefusesForeignTextAndKeepsItsSalt()
        {
            string cipher = EncryptionHelper.EncryptText("2026-01-31T00:00:00.0000000Z");
            Assert.Equal("2026-01-31T00:00:00.0000000Z", EncryptionHelper.DecryptText(cipher));
            Assert.NotEqual(cipher, EncryptionHelper.EncryptText("2026-01-31T00:00:00.0000000Z"));

            // Tampered, foreign or empty values read as "" instead of throwing.
            Assert.Equal("", EncryptionHelper.DecryptText("not base64!"));
            Assert.Equal("", EncryptionHelper.DecryptText(Convert.ToBase64String(new byte[47])));
            Assert.Equal("", EncryptionHelper.DecryptText(null));

            // The salt behind the licence HMAC is stored, so it is the same on every read.
            Assert.Equal(EncryptionHelper.GetOrCreateSalt(), EncryptionHelper.GetOrCreateSalt());
        }

        [Fact]
        public async Task EmailSender_Smtp_ReportsAFailedServer()
        {
            int port = AlertTests.FreePort(); // nothing listens there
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

            Assert.False(await sender.SendEmail(settings, new EmailContent { Subject = "x", Body = "y" }));
        }

        [Fact]
        public async Task GmailSend_RefreshesAnExpiredToken()
        {
            using (var signIn = new SignInServer(47832, "alice@example.com"))
            {
                signIn.Start();
                signIn.AcceptRefreshToken("stored-refresh-token");
                string outbox = Path.Combine(Path.GetTempPath(), "GardeVio-GmailStandIn", "sent");
                string subject = "Gmail alert " + Guid.NewGuid().ToString("N");
                var settings = new AppSettings
                {
                    AuthMethod = AuthMethod.GoogleOAuth,
                    SenderEmail = "alice@example.com",
                    RecipientEmail = "owner@example.com",
                    GoogleAccessToken = "expired-access-token",
                    GoogleRefreshToken = "stored-refresh-token",
                    GoogleTokenExpiry = DateTime.UtcNow.AddMinutes(-5) // run out: the send refreshes it first
                };
                bool ok = await new EmailSender(null, null, new Authenticator()).SendEmail(settings, new EmailContent { Subject = subject, Body = "<p>alert</p>" });

                Assert.True(ok);
                Assert.True(signIn.IsValidAccessToken(settings.GoogleAccessToken));
                Assert.Contains(Directory.GetFiles(outbox, "*.eml"), f => File.ReadAllText(f).Contains(subject));
            }
        }
    }
}
