using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Security.Principal;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GardeVio.Contracts;
using GardeVio.UI;
using EventTierConfig = GardeVioService.EventTierConfig;

namespace GardeVio
{
    /// <summary>
    /// LoadSettings, which fills every control from the stored settings, and the admin policy's
    /// lockdown of the channels it disallows.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Loads stored settings into every control, then refreshes licence labels, last-alert
        /// times and the admin lockdown. Any exception is logged and swallowed, so a failure
        /// partway leaves the controls filled only up to that point.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                settings = settingsManager.LoadSettings();

                // Times already known in memory take priority. Stored values fill in only while a
                // field still holds DateTime.MinValue, which stands for "never".
                if (lastEmailSent == DateTime.MinValue) lastEmailSent = settings.LastEmailSentTime;
                if (lastLockTime == DateTime.MinValue) lastLockTime = settings.LastLockTime;

                Logger.Log($"Loaded settings: AppEnabled={settings.AppEnabled}, IsPremium={LicenseManager.IsPremiumActive()}, IsTrial={LicenseManager.IsTrialActive()}");

                // Dynamically refresh hardware lists
                RefreshWebcamDevices(settings);
                RefreshAudioDevices(settings);

                // Populate Email settings
                txtSmtpServer.Text = settings.SmtpServer;
                txtSmtpPort.Text = settings.SmtpPort.ToString();
                txtSenderEmail.Text = settings.SenderEmail;
                // The password is stored encrypted and is decrypted only to display it.
                txtSenderPassword.Text = EncryptionHelper.DecryptText(settings.SenderPassword);
                txtRecipientEmail.Text = settings.RecipientEmail;
                txtEmailSubject.Text = settings.EmailSubject;
                txtRecipientNumber.Text = settings.RecipientNumber;

                // Populate Premium settings
                txtSerialKey.Text = settings.SerialKey;
                txtLicenseEmail.Text = settings.LicenseEmail;

                // Populate Advanced settings
                chkStartOnLogin.Checked = settings.StartOnLogin;
                chkAppEnabled.Checked = settings.AppEnabled;
                chkAttachLoginDetails.Checked = settings.AttachLoginDetails;
                chkAttachScreenshot.Checked = settings.AttachScreenshot;
                chkAttachPhoto.Checked = settings.AttachPhoto;
                chkAttachAudio.Checked = settings.AttachAudio;
                chkAttachOperatingSystemInfo.Checked = settings.AttachOperatingSystemInfo;
                chkAttachSystemHardwareInfo.Checked = settings.AttachSystemHardwareInfo;
                chkAttachCpuMemoryInfo.Checked = settings.AttachCpuMemoryInfo;
                chkAttachStorageDrivesInfo.Checked = settings.AttachStorageDrivesInfo;
                chkAttachDisplayGraphicsInfo.Checked = settings.AttachDisplayGraphicsInfo;
                chkAttachNetworkSystemActivityInfo.Checked = settings.AttachNetworkSystemActivityInfo;
                chkSsl.Checked = settings.UseSsl;
                // SSL combined with stored port 587 is shown as 465 in the port box. Only the text
                // changes; settings.SmtpPort keeps 587 until saved.
                if (settings.UseSsl && settings.SmtpPort == 587)
                    txtSmtpPort.Text = "465";

                // Premium Status
                isPremium = LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
                lblPremiumStatus.Text = isPremium ? "Premium: Activated" : "Premium: Not Activated";
                lblPremiumStatus.ForeColor = isPremium ? successColor : warningColor;

                // License Dates
                LicenseInfo licInfo = LicenseManager.GetLicenseInformation();
                string activationDateStr = "N/A";
                if (licInfo.ActivationDate.HasValue)
                {
                    var dt = licInfo.ActivationDate.Value;
                    activationDateStr = dt.ToString("MMM dd, yyyy");
                }
                else if (LicenseManager.IsTrialActive())
                {
                    var startTime = LicenseManager.GetTrialStartDate();
                    if (startTime.HasValue)
                    {
                        var dt = startTime.Value;
                        activationDateStr = dt.ToString("MMM dd, yyyy");
                    }
                }

