extern alias app;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using app::GardeVio;
using GardeVioService;
using GoogleSignInStandIn;
using netDumbster.smtp;
using Xunit;

namespace GardeVio.Tests
{
    /// <summary>The main window's Email tab, driven through its controls as the user does.</summary>
    [Collection("MainWindow")]
    public class EmailTabTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-emailtab-" + Guid.NewGuid().ToString("N"));

        public EmailTabTests()
        {
            MainWindowTests.UseOwnFolders(_root);
            // The service's reader starts without what earlier tests had it cache for this user.
            SettingsReader.InvalidateCache(Environment.UserName);
        }

        private LicenceTabTests.Window _window;

        public void Dispose()
        {
            _window?.Dispose();
            try { Directory.Delete(_root, true); } catch { }
        }

        /// <summary>Answers every message box with OK, keeping its text.</summary>
        private sealed class MessageBoxes : IDisposable
        {
            public readonly List<string> Texts = new List<string>();
            private int _read;
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };

            public MessageBoxes()
            {
                _timer.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                        box.Close();
                    }
                };
                _timer.Start();
            }

            /// <summary>The text of the next message box, running the window until one has been answered.</summary>
            public string Next(int seconds = 30)
            {
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                while (Texts.Count == _read && DateTime.UtcNow < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                return Texts.Count > _read ? Texts[_read++] : "(no message box)";
            }

            public void Dispose() => _timer.Dispose();
        }

        private static T Get<T>(MainForm form, string name) => MainWindowTests.Field<T>(form, name);
        private static void Type(MainForm form, string box, string text) => Get<TextBox>(form, box).Text = text;
        private static void Click(MainForm form, string button) => Get<Button>(form, button).PerformClick();

        /// <summary>SMTP picked, Gmail's preset, then pointed at a receiver on this machine.</summary>
        private static void FillSmtp(MainForm form, int port, string recipient)
        {
            Get<RadioButton>(form, "rbAuthSmtp").Checked = true;
            Click(form, "btnSmtpGmail");
            Assert.Equal("smtp.gmail.com", Get<TextBox>(form, "txtSmtpServer").Text);
            Type(form, "txtSmtpServer", "127.0.0.1");
            Get<CheckBox>(form, "chkSsl").Checked = false;
            Type(form, "txtSmtpPort", port.ToString());
            Type(form, "txtSenderEmail", "alerts@example.com");
            Type(form, "txtSenderPassword", "app-password");
            Type(form, "txtRecipientEmail", recipient);
        }

        private MainForm OpenEmailTab()
        {
            _window = new LicenceTabTests.Window();
            var form = _window.Form;
            Get<Button>(form, "btnNavEmailSettings").PerformClick();
            return form;
        }

        [Fact]
        public void SaveSmtp_ReachesSettingsXml_TheServiceFile_AndTheServicesReader()
        {
            string user = Environment.UserName;
            using (var boxes = new MessageBoxes())
            {
                var form = OpenEmailTab();
                FillSmtp(form, 2525, "owner@example.com");
                Click(form, "btnSaveSettings");
                Assert.Equal("Email settings saved.", boxes.Next());

                var saved = new SettingsManager().LoadSettings();
                Assert.Equal(AuthMethod.Smtp, saved.AuthMethod);
                Assert.Equal(("127.0.0.1", 2525, false), (saved.SmtpServer, saved.SmtpPort, saved.UseSsl));
                Assert.Equal("app-password", EncryptionHelper.DecryptText(saved.SenderPassword));
                var read = SettingsReader.Load(user);
                Assert.Equal(("127.0.0.1", 2525, "owner@example.com"), (read.Raw.SmtpServer, read.Raw.SmtpPort, read.Raw.RecipientEmail));
                Assert.Equal("app-password", read.SenderPassword);

                // The service (its pipes) running: the next save drops what its reader cached.
                var stop = new CancellationTokenSource();
                var pipes = new PipeServer(new EventOutbox(Path.Combine(_root, "service"), null));
                pipes.Start(stop.Token);
                try
                {
                    ServiceFlowTests.Ask(PipeServer.UserPipeName(user), "GET_LAST_SHUTDOWN");
                    Type(form, "txtSmtpServer", "mail.example.net");
                    Click(form, "btnSaveSettings");
                    Assert.Equal("Email settings saved.", boxes.Next());
                    Assert.Equal("mail.example.net", SettingsReader.Load(user).Raw.SmtpServer);
                }
                finally
                {
                    stop.Cancel();
                    pipes.Stop();
                }
            }
        }

        [Fact]
        public void TestEmail_ArrivesWithTheSubject_UnsavedUntilCancelReloads()
        {
            int port = AlertTests.FreePort();
            string subject = "Login AlertX test " + Guid.NewGuid().ToString("N");
            using (var smtp = SimpleSmtpServer.Start(port))
            using (var boxes = new MessageBoxes())
            {
                var form = OpenEmailTab();
                FillSmtp(form, port, "owner@example.com");
                Type(form, "txtEmailSubject", subject);
                Click(form, "btnTestEmail");

                Assert.Equal("Test email sent to owner@example.com.", boxes.Next());
                Assert.Equal(1, smtp.ReceivedEmailCount);
                Assert.Equal(subject, smtp.ReceivedEmail[0].Subject);
                Assert.Equal("owner@example.com", smtp.ReceivedEmail[0].ToAddresses[0].Address);

                // Nothing was saved, so Cancel shows the saved (default) values again.
                Click(form, "btnCancelSettings");
                Assert.Equal("smtp.gmail.com", Get<TextBox>(form, "txtSmtpServer").Text);
                Assert.True(Get<RadioButton>(form, "rbAuthOAuth").Checked);
                Assert.NotEqual(subject, Get<TextBox>(form, "txtEmailSubject").Text);
            }
        }

        [Fact]
        public void WrongOrEmptyFields_ShowTheCodesMessages_AndNothingIsSavedOrSent()
        {
            int port = AlertTests.FreePort();
            using (var smtp = SimpleSmtpServer.Start(port))
            using (var boxes = new MessageBoxes())
            {
                var form = OpenEmailTab();
                FillSmtp(form, port, "not-an-address");
                Click(form, "btnSaveSettings");
                Assert.Equal("RecipientEmail is required and must be a valid email address.", boxes.Next());
                Click(form, "btnTestEmail");
                Assert.Equal("RecipientEmail is required and must be a valid email address.", boxes.Next());

                Type(form, "txtRecipientEmail", "");
                Click(form, "btnSaveSettings");
                Assert.Equal("Please enter a receiver email address.", boxes.Next());

                Type(form, "txtRecipientEmail", "owner@example.com");
                Type(form, "txtSenderEmail", "");
                Click(form, "btnTestEmail");
                Assert.Equal("Please enter a sender email address.", boxes.Next());

                Assert.Equal(0, smtp.ReceivedEmailCount);
                Assert.False(File.Exists(Path.Combine(_root, "config", "GardeVio", "settings.xml")));
            }
        }

        [Fact]
        public void GoogleSignIn_StoresTheToken_GmailTestEmailIsSent_SignOutForgetsIt()
        {
            // BrowserCommand (tests/App.config) runs the browser stand-in from the test folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string subject = "Gmail test " + Guid.NewGuid().ToString("N");
            using (var signIn = new SignInServer(47832, "alice@example.com"))
            using (var boxes = new MessageBoxes())
            {
                var form = OpenEmailTab();
                signIn.Start();
                Assert.True(Get<RadioButton>(form, "rbAuthOAuth").Checked);
                Click(form, "btnGoogleSignIn");
                var deadline = DateTime.UtcNow.AddSeconds(60);
                while (!Get<Button>(form, "btnGoogleSignOut").Visible && boxes.Texts.Count == 0 && DateTime.UtcNow < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Empty(boxes.Texts);

                var saved = new SettingsManager().LoadSettings();
                Assert.True(signIn.IsValidAccessToken(saved.GoogleAccessToken));
                Assert.Equal("alice@example.com", saved.SenderEmail);
                Assert.False(string.IsNullOrEmpty(SettingsReader.Load(Environment.UserName).GoogleRefreshToken));

                Type(form, "txtRecipientEmail", "owner@example.com");
                Type(form, "txtEmailSubject", subject);
                Click(form, "btnTestEmail");
                Assert.Equal("Test email sent to owner@example.com.", boxes.Next());
                string outbox = Path.Combine(Path.GetTempPath(), "GardeVio-GmailStandIn", "sent");
                Assert.Contains(Directory.GetFiles(outbox, "*.eml"), f => File.ReadAllText(f).Contains(subject));

                Click(form, "btnGoogleSignOut");
                deadline = DateTime.UtcNow.AddSeconds(30);
                while (!Get<Button>(form, "btnGoogleSignIn").Visible && DateTime.UtcNow < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                var signedOut = new SettingsManager().LoadSettings();
                Assert.True(string.IsNullOrEmpty(signedOut.GoogleAccessToken) && string.IsNullOrEmpty(signedOut.GoogleRefreshToken));
            }
        }
    }
}
