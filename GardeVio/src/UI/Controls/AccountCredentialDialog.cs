/*
 * Asks for the Windows password of one account and passes it, with the username, to
 * AccountCredentialValidator.ValidateCredentials. The dialog closes with DialogResult.OK only when
 * that call returns true. The constructor fixes the window's size and style, then BuildUI places
 * the header labels, a card panel holding the password box and buttons, and a status label below
 * the card. The Verify button and the Enter key both run BtnConfirm_Click, which reports empty
 * input, rejections and exceptions through SetStatus and keeps the dialog open for another try.
 * Callers read the outcome from DialogResult and the typed text through Password.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GardeVio.UI.Helpers;

namespace GardeVio.UI.Controls
{
    /// <summary>
    /// Modal that authenticates a Windows account with the operating system before
    /// login notifications can be routed to it. We never store the password
    /// this dialog captures; the value is used once for an in-process validation call.
    /// </summary>
    public class AccountCredentialDialog : Form
    {
        /// <summary>
        /// Shown in the account label and passed unchanged to the validator on every attempt.
        /// </summary>
        private readonly string _username;
        private TextBox _txtPassword;
        private Button _btnConfirm;
        private Button _btnCancel;
        private Label _lblStatus;
        private Label _lblTitle;
        private Label _lblSub;
        private Label _lblUserLabel;
        private Label _lblPassLabel;
        private Panel _cardPanel;
        /// <summary>
        /// Counts rejected passwords for the life of this dialog instance and is never reset, so
        /// once it reaches 2 the message chosen in BtnConfirm_Click stays on the lockout warning.
        /// </summary>
        private int _failedAttempts;

        /// <summary>
        /// Reads the password box live, so after a rejected attempt it returns an empty string
        /// because the handler clears the box.
        /// </summary>
        public string Password { get { return _txtPassword.Text; } }

        public AccountCredentialDialog(string username)
        {
            _username = username;
            Text = "Verify Account Credentials";
            Size = new Size(500, 360);
            MinimumSize = new Size(500, 360);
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
            _lblTitle = new Label
            {
                Text = "Windows Account Verification",
                Location = new Point(30, 24),
                Size = new Size(440, 30),
                Font = StyleHelper.SectionTitleFont,
                ForeColor = ColorScheme.TextColor
            };

            _lblSub = new Label
            {
                Text = "Please authenticate this account to allow routing login notifications to it. We only validate the credentials and do not store the password.",
                Location = new Point(30, 60),
                Size = new Size(440, 42),
                Font = StyleHelper.DefaultFont,
                ForeColor = ColorScheme.TextSecondaryColor
            };

            _cardPanel = StyleHelper.CreateCardPanel();
            _cardPanel.Location = new Point(28, 114);
            _cardPanel.Size = new Size(444, 160);

            _lblUserLabel = new Label
            {
                Text = "Account: " + _username,
                Location = new Point(20, 18),
                AutoSize = true,
                ForeColor = ColorScheme.TextColor,
                Font = StyleHelper.DefaultFont
            };

            _lblPassLabel = new Label
            {
                Text = "Enter Windows Password:",
                Location = new Point(20, 48),
                AutoSize = true,
                ForeColor = ColorScheme.TextSecondaryColor,
                Font = StyleHelper.LabelFont
            };

            _txtPassword = ControlExtensions.CreateModernTextBox(
                new Point(20, 70),
                new Size(404, 35),
                true
            );
            // Routes Enter through the same handler as the Verify button; SuppressKeyPress keeps
            // the keystroke from also reaching the text box.
            _txtPassword.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; BtnConfirm_Click(this, EventArgs.Empty); } };

            // Verify and Cancel sit side by side at y 115 inside the card, below the password box
            // that starts at y 70.
            _btnConfirm = ControlExtensions.CreateModernButton("Verify", ColorScheme.PrimaryColor, new Point(20, 115), 120);
            _btnConfirm.Click += BtnConfirm_Click;

            _btnCancel = ControlExtensions.CreateModernButton("Cancel", ColorScheme.SecondaryColor, new Point(150, 115), 100);
            // Sets Cancel explicitly before closing so the caller gets a cancel result from this
            // button.
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // Placed below the card, which spans y 114 to 274, so messages never overlap the input
            // area; it stays empty until SetStatus writes to it.
            _lblStatus = new Label
            {
                Location = new Point(30, 286),
                Size = new Size(440, 38),
                Font = StyleHelper.CaptionFont,
                ForeColor = ColorScheme.TextMutedColor,
                Text = ""
            };

            _cardPanel.Controls.Add(_lblUserLabel);
            _cardPanel.Controls.Add(_lblPassLabel);
            // The control added to the card is the one stored in the text box's Tag, not the
            // TextBox itself; reading and clearing the password still go through _txtPassword.
            _cardPanel.Controls.Add((Control)_txtPassword.Tag);
            _cardPanel.Controls.Add(_btnConfirm);
            _cardPanel.Controls.Add(_btnCancel);

            Controls.Add(_lblTitle);
            Controls.Add(_lblSub);
            Controls.Add(_cardPanel);
            Controls.Add(_lblStatus);

            // Focus starts in the password box so the user can type and press Enter right away.
            ActiveControl = _txtPassword;
        }

        private void BtnConfirm_Click(object sender, EventArgs e)
        {
            string password = _txtPassword.Text;
            // An empty box stops here without calling the validator and without counting as a
            // failed attempt.
            if (string.IsNullOrEmpty(password))
            {
                SetStatus("Password cannot be empty.", ColorScheme.DangerColor);
                return;
            }

            SetStatus("Validating...", ColorScheme.TextMutedColor);
            // Verify stays disabled while the validator runs; each path that keeps the dialog open
            // turns it back on, and on success the form closes with it still disabled.
            _btnConfirm.Enabled = false;

            try
            {
                bool isValid = AccountCredentialValidator.ValidateCredentials(_username, password);
                if (isValid)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // Example: the first wrong password makes the count 1 and shows the plain
                    // retry text; the second makes it 2, and that and every later rejection show
                    // the lockout warning.
                    _failedAttempts++;
                    _txtPassword.Text = "";
                    _txtPassword.Focus();
                    _btnConfirm.Enabled = true;

                    if (_failedAttempts >= 2)
                    {
                        SetStatus("Invalid password. Be careful — too many wrong attempts may lock this account.", ColorScheme.DangerColor);
                    }
                    else
                    {
                        SetStatus("Invalid password. Please try again.", ColorScheme.DangerColor);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is reported with its message but does not raise _failedAttempts,
                // and the password box keeps its text.
                SetStatus("Validation error: " + ex.Message, ColorScheme.DangerColor);
                _btnConfirm.Enabled = true;
            }
        }

        /// <summary>
        /// When called off the UI thread it re-invokes itself synchronously on that thread, then
        /// sets the status label's text and colour there.
        /// </summary>
        private void SetStatus(string text, Color color)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => SetStatus(text, color)));
                return;
            }
            _lblStatus.Text = text;
            _lblStatus.ForeColor = color;
        }
    }
}
