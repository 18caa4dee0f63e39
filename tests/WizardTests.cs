extern alias app;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using app::GardeVio;
using app::GardeVio.UI.Setup;
using app::GardeVio.UI.Setup.Pages;
using GardeVioService;
using GoogleSignInStandIn;
using LicenseServerStandIn;
using netDumbster.smtp;
using Xunit;

namespace GardeVio.Tests
{
    /// <summary>
    /// The first-run setup wizard, driven through its own buttons and its pages' own controls: the
    /// plan step against the licence stand-in, the email step's test email, Finish and Skip.
    /// </summary>
    // Same collection as the main window tests: both point XDG_CONFIG_HOME/ProgramData (process-wide) at folders of their own.
    [Collection("MainWindow")]
    public class WizardTests
    {
        [Fact]
        public void PlanStep_SerialKeyIsRefusedByTheLicenceServer_AndTheUserStaysFree()
        {
            // tests/App.config points LicenseServerBaseUrl at this stand-in.
            using (new UiThread())
            using (var server = new LicenseServer(47834))
            using (var wizard = new SetupWizardForm(new AppSettings()))
            {
                server.Start();
                app::GardeVio.Logger.IsEnabled = true;
                var settings = wizard.GetSettings();
                wizard.Show();
                Press(wizard, "Next");
                var plan = Assert.IsType<LicensePage>(Current(wizard));

                // Personal Premium opens the serial key card.
                Click(All(plan).OfType<Label>().First(l => l.Text == "Personal Premium"));
                Field(plan, "Serial Key").Text = "ABCD-1234-EFGH-5678";
                Field(plan, "License Email").Text = "buyer@example.com";
                var status = All(plan).OfType<Label>().Single(l => l.Location == new System.Drawing.Point(16, 198));

                // Below the plan cards the key card is taller than the room left: it scrolls to Activate.
                var activate = All(plan).OfType<Button>().Single(b => b.Text == "Activate ▸");
                var scroller = Ancestors(activate).OfType<ScrollableControl>().First(c => c.AutoScroll);
                scroller.AutoScrollPosition = new System.Drawing.Point(0, 1000);   // scrolled to the end
                Application.DoEvents();
                Assert.True(plan.ClientRectangle.Contains(plan.RectangleToClient(activate.RectangleToScreen(activate.ClientRectangle))));

                var boxes = AnsweringMessageBoxes(DialogResult.OK, () =>
                {
                    Press(plan, "Activate ▸");
                    PumpUntil(() => status.Text != "");
                });

                Assert.True(server.Requests.Contains("license-activator.php"), status.Text + " / " + string.Join("; ", boxes));
                Assert.Equal("✗ Invalid", status.Text);
                Assert.Equal(new[] { "Validation failed: License not found" }, boxes);
                Assert.False(LicenseManager.IsPremiumOrTrialActive());
                Assert.True(string.IsNullOrEmpty(settings.SerialKey));

                // Next with the premium card still chosen asks to go on as Free; Yes does.
                boxes = AnsweringMessageBoxes(DialogResult.Yes, () => Press(wizard, "Next"));
                Assert.Single(boxes);
                Assert.IsType<NotificationChannelsPage>(Current(wizard));
                Assert.Equal("", settings.SerialKey);
                Assert.False(LicenseManager.IsPremiumOrTrialActive());
            }
        }

        [Fact]
        public void EmailStep_SendTestEmail_ReachesTheSmtpReceiver_AndShowsThePagesErrors()
        {
            int port = 47700 + new Random().Next(90);
            using (new UiThread())
            using (var smtp = SimpleSmtpServer.Start(port))
            using (var wizard = new SetupWizardForm(new AppSettings()))
            {
                wizard.Show();
                var page = ToEmailStep(wizard);
                FillSmtp(page, port + 100, "");   // nothing listens on port + 100
                var status = All(page).OfType<Label>().Single(l => l.Location == new System.Drawing.Point(20, 410));

                Press(page, "Send Test Email  ✉");
                Assert.Equal("Enter a recipient email first.", status.Text);

                Field(page, "Receiver Email (Where alerts are sent)").Text = "owner@example.com";
                SendTestEmail(page, status);
                Assert.Equal("✗ Failed to send. Verify OAuth sign-in or SMTP credentials.", status.Text);
                Assert.Equal(0, smtp.ReceivedEmailCount);

                Field(page, "Port").Text = port.ToString();
                SendTestEmail(page, status);
                Assert.Equal("✅ Test email sent! Check your inbox.", status.Text);
                Assert.Equal(1, smtp.ReceivedEmailCount);
                var mail = smtp.ReceivedEmail[0];
                Assert.Equal("Login AlertX — Test Alert ✅", mail.Subject);
                Assert.Equal("owner@example.com", mail.ToAddresses[0].Address);
                Assert.Equal("alerts@example.com", mail.FromAddress.Address);
            }
        }

