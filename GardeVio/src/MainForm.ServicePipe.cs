using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Media;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Security.Principal;
using System.Threading;
using System.Management;
using System.Runtime.InteropServices;
using GardeVio.Contracts;
using GardeVio.UI;
using AForge.Video.DirectShow;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using QRCoder;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Win32;
using System.Globalization;
using System.Collections.Concurrent;
using System.IO.Pipes;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace GardeVio
{
    /// <summary>
    /// The calls to the service over its pipe (events, acks, the last shutdown time), the accent
    /// palette, and the form's own setup: Dispose, InitializeComponent, the title bar, the
    /// status and icon panels.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Asks the service over the shared event pipe for recent sign-in events and keeps only
        /// those whose Username matches the current Windows account name without its domain prefix,
        /// ignoring case. It makes up to five attempts. A failed connect, an empty reply,
        /// unparsable JSON or an empty list returns an empty list at once without retrying. Only an
        /// exception, or a non-empty list with no events for this user, leads to another attempt
        /// after a one-second pause.
        /// </summary>
        internal async Task<List<LoginEvent>> FetchLatestEventsFromServiceAsync(CancellationToken cancellationToken)
        {
            const int maxRetries = 5;
            int retry = 0;

            while (retry < maxRetries)
            {
                // The semaphore lets only one fetch use the event pipe at a time. It is acquired
                // before the try block so the finally block releases it only after a successful
                // wait. If cancellation interrupts the wait, the exception leaves the method
                // without a Release.
                await pipeSemaphore.WaitAsync(cancellationToken);
                NamedPipeClientStream pipeClient = null;
                StreamWriter writer = null;
                StreamReader reader = null;
                try
                {
                    pipeClient = new NamedPipeClientStream(".", "GardeVioLatestEventPipe", PipeDirection.InOut, PipeOptions.Asynchronous);
                    // ConnectAsync throws TimeoutException after 5000 ms. That goes to the catch
                    // below and counts as a retry, so the IsConnected check mostly guards against
                    // a pipe that closes straight after connecting.
                    await pipeClient.ConnectAsync(5000, cancellationToken);
                    if (!pipeClient.IsConnected)
                    {
                        Logger.Log("Failed to connect to latest event pipe.");
                        return new List<LoginEvent>();
                    }

                    // AutoFlush sends the request line at once. Without it the request would stay
                    // buffered while ReadLineAsync waits for a reply that never comes.
                    writer = new StreamWriter(pipeClient) { AutoFlush = true };
                    reader = new StreamReader(pipeClient);

                    await writer.WriteLineAsync("REQUEST_LATEST_EVENTS");
                    // The protocol is one request line and one reply line, with the whole event
                    // list serialised as a single JSON array on that line.
                    string response = await reader.ReadLineAsync();

                    if (String.IsNullOrEmpty(response))
                    {
                        Logger.Log("No response received from latest event pipe.");
                        return new List<LoginEvent>();
                    }

                    Logger.Log("Raw response from service: " + response);

                    List<LoginEvent> events;
                    try
                    {
                        events = JsonConvert.DeserializeObject<List<LoginEvent>>(response);
                    }
                    catch (JsonException ex)
                    {
                        Logger.Log("Failed to deserialize events: " + ex.Message);
                        return new List<LoginEvent>();
                    }

                    // DeserializeObject returns null for a JSON literal null, so both null and an
                    // empty array end here without a retry.
                    if (events == null || !events.Any())
                    {
                        Logger.Log("No events received or failed to deserialize latest events response.");
                        return new List<LoginEvent>();
                    }

                    // Takes the part after the last backslash, so "DOMAIN\alice" compares as
                    // "alice". A name with no backslash is used unchanged.
                    string currentUsername = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
                    var filteredEvents = events.Where(e => e.Username != null && e.Username.Equals(currentUsername, StringComparison.OrdinalIgnoreCase)).ToList();
                    Logger.Log($"Fetched {filteredEvents.Count} events for user {currentUsername}. Event types: {string.Join(", ", filteredEvents.Select(e => e.EventType ?? "null"))}");

                    if (filteredEvents.Any())
                    {
                        Logger.Log($"[EventFetch] Successfully fetched {filteredEvents.Count} events for user {currentUsername}");
                        return filteredEvents;
                    }
                    else
                    {
                        Logger.Log($"[EventFetch] No events received for user {currentUsername}; retrying...");
                        // Waiting on the cancellation token means cancelling during this pause
                        // throws out of the method instead of making the next attempt.
                        await Task.Delay(1000, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error fetching latest events (retry {retry + 1}): {ex.Message}");
                    // This delay is inside the catch, so a cancellation during it also escapes.
                    // The finally block still releases the semaphore.
                    await Task.Delay(1000, cancellationToken);
                }
                finally
                {
                    // The writer, reader and pipe are disposed on every attempt, including early
                    // returns, so each retry opens a new connection.
                    writer?.Dispose();
                    reader?.Dispose();
                    pipeClient?.Dispose();
                    pipeSemaphore.Release();
                }
                pipeClient = null;
                writer = null;
                reader = null;
                retry++;
            }

            Logger.Log($"Failed to fetch recent events after {maxRetries} retries.");
            return new List<LoginEvent>();
        }

        /// <summary>
        /// Returns the newest timestamp among events whose EventType matches, ignoring case.
        /// Returns null when there are no matching events or the newest one cannot be parsed.
        /// Timestamps are parsed with the invariant culture and RoundtripKind, so an ISO 8601 value
        /// such as "2024-05-01T10:00:00.0000000Z" keeps its UTC kind.
        /// </summary>
        private DateTime? GetLatestTimestampForEventType(List<LoginEvent> events, string eventType)
        {
            try
            {
                Logger.Log($"Processing {events.Count} events for event type {eventType}");
                var filteredEvents = events
                    .Where(e => e.EventType != null && e.EventType.Equals(eventType, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                Logger.Log($"Found {filteredEvents.Count} {eventType} events: {string.Join(", ", filteredEvents.Select(e => $"Timestamp: {e.Timestamp}"))}");
                var latestEvent = filteredEvents
                    .OrderByDescending(e =>
                    {
                        try
                        {
                            // An event with an unparsable timestamp sorts as DateTime.MinValue, so
                            // it is picked only when no matching event parses. In that case the
                            // TryParse below fails and the method returns null.
                            return DateTime.Parse(e.Timestamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        }
                        catch
                        {
                            Logger.Log($"Invalid timestamp format in event: {e.Timestamp}");
                            return DateTime.MinValue;
                        }
                    })
                    .FirstOrDefault();

                if (latestEvent != null && DateTime.TryParse(latestEvent.Timestamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsedTimestamp))
                {
                    Logger.Log($"Found latest {eventType} event with timestamp {parsedTimestamp:yyyy-MM-dd HH:mm:ss.fffffffzzz}");
                    return parsedTimestamp;
                }
                Logger.Log($"No {eventType} event found for the current user.");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error processing events for event type {eventType}: {ex.Message}");
                return null;
            }
        }

        private async Task<DateTime?> GetLatestEventTimestampAsync(string eventType)
        {
            try
            {
                List<LoginEvent> events;
                // Uses the cached events whenever the cache is non-empty and only calls the
                // service when it is empty. Between those two cases the cache is the source of
                // truth.
                if (cachedEvents.Any())
                {
                    events = cachedEvents;
                }
                else
                {
                    events = await FetchLatestEventsFromServiceAsync(pipeCancellationSource.Token);
                }
                return GetLatestTimestampForEventType(events, eventType);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error getting latest timestamp for {eventType}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Tells the service which channels an alert went out on for one event. The line format is
        /// "ACK:&lt;event timestamp&gt;:&lt;UTC now in ISO 8601&gt;:channels=&lt;comma list&gt;".
        /// The channel list is empty when channels is null or empty. The event timestamp and the
        /// round-trip time both contain colons, so the receiver cannot split this line on ':'
        /// alone. Every failure is logged and swallowed, so a lost ACK never reaches the caller.
        /// </summary>
        private async Task SendAckForEventAsync(LoginEvent loginEvent, List<string> channels)
        {
            if (loginEvent == null)
            {
                Logger.Log("SendAckForEventAsync: loginEvent is null, skipping ACK");
                return;
            }
            try
            {
                using (var ackPipe = new NamedPipeClientStream(".", "GardeVioLatestEventPipe", PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    // This connect does not take the pipe semaphore, so an ACK can run alongside a
                    // fetch and each opens its own pipe connection.
                    await ackPipe.ConnectAsync(3000);
                    if (ackPipe.IsConnected)
                    {
                        using (var writer = new StreamWriter(ackPipe) { AutoFlush = true })
                        using (var reader = new StreamReader(ackPipe))
                        {
                            string channelList = channels != null && channels.Count > 0 ? ":channels=" + string.Join(",", channels) : ":channels=";
                            string message = "ACK:" + loginEvent.Timestamp + ":" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + channelList;
                            await writer.WriteLineAsync(message);
                            Logger.Log($"Sent ACK for event {loginEvent.Timestamp} on channels [{string.Join(", ", channels ?? new List<string>())}]");
                            // The reply is read only so it can be logged. Its content does not
                            // change anything here.
                            string response = await reader.ReadLineAsync();
                            if (!string.IsNullOrEmpty(response)) Logger.Log($"ACK response: {response}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to send ACK for {loginEvent.Timestamp}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null for "NONE", an empty reply, an unparsable reply or any failure, so callers
        /// cannot tell a first run from an unreachable service.
        /// </summary>
        private async Task<DateTime?> FetchLastShutdownTimeAsync()
        {
            try
            {
                // The pipe name is per user. Any character other than a word character or '-'
                // becomes '_', so "john.doe" uses the pipe "GardeVioPipe_john_doe".
                // FetchLastShutdownTimeAsync and RecordShutdownTimeAsync must build the name the
                // same way.
                string username = Regex.Replace(WindowsIdentity.GetCurrent().Name.Split('\\').Last(), @"[^\w-]", "_");
                string pipeName = $"GardeVioPipe_{username}";
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    await pipe.ConnectAsync(2000);
                    if (pipe.IsConnected)
                    {
                        // The writer is disposed first: the reader closes the pipe, and a writer flushed after that
                        // throws, which would lose the answer already read.
                        using (var reader = new StreamReader(pipe))
                        using (var writer = new StreamWriter(pipe) { AutoFlush = true })
                        {
                            await writer.WriteLineAsync("GET_LAST_SHUTDOWN");
                            string response = await reader.ReadLineAsync();
                            if (response == "NONE" || string.IsNullOrEmpty(response))
                            {
                                Logger.Log("No last shutdown time found (first run or reset)");
                                return null;
                            }
                            // The value was written with the invariant "o" format, so it is parsed
                            // with the invariant culture.
                            if (DateTime.TryParse(response, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedTime))
                            {
                                Logger.Log($"Retrieved last shutdown time: {parsedTime}");
                                return parsedTime;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to fetch last shutdown time: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Sends the current UTC time as "RECORD_SHUTDOWN:&lt;ISO 8601&gt;" without waiting for a
        /// reply. Failures are logged only, so shutdown is never held up by this call for longer
        /// than the 2 s connect timeout.
        /// </summary>
        private async Task RecordShutdownTimeAsync()
        {
            try
            {
                string username = Regex.Replace(WindowsIdentity.GetCurrent().Name.Split('\\').Last(), @"[^\w-]", "_");
                string pipeName = $"GardeVioPipe_{username}";
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    await pipe.ConnectAsync(2000);
                    if (pipe.IsConnected)
                    {
                        using (var writer = new StreamWriter(pipe) { AutoFlush = true })
                        {
                            string shutdownTime = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                            await writer.WriteLineAsync($"RECORD_SHUTDOWN:{shutdownTime}");
                            Logger.Log($"Recorded shutdown time: {shutdownTime}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to record shutdown time: {ex.Message}");
            }
        }

        public Color fuchsiaColor => pinkColor;
        public Color infoAltColor => infoColor;

        /// <summary>
        /// A new list is built on each read, so callers can change their copy without affecting the
        /// palette.
        /// </summary>
        public List<Color> AccentPalette => new List<Color>
        {
            orchidColor,
            indigoColor,
            pinkColor,
            primaryColor,
            orangeColor,
            violetColor,
            warningColor,
            skyColor,
            roseColor,
            tealColor,
            successColor,
            infoColor,
            limeColor,
            dangerColor
        };

        /// <summary>
        /// Detaches the loader's Paint handler and disposes its children before disposing the
        /// loader itself. Timers are disposed here because they are fields rather than part of
        /// components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                animationTimer?.Dispose();
                startupTimer?.Dispose();
                trayRefreshTimer?.Dispose();
                if (fullScreenLoader != null)
                {
                    fullScreenLoader.Paint -= FullScreenLoader_Paint;
                    foreach (Control c in fullScreenLoader.Controls.Cast<Control>().ToList())
                        c.Dispose();
                    fullScreenLoader.Controls.Clear();
                    fullScreenLoader.Dispose();
                }
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolTip = new ToolTip(components);
            this.InitializeControls();
            this.Text = "Login AlertX";
            this.ClientSize = new Size(1000, 700);
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = backgroundColor;
            this.Font = labelFont;
            try
            {
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                string logoPath = System.IO.Path.Combine(exeDir, "Resources", "login_alertx_logo.ico");
                this.Icon = new Icon(logoPath);
            }
            catch (Exception iconEx)
            {
                Logger.Log("Failed to load icon: " + iconEx.Message);
            }

            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.InitializeTitleBar();
            this.InitializeHeader();
            this.InitializeNavigation();
            this.InitializeContent();
            this.InitializeFooter();
            this.Controls.AddRange(new Control[] { contentPanel, navigationPanel, headerPanel, footerPanel, titleBarPanel });
            this.btnNavWhatsAppSettings.PerformClick();
            this.EnableFormDragging();
            this.webcamRefreshTimer = new System.Windows.Forms.Timer();
            this.webcamRefreshTimer.Interval = 5000;
            this.webcamRefreshTimer.Tick += (s, e) =>
            {
                RefreshWebcamDevices(null);
                RefreshAudioDevices(null);
            };
            this.webcamRefreshTimer.Start();
            GraphicsPath path = new GraphicsPath();
            int cornerRadius = 2;
            path.AddArc(0, 0, cornerRadius * 2, cornerRadius * 2, 180, 90);
            path.AddArc(this.Width - cornerRadius * 2, 0, cornerRadius * 2, cornerRadius * 2, 270, 90);
            path.AddArc(this.Width - cornerRadius * 2, this.Height - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 0, 90);
            path.AddArc(0, this.Height - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 90, 90);
            path.CloseAllFigures();
            this.Region = new Region(path);
            this.Resize += (s, e) =>
            {
                GraphicsPath resizePath = new GraphicsPath();
                resizePath.AddArc(0, 0, cornerRadius * 2, cornerRadius * 2, 180, 90);
                resizePath.AddArc(this.Width - cornerRadius * 2, 0, cornerRadius * 2, cornerRadius * 2, 270, 90);
                resizePath.AddArc(this.Width - cornerRadius * 2, this.Height - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 0, 90);
                resizePath.AddArc(0, this.Height - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 90, 90);
                resizePath.CloseAllFigures();
                this.Region = new Region(resizePath);
                resizePath.Dispose();
            };
        }

        private void InitializeControls()
        {
            this.txtSmtpServer = new TextBox();
            this.txtSmtpPort = new TextBox();
            this.txtSenderEmail = new TextBox();
            this.txtSenderPassword = new TextBox();
            this.txtRecipientEmail = new TextBox();
            this.txtRecipientNumber = new TextBox();
            this.txtEmailSubject = new TextBox();
            this.txtSerialKey = new TextBox();
            this.txtLicenseEmail = new TextBox();
            this.btnTestEmail = new Button();
            this.btnSaveSettings = new Button();
            this.btnCancelSettings = new Button();
            this.btnValidateKey = new Button();
            this.chkStartOnLogin = new CheckBox();
            this.chkAttachScreenshot = new CheckBox();
            this.chkAttachPhoto = new CheckBox();
            this.chkAttachAudio = new CheckBox();
            this.chkAttachLoginDetails = new CheckBox();
            this.chkAttachOperatingSystemInfo = new CheckBox();
            this.chkAttachSystemHardwareInfo = new CheckBox();
            this.chkAttachCpuMemoryInfo = new CheckBox();
            this.chkAttachStorageDrivesInfo = new CheckBox();
            this.chkAttachDisplayGraphicsInfo = new CheckBox();
            this.chkAttachNetworkSystemActivityInfo = new CheckBox();
            this.chkEmailNotification = new CheckBox();
            this.chkWhatsAppNotification = new CheckBox();
            this.chkPushNotification = new CheckBox();
            this.rbAuthOAuth = new RadioButton();
            this.rbAuthSmtp = new RadioButton();
            this.btnGoogleSignIn = new Button();
            this.btnOutlookSignIn = new Button();
            this.btnSignOut = new Button();
            this.btnGoogleSignOut = new Button();
            this.btnOutlookSignOut = new Button();
            this.btnSmtpGmail = new Button();
            this.btnSmtpOutlook = new Button();
            this.btnSmtpYahoo = new Button();
            this.btnSmtpCustom = new Button();
            this.chkSsl = new CheckBox();
            this.lblAuthStatus = new Label();
            this.lblPremiumStatus = new Label();
            this.lblCredits = new Label();
            this.lblPremiumOnly = new Label();
            this.rtbPrivacyPolicy = new RichTextBox();
            this.lblAppName = new Label();
            this.lblVersion = new Label();
            this.lblSystemInfo = new Label();
            this.lblProcessor = new Label();
            this.lblRAM = new Label();
            this.lblDisk = new Label();
            this.chkAppEnabled = new CheckBox();
            this.logoPictureBox = new PictureBox();
        }

        private void InitializeTitleBar()
        {
            titleBarPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 32,
                BackColor = transparentColor,
                Padding = new Padding(0)
            };
            titleBarPanel.Paint += (s, e) =>
            {
                // The rectangle starts at -1 and is one pixel larger than the panel on each axis,
                // which covers the edge pixels that gradient brushes can leave unpainted.
                Rectangle bounds = new Rectangle(-1, -1, titleBarPanel.Width + 1, titleBarPanel.Height + 1);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (LinearGradientBrush brush = new LinearGradientBrush(bounds,
                    Color.FromArgb(15, 23, 42), Color.FromArgb(30, 41, 59), 135f))
                {
                    ColorBlend blend = new ColorBlend();
                    blend.Colors = new Color[] {
                        Color.FromArgb(15, 23, 42),
                        Color.FromArgb(20, 30, 48),
                        Color.FromArgb(30, 41, 59)
                    };
                    blend.Positions = new float[] { 0.0f, 0.6f, 1.0f };
                    brush.InterpolationColors = blend;
                    e.Graphics.FillRectangle(brush, bounds);
                }
                using (LinearGradientBrush overlayBrush = new LinearGradientBrush(bounds,
                    Color.FromArgb(10, 79, 70, 229), Color.FromArgb(15, 139, 92, 246), 25f))
                {
                    e.Graphics.FillRectangle(overlayBrush, bounds);
                }
                using (LinearGradientBrush accentBrush = new LinearGradientBrush(
                    new Rectangle(0, titleBarPanel.Height - 1, titleBarPanel.Width, 1),
                    Color.FromArgb(79, 70, 229), Color.FromArgb(139, 92, 246), 0f))
                {
                    // Draws a one-pixel accent line along the bottom row of the title bar, over
                    // the gradient fill.
                    e.Graphics.FillRectangle(accentBrush, 0, titleBarPanel.Height - 1, titleBarPanel.Width, 1);
                }
            };

            Panel iconPanel = CreateIconPanel(
                location: new Point(6, 6),
                size: new Size(20, 20),
                iconKey: "login-alertx",
                iconColor: whiteColor,
                bgColor: transparentColor,
                padding: 2,
                enableHoverEffect: false
            );

            lblTitleBar = new Label
            {
                Text = "Login AlertX",
                Font = navFont,
                ForeColor = textOnDarkColor,
                AutoSize = true,
                Location = new Point(32, 7),
                BackColor = transparentColor
            };

            // The positions use the panel width at creation time. The Top and Right anchor on each
            // button keeps them aligned to the right edge after the form is resized.
            btnMinimize = CreateTitleBarPanel("─", titleBarPanel.Width - 90);
            btnClose = CreateTitleBarPanel("✕", titleBarPanel.Width - 45);

            btnMinimize.Click += (s, e) => this.WindowState = FormWindowState.Minimized;
            btnClose.Click += (s, e) => this.Close();

            titleBarPanel.Controls.AddRange(new Control[] { iconPanel, lblTitleBar, btnMinimize, btnClose });
        }

        private Panel CreateTitleBarPanel(string text, int x)
        {
            Panel btn = new Panel
            {
                Size = new Size(45, 32),
                Location = new Point(x, 0),
                Cursor = Cursors.Hand,
                BackColor = transparentColor,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btn.SetDoubleBuffered(true);

            btn.Paint += (s, e) =>
            {
                Panel panel = (Panel)s;
                using (SolidBrush textBrush = new SolidBrush(textOnDarkColor))
                {
                    SizeF textSize = e.Graphics.MeasureString(text, _navBoldFont);
                    float textX = (panel.Width - textSize.Width) / 2;
                    float y = (panel.Height - textSize.Height) / 2;
                    e.Graphics.DrawString(text, _navBoldFont, textBrush, textX, y);
                }
            };

            btn.MouseEnter += (s, e) => btn.BackColor = Color.FromArgb(80, lightColorHover);
            btn.MouseLeave += (s, e) => btn.BackColor = transparentColor;

            return btn;
        }

        /// <summary>
        /// The label colour is fixed from the service state when the panel is created. The dot
        /// reads the service state again on every paint. The two can drift apart until something
        /// replaces the label. Any error while querying the service, such as the service not being
        /// installed, counts as not running.
        /// </summary>
        private Panel CreateStatusPanel(Point location, Size size, string label)
        {
            bool isRunning = false;
            try
            {
                using (ServiceController sc = new ServiceController("GardeVioService"))
                {
                    isRunning = sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch { }

            if (label == null)
            {
                label = isRunning ? "System Active" : "System Inactive";
            }

            Panel statusPanel = new Panel
            {
                Size = size,
                Location = location,
                BackColor = transparentColor
            };
            ControlExtensions.SetDoubleBuffered(statusPanel, true);

            Panel statusDot = new Panel
            {
                Size = new Size(10, 10),
                Location = new Point(0, (statusPanel.Height - 10) / 2),
                BackColor = transparentColor
            };
            ControlExtensions.SetDoubleBuffered(statusDot, true);
            // Dots and labels are kept in lists so other code can repaint or update every status
            // indicator together.
            _systemStatusDots.Add(statusDot);

            bool statusAtCreation = isRunning;
            // Creating a ServiceController on each paint means every repaint of the dot queries
            // the Service Control Manager.
            statusDot.Paint += (sender, e) =>
            {
                bool currentStatus = false;
                try
                {
                    using (ServiceController sc = new ServiceController("GardeVioService"))
                    {
                        currentStatus = sc.Status == ServiceControllerStatus.Running;
                    }
                }
                catch { }

                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush dotBrush = new SolidBrush(currentStatus ? successColor : dangerColor))
                {
                    e.Graphics.FillEllipse(dotBrush, 0, 0, 9, 9);
                }
            };

            Size textSize = TextRenderer.MeasureText(label, captionFont);
            Label statusLabel = new Label
            {
                Text = label,
                Font = captionFont,
                ForeColor = statusAtCreation ? successColor : dangerColor,
                Location = new Point(15, (statusPanel.Height - textSize.Height) / 2),
                AutoSize = true,
                BackColor = transparentColor
            };
            _systemStatusLabels.Add(statusLabel);

            statusPanel.Controls.AddRange(new Control[] { statusDot, statusLabel });
            return statusPanel;
        }

        private Panel CreateIconPanel(Point location, Size size, string iconKey, Color iconColor, Color bgColor, int padding = 5, bool enableHoverEffect = false)
        {
            Panel iconPanel = new Panel
            {
                Size = size,
                Location = location,
                BackColor = transparentColor,
                Cursor = enableHoverEffect ? Cursors.Hand : Cursors.Default
            };
            ControlExtensions.SetDoubleBuffered(iconPanel, true);

            // Paint settings are stored per panel so one shared IconPanel_Paint handler can draw
            // all icons. The entry is removed when the panel is disposed, so the dictionary does
            // not keep disposed panels alive.
            _iconPanelData[iconPanel] = (iconKey, iconColor, bgColor, padding, enableHoverEffect);
            iconPanel.Paint += IconPanel_Paint;

            // Add hover effect if enabled
            if (enableHoverEffect)
            {
                iconPanel.MouseEnter += (s, e) => ((Panel)s).Invalidate();
                iconPanel.MouseLeave += (s, e) => ((Panel)s).Invalidate();
            }

            iconPanel.Disposed += (s, e) => _iconPanelData.Remove((Panel)s);
            return iconPanel;
        }
    }
}