                if (lblActivationDate != null)
                {
                    lblActivationDate.Text = activationDateStr;
                    lblActivationDate.AutoSize = false;
                    lblActivationDate.TextAlign = ContentAlignment.TopRight;
                    lblActivationDate.Size = new Size(200, 20);
                    if (lblActivationDate.Parent != null)
                        lblActivationDate.Location = new Point(lblActivationDate.Parent.Width - 220, lblActivationDate.Location.Y);
                }

                string expiryDateStr = "N/A";
                // Expiry text rules: paid premium shows its date, or "Lifetime" when it has none.
                // A trial shows the days left, for example "12 Days", and everything else shows
                // "Lifetime Free".
                if (LicenseManager.IsPremiumActive())
                {
                    if (licInfo.ExpiryDate.HasValue)
                    {
                        var dt = licInfo.ExpiryDate.Value;
                        expiryDateStr = dt.ToString("MMM dd, yyyy");
                    }
                    else
                    {
                        expiryDateStr = "Lifetime";
                    }
                }
                else if (LicenseManager.IsTrialActive())
                {
                    int remaining = LicenseManager.GetTrialDaysRemaining();
                    expiryDateStr = $"{remaining} Days";
                }
                else
                {
                    expiryDateStr = "Lifetime Free";
                }

                if (lblExpiryDate != null)
                {
                    lblExpiryDate.Text = expiryDateStr;
                    lblExpiryDate.AutoSize = false;
                    lblExpiryDate.TextAlign = ContentAlignment.TopRight;
                    lblExpiryDate.Size = new Size(200, 20);
                    if (lblExpiryDate.Parent != null)
                        lblExpiryDate.Location = new Point(lblExpiryDate.Parent.Width - 220, lblExpiryDate.Location.Y);
                }

                // Last session activity
                if (lblLastSessionLock != null)
                {
                    lblLastSessionLock.Text = lastLockTime == DateTime.MinValue ? "Never" : lastLockTime.ToString("MMM dd, yyyy HH:mm");
                    lblLastSessionLock.AutoSize = false;
                    lblLastSessionLock.TextAlign = ContentAlignment.TopRight;
                    lblLastSessionLock.Size = new Size(200, 20);
                    if (lblLastSessionLock.Parent != null)
                        lblLastSessionLock.Location = new Point(lblLastSessionLock.Parent.Width - 220, lblLastSessionLock.Location.Y);
                }

                if (lblSessionState != null)
                {
                    var s = DispatchStatsReader.Read(Environment.UserName);
                    // Dispatch times are stored in UTC and shown in local time. A channel with no
                    // recorded send shows "Never".
                    string emailTime = s.LastEmailSentUtc.HasValue
                        ? s.LastEmailSentUtc.Value.ToLocalTime().ToString("MMM dd, H:mm") : "Never";
                    string waTime = s.LastWhatsAppSentUtc.HasValue
                        ? s.LastWhatsAppSentUtc.Value.ToLocalTime().ToString("MMM dd, H:mm") : "Never";
                    string pushTime = s.LastPushSentUtc.HasValue
                        ? s.LastPushSentUtc.Value.ToLocalTime().ToString("MMM dd, H:mm") : "Never";
                    lblSessionState.Text = $"Email: {emailTime}\nWhatsApp: {waTime}\nPush: {pushTime}";
                    lblSessionState.AutoSize = false;
                    lblSessionState.TextAlign = ContentAlignment.TopRight;
                    lblSessionState.Size = new Size(300, 80);
                    if (lblSessionState.Parent != null)
                        lblSessionState.Location = new Point(lblSessionState.Parent.Width - 320, lblSessionState.Location.Y);
                }

                // Sync registry auto-run
                UpdateStartupRegistry(settings.StartOnLogin);

