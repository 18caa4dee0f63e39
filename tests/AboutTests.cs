extern alias app;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using app::GardeVio;
using app::GardeVio.UI.Controls;
using app::GardeVio.UI.Setup;
using IpLookupStandIn;
using Xunit;
using static GardeVio.Tests.MainWindowTests;

namespace GardeVio.Tests
{
    /// <summary>The About tab (network status, Reset State) and Re-run Setup.</summary>
    public class AboutTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-about-" + Guid.NewGuid().ToString("N"));

        public AboutTests()
        {
            UseOwnFolders(_root);
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Opens the main window on its About tab, runs body, and exits through the tray.</summary>
        static void OnAboutTab(Action<MainForm, Panel> body)
        {
            var previous = System.Threading.SynchronizationContext.Current;
            using (var form = new MainForm())
            {
                try
                {
                    form.Show();
                    var about = Field<Panel>(form, "panelAbout");
                    Field<List<(Button button, Panel panel)>>(form, "navItems").Single(i => i.panel == about).button.PerformClick();
                    Application.DoEvents();
                    body(form, about);
                }
                finally
                {
                    ExitThroughTray(form);
                    System.Threading.SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }

        [Fact]
        public void AboutTab_ShowsThePublicIpTheLookupAnswers_WhenThePingTargetAnswers()
        {
            // tests/App.config: PingTarget 127.0.0.1, PublicIpLookupUrls at this stand-in.
            using (var lookup = new IpLookupServer(47840, "198.51.100.23"))
            using (new WizardTests.UiThread())
            {
                lookup.Start();
                OnAboutTab((form, about) =>
                {
                    // The address is looked up off the UI thread.
                    WizardTests.PumpUntil(() => All(about).OfType<Label>().Any(l => l.Text == "198.51.100.23"));
                    var labels = All(about).OfType<Label>().Select(l => l.Text).ToList();
                    Assert.Contains("198.51.100.23", labels);
                    Assert.DoesNotContain("Internet Not Connected", labels);
                });
            }
        }

        [Fact]
        public void ResetState_ReportsDone_WhenTheServiceAnswers()
        {
            // The service serves a user's pipe once the user has a settings file.
            ServiceHostFixture.WriteSettings(Environment.UserName, new { IsPremium = false });
            using (new ServiceHostFixture())
                OnAboutTab((form, about) =>
                {
                    var reset = All(about).OfType<Button>().Single(b => b.Text == "Reset State");
                    var status = reset.Parent.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Clear circuit breakers"));
                    // Its reply comes back on a pool thread rather than through this thread's (shared) marshalling window.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(null);
                    reset.PerformClick();
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    while (!reset.Enabled && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(50);
                    Assert.StartsWith("✓ Reset complete", status.Text);
                });
        }

        [Fact]
        public void RerunSetup_SavesWhatTheWizardReturns()
        {
            OnAboutTab((form, about) =>
            {
                bool wizardSeen = false;
                var driver = new Timer { Interval = 200 };
                int ticks = 0;
                driver.Tick += (s, e) =>
                {
                    if (++ticks > 150) { driver.Stop(); foreach (var f in Application.OpenForms.OfType<SetupWizardForm>().ToList()) f.Close(); return; }
                    var wizard = Application.OpenForms.OfType<SetupWizardForm>().FirstOrDefault(f => f.Visible);
                    if (wizard == null) return;
                    driver.Stop();
                    wizardSeen = true;
                    void Press(string text) => All(wizard).OfType<Button>().First(b => b.Text == text).PerformClick();
                    Press("Next");   // Welcome -> Plan
                    Press("Next");   // Plan (Free) -> Channels
                    All(wizard).OfType<ModernToggleSwitch>().First().Checked = false;   // no email
                    Press("Next");   // -> Accounts
                    Press("Next");   // -> Done
                    Press("Finish");
                };
                driver.Start();
                Field<Button>(form, "btnRerunSetup").PerformClick();
                driver.Dispose();

                Assert.True(wizardSeen, "the setup wizard did not open");
                var saved = new SettingsManager().LoadSettings();
                Assert.False(saved.EnableEmailNotification);
                Assert.True(saved.IsSetupCompleted);
            });
        }
    }
}
