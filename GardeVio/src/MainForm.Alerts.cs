using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GardeVio.Contracts;
using GardeVio.Services;

namespace GardeVio
{
    /// <summary>
    /// The login alert loop: startupTimer asks the service for this user's events; each event
    /// newer than the last one handled gets the alert email and the enabled plug-ins' messages,
    /// with what the user enabled and is entitled to captured, and the channels that went out are
    /// ACKed to the service. The last shutdown is recorded when the window closes and read at the
    /// next start, so the events that came while the app was closed are handled then.
    /// </summary>
    public partial class MainForm : Form
    {
        private const int AlertPollIntervalMs = 5000;
        private DateTime alertsStartedUtc;
        /// <summary>Time of the newest event handled (UTC); null until the first tick has read the last shutdown.</summary>
        private DateTime? alertWatermarkUtc;
        private bool alertCheckRunning;

        private void InitializeAlerts()
        {
            alertsStartedUtc = DateTime.UtcNow;
            startupTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            startupTimer.Tick += StartupTimer_Tick;
            startupTimer.Start();
            this.FormClosed += (s, e) =>
            {
                startupTimer.Stop();
                // The pipe call runs off the UI thread, so waiting for it here cannot deadlock.
                Task.Run(() => RecordShutdownTimeAsync()).Wait(3000);
            };
            RefreshDashboard();
        }

