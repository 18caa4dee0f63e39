using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using GardeVio.Services;
using GardeVio.UI;

namespace GardeVio
{
    /// <summary>
    /// The WhatsApp and Push tab: the WhatsApp number and the channel toggles (premium), the
    /// credits left, and the phones linked for push alerts by QR code (QrLinkingService, with the
    /// key KeyManager keeps travelling inside the code).
    /// </summary>
    public partial class MainForm : Form
    {
        private readonly QrLinkingService qrLinkingService = new QrLinkingService();
        private Panel whatsAppCreditsCard;
        private Button btnSaveWhatsApp;
        private Button btnCancelWhatsApp;
        private Label lblWhatsAppSaveStatus;
        private Button btnLinkPhone;
        private PictureBox picQrCode;
        private Label lblQrStatus;
        private System.Windows.Forms.Timer qrPollTimer;
        private string qrSessionId;
        private DateTime qrSessionStartedUtc;
        private bool qrPolling;

        private static readonly TimeSpan QrSessionLifetime = TimeSpan.FromMinutes(5);

        private void InitializeWhatsAppPanel()
        {
            // RefreshAdminMode looks up the channel cards by these names.
            var configPanel = new Panel { Name = "configPanel", Dock = DockStyle.Fill, AutoScroll = true, BackColor = transparentColor };

            var header = CreateContentHeaderPanel(new Point(10, 10), new Size(710, 80), "message",
                "WhatsApp & Push", new Point(95, 15), successColor,
                "Alerts on your phone by WhatsApp message and push notification", new Point(95, 45), true, true);

            var whatsAppConfigCard = CreateModernCard(new Point(10, 110), new Size(710, 160), "💬  WhatsApp", true);
            whatsAppConfigCard.Name = "whatsAppConfigCard";
            chkWhatsAppNotification.Text = "Send login alerts by WhatsApp";
            chkWhatsAppNotification.Font = labelFont;
            chkWhatsAppNotification.ForeColor = textSecondaryColor;
            chkWhatsAppNotification.AutoSize = true;
            chkWhatsAppNotification.BackColor = transparentColor;
            chkWhatsAppNotification.Location = new Point(20, 46);
            txtRecipientNumber.Font = inputFont;
            txtRecipientNumber.Width = 260;
            AddFormField(whatsAppConfigCard, "Phone number", txtRecipientNumber, new Point(20, 76));
            whatsAppConfigCard.Controls.Add(new Label
            {
                Text = "With the country code, e.g. +44 7700 900123",
                Font = captionFont,
                ForeColor = textMutedColor,
                Location = new Point(410, 84),
                AutoSize = true,
                BackColor = transparentColor
            });
            lblPremiumOnly.Font = captionFont;
            lblPremiumOnly.AutoSize = true;
            lblPremiumOnly.BackColor = transparentColor;
            lblPremiumOnly.Location = new Point(20, 122);
            whatsAppConfigCard.Controls.AddRange(new Control[] { chkWhatsAppNotification, lblPremiumOnly });

            var pushConfigCard = CreateModernCard(new Point(10, whatsAppConfigCard.Bottom + 16), new Size(710, 340), "📱  Push notifications", true);
            pushConfigCard.Name = "pushConfigCard";
            chkPushNotification.Text = "Send login alerts to my linked phones";
            chkPushNotification.Font = labelFont;
            chkPushNotification.ForeColor = textSecondaryColor;
            chkPushNotification.AutoSize = true;
            chkPushNotification.BackColor = transparentColor;
            chkPushNotification.Location = new Point(20, 46);

            lblLinkedDeviceCount = new Label { Font = _navBoldFont, ForeColor = textColor, Location = new Point(20, 84), AutoSize = true, BackColor = transparentColor };
            btnLinkPhone = CreateModernButton("Link a phone", primaryColor, 140);
            btnLinkPhone.Location = new Point(550, 76);
            btnLinkPhone.Click += btnLinkPhone_Click;

            picQrCode = new PictureBox { Location = new Point(20, 120), Size = new Size(200, 200), SizeMode = PictureBoxSizeMode.Zoom, BackColor = whiteColor, Visible = false };
            lblQrStatus = new Label { Font = captionFont, ForeColor = textMutedColor, Location = new Point(240, 120), Size = new Size(450, 36), BackColor = transparentColor };
            pnlLinkedDevicesList = new FlowLayoutPanel
            {
                Location = new Point(240, 160),
                Size = new Size(450, 160),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = transparentColor
            };
            pushConfigCard.Controls.AddRange(new Control[] { chkPushNotification, lblLinkedDeviceCount, btnLinkPhone, picQrCode, lblQrStatus, pnlLinkedDevicesList });

            btnSaveWhatsApp = CreateModernButton("Save", primaryColor, 110);
            btnSaveWhatsApp.Location = new Point(10, pushConfigCard.Bottom + 16);
            btnSaveWhatsApp.Click += btnSaveWhatsApp_Click;
            btnCancelWhatsApp = CreateModernButton("Cancel", secondaryColor, 110);
            btnCancelWhatsApp.Location = new Point(btnSaveWhatsApp.Right + 10, btnSaveWhatsApp.Top);
            btnCancelWhatsApp.Click += (s, e) => LoadWhatsAppSettings();
            lblWhatsAppSaveStatus = new Label { Font = labelFont, Location = new Point(btnCancelWhatsApp.Right + 16, btnSaveWhatsApp.Top + 9), AutoSize = true, BackColor = transparentColor };

            configPanel.Controls.AddRange(new Control[] { header, whatsAppConfigCard, pushConfigCard, btnSaveWhatsApp, btnCancelWhatsApp, lblWhatsAppSaveStatus });
            panelWhatsAppSettings.Controls.Add(configPanel);
            RefreshWhatsAppCredits();

            qrPollTimer = new System.Windows.Forms.Timer(components) { Interval = 2000 };
            qrPollTimer.Tick += async (s, e) => await PollQrSessionAsync();

            // Each time the tab opens (it is the first one shown) it shows the credits and linked
            // phones as they are now.
            panelWhatsAppSettings.VisibleChanged += async (s, e) => await RefreshWhatsAppTabAsync();
            Shown += async (s, e) => await RefreshWhatsAppTabAsync();
        }

