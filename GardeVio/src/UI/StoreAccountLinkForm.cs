using System;
using System.Drawing;
using System.Windows.Forms;
using GardeVio.UI.Helpers;

namespace GardeVio.UI
{
    /// <summary>
    /// Modal that links a Microsoft Store purchase to the user's licence account: it asks for the
    /// account email and sends it with the Store receipt through LicenseManager.LinkStoreAccountAsync.
    /// Closes with OK once the server accepts the link; "Later" closes it with Cancel.
    /// </summary>
    public class StoreAccountLinkForm : Form
    {
        private TextBox _txtEmail;
        private Button _btnLink;
        private Button _btnLater;
        private Label _lblStatus;

        public StoreAccountLinkForm()
        {
            Text = "Link Store Purchase";
            Size = new Size(500, 330);
            MaximizeBox = false;
            MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = ColorScheme.BackgroundColor;
            Font = StyleHelper.DefaultFont;

            BuildUI();
        }

        private void BuildUI()
        {
            var lblTitle = new Label
            {
                Text = "Link your Store purchase",
                Location = new Point(30, 24),
                Size = new Size(440, 30),
                Font = StyleHelper.SectionTitleFont,
                ForeColor = ColorScheme.TextColor
            };

            var lblSub = new Label
            {
                Text = "Enter the email of your Login AlertX account to link your Microsoft Store " +
                       "subscription to it.",
                Location = new Point(30, 60),
                Size = new Size(440, 42),
                Font = StyleHelper.DefaultFont,
                ForeColor = ColorScheme.TextSecondaryColor
            };

            var card = StyleHelper.CreateCardPanel();
            card.Location = new Point(28, 112);
            card.Size = new Size(444, 130);

            var lblEmail = new Label
            {
                Text = "Account Email:",
                Location = new Point(20, 16),
                AutoSize = true,
                ForeColor = ColorScheme.TextSecondaryColor,
                Font = StyleHelper.LabelFont
            };

            _txtEmail = ControlExtensions.CreateModernTextBox(new Point(20, 38), new Size(404, 35), false);
            _txtEmail.Text = LicenseManager.GetLicenseEmail() ?? "";
            _txtEmail.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; BtnLink_Click(this, EventArgs.Empty); } };

            _btnLink = ControlExtensions.CreateModernButton("Link Account", ColorScheme.PrimaryColor, new Point(20, 84), 130);
            _btnLink.Click += BtnLink_Click;

            _btnLater = ControlExtensions.CreateModernButton("Later", ColorScheme.SecondaryColor, new Point(160, 84), 100);
            _btnLater.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            _lblStatus = new Label
            {
                Location = new Point(30, 250),
                Size = new Size(440, 38),
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor,
                Text = ""
            };

            card.Controls.Add(lblEmail);
            card.Controls.Add((Control)_txtEmail.Tag);
            card.Controls.Add(_btnLink);
            card.Controls.Add(_btnLater);

            Controls.Add(lblTitle);
            Controls.Add(lblSub);
            Controls.Add(card);
            Controls.Add(_lblStatus);

            ActiveControl = _txtEmail;
        }

        private async void BtnLink_Click(object sender, EventArgs e)
        {
            string email = _txtEmail.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                SetStatus("Please enter your account email.", ColorScheme.DangerColor);
                return;
            }

            _btnLink.Enabled = false;
            SetStatus("Linking...", ColorScheme.TextMutedColor);
            try
            {
                var (success, error) = await LicenseManager.LinkStoreAccountAsync(email);
                if (success)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                SetStatus(error ?? "Linking failed. Please try again.", ColorScheme.DangerColor);
            }
            catch (Exception ex)
            {
                SetStatus("Linking failed: " + ex.Message, ColorScheme.DangerColor);
            }
            _btnLink.Enabled = true;
        }

        private void SetStatus(string text, Color color)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => SetStatus(text, color)));
                return;
            }
            _lblStatus.Text = text;
            _lblStatus.ForeColor = color;
        }
    }
}
