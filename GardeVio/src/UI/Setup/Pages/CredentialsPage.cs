using System;
using System.Drawing;
using System.Windows.Forms;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using GardeVio.Services;
using GardeVio.Contracts;
using GardeVio.Integrations;
using GardeVio.UI.Helpers;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace GardeVio.UI.Setup.Pages
{
    public class CredentialsPage : WizardPage
    {
        private Panel cardOAuth, cardSmtp;
        private Label lblOAuthTitle, lblSmtpTitle;
        private Label lblOAuthSubtitle, lblSmtpSubtitle;

        // Config Section
        private Panel pnlConfigContainer;
        private Panel pnlOAuthParams;
        private Panel pnlSmtpParams;

        private Button btnSignIn;
        private Label lblOAuthStatus;

        private Label lblEmail;
        private TextBox txtEmail;
        private Label lblPassword;
        private TextBox txtPassword;
        private Label lblSmtpServer;
        private TextBox txtSmtpServer;
        private Label lblPort;
        private TextBox txtPort;
        private CheckBox chkSsl;

        private Label lblRecipientEmail;
        private TextBox txtRecipientEmail;
        private Button btnTestEmail;
        private Label lblTestStatus;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, [MarshalAs(UnmanagedType.LPWStr)] string lParam);

        private const int EM_SETCUEBANNER = 0x1501;

        private Color selectedBorderColor = ColorScheme.PrimaryColor;
        private Color unselectedBorderColor = ColorScheme.BorderColor;
        private Color cardBackColor = Color.Transparent;
        private Color textColor = ColorScheme.TextColor;
        private Color secondaryTextColor = ColorScheme.TextSecondaryColor;

        public CredentialsPage()
        {
            Title = "Email Configuration";
            Description = "Choose how Login AlertX sends email alerts.";
            AutoScroll = true;
            InitializeControls();
        }

        private void SetPlaceholder(TextBox textBox, string placeholder)
        {
            // EM_SETCUEBANNER shows grey hint text while the box is empty. Reading Handle forces
            // the native window to be created, so this works even before the page is shown.
            // Where user32 is absent (Mono), the box simply shows no hint.
            try { SendMessage(textBox.Handle, EM_SETCUEBANNER, 0, placeholder); }
            catch (DllNotFoundException) { }
        }

        private void InitializeControls()
        {
            // CARDS
            cardOAuth = CreateSelectionCard("OAuth (Secure)", "Login with Google", new Point(20, 20), () => SelectMethod(AuthMethod.GoogleOAuth));
            cardSmtp = CreateSelectionCard("SMTP (Custom)", "Use your own server", new Point(260, 20), () => SelectMethod(AuthMethod.Smtp));

            // --- Configuration Area ---
            pnlConfigContainer = new Panel { Location = new Point(20, 110), Size = new Size(460, 220) };
            {
                // --- OAuth Params ---
                pnlOAuthParams = new Panel { Dock = DockStyle.Fill, Visible = false };

                Label lblOAuthDesc = new Label
                {
                    Text = "Sign in with Google to securely authorize email sending.\nNo password is stored.",
                    Location = new Point(0, 10),
                    AutoSize = true,
                    ForeColor = secondaryTextColor,
                    Font = StyleHelper.DefaultFont
                };

                btnSignIn = ControlExtensions.CreateModernButton("Sign in with Google", Color.FromArgb(66, 133, 244), new Point(0, 60), 200, "🌐");
                btnSignIn.Click += BtnSignIn_Click;

                lblOAuthStatus = new Label
                {
                    Text = "Not signed in",
                    Location = new Point(210, 70),
                    AutoSize = true,
                    ForeColor = secondaryTextColor,
                    Font = StyleHelper.DefaultFont
                };

                pnlOAuthParams.Controls.Add(lblOAuthDesc);
                pnlOAuthParams.Controls.Add(btnSignIn);
                pnlOAuthParams.Controls.Add(lblOAuthStatus);

                // --- SMTP Params ---
                pnlSmtpParams = new Panel { Dock = DockStyle.Fill, Visible = false };

                lblSmtpServer = CreateLabel("SMTP Server", new Point(0, 0));
                txtSmtpServer = CreateTextBox(new Point(0, 25), 200);
                txtSmtpServer.Text = "smtp.gmail.com";

                lblPort = CreateLabel("Port", new Point(220, 0));
                txtPort = CreateTextBox(new Point(220, 25), 80);
                txtPort.Text = "587";

                chkSsl = ControlExtensions.CreateModernCheckBox("SSL/TLS", new Point(320, 27), true);
                chkSsl.CheckedChanged += ChkSsl_CheckedChanged;

                lblEmail = CreateLabel("Sender Email", new Point(0, 65));
                txtEmail = CreateTextBox(new Point(0, 90), 400);

                lblPassword = CreateLabel("App Password", new Point(0, 130));
                txtPassword = CreateTextBox(new Point(0, 155), 400, isPassword: true);

                // Show placeholder only when field is truly blank (not a stored-secret indicator)
                SetPlaceholder(txtPassword, "Leave empty if unchanged");

                // Soft hint for Gmail users — uses a tooltip, no paint override
                var pwdTooltip = new System.Windows.Forms.ToolTip { InitialDelay = 300, AutoPopDelay = 6000 };
                // The tooltip goes on the Tag control because CreateModernTextBox stores the
                // hosting control there; the inner TextBox is not what gets added to the panel, so
                // a tooltip on it would not show over the visible frame.
                pwdTooltip.SetToolTip((Control)txtPassword.Tag,
                    "Gmail users: go to myaccount.google.com → Security → App Passwords");


                pnlSmtpParams.Controls.Add(lblSmtpServer);
                // Every modern text box is added through its Tag host, never directly; adding the
                // TextBox itself would pull it out of its styled frame.
                pnlSmtpParams.Controls.Add((Control)txtSmtpServer.Tag);
                pnlSmtpParams.Controls.Add(lblPort);
                pnlSmtpParams.Controls.Add((Control)txtPort.Tag);
                pnlSmtpParams.Controls.Add(chkSsl);
                pnlSmtpParams.Controls.Add(lblEmail);
                pnlSmtpParams.Controls.Add((Control)txtEmail.Tag);
                pnlSmtpParams.Controls.Add(lblPassword);
                pnlSmtpParams.Controls.Add((Control)txtPassword.Tag);
            }

            pnlConfigContainer.Controls.Add(pnlOAuthParams);
            pnlConfigContainer.Controls.Add(pnlSmtpParams);

            // TEST EMAIL SECTION
            lblRecipientEmail = CreateLabel("Receiver Email (Where alerts are sent)", new Point(20, 320));
            lblRecipientEmail.AutoSize = true;
            lblRecipientEmail.Font = StyleHelper.LabelFont;
            lblRecipientEmail.ForeColor = textColor;

            txtRecipientEmail = CreateTextBox(new Point(20, 345), 290);
            SetPlaceholder(txtRecipientEmail, "e.g. alerts@domain.com");

            btnTestEmail = ControlExtensions.CreateModernButton("Send Test Email  ✉", ColorScheme.InfoColor, new Point(320, 345), 140);
            btnTestEmail.Height = 35;
            StyleHelper.ApplyPrimaryButtonStyle(btnTestEmail);
            btnTestEmail.BackColor = ColorScheme.InfoColor; // Override the primary color
            btnTestEmail.Click += async (s, e) => await SendTestEmailAsync();

            lblTestStatus = new Label
            {
                Location = new Point(20, 390),
                AutoSize = true,
                Font = StyleHelper.DefaultFont,
                ForeColor = ColorScheme.TextMutedColor,
                BackColor = Color.Transparent,
                Text = ""
            };

            Controls.Add(cardOAuth);
            Controls.Add(cardSmtp);
            Controls.Add(pnlConfigContainer);
            Controls.Add(lblRecipientEmail);
            // The recipient box is likewise added through its Tag host, and SelectMethod moves
            // that host rather than the TextBox.
            Controls.Add((Control)txtRecipientEmail.Tag);
            Controls.Add(btnTestEmail);
            Controls.Add(lblTestStatus);
        }

        private void ChkSsl_CheckedChanged(object? sender, EventArgs e)
        {
            txtPort.Text = PortForSsl(txtPort.Text, chkSsl.Checked);
        }

        /// <summary>The port to show once SSL is ticked or cleared (the main window's Email tab uses it too).</summary>
        internal static string PortForSsl(string port, bool ssl)
        {
            // Auto-set common ports when user toggles SSL
            if (ssl)
            {
                // Only the usual defaults are swapped, so a custom port the user typed is left
                // alone. For example, 587 becomes 465 when SSL is ticked and 465 goes back to 587
                // when it is cleared; 2525 stays as it is.
                if (port == "587" || port == "25")
                    return "465";
            }
            else
            {
                if (port == "465")
                    return "587";
            }
            return port;
        }

        private Panel CreateSelectionCard(string title, string subtitle, Point loc, Action onClick)
        {
            Panel card = new Panel
            {
                Location = loc,
                Size = new Size(220, 80),
                BackColor = cardBackColor,
                Cursor = Cursors.Hand,
                Padding = new Padding(10)
            };

            card.Paint += (s, e) =>
            {
                Panel? pnl = s as Panel;
                // Selection comes from Settings.AuthMethod, not from a field on the card, so any
                // change of method must call Invalidate on both cards for the highlight to follow.
                bool isSelected = (pnl == cardOAuth && Settings.AuthMethod == AuthMethod.GoogleOAuth) ||
                                 (pnl == cardSmtp && Settings.AuthMethod == AuthMethod.Smtp);

                Color borderCol = isSelected ? selectedBorderColor : unselectedBorderColor;
                Color bgCol = isSelected ? ColorScheme.PrimaryColor : ColorScheme.SurfaceColor;

                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                // Clear background to match parent (since we use rounded corners)
                Color parentBack = pnl?.Parent?.BackColor ?? ColorScheme.SurfaceColor;
                // A Transparent parent would clear to a transparent colour and leave dark corners
                // outside the rounded shape, so the clear colour is taken from one level further
                // up.
                if (parentBack == Color.Transparent) // Walk up if parent is transparent
                {
                    if (pnl?.Parent?.Parent != null) parentBack = pnl.Parent.Parent.BackColor;
                }
                e.Graphics.Clear(parentBack);

                // Rounded Rect Fill
                using (SolidBrush brush = new SolidBrush(bgCol))
                {
                    // The rectangle is one pixel smaller than the panel so the right and bottom
                    // edges of the border are drawn inside the client area.
                    e.Graphics.FillRoundedRectangle(brush, new Rectangle(0, 0, pnl.Width - 1, pnl.Height - 1), 8);
                }

                // Rounded Border
                using (Pen borderPen = new Pen(borderCol, isSelected ? 2 : 1))
                {
                    e.Graphics.DrawRoundedRectangle(borderPen, new Rectangle(0, 0, pnl.Width - 1, pnl.Height - 1), 8);
                }

                // Text Colors
                Color titleCol = isSelected ? ColorScheme.TextOnPrimaryColor : this.textColor;
                // Alpha 220 gives a slightly faded white subtitle on the primary-colour fill of a
                // selected card.
                Color subCol = isSelected ? Color.FromArgb(220, Color.White) : this.secondaryTextColor;

                using (SolidBrush tBrush = new SolidBrush(titleCol))
                    e.Graphics.DrawString(title, StyleHelper.SectionSubtitleFont, tBrush, 14, 16);

                using (SolidBrush sBrush = new SolidBrush(subCol))
                    e.Graphics.DrawString(subtitle, StyleHelper.CaptionFont, sBrush, 14, 42);
            };

            // Only clicks on the card panel itself are handled; the text is painted rather than
            // placed in child labels, so the whole card area takes the click.
            card.Click += (s, e) => onClick?.Invoke();

            return card;
        }

        private Label CreateLabel(string text, Point loc)
        {
            return new Label
            {
                Text = text,
                Location = loc,
                AutoSize = true,
                Font = StyleHelper.DefaultFont,
                ForeColor = this.textColor
            };
        }

        private TextBox CreateTextBox(Point loc, int width, bool isPassword = false)
        {
            return ControlExtensions.CreateModernTextBox(loc, new Size(width, 35), isPassword);
        }

        private void SelectMethod(AuthMethod method)
        {
            Settings.AuthMethod = method;

            // Toggle Params
            if (method == AuthMethod.GoogleOAuth)
            {
                pnlOAuthParams.Visible = true;
                pnlSmtpParams.Visible = false;
                // The OAuth panel is shorter, so the recipient row moves up by 80 pixels (from 365
                // to 285) to close the gap. These positions must stay in step with the container
                // heights 140 and 220.
                pnlConfigContainer.Height = 140;

                // Fix Recipient & Test Position
                lblRecipientEmail.Location = new Point(20, 260);
                if (txtRecipientEmail.Tag is Control recipientHost)
                    recipientHost.Location = new Point(20, 285);

                btnTestEmail.Location = new Point(320, 285);
                lblTestStatus.Location = new Point(20, 330);
            }
            else
            {
                pnlOAuthParams.Visible = false;
                pnlSmtpParams.Visible = true;
                pnlConfigContainer.Height = 220;

                // Fix Recipient & Test Position
                lblRecipientEmail.Location = new Point(20, 340);
                if (txtRecipientEmail.Tag is Control recipientHost)
                    recipientHost.Location = new Point(20, 365);

                btnTestEmail.Location = new Point(320, 365);
                lblTestStatus.Location = new Point(20, 410);
            }

            // Both cards are repainted because each one reads Settings.AuthMethod in Paint to
            // decide whether it is highlighted.
            cardOAuth.Invalidate();
            cardSmtp.Invalidate();
        }

        public override void OnShown()
        {
            // Default RecipientEmail
            if (!string.IsNullOrEmpty(Settings.RecipientEmail))
                txtRecipientEmail.Text = Settings.RecipientEmail;

            // Selecting a method here also lays out the recipient row; the SMTP fields are filled
            // only after that, and only when a stored value exists, so the defaults 587 and
            // smtp.gmail.com stay otherwise.
            if (Settings.AuthMethod == AuthMethod.Smtp)
            {
                SelectMethod(AuthMethod.Smtp);

                // Populate SMTP fields if they exist
                if (!string.IsNullOrEmpty(Settings.SenderEmail))
                    txtEmail.Text = Settings.SenderEmail;

                if (!string.IsNullOrEmpty(Settings.SmtpServer))
                    txtSmtpServer.Text = Settings.SmtpServer;

                // Setting Checked fires ChkSsl_CheckedChanged, which may rewrite the port shown,
                // so it comes before the stored port is loaded.
                chkSsl.Checked = Settings.UseSsl;

                if (Settings.SmtpPort > 0)
                    txtPort.Text = Settings.SmtpPort.ToString();
            }
            else
            {
                SelectMethod(AuthMethod.GoogleOAuth);
                CheckOAuthStatus();
            }
        }

        private void CheckOAuthStatus()
        {
            // Basic check if token exists
            if (!string.IsNullOrEmpty(Settings.GoogleAccessToken))
            {
                lblOAuthStatus.Text = "Signed in ✓";
                lblOAuthStatus.ForeColor = ColorScheme.SuccessColor;
                btnSignIn.Text = "Switch Account";
            }
            else
            {
                lblOAuthStatus.Text = "Not signed in";
                lblOAuthStatus.ForeColor = secondaryTextColor;
                btnSignIn.Text = "Sign in with Google";
            }
        }


        /// <summary>
        /// This is async void as an event handler; every exception is caught below so none escapes
        /// to the message loop, and the button is enabled again in finally.
        /// </summary>
        private async void BtnSignIn_Click(object? sender, EventArgs e)
        {
            btnSignIn.Enabled = false;
            lblOAuthStatus.Text = "Launching browser...";
            lblOAuthStatus.ForeColor = ColorScheme.PrimaryColor;

            try
            {
                var authenticator = new Authenticator();
                // Run on UI thread but await
                var token = await authenticator.AuthenticateAsync(OAuthProvider.Google, this.FindForm(), System.Threading.CancellationToken.None);

                // A null token or an empty access token counts as failure, and no settings are
                // changed in that case.
                if (token != null && !string.IsNullOrEmpty(token.Value.AccessToken))
                {
                    lblOAuthStatus.Text = "Signed in successfully!";
                    lblOAuthStatus.ForeColor = ColorScheme.SuccessColor;

                    // Store the email from the token so EmailSender knows the From address
                    Settings.SenderEmail = token.Value.AccountId;

                    // Auto-fill recipient if empty
                    if (string.IsNullOrEmpty(txtRecipientEmail.Text))
                        txtRecipientEmail.Text = token.Value.AccountId;

                    Settings.GoogleAccessToken = token.Value.AccessToken;
                    Settings.GoogleRefreshToken = token.Value.RefreshToken;
                    Settings.GoogleTokenExpiry = token.Value.Expiry;
                    Settings.AuthMethod = AuthMethod.GoogleOAuth; // Ensure this is set
                }
                else
                {
                    lblOAuthStatus.Text = "Authentication failed.";
                    lblOAuthStatus.ForeColor = ColorScheme.DangerColor;
                }
            }
            catch (Exception ex)
            {
                lblOAuthStatus.Text = "Error: " + ex.Message;
                lblOAuthStatus.ForeColor = ColorScheme.DangerColor;
            }
            finally
            {
                btnSignIn.Enabled = true;
            }
        }

        public override bool ValidatePage()
        {
            // With email notifications off, nothing on this page is required and the page always
            // passes.
            if (!Settings.EnableEmailNotification)
                return true;

            string problem = CheckEmailFields(Settings.AuthMethod, txtRecipientEmail.Text, txtEmail.Text, txtSmtpServer.Text);
            if (problem != null)
            {
                MessageBox.Show(problem, "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (Settings.AuthMethod != AuthMethod.Smtp) // OAuth
            {
                // Check if signed in
                if (string.IsNullOrEmpty(Settings.GoogleAccessToken))
                {
                    var result = MessageBox.Show("You have not signed in with Google.\nEmail alerts will not work.\n\nContinue anyway?",
                        "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (result == DialogResult.No) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The page's checks of the email fields (the main window's Email tab makes them too):
        /// the message to show, or null when they pass.
        /// </summary>
        internal static string CheckEmailFields(AuthMethod method, string recipient, string sender, string server)
        {
            if (string.IsNullOrWhiteSpace(recipient))
                return "Please enter a receiver email address.";

            if (method == AuthMethod.Smtp)
            {
                if (string.IsNullOrWhiteSpace(sender))
                    return "Please enter a sender email address.";

                if (string.IsNullOrWhiteSpace(server))
                    return "Please enter an SMTP server.";
            }
            return null;
        }

        public override void OnNext()
        {
            if (!string.IsNullOrWhiteSpace(txtRecipientEmail.Text))
                Settings.RecipientEmail = txtRecipientEmail.Text.Trim();

            // The SMTP fields, hidden in OAuth mode, are taken only in SMTP mode: in OAuth mode
            // the sender is the signed-in account.
            if (Settings.AuthMethod == AuthMethod.Smtp && !string.IsNullOrWhiteSpace(txtEmail.Text))
                Settings.SenderEmail = txtEmail.Text.Trim();

            if (Settings.AuthMethod == AuthMethod.Smtp && !string.IsNullOrWhiteSpace(txtSmtpServer.Text))
                Settings.SmtpServer = txtSmtpServer.Text.Trim();

            // A port that does not parse, or is zero or below, leaves the stored port as it was.
            if (int.TryParse(txtPort.Text, out int p) && p > 0)
                Settings.SmtpPort = p;

            Settings.UseSsl = chkSsl.Checked;

            // An empty password box keeps the stored encrypted password, matching the hint text in
            // the box.
            if (!string.IsNullOrEmpty(txtPassword.Text))
            {
                // Always encrypt before storing — never persist plaintext
                Settings.SenderPassword = EncryptionHelper.EncryptText(txtPassword.Text);
            }

            // If user explicitly entered SMTP details but didn't authenticate OAuth, default to SMTP
            if (string.IsNullOrEmpty(Settings.GoogleAccessToken) && !string.IsNullOrEmpty(Settings.SmtpServer))
            {
                Settings.AuthMethod = AuthMethod.Smtp;
            }
        }
        private async Task SendTestEmailAsync()
        {
            if (string.IsNullOrWhiteSpace(txtRecipientEmail.Text))
            {
                SetTestStatus("Enter a recipient email first.", false);
                return;
            }

            btnTestEmail.Enabled = false;
            SetTestStatus("Sending…");

            try
            {
                // Apply current form settings
                Settings.RecipientEmail = txtRecipientEmail.Text.Trim();

                // The visible panel decides the mode for the test instead of Settings.AuthMethod.
                // In OAuth mode the sender address from the text box is used only when no sender
                // is stored yet.
                if (pnlOAuthParams != null && pnlOAuthParams.Visible)
                {
                    if (string.IsNullOrEmpty(Settings.SenderEmail) && !string.IsNullOrWhiteSpace(txtEmail.Text))
                        Settings.SenderEmail = txtEmail.Text.Trim();
                }
                else
                {
                    // The test writes the form values into Settings before sending, so they remain
                    // in Settings even if the user never presses Next.
                    Settings.AuthMethod = AuthMethod.Smtp;
                    Settings.SenderEmail = txtEmail.Text.Trim();
                    Settings.SmtpServer = txtSmtpServer.Text.Trim();
                    if (int.TryParse(txtPort.Text, out int port) && port > 0)
                        Settings.SmtpPort = port;
                    Settings.UseSsl = chkSsl.Checked;
                    if (!string.IsNullOrEmpty(txtPassword.Text))
                        Settings.SenderPassword = EncryptionHelper.EncryptText(txtPassword.Text);
                }

                var settingsManager = new SettingsManager();
                var auth = new Authenticator();
                // The test send goes through the same EmailSender the alerts use, so it checks the
                // real send path with the Settings just applied.
                var sender = new GardeVio.Services.EmailSender(null!, settingsManager, auth);
                var content = new EmailContent
                {
                    Subject = "Login AlertX — Test Alert ✅",
                    Body = "<h2>🛡 Login AlertX is configured!</h2>" +
                           "<p>This is a test alert sent from the Email Setup page.</p>"
                };

                bool ok = await sender.SendEmail(Settings, content);
                SetTestStatus(ok
                    ? "✅ Test email sent! Check your inbox."
                    : "✗ Failed to send. Verify OAuth sign-in or SMTP credentials.",
                    ok);
            }
            catch (Exception ex)
            {
                SetTestStatus("✗ Error: " + ex.Message, false);
            }
            finally
            {
                btnTestEmail.Enabled = true;
            }
        }

        private async Task SendSmtpTestAsync()
        {
            string server = txtSmtpServer.Text.Trim();
            string sender = txtEmail.Text.Trim();
            string password = txtPassword.Text;
            string recipient = txtRecipientEmail.Text.Trim();

            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(sender))
            {
                SetTestStatus("Fill in SMTP server and sender email first.", false);
                return;
            }

            // Decrypt saved password if field is empty
            if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(Settings.SenderPassword))
                password = EncryptionHelper.DecryptText(Settings.SenderPassword);

            // A port that does not parse falls back to 587. Unlike the other paths, 0 or a
            // negative number is passed on as it is.
            int port = int.TryParse(txtPort.Text, out int p) ? p : 587;
            bool ssl = chkSsl.Checked;

            try
            {
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress("", sender));
                message.To.Add(new MailboxAddress("", recipient));
                message.Subject = "Login AlertX — Test Alert";
                message.Body = new TextPart("html")
                {
                    Text = "<p>✅ <strong>Login AlertX</strong> is configured correctly!</p>" +
                           "<p>This is a test alert sent from the Setup Wizard.</p>"
                };

                using var client = new SmtpClient();
                // When SSL is ticked, TLS starts at connect time, as port 465 expects; otherwise
                // STARTTLS is used if the server offers it, and the connection may stay plain if
                // it does not.
                await client.ConnectAsync(server, port,
                    ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);

                // Authentication is skipped when there is no typed or stored password, for servers
                // that accept mail without a login.
                if (!string.IsNullOrEmpty(password))
                    await client.AuthenticateAsync(sender, password);

                await client.SendAsync(message);
                await client.DisconnectAsync(true);

                SetTestStatus("✅ Test email sent! Check your inbox.", true);
            }
            catch (Exception ex)
            {
                // The hint is matched on the message text; 535 is the SMTP reply code for failed
                // authentication.
                string hint = ex.Message.Contains("AuthenticationInvalid") || ex.Message.Contains("535")
                    ? " Tip: use an App Password for Gmail."
                    : "";
                SetTestStatus("✗ Failed: " + ex.Message + hint, false);
            }
        }

        private void SetTestStatus(string text, bool? success = null)
        {
            // This can be called after an await that may not return to the UI thread, so the
            // update is sent back through Invoke.
            if (this.InvokeRequired) { this.Invoke(new Action(() => SetTestStatus(text, success))); return; }
            lblTestStatus.Text = text;
            // A null success means in progress and shows the muted colour; true shows success and
            // false shows danger.
            lblTestStatus.ForeColor = success == true
                ? ColorScheme.SuccessColor
                : success == false
                    ? ColorScheme.DangerColor
                    : ColorScheme.TextMutedColor;
        }
    }
}
