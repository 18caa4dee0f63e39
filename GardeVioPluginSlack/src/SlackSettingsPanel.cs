/*
 * A WinForms panel that edits a SlackPluginConfig in place. The enable toggle, webhook text box
 * and cooldown input copy their values through ApplyToConfig, while the risk combo writes its key
 * directly, and each edit raises SettingsChanged so the owner can save. The constructor builds the
 * controls and loads them from the configuration, and only then clears _isLoading, which every
 * change handler checks so loading does not write back. Layout is stacked top to bottom at build
 * time, then RepositionDynamic adjusts widths and the toggle position whenever the size changes.
 * The test button sends the unsaved text box value through the TestRequested callback and reports
 * the outcome in a status label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using GardeVio.Contracts;
using System.Diagnostics;

namespace GardeVio.Plugin.Slack
{
    internal sealed class SlackSettingsPanel : UserControl
    {
        // ── Design tokens ───────────────────────────────────────────────
        private static Color primaryColor = Color.FromArgb(74, 21, 75);
        private static Color surfaceColor = Color.White;
        private static Color borderColor  = Color.FromArgb(226, 232, 240);
        // ─── Controls ───
        private CheckBox    _chkEnabled;
        /// <summary>
        /// Layout and visibility act on this control rather than on the text box directly.
        /// </summary>
        private Control     _urlContainer;
        private TextBox     _txtWebhookUrl;
        private Label       _lblUrlGroup;
        private Label       _btnHelp;
        private ComboBox    _cmbRiskLevel;
        private PluginNumericInput _cooldownInput;
        private Button      _btnTest;
        private Label       _lblStatus;
        private Label       _lblDescription;
        private Label       _lblPremiumWarning;

        /// <summary>
        /// Shows or hides everything below the description according to the toggle. It is assigned
        /// late in BuildUi, so earlier calls are skipped by the null check.
        /// </summary>
        private Action      _updateVisibility;

        private readonly SlackPluginConfig  _config;
        private readonly IPluginUIHost      _uiHost;
        private const int PAD = 10, GAP = 10;

        public event Action SettingsChanged;
        /// <summary>
        /// Supplied by the owner; it receives the trimmed text box value and returns whether the
        /// test post succeeded. When unset, the test reports failure.
        /// </summary>
        public Func<string, Task<bool>> TestRequested { get; set; }

        /// <summary>
        /// True while the constructor fills the controls, so change handlers return early.
        /// Otherwise the toggle firing before the URL box is filled would run ApplyToConfig and
        /// store an empty webhook.
        /// </summary>
        private bool _isLoading = true;

        public SlackSettingsPanel(SlackPluginConfig config, IPluginUIHost uiHost)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _uiHost = uiHost ?? throw new ArgumentNullException(nameof(uiHost));

            _isLoading = true;
            BuildUi();
            LoadFromConfig();
            _isLoading = false;
        }

        /// <summary>
        /// Copies the toggle, trimmed URL and cooldown into the configuration, but not the risk
        /// level, which the combo handler writes itself. Setting WebhookUrl re-encrypts on every
        /// call, including on each keystroke.
        /// </summary>
        public void ApplyToConfig()
        {
            if (_config == null) return;
            _config.Enabled           = _chkEnabled.Checked;
            _config.WebhookUrl        = _txtWebhookUrl.Text.Trim();
            if (_cooldownInput != null)
                _config.CooldownSeconds = (int)_cooldownInput.GetValue();
        }

        // ────────────────────────────────────────────────────────────────
        private void BuildUi()
        {
            AutoScaleMode = AutoScaleMode.Font;
            BackColor     = Color.White;
            AutoSize      = true;
            Padding       = new Padding(0);

            // curY tracks the next free vertical position, so each section is placed below the
            // previous one.
            int curY = PAD;

            // ── Premium Warning ──
            _lblPremiumWarning = new Label
            {
                Text      = "⚠️ Premium License Required. Please upgrade Login-AlertX to enable this plugin.",
                Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.OrangeRed,
                AutoSize  = true,
                Visible   = false,
                BackColor = Color.Transparent,
            };

            // ── Description ──
            _lblDescription = new Label
            {
                Text      = "Delivers real-time login alerts to a Slack channel via an Incoming Webhook. " +
                             "Configure the webhook URL and notification thresholds below, then send a test message to verify.",
                Font      = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(107, 114, 128),
                AutoSize  = false,
                Width     = 390,
                Height    = 32,
                Location  = new Point(PAD, curY),
                BackColor = Color.Transparent,
            };

            // ── Enable toggle ──
            _chkEnabled = new CheckBox
            {
                Size        = new Size(48, 26),
                Appearance  = Appearance.Button,
                FlatStyle   = FlatStyle.Flat,
                BackColor   = Color.Transparent,
                Cursor      = Cursors.Hand,
            };
            // Uses a flat button look with transparent colors for every state, so only the pill
            // drawn by DrawTogglePill is visible.
            _chkEnabled.FlatAppearance.BorderSize         = 0;
            _chkEnabled.FlatAppearance.MouseOverBackColor  = Color.Transparent;
            _chkEnabled.FlatAppearance.MouseDownBackColor  = Color.Transparent;
            _chkEnabled.FlatAppearance.CheckedBackColor    = Color.Transparent;
            _chkEnabled.Paint += DrawTogglePill;
            _chkEnabled.Resize += (s, e) => _chkEnabled.Invalidate();

            // Repaint and visibility update even while loading; only the write-back and
            // SettingsChanged are suppressed.
            _chkEnabled.CheckedChanged += (s, e) =>
            {
                _chkEnabled.Invalidate();
                _updateVisibility?.Invoke();
                if (_isLoading) return;
                ApplyToConfig();
                SettingsChanged?.Invoke();
            };

            // At build time the toggle still sits at the origin, so the description's bottom wins:
            // 10 + 32 = 42, and curY becomes 52. RepositionDynamic later moves the toggle to the
            // top right.
            curY = Math.Max(_lblDescription.Bottom, _chkEnabled.Bottom) + PAD;

            // ── Webhook URL group ──
            _lblUrlGroup = new Label
            {
                Text     = "Webhook URL",
                AutoSize = true,
                Location = new Point(PAD, curY),
                Font     = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(55, 65, 81),
                BackColor = Color.Transparent,
            };

            _btnHelp = new Label
            {
                Text      = "ⓘ",
                Font      = new Font("Segoe UI", 10f),
                ForeColor = primaryColor,
                Cursor    = Cursors.Hand,
                AutoSize  = true,
                BackColor = Color.Transparent
            };
            var toolTip = new System.Windows.Forms.ToolTip();
            toolTip.SetToolTip(_btnHelp, "How to create a Slack Incoming Webhook");
            _btnHelp.Click += (s, e) => Process.Start("https://api.slack.com/messaging/webhooks");

            int controlY = curY + _lblUrlGroup.Height / 2 + 5;
            _txtWebhookUrl = _uiHost.CreateTextBox(new Point(PAD, controlY), new Size(100, 30), isPassword: false);
            // The host may return a text box whose Tag holds a wrapping container. Positioning and
            // sizing that container moves the box with it; otherwise the box itself is used.
            _urlContainer = _txtWebhookUrl.Tag as Control ?? _txtWebhookUrl;
            _urlContainer.Location = new Point(PAD, controlY);
            _urlContainer.Height = 30;
            _txtWebhookUrl.TextChanged += (s, e) =>
            {
                if (_isLoading) return;
                ApplyToConfig(); SettingsChanged?.Invoke();
            };
            curY = _urlContainer.Bottom + PAD;

            // ── Risk level + Cooldown (side-by-side) ──
            var lblRisk = new Label
            {
                Text      = "Notify on risk level",
                AutoSize  = true,
                Location  = new Point(PAD, curY + 5),
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(107, 114, 128),
                BackColor = Color.Transparent,
            };

            _cmbRiskLevel = new ComboBox
            {
                Location      = new Point(PAD, lblRisk.Bottom - 5),
                Width         = 180,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font          = new Font("Segoe UI", 9.5f),
                FlatStyle     = FlatStyle.Flat,
                BackColor     = Color.White,
            };
            // The Value strings must match those SendAsync compares. "All" matches neither filter,
            // so every risk level passes.
            _cmbRiskLevel.Items.Add(new ComboBoxItem("All events",            "All"));
            _cmbRiskLevel.Items.Add(new ComboBoxItem("Medium risk and above", "MediumAndAbove"));
            _cmbRiskLevel.Items.Add(new ComboBoxItem("High risk only",        "HighOnly"));
            _cmbRiskLevel.SelectedIndex = 0;
            _cmbRiskLevel.Tag            = _cmbRiskLevel;
            // Writes the key straight into the configuration, because ApplyToConfig does not cover
            // the risk level.
            _cmbRiskLevel.SelectedIndexChanged += (s, e) =>
            {
                if (_isLoading) return;
                var item = _cmbRiskLevel.SelectedItem as ComboBoxItem;
                if (item != null) _config.NotifyOnRiskLevel = item.Value;
                SettingsChanged?.Invoke();
            };

            int cooldownX = _cmbRiskLevel.Right + PAD * 2;
            var lblCooldown = new Label
            {
                Text      = "Cooldown before next alert",
                AutoSize  = true,
                Location  = new Point(cooldownX, lblRisk.Top),
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(107, 114, 128),
                BackColor = Color.Transparent,
            };

            // The 0 to 3600 range must agree with the clamp in LoadFromConfig.
            _cooldownInput = _uiHost.CreateNumericInput(
                new Point(cooldownX, _cmbRiskLevel.Top),
                new Size(130, _cmbRiskLevel.Height),
                tooltip: "Minimum seconds between consecutive alerts",
                min: 0, max: 3600, defaultValue: 30, unitLabel: "seconds");
            _cooldownInput.BindValueChanged(delegate {
                if (_isLoading) return;
                ApplyToConfig(); 
                SettingsChanged?.Invoke();
            });

            // The panel's Tag points at the combo so LoadFromConfig can find it.
            Tag = _cmbRiskLevel;
            // Leaves PAD plus 4 pixels below whichever is taller, the combo or the cooldown
            // container.
            curY = Math.Max(_cmbRiskLevel.Bottom, _cooldownInput.ContainerControl.Bottom) + PAD + 4;

            // ── Test button + status ──
            _btnTest = new Button
            {
                Text      = "Send Test Message",
                Location  = new Point(PAD, curY),
                Size      = new Size(140, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = primaryColor,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 9f, FontStyle.Regular),
                Cursor    = Cursors.Hand,
            };
            _btnTest.FlatAppearance.BorderSize = 0;
            // The rounded region uses corner radius 4 and the size at handle creation. The button
            // is fixed at 140 by 28, so the region is not rebuilt on resize.
            _btnTest.HandleCreated += (s, e) =>
            {
                using (var gp = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    int r = 4; 
                    gp.AddArc(0, 0, r * 2, r * 2, 180, 90);
                    gp.AddArc(_btnTest.Width - r * 2, 0, r * 2, r * 2, 270, 90);
                    gp.AddArc(_btnTest.Width - r * 2, _btnTest.Height - r * 2, r * 2, r * 2, 0, 90);
                    gp.AddArc(0, _btnTest.Height - r * 2, r * 2, r * 2, 90, 90);
                    gp.CloseAllFigures();
                    _btnTest.Region = new Region(gp);
                }
            };
            _btnTest.Click += OnTestClicked;

            _lblStatus = new Label
            {
                Text      = "",
                AutoSize  = true,
                Location  = new Point(_btnTest.Right + 12, curY + 10),
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Color.Gray,
                BackColor = Color.Transparent,
            };

            // The description, toggle and premium warning stay visible, so the user can still
            // switch the plugin on.
            _updateVisibility = () =>
            {
                bool en = _chkEnabled.Checked;
                foreach (var ctrl in new Control[] {
                    _lblUrlGroup, _btnHelp, _urlContainer,
                    lblRisk, _cmbRiskLevel, lblCooldown, _cooldownInput.ContainerControl,
                    _btnTest, _lblStatus
                })
                {
                    if (ctrl != null) ctrl.Visible = en;
                }
            };

            Controls.AddRange(new Control[] {
                _lblDescription, _chkEnabled, _lblPremiumWarning,
                _lblUrlGroup, _btnHelp, _urlContainer,
                lblRisk, _cmbRiskLevel, lblCooldown, _cooldownInput.ContainerControl,
                _btnTest, _lblStatus
            });

            // The width is known only after the host sizes the panel, so width-dependent layout
            // reruns on every size change.
            SizeChanged += (s, e) => RepositionDynamic();
        }

        private void RepositionDynamic()
        {
            int w = Width;
            // For example, width 500 gives a URL width of 480 and a description width of 480 - 48
            // - 16 = 416 beside the 48-pixel toggle.
            int urlWidth = w - PAD * 2;

            if (_chkEnabled != null)
                _chkEnabled.Location = new Point(w - PAD - _chkEnabled.Width, PAD);

            if (_lblDescription != null && _chkEnabled != null)
            {
                _lblDescription.Width = (w - PAD * 2) - _chkEnabled.Width - 16;
                int midY = _chkEnabled.Top + _chkEnabled.Height / 2;
                // Centres the description vertically on the toggle.
                _lblDescription.Location = new Point(PAD, midY - _lblDescription.Height / 2);

                // The warning gets its position only here, just below the description.
                if (_lblPremiumWarning != null)
                    _lblPremiumWarning.Location = new Point(PAD, _lblDescription.Bottom + PAD + 2);
            }

            if (_urlContainer != null)
                _urlContainer.Width = Math.Max(urlWidth, 100);

            if (_lblUrlGroup != null && _btnHelp != null)
                _btnHelp.Location = new Point(_lblUrlGroup.Right + 3, _lblUrlGroup.Top);
        }

        /// <summary>
        /// Paints the toggle over the button-style check box: a pill track in the brand color when
        /// on or grey when off, then a faint shadow and a white thumb. For a 48 by 26 toggle the
        /// track is 47 by 25 and the thumb 19 wide, with its left edge at 25 when on and 3 when
        /// off.
        /// </summary>
        private static void DrawTogglePill(object sender, PaintEventArgs e)
        {
            var chk = (CheckBox)sender;
            var g   = e.Graphics;
            g.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode    = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            bool on  = chk.Checked;
            // Shrinking by one pixel in each direction keeps the anti-aliased edge inside the
            // control.
            var rect = new Rectangle(0, 0, chk.Width - 1, chk.Height - 1);
            int  r   = rect.Height / 2;

            using (var bg = new SolidBrush(on ? primaryColor : Color.FromArgb(209, 213, 219)))
            using (var path = PillPath(rect, r))
                g.FillPath(bg, path);

            int thumbSize = rect.Height - 6;
            int tX = on ? rect.Right - thumbSize - 3 : 3;

            using (var shadow = new SolidBrush(Color.FromArgb(30, 0, 0, 0)))
                g.FillEllipse(shadow, new Rectangle(tX + 1, 4, thumbSize, thumbSize));

            using (var thumb = new SolidBrush(Color.White))
                g.FillEllipse(thumb, new Rectangle(tX, 3, thumbSize, thumbSize));
        }

        /// <summary>
        /// Two half-ellipse arcs, left then right, are closed into a stadium shape. With radius =
        /// height / 2 the ends are round; for example, height 25 gives radius 12 and an arc width
        /// of 24.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath PillPath(Rectangle r, int radius)
        {
            var p = new System.Drawing.Drawing2D.GraphicsPath();
            p.AddArc(r.X,            r.Y, radius * 2, r.Height, 90,  180);
            p.AddArc(r.Right - radius * 2, r.Y, radius * 2, r.Height, 270, 180);
            p.CloseAllFigures();
            return p;
        }

        // ── Settings I/O ─────────────────────────────────────────────────
        private void LoadFromConfig()
        {
            if (_config == null) return;
            _uiHost.Log($"[Slack] UI Loading Config: Enabled={_config.Enabled}");
            
            // Without premium, the toggle is forced off and locked. Because _isLoading is still
            // true, the stored Enabled value is left unchanged.
            if (!_uiHost.IsPremiumUser)
            {
                _chkEnabled.Checked = false;
                _chkEnabled.Enabled = false;
                _lblPremiumWarning.Visible = true;
            }
            else
            {
                _chkEnabled.Checked = _config.Enabled;
                _lblPremiumWarning.Visible = false;
            }

            _txtWebhookUrl.Text = _config.WebhookUrl ?? "";
            // Clamps the stored cooldown to the input's range, so 5000 shows as 3600 and -10 shows
            // as 0. The configuration keeps the unclamped value until the next ApplyToConfig
            // copies the input back.
            decimal coolVal = Math.Max(0, Math.Min(3600, _config.CooldownSeconds));
            _cooldownInput?.SetValue(coolVal);
            
            // An unknown stored key leaves the default first item selected without changing the
            // configuration.
            var cc = Tag as ComboBox;
            if (cc != null)
            {
                for (int i = 0; i < cc.Items.Count; i++)
                {
                    if (((ComboBoxItem)cc.Items[i]).Value == _config.NotifyOnRiskLevel)
                    {
                        cc.SelectedIndex = i;
                        break;
                    }
                }
            }

            // Runs again after all values are set, because setting the toggle to its current value
            // fires no CheckedChanged, so visibility would otherwise never be applied.
            _updateVisibility?.Invoke();
        }

        // ── Send test ─────────────────────────────────────────────────────
        private async void OnTestClicked(object sender, EventArgs e)
        {
            string url = _txtWebhookUrl.Text.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                SetStatus("Please enter a webhook URL first.", Color.OrangeRed);
                return;
            }

            // Disabling the button prevents overlapping test posts while one is running.
            _btnTest.Enabled = false;
            SetStatus("Sending…", Color.Gray);

            try
            {
                bool ok = false;
                var handler = TestRequested;
                if (handler != null)
                    ok = await handler(url);

                SetStatus(ok ? "✅  Sent successfully!" : "❌  Failed — check the webhook URL.",
                         ok ? Color.FromArgb(22, 163, 74) : Color.Red);
            }
            catch (Exception ex)
            {
                // Timeouts and other failures from the callback appear as their exception message.
                SetStatus("❌  " + ex.Message, Color.Red);
            }
            finally
            {
                _btnTest.Enabled = true;
            }
        }

        private void SetStatus(string msg, Color color)
        {
            // When called from another thread, it re-invokes itself on the UI thread before
            // touching the label.
            if (InvokeRequired) { Invoke(new Action(() => SetStatus(msg, color))); return; }
            _lblStatus.Text       = msg;
            _lblStatus.ForeColor  = color;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs the width-dependent layout once the handle exists, covering any size set before
            // then.
            RepositionDynamic();
        }

        private sealed class ComboBoxItem
        {
            public string Display { get; }
            public string Value   { get; }
            public ComboBoxItem(string d, string v) { Display = d; Value = v; }
            /// <summary>
            /// The combo displays items through ToString, so Display is shown while Value holds the
            /// stored key.
            /// </summary>
            public override string ToString() => Display;
        }
    }
}