        private async Task RefreshWhatsAppTabAsync()
        {
            if (!panelWhatsAppSettings.Visible) return;
            RefreshWhatsAppCredits();
            await RefreshLinkedDevicesAsync();
        }

        /// <summary>The credits card under the buttons, rebuilt for the licence in force now.</summary>
        private void RefreshWhatsAppCredits()
        {
            var configPanel = btnSaveWhatsApp.Parent;
            if (whatsAppCreditsCard != null)
            {
                configPanel.Controls.Remove(whatsAppCreditsCard);
                whatsAppCreditsCard.Dispose();
            }
            bool premium = LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
            whatsAppCreditsCard = CreateNotificationCreditsCard(btnSaveWhatsApp.Bottom + 20, premium, 710);
            whatsAppCreditsCard.Left = 10;
            configPanel.Controls.Add(whatsAppCreditsCard);
        }

        /// <summary>The stored number and toggles back in the tab (Cancel).</summary>
        private void LoadWhatsAppSettings()
        {
            var stored = settingsManager.LoadSettings();
            txtRecipientNumber.Text = stored.RecipientNumber;
            if (chkWhatsAppNotification.Enabled) chkWhatsAppNotification.Checked = stored.EnableWhatsAppNotification;
            if (chkPushNotification.Enabled) chkPushNotification.Checked = stored.EnablePushNotification;
            lblWhatsAppSaveStatus.Text = "";
        }

        private void btnSaveWhatsApp_Click(object sender, EventArgs e)
        {
            string number = txtRecipientNumber.Text.Trim();
            if (chkWhatsAppNotification.Checked && number.Length == 0)
            {
                ShowWhatsAppSaveStatus("Please enter the phone number WhatsApp alerts go to.", dangerColor);
                return;
            }

            var stored = settingsManager.LoadSettings();
            foreach (var target in new[] { stored, settings })
            {
                target.RecipientNumber = number;
                target.EnableWhatsAppNotification = chkWhatsAppNotification.Checked;
                target.EnablePushNotification = chkPushNotification.Checked;
            }
            if (SaveAndNotifyService(stored))
                ShowWhatsAppSaveStatus("✓ Saved", successColor);
            else
                ShowWhatsAppSaveStatus("Could not save the settings; see the log.", dangerColor);
        }

        private void ShowWhatsAppSaveStatus(string text, Color color)
        {
            lblWhatsAppSaveStatus.Text = text;
            lblWhatsAppSaveStatus.ForeColor = color;
        }

        /// <summary>The email the licence (or the Store account link) is under: the phones are linked to it.</summary>
        private static string GetLinkingEmail()
        {
            string email = LicenseManager.GetLicenseEmail();
            return string.IsNullOrEmpty(email) ? LicenseManager.GetStoredEmail() : email;
        }

