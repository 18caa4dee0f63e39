using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AForge.Video.DirectShow;
using Microsoft.Win32;
using NAudio.Wave;
using GardeVio.Contracts;
using GardeVio.Integrations;
using GardeVio.UI;
using GardeVio.UI.Helpers;
using GardeVio.UI.Setup.Pages;

namespace GardeVio
{
    /// <summary>
    /// The window itself: construction, the single-instance guard, the tray icon, the header,
    /// navigation, content and footer, and the state refreshers LoadSettings calls.
    /// </summary>
    public partial class MainForm : Form
    {
        // Palette: the names shared with ColorScheme take its values; the accents have no twin there.
        private readonly Color transparentColor = ColorScheme.TransparentColor;
        private readonly Color primaryColor = ColorScheme.PrimaryColor;
        private readonly Color secondaryColor = ColorScheme.SecondaryColor;
        private readonly Color successColor = ColorScheme.SuccessColor;
        private readonly Color warningColor = ColorScheme.WarningColor;
        private readonly Color dangerColor = ColorScheme.DangerColor;
        private readonly Color infoColor = ColorScheme.InfoColor;
        private readonly Color lightColorHover = ColorScheme.LightColorHover;
        private readonly Color lightColorActive = ColorScheme.LightColorActive;
        private readonly Color backgroundColor = ColorScheme.BackgroundColor;
        private readonly Color backgroundSecondaryColor = ColorScheme.BackgroundSecondaryColor;
        private readonly Color surfaceColor = ColorScheme.SurfaceColor;
        private readonly Color textColor = ColorScheme.TextColor;
        private readonly Color textSecondaryColor = ColorScheme.TextSecondaryColor;
        private readonly Color textMutedColor = ColorScheme.TextMutedColor;
        private readonly Color textOnDarkColor = ColorScheme.TextOnDarkColor;
        private readonly Color whiteColor = ColorScheme.WhiteColor;
        private readonly Color blackColor = ColorScheme.BlackColor;
        private readonly Color pinkColor = Color.FromArgb(236, 72, 153);
        private readonly Color violetColor = Color.FromArgb(139, 92, 246);
        private readonly Color tealColor = Color.FromArgb(20, 184, 166);
        private readonly Color skyColor = Color.FromArgb(14, 165, 233);
        private readonly Color roseColor = Color.FromArgb(244, 63, 94);
        private readonly Color orchidColor = Color.FromArgb(192, 38, 211);
        private readonly Color orangeColor = Color.FromArgb(249, 115, 22);
        private readonly Color limeColor = Color.FromArgb(132, 204, 22);
        private readonly Color indigoColor = Color.FromArgb(79, 70, 229);

        private readonly Font labelFont = StyleHelper.LabelFont;
        private readonly Font captionFont = StyleHelper.CaptionFont;
        private readonly Font sectionTitleFont = StyleHelper.SectionTitleFont;
        private readonly Font headerFont = StyleHelper.HeaderFont;
        private readonly Font navFont = new Font("Segoe UI", 10F, FontStyle.Regular);
        private readonly Font inputFont = new Font("Segoe UI", 10F, FontStyle.Regular);
        private readonly Font _navBoldFont = new Font("Segoe UI", 10F, FontStyle.Bold);
        private readonly Font _upgradeIconFont = new Font("Segoe UI Emoji", 14F);
        private readonly Font _upgradeTitleFont = new Font("Segoe UI", 9F, FontStyle.Bold);
        private readonly Font _upgradeDescFont = new Font("Segoe UI", 7.5F);
        private readonly Font _upgradeButtonFont = new Font("Segoe UI", 8F, FontStyle.Bold);

        private DateTime lastEmailSent = DateTime.MinValue;
        private DateTime lastLockTime = DateTime.MinValue;
        private readonly SemaphoreSlim pipeSemaphore = new SemaphoreSlim(1, 1);
        private List<LoginEvent> cachedEvents = new List<LoginEvent>();
        private readonly Dictionary<string, CheckBox> _pluginToggleCards = new Dictionary<string, CheckBox>();
        private readonly List<(CheckBox toggle, string typeId)> _eventTypeToggles = new List<(CheckBox, string)>();
        private readonly List<Panel> _systemStatusDots = new List<Panel>();
        private readonly List<Label> _systemStatusLabels = new List<Label>();
        private readonly Dictionary<Panel, (string iconKey, Color iconColor, Color bgColor, int padding, bool hover)> _iconPanelData
            = new Dictionary<Panel, (string, Color, Color, int, bool)>();

