using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GardeVio.Integrations;
using GardeVio.Services;
using GardeVio.UI.Setup.Pages;

namespace GardeVio
{
    /// <summary>
    /// The Email tab: how alerts are sent (Google sign-in with the Gmail API, or SMTP), where to,
    /// and its Save, Cancel and Test Email. Nothing typed reaches the settings before Save, so
    /// Cancel shows the saved values again.
    /// </summary>
    public partial class MainForm : Form
    {
        private void InitializeEmailPanel()
        {
            chkEmailNotification.Text = "Email alerts";
            rbAuthOAuth.Text = "Google sign-in";
            rbAuthSmtp.Text = "SMTP";
            btnGoogleSignIn.Text = "Sign in with Google";
            btnOutlookSignIn.Text = "Sign in with Outlook";
            btnGoogleSignOut.Text = "Sign out of Google";
            btnOutlookSignOut.Text = "Sign out of Outlook";
            btnSignOut.Text = "Sign out of both";
            btnSmtpGmail.Text = "Gmail";
            btnSmtpOutlook.Text = "Outlook";
            btnSmtpYahoo.Text = "Yahoo";
            btnSmtpCustom.Text = "Custom";
            btnResetSmtp = new Button { Text = "Reset" };
            chkSsl.Text = "SSL/TLS";
            txtSenderPassword.UseSystemPasswordChar = true;
            btnTestEmail.Text = "Test Email";
            btnSaveSettings.Text = "Save";
            btnCancelSettings.Text = "Cancel";

            var presets = ButtonRow(btnSmtpGmail, btnSmtpOutlook, btnSmtpYahoo, btnSmtpCustom, btnResetSmtp);
            emailButtonGroup = ButtonRow(btnTestEmail, btnSaveSettings, btnCancelSettings);

            authenticationMethodCard = EmailCard("authenticationMethodCard", "How alerts are sent",
                chkEmailNotification, rbAuthOAuth, rbAuthSmtp);
            oauthCard = EmailCard("oauthCard", "Google sign-in",
                lblAuthStatus, btnGoogleSignIn, btnGoogleSignOut, btnOutlookSignIn, btnOutlookSignOut, btnSignOut);
            smtpCard = EmailCard("smtpCard", "SMTP server",
                presets, FieldLabel("Server"), txtSmtpServer, FieldLabel("Port"), txtSmtpPort, chkSsl,
                FieldLabel("Sender email"), txtSenderEmail, FieldLabel("Password"), txtSenderPassword);
            emailCard = EmailCard("emailCard", "Alert email",
                FieldLabel("Recipient email"), txtRecipientEmail, FieldLabel("Subject"), txtEmailSubject, emailButtonGroup);
            smtpCard.Visible = false;

            var column = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = transparentColor
            };
            column.Controls.AddRange(new Control[] { authenticationMethodCard, oauthCard, smtpCard, emailCard });
            panelEmailSettings.Controls.Add(column);

            rbAuthOAuth.CheckedChanged += rbAuth_CheckedChanged;
            rbAuthSmtp.CheckedChanged += rbAuth_CheckedChanged;
            btnGoogleSignIn.Click += btnGoogleSignIn_Click;
            btnGoogleSignOut.Click += (s, e) => SignOut(google: true, outlook: false);
            btnOutlookSignOut.Click += (s, e) => SignOut(google: false, outlook: true);
            btnSignOut.Click += (s, e) => SignOut(google: true, outlook: true);
            // SSL ticked means TLS from connect (465), cleared means STARTTLS (587), as EmailSender connects.
            btnSmtpGmail.Click += (s, e) => ApplySmtpPreset("smtp.gmail.com", 465, true);
            btnSmtpOutlook.Click += (s, e) => ApplySmtpPreset("smtp-mail.outlook.com", 587, false);
            btnSmtpYahoo.Click += (s, e) => ApplySmtpPreset("smtp.mail.yahoo.com", 465, true);
            btnSmtpCustom.Click += (s, e) =>
            {
                txtSmtpServer.Clear();
                txtSmtpServer.Focus();
            };
            btnResetSmtp.Click += (s, e) =>
            {
                var defaults = settingsManager.GetDefaultSettings();
                ApplySmtpPreset(defaults.SmtpServer, defaults.SmtpPort, defaults.UseSsl);
                txtSenderEmail.Text = defaults.SenderEmail;
                txtSenderPassword.Text = defaults.SenderPassword;
            };
            // Click, unlike CheckedChanged, comes only from the user, so loading the settings keeps the stored port.
            chkSsl.Click += (s, e) => txtSmtpPort.Text = CredentialsPage.PortForSsl(txtSmtpPort.Text, chkSsl.Checked);
            btnTestEmail.Click += btnTestEmail_Click;
            btnSaveSettings.Click += btnSaveSettings_Click;
            btnCancelSettings.Click += (s, e) => LoadSettings();
        }

