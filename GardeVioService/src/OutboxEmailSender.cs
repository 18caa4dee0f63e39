using System;
using System.Threading;
using System.Threading.Tasks;
using GardeVio;
using GardeVio.Contracts;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;

namespace GardeVioService
{
    /// <summary>
    /// Emails the outbox rows whose email the app has not ACKed within AckWait, with the user's
    /// SMTP settings, and counts each sent email in the user's HKLM usage counter.
    /// </summary>
    public class OutboxEmailSender
    {
        private readonly EventOutbox _outbox;
        private readonly TimeSpan _ackWait;
        private readonly TimeSpan _interval;

        public OutboxEmailSender(EventOutbox outbox, TimeSpan ackWait, TimeSpan interval)
        {
            _outbox = outbox;
            _ackWait = ackWait;
            _interval = interval;
        }

        public Task Start(CancellationToken ct) => Task.Run(async () =>
        {
            Logger.Log($"[OutboxEmailSender] Started (ACK wait {_ackWait.TotalSeconds:F0}s).");
            while (!ct.IsCancellationRequested)
            {
                try { await SendDueAsync(ct); }
                catch (Exception ex) { Logger.Log($"[OutboxEmailSender] Pass failed: {ex.Message}"); }
                try { await Task.Delay(_interval, ct); } catch (OperationCanceledException) { break; }
            }
        });

        public async Task SendDueAsync(CancellationToken ct)
        {
            foreach (var row in _outbox.GetEmailRowsDue(_ackWait))
            {
                if (ct.IsCancellationRequested) return;
                bool sent = false;
                try
                {
                    sent = await SendAsync(row, ct);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[OutboxEmailSender] Email for row {row.Id} failed (attempt {row.EmailAttempts + 1}): {ex.Message}");
                }
                _outbox.RecordEmailAttempt(row, sent);
                if (sent)
                {
                    try { ChannelUsage.AddUnsynced(row.Username, "email", 1); }
                    catch (Exception ex) { Logger.Log($"[OutboxEmailSender] Usage counter not updated: {ex.Message}"); }
                    EventOutbox.RecordLastSent(row.Username, "email");
                }
            }
        }

        private static async Task<bool> SendAsync(OutboxRow row, CancellationToken ct)
        {
            var settings = SettingsReader.Load(row.Username);
            var raw = settings?.Raw;
            if (raw == null || string.IsNullOrEmpty(raw.SmtpServer) || string.IsNullOrEmpty(raw.RecipientEmail))
            {
                Logger.Log($"[OutboxEmailSender] No SMTP settings for {row.Username}; row {row.Id} not emailed.");
                return false;
            }

            var evt = JsonConvert.DeserializeObject<LoginEvent>(row.EventJson);
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(string.IsNullOrEmpty(raw.SenderEmail) ? raw.RecipientEmail : raw.SenderEmail));
            message.To.Add(MailboxAddress.Parse(raw.RecipientEmail));
            string label = LoginEventLabels.FriendlyEventType(evt?.EventType);
            message.Subject = string.IsNullOrEmpty(raw.EmailSubject) ? $"GardeVio: {label} ({row.Username})" : $"{raw.EmailSubject} - {label}";
            message.Body = new TextPart("plain") { Text = row.EmailBody ?? label };

            using (var client = new SmtpClient())
            {
                await client.ConnectAsync(raw.SmtpServer, raw.SmtpPort > 0 ? raw.SmtpPort : 587,
                    raw.SmtpUseSsl ? SecureSocketOptions.Auto : SecureSocketOptions.None, ct);
                if (!string.IsNullOrEmpty(settings.SenderPassword))
                    await client.AuthenticateAsync(raw.SenderEmail, settings.SenderPassword, ct);
                await client.SendAsync(message, ct);
                await client.DisconnectAsync(true, ct);
            }
            Logger.Log($"[OutboxEmailSender] Emailed {evt?.EventType} for {row.Username} to {raw.RecipientEmail}.");
            return true;
        }
    }
}