        private Mutex singleInstanceMutex;
        private NamedPipeServerStream instanceServer;
        private bool isDuplicateInstance;
        private bool isExiting;
        private Panel activePanel;
        private Button activeNavButton;
        private List<(Button button, Panel panel)> navItems;

        private const int HWND_BROADCAST = 0xffff;
        private const string ShowInstanceMessageName = "GardeVio_ShowRunningInstance";
        private int showInstanceMessage;
        private static readonly string InstanceName = "GardeVio_SingleInstance_" + System.Text.RegularExpressions.Regex.Replace(Environment.UserName, @"[^\w-]", "_");

        public MainForm()
        {
            // One window per user: a later start brings the running window forward and ends.
            singleInstanceMutex = new Mutex(true, InstanceName, out bool createdNew);
            isMutexOwned = createdNew;
            if (!isMutexOwned || SignalRunningInstance())
            {
                Logger.Log("[Startup] Login AlertX is already running; bringing it forward.");
                isDuplicateInstance = true;
                this.FormClosed += (s, e) => ReleaseSingleInstance();
                return;
            }

            settingsManager = new SettingsManager();
            settings = settingsManager.LoadSettings();
            authenticator = new Authenticator();
            systemInfoCollector = new SystemInfoCollector();
            networkMonitor = new NetworkMonitor();
            webcamCapture = new WebcamCapture();
            audioRecorder = new AudioRecorder();
            emailSender = new GardeVio.Services.EmailSender(this, settingsManager, authenticator);
            firebaseListener = new GardeVio.Services.FirebaseSignalListener();
            _pluginUIHost = new PluginUIHostImpl(this);
            pipeCancellationSource = new CancellationTokenSource();

            // Status colour -> (badge background, badge text).
            _colorMap = new Dictionary<Color, (Color backgroundColor, Color foregroundColor)>
            {
                { successColor, (Color.FromArgb(220, 252, 231), Color.FromArgb(21, 128, 61)) },
                { warningColor, (Color.FromArgb(254, 243, 199), Color.FromArgb(180, 83, 9)) },
                { dangerColor, (Color.FromArgb(254, 226, 226), Color.FromArgb(185, 28, 28)) },
                { infoColor, (Color.FromArgb(207, 250, 254), Color.FromArgb(14, 116, 144)) },
                { primaryColor, (Color.FromArgb(219, 234, 254), Color.FromArgb(29, 78, 216)) },
                { secondaryColor, (Color.FromArgb(243, 244, 246), Color.FromArgb(55, 65, 81)) }
            };
            // Fallback glyphs (symbol, colour) for icon keys IconHelper cannot draw.
            _iconMap = new Dictionary<string, (string symbol, string color)>
            {
                { "login-alertx", ("◈", "#4F46E5") },
                { "notification", ("⚑", "#F59E0B") },
                { "message", ("✉", "#3B82F6") },
                { "chart", ("▤", "#9333EA") },
                { "windows", ("▣", "#0EA5E9") },
                { "bug", ("✱", "#EF4444") },
                { "alarm-clock", ("◷", "#F59E0B") },
                { "attachment", ("✎", "#3B82F6") },
                { "poweron", ("☀", "#22C55E") },
                { "unlock", ("✔", "#22C55E") },
                { "first", ("★", "#F59E0B") },
                { "wrongpass", ("✖", "#EF4444") },
                { "bruteforce", ("⚡", "#EF4444") },
                { "remoteaccess", ("⇄", "#0EA5E9") },
                { "shutdown", ("☾", "#6B7280") },
                { "logoff", ("↩", "#6B7280") },
                { "refresh", ("↺", "#F59E0B") },
                { "cpu", ("▦", "#3B82F6") },
                { "ram", ("▤", "#06B6D4") },
                { "hdd", ("◉", "#22C55E") },
                { "os", ("▣", "#F59E0B") },
                { "internet", ("⇄", "#22C55E") },
                { "time", ("◷", "#EF4444") }
            };

            InitializeComponent();
            // InitializeComponent's PerformClick needs a shown window; until then the first tab opens here.
            if (activePanel == null) ShowTab(btnNavWhatsAppSettings, panelWhatsAppSettings);
            InitializeTray();
            LoadSettings();
            StartPluginLoading();
            CheckLicenseAtStart();

            this.FormClosing += MainForm_FormClosing;
            this.FormClosed += (s, e) => ReleaseSingleInstance();
            StartInstanceListener(pipeCancellationSource.Token);
            InitializeAlerts();
        }

