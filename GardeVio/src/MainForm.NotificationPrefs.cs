/*
 * Builds two right-pane tabs of the main form in code. The notification preferences tab is rebuilt
 * from scratch on each call. Old controls are disposed, and a gradient container holding a header
 * and a configuration panel is added. A single resize handler, kept in a field, recentres the
 * container and recomputes its scroll range. The event-type section turns a fixed table of events
 * into two-column toggle cards, and each change is saved to settings and passed to
 * NotifyServiceSettingsUpdated. The licence tab keeps one content panel that is cleared and
 * refilled from the licence state, with edit mode taking precedence, then sized to its children.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.ServiceProcess;
using GardeVio.UI;
using ControlExtensions = GardeVio.UI.ControlExtensions;
using GraphicsExtensions = GardeVio.UI.GraphicsExtensions;
using DoubleBufferedPanel = GardeVio.UI.DoubleBufferedPanel;
using DoubleBufferedFlowLayoutPanel = GardeVio.UI.DoubleBufferedFlowLayoutPanel;
using EventTierConfig = GardeVioService.EventTierConfig;

namespace GardeVio
{
    /// <summary>
    /// The notification preferences tab (event types, time window, upgrade notice), then the
    /// licence tab's panel and the cards for its states.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Replaces the whole contents of panelNotificationPreferences and can be called
        /// repeatedly. It disposes the old controls and detaches the previous resize handler before
        /// building new ones. Without that, an earlier handler would keep running against a
        /// container that has already been disposed.
        /// </summary>
        private void RebuildNotificationPreferencesPanel()
        {
            try
            {
                if (panelNotificationPreferences == null)
                    return;

                // Dispose, then clear existing controls
                foreach (Control c in panelNotificationPreferences.Controls.Cast<Control>().ToList())
                    c.Dispose();
                // The ToList snapshot in the loop above is needed because disposing a child
                // removes it from this collection during enumeration. Clear then detaches anything
                // still listed.
                panelNotificationPreferences.Controls.Clear();

                // Unsubscribe existing resize handler if present
                if (_preferencesResizeHandler != null)
                    panelNotificationPreferences.Resize -= _preferencesResizeHandler;

                // Create the main container
                var mainContainer = new DoubleBufferedPanel
                {
                    Size = new Size(750, 500),
                    Location = new Point(0, 0),
                    BackColor = backgroundSecondaryColor,
                    AutoScroll = true
                };
                // The container paints its own full-area gradient, so double buffering keeps the
                // repaint during scrolling and resizing from flickering.
                mainContainer.SetDoubleBuffered(true);
                mainContainer.Paint += (s, e) =>
                {
                    // LinearGradientBrush rejects an empty rectangle, so painting is skipped while
                    // the container has zero width or height, for example before its first layout.
                    if (mainContainer.ClientRectangle.Width <= 0 || mainContainer.ClientRectangle.Height <= 0) return;
                    using (var brush = new LinearGradientBrush(
                        mainContainer.ClientRectangle,
                        Color.FromArgb(248, 250, 252),
                        Color.FromArgb(226, 232, 240),
                        135f))
                    {
                        e.Graphics.FillRectangle(brush, mainContainer.ClientRectangle);
                    }
                };

                // Create header panel
                var headerPanel = CreateContentHeaderPanel(new Point(10, 10), new Size(710, 80), "notification",
                    "Notification Preferences", new Point(95, 15), primaryColor,
                    "Advanced alert configuration and delivery settings", new Point(95, 45), true, true);

                // The resize logic below expects this panel's first child to be a Panel whose
                // first child is the inner content panel. If that shape is missing, the fallback
                // branch sizes the scroll range from configPanel.Bottom instead.
                var configPanel = CreateNotificationPrefConfigurationPanel();

                // Add panels to main container
                mainContainer.Controls.AddRange(new Control[] { headerPanel, configPanel });

                // Install the resize handler so the panel re-balances when the right pane
                // resizes. The handler is stored in _preferencesResizeHandler so the next
                // rebuild can unsubscribe before adding its own.
                _preferencesResizeHandler = (senderResize, eResize) =>
                {
                    // The host panel outlives each rebuild, so this handler can fire after the
                    // container it captured is gone. The check stops it from touching a disposed
                    // control.
                    if (mainContainer.IsDisposed) return;
                    // Keep the card horizontally centered at its fixed width and full-height
                    // so its internal scroll works.
                    mainContainer.Location = new Point(
                        Math.Max(0, (panelNotificationPreferences.ClientSize.Width - mainContainer.Width) / 2), 0);
                    // Matching the host's height makes the container, rather than the host, the
                    // control that scrolls its content.
                    mainContainer.Height = panelNotificationPreferences.ClientSize.Height;

                    // With an inner panel 600 high and the header 80 high, totalContentHeight is
                    // 600 + 80 + 30 = 710. configPanel becomes 610 high, and the scroll range is
                    // 710 high by the client width less 20.
                    if (configPanel.Controls.Count > 0 &&
                        configPanel.Controls[0] is Panel containerPanel &&
                        containerPanel.Controls.Count > 0 &&
                        containerPanel.Controls[0] is Panel innerPanel)
                    {
                        // Use natural inner panel height + header height + padding + extra safety
                        int totalContentHeight = innerPanel.Height + headerPanel.Height + 30; // 30 extra safety
                        // Set container height to match inner content
                        configPanel.Height = innerPanel.Height + 10;
                        // Set AutoScrollMinSize based on inner panel height + padding
                        mainContainer.AutoScrollMinSize = new Size(mainContainer.ClientSize.Width - 20, totalContentHeight);
                    }
                    else
                    {
                        // Fallback to current calculation
                        mainContainer.AutoScrollMinSize = new Size(mainContainer.Width - 20, configPanel.Bottom + 15);
                    }
                };
                // The same delegate instance is stored in the field and subscribed, so the next
                // rebuild can remove exactly this subscription with -=.
                panelNotificationPreferences.Resize += _preferencesResizeHandler;

                // Initialize sizing once after handler attached
                _preferencesResizeHandler(panelNotificationPreferences, EventArgs.Empty);

                // Recalculate AutoScrollMinSize when the inner panel's client size changes,
                // since the outer Resize event does not fire for inner content growth.
                if (configPanel.Controls.Count > 0 &&
                    configPanel.Controls[0] is Panel outerPanel &&
                    outerPanel.Controls.Count > 0 &&
                    outerPanel.Controls[0] is Panel innerPanelRef)
                {
                    // When the inner panel grows or shrinks, the host does not resize, so this
                    // hook reruns the sizing logic to keep the scroll range in step with the
                    // content.
                    innerPanelRef.ClientSizeChanged += (senderInternal, eventArgsInternal) =>
                    {
                        // The field is read when the event fires rather than when the lambda was
                        // created, so the call always goes to the handler stored by the latest
                        // rebuild. If the field is null, nothing happens.
                        _preferencesResizeHandler?.Invoke(panelNotificationPreferences, EventArgs.Empty);
                    };

                    // Force the inner panel to lay out once so the autoscroll range is correct from the start.
                    innerPanelRef.PerformLayout();
                }

                // The container is attached only after sizing and the scroll range are in place,
                // so it first appears at its final position.
                panelNotificationPreferences.Controls.Add(mainContainer);
                Logger.Log("[RebuildNotificationPreferencesPanel] Rebuilt preferences panel and channels.");
                // Called last, after every new control exists, so it acts on the rebuilt panel
                // rather than the disposed one.
                RefreshAdminMode();
            }
            catch (Exception ex)
            {
                // Any exception is only logged. Because the old controls are cleared before
                // building starts, a failure part-way can leave the host empty or partly filled.
                Logger.Log($"[RebuildNotificationPreferencesPanel] Failed: {ex.Message}");
            }
        }

        // Helper to find a control by a Tag value within a parent control
        private static Control FindControlByTag(Control parent, string tag)
        {
            // Depth-first, pre-order search. A control's own Tag is checked before its children,
            // and the first match found in Controls order is returned. A null parent or no match
            // gives null. Only string tags that are equal to the argument match.
            if (parent == null) return null;
            foreach (Control c in parent.Controls)
            {
                if (c.Tag is string t && t == tag)
                    return c;
                var found = FindControlByTag(c, tag);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// "Notify Me For" section — a grid of toggle cards, one per event type.
        /// Each card persists its checked state via SaveEventTypeSettings.
        /// </summary>
        private Panel CreateEventTypesSection()
        {
            // This list drives the initial checked state of the cards. A null or empty list means
            // no filter has been set, so every enabled card starts checked.
            var current = settingsManager.LoadSettings().EnabledEventTypes;

            var contentPanel = new DoubleBufferedPanel
            {
                Location = new Point(0, 0), // 0,0 for flush alignment
                BackColor = Color.Transparent
            };
            contentPanel.SetDoubleBuffered(true);

            // Sets the section width. The header is drawn 50 narrower, at 670, and the panel is
            // sized to this width at the end.
            int sectionHeaderFullWidth = 720;

            var eventsHeader = CreateSectionHeaderWithIcon("Notify Me For", "Choose which events trigger a notification",
                "message", Color.Transparent, 14, sectionHeaderFullWidth - 50);
            eventsHeader.SetDoubleBuffered(true);
            eventsHeader.Location = new Point(ContentMargin, 10);
            contentPanel.Controls.Add(eventsHeader);

            // Each entry is (tag, title, description, icon). The tag is the key stored in
            // EnabledEventTypes and looked up in EventTierConfig.RequiresPremium. Titles and
            // descriptions are only shown on the card.
            var groups = new[]
            {
                ("Logins & Authentication", new[]
                {
                    ("SessionLogon", "Login", "Every time someone logs into a user account.", "unlock"),
                    ("FirstTimeLogin", "First Login", "The first time someone logs into a user account for the day.", "first"),
                    ("FailedLogon", "Failed Login", "An incorrect password is submitted for a user account.", "wrongpass"),
                    ("BruteForce", "Brute Force", "Multiple rapid failed login attempts happen.", "bruteforce"),
                    ("LockLogin", "Login via Lock", "A user logs in after the screen was locked.", "lock"),
                    ("LogoutLogin", "Re-Login", "A user logs back in after a full logoff.", "unlock")
                }),
                ("Sessions & Remote Access", new[]
                {
                    ("SessionLock", "Screen Lock", "A user account screen is manually locked.", "lock"),
                    ("SessionUnlock", "Screen Unlock", "A user account screen is unlocked.", "unlock"),
                    ("SessionLogoff", "Logoff", "A user completely logs out of their account.", "logoff"),
                    ("RDPConnect", "RDP Connect", "A remote connection to this computer is established.", "remoteaccess"),
                    ("RDPSessionDisconnect", "RDP Disconnect", "A remote desktop connection is ended.", "remoteaccess"),
                    ("RDPSessionReconnect", "RDP Reconnect", "A disconnected RDP session reconnects.", "remoteaccess"),
                    ("RDPFirstConnect", "RDP First", "The very first RDP connection to this computer.", "remoteaccess"),
                    ("RDPLogoutConnect", "RDP Post-Logoff", "RDP session established after a user logged off.", "remoteaccess"),
                    ("RDPSleepConnect", "RDP Post-Sleep", "RDP session established after computer woke from sleep.", "remoteaccess")
                }),
                ("Power & System", new[]
                {
                    ("SystemStart", "Powered On", "Triggered when the computer is powered on.", "poweron"),
                    ("UserShutDown", "User Shutdown", "A user manually shuts down or restarts the computer.", "shutdown"),
                    ("SystemShutdown", "Auto Shutdown", "System shuts down (service stop, OS update, etc.).", "shutdown"),
                    ("SleepLogin", "Woke from Sleep", "The computer wakes up from sleep mode.", "alarm-clock"),
                    ("SystemSleep", "Went to Sleep", "The computer goes to sleep.", "alarm-clock"),
                    ("SystemResume", "Resumed", "The computer resumes from sleep or hibernate.", "alarm-clock"),
                    ("SystemHibernate", "Hibernated", "The computer enters hibernation mode.", "alarm-clock"),
                    ("UnexpectedReboot", "Unexpected Restart", "The computer restarts unexpectedly after a crash.", "refresh")
                })
            };

            // Reset toggle list whenever the section is rebuilt so SaveEventTypeSettings
            // sees a clean enumeration.
            _eventTypeToggles.Clear();

            // Card dimensions: 300 wide × 60 tall, 2 cards per row with a 20 gap between
            // columns and 10 between rows.
            int cardW = 300, cardH = 60;
            int gapX = 20;
            int rowGap = 10;

            int startX = ContentMargin;
            // Running vertical cursor. It starts 14 below the header and advances past each group
            // label and each group's card grid.
            int cy = eventsHeader.Location.Y + eventsHeader.Height + 14;

            // Layout is suspended while the labels and cards are added in bulk, and resumed once
            // after the loop.
            contentPanel.SuspendLayout();

            foreach (var group in groups)
            {
                var groupLabel = new Label
                {
                    Text = group.Item1.ToUpper(),
                    Font = new Font("Segoe UI", 9, FontStyle.Bold),
                    ForeColor = textMutedColor,
                    Location = new Point(startX, cy),
                    AutoSize = true,
                    BackColor = transparentColor,
                    UseMnemonic = false
                };
                groupLabel.SetDoubleBuffered(true);
                contentPanel.Controls.Add(groupLabel);
                // Group label and card positions depend on Bottom, which is read right after the
                // label is added with AutoSize on.
                cy = groupLabel.Bottom + 10; // 10-px fixed gap below category label

                int col = 0, row = 0;
                foreach (var evt in group.Item2)
                {
                    string tag = evt.Item1;
                    string title = evt.Item2;
                    string desc = evt.Item3;
                    string icon = evt.Item4;

                    // An event missing from RequiresPremium, or mapped to false, is free. Only a
                    // true entry locks it behind premium or trial.
                    bool requiresPremium = EventTierConfig.RequiresPremium.TryGetValue(tag, out bool reqP) && reqP;
                    bool isPremium = LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
                    // A premium-only event is usable when either a premium licence or a trial is
                    // active. Every other event is always usable.
                    bool isEnabled = !requiresPremium || isPremium;

                    // Default to enabled if the user has never set a list (preserves legacy default).
                    bool isChecked = isEnabled && (current == null || current.Count == 0 || current.Contains(tag));

                    // Cards fill two columns left to right. The second card in a group sits at col
                    // 1, row 0, so its x is startX + 320. The third wraps to col 0, row 1, so its
                    // y is cy + 70.
                    int cardX = startX + col * (cardW + gapX);
                    int cardY = cy + row * (cardH + rowGap);

                    // Locked cards get "Premium feature" as extra text, and unlocked cards get an
                    // empty string.
                    var toggle = CreateModernToggleCard(
                        title, desc, requiresPremium && !isPremium ? "Premium feature" : "", icon,
                        Color.Transparent, new Point(cardX, cardY), new Size(cardW, cardH), 2, true);

                    if (toggle != null)
                    {
                        // Checked is set before CheckedChanged is subscribed, so placing the
                        // initial state does not trigger a save.
                        toggle.Checked = isChecked;
                        toggle.Enabled = isEnabled;

                        if (!isEnabled)
                        {
                            toolTip.SetToolTip(toggle, "Upgrade to Premium to enable this event filter");
                        }

                        // Every toggle saves the full set of toggle states, not only its own, so
                        // each change rewrites the whole list from _eventTypeToggles.
                        toggle.CheckedChanged += (s, e) => SaveEventTypeSettings();
                        // Only cards that were actually created are registered. The list therefore
                        // holds exactly the cards that SaveEventTypeSettings reads.
                        _eventTypeToggles.Add((toggle, tag));
                        contentPanel.Controls.Add(toggle);
                    }

                    col++;
                    if (col >= 2)
                    {
                        col = 0;
                        row++;
                    }
                }
                // Ceiling division over two columns. A group of 9 cards uses 5 rows, so cy grows
                // by 5 * 70 + 10 = 360. A group of 8 uses 4 rows and grows cy by 290.
                int rowsUsed = (group.Item2.Length + 1) / 2;
                cy += (rowsUsed * (cardH + rowGap)) + 10;
            }
            // Layout is resumed without an immediate pass, then forced once with PerformLayout
            // after all controls are present.
            contentPanel.ResumeLayout(false);
            contentPanel.PerformLayout();

            // Size the returned panel to its actual content so callers can read
            // .Height / .Bottom from the returned reference.
            contentPanel.Size = new Size(sectionHeaderFullWidth, cy);
            // The height is the final cursor value, which already includes the trailing 10 after
            // the last group.
            return contentPanel;
        }

        /// <summary>
        /// Persist the toggle states to settings.EnabledEventTypes. When no toggle is
        /// checked, a list naming no event type is stored.
        /// </summary>
        private void SaveEventTypeSettings()
        {
            // The flag makes programmatic toggle changes, made while it is set, skip persisting.
            if (_isUpdatingUI)
                return;

            try
            {
                // Settings are reloaded and only EnabledEventTypes is replaced, so the other saved
                // fields are written back as they were loaded.
                var settings = settingsManager.LoadSettings();
                var selected = new List<string>();
                // Locked cards are always unchecked, so saving without premium or trial drops
                // premium-only event types from the stored list.
                foreach (var (toggle, tag) in _eventTypeToggles)
                {
                    if (toggle.Checked)
                        selected.Add(tag);
                }

                // An empty list reads as "no filter" (settings.xml brings an unset list back empty),
                // so when no toggle is checked the list names no event type instead.
                settings.EnabledEventTypes = selected.Count > 0 ? selected : new List<string> { "None" };

                // First saves through settingsManager, then writes the settings together with the
                // current licence source, active state, expiry, email and serial key. Only after
                // both are done is the service notified, using the current Windows user name.
                settingsManager.SaveSettings(settings);
                SettingsWriter.Write(settings, LicenseManager.GetEffectiveLicenseSource(), LicenseManager.IsPremiumOrTrialActive(), LicenseManager.GetEffectiveLicenseExpiry(), LicenseManager.GetLicenseEmail(), LicenseManager.GetSerialKey());
                Logger.Log($"[EventTypeFilter] Saved {selected.Count} enabled event types: {string.Join(", ", selected)}");
                NotifyServiceSettingsUpdated(Environment.UserName);
            }
            catch (Exception ex)
            {
                // A failed save is only logged. The toggles keep their new visual state even
                // though nothing was persisted.
                Logger.Log($"[EventTypeFilter] Save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// "Time Window" section — start and end time pickers for the notification period.
        /// </summary>
        private Panel CreateNotificationTimeSection()
        {
            // Builds a header and one row of start/end pickers. The pickers are stored in fields,
            // so each call replaces the previous references.
            var section = new Panel
            {
                Location = new Point(0, 0),
                BackColor = transparentColor
            };
            section.SetDoubleBuffered(true);

            int sectionHeaderFullWidth = 720;

            var timeHeader = CreateSectionHeaderWithIcon("Time Window",
                "Notifications are sent only for events occurring within this period",
                "alarm-clock", transparentColor, 14, sectionHeaderFullWidth - 50);
            timeHeader.Location = new Point(ContentMargin, 10);
            section.Controls.Add(timeHeader);

            int cy = timeHeader.Location.Y + timeHeader.Height + 14;

            // The start and end times are read from settings as TimeSpan values when the section
            // is built.
            var settings = settingsManager.LoadSettings();

            // Time row, 40 narrower than the section header.
            var timeRow = new Panel
            {
                Location = new Point(ContentMargin, cy),
                Size = new Size(sectionHeaderFullWidth - 40, 60),
                BackColor = transparentColor
            };
            timeRow.SetDoubleBuffered(true);

            chkEnableEmailScheduling = new CheckBox
            {
                Text = "Active",
                Font = labelFont,
                ForeColor = Color.FromArgb(16, 185, 129),
                Location = new Point(0, 10),
                Checked = settings.EmailSchedulingEnabled,
                Enabled = false,
                AutoSize = true,
                BackColor = transparentColor
            };

            var startLbl = new Label
            {
                Text = "Start",
                Font = labelFont,
                ForeColor = primaryColor,
                Location = new Point(0, 10),
                AutoSize = true,
                BackColor = transparentColor
            };

            // The picker sits 5 to the right of the measured "Start" text and 2 above the label's
            // y of 10, which puts it at y = 8. The stored TimeSpan is added to today's date to
            // give the picker a DateTime value.
            dtpEmailStartTime = CreateModernTimePicker(
                new Point((int)(GetTextWidthUsingTextRenderer(startLbl.Text, labelFont) + 5), startLbl.Location.Y - 2),
                DateTime.Today.Add(settings.EmailStartTime));

            var endLbl = new Label
            {
                Text = "End",
                Font = labelFont,
                ForeColor = primaryColor,
                Location = new Point(320, 10),
                AutoSize = true,
                BackColor = transparentColor
            };

            // The end column starts at a fixed x of 320. The picker goes 5 past the measured width
            // of "End" in that column.
            dtpEmailEndTime = CreateModernTimePicker(
                new Point(320 + (int)(GetTextWidthUsingTextRenderer(endLbl.Text, labelFont) + 5), endLbl.Location.Y - 2),
                DateTime.Today.Add(settings.EmailEndTime));

            // Only the two labels and two pickers are placed in the row.
            timeRow.Controls.AddRange(new Control[] { startLbl, dtpEmailStartTime, endLbl, dtpEmailEndTime });

            section.Controls.Add(timeRow);
            // The section's height ends at the time row's bottom, which is the header's bottom +
            // 14 + 60.
            section.Size = new Size(sectionHeaderFullWidth, timeRow.Bottom);
            return section;
        }

        /// <summary>
        /// Returns a fixed 640 by 40 banner that is fully custom-painted. Its title, description
        /// and button are drawn on each paint rather than built as child controls.
        /// </summary>
        private Panel CreateUpgradeNotice(Point location)
        {
            var notice = new Panel
            {
                Location = location,
                Size = new Size(640, 40),
                BackColor = transparentColor
            };

            notice.Paint += (s, e) =>
            {
                // Same guard as the other gradient panels: a gradient brush cannot be built on an
                // empty rectangle.
                if (notice.ClientRectangle.Width <= 0 || notice.ClientRectangle.Height <= 0) return;

                // Gradient background
                using (var brush = new LinearGradientBrush(
                    notice.ClientRectangle,
                    Color.FromArgb(245, 158, 11),
                    Color.FromArgb(217, 119, 6),
                    135f))
                {
                    // The rounded fill uses a fixed 640 by 40 rectangle rather than the client
                    // area, so the banner art only matches when the panel keeps its created size.
                    e.Graphics.FillRoundedRectangle(brush, new Rectangle(0, 0, 640, 40), 8);
                }

                // Lightning icon
                e.Graphics.DrawString("⚡", _upgradeIconFont, Brushes.White, 15, 8);

                // Title
                e.Graphics.DrawString("Unlock Premium Features", _upgradeTitleFont, Brushes.White, 45, 6);

                // Description
                using (var descBrush = new SolidBrush(Color.FromArgb(255, 255, 255, 200)))
                    e.Graphics.DrawString("Advanced scheduling • Custom templates • Priority support",
                                        _upgradeDescFont, descBrush, 45, 20);

                // Upgrade button
                var buttonRect = new Rectangle(520, 8, 100, 24);
                // The button face is a translucent white, alpha 200, drawn over the orange
                // gradient.
                using (var buttonBrush = new SolidBrush(Color.FromArgb(255, 255, 255, 200)))
                {
                    e.Graphics.FillRoundedRectangle(buttonBrush, buttonRect, 4);
                }

                var buttonText = "Upgrade Now";
                // The text is centred inside buttonRect by measuring it. If the text measures 80
                // by 16, it is drawn at x = 520 + (100 - 80) / 2 = 530 and y = 8 + (24 - 16) / 2 =
                // 12.
                var textSize = e.Graphics.MeasureString(buttonText, _upgradeButtonFont);
                var textX = buttonRect.X + (buttonRect.Width - textSize.Width) / 2;
                var textY = buttonRect.Y + (buttonRect.Height - textSize.Height) / 2;

                using (var textBrush = new SolidBrush(Color.FromArgb(217, 119, 6)))
                {
                    e.Graphics.DrawString(buttonText, _upgradeButtonFont, textBrush, textX, textY);
                }
            };

            return notice;
        }

        /// <summary>
        /// Builds the licence tab once: a docked host, a gradient container with a header, and a
        /// fixed-position licenseContentPanel. After the build, all state-dependent content is
        /// drawn by RenderInAppLicenseState into that panel.
        /// </summary>
        private void InitializeLicensePanel()
        {
            // The host fills its parent and scrolls. The fixed-size container inside it provides
            // the 750-wide layout.
            panelLicense = new Panel
            {
                BackColor = transparentColor,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
                AutoScroll = true,
                Visible = true
            };

            // Main container for the license panel
            var mainContainer = new Panel
            {
                Size = new Size(750, 500),
                Location = new Point(0, 0), // Start at left edge for flush alignment
                BackColor = backgroundSecondaryColor,
                AutoScroll = true
            };
            mainContainer.SetDoubleBuffered(true);
            mainContainer.Paint += (s, e) =>
            {
                if (mainContainer.ClientRectangle.Width <= 0 || mainContainer.ClientRectangle.Height <= 0) return;
                using (var brush = new LinearGradientBrush(
                    mainContainer.ClientRectangle,
                    Color.FromArgb(248, 250, 252),
                    Color.FromArgb(226, 232, 240),
                    135f))
                {
                    e.Graphics.FillRectangle(brush, mainContainer.ClientRectangle);
                }
            };

            // Header panel
            var headerPanel = CreateContentHeaderPanel(new Point(10, 10), new Size(710, 80), "diamond",
                "License Activation", new Point(95, 15), warningColor,
                "Manage your Login AlertX license", new Point(95, 45), true, true);

            // Content panel for rebuildable license content
            licenseContentPanel = new Panel
            {
                Location = new Point(10, headerPanel.Bottom + 20),
                Size = new Size(710, 390),
                BackColor = transparentColor
            };
            licenseContentPanel.SetDoubleBuffered(true);

            mainContainer.Controls.AddRange(new Control[] { headerPanel, licenseContentPanel });
            // This is the initial scroll range. RenderInAppLicenseState recomputes it after each
            // render, once the content height is known.
            mainContainer.AutoScrollMinSize = new Size(mainContainer.Width - 20, licenseContentPanel.Bottom + 20);
            // The tab is rendered on creation and again whenever it becomes visible. Becoming
            // visible does not re-render while edit mode is on, so typed serial-key input survives
            // switching tabs.
            panelLicense.Controls.Add(mainContainer);

            // Initial render driven by LicenseManager state.
            RenderInAppLicenseState();
            // Drawn again each time the tab opens, from the licence state in force then.
            panelLicense.VisibleChanged += (s, e) => { if (panelLicense.Visible && !_licenseEditMode) RenderInAppLicenseState(); };
        }

        /// <summary>
        /// Renders the License tab based on LicenseManager's state.
        /// </summary>
        private void RenderInAppLicenseState()
        {
            // Clears and refills the content panel from the current licence state, then resizes
            // the panel and the container's scroll range to fit. A null content panel means the
            // tab has not been built yet, so nothing is drawn.
            if (licenseContentPanel == null) return;

            licenseContentPanel.Controls.Clear();
            // Reset on every render, together with the dropdown detach below, so gear state from
            // the previous card does not carry over.
            licenseGearWired = false;

            // Drop any stale gear dropdown left over from the previous render; it lives at the
            // form level, so it has to be detached explicitly.
            if (licenseGearDropdown != null && !licenseGearDropdown.IsDisposed)
            {
                licenseGearDropdown.Visible = false;
                licenseGearDropdown.Parent?.Controls.Remove(licenseGearDropdown);
            }

            var info = LicenseManager.GetLicenseInformation();

            // Edit mode is checked first, so the serial-key form is shown even while a licence is
            // active. Otherwise the Source string picks the card: "WindowsStore" or "Server" with
            // an active licence gets its own card. Any other source, or an inactive licence, falls
            // through to the activation form.
            if (_licenseEditMode)
            {
                // Full serial-key entry UI
                BuildInAppNotLicensedContent();
            }
            else if (info.IsActive && info.Source == "WindowsStore")
            {
                BuildInAppStoreLicensedCard(info);
            }
            else if (info.IsActive && info.Source == "Server")
            {
                BuildInAppSerialLicensedCard(info);
            }
            else
            {
                BuildInAppNotLicensedContent();
            }

            // Content panel height derives from content (max bottom of all child controls + 20px
            // padding). A child counts as visible when it is hidden only because the parent is
            // hidden, except the trial button while edit mode is open.
            int contentMaxBottom = 0;
            // Control.Visible reads false whenever any ancestor is hidden, so rendering while the
            // tab is hidden would make every child look hidden. In that case each child is counted
            // as visible, except the trial button while edit mode has really hidden it.
            foreach (Control c in licenseContentPanel.Controls)
            {
                bool effectiveVisible = c.Visible;
                if (!effectiveVisible && licenseContentPanel.Parent != null
                    && !licenseContentPanel.Parent.Visible)
                {
                    if (ReferenceEquals(c, btnActivateTrial) && _licenseEditMode)
                    {
                        effectiveVisible = false; // genuinely hidden by edit mode
                    }
                    else
                    {
                        effectiveVisible = true; // built while its parent is hidden
                    }
                }
                if (effectiveVisible)
                    contentMaxBottom = Math.Max(contentMaxBottom, c.Bottom);
            }
            // With children whose lowest bottom is 500, the content panel becomes 520 high.
            licenseContentPanel.Height = contentMaxBottom + 20;

            // Re-arm the container's vertical AutoScroll range for the content just built.
            var mainContainer = licenseContentPanel.Parent as Panel;
            if (mainContainer != null)
            {
                // The vertical range ends 20 below the content panel. That covers its top offset
                // under the header plus its freshly computed height.
                mainContainer.AutoScrollMinSize = new Size(
                    mainContainer.Width - ContentMargin,
                    licenseContentPanel.Bottom + 20);
            }
        }

        /// <summary>
        /// Builds the activation view: a form card at the top, an optional Store card, then the
        /// entitled-channels card, the credits card and the trial button, each stacked 16 below the
        /// previous one. The same view serves first activation and edit mode, with different titles
        /// and buttons.
        /// </summary>
        private void BuildInAppNotLicensedContent()
        {
            // Store Subscribe / Restore buttons are shown only for the Store licence provider.
            var provider = GardeVio.Services.Licensing.LicenseProviderFactory.GetProvider();

            // licenseContentPanel is created 710 wide, so cards are 710 wide and text fields are
            // 710 - 160 = 550.
            int cardW = licenseContentPanel.Width; // fills the content panel

            // License form card — title + Email + Serial Key fields
            var formCard = CreateModernCard(new Point(0, 0), new Size(cardW, 215),
                                            null, true);
            formCard.SetDoubleBuffered(true);

            var titleText = _licenseEditMode ? "🔑  Change Serial Key" : "🔑  Activate License";
            var titleLbl = new Label
            {
                Text = titleText,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = primaryColor,
                Location = new Point(20, 16),
                AutoSize = true,
                BackColor = transparentColor
            };
            formCard.Controls.Add(titleLbl);

            int fieldW = cardW - 160;
            AddFormField(formCard, "Email", txtLicenseEmail = CreateModernTextBox(
                Point.Empty, new Size(fieldW, 35), false), new Point(20, 56));
            // The email falls back from the licence manager, to the saved settings, to an empty
            // string. The serial key below uses the same order.
            txtLicenseEmail.Text = LicenseManager.GetLicenseEmail() ?? settingsManager.LoadSettings().LicenseEmail ?? "";

            AddFormField(formCard, "Serial Key", txtSerialKey = CreateModernTextBox(
                Point.Empty, new Size(fieldW, 35), false), new Point(20, 101));
            txtSerialKey.Text = LicenseManager.GetSerialKey() ?? settingsManager.LoadSettings().SerialKey ?? "";

            btnValidateKey = CreateModernButton(_licenseEditMode ? "Update License" : "Activate License", primaryColor, 145);
            btnValidateKey.Location = new Point(140, 142);
            // The buttons are created fresh on every render and stored in fields. Handlers are
            // attached to the new instances, so the fields always point at the controls currently
            // shown.
            btnValidateKey.Click += btnValidateKey_Click;
            formCard.Controls.Add(btnValidateKey);

            if (_licenseEditMode)
            {
                var cancelBtn = CreateModernButton("Cancel", secondaryColor, 90);
                cancelBtn.Location = new Point(btnValidateKey.Right + 10, 140);
                // Cancel leaves edit mode and re-renders, so the card chosen by the licence state
                // replaces the form.
                cancelBtn.Click += (s, e) => { _licenseEditMode = false; RenderInAppLicenseState(); };
                formCard.Controls.Add(cancelBtn);
            }

            // Premium status label — below the button
            lblPremiumStatus = new Label()
            {
                Text = "",
                Font = labelFont,
                ForeColor = textMutedColor,
                Location = new Point(140, 188),
                AutoSize = true,
                BackColor = transparentColor
            };
            formCard.Controls.Add(lblPremiumStatus);

            // Store section card sits below the form card.
            int entitledCardY = formCard.Bottom + 16;
            // The Store card appears only with the Store provider and outside edit mode. The form
            // card is 215 high and the gap is 16, so the Store card spans y 231 to 331. The
            // entitled card then starts at 331 + 16 = 347. Without the Store card it starts at
            // 231.
            if (provider is GardeVio.Services.Licensing.StoreLicenseProvider && !_licenseEditMode)
            {
                var storeCard = CreateModernCard(
                    new Point(0, formCard.Bottom + 16), new Size(cardW, 100),
                    null, true);
                storeCard.SetDoubleBuffered(true);

                var storeCardLabel = CreateInAppLabel("🛍  Microsoft Store", new Point(20, 18));
                storeCardLabel.Font = new Font("Segoe UI", 10, FontStyle.Bold);

                btnSubscribe = CreateModernButton("Subscribe ▸", successColor, 145);
                btnSubscribe.Location = new Point(50, 50);
                btnSubscribe.Click += btnSubscribe_Click;

                btnRestorePurchases = CreateModernButton("Restore", secondaryColor, 100);
                btnRestorePurchases.Location = new Point(btnSubscribe.Right + 20, 50);
                btnRestorePurchases.Click += btnRestorePurchases_Click;

                storeCard.Controls.AddRange(new Control[] { storeCardLabel, btnSubscribe, btnRestorePurchases });
                licenseContentPanel.Controls.Add(storeCard);
                entitledCardY = 347;
            }

            var entitledCardMain = CreateEntitledChannelsCard(entitledCardY, false, cardW);
            licenseContentPanel.Controls.Add(entitledCardMain);

            // Credits are treated as having user channels when either cached quota has a value,
            // even a zero value.
            bool hasUserChannels = LicenseManager.CachedWhatsAppRemainingQuota.HasValue
                                   || LicenseManager.CachedPushRemainingQuota.HasValue;

            var creditsCard = CreateNotificationCreditsCard(entitledCardMain.Bottom + 16, hasUserChannels, licenseContentPanel.Width);

            btnActivateTrial = CreateModernButton("Activate 30-Day Trial", infoColor, 175);
            btnActivateTrial.Location = new Point(50, creditsCard.Bottom + 16);
            // The trial can be started only when no premium licence is active and a trial has not
            // already been used.
            btnActivateTrial.Enabled = !LicenseManager.IsPremiumActive() && !LicenseManager.HasTrialBeenUsed();
            btnActivateTrial.Click += btnActivateTrial_Click;
            // Hide the trial CTA while edit mode is open so the Save/Cancel action row stays uncluttered.
            btnActivateTrial.Visible = !_licenseEditMode;

            // The form card, credits card and trial button are added after the Store and entitled
            // cards. Positions were already fixed above, so the order of adding does not affect
            // layout.
            licenseContentPanel.Controls.Add(formCard);
            licenseContentPanel.Controls.Add(creditsCard);
            licenseContentPanel.Controls.Add(btnActivateTrial);
        }

        /// <summary>
        /// Shows the active Store licence card with its account and status lines and a gear menu.
        /// Below it come the entitled-channels card and the credits card, each 16 below the
        /// previous one and as wide as the Store card.
        /// </summary>
        private void BuildInAppStoreLicensedCard(LicenseInfo info)
        {
            int cardW = licenseContentPanel.Width;

            var storeCard = CreateModernCard(new Point(0, 0), new Size(cardW, 130),
                                             null, true, successColor);
            storeCard.SetDoubleBuffered(true);

            // Vertical rhythm: title 14 + account 44 + status 66.
            var titleLbl = new Label
            {
                Text = "✅  Licensed via Microsoft Store",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = successColor,
                Location = new Point(18, 14),
                AutoSize = true,
                BackColor = transparentColor
            };
            titleLbl.SetDoubleBuffered(true);

            var account = LicenseManager.GetLicenseEmail();
            // A null or empty licence email is shown as "(not linked)" instead of a blank value.
            var accountLbl = CreateInAppLabel("Account:  " + (string.IsNullOrEmpty(account) ? "(not linked)" : account),
                                              new Point(18, 44));
            accountLbl.SetDoubleBuffered(true);

            var statusLbl = CreateInAppLabel("Status:    Active · Subscription managed by Microsoft",
                                             new Point(18, 66));
            statusLbl.SetDoubleBuffered(true);

            // Gear menu with the licence actions.
            var entitledGear = BuildInAppGearButton(
                storeCard,
                ("🔑  Use a Serial Key instead",  "switch_to_serial"),
                ("🌐  Manage Subscription",       "manage_store"),
                ("🗑  Remove from this device",   "deactivate_local")
            );
            entitledGear.SetDoubleBuffered(true);
            storeCard.Controls.AddRange(new Control[] { titleLbl, accountLbl, statusLbl, entitledGear });
            licenseContentPanel.Controls.Add(storeCard);

            // The Store card is 130 high, so the entitled card starts at 146. The credits card is
            // always built with user channels set to true here, unlike the activation view, which
            // checks the cached quotas.
            var entitledCard = CreateEntitledChannelsCard(storeCard.Bottom + 16, true, storeCard.Width);
            licenseContentPanel.Controls.Add(entitledCard);
            licenseContentPanel.Controls.Add(CreateNotificationCreditsCard(entitledCard.Bottom + 16,
                                                                          true,
                                                                          storeCard.Width));
        }
    }
}
