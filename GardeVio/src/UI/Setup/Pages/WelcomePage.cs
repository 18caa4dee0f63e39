using System.Drawing;
using System.Windows.Forms;
using GardeVio.UI.Helpers;

namespace GardeVio.UI.Setup.Pages
{
    /// <summary>
    /// First wizard page: says what Login AlertX does and what the next steps will set up.
    /// </summary>
    public class WelcomePage : WizardPage
    {
        public WelcomePage()
        {
            Title = "Welcome to Login AlertX";
            Description = "Get alerted whenever someone signs in to this PC.";
            InitializeControls();
        }

        private void InitializeControls()
        {
            var lblIntro = new Label
            {
                Text = "Login AlertX watches the Windows accounts on this computer and notifies you of every " +
                       "sign-in, failed attempt, lock and unlock, with optional photo, screenshot and system details.",
                Location = new Point(20, 20),
                Size = new Size(720, 48),
                Font = StyleHelper.DefaultFont,
                ForeColor = ColorScheme.TextSecondaryColor,
                BackColor = Color.Transparent
            };
            Controls.Add(lblIntro);

            Controls.Add(new Label
            {
                Text = "This short setup will:",
                Location = new Point(20, 85),
                AutoSize = true,
                Font = StyleHelper.SectionSubtitleFont,
                ForeColor = ColorScheme.TextColor,
                BackColor = Color.Transparent
            });

            string[] steps =
            {
                "Choose your plan (Free, or activate Premium)",
                "Pick how you want to be notified",
                "Set up the email account that sends your alerts",
                "Select the Windows accounts to monitor"
            };

            int y = 115;
            foreach (string step in steps)
            {
                Controls.Add(new Label
                {
                    Text = "✔  " + step,
                    Location = new Point(30, y),
                    AutoSize = true,
                    Font = StyleHelper.DefaultFont,
                    ForeColor = ColorScheme.TextSecondaryColor,
                    BackColor = Color.Transparent
                });
                y += 28;
            }

            Controls.Add(new Label
            {
                Text = "You can change every choice later in Settings, or skip setup now.",
                Location = new Point(20, y + 15),
                AutoSize = true,
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor,
                BackColor = Color.Transparent
            });
        }
    }
}