        private async Task RefreshLinkedDevicesAsync()
        {
            bool premium = LicenseManager.IsPremiumActive();
            btnLinkPhone.Enabled = premium && !qrPolling;
            pnlLinkedDevicesList.Controls.Clear();
            string email = GetLinkingEmail();
            if (!premium)
            {
                lblLinkedDeviceCount.Text = "🔒  Linking phones needs Premium";
                return;
            }
            if (string.IsNullOrEmpty(email))
            {
                lblLinkedDeviceCount.Text = "No account email: link your licence email first (License tab).";
                btnLinkPhone.Enabled = false;
                return;
            }

            string serialKey = LicenseManager.GetSerialKey();
            var (count, max) = await qrLinkingService.GetLinkedDeviceCountAsync(email, serialKey);
            var devices = await qrLinkingService.GetLinkedDevicesAsync(email, serialKey);
            if (IsDisposed) return;

            lblLinkedDeviceCount.Text = $"{count} of {max} phones linked";
            pnlLinkedDevicesList.Controls.Clear();
            foreach (var device in devices)
            {
                var row = new Panel { Size = new Size(420, 40), BackColor = transparentColor, Margin = new Padding(0, 0, 0, 4) };
                row.Controls.Add(new Label
                {
                    Text = $"📱 {device.DeviceName}   ·   linked {device.CreatedAt}",
                    Font = labelFont,
                    ForeColor = textSecondaryColor,
                    Location = new Point(0, 10),
                    AutoSize = true,
                    BackColor = transparentColor,
                    UseMnemonic = false
                });
                var unlink = CreateModernButton("Unlink", dangerColor, 80);
                unlink.Location = new Point(330, 2);
                string token = device.FcmToken;
                unlink.Click += async (s, e) =>
                {
                    unlink.Enabled = false;
                    bool ok = await qrLinkingService.DelinkDeviceAsync(email, token);
                    if (IsDisposed) return;
                    lblQrStatus.Text = ok ? $"{device.DeviceName} was unlinked." : "Could not unlink the phone. Please try again.";
                    await RefreshLinkedDevicesAsync();
                };
                row.Controls.Add(unlink);
                pnlLinkedDevicesList.Controls.Add(row);
            }
        }

        private async void btnLinkPhone_Click(object sender, EventArgs e)
        {
            string email = GetLinkingEmail();
            if (!LicenseManager.IsPremiumActive() || string.IsNullOrEmpty(email)) return;

            btnLinkPhone.Enabled = false;
            lblQrStatus.ForeColor = textMutedColor;
            lblQrStatus.Text = "Preparing the code…";
            var session = await qrLinkingService.InitSessionAsync(email, Environment.MachineName);
            if (IsDisposed) return;
            if (!session.Success)
            {
                lblQrStatus.ForeColor = dangerColor;
                lblQrStatus.Text = session.LimitReached ? session.Message : "Could not start linking: " + session.Message;
                btnLinkPhone.Enabled = true;
                return;
            }

            // The phone decrypts what it is sent with this key; one key per user, made once.
            string aesKey = KeyManager.GetKey();
            if (string.IsNullOrEmpty(aesKey))
            {
                aesKey = qrLinkingService.GenerateAesKey();
                KeyManager.SaveKey(aesKey);
            }

            picQrCode.Image?.Dispose();
            picQrCode.Image = qrLinkingService.GenerateQrCode(email, aesKey, session.SessionId);
            picQrCode.Visible = true;
            lblQrStatus.Text = "Scan this code with the Login AlertX app on your phone.";
            qrSessionId = session.SessionId;
            qrSessionStartedUtc = DateTime.UtcNow;
            qrPolling = true;
            qrPollTimer.Start();
        }

        /// <summary>Asks the backend whether a phone has used the shown code, until it has or the code is too old.</summary>
        private async Task PollQrSessionAsync()
        {
            if (!qrPolling || qrSessionId == null) return;
            qrPollTimer.Stop();
            var (status, deviceName) = await qrLinkingService.CheckSessionStatusAsync(qrSessionId);
            if (IsDisposed) return;

            bool expired = DateTime.UtcNow - qrSessionStartedUtc > QrSessionLifetime;
            if (status == "linked")
            {
                EndQrSession();
                lblQrStatus.ForeColor = successColor;
                lblQrStatus.Text = $"✓ {deviceName} is linked.";
                await RefreshLinkedDevicesAsync();
            }
            else if (expired || (status != "pending" && status != "error"))
            {
                EndQrSession();
                lblQrStatus.ForeColor = warningColor;
                lblQrStatus.Text = "The code has expired. Press \"Link a phone\" for a new one.";
            }
            else
            {
                qrPollTimer.Start();
            }
        }

        private void EndQrSession()
        {
            qrPolling = false;
            qrSessionId = null;
            picQrCode.Visible = false;
            btnLinkPhone.Enabled = LicenseManager.IsPremiumActive();
        }
    }
}