        [Fact]
        public void EmailStep_GoogleSignIn_TheSenderIsTheGoogleAccount_NotTheSmtpSenderTypedBefore()
        {
            // BrowserCommand (tests/App.config) runs the browser stand-in from the test folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var settings = new AppSettings();
            using (new UiThread())
            using (var signIn = new SignInServer(47832, "alice@example.com"))
            using (var wizard = new SetupWizardForm(settings))
            {
                signIn.Start();
                wizard.Show();
                var page = ToEmailStep(wizard);
                Field(page, "Sender Email").Text = "typed@example.com";
                Click(All(page).OfType<Panel>().First(p => p.Location == new System.Drawing.Point(20, 20)));   // the OAuth card
                Press(page, "Sign in with Google");
                PumpUntil(() => settings.GoogleAccessToken != null, 60000);
                Press(wizard, "Next");

                Assert.IsType<ManagedAccountsPage>(Current(wizard));
                Assert.Equal(AuthMethod.GoogleOAuth, settings.AuthMethod);
                Assert.Equal("alice@example.com", settings.SenderEmail);
            }
        }

        [Fact]
        public void Finish_SavesSettingsXmlAndTheServiceFile_WhichTheServiceReadsBack()
        {
            using (var env = new FirstRunEnvironment())
            {
                var settings = new SettingsManager().LoadSettings();
                Assert.False(new SettingsManager().IsConfigured());
                using (var wizard = new SetupWizardForm(settings))
                {
                    wizard.Show();
                    var page = ToEmailStep(wizard);
                    FillSmtp(page, 2525, "owner@example.com");
                    Press(wizard, "Next");
                    Assert.IsType<ManagedAccountsPage>(Current(wizard));
                    Press(wizard, "Next");
                    Assert.IsType<FinishPage>(Current(wizard));
                    Press(wizard, "Finish");
                    Assert.True(wizard.SetupCompleted);
                    Assert.Equal(DialogResult.OK, wizard.DialogResult);
                }
                SaveAsTheStartDoes(settings);

                Assert.True(File.Exists(Path.Combine(env.Config, "GardeVio", "settings.xml")));
                var reloaded = new SettingsManager();
                Assert.True(reloaded.IsConfigured());
                Assert.Equal("s3cret-app-password", EncryptionHelper.DecryptText(reloaded.LoadSettings().SenderPassword));

                var service = SettingsReader.Load(Environment.UserName);
                Assert.NotNull(service);
                Assert.True(service.Raw.EmailEnabled);
                Assert.Equal("Smtp", service.Raw.AuthMethod);
                Assert.Equal("127.0.0.1", service.Raw.SmtpServer);
                Assert.Equal(2525, service.Raw.SmtpPort);
                Assert.False(service.Raw.SmtpUseSsl);
                Assert.Equal("alerts@example.com", service.Raw.SenderEmail);
                Assert.Equal("owner@example.com", service.Raw.RecipientEmail);
                Assert.Equal("s3cret-app-password", service.SenderPassword);
                Assert.False(service.Raw.IsPremium);
            }
        }

        [Fact]
        public void SkipSetup_StillMarksSetupDone()
        {
            using (new FirstRunEnvironment())
            {
                var settings = new SettingsManager().LoadSettings();
                using (var wizard = new SetupWizardForm(settings))
                {
                    wizard.Show();
                    Press(wizard, "Next");
                    Press(wizard, "Skip Setup");
                    Assert.True(wizard.SetupCompleted);
                    Assert.False(wizard.Visible);
                }
                SaveAsTheStartDoes(settings);

                Assert.True(new SettingsManager().IsConfigured());
                Assert.NotNull(SettingsReader.Load(Environment.UserName));
            }
        }

        // ── The start's part (Program.Main): whatever the wizard's outcome, setup is marked done and saved. ──
        private static void SaveAsTheStartDoes(AppSettings settings)
        {
            settings.IsSetupCompleted = true;
            new SettingsManager().SaveSettings(settings);
        }

        /// <summary>A machine with no settings yet: own folders for settings.xml (XDG_CONFIG_HOME) and %ProgramData%.</summary>
        private sealed class FirstRunEnvironment : IDisposable
        {
            private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            private readonly string _oldProgramData = Environment.GetEnvironmentVariable("ProgramData");
            private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-wizard-" + Guid.NewGuid().ToString("N"));