                UpdateAuthControls();
                UpdatePremiumFeaturesUI();

                // Check application status on startup
                CheckApplicationStatus();

                // Sync notification_settings.json for the service in the background.
                Task.Run(() =>
                {
                    try
                    {
                        var registrySource = LicenseManager.GetEffectiveLicenseSource();
                        // This local isPremium shadows the form field, and the field is left
                        // unchanged.
                        bool isPremium = LicenseManager.IsPremiumOrTrialActive();
                        string resolvedExpiry = LicenseManager.GetEffectiveLicenseExpiry();
                        var licEmail = LicenseManager.GetLicenseEmail();
                        var serialKey = LicenseManager.GetSerialKey();
                        SettingsWriter.Write(settings, registrySource, isPremium, resolvedExpiry, licEmail, serialKey);
                        Logger.Log("[LoadSettings] Synced notification_settings.json for service.");
                    }
                    catch (Exception writeEx)
                    {
                        Logger.Log("[LoadSettings] SettingsWriter.Write non-fatal: " + writeEx.Message);
                    }
                });

                // Apply the admin policy to the UI
                RefreshAdminMode();
            }
            catch (Exception ex) { Logger.Log("Load settings failed: " + ex.Message); }
        }

        /// <summary>
        /// Reentrancy guard. Setting Checked or Enabled below can raise control events that call
        /// back in here, and the flag turns those nested calls into no-ops until the finally block
        /// clears it.
        /// </summary>
        private void RefreshAdminMode()
        {
            if (_isUpdatingUI) return;
            _isUpdatingUI = true;
            try
            {
                string installRole = AdminPolicyClientReader.GetInstallRole();
                bool isEnterprise = !string.IsNullOrEmpty(installRole);
                bool isAdmin = AdminPolicyClientReader.IsAdmin();
                bool isManaged = AdminPolicyClientReader.IsManagedMode();
                var policy = AdminPolicyClientReader.Load();
                string adminName = policy?.AdminName;
                string adminContact = policy?.AdminContact;

                // Load latest settings
                var freshSettings = settingsManager.LoadSettings();

                Logger.Log($"[RefreshAdminMode] role={installRole}, isEnterprise={isEnterprise}, isAdmin={isAdmin}, isManaged={isManaged}");

                // Toggle dual admin navigation visibility
                if (btnNavFleetManagement != null)
                    btnNavFleetManagement.Visible = isEnterprise && isAdmin;
                if (btnNavFleetStatus != null)
                    btnNavFleetStatus.Visible = isEnterprise && !isAdmin;
                RefreshNavFleetButtons();

                // Resolve per-user and per-machine channel controls
                var userControls = AdminPolicyClientReader.GetUserLocalControls(Environment.UserName);
                var machineControls = AdminPolicyClientReader.GetEffectiveChannelControls(Environment.MachineName);

                // A channel is open only when both the per-user and the per-machine controls allow
                // it, so either one alone can lock it.
                bool emailAllowed = userControls.Email && machineControls.Email;
                bool waAllowed = userControls.WhatsApp && machineControls.WhatsApp;
                bool pushAllowed = userControls.Push && machineControls.Push;

                // Only enterprise installs where this user is not the admin get lockdown. An empty
                // install role means non-enterprise, and admins always take the unlocked branch
                // below.
                if (isEnterprise && !isAdmin)
                {
                    // Email Channel
                    if (!emailAllowed)
                    {
                        ApplyLockdownOverlay(panelEmailSettings, "Email Settings", adminName, adminContact);
                        if (chkEmailNotification != null)
                        {
                            // The "admin_disabled" tag marks a control as locked by policy rather
                            // than by licence. It is cleared to null whenever the lock is lifted.
                            chkEmailNotification.Tag = "admin_disabled";
                            chkEmailNotification.Enabled = false;
                            chkEmailNotification.Checked = false;
                        }
                    }
                    else
                    {
                        RemoveLockdownOverlay(panelEmailSettings);
                        if (chkEmailNotification != null)
                        {
                            chkEmailNotification.Tag = null;
                            chkEmailNotification.Enabled = true;
                            chkEmailNotification.Checked = freshSettings.EnableEmailNotification;
                        }
                    }

                    // WhatsApp Channel
                    var waCard = panelWhatsAppSettings?.Controls.Find("configPanel", true).FirstOrDefault()?.Controls.Find("whatsAppConfigCard", true).FirstOrDefault();
                    var pushCard = panelWhatsAppSettings?.Controls.Find("configPanel", true).FirstOrDefault()?.Controls.Find("pushConfigCard", true).FirstOrDefault();

                    if (!waAllowed)
                    {
                        if (waCard is Panel waPanel) ApplyLockdownOverlay(waPanel, "WhatsApp Settings", adminName, adminContact);
                        if (chkWhatsAppNotification != null)
                        {
                            chkWhatsAppNotification.Tag = "admin_disabled";
                            chkWhatsAppNotification.Enabled = false;
                            chkWhatsAppNotification.Checked = false;
                        }
                    }
                    else
                    {
                        if (waCard is Panel waPanel) RemoveLockdownOverlay(waPanel);
                        bool premiumActive = LicenseManager.IsPremiumActive();
                        if (chkWhatsAppNotification != null)
                        {
                            chkWhatsAppNotification.Tag = null;
                            // Clearing the admin lock does not enable WhatsApp by itself. It still
                            // needs an active premium licence, and trial alone is not enough here,
                            // unlike plugins and event types.
                            chkWhatsAppNotification.Enabled = premiumActive;
                            chkWhatsAppNotification.Checked = freshSettings.EnableWhatsAppNotification;
                        }
                    }

                    // Push Channel
                    if (!pushAllowed)
                    {
                        if (pushCard is Panel pushPanel) ApplyLockdownOverlay(pushPanel, "Push Notification Settings", adminName, adminContact);
                        if (chkPushNotification != null)
                        {
                            chkPushNotification.Tag = "admin_disabled";
                            chkPushNotification.Enabled = false;
                            chkPushNotification.Checked = false;
                        }
                    }
                    else
                    {
                        if (pushCard is Panel pushPanel) RemoveLockdownOverlay(pushPanel);
                        bool premiumActive = LicenseManager.IsPremiumActive();
                        if (chkPushNotification != null)
                        {
                            chkPushNotification.Tag = null;
                            chkPushNotification.Enabled = premiumActive;
                            chkPushNotification.Checked = freshSettings.EnablePushNotification;
                        }
                    }

                    // Plugin-based toggle card restrictions
                    if (_pluginToggleCards != null)
                    {
                        bool premiumActive = LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
                        foreach (var kvp in _pluginToggleCards)
                        {
                            string pluginId = kvp.Key;
                            CheckBox cb = kvp.Value;
                            // A plugin is allowed unless the user or machine policy explicitly
                            // maps it to false. Plugins missing from both maps stay allowed.
                            bool userPluginAllowed = true;
                            if (userControls.Plugins != null && userControls.Plugins.TryGetValue(pluginId, out bool userP))
                                userPluginAllowed &= userP;
                            if (machineControls.Plugins != null && machineControls.Plugins.TryGetValue(pluginId, out bool machP))
                                userPluginAllowed &= machP;

                            if (!userPluginAllowed)
                            {
                                cb.Tag = "admin_disabled";
                                cb.Enabled = false;
                                cb.Checked = false;
                            }
                            else
                            {
                                cb.Tag = null;
                                cb.Enabled = premiumActive;
                                var enabledList = freshSettings.EnabledPlugins ?? new List<string>();
                                cb.Checked = enabledList.Contains(pluginId);
                            }
                        }
                    }
                }
                else
                {
                    // Remove overlay
                    RemoveLockdownOverlay(panelEmailSettings);
                    if (chkEmailNotification != null)
                    {
                        chkEmailNotification.Tag = null;
                        chkEmailNotification.Enabled = true;
                        chkEmailNotification.Checked = freshSettings.EnableEmailNotification;
                    }

                    var waCard = panelWhatsAppSettings?.Controls.Find("configPanel", true).FirstOrDefault()?.Controls.Find("whatsAppConfigCard", true).FirstOrDefault();
                    var pushCard = panelWhatsAppSettings?.Controls.Find("configPanel", true).FirstOrDefault()?.Controls.Find("pushConfigCard", true).FirstOrDefault();

                    if (waCard is Panel waPanel) RemoveLockdownOverlay(waPanel);
                    if (pushCard is Panel pushPanel) RemoveLockdownOverlay(pushPanel);

                    bool premiumActive = LicenseManager.IsPremiumActive();
                    if (chkWhatsAppNotification != null)
                    {
                        chkWhatsAppNotification.Tag = null;
                        chkWhatsAppNotification.Enabled = premiumActive;
                        chkWhatsAppNotification.Checked = freshSettings.EnableWhatsAppNotification;
                    }
                    if (chkPushNotification != null)
                    {
                        chkPushNotification.Tag = null;
                        chkPushNotification.Enabled = premiumActive;
                        chkPushNotification.Checked = freshSettings.EnablePushNotification;
                    }

                    // Restore plugin toggle cards
                    if (_pluginToggleCards != null)
                    {
                        bool premiumActive2 = LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
                        foreach (var kvp in _pluginToggleCards)
                        {
                            string pluginId = kvp.Key;
                            CheckBox cb = kvp.Value;
                            cb.Tag = null;
                            cb.Enabled = premiumActive2;
                            var enabledList = freshSettings.EnabledPlugins ?? new List<string>();
                            cb.Checked = enabledList.Contains(pluginId);
                        }
                    }
                }

                // Event-type toggle admin lockdown
                if (_eventTypeToggles != null)
                {
                    var forcedEvents = AdminPolicyClientReader.GetForcedSettings()?.NotifyOn
                                       ?? new List<string>();
                    var enabledEvents = freshSettings?.EnabledEventTypes
                                        ?? new List<string>();
                    bool isPremiumActiveForEvents = LicenseManager.IsPremiumActive() 
                                                    || LicenseManager.IsTrialActive();

                    foreach (var (cb, typeId) in _eventTypeToggles)
                    {
                        bool requiresPremiumTier = EventTierConfig.RequiresPremium.TryGetValue(typeId, out bool reqPrem) && reqPrem;
                        bool tierAllowed = !requiresPremiumTier || isPremiumActiveForEvents;

                        if (isEnterprise && !isAdmin)
                        {
                            bool adminForced = false;
                            // The policy may name an event by its short form, so SessionLogon also
                            // matches "Logon", SessionLock matches "Lock", BruteForce matches
                            // "Brute Force", and so on. All matches ignore case.
                            if (typeId.Equals("SessionLogon", StringComparison.OrdinalIgnoreCase))
                                adminForced = forcedEvents.Contains("SessionLogon", StringComparer.OrdinalIgnoreCase) ||
                                              forcedEvents.Contains("Logon", StringComparer.OrdinalIgnoreCase);
                            else if (typeId.Equals("SessionLogoff", StringComparison.OrdinalIgnoreCase))
                                adminForced = forcedEvents.Contains("SessionLogoff", StringComparer.OrdinalIgnoreCase) ||
                                              forcedEvents.Contains("Logoff", StringComparer.OrdinalIgnoreCase);
                            else if (typeId.Equals("SessionLock", StringComparison.OrdinalIgnoreCase))
                                adminForced = forcedEvents.Contains("SessionLock", StringComparer.OrdinalIgnoreCase) ||
                                              forcedEvents.Contains("Lock", StringComparer.OrdinalIgnoreCase);
                            else if (typeId.Equals("SessionUnlock", StringComparison.OrdinalIgnoreCase))
                                adminForced = forcedEvents.Contains("SessionUnlock", StringComparer.OrdinalIgnoreCase) ||
                                              forcedEvents.Contains("Unlock", StringComparer.OrdinalIgnoreCase);
                            else if (typeId.Equals("BruteForce", StringComparison.OrdinalIgnoreCase))
                                adminForced = forcedEvents.Contains("BruteForce", StringComparer.OrdinalIgnoreCase) ||
                                              forcedEvents.Contains("Brute Force", StringComparer.OrdinalIgnoreCase);
                            else
                                adminForced = forcedEvents.Contains(typeId, StringComparer.OrdinalIgnoreCase);

                            // For managed non-admin users every event toggle is locked, and its
                            // checked state shows only whether the policy forces it, whatever the
                            // user's own selection or tier.
                            cb.Tag = "admin_disabled";
                            cb.Enabled = false;
                            cb.Checked = adminForced;
                        }
                        else
                        {
                            cb.Tag = null;
                            cb.Enabled = tierAllowed;
                            // An empty EnabledEventTypes list means every tier-allowed event is
                            // checked, not none. Only a non-empty list limits the selection to the
                            // listed ids.
                            bool userChecked = tierAllowed && (enabledEvents.Count == 0 || enabledEvents.Contains(typeId));
                            cb.Checked = userChecked;
                        }
                    }
                }

                // Update main page banner panel text and layout
                Control mainPage = panelNotificationPreferences?.Controls.Find("adminPolicyBannerPanel", true).FirstOrDefault();
                Control mainTextLabel = mainPage != null ? mainPage.Controls.Find("adminPolicyTextLabel", true).FirstOrDefault() : null;
                if (mainPage != null)
                {
                    // The banner shows for any non-admin when managed mode is on or the policy
                    // lists users or machine records. Its height is set to 0 when hidden, so the
                    // layout pass below can drop it.
                    bool showMain = !isAdmin && (isManaged || policy?.Users?.Count > 0 || policy?.MachineRecords?.Count > 0);
                    mainPage.Visible = showMain;
                    mainPage.Height = showMain ? 60 : 0;
                    if (showMain && mainTextLabel != null)
                    {
                        string text = "";
                        if (!string.IsNullOrEmpty(adminName)) text += $"Admin: {adminName}";
                        if (!string.IsNullOrEmpty(adminContact))
                            text += (text == "" ? "" : " | ") + "Contact: " + adminContact;
                        if (text == "") text = "Central Policy Active. Managed by Organization Administrator.";
                        else text = $"Central Policy Active. {text}";
                        mainTextLabel.Text = text;
                    }

                    // Dynamically recalculate parent tab content panel bottom limits and heights
                    if (mainPage.Parent is Panel tabControlPanel)
                    {
                        int maxBottom = 0;
                        foreach (Control ctrl in tabControlPanel.Controls)
                        {
                            // A hidden banner is left out of the bottom calculation. Its stale
                            // Bottom would otherwise keep the tab panel too tall.
                            if (ctrl != mainPage || showMain)
                                maxBottom = Math.Max(maxBottom, ctrl.Bottom);
                        }
                        maxBottom += 10;
                        tabControlPanel.Height = maxBottom;

                        // Resize the containers up to the one that hosts the tab header
                        if (tabControlPanel.Parent is Panel tabHost)
                        {
                            tabHost.Height = maxBottom;
                            if (tabHost.Parent is Panel inner)
                            {
                                // Look for the 50px header among inner's controls
                                var tabHeader = inner.Controls.Cast<Control>().FirstOrDefault(c => c.Height == 50);
                                int headerHeight = tabHeader != null ? tabHeader.Height : 50;
                                inner.Height = headerHeight + tabHost.Height;
                                if (inner.Parent != null)
                                {
                                    inner.Parent.Height = inner.Height;
                                    if (inner.Parent.Parent != null)
                                        inner.Parent.Parent.Height = inner.Height + 30;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[RefreshAdminMode] Error: {ex.Message}");
            }
            finally
            {
                _isUpdatingUI = false;
            }
        }

        /// <summary>
        /// Covers the panel with a docked overlay that hides its controls. It can be called
        /// repeatedly: an existing overlay, found by name, is only brought to the front and never
        /// duplicated.
        /// </summary>
        private void ApplyLockdownOverlay(Panel parentPanel, string channelName, string adminName = null, string adminContact = null)
        {
            if (parentPanel == null) return;
            // The overlay name is derived from the panel name, and RemoveLockdownOverlay uses the
            // same rule, so both must build it identically.
            string overlayName = parentPanel.Name + "_LockdownOverlay";
            var existing = parentPanel.Controls.Find(overlayName, false).FirstOrDefault();
            if (existing != null)
            {
                existing.BringToFront();
                return;
            }

            Panel overlay = new Panel
            {
                Name = overlayName,
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(245, 245, 245), // Light gray modern overlay
                Padding = new Padding(20)
            };
            overlay.SetDoubleBuffered(true);

            // Lockdown status card
            Panel card = new Panel
            {
                Size = new Size(500, 250),
                BackColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            card.SetDoubleBuffered(true);
            card.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Pen borderPen = new Pen(Color.FromArgb(220, 53, 69), 2))
                    e.Graphics.DrawRoundedRectangle(borderPen, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 12);
            };

            Label lblLockIcon = new Label
            {
                Text = "🔒",
                Font = new Font("Segoe UI Emoji", 36),
                ForeColor = Color.FromArgb(220, 53, 69),
                Location = new Point(20, 20),
                Size = new Size(80, 80),
                TextAlign = ContentAlignment.MiddleCenter
            };

            Label lblTitle = new Label
            {
                Text = $"{channelName} Managed by Administrator",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.FromArgb(33, 37, 41),
                Location = new Point(110, 25),
                Size = new Size(370, 30),
                UseMnemonic = false
            };

            string defaultText = "Your system administrator has locked down these settings centrally.\n\nLocal changes to these parameters are currently disabled. Contact your organization's IT department or administrator if you require custom configuration for this notification channel.";
            if (!string.IsNullOrEmpty(adminName) || !string.IsNullOrEmpty(adminContact))
            {
                defaultText += "\n\nAdministrator Info:";
                if (!string.IsNullOrEmpty(adminName)) defaultText += $"\nName: {adminName}";
                if (!string.IsNullOrEmpty(adminContact)) defaultText += $"\nContact: {adminContact}";
            }

            Label lblBody = new Label
            {
                Text = defaultText,
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(108, 117, 125),
                Location = new Point(110, 65),
                Size = new Size(370, 175),
                UseMnemonic = false
            };

            card.Controls.AddRange(new Control[] { lblLockIcon, lblTitle, lblBody });
            overlay.Disposed += (s, e) => { lblLockIcon.Font.Dispose(); lblTitle.Font.Dispose(); lblBody.Font.Dispose(); };
            // Keeps the 500x250 card centred on every resize, with at least 20px from the top. On
            // a 700x200 overlay it lands at (100, 20).
            overlay.Resize += (s, e) => card.Location = new Point((overlay.Width - card.Width) / 2, Math.Max(20, (overlay.Height - card.Height) / 2));
            card.Location = new Point((overlay.Width - card.Width) / 2, Math.Max(20, (overlay.Height - card.Height) / 2));

            overlay.Controls.Add(card);
            parentPanel.Controls.Add(overlay);
            overlay.BringToFront();
        }

        /// <summary>
        /// Removes and disposes the named overlay. It does nothing when the panel is null or has no
        /// overlay.
        /// </summary>
        private void RemoveLockdownOverlay(Panel parentPanel)
        {
            if (parentPanel == null) return;
            string overlayName = parentPanel.Name + "_LockdownOverlay";
            var existing = parentPanel.Controls.Find(overlayName, false).FirstOrDefault();
            if (existing != null)
            {
                parentPanel.Controls.Remove(existing);
                existing.Dispose();
            }
        }
    }
}
