using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GardeVio.Services.Licensing;
using GardeVio.UI;
using GardeVio.UI.Helpers;
using GardeVio.UI.Setup.Pages;

namespace GardeVio
{
    /// <summary>
    /// The licence tab's actions and cards, and the body of the notification preferences tab.
    /// </summary>
    public partial class MainForm : Form
    {
        private async void btnValidateKey_Click(object sender, EventArgs e)
        {
            string key = txtSerialKey.Text.Trim();
            string email = txtLicenseEmail.Text.Trim();
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(email))
            {
                MessageBox.Show("Please enter both Serial Key and Email.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnValidateKey.Enabled = false;
            ShowLoader("Validating license…", "Contacting the license server");
            try
            {
                var (isValid, expiry, message) = await LicenseManager.CheckAndValidateLicenseAsync(key, email, true);
                HideLoader();
                if (isValid)
                {
                    settings.SerialKey = key;
                    settings.LicenseEmail = email;
                    settings.ExpiryDate = expiry;
                    settingsManager.SaveSettings(settings);
                    _licenseEditMode = false;
                    RefreshLicenseViews();
                    MessageBox.Show("License activated. Premium features are unlocked.", "License", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    lblPremiumStatus.Text = "✗ Invalid: " + message;
                    lblPremiumStatus.ForeColor = dangerColor;
                    MessageBox.Show("Validation failed: " + message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                HideLoader();
                lblPremiumStatus.Text = "✗ Error";
                lblPremiumStatus.ForeColor = dangerColor;
                MessageBox.Show("Error: " + ex.Message, "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!btnValidateKey.IsDisposed) btnValidateKey.Enabled = true;
            }
        }

        private async void btnActivateTrial_Click(object sender, EventArgs e)
        {
            string email = txtLicenseEmail.Text.Trim();
            if (!settingsManager.IsValidEmail(email))
            {
                MessageBox.Show("Please enter your email address to start the trial.", "Trial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnActivateTrial.Enabled = false;
            ShowLoader("Activating trial…", "Contacting the license server");
            try
            {
                var (success, message, trialStart, trialExpiry) = await LicenseManager.ActivateTrialWithServerAsync(email);
                HideLoader();
                if (success && trialStart.HasValue && trialExpiry.HasValue)
                {
                    LicenseManager.ActivateTrial(email, trialStart.Value, trialExpiry.Value);
                    RefreshLicenseViews();
                    MessageBox.Show($"Your {LicenseManager.TrialDays}-day trial is active.", "Trial", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Trial activation failed: " + message, "Trial", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (!btnActivateTrial.IsDisposed) btnActivateTrial.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                HideLoader();
                MessageBox.Show("Error: " + ex.Message, "Trial", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (!btnActivateTrial.IsDisposed) btnActivateTrial.Enabled = true;
            }
        }

        private async void btnSubscribe_Click(object sender, EventArgs e)
        {
            btnSubscribe.Enabled = false;
            btnSubscribe.Text = "Processing…";
            try
            {
                bool ok = await LicenseProviderFactory.GetProvider().PurchaseLicenseAsync(this, LicenseManager.PremiumAddOnStoreId);
                if (ok)
                {
                    // A Store licence outranks a serial key, so the stale server credentials go.
                    LicenseManager.ClearServerCredentials();
                    LicenseManager.ClearCache();
                    PromptStoreAccountLink();
                    RefreshLicenseViews();
                }
                else
                {
                    MessageBox.Show("Purchase not completed.", "Subscribe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Purchase Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!btnSubscribe.IsDisposed) { btnSubscribe.Enabled = true; btnSubscribe.Text = "Subscribe ▸"; }
            }
        }

        private async void btnRestorePurchases_Click(object sender, EventArgs e)
        {
            btnRestorePurchases.Enabled = false;
            btnRestorePurchases.Text = "Checking…";
            try
            {
                var result = await LicenseProviderFactory.GetProvider().ValidateLicenseAsync(null, null);
                if (result.IsValid)
                {
                    LicenseManager.ClearCache();
                    PromptStoreAccountLink();
                    RefreshLicenseViews();
                    MessageBox.Show("License restored successfully!", "Restore", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("No active subscription found.", "Restore Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Restore Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!btnRestorePurchases.IsDisposed) { btnRestorePurchases.Enabled = true; btnRestorePurchases.Text = "Restore"; }
            }
        }

        /// <summary>
        /// After a Store purchase or restore, as the setup wizard does: the form that links the
        /// Store purchase to the user's licence account email.
        /// </summary>
        private void PromptStoreAccountLink()
        {
            using (var linkForm = new StoreAccountLinkForm())
                linkForm.ShowDialog(this);
        }

        /// <summary>After any licence change: the tab, the premium controls and the labels LoadSettings fills.</summary>
        private void RefreshLicenseViews()
        {
            RenderInAppLicenseState();
            LoadSettings();
        }

        private void BuildInAppSerialLicensedCard(LicenseInfo info)
        {
            int cardW = licenseContentPanel.Width;
            var card = CreateModernCard(new Point(0, 0), new Size(cardW, 130), null, true, successColor);
            card.SetDoubleBuffered(true);

            var titleLbl = new Label
            {
                Text = "✅  Licensed via Serial Key",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = successColor,
                Location = new Point(18, 14),
                AutoSize = true,
                BackColor = transparentColor
            };
            var emailLbl = CreateInAppLabel("Email:     " + LicenseManager.GetLicenseEmail(), new Point(18, 44));
            var keyLbl = CreateInAppLabel("Key:        " + LicensePage.MaskKey(LicenseManager.GetSerialKey()), new Point(18, 66));
            var expiryLbl = CreateInAppLabel("Expires:  " + (info.ExpiryDate.HasValue ? info.ExpiryDate.Value.ToString("MMM dd, yyyy") : "Perpetual"),
                                             new Point(18, 88));

            var gear = LicenseProviderFactory.GetProvider().IsStoreContext
                ? BuildInAppGearButton(card,
                    ("✏️  Change Serial Key", "change_key"),
                    ("🛍  Switch to Microsoft Store License", "switch_to_store"),
                    ("🗑  Deactivate on this device", "deactivate_local"))
                : BuildInAppGearButton(card,
                    ("✏️  Change Serial Key", "change_key"),
                    ("🗑  Deactivate on this device", "deactivate_local"));

            card.Controls.AddRange(new Control[] { titleLbl, emailLbl, keyLbl, expiryLbl, gear });
            licenseContentPanel.Controls.Add(card);

            var entitledCard = CreateEntitledChannelsCard(card.Bottom + 16, true, cardW);
            licenseContentPanel.Controls.Add(entitledCard);
            licenseContentPanel.Controls.Add(CreateNotificationCreditsCard(entitledCard.Bottom + 16, true, cardW));
        }

        /// <summary>
        /// The ⚙ button at the card's top right; its menu floats at form level so it can overhang
        /// the card, and an outside click closes it (DropdownMessageFilter).
        /// </summary>
        private Button BuildInAppGearButton(Panel card, params (string text, string action)[] items)
        {
            var gear = new Button
            {
                Text = "⚙",
                Font = new Font("Segoe UI Symbol", 12F),
                ForeColor = textSecondaryColor,
                BackColor = transparentColor,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(30, 30),
                Location = new Point(card.Width - 38, 8),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            gear.FlatAppearance.BorderSize = 0;

            licenseGearDropdown = new Panel
            {
                Visible = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = surfaceColor,
                Size = new Size(260, items.Length * 36 + 2)
            };
            for (int i = 0; i < items.Length; i++)
            {
                string action = items[i].action;
                var item = new Button
                {
                    Text = items[i].text,
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(258, 36),
                    Location = new Point(0, i * 36),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(10, 0, 0, 0),
                    Font = StyleHelper.DefaultFont,
                    ForeColor = textColor,
                    BackColor = surfaceColor,
                    Cursor = Cursors.Hand
                };
                item.FlatAppearance.BorderSize = 0;
                item.FlatAppearance.MouseOverBackColor = lightColorHover;
                item.Click += (s, e) =>
                {
                    licenseGearDropdown.Visible = false;
                    HandleInAppGearAction(action);
                };
                licenseGearDropdown.Controls.Add(item);
            }

            if (!licenseGearWired)
            {
                gear.Click += (s, e) =>
                {
                    if (licenseGearDropdown.Visible) { licenseGearDropdown.Visible = false; return; }
                    licenseGearDropdown.Location = PointToClient(gear.PointToScreen(new Point(gear.Width - licenseGearDropdown.Width, gear.Height + 2)));
                    if (licenseGearDropdown.Parent != this) Controls.Add(licenseGearDropdown);
                    licenseGearDropdown.Visible = true;
                    licenseGearDropdown.BringToFront();
                };
                licenseGearWired = true;
            }

            if (_dropdownFilter != null) Application.RemoveMessageFilter(_dropdownFilter);
            _dropdownFilter = new DropdownMessageFilter(licenseGearDropdown, gear);
            Application.AddMessageFilter(_dropdownFilter);
            return gear;
        }

        private void HandleInAppGearAction(string action)
        {
            switch (action)
            {
                case "change_key":
                    // Edit mode shows the key form over the active licence until Update or Cancel.
                    _licenseEditMode = true;
                    RenderInAppLicenseState();
                    break;

                case "switch_to_serial":
                    if (LicensePage.ConfirmDeactivate("This will remove the Store license record from this device.\nYour Microsoft subscription remains active."))
                    {
                        LicenseManager.ClearPremiumLicense();
                        LicenseManager.ClearCache();
                        _licenseEditMode = true;
                        RefreshLicenseViews();
                    }
                    break;

                case "switch_to_store":
                    if (LicensePage.ConfirmDeactivate("This will remove the Serial Key record from this device.\nYour license remains valid on the server."))
                    {
                        LicenseManager.ClearServerCredentials();
                        LicenseManager.ClearCache();
                        RefreshLicenseViews();
                    }
                    break;

                case "deactivate_local":
                    if (LicensePage.ConfirmDeactivate("This will deactivate the license on this device only.\nYou can re-activate any time."))
                    {
                        LicenseManager.ClearPremiumLicense();
                        LicenseManager.ClearServerCredentials();
                        LicenseManager.ClearCache();
                        RefreshLicenseViews();
                    }
                    break;

                case "manage_store":
                    try { Process.Start("https://account.microsoft.com/services"); } catch { }
                    break;
            }
        }

        /// <summary>Which channels this plan carries: email always, the rest with premium.</summary>
        private Panel CreateEntitledChannelsCard(int y, bool entitled, int width)
        {
            var card = CreateModernCard(new Point(0, y), new Size(width, 150), null, true);
            card.SetDoubleBuffered(true);
            var title = CreateInAppLabel("📡  Notification Channels", new Point(20, 16));
            title.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            card.Controls.Add(title);

            var rows = new[]
            {
                ("Email alerts", true),
                ("WhatsApp alerts", entitled),
                ("Push notifications", entitled),
                ("Notification plug-ins", entitled)
            };
            for (int i = 0; i < rows.Length; i++)
            {
                var (name, on) = rows[i];
                var row = CreateInAppLabel((on ? "✓  " : "🔒  ") + name + (on ? "" : " — Premium"), new Point(30, 46 + i * 24));
                row.ForeColor = on ? successColor : textMutedColor;
                card.Controls.Add(row);
            }
            return card;
        }

        /// <summary>WhatsApp and Push credits left, as the licence server last reported them.</summary>
        private Panel CreateNotificationCreditsCard(int y, bool hasUserChannels, int width)
        {
            var card = CreateModernCard(new Point(0, y), new Size(width, 110), null, true);
            card.SetDoubleBuffered(true);
            var title = CreateInAppLabel("💬  Notification Credits", new Point(20, 16));
            title.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            card.Controls.Add(title);

            if (!hasUserChannels)
            {
                card.Controls.Add(CreateInAppLabel("Credits for WhatsApp and Push come with a Premium plan.", new Point(30, 50)));
                lblWhatsAppCreditsVal = null;
                lblPushCreditsVal = null;
                return card;
            }

            card.Controls.Add(CreateInAppLabel("WhatsApp", new Point(30, 48)));
            card.Controls.Add(CreateInAppLabel("Push", new Point(30, 74)));
            lblWhatsAppCreditsVal = CreateInAppLabel(LicenseManager.CachedWhatsAppRemainingQuota?.ToString() ?? "—", new Point(180, 48));
            lblPushCreditsVal = CreateInAppLabel(LicenseManager.CachedPushRemainingQuota?.ToString() ?? "—", new Point(180, 74));
            lblWhatsAppCreditsVal.Font = lblPushCreditsVal.Font = _navBoldFont;
            lblWhatsAppCreditsVal.ForeColor = lblPushCreditsVal.ForeColor = primaryColor;
            card.Controls.AddRange(new Control[] { lblWhatsAppCreditsVal, lblPushCreditsVal });
            return card;
        }

        /// <summary>
        /// The preferences body: configPanel ▸ card ▸ inner panel (a 50 px header over the tab
        /// host) ▸ the tab's column: the admin-policy banner, event types, time window,
        /// attachments and start-up. RefreshAdminMode and the resize handler of
        /// RebuildNotificationPreferencesPanel size this chain from the banner up.
        /// </summary>
        private Panel CreateNotificationPrefConfigurationPanel()
        {
            const int width = 720;
            var configPanel = new Panel { Location = new Point(10, 110), Width = width, BackColor = transparentColor };
            var container = StyleHelper.CreateCardPanel();
            container.Padding = new Padding(0);
            container.Location = new Point(0, 0);
            container.Width = width;
            var inner = new Panel { Location = new Point(0, 0), Width = width, BackColor = transparentColor };

            var tabHeader = new Panel { Location = new Point(0, 0), Size = new Size(width, 50), BackColor = transparentColor };
            tabHeader.Controls.Add(new Label { Text = "Alert Rules", Font = _navBoldFont, ForeColor = textColor, Location = new Point(20, 8), AutoSize = true, BackColor = transparentColor });
            tabHeader.Controls.Add(new Label { Text = "What triggers an alert, when, and what it carries", Font = captionFont, ForeColor = textMutedColor, Location = new Point(20, 28), AutoSize = true, BackColor = transparentColor });

            var tabHost = new Panel { Location = new Point(0, 50), Width = width, BackColor = transparentColor };
            var tabControlPanel = new Panel { Location = new Point(0, 0), Width = width, BackColor = transparentColor };

            var banner = new Panel { Name = "adminPolicyBannerPanel", Height = 60, BackColor = Color.FromArgb(254, 243, 199), Visible = false };
            banner.Controls.Add(new Label
            {
                Name = "adminPolicyTextLabel",
                Font = labelFont,
                ForeColor = Color.FromArgb(146, 64, 14),
                Location = new Point(20, 10),
                Size = new Size(width - 40, 40),
                BackColor = transparentColor,
                UseMnemonic = false
            });

            // Docked to the top in reverse order, so a hidden banner leaves no gap above the sections.
            var sections = new Control[] { banner, CreateEventTypesSection(), CreateNotificationTimeSection(), CreateAttachmentsSection(), CreateStartupSection() };
            foreach (var section in Enumerable.Reverse(sections))
            {
                section.Dock = DockStyle.Top;
                tabControlPanel.Controls.Add(section);
            }
            tabControlPanel.Height = sections.Where(s => s.Visible).Sum(s => s.Height) + 10;
            tabHost.Height = tabControlPanel.Height;
            tabHost.Controls.Add(tabControlPanel);

            inner.Controls.Add(tabHeader);
            inner.Controls.Add(tabHost);
            inner.Height = tabHeader.Height + tabHost.Height;
            container.Controls.Add(inner);
            container.Height = inner.Height;
            configPanel.Controls.Add(container);
            configPanel.Height = inner.Height + 30;
            WirePreferenceSaving();
            return configPanel;
        }

        /// <summary>What an alert carries: the capture toggles with their device lists and the system-information groups.</summary>
        private Panel CreateAttachmentsSection()
        {
            var section = new Panel { BackColor = transparentColor, Width = 720 };
            var header = CreateSectionHeaderWithIcon("Attachments", "What each alert email carries", "attachment", transparentColor, 14, 670);
            header.Location = new Point(ContentMargin, 10);
            section.Controls.Add(header);

            int y = header.Bottom + 10;
            void AddCheck(CheckBox cb, string text, int x)
            {
                cb.Text = text;
                cb.Font = labelFont;
                cb.ForeColor = textSecondaryColor;
                cb.AutoSize = true;
                cb.BackColor = transparentColor;
                cb.Location = new Point(x, y);
                section.Controls.Add(cb);
            }

            AddCheck(chkAttachLoginDetails, "Login details (time and user)", 30);
            AddCheck(chkAttachScreenshot, "Screenshot", 360);
            y += 30;

            AddCheck(chkAttachPhoto, "Webcam photo", 30);
            lblSelectWebcam = new Label { Text = "Camera", Font = captionFont, ForeColor = textMutedColor, Location = new Point(360, y + 3), AutoSize = true, BackColor = transparentColor };
            cmbWebcamDevices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = labelFont, Location = new Point(430, y), Width = 250 };
            section.Controls.AddRange(new Control[] { lblSelectWebcam, cmbWebcamDevices });
            y += 32;

            AddCheck(chkAttachAudio, "Audio recording", 30);
            lblSelectAudio = new Label { Text = "Microphone", Font = captionFont, ForeColor = textMutedColor, Location = new Point(360, y + 3), AutoSize = true, BackColor = transparentColor };
            cmbAudioDevices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = labelFont, Location = new Point(430, y), Width = 250 };
            section.Controls.AddRange(new Control[] { lblSelectAudio, cmbAudioDevices });
            y += 32;

            lblDuration = new Label { Text = "Recording length (seconds)", Font = captionFont, ForeColor = textMutedColor, Location = new Point(360, y + 3), AutoSize = true, BackColor = transparentColor };
            pnlAudioDurationInput = new Panel { Location = new Point(560, y), Size = new Size(120, 26), BackColor = transparentColor };
            pnlAudioDurationInput.Controls.Add(new NumericUpDown
            {
                Minimum = 1,
                Maximum = 60,
                Value = Math.Max(1, Math.Min(60, settingsManager.LoadSettings().AudioDurationSeconds)),
                Font = labelFont,
                Width = 70
            });
            section.Controls.AddRange(new Control[] { lblDuration, pnlAudioDurationInput });
            y += 40;

            AddCheck(chkAttachOperatingSystemInfo, "Operating system", 30);
            AddCheck(chkAttachSystemHardwareInfo, "System hardware", 360);
            y += 30;
            AddCheck(chkAttachCpuMemoryInfo, "CPU and memory", 30);
            AddCheck(chkAttachStorageDrivesInfo, "Storage drives", 360);
            y += 30;
            AddCheck(chkAttachDisplayGraphicsInfo, "Display and graphics", 30);
            AddCheck(chkAttachNetworkSystemActivityInfo, "Network and system activity", 360);
            y += 36;

            section.Height = y;
            return section;
        }

        private Panel CreateStartupSection()
        {
            var section = new Panel { BackColor = transparentColor, Width = 720 };
            var header = CreateSectionHeaderWithIcon("Start-up", "Launch with Windows", "poweron", transparentColor, 14, 670);
            header.Location = new Point(ContentMargin, 10);
            chkStartOnLogin.Text = "Start Login AlertX when I sign in";
            chkStartOnLogin.Font = labelFont;
            chkStartOnLogin.ForeColor = textSecondaryColor;
            chkStartOnLogin.AutoSize = true;
            chkStartOnLogin.BackColor = transparentColor;
            chkStartOnLogin.Location = new Point(30, header.Bottom + 10);
            section.Controls.AddRange(new Control[] { header, chkStartOnLogin });
            section.Height = chkStartOnLogin.Bottom + 20;
            return section;
        }
    }
}