            public FirstRunEnvironment()
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
                Environment.SetEnvironmentVariable("ProgramData", Path.Combine(_root, "ProgramData"));
                SettingsReader.InvalidateCache();
            }

            public string Config => Path.Combine(_root, "config");

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
                Environment.SetEnvironmentVariable("ProgramData", _oldProgramData);
                SettingsReader.InvalidateCache();
                try { Directory.Delete(_root, true); } catch { }
            }
        }

        /// <summary>
        /// The test thread as the app's UI thread: the pages' async handlers resume on it (as under
        /// Application.Run) when it pumps messages. Mono's WindowsFormsSynchronizationContext posts
        /// to whichever thread first touched it, which may be another test's, and each new control
        /// puts one in place; so while this is current, new controls keep it, and it posts through
        /// a control made on this thread.
        /// </summary>
        internal sealed class UiThread : SynchronizationContext, IDisposable
        {
            private readonly SynchronizationContext _old = Current;
            private readonly bool _oldAutoInstall = WindowsFormsSynchronizationContext.AutoInstall;
            private readonly Control _marshal = new Control();

            public UiThread()
            {
                _marshal.CreateControl();
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SetSynchronizationContext(this);
            }

            public override void Post(SendOrPostCallback d, object state) => _marshal.BeginInvoke(d, state);

            public override void Send(SendOrPostCallback d, object state) => _marshal.Invoke(d, state);

            public override SynchronizationContext CreateCopy() => this;

            public void Dispose()
            {
                SetSynchronizationContext(_old);
                WindowsFormsSynchronizationContext.AutoInstall = _oldAutoInstall;
                _marshal.Dispose();
            }
        }

        // ── Driving the wizard ──
        private static CredentialsPage ToEmailStep(SetupWizardForm wizard)
        {
            Press(wizard, "Next");   // Welcome -> Plan
            Press(wizard, "Next");   // Plan (Free) -> Channels, email on
            Press(wizard, "Next");   // -> Email Setup
            var page = Assert.IsType<CredentialsPage>(Current(wizard));
            Click(All(page).OfType<Panel>().First(p => p.Location == new System.Drawing.Point(260, 20)));   // the SMTP card
            return page;
        }

        private static void FillSmtp(CredentialsPage page, int port, string recipient)
        {
            All(page).OfType<CheckBox>().Single(c => c.Text == "SSL/TLS").Checked = false;
            Field(page, "SMTP Server").Text = "127.0.0.1";
            Field(page, "Port").Text = port.ToString();
            Field(page, "Sender Email").Text = "alerts@example.com";
            Field(page, "App Password").Text = "s3cret-app-password";
            Field(page, "Receiver Email (Where alerts are sent)").Text = recipient;
        }

        private static void SendTestEmail(CredentialsPage page, Label status)
        {
            Press(page, "Send Test Email  ✉");
            PumpUntil(() => status.Text != "Sending…");
        }

        private static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        private static IEnumerable<Control> Ancestors(Control c)
        {
            for (var p = c.Parent; p != null; p = p.Parent) yield return p;
        }

        private static WizardPage Current(Form wizard) => All(wizard).OfType<WizardPage>().Single();

        private static void Press(Control root, string text) =>
            All(root).OfType<Button>().First(b => b.Text == text && b.Visible).PerformClick();

        private static void Click(Control control) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });

        /// <summary>The page's text box under the given caption (its framed host sits below the label, left-aligned with it).</summary>
        private static TextBox Field(Control page, string caption)
        {
            var labels = All(page).OfType<Label>().Where(l => l.Text == caption).ToList();
            return All(page).OfType<TextBox>()
                .Select(t => new { Box = t, Host = (Control)t.Tag })
                .Where(x => labels.Any(l => l.Parent == x.Host.Parent && l.Left == x.Host.Left && x.Host.Top > l.Top))
                .OrderBy(x => x.Host.Top)
                .First().Box;
        }

        internal static void PumpUntil(Func<bool> done, int timeoutMs = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs the action, answering every message box it opens; returns the boxes' texts.</summary>
        internal static List<string> AnsweringMessageBoxes(DialogResult answer, Action action, Action onTick = null)
        {
            var texts = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        texts.Add(box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) as string);
                        box.DialogResult = answer;
                    }
                    onTick?.Invoke();
                };
                timer.Start();
                action();
                PumpUntil(() => Application.OpenForms.Cast<Form>().All(f => f.GetType().Name != "MessageBoxForm"), 5000);
            }
            return texts;
        }
    }
}
