/*
 * Posts login events to a Slack incoming webhook as a Block Kit message. SendAsync and
 * SendTestAsync both validate the address, build the JSON payload and post it through one shared
 * HttpClient. That client retries once on server errors and transport failures. The result is a
 * plain success flag: client errors and exhausted retries give false, while cancellation of the
 * caller's token is rethrown.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GardeVio.Contracts;
using Newtonsoft.Json;

namespace GardeVio.Plugin.Slack
{
    public sealed class SlackSender
    {
        /// <summary>
        /// One static client serves all senders so connections are reused. The 15-second timeout
        /// applies to each attempt separately.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
        };

        public async Task<bool> SendAsync(string webhookUrl, LoginEventDto evt, CancellationToken ct)
        {
            if (!IsValidWebhookUrl(webhookUrl))
                return false;

            var json = BuildBlockKitPayload(evt);
            return await PostWithRetryAsync(webhookUrl, json, ct).ConfigureAwait(false);
        }

        public async Task<bool> SendTestAsync(string webhookUrl, CancellationToken ct)
        {
            if (!IsValidWebhookUrl(webhookUrl))
                return false;

            // A synthetic Low-risk event from the current user and machine goes through the same
            // path as real alerts, so the test checks formatting and delivery together.
            var testEvt = new LoginEventDto
            {
                EventType             = "SessionLogon",
                Username              = Environment.UserName,
                MachineName           = Environment.MachineName,
                Timestamp             = DateTime.Now,
                LogonType             = "Interactive",
                IpAddress             = "127.0.0.1",
                GeoCountry            = "Local",
                RiskLevel             = "Low",
                AnomalyScore          = 0.0f,
                Reasons               = "✅ This is a test notification from Login-AlertX",
                AuthenticationPackage = "NTLM",
            };

            return await SendAsync(webhookUrl, testEvt, ct).ConfigureAwait(false);
        }

        private static async Task<bool> PostWithRetryAsync(
            string url, string json, CancellationToken ct)
        {
            // Two attempts 2 seconds apart take at most about 15 + 2 + 15 = 32 seconds when both
            // time out, which is longer than the settings panel's 20-second test budget.
            const int maxAttempts   = 2;
            const int retryDelayMs  = 2000;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    using (var content  = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false))
                    {
                        // Any 2xx status succeeds at once, while 500 and above leave the using
                        // block and fall through to the retry.
                        if (response.IsSuccessStatusCode)
                            return true;

                        if ((int)response.StatusCode < 500)
                            return false;   // Client error on webhook – do not retry
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The caller's cancellation is rethrown instead of retried so the caller's
                    // token and the test timeout stop the loop; the client's own timeout is retried.
                    throw;
                }
                catch (Exception)
                {
                }

                // There is no wait after the last attempt, and cancelling during the delay throws
                // from Task.Delay.
                if (attempt < maxAttempts)
                    await Task.Delay(retryDelayMs, ct).ConfigureAwait(false);
            }

            return false;
        }

        private static bool IsValidWebhookUrl(string url)
        {
            // Null, relative or malformed strings fail here.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return false;

            // Slack webhooks always start with https://hooks.slack.com/
            // Allow any https:// URL for forward-compatibility (ngrok / local testing)
            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds one attachment whose color bar follows the risk level. Its blocks carry a header,
        /// the machine, a divider, two field sections, another divider and a footer.
        /// </summary>
        private static string BuildBlockKitPayload(LoginEventDto evt)
        {
            var riskEmoji = GetRiskEmoji(evt.RiskLevel);
            var color     = GetColor(evt.RiskLevel);

            var eventLabel = LoginEventLabels.FriendlyEventType(evt.EventType);
            // Uses the event's own timestamp without any time-zone conversion, unlike the footer,
            // which prints the current UTC time.
            var timeStr    = evt.Timestamp.ToString("ddd, MMM dd yyyy  HH:mm:ss");
            // With no country, the IP alone is shown, or "Unknown" if it is null. Otherwise the
            // country is appended in parentheses, even when the IP is null.
            var ipRegion   = string.IsNullOrWhiteSpace(evt.GeoCountry)
                ? evt.IpAddress ?? "Unknown"
                : $"{evt.IpAddress} ({evt.GeoCountry})";
            // Blank reasons and the placeholders "Normal Activity" and "Normal" are replaced with
            // a generic sentence.
            var reasons    = string.IsNullOrWhiteSpace(evt.Reasons) || evt.Reasons == "Normal Activity" || evt.Reasons == "Normal"
                ? "Standard login pattern detected"
                : evt.Reasons;

            var payload = new
            {
                attachments = new[]
                {
                    new
                    {
                        color  = color,
                        blocks = new object[]
                        {
                            new
                            {
                                type = "header",
                                text = new { type = "plain_text", text = $"🔐 Login AlertX — {eventLabel}", emoji = true },
                            },
                            new
                            {
                                type = "section",
                                text = new { type = "mrkdwn", text = $"*Machine:* {evt.MachineName ?? Environment.MachineName}" },
                            },
                            new { type = "divider" },
                            new
                            {
                                type   = "section",
                                fields = new[]
                                {
                                    new { type = "mrkdwn", text = $"*👤 User*\n{evt.Username ?? "Unknown"}" },
                                    new { type = "mrkdwn", text = $"*🕐 Time*\n{timeStr}" },
                                    new { type = "mrkdwn", text = $"*🌐 IP / Region*\n{ipRegion}" },
                                    new { type = "mrkdwn", text = $"*{riskEmoji} Risk Level*\n{evt.RiskLevel ?? "Low"}  (Score: {evt.AnomalyScore:F2})" },
                                },
                            },
                            new
                            {
                                type   = "section",
                                fields = new[]
                                {
                                    new { type = "mrkdwn", text = $"*🔍 Reasons*\n{reasons}" },
                                    new { type = "mrkdwn", text = $"*🔑 Login Type*\n{LoginEventLabels.FriendlyLogonType(evt.LogonType)}" },
                                },
                            },
                            new { type = "divider" },
                            new
                            {
                                type    = "context",
                                elements = new object[]
                                {
                                    new { type = "mrkdwn", text = $"Sent by *Login AlertX* · {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC" },
                                },
                            },
                        },
                    },
                },
            };

            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>
        /// Only exact, case-sensitive matches pick red or yellow; any other value, null included,
        /// gets green.
        /// </summary>
        private static string GetColor(string riskLevel)
        {
            switch (riskLevel)
            {
                case "High": return "#E53E3E";
                case "Med":  return "#D69E2E";
                default:     return "#38A169";
            }
        }

        /// <summary>
        /// Matches the same cases as GetColor, so the emoji and the bar color always agree.
        /// </summary>
        private static string GetRiskEmoji(string riskLevel)
        {
            switch (riskLevel)
            {
                case "High": return "🔴";
                case "Med":  return "🟡";
                default:     return "🟢";
            }
        }
    }
}
