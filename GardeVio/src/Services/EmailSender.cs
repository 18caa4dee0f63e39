using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Gmail.v1;
using Google.Apis.Services;
using GardeVio.Integrations;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace GardeVio.Services
{
    /// <summary>One alert email: HTML body and the files to attach (webcam photo, screenshot, audio, ...).</summary>
    public class EmailContent
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> Attachments { get; set; } = new List<string>();
    }

    /// <summary>
    /// Sends alert emails the way the settings say: through the user's SMTP server (MailKit) or,
    /// after Google sign-in, through the Gmail API. Refreshed Google tokens are saved back to the
    /// settings. Returns false (and logs why) when the mail could not be sent.
    /// </summary>
    public class EmailSender
    {
        private readonly IWin32Window _owner;
        private readonly SettingsManager _settingsManager;
        private readonly Authenticator _authenticator;

        /// <param name="owner">Window to sign in again from when no Google token is stored; null sends without asking.</param>
        public EmailSender(IWin32Window owner, SettingsManager settingsManager, Authenticator authenticator)
        {
            _owner = owner;
            _settingsManager = settingsManager;
            _authenticator = authenticator;
        }

        public async Task<bool> SendEmail(AppSettings settings, EmailContent content)
        {
            if (settings == null || content == null) return false;
            if (string.IsNullOrWhiteSpace(settings.RecipientEmail))
            {
                Logger.Log("[EmailSender] No recipient email configured; email not sent.");
                return false;
            }

            try
            {
                var message = BuildMessage(settings, content);
                bool sent = settings.AuthMethod == AuthMethod.Smtp
                    ? await SendSmtpAsync(settings, message).ConfigureAwait(false)
                    : await SendGmailAsync(settings, message).ConfigureAwait(false);
                if (sent) Logger.Log($"[EmailSender] Email '{message.Subject}' sent to {settings.RecipientEmail} via {settings.AuthMethod}.");
                return sent;
            }
            catch (Exception ex)
            {
                Logger.Log($"[EmailSender] Sending via {settings.AuthMethod} failed: {ex.Message}");
                return false;
            }
        }

        private static MimeMessage BuildMessage(AppSettings settings, EmailContent content)
        {
            var message = new MimeMessage();
            if (!string.IsNullOrWhiteSpace(settings.SenderEmail))
                message.From.Add(MailboxAddress.Parse(settings.SenderEmail.Trim()));
            foreach (var address in settings.RecipientEmail.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                message.To.Add(MailboxAddress.Parse(address.Trim()));
            message.Subject = string.IsNullOrWhiteSpace(content.Subject) ? settings.EmailSubject ?? "" : content.Subject;

            var body = new BodyBuilder { HtmlBody = content.Body ?? "" };
            foreach (var path in content.Attachments ?? new List<string>())
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    body.Attachments.Add(path);
                else
                    Logger.Log($"[EmailSender] Attachment not found, skipped: {path}");
            }
            message.Body = body.ToMessageBody();
            return message;
        }

        private static async Task<bool> SendSmtpAsync(AppSettings settings, MimeMessage message)
        {
            if (string.IsNullOrWhiteSpace(settings.SmtpServer) || message.From.Count == 0)
            {
                Logger.Log("[EmailSender] SMTP server or sender email missing.");
                return false;
            }

            // The password is kept encrypted with EncryptionHelper; an older plaintext value is used as it is.
            string password = EncryptionHelper.DecryptText(settings.SenderPassword);
            if (string.IsNullOrEmpty(password)) password = settings.SenderPassword;

            using (var client = new SmtpClient())
            {
                // Same choice as the setup page: SSL ticked means TLS from connect (port 465),
                // otherwise STARTTLS when the server offers it.
                await client.ConnectAsync(settings.SmtpServer.Trim(), settings.SmtpPort > 0 ? settings.SmtpPort : 587,
                    settings.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(password))
                    await client.AuthenticateAsync(settings.SenderEmail.Trim(), password).ConfigureAwait(false);
                await client.SendAsync(message).ConfigureAwait(false);
                await client.DisconnectAsync(true).ConfigureAwait(false);
            }
            return true;
        }

        private async Task<bool> SendGmailAsync(AppSettings settings, MimeMessage message)
        {
            if (string.IsNullOrEmpty(settings.GoogleAccessToken) && string.IsNullOrEmpty(settings.GoogleRefreshToken))
            {
                if (_owner == null)
                {
                    Logger.Log("[EmailSender] Not signed in with Google; email not sent.");
                    return false;
                }
                var signIn = await _authenticator.AuthenticateAsync(OAuthProvider.Google, _owner, CancellationToken.None).ConfigureAwait(false);
                if (signIn == null) return false;
                settings.GoogleAccessToken = signIn.Value.AccessToken;
                settings.GoogleRefreshToken = signIn.Value.RefreshToken;
                settings.GoogleTokenExpiry = signIn.Value.Expiry;
                if (string.IsNullOrEmpty(settings.SenderEmail)) settings.SenderEmail = signIn.Value.AccountId;
                SaveTokens(settings);
            }

            if (message.From.Count == 0 && !string.IsNullOrEmpty(settings.SenderEmail))
                message.From.Add(MailboxAddress.Parse(settings.SenderEmail));

            var credential = _authenticator.CreateGoogleCredential(settings.GoogleAccessToken, settings.GoogleRefreshToken, settings.GoogleTokenExpiry);
            var service = new GmailService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "GardeVio"
            });

            string raw;
            using (var stream = new MemoryStream())
            {
                message.WriteTo(stream);
                raw = Convert.ToBase64String(stream.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
            await service.Users.Messages.Send(new Google.Apis.Gmail.v1.Data.Message { Raw = raw }, "me").ExecuteAsync().ConfigureAwait(false);

            // The credential refreshes an expired access token itself; keep the new one.
            if (credential.Token.AccessToken != settings.GoogleAccessToken)
            {
                settings.GoogleAccessToken = credential.Token.AccessToken;
                if (!string.IsNullOrEmpty(credential.Token.RefreshToken)) settings.GoogleRefreshToken = credential.Token.RefreshToken;
                settings.GoogleTokenExpiry = credential.Token.IssuedUtc.AddSeconds(credential.Token.ExpiresInSeconds ?? 3600);
                SaveTokens(settings);
            }
            return true;
        }

        private void SaveTokens(AppSettings settings)
        {
            try
            {
                _settingsManager?.SaveSettings(settings);
            }
            catch (Exception ex)
            {
                Logger.Log("[EmailSender] Could not save refreshed Google tokens: " + ex.Message);
            }
        }
    }
}
