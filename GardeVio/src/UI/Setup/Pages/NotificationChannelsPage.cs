using System.Drawing;
using System.Windows.Forms;
using GardeVio.UI.Controls;
using GardeVio.UI.Helpers;

namespace GardeVio.UI.Setup.Pages
{
    /// <summary>
    /// Wizard page choosing the alert channels. Email is free; WhatsApp and push notifications
    /// need Premium (or the trial) and stay locked otherwise. Next writes the choices into the
    /// shared settings, and the wizard then includes the Email Setup page only when email is on.
    /// </summary>
    public class NotificationChannelsPage : WizardPage
    {
        private ModernToggleSwitch _toggleEmail;
        private ModernToggleSwitch _toggleWhatsApp;
        private ModernToggleSwitch _togglePush;
        private Label _lblWhatsAppNote;
        private Label _lblPushNote;

        public NotificationChannelsPage()
        {
            Title = "Notification Channels";
            Description = "Choose where Login AlertX sends your alerts.";
            InitializeControls();
        }

        private void InitializeControls()
        {
            _toggleEmail = AddChannelCard("Email", "Alerts with details and attachments to your inbox.", 20, out _);
            _toggleWhatsApp = AddChannelCard("WhatsApp", "Short alert messages to your phone number.", 110, out _lblWhatsAppNote);
            _togglePush = AddChannelCard("Push Notifications", "Instant alerts on your linked phone.", 200, out _lblPushNote);
        }

        private ModernToggleSwitch AddChannelCard(string title, string subtitle, int y, out Label note)
        {
            Panel card = StyleHelper.CreateCardPanel();
            card.Location = new Point(20, y);
            card.Size = new Size(560, 76);

            card.Controls.Add(new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = ColorScheme.TextColor,
                Location = new Point(18, 14),
                AutoSize = true,
                BackColor = Color.Transparent
            });
            card.Controls.Add(new Label
            {
                Text = subtitle,
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor,
                Location = new Point(18, 40),
                AutoSize = true,
                BackColor = Color.Transparent
            });

            note = new Label
            {
                Text = "",
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.WarningColor,
                Location = new Point(360, 28),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            card.Controls.Add(note);

            var toggle = new ModernToggleSwitch { Location = new Point(490, 27) };
            card.Controls.Add(toggle);

            Controls.Add(card);
            return toggle;
        }

        public override void OnShown()
        {
            // WhatsApp and push are premium channels: without Premium or the trial their switches
            // are off and locked, whatever the settings hold.
            bool premium = LicenseManager.IsPremiumOrTrialActive();

            _toggleEmail.Checked = Settings.EnableEmailNotification;

            _toggleWhatsApp.Enabled = premium;
            _toggleWhatsApp.Checked = premium && Settings.EnableWhatsAppNotification;
            _lblWhatsAppNote.Text = premium ? "" : "🔒 Premium";

            _togglePush.Enabled = premium;
            _togglePush.Checked = premium && Settings.EnablePushNotification;
            _lblPushNote.Text = premium ? "" : "🔒 Premium";
        }

        public override void OnNext()
        {
            Settings.EnableEmailNotification = _toggleEmail.Checked;
            Settings.EnableWhatsAppNotification = _toggleWhatsApp.Checked;
            Settings.EnablePushNotification = _togglePush.Checked;
        }
    }
}
