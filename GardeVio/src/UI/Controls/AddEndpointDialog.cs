/*
 * Collects a machine address and a group name for enrolling an endpoint, and closes with
 * DialogResult.OK only once the address is non-blank. BuildUI places two text boxes and the Add
 * and Cancel buttons inside a card panel. The caller reads the trimmed values through IpAddress
 * and GroupName after the dialog returns. BtnConfirm_Click checks only that the trimmed address is
 * non-empty and otherwise keeps the form open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GardeVio.UI.Helpers;

namespace GardeVio.UI.Controls
{
    /// <summary>
    /// Modal that collects the IP/hostname and group name for enrolling a new
    /// fleet endpoint. The background service attempts a secure connection to the
    /// address once the caller submits.
    /// </summary>
    public class AddEndpointDialog : Form
    {
        private TextBox _txtIpAddress;
        private TextBox _txtGroupName;
        private Button _btnConfirm;
        private Button _btnCancel;
        private Label _lblTitle;
        private Label _lblSub;
        private Label _lblIpLabel;
        private Label _lblGroupLabel;
        private Panel _cardPanel;

        /// <summary>
        /// Trimmed on every read, so input made only of spaces reads as empty and fails the check
        /// in BtnConfirm_Click; no address format is checked.
        /// </summary>
        public string IpAddress { get { return _txtIpAddress.Text.Trim(); } }
        /// <summary>
        /// Falls back to "Default" when the box is empty or all whitespace: "  " yields "Default",
        /// while " Lab " yields "Lab".
        /// </summary>
        public string GroupName { get { return string.IsNullOrEmpty(_txtGroupName.Text.Trim()) ? "Default" : _txtGroupName.Text.Trim(); } }

        public AddEndpointDialog()
        {
            Text = "Add Fleet Endpoint";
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
                Text = "Enroll Fleet Endpoint",
                Location = new Point(30, 24),
                Size = new Size(440, 30),
                Font = StyleHelper.SectionTitleFont,
                ForeColor = ColorScheme.TextColor
            };

            _lblSub = new Label
            {
                Text = "Enroll a new computer to monitor its security logs. The background service will attempt to establish a secure connection to the specified address.",
                Location = new Point(30, 60),
                Size = new Size(440, 42),
                Font = StyleHelper.DefaultFont,
                ForeColor = ColorScheme.TextSecondaryColor
            };

            _cardPanel = StyleHelper.CreateCardPanel();
            _cardPanel.Location = new Point(28, 114);
            _cardPanel.Size = new Size(444, 180);

            _lblIpLabel = new Label
            {
                Text = "Machine IP / Hostname:",
                Location = new Point(20, 18),
                AutoSize = true,
                ForeColor = ColorScheme.TextSecondaryColor,
                Font = StyleHelper.LabelFont
            };

            _txtIpAddress = ControlExtensions.CreateModernTextBox(
                new Point(20, 38),
                new Size(404, 32),
                false
            );

            _lblGroupLabel = new Label
            {
                Text = "Assign Group (default: Default):",
                Location = new Point(20, 78),
                AutoSize = true,
                ForeColor = ColorScheme.TextSecondaryColor,
                Font = StyleHelper.LabelFont
            };

            _txtGroupName = ControlExtensions.CreateModernTextBox(
                new Point(20, 98),
                new Size(404, 32),
                false
            );
            // Pre-filled with the same value GroupName falls back to, so leaving the box untouched
            // and clearing it give the same result.
            _txtGroupName.Text = "Default";

            _btnConfirm = ControlExtensions.CreateModernButton("Add & Connect →", ColorScheme.SuccessColor, new Point(20, 140), 160);
            _btnConfirm.Click += BtnConfirm_Click;

            _btnCancel = ControlExtensions.CreateModernButton("Cancel", ColorScheme.SecondaryColor, new Point(190, 140), 100);
            // Sets Cancel explicitly before closing so the caller can tell this button apart from
            // a confirmed submit.
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // As in AccountCredentialDialog, each text box's Tag holds the control that is
            // actually added to the card.
            _cardPanel.Controls.AddRange(new Control[] {
                _lblIpLabel, (Control)_txtIpAddress.Tag,
                _lblGroupLabel, (Control)_txtGroupName.Tag,
                _btnConfirm, _btnCancel
            });

            // There is no status label here; validation feedback comes from a message box instead.
            Controls.AddRange(new Control[] { _lblTitle, _lblSub, _cardPanel });

            ActiveControl = _txtIpAddress;
        }

        private void BtnConfirm_Click(object sender, EventArgs e)
        {
            // Uses the trimmed property, so this check and the value the caller later reads agree.
            if (string.IsNullOrEmpty(IpAddress))
            {
                MessageBox.Show("Please enter the machine IP or hostname.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning without setting DialogResult leaves the dialog open so the user can
                // correct the address.
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
