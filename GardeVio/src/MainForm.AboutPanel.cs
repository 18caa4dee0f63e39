/*
 * Builds the About tab and the Stats tab as panels that the form shows later. InitializeAboutPanel
 * stacks the About page's cards inside one scrolling container: a header, an application card, a
 * system card with six metric tiles, a debug logging card, a notification health card and a
 * footer. It stores several labels in form fields, and then calls LoadSystemInformation, which
 * fills the CPU, RAM, disk and OS labels. For this reason the fields must be created before that
 * call. The public IP lookup and the state reset run off the UI thread and write their results
 * back to labels after an await. The reset talks to a per-user named pipe using a one-line request
 * and one-line reply. InitializeStatsPanel builds a second container that holds a Stats control
 * inside a card.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Management;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ServiceProcess;
using GardeVio.UI;

namespace GardeVio
{
    /// <summary>
    /// The About tab (the app, licence and system cards, logging and notification health), and
    /// the Stats tab.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates panelAbout and every child control, and assigns the label fields that
        /// LoadSystemInformation later updates. Each card's Y position is derived from the Bottom
        /// of the card above it, so reordering the steps changes the layout. The page expects
        /// settingsManager, networkMonitor and systemInfoCollector to be ready before it runs.
        /// </summary>
        private void InitializeAboutPanel()
        {
            // The returned settings object is not kept here. The debug card reads the settings
            // again further down to get EnableDebugLogging.
            settingsManager.LoadSettings();

            // Layout width used to size the cards. Each side card is pageWidth / 2 − m wide, so
            // two cards plus the m-pixel gap between them fit across the page.
            const int pageWidth = 720;
            const int m = ContentMargin;

            // The outer panel fills the tab and does not scroll itself. Scrolling is left to
            // mainContainer, which holds all the content.
            panelAbout = new Panel
            {
                BackColor = surfaceColor,
                Visible = true,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
                AutoScroll = false
            };
            panelAbout.SetDoubleBuffered(true);

            // Fixed 750×500 viewport with AutoScroll. The scrollable height comes from
            // AutoScrollMinSize, which is set after the footer has been placed.
            var mainContainer = new DoubleBufferedPanel
            {
                Size = new Size(750, 500),
                Location = new Point(0, 0),
                BackColor = backgroundSecondaryColor,
                AutoScroll = true
            };
            mainContainer.SetDoubleBuffered(true);

            // Consistent app background
            mainContainer.Paint += (s, e) =>
            {
                // A gradient brush cannot be built from an empty rectangle. Painting is skipped
                // while the container has no width or height, for example before layout or while
                // minimised.
                if (mainContainer.ClientRectangle.Width <= 0 || mainContainer.ClientRectangle.Height <= 0)
                    return;

                // Builds a 135-degree gradient between two light colours on every paint. The using
                // block disposes the brush straight after the fill.
                using (var bgBrush = new LinearGradientBrush(
                    mainContainer.ClientRectangle,
                    ColorTranslator.FromHtml("#F8FAFC"),
                    ColorTranslator.FromHtml("#E2E8F0"),
                    135f))
                {
                    e.Graphics.FillRectangle(bgBrush, mainContainer.ClientRectangle);
                }
            };

            // Header (same style as others)
            var aboutHeaderPanel = CreateContentHeaderPanel(
                pos: new Point(10, 10),
                size: new Size(710, 80),
                iconStr: "login-alertx",
                titleText: "Login AlertX",
                titlePos: new Point(95, 15),
                titleColor: secondaryColor,
                subtitleText: "Advanced Windows Security Monitoring & Alerting Tool",
                subtitlePos: new Point(95, 45),
                isDarkMode: true,
                roundedCorners: true
            );
            aboutHeaderPanel.SetDoubleBuffered(true);
            // Passes the finished header panel to InitializeRerunSetupButton so that the button
            // can be placed on it.
            InitializeRerunSetupButton(aboutHeaderPanel);

            // Left card
            var appInfoCard = CreateModernCard(
                pos: new Point(10, 110),
                size: new Size(pageWidth / 2 - m, 350),
                headerText: null,
                shadow: true
            );
            appInfoCard.SetDoubleBuffered(true);

            var appInfoHeader = CreateSectionHeaderWithIcon(
                iconName: "Application",
                headerText: "Application Information",
                iconStr: "login-alertx",
                iconColor: transparentColor,
                circleSize: 14,
                headerWidth: (pageWidth - 50) / 2
            );
            appInfoHeader.SetDoubleBuffered(true);
            // Indents the section header by half the margin from the card's left edge, 10 pixels
            // down.
            appInfoHeader.Location = new Point(m / 2, 10);
            appInfoCard.Controls.Add(appInfoHeader);

            // Right-aligns the value: X is the card width minus the measured text width minus 20.
            // For a card W wide and a text measuring 90 pixels, the label starts at W − 110. The X
            // is computed once from the initial text, so with AutoSize a longer text set later
            // grows to the right from that same left edge.
            lblAppName = new Label
            {
                Text = "Login AlertX",
                Font = sectionTitleFont,
                ForeColor = primaryColor,
                Location = new Point(
                    (int)(appInfoCard.Width - GetTextWidthUsingTextRenderer("Login AlertX", sectionTitleFont) - 20f),
                    60
                ),
                AutoSize = true,
                BackColor = transparentColor
            };

            lblVersion = new Label
            {
                Text = "v3.7.6",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(
                    (int)(appInfoCard.Width - GetTextWidthUsingTextRenderer("v3.7.6", labelFont) - 20f),
                    100
                ),
                AutoSize = true,
                BackColor = transparentColor
            };

            // These placeholder values use a 10-pixel right inset instead of 20, so their right
            // edge sits closer to the card's edge.
            lblActivationDate = new Label
            {
                Text = "N/A",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(
                    (int)(appInfoCard.Width - GetTextWidthUsingTextRenderer("N/A", labelFont) - 10f),
                    140
                ),
                AutoSize = true,
                BackColor = transparentColor
            };

            lblExpiryDate = new Label
            {
                Text = "N/A",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(
                    (int)(appInfoCard.Width - GetTextWidthUsingTextRenderer("N/A", labelFont) - 10f),
                    180
                ),
                AutoSize = true,
                BackColor = transparentColor
            };

            lblLastEmailSent = new Label
            {
                Text = "Never",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(
                    (int)(appInfoCard.Width - GetTextWidthUsingTextRenderer("Never", labelFont) - 10f),
                    220
                ),
                AutoSize = true,
                BackColor = transparentColor
            };

            lblLastSessionLock = new Label
            {
                Text = "Never",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(
                    (int)(appInfoCard.Width - GetTextWidthUsingTextRenderer("Never", labelFont) - 10f),
                    220
                ),
                AutoSize = true,
                BackColor = transparentColor
            };

            // Read shared dispatch stats
            var uiStats = DispatchStatsReader.Read(Environment.UserName);
            string lastEmailText    = uiStats.LastEmailSentUtc.HasValue    ? uiStats.LastEmailSentUtc.Value.ToLocalTime().ToString("MMM dd, H:mm")    : "Never";
            string lastWhatsAppText = uiStats.LastWhatsAppSentUtc.HasValue ? uiStats.LastWhatsAppSentUtc.Value.ToLocalTime().ToString("MMM dd, H:mm") : "Never";
            string lastPushText     = uiStats.LastPushSentUtc.HasValue     ? uiStats.LastPushSentUtc.Value.ToLocalTime().ToString("MMM dd, H:mm")     : "Never";

            // Holds three lines, one each for email, WhatsApp and push. AutoSize is off and the
            // height is fixed at 80, so the block stays top-right aligned within the region from X
            // 100 to 20 pixels short of the card's right edge.
            lblSessionState = new Label
            {
                Text =
                    $"Email: {lastEmailText}\n" +
                    $"WhatsApp: {lastWhatsAppText}\n" +
                    $"Push: {lastPushText}",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(100, 260),
                Size = new Size(appInfoCard.Width - 120, 80),
                AutoSize = false,
                TextAlign = ContentAlignment.TopRight,
                BackColor = transparentColor
            };

            // Left-side captions
            var nameCaption = new Label
            {
                Text = "Name",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(m, 60),
                Size = new Size(80, m),
                BackColor = transparentColor
            };

            var verCaption = new Label
            {
                Text = "Version",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(m, 100),
                Size = new Size(80, m),
                BackColor = transparentColor
            };

            var actCaption = new Label
            {
                Text = "Activation",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(m, 140),
                Size = new Size(80, m),
                BackColor = transparentColor
            };

            var expCaption = new Label
            {
                Text = "Expiry",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(m, 180),
                Size = new Size(80, m),
                BackColor = transparentColor
            };

            var emailCaption = new Label
            {
                Text = "Last Email",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(m, 220),
                Size = new Size(80, m),
                BackColor = transparentColor
            };

            var lockCaption = new Label
            {
                Text = "Last Lock",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(m, 220),
                Size = new Size(80, m),
                BackColor = transparentColor
            };

            var sessCaption = new Label
            {
                Text = "State",
                Font = labelFont,
                ForeColor = blackColor,
                Location = new Point(m, 260),
                Size = new Size(80, m),
                BackColor = transparentColor
            };

            // Controls are added in caption/value pairs. Only the controls listed in this array
            // become children of the card.
            appInfoCard.Controls.AddRange(new Control[]
            {
                nameCaption,   lblAppName,
                verCaption,    lblVersion,
                actCaption,    lblActivationDate,
                expCaption,    lblExpiryDate,
                lockCaption,   lblLastSessionLock,
                sessCaption,   lblSessionState
            });

            // Right card
            var systemInfoCard = CreateModernCard(
                pos: new Point(appInfoCard.Right + m, 110),
                size: new Size(pageWidth / 2 - m, 460),
                headerText: null,
                shadow: true
            );
            systemInfoCard.SetDoubleBuffered(true);

            var systemInfoHeader = CreateSectionHeaderWithIcon(
                iconName: "System",
                headerText: "System Information",
                iconStr: "windows",
                iconColor: transparentColor,
                circleSize: 14,
                headerWidth: (pageWidth - 50) / 2
            );
            systemInfoHeader.SetDoubleBuffered(true);
            systemInfoHeader.Location = new Point(m / 2, 10);
            systemInfoCard.Controls.Add(systemInfoHeader);

            lblSystemInfo = new Label
            {
                Text = "System",
                Font = headerFont,
                ForeColor = textOnDarkColor,
                Location = new Point(60, 25),
                AutoSize = true,
                BackColor = transparentColor
            };

            // CPU
            var cpuCard = CreateMetricCard(new Point(m, 60), new Size(145, 120), "CPU", primaryColor);
            cpuCard.SetDoubleBuffered(true);
            // Shows "Loading..." until LoadSystemInformation replaces it at the end of
            // InitializeAboutPanel. Each tile's value label sits at (10, 70) inside its tile and
            // is 125×40.
            lblProcessor = new Label
            {
                Text = "Loading...",
                Font = captionFont,
                ForeColor = lightColorActive,
                Location = new Point(10, 70),
                Size = new Size(125, 40),
                BackColor = transparentColor
            };
            cpuCard.Controls.Add(lblProcessor);

            // RAM
            var ramCard = CreateMetricCard(new Point(175, 60), new Size(145, 120), "RAM", infoColor);
            ramCard.SetDoubleBuffered(true);
            lblRAM = new Label
            {
                Text = "RAM: Loading...",
                Font = captionFont,
                ForeColor = lightColorActive,
                Location = new Point(10, 70),
                Size = new Size(125, 40),
                BackColor = transparentColor
            };
            ramCard.Controls.Add(lblRAM);

            // Disk
            var diskCard = CreateMetricCard(new Point(m, 190), new Size(145, 120), "HDD", successColor);
            diskCard.SetDoubleBuffered(true);
            lblDisk = new Label
            {
                Text = "Disk: Loading...",
                Font = captionFont,
                ForeColor = lightColorActive,
                Location = new Point(10, 70),
                Size = new Size(125, 40),
                BackColor = transparentColor
            };
            diskCard.Controls.Add(lblDisk);

            // OS
            var osCard = CreateMetricCard(new Point(175, 190), new Size(145, 120), "OS", warningColor);
            osCard.SetDoubleBuffered(true);
            lblOS = new Label
            {
                Text = "Not Available",
                Font = captionFont,
                ForeColor = lightColorActive,
                Location = new Point(10, 70),
                Size = new Size(125, 40),
                BackColor = transparentColor
            };
            osCard.Controls.Add(lblOS);

            // Internet Connection
            var internetCard = CreateMetricCard(new Point(m, 320), new Size(145, 120), "INTERNET", networkMonitor.IsNetworkAvailable() ? successColor : dangerColor);
            internetCard.SetDoubleBuffered(true);
            var lblInternet = new Label
            {
                Text = networkMonitor.IsNetworkAvailable() ? "Checking…" : "Internet Not Connected",
                Font = captionFont,
                ForeColor = lightColorActive,
                Location = new Point(10, 70),
                Size = new Size(125, 40),
                BackColor = transparentColor
            };
            internetCard.Controls.Add(lblInternet);
            // The public address is looked up off the UI thread and shown when it comes.
            if (lblInternet.Text == "Checking…")
                ShowPublicIp();
            // Local async function. Task.Run performs the IP lookup on a thread-pool thread, and
            // the await resumes on the WinForms UI context, so the label is updated on the UI
            // thread. Only the "Checking…" branch starts it.
            async void ShowPublicIp() => lblInternet.Text = await Task.Run(() => new IpDetector().GetPublicIp(null));

            // System Uptime
            var uptimeCard = CreateMetricCard(new Point(175, 320), new Size(145, 120), "TIME", dangerColor);
            uptimeCard.SetDoubleBuffered(true);
            // The uptime text is computed once while the page is built; nothing here refreshes it.
            var lblUptime = new Label
            {
                Text = systemInfoCollector.GetSystemUptime(),
                Font = captionFont,
                ForeColor = lightColorActive,
                Location = new Point(10, 70),
                Size = new Size(125, 40),
                BackColor = transparentColor
            };
            uptimeCard.Controls.Add(lblUptime);

            systemInfoCard.Controls.AddRange(new Control[]
            {
                cpuCard, ramCard, diskCard, osCard, internetCard, uptimeCard
            });

            // Footer
            var footerText = "Login AlertX © 2026\nAdvanced Windows Security Monitoring & Alerting Tool";
            // The initial Y of 580 is temporary. The panel is moved under the health card once
            // that card's Bottom is known.
            var footerPanel = new Panel
            {
                Size = new Size(700, 60),
                Location = new Point(0, 580),
                BackColor = transparentColor
            };
            footerPanel.SetDoubleBuffered(true);

            // Centres the text horizontally: X = panel width / 2 − text width / 2. For the
            // 700-wide panel and a 300-pixel text, X = 350 − 150 = 200. UseMnemonic is off, so an
            // ampersand would be shown literally instead of being turned into an access key.
            var footerLabel = new Label
            {
                Text = footerText,
                Font = captionFont,
                ForeColor = textMutedColor,
                Location = new Point(
                    (int)(footerPanel.Width / 2 - GetTextWidthUsingTextRenderer(footerText, captionFont) / 2f),
                    10
                ),
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = transparentColor,
                UseMnemonic = false
            };
            footerPanel.Controls.Add(footerLabel);

            // Debug Logging card
            var debugCard = CreateModernCard(
                pos: new Point(10, appInfoCard.Bottom + m),
                size: new Size(pageWidth / 2 - m, 150),
                headerText: null,
                shadow: true
            );
            debugCard.SetDoubleBuffered(true);

            var debugHeader = CreateSectionHeaderWithIcon(
                iconName: "Debug",
                headerText: "Enable Debug Logging",
                iconStr: "bug",
                iconColor: transparentColor,
                circleSize: 14,
                headerWidth: (pageWidth - 50) / 2
            );
            debugHeader.SetDoubleBuffered(true);
            debugHeader.Location = new Point(m / 2, 10);
            debugCard.Controls.Add(debugHeader);

            // The stored flag sets the checkbox's initial state, text and colour.
            bool debugEnabled = settingsManager.LoadSettings().EnableDebugLogging;

            // Checked is set in the initializer, before the CheckedChanged handler is attached.
            // Building the page therefore does not trigger a settings save.
            var chkDebugLogging = new CheckBox
            {
                Text = debugEnabled ? "Enabled" : "Disabled",
                Checked = debugEnabled,
                Font = new Font(labelFont, FontStyle.Bold),
                ForeColor = debugEnabled ? successColor : textSecondaryColor,
                Location = new Point(m, 65),
                AutoSize = true,
                BackColor = transparentColor,
                Cursor = Cursors.Hand
            };

            // The path labels are 130 pixels narrower than the card, which leaves room for the
            // buttons at card width − 105. AutoEllipsis cuts long paths with an ellipsis.
            var lblLogPath = new Label
            {
                Text = $"App log: {Logger.LogFilePath}",
                Font = new Font(captionFont.FontFamily, 7.5f, FontStyle.Regular),
                ForeColor = textSecondaryColor,
                Location = new Point(m, 90),
                Size = new Size(debugCard.Width - 130, 16),
                BackColor = transparentColor,
                AutoEllipsis = true
            };

            var lblSvcLogPath = new Label
            {
                Text = $"Svc log: {Logger.ServiceLogFilePath}",
                Font = new Font(captionFont.FontFamily, 7.5f, FontStyle.Regular),
                ForeColor = textSecondaryColor,
                Location = new Point(m, 108),
                Size = new Size(debugCard.Width - 130, 16),
                BackColor = transparentColor,
                AutoEllipsis = true
            };

            var btnOpenLog = new Button
            {
                Text = "App Log",
                Font = new Font(captionFont.FontFamily, 8f, FontStyle.Regular),
                ForeColor = primaryColor,
                BackColor = whiteColor,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(debugCard.Width - 105, 60),
                Size = new Size(90, 26),
                Cursor = Cursors.Hand
            };
            btnOpenLog.FlatAppearance.BorderColor = primaryColor;
            // Checks that the file exists first, so that a missing log produces an explanatory
            // message instead of a shell error. UseShellExecute opens the file with the program
            // associated with its type. Any exception, such as a missing association, is shown in
            // an error box.
            btnOpenLog.Click += (s, e) =>
            {
                try
                {
                    if (!File.Exists(Logger.LogFilePath))
                    {
                        MessageBox.Show(
                            $"App log not found.\n\nExpected at:\n{Logger.LogFilePath}\n\nEnable Debug Logging first and try again.",
                            "Log Not Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    Process.Start(new ProcessStartInfo { FileName = Logger.LogFilePath, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not open app log: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            var btnOpenSvcLog = new Button
            {
                Text = "Service Log",
                Font = new Font(captionFont.FontFamily, 8f, FontStyle.Regular),
                ForeColor = primaryColor,
                BackColor = whiteColor,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(debugCard.Width - 105, 90),
                Size = new Size(90, 26),
                Cursor = Cursors.Hand
            };
            btnOpenSvcLog.FlatAppearance.BorderColor = primaryColor;
            // Same flow as the app log button, but for the service log, with a message that points
            // at the service side.
            btnOpenSvcLog.Click += (s, e) =>
            {
                try
                {
                    if (!File.Exists(Logger.ServiceLogFilePath))
                    {
                        MessageBox.Show(
                            $"Service log not found.\n\nExpected at:\n{Logger.ServiceLogFilePath}\n\nThe service may not be running, or debug logging is disabled in the service.",
                            "Log Not Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    Process.Start(new ProcessStartInfo { FileName = Logger.ServiceLogFilePath, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not open service log: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // Logger.IsEnabled changes first, so logging switches at once even if saving fails.
            // The settings are then loaded, changed and saved in that order, so the other settings
            // are preserved. When logging is turned on, the log is rolled and a first line is
            // written.
            chkDebugLogging.CheckedChanged += (s, e) =>
            {
                bool enabled = chkDebugLogging.Checked;
                Logger.IsEnabled = enabled;
                chkDebugLogging.Text = enabled ? "Enabled" : "Disabled";
                chkDebugLogging.ForeColor = enabled ? successColor : textSecondaryColor;
                // Save to settings
                try
                  {
                      var settings = settingsManager.LoadSettings();
                      settings.EnableDebugLogging = enabled;
                      settingsManager.SaveSettings(settings);
                      // If debug turned on, ensure we roll first log so file opens cleanly
                      if (enabled)
                      {
                          // The threshold is 5 × 1024 × 1024 = 5,242,880 bytes.
                          // Logger.RollLogIfNeeded receives it as the size limit.
                          Logger.RollLogIfNeeded(5 * 1024 * 1024); // 5 MB
                          Logger.Log("[Logger] Debug logging enabled from About page.");
                      }
                  }
                  catch (Exception ex)
                  {
                      // A failed load or save is only logged. The checkbox and Logger.IsEnabled
                      // keep the new value for this session.
                      Logger.Log("Failed to save debug logging setting: " + ex.Message);
                  }
            };

            debugCard.Controls.AddRange(new Control[] { chkDebugLogging, lblLogPath, lblSvcLogPath, btnOpenLog, btnOpenSvcLog });

            // Notification Health card — lets the user reset any notification channel that may
            // have entered a suppressed or circuit-broken state so it retries from scratch.
            var healthCard = CreateModernCard(
                pos: new Point(10, debugCard.Bottom + m),
                size: new Size(pageWidth / 2 - m, 140),
                headerText: null,
                shadow: true
            );
            healthCard.SetDoubleBuffered(true);

            var healthHeader = CreateSectionHeaderWithIcon(
                iconName: "Notification Health",
                headerText: "Clear notification state & reset circuits",
                iconStr: "notification",
                iconColor: transparentColor,
                circleSize: 14,
                headerWidth: (pageWidth - 50) / 2
            );
            healthHeader.SetDoubleBuffered(true);
            healthHeader.Location = new Point(m / 2, 10);
            healthCard.Controls.Add(healthHeader);

            // Shows the idle hint and later the reset result. It is 65 pixels tall and 145 pixels
            // narrower than the card, so it stays clear of the button.
            var lblResetStatus = new Label
            {
                Text = "Clear circuit breakers and stale pending rows so the service retries fresh.",
                Font = new Font(captionFont.FontFamily, 7.5f, FontStyle.Regular),
                ForeColor = textSecondaryColor,
                Location = new Point(m, 60),
                Size = new Size(healthCard.Width - 145, 65),
                BackColor = transparentColor,
                AutoEllipsis = true
            };

            var btnResetCircuit = new Button
            {
                Text = "Reset State",
                Font = new Font(captionFont.FontFamily, 8f, FontStyle.Regular),
                ForeColor = primaryColor,
                BackColor = whiteColor,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(healthCard.Width - 115, 60),
                Size = new Size(100, 28),
                Cursor = Cursors.Hand
            };
            btnResetCircuit.FlatAppearance.BorderColor = primaryColor;
            // The button is disabled for the whole exchange so that resets cannot overlap. The
            // pipe work runs inside Task.Run and writes the captured success and errorMessage
            // locals. These are read only after the await, back on the UI thread. Every exception
            // is caught inside the task, so the await does not throw and the button is always
            // re-enabled.
            btnResetCircuit.Click += async (s, e) =>
            {
                btnResetCircuit.Enabled = false;
                lblResetStatus.Text = "Resetting — please wait...";
                lblResetStatus.ForeColor = textSecondaryColor;

                bool success = false;
                string errorMessage = null;

                await Task.Run(async () =>
                {
                    try
                    {
                        // Keeps only the part after the last backslash, then replaces every
                        // character that is not a word character or hyphen. For example,
                        // "DOMAIN\alice.b" becomes "alice.b", then "alice_b", giving the pipe
                        // "GardeVioPipe_alice_b". The connect only succeeds if a server pipe
                        // with exactly this name exists on the local machine (".").
                        var rawUsername = WindowsIdentity.GetCurrent().Name.Split('\\').LastOrDefault() ?? Environment.UserName ?? "DefaultUser";
                        // Turns the account name into the user part of the pipe name.
                        var safeUserName = Regex.Replace(rawUsername, @"[^\w-]", "_");
                        var pipeName = "GardeVioPipe_" + safeUserName;
                        Logger.Log($"[ResetState] Client initiating reset for user '{rawUsername}' via pipe '{pipeName}'");

                        using (var pipeClient = new System.IO.Pipes.NamedPipeClientStream(
                            ".", pipeName,
                            System.IO.Pipes.PipeDirection.InOut,
                            System.IO.Pipes.PipeOptions.Asynchronous))
                        {
                            Logger.Log("[ResetState] Connecting to named pipe...");
                            // ConnectAsync has its own 3000 ms limit, and a separate 3000 ms delay
                            // races against it. If ConnectAsync fails or times out, it finishes as
                            // a faulted task that WhenAny still returns. IsConnected is then
                            // false, and the code takes the "could not connect" branch without
                            // rethrowing the fault.
                            var connectTask = pipeClient.ConnectAsync(3000);
                            var timeoutTask = Task.Delay(3000);

                            if (await Task.WhenAny(connectTask, timeoutTask) == connectTask && pipeClient.IsConnected)
                            {
                                Logger.Log("[ResetState] Connected successfully. Sending RESET_ALL command...");
                                // AutoFlush sends the command line at once instead of leaving it
                                // in the writer's buffer. The protocol is one request line
                                // followed by one reply line.
                                var writer = new StreamWriter(pipeClient) { AutoFlush = true };
                                using (writer)
                                using (var reader = new StreamReader(pipeClient))
                                {
                                    await writer.WriteLineAsync("RESET_ALL");
                                    Logger.Log("[ResetState] RESET_ALL command sent. Awaiting response...");
                                    // The reply gets its own 5000 ms limit. On timeout the pending
                                    // read is left behind, and the using blocks dispose the
                                    // reader, writer and pipe.
                                    var readTask = reader.ReadLineAsync();
                                    var sendTimeout = Task.Delay(5000);
                                    if (await Task.WhenAny(readTask, sendTimeout) == readTask)
                                    {
                                        // The reply is trimmed and compared without regard to
                                        // case. "RESET_ALL_DONE" means success. A
                                        // "RESET_ALL_FAILED:" prefix gives the rest as the error,
                                        // so "RESET_ALL_FAILED:db locked" yields "db locked".
                                        // Anything else, including null when the pipe closes
                                        // before sending a line, becomes an "Unexpected response"
                                        // error.
                                        string response = (await readTask)?.Trim();
                                        Logger.Log($"[ResetState] Received response: '{response ?? "null"}'");
                                        if (string.Equals(response, "RESET_ALL_DONE", StringComparison.OrdinalIgnoreCase))
                                        {
                                            success = true;
                                            Logger.Log("[ResetState] State reset successfully acknowledged by service.");
                                        }
                                        else if (response != null && response.StartsWith("RESET_ALL_FAILED:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            errorMessage = response.Substring("RESET_ALL_FAILED:".Length);
                                            Logger.Log("[ResetState] Service failed to execute reset: " + errorMessage);
                                        }
                                        else
                                        {
                                            errorMessage = "Unexpected response: " + (response ?? "null");
                                            Logger.Log("[ResetState] Unexpected service response: " + (response ?? "null"));
                                        }
                                    }
                                    else
                                    {
                                        errorMessage = "Timeout waiting for service response.";
                                        Logger.Log("[ResetState] Timeout (5000ms) waiting for service response.");
                                    }
                                }
                            }
                            else
                            {
                                // Covers both a timed-out connect and a connect that finished
                                // without an open pipe.
                                errorMessage = "Could not connect to service. Ensure service is running.";
                                Logger.Log("[ResetState] Could not connect to pipe within 3000ms. Service may be offline or stopped.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, such as a broken pipe or denied access, passes its message
                        // to the status label and logs the full stack trace.
                        errorMessage = ex.Message;
                        Logger.Log($"[ResetState] Exception in reset thread: {ex.GetType().Name} - {ex.Message}\n{ex.StackTrace}");
                    }
                });

                // On success the label turns to the success colour. Otherwise it shows the warning
                // sign and the collected error in the danger colour.
                if (success)
                {
                    lblResetStatus.Text = $"✓ Reset complete. Notifications will retry fresh on next event.";
                    lblResetStatus.ForeColor = successColor;
                }
                else
                {
                    lblResetStatus.Text = $"⚠ {errorMessage}";
                    lblResetStatus.ForeColor = dangerColor;
                }

                btnResetCircuit.Enabled = true;
            };

            healthCard.Controls.AddRange(new Control[] { lblResetStatus, btnResetCircuit });

            // Moves the footer to m pixels below the health card, replacing its initial Y of 580.
            // The scroll height below depends on this position.
            footerPanel.Location = new Point(0, healthCard.Bottom + m);
            mainContainer.Controls.AddRange(new Control[] { aboutHeaderPanel, appInfoCard, systemInfoCard, debugCard, healthCard, footerPanel });
            // Make the container tall enough so AutoScroll shows the scrollbar.
            mainContainer.AutoScrollMinSize = new Size(mainContainer.Width - m, footerPanel.Bottom + m);
            panelAbout.Controls.Add(mainContainer);

            // Load dynamic system info
            LoadSystemInformation();
        }
        /// <summary>
        /// Calls AboutApp.GetSystemInfo once, on the calling thread, and gets a four-part tuple.
        /// The labels are null-checked because they exist only after InitializeAboutPanel has built
        /// them. A null processor or OS value becomes an empty string, and RAM and disk keep their
        /// prefix. Any exception sets all four labels to an error text.
        /// </summary>
        private void LoadSystemInformation()
        {
            try
            {
                var (processor, ram, disk, osInfo) = AboutApp.GetSystemInfo();
                
                // Update labels
                if (lblProcessor != null) lblProcessor.Text = processor ?? "";
                // A null RAM or disk value still leaves the prefix, so the label shows "RAM: " or
                // "Disk: " followed by nothing.
                if (lblRAM != null) lblRAM.Text = $"RAM: {ram}";
                if (lblDisk != null) lblDisk.Text = $"Disk: {disk}";
                if (lblOS != null) lblOS.Text = osInfo ?? "";
            }
            catch (Exception)
            {
                if (lblProcessor != null) lblProcessor.Text = "Error loading";
                if (lblRAM != null) lblRAM.Text = "RAM: Error loading";
                if (lblDisk != null) lblDisk.Text = "Disk: Error loading";
                if (lblOS != null) lblOS.Text = "Error loading";
            }
        }
        /// <summary>
        /// Builds panelStats hidden, with 10 pixels of padding and its own scrolling. Inside is the
        /// same gradient container, a header, and a 710×380 card placed 10 pixels below the header
        /// that holds a Stats control.
        /// </summary>
        private void InitializeStatsPanel()
        {
            panelStats = new Panel
            {
                BackColor = surfaceColor,
                Visible = false,
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                AutoScroll = true
            };
            panelStats.SetDoubleBuffered(true);

            var mainContainer = new DoubleBufferedPanel
            {
                Size = new Size(750, 500),
                Location = new Point(0, 0),
                BackColor = backgroundSecondaryColor,
                AutoScroll = true
            };
            mainContainer.SetDoubleBuffered(true);

            // Consistent app background
            mainContainer.Paint += (s, e) =>
            {
                // Same empty-rectangle guard as the About page, because the gradient brush needs a
                // non-empty area.
                if (mainContainer.ClientRectangle.Width <= 0 || mainContainer.ClientRectangle.Height <= 0)
                    return;

                using (var bgBrush = new LinearGradientBrush(
                    mainContainer.ClientRectangle,
                    ColorTranslator.FromHtml("#F8FAFC"),
                    ColorTranslator.FromHtml("#E2E8F0"),
                    135f))
                {
                    e.Graphics.FillRectangle(bgBrush, mainContainer.ClientRectangle);
                }
            };

            var statsHeaderPanel = CreateContentHeaderPanel(
                pos: new Point(10, 10),
                size: new Size(710, 80),
                iconStr: "chart",
                titleText: "Login Statistics",
                titlePos: new Point(95, 15),
                titleColor: Color.FromArgb(147, 51, 234),
                subtitleText: "View detailed login event statistics",
                subtitlePos: new Point(95, 45),
                isDarkMode: true,
                roundedCorners: true
            );
            statsHeaderPanel.SetDoubleBuffered(true);

            var statsCard = CreateModernCard(
                pos: new Point(10, statsHeaderPanel.Bottom + 10),
                size: new Size(710, 380),
                headerText: null,
                shadow: true
            );
            statsCard.SetDoubleBuffered(true);

            // The Stats control receives this form and fills the card through Dock, so it resizes
            // with the card.
            statsControl = new Stats(this)
            {
                Dock = DockStyle.Fill
            };
            statsCard.Controls.Add(statsControl);

            mainContainer.Controls.AddRange(new Control[] { statsHeaderPanel, statsCard });
            // The scrollable height reaches ContentMargin pixels past the card's bottom, so
            // scrolling can bring the whole card into view.
            mainContainer.AutoScrollMinSize = new Size(mainContainer.Width - ContentMargin, statsCard.Bottom + ContentMargin);
            panelStats.Controls.Add(mainContainer);
        }
    }
}