        /// <summary>
        /// The licence's running check (Store every 6 h, server after 24 h, offline grace) with the saved key
        /// and email, once per start off the UI thread; then the licence views, as the Validate button refreshes them.
        /// </summary>
        private async void CheckLicenseAtStart()
        {
            string key = settings.SerialKey, email = settings.LicenseEmail;
            await Task.Run(() => LicenseManager.CheckAndValidateLicenseAsync(key, email, forceValidation: false));
            if (!IsDisposed) RefreshLicenseViews();
        }

        /// <summary>
        /// Tells an already running window to come forward. Returns true when one answered.
        /// The window-message broadcast serves Windows; the per-user pipe serves everywhere,
        /// including runtimes whose named mutexes are not shared between processes.
        /// </summary>
        private bool SignalRunningInstance()
        {
            if (!isMutexOwned)
            {
                try
                {
                    SendMessage((IntPtr)HWND_BROADCAST, RegisterWindowMessage(ShowInstanceMessageName), 0, null);
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    Logger.Log("[Startup] Window-message broadcast not available: " + ex.Message);
                }
            }
            try
            {
                using (var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out))
                {
                    client.Connect(300);
                    using (var writer = new StreamWriter(client) { AutoFlush = true })
                        writer.WriteLine("SHOW");
                }
                return true;
            }
            catch (Exception)
            {
                // No window answered: this start is the only one, unless the mutex said otherwise.
                return !isMutexOwned;
            }
        }

