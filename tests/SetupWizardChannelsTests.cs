/*
 * Walks the setup wizard from Welcome through the free plan to the channels page and checks that
 * the email toggle there adds or removes the Email Setup page and its stepper step. The wizard
 * writes each choice into the AppSettings it was given, and the test reads that object after each
 * Next.
 */
extern alias app;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using app::GardeVio.UI.Controls;
using app::GardeVio.UI.Setup;
using app::GardeVio.UI.Setup.Pages;
using app::GardeVio;
using Xunit;

namespace GardeVio.Tests
{
    public class SetupWizardChannelsTests
    {
        static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// Single fails unless exactly one wizard page is in the control tree, so only the current
        /// page may be attached.
        /// </summary>
        static WizardPage Current(Form wizard) => All(wizard).OfType<WizardPage>().Single();

        /// <summary>
        /// Clicks the first button with that exact text and throws if none exists.
        /// </summary>
        static void Press(Form wizard, string text) =>
            All(wizard).OfType<Button>().First(b => b.Text == text).PerformClick();

        [Fact]
        public void ChannelsPage_EmailChoiceDecidesTheEmailSetupStep()
        {
            var settings = new AppSettings();
            using (var wizard = new SetupWizardForm(settings))
            {
                wizard.Show();
                var stepper = All(wizard).OfType<WizardStepper>().Single();

                Press(wizard, "Next");   // Welcome -> Plan
                Press(wizard, "Next");   // Plan (Free) -> Channels
                var channels = Assert.IsType<NotificationChannelsPage>(Current(wizard));
                // The first toggle on the channels page is the email one, and it starts switched
                // on.
                var emailToggle = All(channels).OfType<ModernToggleSwitch>().First();
                Assert.True(emailToggle.Checked);

                // Email off: the Email Setup page and step drop out, Accounts follows Channels.
                emailToggle.Checked = false;
                Press(wizard, "Next");
                Assert.False(settings.EnableEmailNotification);
                Assert.IsType<ManagedAccountsPage>(Current(wizard));
                Assert.DoesNotContain("Email Setup", stepper.Steps);

                // Back on Channels, email on again: Email Setup comes back after Channels.
                Press(wizard, "Back");
                // The toggle is looked up again on whatever page is current, rather than through
                // the earlier channels reference.
                All(Current(wizard)).OfType<ModernToggleSwitch>().First().Checked = true;
                Press(wizard, "Next");
                Assert.True(settings.EnableEmailNotification);
                Assert.IsType<CredentialsPage>(Current(wizard));
                // With Email Setup back, the steps run Welcome, Plan, Channels, Email Setup, so
                // its zero-based index is 3.
                Assert.Equal(3, stepper.CurrentStepIndex);
                Assert.Equal("Email Setup", stepper.Steps[3]);
            }
        }
    }
}
