extern alias app;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using app::GardeVio;
using app::GardeVio.UI.Setup;
using Xunit;

namespace GardeVio.Tests
{
    /// <summary>
    /// The start (first-run wizard, then the main window), the navigation, and the
    /// single-instance guard. One window per user exists at a time, so these run one by one.
    /// </summary>
    [Collection("MainWindow")]
    public class MainWindowTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-mainwindow-" + Guid.NewGuid().ToString("N"));
        private static readonly string[] EnvNames = { "XDG_CONFIG_HOME", "ProgramData" };

        public MainWindowTests()
        {
            UseOwnFolders(_root);
        }

        /// <summary>settings.xml lives under ApplicationData (XDG_CONFIG_HOME here), the service file under ProgramData: both under root.</summary>
        internal static void UseOwnFolders(string root)
        {
            SetEnv("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            SetEnv("ProgramData", Path.Combine(root, "programdata"));
        }

        private static void SetEnv(string name, string value)
        {
            Directory.CreateDirectory(value);
            Environment.SetEnvironmentVariable(name, value);
        }

        // The variables stay pointed at the temporary folders: the app's background writes may
        // still run after a test and must not land in the working directory.
        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        internal static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        internal static void ExitThroughTray(MainForm form)
        {
            var tray = Field<NotifyIcon>(form, "trayIcon");
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick();
        }

        [Fact]
        public void FirstRun_ShowsWizard_ThenMainWindowAfterSkip()
        {
            bool wizardSeen = false, mainSeen = false;
            var driver = new Timer { Interval = 200 };
            int ticks = 0;
            driver.Tick += (s, e) =>
            {
                if (++ticks > 300) { driver.Stop(); Application.Exit(); return; }
                var wizard = Application.OpenForms.OfType<SetupWizardForm>().FirstOrDefault(f => f.Visible);
                if (wizard != null)
                {
                    wizardSeen = true;
                    FindButton(wizard, "Skip Setup").PerformClick();
                    return;
                }
                var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible);
                if (main != null)
                {
                    mainSeen = true;
                    driver.Stop();
                    ExitThroughTray(main);
                }
            };
            driver.Start();

            typeof(MainForm).Assembly.GetType("GardeVio.Program")
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, null);
            driver.Dispose();

            Assert.True(wizardSeen, "the setup wizard did not open on the first run");
            Assert.True(mainSeen, "the main window did not open after the wizard");
            // Skipping still marks setup done, so the next start goes straight to the main window.
            Assert.True(new SettingsManager().IsConfigured());
        }

        private static Button FindButton(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button b && b.Text == text) return b;
                var found = FindButton(c, text);
                if (found != null) return found;
            }
            return null;
        }

        [Fact]
        public void EachNavButton_ShowsItsTab()
        {
            using (var form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                var items = Field<List<(Button button, Panel panel)>>(form, "navItems");
                Assert.Equal(12, items.Count);
                foreach (var (button, panel) in items)
                {
                    // The fleet entries show only for an enterprise role; a test shows them to click them.
                    button.Visible = true;
                    button.PerformClick();
                    Application.DoEvents();
                    Assert.True(panel.Visible, button.Text.Trim() + " did not show its tab");
                    Assert.All(items.Where(i => i.panel != panel), i => Assert.False(i.panel.Visible, i.button.Text.Trim() + " stayed open"));
                }
                ExitThroughTray(form);
            }
        }

        [Fact]
        public void SecondStart_EndsAndLeavesTheFirstWindow()
        {
            // Setup already done, so both starts go straight to the main window.
            var mgr = new SettingsManager();
            var s = mgr.LoadSettings();
            s.IsSetupCompleted = true;
            s.EnableEmailNotification = false;
            mgr.SaveSettings(s);

            // The build output next to the tests (the loaded copy may be a shadow copy without its libraries).
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GardeVio.exe");
            Process first = Start(exe), second = null;
            try
            {
                // The first window is up once its instance pipe answers.
                var deadline = DateTime.UtcNow.AddSeconds(60);
                while (!PipeAnswers() && DateTime.UtcNow < deadline && !first.HasExited)
                    System.Threading.Thread.Sleep(500);
                Assert.False(first.HasExited, "the first start ended: " + (first.HasExited ? first.ExitCode + first.StandardError.ReadToEnd() + first.StandardOutput.ReadToEnd() : ""));

                second = Start(exe);
                Assert.True(second.WaitForExit(30000), "the second start opened and stayed");
                Assert.True(second.ExitCode == 0, "the second start ended with code " + second.ExitCode);
                Assert.False(first.HasExited, "the first window went away");
            }
            finally
            {
                foreach (var p in new[] { first, second })
                    if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(5000); }
            }
        }

        private static bool PipeAnswers()
        {
            string name = "GardeVio_SingleInstance_" + System.Text.RegularExpressions.Regex.Replace(Environment.UserName, @"[^\w-]", "_");
            try
            {
                using (var client = new System.IO.Pipes.NamedPipeClientStream(".", name, System.IO.Pipes.PipeDirection.Out))
                {
                    client.Connect(200);
                    using (var w = new StreamWriter(client)) w.WriteLine("PING");
                }
                return true;
            }
            catch { return false; }
        }

        private Process Start(string exe)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var name in EnvNames) psi.EnvironmentVariables[name] = Environment.GetEnvironmentVariable(name);
            return Process.Start(psi);
        }
    }
}