        private void StartInstanceListener(CancellationToken token)
        {
            try { showInstanceMessage = RegisterWindowMessage(ShowInstanceMessageName); }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }

            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        using (var server = instanceServer = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            await server.WaitForConnectionAsync(token);
                            using (var reader = new StreamReader(server))
                            {
                                string line = await reader.ReadLineAsync();
                                if (line == "SHOW" && IsHandleCreated && !IsDisposed)
                                    BeginInvoke((MethodInvoker)ShowFromTray);
                            }
                        }
                    }
                    catch (Exception) when (token.IsCancellationRequested) { return; }
                    catch (Exception ex)
                    {
                        Logger.Log("[Instance] Listener error: " + ex.Message);
                        await Task.Delay(1000);
                    }
                }
            });
        }

        /// <summary>A second start never shows its window: it closes as soon as its message loop runs.</summary>
        protected override void SetVisibleCore(bool value)
        {
            if (isDuplicateInstance && value)
            {
                if (!IsHandleCreated) CreateHandle();
                BeginInvoke((MethodInvoker)Close);
                value = false;
            }
            base.SetVisibleCore(value);
        }

        protected override void WndProc(ref Message m)
        {
            if (showInstanceMessage != 0 && m.Msg == showInstanceMessage)
                ShowFromTray();
            base.WndProc(ref m);
        }

        private void ReleaseSingleInstance()
        {
            pipeCancellationSource?.Cancel();
            // Disposing the listening pipe ends a wait that does not heed the token.
            instanceServer?.Dispose();
            if (trayIcon != null) trayIcon.Visible = false;
            if (isMutexOwned)
            {
                singleInstanceMutex.ReleaseMutex();
                isMutexOwned = false;
            }
            singleInstanceMutex?.Dispose();
        }

        private void InitializeTray()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Login AlertX", null, (s, e) => ShowFromTray());
            menu.Items.Add("Exit", null, (s, e) => ExitApplication());
            trayIcon = new NotifyIcon(components)
            {
                Icon = this.Icon ?? SystemIcons.Shield,
                Text = "Login AlertX",
                ContextMenuStrip = menu,
                Visible = true
            };
            trayIcon.DoubleClick += (s, e) => ShowFromTray();

            trayRefreshTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            trayRefreshTimer.Tick += (s, e) => RefreshTrayStatus();
            trayRefreshTimer.Start();
        }

        /// <summary>Keeps the tray tooltip on the monitoring state (NotifyIcon text is capped at 63 characters).</summary>
        private void RefreshTrayStatus()
        {
            if (trayIcon == null) return;
            bool enabled = settingsManager.LoadSettings().AppEnabled;
            bool premium = LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
            string text = "Login AlertX - " + (enabled ? "Monitoring" : "Paused") + (premium ? " (Premium)" : "");
            trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private void ShowFromTray()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            BringToFront();
            Activate();
        }

        private void ExitApplication()
        {
            isExiting = true;
            Close();
        }

        /// <summary>Closing the window from the title bar keeps the app running in the tray.</summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!isExiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                trayIcon?.ShowBalloonTip(2000, "Login AlertX", "Still watching sign-ins from the tray.", ToolTipIcon.Info);
            }
        }

        private void InitializeHeader()
        {
            headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Size = new Size(ClientSize.Width, 64),
                BackColor = surfaceColor
            };
            headerPanel.SetDoubleBuffered(true);
            headerPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(ColorScheme.BorderColor))
                    e.Graphics.DrawLine(pen, 0, headerPanel.Height - 1, headerPanel.Width, headerPanel.Height - 1);
            };

            Panel logo = CreateIconPanel(new Point(16, 12), new Size(40, 40), "login-alertx", primaryColor, transparentColor, 4);
            var title = new Label
            {
                Text = "Login AlertX",
                Font = sectionTitleFont,
                ForeColor = textColor,
                Location = new Point(64, 8),
                AutoSize = true,
                BackColor = transparentColor
            };
            sessionInfoLabel = new Label
            {
                Text = $"Signed in as {Environment.UserName} on {Environment.MachineName}",
                Font = captionFont,
                ForeColor = textMutedColor,
                Location = new Point(66, 38),
                AutoSize = true,
                BackColor = transparentColor
            };
            Panel status = CreateStatusPanel(new Point(ClientSize.Width - 170, 22), new Size(150, 20), null);
            status.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            headerPanel.Controls.AddRange(new Control[] { logo, title, sessionInfoLabel, status });
        }

        private void InitializeNavigation()
        {
            navigationPanel = new Panel
            {
                Dock = DockStyle.Left,
                Width = 200,
                BackColor = ColorScheme.NavColor,
                Padding = new Padding(0, 10, 0, 0)
            };
            navigationPanel.SetDoubleBuffered(true);

            btnDashboard = CreateNavButton("Dashboard");
            btnNavEmailSettings = CreateNavButton("Email");
            btnNavWhatsAppSettings = CreateNavButton("WhatsApp && Push");
            btnNavNotificationPreferences = CreateNavButton("Preferences");
            btnNavPlugins = CreateNavButton("Plugins");
            btnNavManagedAccounts = CreateNavButton("Managed Accounts");
            btnNavFleetStatus = CreateNavButton("Fleet Status");
            btnNavFleetManagement = CreateNavButton("Fleet Management");
            btnNavLicense = CreateNavButton("License");
            btnNavStats = CreateNavButton("Statistics");
            btnNavPrivacy = CreateNavButton("Privacy");
            btnNavAbout = CreateNavButton("About");

            // Fleet entries stay hidden until RefreshAdminMode finds an enterprise role.
            btnNavFleetStatus.Visible = false;
            btnNavFleetManagement.Visible = false;
        }

        private Button CreateNavButton(string text)
        {
            var btn = new Button
            {
                Text = "   " + text,
                Font = navFont,
                ForeColor = textOnDarkColor,
                BackColor = ColorScheme.NavColor,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Size = new Size(200, 40),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = ColorScheme.NavHoverColor;
            navigationPanel.Controls.Add(btn);
            return btn;
        }

        private void InitializeContent()
        {
            contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = backgroundSecondaryColor
            };
            contentPanel.SetDoubleBuffered(true);

            panelDashboard = CreateTabPanel("panelDashboard");
            panelEmailSettings = CreateTabPanel("panelEmailSettings");
            panelWhatsAppSettings = CreateTabPanel("panelWhatsAppSettings");
            panelNotificationPreferences = CreateTabPanel("panelNotificationPreferences");
            panelPlugins = CreateTabPanel("panelPlugins");
            panelManagedAccounts = CreateTabPanel("panelManagedAccounts");
            panelClientFleetStatus = CreateTabPanel("panelClientFleetStatus");
            panelFleetManagement = CreateTabPanel("panelFleetManagement");
            InitializeManagedAccountsPanel();

            InitializeLicensePanel();
            InitializePrivacyPanel();
            InitializeAboutPanel();
            InitializeStatsPanel();
            InitializeClientFleetStatusPanel();
            InitializeFleetManagementPanel();
            RebuildNotificationPreferencesPanel();

            InitializeDashboardPanel();
            InitializeEmailPanel();
            InitializeWhatsAppPanel();

            navItems = new List<(Button, Panel)>
            {
                (btnDashboard, panelDashboard),
                (btnNavEmailSettings, panelEmailSettings),
                (btnNavWhatsAppSettings, panelWhatsAppSettings),
                (btnNavNotificationPreferences, panelNotificationPreferences),
                (btnNavPlugins, panelPlugins),
                (btnNavManagedAccounts, panelManagedAccounts),
                (btnNavFleetStatus, panelClientFleetStatus),
                (btnNavFleetManagement, panelFleetManagement),
                (btnNavLicense, panelLicense),
                (btnNavStats, panelStats),
                (btnNavPrivacy, panelPrivacy),
                (btnNavAbout, panelAbout)
            };
            foreach (var (button, panel) in navItems)
            {
                panel.Visible = false;
                contentPanel.Controls.Add(panel);
                var target = (button, panel);
                button.Click += (s, e) => ShowTab(target.button, target.panel);
            }
            RefreshNavFleetButtons();
        }

        private Panel CreateTabPanel(string name)
        {
            var panel = new Panel
            {
                Name = name,
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = backgroundSecondaryColor,
                Visible = false
            };
            panel.SetDoubleBuffered(true);
            return panel;
        }

        /// <summary>Stacks controls down a tab in a plain column, the host panel of a modern text box included.</summary>
        private static void PlaceControls(Control parent, params Control[] controls)
        {
            int y = 20;
            foreach (var c in controls)
            {
                Control placed = c.Tag as Control ?? c;
                placed.Location = new Point(20, y);
                if (placed is TextBox tb) tb.Width = 320;
                if (placed is CheckBox || placed is RadioButton || placed is Label || placed is Button) placed.AutoSize = true;
                parent.Controls.Add(placed);
                y += Math.Max(placed.Height, 24) + 8;
            }
        }

        private void ShowTab(Button button, Panel panel)
        {
            if (activePanel != null && activePanel != panel) activePanel.Visible = false;
            panel.Visible = true;
            panel.BringToFront();
            activePanel = panel;

            if (activeNavButton != null)
            {
                activeNavButton.BackColor = ColorScheme.NavColor;
                activeNavButton.Font = navFont;
            }
            button.BackColor = ColorScheme.NavActiveColor;
            button.Font = _navBoldFont;
            activeNavButton = button;
        }

        /// <summary>Stacks the visible navigation buttons, so hidden fleet entries leave no gap.</summary>
        private void RefreshNavFleetButtons()
        {
            if (navItems == null) return;
            int y = navigationPanel.Padding.Top;
            foreach (var (button, panel) in navItems)
            {
                if (!button.Visible) continue;
                button.Location = new Point(0, y);
                y += button.Height;
            }
            // A fleet tab whose entry just disappeared gives way to the dashboard. (Before the window
            // is shown every button reads as hidden, so only the fleet entries are asked.)
            if ((activeNavButton == btnNavFleetStatus || activeNavButton == btnNavFleetManagement) && !activeNavButton.Visible)
                ShowTab(btnDashboard, panelDashboard);
        }

        private void InitializeFooter()
        {
            footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Size = new Size(ClientSize.Width, 28),
                BackColor = surfaceColor
            };
            footerPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(ColorScheme.BorderColor))
                    e.Graphics.DrawLine(pen, 0, 0, footerPanel.Width, 0);
            };
            monitoringStatusLabel = new Label { Font = captionFont, ForeColor = textMutedColor, Location = new Point(12, 6), AutoSize = true, BackColor = transparentColor };
            configStatusLabel = new Label { Font = captionFont, ForeColor = textMutedColor, Location = new Point(230, 6), AutoSize = true, BackColor = transparentColor };
            lastLockTimeLabel = new Label { Font = captionFont, ForeColor = textMutedColor, Location = new Point(480, 6), AutoSize = true, BackColor = transparentColor };
            var versionLabel = new Label
            {
                Text = "Login AlertX v3.7.6",
                Font = captionFont,
                ForeColor = textMutedColor,
                AutoSize = true,
                Location = new Point(ClientSize.Width - 130, 6),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = transparentColor
            };
            footerPanel.Controls.AddRange(new Control[] { monitoringStatusLabel, configStatusLabel, lastLockTimeLabel, versionLabel });
        }

        /// <summary>Drags the borderless window by its title bar, header and title label.</summary>
        private void EnableFormDragging()
        {
            Point dragStart = Point.Empty;
            bool dragging = false;
            MouseEventHandler down = (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                dragging = true;
                dragStart = e.Location;
            };
            MouseEventHandler move = (s, e) =>
            {
                if (!dragging) return;
                Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y);
            };
            MouseEventHandler up = (s, e) => dragging = false;
            foreach (Control c in new Control[] { titleBarPanel, lblTitleBar, headerPanel })
            {
                c.MouseDown += down;
                c.MouseMove += move;
                c.MouseUp += up;
            }
        }

        /// <summary>
        /// Shared painter of every CreateIconPanel: the icon drawn by IconHelper in the requested
        /// colour, or the fallback glyph from _iconMap.
        /// </summary>
        private void IconPanel_Paint(object sender, PaintEventArgs e)
        {
            var panel = (Panel)sender;
            if (!_iconPanelData.TryGetValue(panel, out var data)) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            bool hovered = data.hover && panel.ClientRectangle.Contains(panel.PointToClient(Cursor.Position));
            Color bg = hovered ? lightColorHover : data.bgColor;
            if (bg.A > 0)
                using (var brush = new SolidBrush(bg))
                    e.Graphics.FillRoundedRectangle(brush, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 6);

            int size = Math.Max(1, Math.Min(panel.Width, panel.Height) - data.padding * 2);
            DrawIcon(e.Graphics, data.iconKey, data.iconColor, new Rectangle((panel.Width - size) / 2, (panel.Height - size) / 2, size, size));
        }

        /// <summary>IconHelper's drawing of key in color, else the key's glyph from _iconMap.</summary>
        private void DrawIcon(Graphics g, string key, Color color, Rectangle bounds)
        {
            Image icon = IconHelper.GetTintedIcon(key, color, bounds.Width);
            if (icon != null)
            {
                g.DrawImage(icon, bounds);
                return;
            }
            if (key == null || !_iconMap.TryGetValue(key, out var glyph)) return;
            Color tint = color.A == 0 ? ColorTranslator.FromHtml(glyph.color) : color;
            using (var font = new Font("DejaVu Sans", Math.Max(6f, bounds.Height * 0.6f), GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(tint))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(glyph.symbol, font, brush, bounds, format);
        }

        /// <summary>Covers the window with a spinner and a message while a long call runs.</summary>
        private void ShowLoader(string message, string subtitle = null)
        {
            if (fullScreenLoader == null)
            {
                fullScreenLoader = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 248, 250, 252) };
                fullScreenLoader.SetDoubleBuffered(true);
                fullScreenLoader.Paint += FullScreenLoader_Paint;
                messageLabel = new Label { Font = _navBoldFont, ForeColor = textColor, AutoSize = true, BackColor = transparentColor };
                loaderSubtitleLabel = new Label { Font = captionFont, ForeColor = textMutedColor, AutoSize = true, BackColor = transparentColor };
                fullScreenLoader.Controls.AddRange(new Control[] { messageLabel, loaderSubtitleLabel });
                fullScreenLoader.Resize += (s, e) => LayoutLoaderLabels();
                animationTimer = new System.Windows.Forms.Timer { Interval = 30 };
                animationTimer.Tick += (s, e) =>
                {
                    rotationAngle = (rotationAngle + 8f) % 360f;
                    fullScreenLoader.Invalidate(new Rectangle(fullScreenLoader.Width / 2 - SpinnerRadius - SpinnerThickness,
                        fullScreenLoader.Height / 2 - 60 - SpinnerRadius - SpinnerThickness,
                        (SpinnerRadius + SpinnerThickness) * 2, (SpinnerRadius + SpinnerThickness) * 2));
                };
                Controls.Add(fullScreenLoader);
            }
            messageLabel.Text = message;
            loaderSubtitleLabel.Text = subtitle ?? "";
            LayoutLoaderLabels();
            isLoaderActive = true;
            fullScreenLoader.Visible = true;
            fullScreenLoader.BringToFront();
            animationTimer.Start();
        }

        private void LayoutLoaderLabels()
        {
            int cy = fullScreenLoader.Height / 2;
            messageLabel.Location = new Point((fullScreenLoader.Width - messageLabel.PreferredWidth) / 2, cy - 20);
            loaderSubtitleLabel.Location = new Point((fullScreenLoader.Width - loaderSubtitleLabel.PreferredWidth) / 2, cy + 6);
        }

        private void HideLoader()
        {
            if (fullScreenLoader == null) return;
            isLoaderActive = false;
            animationTimer.Stop();
            fullScreenLoader.Visible = false;
        }

        private void FullScreenLoader_Paint(object sender, PaintEventArgs e)
        {
            if (!isLoaderActive) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var center = new Point(fullScreenLoader.Width / 2, fullScreenLoader.Height / 2 - 60);
            var ring = new Rectangle(center.X - SpinnerRadius, center.Y - SpinnerRadius, SpinnerRadius * 2, SpinnerRadius * 2);
            using (var track = new Pen(lightColorHover, SpinnerThickness))
                e.Graphics.DrawEllipse(track, ring);
            using (var arc = new Pen(primaryColor, SpinnerThickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                e.Graphics.DrawArc(arc, ring, rotationAngle, 100f);
        }

        /// <summary>
        /// Lists the cameras; a null settings (the 5 s refresh) keeps the user's current choice,
        /// otherwise the stored index is selected.
        /// </summary>
        private void RefreshWebcamDevices(AppSettings source)
        {
            if (cmbWebcamDevices == null || cmbWebcamDevices.IsDisposed) return;
            var names = new List<string>();
            try
            {
                var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                for (int i = 0; i < devices.Count; i++) names.Add(devices[i].Name);
            }
            catch (Exception ex)
            {
                Logger.Log("[Devices] Webcam enumeration failed: " + ex.Message);
            }
            FillDeviceList(cmbWebcamDevices, names, source?.SelectedWebcamDeviceIndex, "No camera found");
        }

        private void RefreshAudioDevices(AppSettings source)
        {
            if (cmbAudioDevices == null || cmbAudioDevices.IsDisposed) return;
            var names = new List<string>();
            try
            {
                for (int i = 0; i < WaveInEvent.DeviceCount; i++) names.Add(WaveInEvent.GetCapabilities(i).ProductName);
            }
            catch (Exception ex)
            {
                Logger.Log("[Devices] Microphone enumeration failed: " + ex.Message);
            }
            FillDeviceList(cmbAudioDevices, names, source?.SelectedAudioDeviceIndex, "No microphone found");
        }

        private static void FillDeviceList(ComboBox combo, List<string> names, int? storedIndex, string emptyText)
        {
            int selected = storedIndex ?? combo.SelectedIndex;
            var shown = names.Count > 0 ? names : new List<string> { emptyText };
            if (!combo.Items.Cast<object>().Select(i => i.ToString()).SequenceEqual(shown))
            {
                combo.BeginUpdate();
                combo.Items.Clear();
                combo.Items.AddRange(shown.ToArray<object>());
                combo.EndUpdate();
            }
            // Capture devices are premium (UpdatePremiumFeaturesUI): the refresh must not unlock them.
            combo.Enabled = names.Count > 0 && combo.Tag as string != "admin_disabled"
                && (LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive());
            combo.SelectedIndex = selected >= 0 && selected < shown.Count ? selected : 0;
        }

        /// <summary>Adds or removes the app from the current user's Run key.</summary>
        private void UpdateStartupRegistry(bool startOnLogin)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (startOnLogin)
                        key.SetValue("GardeVio", "\"" + Application.ExecutablePath + "\"");
                    else if (key.GetValue("GardeVio") != null)
                        key.DeleteValue("GardeVio");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[Startup] Could not update the Run key: " + ex.Message);
            }
        }

        /// <summary>Shows which email sign-in is in force and enables the controls that go with it.</summary>
        private void UpdateAuthControls()
        {
            bool smtp = settings.AuthMethod == AuthMethod.Smtp;
            // The radios show the saved method; their CheckedChanged shows its card.
            rbAuthSmtp.Checked = smtp;
            rbAuthOAuth.Checked = !smtp;

            bool googleSignedIn = !string.IsNullOrEmpty(settings.GoogleAccessToken) || !string.IsNullOrEmpty(settings.GoogleRefreshToken);
            bool outlookSignedIn = !string.IsNullOrEmpty(settings.OutlookAccessToken) || !string.IsNullOrEmpty(settings.OutlookRefreshToken);
            btnGoogleSignIn.Visible = !googleSignedIn;
            btnGoogleSignOut.Visible = googleSignedIn;
            // The code signs in with Google only; Outlook tokens, where settings hold them, can be signed out.
            btnOutlookSignIn.Visible = false;
            btnOutlookSignOut.Visible = outlookSignedIn;
            btnSignOut.Visible = googleSignedIn && outlookSignedIn;

            if (smtp)
                lblAuthStatus.Text = string.IsNullOrEmpty(settings.SenderEmail) ? "SMTP: not configured" : "SMTP: " + settings.SenderEmail;
            else
                lblAuthStatus.Text = googleSignedIn ? "Signed in with Google" : outlookSignedIn ? "Signed in with Outlook" : "Not signed in";
            lblAuthStatus.ForeColor = smtp || googleSignedIn || outlookSignedIn ? successColor : warningColor;
        }

        /// <summary>
        /// Unlocks what only premium (or a trial) may use: webcam and audio capture, the
        /// system-information attachments and the WhatsApp and Push channels.
        /// </summary>
        private void UpdatePremiumFeaturesUI()
        {
            bool premium = LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
            foreach (var c in new Control[] { chkAttachPhoto, chkAttachAudio, cmbWebcamDevices, cmbAudioDevices, pnlAudioDurationInput,
                chkAttachOperatingSystemInfo, chkAttachSystemHardwareInfo, chkAttachCpuMemoryInfo, chkAttachStorageDrivesInfo,
                chkAttachDisplayGraphicsInfo, chkAttachNetworkSystemActivityInfo, txtRecipientNumber })
            {
                if (c == null || c.Tag as string == "admin_disabled") continue;
                c.Enabled = premium;
                if (!premium && c is CheckBox cb) cb.Checked = false;
            }
            lblPremiumOnly.Text = "WhatsApp and Push alerts need Premium.";
            lblPremiumOnly.ForeColor = warningColor;
            lblPremiumOnly.Visible = !premium;

            int? wa = LicenseManager.CachedWhatsAppRemainingQuota;
            int? push = LicenseManager.CachedPushRemainingQuota;
            lblCredits.Text = premium ? $"Credits: WhatsApp {wa?.ToString() ?? "—"} · Push {push?.ToString() ?? "—"}" : "Credits: none (free plan)";
        }

        /// <summary>Fills the status bar: whether alerts are on, the service runs and email is set up.</summary>
        private void CheckApplicationStatus()
        {
            bool serviceRunning = false;
            try
            {
                using (var sc = new ServiceController("GardeVioService"))
                    serviceRunning = sc.Status == ServiceControllerStatus.Running;
            }
            catch { }

            bool emailConfigured = settings.AuthMethod == AuthMethod.Smtp
                ? !string.IsNullOrEmpty(settings.SmtpServer) && !string.IsNullOrEmpty(settings.SenderEmail)
                : !string.IsNullOrEmpty(settings.GoogleAccessToken) || !string.IsNullOrEmpty(settings.GoogleRefreshToken);

            monitoringStatusLabel.Text = !settings.AppEnabled ? "● Alerts paused"
                : serviceRunning ? "● Monitoring active" : "● Service not running";
            monitoringStatusLabel.ForeColor = settings.AppEnabled && serviceRunning ? successColor : settings.AppEnabled ? dangerColor : warningColor;
            configStatusLabel.Text = !settings.EnableEmailNotification ? "Email alerts off"
                : emailConfigured ? "Email: configured" : "Email: not configured";
            configStatusLabel.ForeColor = settings.EnableEmailNotification && !emailConfigured ? warningColor : textMutedColor;
            lastLockTimeLabel.Text = "Last lock: " + (lastLockTime == DateTime.MinValue ? "Never" : lastLockTime.ToString("MMM dd, HH:mm"));
            RefreshTrayStatus();
        }

        /// <summary>Tells the user's service pipe to reload the settings just written.</summary>
        private static Task NotifyServiceSettingsUpdated(string username) => ManagedAccountsPage.NotifyServiceSettingsUpdated(username);

        private static float GetTextWidthUsingTextRenderer(string text, Font font)
        {
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
        }
    }
}
