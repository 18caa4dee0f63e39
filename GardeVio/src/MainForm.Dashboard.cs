using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using GardeVio.UI;

namespace GardeVio
{
    /// <summary>
    /// The Dashboard tab: whether the service runs, premium and alert status, the last login and
    /// lock the service reported, and when each channel last sent (DispatchStatsReader).
    /// </summary>
    public partial class MainForm : Form
    {
        private static readonly string[] LoginEventTypes =
        {
            "SessionLogon", "FirstTimeLogin", "LockLogin", "LogoutLogin", "SleepLogin",
            "RDPConnect", "RDPFirstConnect", "RDPLogoutConnect", "RDPSleepConnect"
        };

        private void InitializeDashboardPanel()
        {
            var mainContainer = new DoubleBufferedPanel
            {
                Size = new Size(750, 560),
                Location = new Point(0, 0),
                BackColor = backgroundSecondaryColor,
                AutoScroll = true
            };

            var header = CreateContentHeaderPanel(new Point(10, 10), new Size(710, 80), "login-alertx", "Dashboard",
                new Point(95, 15), primaryColor, "Sign-in monitoring at a glance", new Point(95, 45), true, true);
            var servicePanel = CreateStatusPanel(new Point(550, 30), new Size(150, 20), null);
            foreach (Control c in servicePanel.Controls)
                if (c is Label l) l.BackColor = transparentColor;
            header.Controls.Add(servicePanel);

            statusCardControls = new Dictionary<string, (Label valueLabel, Panel iconPanel)>();
            cardConfigs = new Dictionary<string, Func<AppSettings, (string value, Color color, string icon)>>
            {
                ["Service"] = s => IsServiceRunning() ? ("Running", successColor, "poweron") : ("Not running", dangerColor, "shutdown"),
                ["Premium"] = s => isPremium ? ("Active", successColor, "first") : ("Free plan", warningColor, "first"),
                ["Login alerts"] = s => s.AppEnabled ? ("Enabled", successColor, "notification") : ("Paused", warningColor, "notification"),
                ["Last login"] = s => FormatEventTime(LoginEventTypes, infoColor, "unlock"),
                ["Last lock"] = s => FormatEventTime(new[] { "SessionLock" }, infoColor, "logoff"),
                ["Last email"] = s => FormatSendTime(DispatchStatsReader.Read(Environment.UserName).LastEmailSentUtc, "message"),
                ["Last WhatsApp"] = s => FormatSendTime(DispatchStatsReader.Read(Environment.UserName).LastWhatsAppSentUtc, "message"),
                ["Last push"] = s => FormatSendTime(DispatchStatsReader.Read(Environment.UserName).LastPushSentUtc, "notification")
            };

            var cards = new List<Panel>();
            int i = 0;
            foreach (var key in cardConfigs.Keys)
            {
                var card = CreateModernCard(new Point(10 + (i % 2) * 360, header.Bottom + 10 + (i / 2) * 80), new Size(350, 70), null, true);
                Panel icon = CreateIconPanel(new Point(14, 15), new Size(40, 40), "refresh", textMutedColor, transparentColor, 6);
                var title = new Label { Text = key, Font = captionFont, ForeColor = textMutedColor, Location = new Point(66, 12), AutoSize = true, BackColor = transparentColor };
                var value = new Label { Text = "…", Font = _navBoldFont, ForeColor = textColor, Location = new Point(66, 34), AutoSize = true, BackColor = transparentColor };
                card.Controls.AddRange(new Control[] { icon, title, value });
                statusCardControls[key] = (value, icon);
                cards.Add(card);
                i++;
            }
            (serviceStatusValueLabel, serviceStatusIconPanel) = statusCardControls["Service"];
            (premiumStatusValueLabel, premiumStatusIconPanel) = statusCardControls["Premium"];
            (appStatusValueLabel, appStatusIconPanel) = statusCardControls["Login alerts"];
            (recentLoginValueLabel, recentLoginIconPanel) = statusCardControls["Last login"];
            (recentLockValueLabel, recentLockIconPanel) = statusCardControls["Last lock"];
            (lastEmailSentValueLabel, lastEmailSentIconPanel) = statusCardControls["Last email"];
            (lastWhatsAppSentValueLabel, lastWhatsAppSentIconPanel) = statusCardControls["Last WhatsApp"];
            (lastPushSentValueLabel, lastPushSentIconPanel) = statusCardControls["Last push"];

            var controlsCard = CreateModernCard(new Point(10, cards.Last().Bottom + 10), new Size(710, 110), null, true);
            monitoredEventsValueLabel = new Label { Font = captionFont, ForeColor = textMutedColor, AutoSize = true, BackColor = transparentColor };
            chkAppEnabled.Text = "Login alerts enabled";
            chkAppEnabled.CheckedChanged += (s, e) =>
            {
                if (settings == null || chkAppEnabled.Checked == settings.AppEnabled) return;
                settings.AppEnabled = chkAppEnabled.Checked;
                try { settingsManager.SaveSettings(settings); }
                catch (Exception ex) { Logger.Log("[Dashboard] Saving the alert switch failed: " + ex.Message); }
                CheckApplicationStatus();
                RefreshDashboard();
            };
            PlaceControls(controlsCard, chkAppEnabled, lblCredits);
            monitoredEventsValueLabel.Location = new Point(360, 20);
            controlsCard.Controls.Add(monitoredEventsValueLabel);

            mainContainer.Controls.Add(header);
            mainContainer.Controls.AddRange(cards.ToArray());
            mainContainer.Controls.Add(controlsCard);
            mainContainer.AutoScrollMinSize = new Size(mainContainer.Width - ContentMargin, controlsCard.Bottom + ContentMargin);
            panelDashboard.Controls.Add(mainContainer);
            panelDashboard.VisibleChanged += (s, e) => { if (panelDashboard.Visible) RefreshDashboard(); };
        }

        /// <summary>Fills every status card from its config, and the count of events the service reported.</summary>
        private void RefreshDashboard()
        {
            if (statusCardControls == null || settings == null) return;
            foreach (var entry in cardConfigs)
            {
                var (value, color, icon) = entry.Value(settings);
                var (valueLabel, iconPanel) = statusCardControls[entry.Key];
                valueLabel.Text = value;
                valueLabel.ForeColor = color;
                if (_iconPanelData.TryGetValue(iconPanel, out var data))
                    _iconPanelData[iconPanel] = (icon, color, data.bgColor, data.padding, data.hover);
                iconPanel.Invalidate();
            }
            monitoredEventsValueLabel.Text = $"{cachedEvents.Count} recent login events from the service";
        }

        private static bool IsServiceRunning()
        {
            try
            {
                using (var sc = new ServiceController("GardeVioService"))
                    return sc.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>The newest event of these types among those the service returned, in local time.</summary>
        private (string, Color, string) FormatEventTime(string[] eventTypes, Color color, string icon)
        {
            DateTime? latest = eventTypes
                .Select(t => GetLatestTimestampForEventType(cachedEvents, t))
                .Where(t => t.HasValue)
                .Select(t => (DateTime?)t.Value.ToLocalTime())
                .Max();
            return latest.HasValue ? (latest.Value.ToString("MMM dd, HH:mm"), color, icon) : ("None yet", textMutedColor, icon);
        }

        private (string, Color, string) FormatSendTime(DateTime? utc, string icon)
        {
            return utc.HasValue ? (utc.Value.ToLocalTime().ToString("MMM dd, H:mm"), successColor, icon) : ("Never", textMutedColor, icon);
        }
    }
}