        private async void StartupTimer_Tick(object sender, EventArgs e)
        {
            if (alertCheckRunning) return;
            alertCheckRunning = true;
            startupTimer.Interval = AlertPollIntervalMs;
            try
            {
                if (alertWatermarkUtc == null)
                {
                    // A first run (or an unreachable service) starts from this start.
                    DateTime? lastShutdown = await FetchLastShutdownTimeAsync();
                    alertWatermarkUtc = lastShutdown?.ToUniversalTime() ?? alertsStartedUtc;
                    Logger.Log($"[Alerts] Handling events after {alertWatermarkUtc.Value:o}.");
                }
                await CheckForNewEventsAsync();

                // The footer's last lock follows the service's newest lock event.
                DateTime? lastLock = await GetLatestEventTimestampAsync("SessionLock");
                if (lastLock.HasValue && lastLock.Value.ToLocalTime() > lastLockTime)
                {
                    lastLockTime = lastLock.Value.ToLocalTime();
                    CheckApplicationStatus();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Log("[Alerts] Event check failed: " + ex.Message);
            }
            finally
            {
                alertCheckRunning = false;
            }
            if (!IsDisposed) RefreshDashboard();
        }

        private async Task CheckForNewEventsAsync()
        {
            List<LoginEvent> events = await FetchLatestEventsFromServiceAsync(pipeCancellationSource.Token);
            if (events.Count > 0) cachedEvents = events;

            var fresh = events
                .Select(ev => (ev, utc: ev.TimestampDateTime?.ToUniversalTime()))
                .Where(x => x.utc.HasValue && x.utc.Value > alertWatermarkUtc.Value)
                .OrderBy(x => x.utc.Value)
                .ToList();
            foreach (var (evt, utc) in fresh)
            {
                alertWatermarkUtc = utc.Value;
                var current = settingsManager.LoadSettings();
                if (!current.AppEnabled)
                {
                    Logger.Log($"[Alerts] Alerts are paused; {evt.EventType} at {evt.Timestamp} not sent.");
                    continue;
                }
                await SendLoginAlertAsync(evt, current);
            }
        }

        /// <summary>Sends the alert of one event on every channel it is due on, then ACKs those that went out.</summary>
        private async Task SendLoginAlertAsync(LoginEvent evt, AppSettings s)
        {
            bool premium = LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
            var userControls = AdminPolicyClientReader.GetUserLocalControls(Environment.UserName);
            var machineControls = AdminPolicyClientReader.GetEffectiveChannelControls(Environment.MachineName);
            bool emailOn = s.EnableEmailNotification && userControls.Email && machineControls.Email && GardeVioService.EventOutbox.IsWithinEmailWindow(s.EmailSchedulingEnabled, s.EmailStartTime, s.EmailEndTime, DateTime.Now.TimeOfDay);

            var enabledPlugins = s.EnabledPlugins ?? new List<string>();
            var plugins = premium && _pluginLoader != null
                ? _pluginLoader.LoadedPlugins.Where(p => enabledPlugins.Contains(p.Id)).ToList()
                : new List<INotificationPlugin>();
            var pluginMedia = plugins.Aggregate(MediaRequirements.None, (m, p) => m | p.WantsMedia);

            // Photo, audio and the system-information groups are premium; the screenshot is free.
            bool emailPhoto = emailOn && premium && s.AttachPhoto;
            bool emailScreenshot = emailOn && s.AttachScreenshot;
            bool emailAudio = emailOn && premium && s.AttachAudio;
            byte[] photo = emailPhoto || pluginMedia.HasFlag(MediaRequirements.WebcamPhoto)
                ? await Task.Run(() => webcamCapture.CapturePhoto(s.SelectedWebcamDeviceIndex)) : null;
            byte[] screenshot = emailScreenshot || pluginMedia.HasFlag(MediaRequirements.Screenshot)
                ? await Task.Run(() => CaptureScreenshot()) : null;
            string audioPath = emailAudio || pluginMedia.HasFlag(MediaRequirements.AudioRecording)
                ? await audioRecorder.RecordAsync(s.SelectedAudioDeviceIndex, s.AudioDurationSeconds) : null;

            var channels = new List<string>();
            var tempFiles = new List<string>();
            try
            {
                if (emailOn)
                {
                    var content = new EmailContent
                    {
                        Subject = $"{s.EmailSubject} - {LoginEventLabels.FriendlyEventType(evt.EventType)}",
                        Body = BuildAlertEmailBody(evt, s, premium)
                    };
                    if (emailPhoto && photo != null) content.Attachments.Add(WriteTempFile(tempFiles, "webcam", ".jpg", photo));
                    if (emailScreenshot && screenshot != null) content.Attachments.Add(WriteTempFile(tempFiles, "screenshot", ".png", screenshot));
                    if (emailAudio && audioPath != null) content.Attachments.Add(audioPath);
                    if (await emailSender.SendEmail(s, content))
                    {
                        channels.Add("email");
                        lastEmailSent = DateTime.Now;
                    }
                }

                byte[] audio = audioPath != null ? File.ReadAllBytes(audioPath) : null;
                foreach (var plugin in plugins)
                {
                    var media = plugin.WantsMedia;
                    var dto = new LoginEventDto
                    {
                        EventType = evt.EventType,
                        Username = evt.Username,
                        MachineName = Environment.MachineName,
                        Timestamp = evt.TimestampDateTime ?? DateTime.Now,
                        LogonType = evt.LogonType,
                        IpAddress = evt.IpAddress,
                        GeoCountry = evt.GeoCountry,
                        AnomalyScore = evt.AnomalyScore,
                        RiskLevel = evt.RiskLevel,
                        Reasons = evt.Reasons,
                        FailureReason = evt.FailureReason,
                        WebcamPhoto = media.HasFlag(MediaRequirements.WebcamPhoto) ? photo : null,
                        Screenshot = media.HasFlag(MediaRequirements.Screenshot) ? screenshot : null,
                        AudioRecording = media.HasFlag(MediaRequirements.AudioRecording) ? audio : null
                    };
                    try
                    {
                        if (await plugin.SendAsync(dto, pipeCancellationSource.Token)) channels.Add(plugin.Id);
                        else Logger.Log($"[Alerts] Plug-in {plugin.Id} did not deliver {evt.EventType}.");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[Alerts] Plug-in {plugin.Id} failed: {ex.Message}");
                    }
                }
            }
            finally
            {
                if (audioPath != null) tempFiles.Add(audioPath);
                foreach (var path in tempFiles)
                    try { File.Delete(path); } catch { }
            }

            Logger.Log($"[Alerts] {evt.EventType} at {evt.Timestamp}: sent on [{string.Join(", ", channels)}].");
            if (channels.Count > 0) await SendAckForEventAsync(evt, channels);
        }

        private string BuildAlertEmailBody(LoginEvent evt, AppSettings s, bool premium)
        {
            var rows = new List<(string, string)>
            {
                ("Event", LoginEventLabels.FriendlyEventType(evt.EventType)),
                ("Computer", Environment.MachineName)
            };
            if (s.AttachLoginDetails)
            {
                rows.Add(("User", evt.Username));
                rows.Add(("Time", evt.TimestampDateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? evt.Timestamp));
            }
            if (!string.IsNullOrEmpty(evt.LogonType)) rows.Add(("Logon type", LoginEventLabels.FriendlyLogonType(evt.LogonType)));
            if (!string.IsNullOrEmpty(evt.IpAddress)) rows.Add(("IP address", evt.IpAddress));
            if (!string.IsNullOrEmpty(evt.FailureReason)) rows.Add(("Reason", evt.FailureReason));
            if (!string.IsNullOrEmpty(evt.RiskLevel)) rows.Add(("Risk", $"{evt.RiskLevel} ({evt.AnomalyScore.ToString("F2", CultureInfo.InvariantCulture)}) {evt.Reasons}"));

            var html = new StringBuilder("<html><body style=\"font-family:Segoe UI,Arial,sans-serif\">");
            if (!string.IsNullOrEmpty(s.EmailBody)) html.Append("<p>").Append(WebUtility.HtmlEncode(s.EmailBody)).Append("</p>");
            html.Append("<table cellpadding=\"4\">");
            foreach (var (name, value) in rows)
                html.Append("<tr><td><b>").Append(WebUtility.HtmlEncode(name)).Append("</b></td><td>").Append(WebUtility.HtmlEncode(value ?? "")).Append("</td></tr>");
            html.Append("</table>");
            if (premium) html.Append(systemInfoCollector.BuildSystemInfoHtml(s));
            return html.Append("</body></html>").ToString();
        }

        /// <summary>The whole desktop as PNG bytes, or null when it cannot be read.</summary>
        private static byte[] CaptureScreenshot()
        {
            try
            {
                Rectangle bounds = SystemInformation.VirtualScreen;
                using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
                using (var g = Graphics.FromImage(bitmap))
                using (var png = new MemoryStream())
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    bitmap.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[Alerts] Screenshot failed: " + ex.Message);
                return null;
            }
        }

        private static string WriteTempFile(List<string> tempFiles, string name, string extension, byte[] data)
        {
            string dir = Path.Combine(Path.GetTempPath(), "GardeVio");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{extension}");
            File.WriteAllBytes(path, data);
            tempFiles.Add(path);
            return path;
        }
    }
}
