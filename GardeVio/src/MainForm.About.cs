using System;
using System.Drawing;
using System.Windows.Forms;
using GardeVio.UI.Setup;

namespace GardeVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Puts the Re-run Setup button at the right of the About header.
        /// </summary>
        private void InitializeRerunSetupButton(Control header)
        {
            btnRerunSetup = new Button
            {
                Text = "Re-run Setup",
                Font = new Font(captionFont.FontFamily, 8f, FontStyle.Regular),
                ForeColor = primaryColor,
                BackColor = whiteColor,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(header.Width - 135, (header.Height - 28) / 2),
                Size = new Size(115, 28),
                Cursor = Cursors.Hand
            };
            btnRerunSetup.FlatAppearance.BorderColor = primaryColor;
            btnRerunSetup.Click += BtnRerunSetup_Click;
            header.Controls.Add(btnRerunSetup);
        }

        /// <summary>
        /// Opens the setup wizard on the current settings and saves what it returns, as the first
        /// run does (finished or not, setup stays marked done), then reloads the tabs from them.
        /// </summary>
        private void BtnRerunSetup_Click(object sender, EventArgs e)
        {
            try
            {
                using (var setupForm = new SetupWizardForm(settingsManager.LoadSettings()))
                {
                    setupForm.ShowDialog(this);
                    var returned = setupForm.GetSettings();
                    returned.IsSetupCompleted = true;
                    settingsManager.SaveSettings(returned);
                }
                LoadSettings();
            }
            catch (Exception ex)
            {
                Logger.Log("Re-run setup failed: " + ex.Message);
                MessageBox.Show($"Could not save the setup: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
