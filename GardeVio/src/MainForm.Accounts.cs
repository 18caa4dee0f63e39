using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using GardeVio.UI.Setup.Pages;

namespace GardeVio
{
    /// <summary>
    /// The Managed Accounts tab: the same account cards as the setup wizard's page, rebuilt each
    /// time the tab is shown.
    /// </summary>
    public partial class MainForm : Form
    {
        private void InitializeManagedAccountsPanel()
        {
            var title = new Label
            {
                Text = "Windows Accounts to Monitor",
                Font = sectionTitleFont,
                ForeColor = textColor,
                Location = new Point(20, 10),
                AutoSize = true,
                BackColor = transparentColor
            };
            var caption = new Label
            {
                Text = "Login AlertX will watch these accounts and alert you on any login. An account is added once its password is verified.",
                Font = captionFont,
                ForeColor = textSecondaryColor,
                Location = new Point(20, 40),
                AutoSize = true,
                BackColor = transparentColor
            };

            _accountsContainer = new FlowLayoutPanel
            {
                Location = new Point(20, 72),
                Size = new Size(760, 440),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = transparentColor
            };
            panelManagedAccounts.Controls.AddRange(new Control[] { title, caption, _accountsContainer });
            panelManagedAccounts.VisibleChanged += (s, e) =>
            {
                if (panelManagedAccounts.Visible)
                    ManagedAccountsPage.FillAccountList(_accountsContainer, OnManagedAccountsChanged);
            };
        }

        /// <summary>
        /// After a change to the watch list: the saved settings are written out again, which copies
        /// them to each enabled account, and then the account's service pipe is told to reload.
        /// </summary>
        private async Task OnManagedAccountsChanged(string username)
        {
            var current = settingsManager.LoadSettings();
            SettingsWriter.Write(current, LicenseManager.GetEffectiveLicenseSource(), LicenseManager.IsPremiumOrTrialActive(),
                LicenseManager.GetEffectiveLicenseExpiry(), LicenseManager.GetLicenseEmail(), LicenseManager.GetSerialKey());
            await NotifyServiceSettingsUpdated(username);
        }
    }
}
