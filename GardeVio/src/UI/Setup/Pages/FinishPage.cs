using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GardeVio.UI.Helpers;

namespace GardeVio.UI.Setup.Pages
{
    /// <summary>
    /// Last wizard page: a summary of the choices made. Finish closes the wizard, after which
    /// the settings are saved and the main window opens.
    /// </summary>
    public class FinishPage : WizardPage
    {
        private Label _lblSummary;

        public FinishPage()
        {
            Title = "You're All Set";
            Description = "Login AlertX is ready to protect this PC.";
            InitializeControls();
        }

        private void InitializeControls()
        {
            Controls.Add(new Label
            {
                Text = "✅  Setup complete",
                Font = StyleHelper.SectionTitleFont,
                ForeColor = ColorScheme.SuccessColor,
                Location = new Point(20, 20),
                AutoSize = true,
                BackColor = Color.Transparent
            });

            _lblSummary = new Label
            {
                Location = new Point(22, 70),
                Size = new Size(700, 120),
                Font = StyleHelper.DefaultFont,
                ForeColor = ColorScheme.TextSecondaryColor,
                BackColor = Color.Transparent
            };
            Controls.Add(_lblSummary);

            Controls.Add(new Label
            {
                Text = "Click Finish to open Login AlertX. It keeps running in the system tray; " +
                       "every setting can be changed later from the main window.",
                Location = new Point(22, 200),
                Size = new Size(700, 40),
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor,
                BackColor = Color.Transparent
            });
        }

        public override void OnShown()
        {
            var channels = new List<string>();
            if (Settings.EnableEmailNotification) channels.Add("Email");
            if (Settings.EnableWhatsAppNotification) channels.Add("WhatsApp");
            if (Settings.EnablePushNotification) channels.Add("Push");

            string plan = LicenseManager.IsPremiumOrTrialActive() ? "Premium" : "Free";
            var lines = new List<string>
            {
                "Plan:  " + plan,
                "Alert channels:  " + (channels.Count > 0 ? string.Join(", ", channels) : "none selected")
            };
            if (Settings.EnableEmailNotification)
            {
                lines.Add("Alerts sent to:  " + (string.IsNullOrEmpty(Settings.RecipientEmail) ? "(not set)" : Settings.RecipientEmail));
                lines.Add("Sending via:  " + (Settings.AuthMethod == AuthMethod.Smtp
                    ? "SMTP " + (Settings.SmtpServer ?? "")
                    : "Google sign-in"));
            }
            _lblSummary.Text = string.Join("\n", lines);
        }
    }
}
