extern alias app;
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using app::GardeVio;
using netDumbster.smtp;
using Xunit;
using static GardeVio.Tests.MainWindowTests;

namespace GardeVio.Tests
{
    /// <summary>
    /// Login alerts end to end: a Windows logon entry reaches the running service, the app's
    /// alert loop emails it and ACKs the channel, and the dashboard shows the login.
    /// </summary>
    [Collection("MainWindow")]
    public class AlertTests : IDisposable
    {
        private sealed class ServiceHost : global::GardeVioService.GardeVioService
        {
            public void Begin() => OnStart(new string[0]);
            public void End() => OnStop();
        }

        private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-alerts-" + Guid.NewGuid().ToString("N"));
        private readonly string _user = Environment.UserName;

        public AlertTests()
        {
            MainWindowTests.UseOwnFolders(_root);
            ServiceHostFixture.EnsureEnvironment();
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        private bool PumpUntil(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>A 4624 logon as Windows writes it ([5] user, [8] logon type, [18] IP).</summary>
        private static void Logon(string user, string ip)
        {
            const string source = "Microsoft-Windows-Security-Auditing";
            if (!EventLog.SourceExists(source)) EventLog.CreateEventSource(source, "Security");
            EventLog.WriteEvent(source, new EventInstance(4624, 0),
                "S-1-5-18", "PC$", "WORKGROUP", "0x3e7", "S-1-5-21-1", user, "PC", "0x1234", "2",
                "User32", "Negotiate", "PC", "{0}", "-", "-", "0", "0x2a4", "svchost.exe", ip, "0");
        }

        /// <summary>(email_enabled, email_status) of the user's outbox rows.</summary>
        private (long enabled, string status)[] EmailColumns()
        {
            string db = Path.Combine(global::GardeVioService.GardeVioService.StateDir, "outbox.db");
            using (var conn = new SQLiteConnection("Data Source=" + db))
            using (var cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = "SELECT email_enabled, email_status FROM outbox WHERE username = @u";
                cmd.Parameters.AddWithValue("@u", _user);
                using (var reader = cmd.ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<(long, string)>();
                    while (reader.Read()) rows.Add((reader.GetInt64(0), reader.GetString(1)));
                    return rows.ToArray();
                }
            }
        }

        /// <summary>
        /// Runs the service and the main window, writes a logon of this user to the event log and
        /// pumps the window until its dashboard shows the login, then runs then (if given) on the
        /// window; returns the dashboard's text.
        /// </summary>
        private string RunLogon(int smtpPort, bool emailOn, string ip, Action<MainForm> then = null)
        {
            var mgr = new SettingsManager();
            var s = mgr.LoadSettings();
            s.IsSetupCompleted = true;
            s.AppEnabled = true;
            s.AuthMethod = AuthMethod.Smtp;
            s.SmtpServer = "127.0.0.1";
            s.SmtpPort = smtpPort;
            s.UseSsl = false;
            s.SenderEmail = "alerts@example.test";
            s.RecipientEmail = "owner@example.test";
            s.EnableEmailNotification = emailOn;
            mgr.SaveSettings(s);
            // The service in this process may still hold an earlier test's copy of this user's settings.
            global::GardeVioService.SettingsReader.InvalidateCache(_user);

            var host = new ServiceHost();
            host.Begin();
            try
            {
                using (new WizardTests.UiThread())
                using (var form = new MainForm())
                {
                    form.Show();
                    // The first tick has read the last shutdown: from here on a logon is new.
                    Assert.True(PumpUntil(() => Field<DateTime?>(form, "alertWatermarkUtc") != null, 30), "the alert loop did not start");
                    Thread.Sleep(1100);
                    Logon(_user, ip);

                    var label = Field<Label>(form, "recentLoginValueLabel");
                    PumpUntil(() => label.Text != "None yet", 60);
                    string shown = label.Text;
                    then?.Invoke(form);
                    ExitThroughTray(form);
                    return shown;
                }
            }
            finally
            {
                host.End();
            }
        }

        internal static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void Logon_BringsTheAppsAlertEmail_AckedToTheService_AndShownOnTheDashboard()
        {
            int port = FreePort();
            var started = DateTime.UtcNow.AddSeconds(-1);
            using (var smtp = SimpleSmtpServer.Start(port))
            {
                string shown = RunLogon(port, emailOn: true, ip: "203.0.113.7");

                Assert.Equal(1, smtp.ReceivedEmailCount);
                var mail = smtp.ReceivedEmail[0];
                Assert.Equal("owner@example.test", mail.ToAddresses[0].Address);
                Assert.Contains("First Time Login", mail.Subject);
                // The app's HTML alert, not the service's plain-text fallback.
                Assert.Contains("Content-Type: text/html", mail.Data);
                Assert.Contains("<td>" + _user + "</td>", mail.Data);
                Assert.Contains("<td>First Time Login</td>", mail.Data);
                Assert.Contains("<td>203.0.113.7</td>", mail.Data);

                Assert.Equal(new[] { (1L, "acked") }, EmailColumns());
                // The service keeps the time of the ACKed send for the dashboard's "Last email".
                Assert.True(DispatchStatsReader.Read(_user).LastEmailSentUtc >= started);

                var logon = JsonConvertEvents().Single();
                Assert.Equal(logon.TimestampDateTime.Value.ToString("MMM dd, HH:mm"), shown);
            }
        }

        private System.Collections.Generic.List<LoginEvent> JsonConvertEvents()
        {
            // The service is stopped by now; its outbox still holds the event.
            return new global::GardeVioService.EventOutbox(global::GardeVioService.GardeVioService.StateDir, null)
                .GetRecentEvents(50).Where(e => e.Username == _user).ToList();
        }

        [Fact]
        public void EmailOff_NothingSentNothingAcked()
        {
            int port = FreePort();
            using (var smtp = SimpleSmtpServer.Start(port))
            {
                string shown = RunLogon(port, emailOn: false, ip: "198.51.100.4");

                Assert.NotEqual("None yet", shown);
                Assert.Equal(0, smtp.ReceivedEmailCount);
                Assert.Equal(new[] { (0L, "disabled") }, EmailColumns());
            }
        }

        [Fact]
        public void StatisticsTab_CountsTheUsersEventsByType()
        {
            ListViewItem[] byType = null;
            RunLogon(FreePort(), emailOn: false, ip: "192.0.2.9", form =>
            {
                Field<Button>(form, "btnNavStats").PerformClick();
                var list = Field<ListView>(Field<Stats>(form, "statsControl"), "_byType");
                PumpUntil(() => list.Items.Count > 0, 30);
                byType = list.Items.Cast<ListViewItem>().ToArray();
            });

            var row = Assert.Single(byType);
            Assert.Equal(new[] { "First Time Login", "1" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text));
        }
    }
}
