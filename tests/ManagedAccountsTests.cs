extern alias app;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using app::GardeVio;
using app::GardeVio.UI.Controls;
using GardeVioService;
using Newtonsoft.Json.Linq;
using Xunit;
using static GardeVio.Tests.MainWindowTests;

namespace GardeVio.Tests
{
    /// <summary>
    /// The main window's Managed Accounts tab, driven as a user does, with a local account made
    /// for each test.
    /// </summary>
    [Collection("MainWindow")]
    public class ManagedAccountsTests : IDisposable
    {
        private const string Password = "Right-Pa55word";
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-accounts-" + Guid.NewGuid().ToString("N"));
        private readonly string _user = "gva" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _oldProgramData = Environment.GetEnvironmentVariable("ProgramData");

        public ManagedAccountsTests()
        {
            UseOwnFolders(_root);
            AccountStoreWebcamTests.Run("useradd", "-M -s /bin/sh " + _user);
            AccountStoreWebcamTests.Run("chpasswd", "", _user + ":" + Password);
        }

        public void Dispose()
        {
            AccountStoreWebcamTests.Run("userdel", _user);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            Environment.SetEnvironmentVariable("ProgramData", _oldProgramData);
            try { Directory.Delete(_root, true); } catch { }
        }

        private string SettingsFile(string user) => Path.Combine(_root, "programdata", "GardeVio", "settings_" + user + ".json");

        // The click handlers resume on the test thread, as on the app's UI thread.
        private WizardTests.UiThread _uiThread;

        private MainForm OpenTab()
        {
            _uiThread = new WizardTests.UiThread();
            var form = new MainForm();
            form.Show();
            Application.DoEvents();
            Field<Button>(form, "btnNavManagedAccounts").PerformClick();
            Application.DoEvents();
            return form;
        }

        private static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && match(t)) return t;
                var found = Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The account's card on the tab, as the list stands now.</summary>
        private Panel Card(MainForm form) =>
            Field<FlowLayoutPanel>(form, "_accountsContainer").Controls.OfType<Panel>()
                .Single(p => p.Controls.OfType<Label>().Any(l => l.Text == _user));

        private void PumpUntil(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!done() && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// Clicks Add Account, types the password into the credential dialog and verifies it; a
        /// dialog still open after Verify is read and cancelled. Message boxes are confirmed.
        /// Returns the dialog's status line.
        /// </summary>
        private string AddWithPassword(MainForm form, string password)
        {
            string status = null;
            bool typed = false;
            var before = Application.OpenForms.Cast<Form>().ToList();
            var driver = new System.Windows.Forms.Timer { Interval = 100 };
            driver.Tick += (s, e) =>
            {
                var dlg = Application.OpenForms.OfType<AccountCredentialDialog>().FirstOrDefault(f => f.Visible);
                if (dlg != null && !typed)
                {
                    typed = true;
                    Find<TextBox>(dlg, t => true).Text = password;
                    Find<Button>(dlg, b => b.Text == "Verify").PerformClick();
                }
                else if (dlg != null)
                {
                    status = Find<Label>(dlg, l => l.Text.StartsWith("Invalid") || l.Text.StartsWith("Validation")).Text;
                    Find<Button>(dlg, b => b.Text == "Cancel").PerformClick();
                }
                else
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !before.Contains(f));
                    if (box != null) Find<Button>(box, b => b.Text == "OK").PerformClick();
                }
            };
            driver.Start();
            try
            {
                Find<Button>(Card(form), b => b.Text == "Add Account").PerformClick();
                // The card is rebuilt after a save, or left as it was when the dialog was cancelled.
                PumpUntil(() => status != null || Find<Button>(Card(form), b => b.Text == "Remove") != null);
                PumpUntil(() => Application.OpenForms.Cast<Form>().All(f => before.Contains(f)));
            }
            finally
            {
                driver.Dispose();
            }
            return status;
        }

        private void CloseForm(MainForm form)
        {
            var tray = Field<NotifyIcon>(form, "trayIcon");
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick();
            form.Dispose();
            _uiThread.Dispose();
        }

        [Fact]
        public void AddingAnAccountWithItsPassword_StoresItAndGivesItTheSettings()
        {
            var form = OpenTab();
            try
            {
                Assert.Null(AddWithPassword(form, Password));

                var stored = TrustedAccountsManager.GetAll().Single(a => a.Username == _user);
                Assert.True(stored.IsEnabled);
                Assert.False(stored.IsPrimary);
                Assert.Equal(File.ReadAllText(SettingsFile(Environment.UserName)), File.ReadAllText(SettingsFile(_user)));
            }
            finally
            {
                CloseForm(form);
            }
        }

        [Fact]
        public void WrongPassword_IsRefusedWithTheDialogsMessage()
        {
            var form = OpenTab();
            try
            {
                Assert.Equal("Invalid password. Please try again.", AddWithPassword(form, "wrong-" + Password));

                Assert.DoesNotContain(TrustedAccountsManager.GetAll(), a => a.Username == _user);
                Assert.False(File.Exists(SettingsFile(_user)));
                Assert.NotNull(Find<Button>(Card(form), b => b.Text == "Add Account"));
            }
            finally
            {
                CloseForm(form);
            }
        }

        [Fact]
        public void Disabling_TakesTheCopyAway_EnablingCopiesAgainAndTellsTheServicesPipe()
        {
            var form = OpenTab();
            var cts = new CancellationTokenSource();
            var service = new PipeServer(new EventOutbox(Path.Combine(_root, "service"), null));
            try
            {
                AddWithPassword(form, Password);
                service.Start(cts.Token);
                string pipe = PipeServer.UserPipeName(_user);
                PumpUntil(() =>
                {
                    try { using (var c = new NamedPipeClientStream(".", pipe)) c.Connect(100); return true; }
                    catch { return false; }
                });
                Assert.NotNull(SettingsReader.Load(_user));

                var toggle = Find<CheckBox>(Card(form), t => t.Enabled);
                toggle.Checked = false;
                // The account's settings are taken away before the service, which still holds them, is told.
                PumpUntil(() => SettingsReader.Load(_user) == null);
                Assert.False(TrustedAccountsManager.GetAll().Single(a => a.Username == _user).IsEnabled);

                // A settings change while the account is off reaches the owner's file only.
                var manager = Field<SettingsManager>(form, "settingsManager");
                var changed = manager.LoadSettings();
                changed.RecipientEmail = "changed-" + _user + "@example.test";
                manager.SaveSettings(changed);
                Assert.Equal(changed.RecipientEmail, (string)JObject.Parse(File.ReadAllText(SettingsFile(Environment.UserName)))["RecipientEmail"]);
                Assert.False(File.Exists(SettingsFile(_user)));

                // Turned on again, the account gets the settings as they are now.
                toggle.Checked = true;
                PumpUntil(() => SettingsReader.Load(_user).Raw.RecipientEmail == changed.RecipientEmail);
                Assert.True(TrustedAccountsManager.GetAll().Single(a => a.Username == _user).IsEnabled);

                // A watch list that cannot be saved puts the switch back once.
                string store = Path.Combine(_root, "programdata", "GardeVio", "trusted_accounts.json");
                File.Delete(store);
                Directory.CreateDirectory(store);
                toggle.Checked = false;
                Assert.True(toggle.Checked);
            }
            finally
            {
                cts.Cancel();
                service.Stop();
                CloseForm(form);
            }
        }
    }
}