        private Panel EmailCard(string name, string title, params Control[] controls)
        {
            var card = new Panel
            {
                Name = name,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = surfaceColor,
                MinimumSize = new Size(700, 0),
                Margin = new Padding(20, 16, 20, 0),
                Padding = new Padding(0, 0, 20, 12)
            };
            var heading = new Label { Text = title, Font = labelFont, ForeColor = textColor };
            PlaceControls(card, new Control[] { heading }.Concat(controls).ToArray());
            return card;
        }

        private Label FieldLabel(string text) => new Label { Text = text, Font = captionFont, ForeColor = textSecondaryColor };

        private static FlowLayoutPanel ButtonRow(params Button[] buttons)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            foreach (var button in buttons) button.AutoSize = true;
            row.Controls.AddRange(buttons);
            row.Size = row.PreferredSize;
            return row;
        }

        private void rbAuth_CheckedChanged(object sender, EventArgs e)
        {
            oauthCard.Visible = rbAuthOAuth.Checked;
            smtpCard.Visible = rbAuthSmtp.Checked;
        }

        private void ApplySmtpPreset(string server, int port, bool ssl)
        {
            txtSmtpServer.Text = server;
            txtSmtpPort.Text = port.ToString();
            chkSsl.Checked = ssl;
        }

        /// <summary>Writes what the tab shows into target (the password encrypted, as LoadSettings reads it).</summary>
        private void ApplyEmailForm(AppSettings target)
        {
            target.EnableEmailNotification = chkEmailNotification.Checked;
            target.AuthMethod = rbAuthSmtp.Checked ? AuthMethod.Smtp : AuthMethod.GoogleOAuth;
            target.SmtpServer = txtSmtpServer.Text.Trim();
            // A port that does not parse, or is zero or below, leaves the stored port as it was.
            if (int.TryParse(txtSmtpPort.Text.Trim(), out int port) && port > 0)
                target.SmtpPort = port;
            target.UseSsl = chkSsl.Checked;
            target.SenderEmail = txtSenderEmail.Text.Trim();
            target.SenderPassword = string.IsNullOrEmpty(txtSenderPassword.Text) ? "" : EncryptionHelper.EncryptText(txtSenderPassword.Text);
            target.RecipientEmail = txtRecipientEmail.Text.Trim();
            target.EmailSubject = txtEmailSubject.Text;
        }

        /// <summary>The tab's values over the saved sign-in, not stored anywhere.</summary>
        private AppSettings EmailFormSettings()
        {
            var form = new AppSettings
            {
                SmtpPort = settings.SmtpPort,
                GoogleAccessToken = settings.GoogleAccessToken,
                GoogleRefreshToken = settings.GoogleRefreshToken,
                GoogleTokenExpiry = settings.GoogleTokenExpiry
            };
            ApplyEmailForm(form);
            return form;
        }

        /// <summary>The setup page's checks, then the ones SaveSettings makes: the message to show, or null.</summary>
        private string CheckEmailForm(AppSettings form)
        {
            if (form.EnableEmailNotification)
            {
                string problem = CredentialsPage.CheckEmailFields(form.AuthMethod, form.RecipientEmail, form.SenderEmail, form.SmtpServer);
                if (problem != null) return problem;
            }
            try
            {
                settingsManager.Validate(form);
                return null;
            }
            catch (ArgumentException ex)
            {
                return ex.Message;
            }
        }

        private async void btnSaveSettings_Click(object sender, EventArgs e)
        {
            string problem = CheckEmailForm(EmailFormSettings());
            if (problem != null)
            {
                MessageBox.Show(problem, "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                ApplyEmailForm(settings);
                // Writes settings.xml and the service's settings file.
                settingsManager.SaveSettings(settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save the settings: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            await NotifyServiceSettingsUpdated(Environment.UserName);
            UpdateAuthControls();
            CheckApplicationStatus();
            MessageBox.Show("Email settings saved.", "Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async void btnTestEmail_Click(object sender, EventArgs e)
        {
            var form = EmailFormSettings();
            string problem = CheckEmailForm(form);
            if (problem != null)
            {
                MessageBox.Show(problem, "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnTestEmail.Enabled = false;
            try
            {
                // The form's values are not saved yet: an EmailSender without a settings manager
                // keeps a refreshed Google token out of settings.xml, and without a window it does
                // not start a sign-in of its own.
                var testSender = new EmailSender(null, null, authenticator);
                bool ok = await testSender.SendEmail(form, new EmailContent
                {
                    Body = "<h2>🛡 Login AlertX is configured!</h2><p>This is a test alert sent from the Email settings.</p>"
                });
                if (ok)
                    MessageBox.Show("Test email sent to " + form.RecipientEmail + ".", "Test Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("Failed to send. Verify the Google sign-in or the SMTP settings (the app log says why).", "Test Email", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnTestEmail.Enabled = true;
            }
        }

        private async void btnGoogleSignIn_Click(object sender, EventArgs e)
        {
            oauthCancellationSource?.Dispose();
            oauthCancellationSource = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            btnGoogleSignIn.Enabled = false;
            lblAuthStatus.Text = "Finish signing in in the browser…";
            try
            {
                var token = await authenticator.AuthenticateAsync(OAuthProvider.Google, this, oauthCancellationSource.Token);
                if (token == null || string.IsNullOrEmpty(token.Value.AccessToken))
                {
                    MessageBox.Show("Google sign-in failed.", "Google sign-in", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                settings.GoogleAccessToken = token.Value.AccessToken;
                settings.GoogleRefreshToken = token.Value.RefreshToken;
                settings.GoogleTokenExpiry = token.Value.Expiry;
                // The account sends the alerts (EmailSender's From address).
                settings.SenderEmail = token.Value.AccountId;
                settings.AuthMethod = AuthMethod.GoogleOAuth;
                txtSenderEmail.Text = token.Value.AccountId;
                if (string.IsNullOrWhiteSpace(txtRecipientEmail.Text))
                    txtRecipientEmail.Text = token.Value.AccountId;
                await SaveSignInAsync();
            }
            catch (Exception ex)
            {
                Logger.Log("[Email] Google sign-in failed: " + ex.Message);
                MessageBox.Show("Google sign-in failed: " + ex.Message, "Google sign-in", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnGoogleSignIn.Enabled = true;
                UpdateAuthControls();
            }
        }

        private async void SignOut(bool google, bool outlook)
        {
            if (google)
            {
                try
                {
                    string token = string.IsNullOrEmpty(settings.GoogleRefreshToken) ? settings.GoogleAccessToken : settings.GoogleRefreshToken;
                    await authenticator.SignOutAsync(OAuthProvider.Google, token, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // The tokens are forgotten here even when the sign-in server could not be told.
                    Logger.Log("[Email] Google token revoke failed: " + ex.Message);
                }
                settings.GoogleAccessToken = null;
                settings.GoogleRefreshToken = null;
                settings.GoogleTokenExpiry = DateTime.MinValue;
            }
            if (outlook)
            {
                settings.OutlookAccessToken = null;
                settings.OutlookRefreshToken = null;
                settings.OutlookTokenExpiry = DateTime.MinValue;
            }
            try
            {
                await SaveSignInAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save the settings: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            UpdateAuthControls();
        }

        /// <summary>Keeps a sign-in or sign-out at once (both settings files) and tells the service.</summary>
        private async Task SaveSignInAsync()
        {
            settingsManager.SaveSettings(settings);
            await NotifyServiceSettingsUpdated(Environment.UserName);
            CheckApplicationStatus();
        }
    }
}
