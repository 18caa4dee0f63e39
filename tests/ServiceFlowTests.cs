extern alias app;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GardeVioService;
using Microsoft.Win32;
using netDumbster.smtp;
using Newtonsoft.Json;
using Windows.Services.Store;
using Xunit;

namespace GardeVio.Tests
{
    /// <summary>
    /// The service started as Main starts it, with Mono's local event log store playing the
    /// Windows event log and ProgramData pointing at a temp folder.
    /// </summary>
    public sealed class ServiceHostFixture : IDisposable
    {
        internal sealed class Host : global::GardeVioService.GardeVioService
        {
            public void Begin() => OnStart(new string[0]);
            public void End() => OnStop();
        }

        private readonly Host _host = new Host();
        public readonly string FreeUser = "gvfree" + Guid.NewGuid().ToString("N").Substring(0, 6);
        public readonly string PremiumUser = "gv.prem" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public ServiceHostFixture()
        {
            EnsureEnvironment();
            WriteSettings(FreeUser, new { IsPremium = false });
            WriteAppPremiumSettings(PremiumUser);
            _host.Begin();
        }

        /// <summary>
        /// The app's own settings file for a premium user (the Store stand-in made paid by this call only):
        /// a save with a brute-force count of 3, which the app copies to user as to a watched account.
        /// </summary>
        static void WriteAppPremiumSettings(string user)
        {
            app::GardeVio.TrustedAccountsManager.AddAccount(user, user, false, "test");
            StoreStandIn.Packaged = true;
            StoreStandIn.GrantAddOn(app::GardeVio.LicenseManager.PremiumAddOnStoreId);
            try
            {
                Assert.True(app::GardeVio.LicenseManager.CheckAndValidateLicenseAsync(forceValidation: true).GetAwaiter().GetResult().isValid);
                var manager = new app::GardeVio.SettingsManager();
                var settings = manager.LoadSettings();
                settings.BruteForceCount = 3;
                manager.SaveSettings(settings);
            }
            finally
            {
                // The account stays watched: removing it would take its settings file away again.
                StoreStandIn.Reset();
                app::GardeVio.LicenseManager.SetPremiumActive(false);
            }
            SettingsReader.InvalidateCache(user);
        }

        internal static void EnsureEnvironment()
        {
            if (Environment.GetEnvironmentVariable("ProgramData") == null)
                Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Path.GetTempPath(), "gv-programdata-" + Process.GetCurrentProcess().Id));
            if (Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") == null)
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "gv-eventlog-" + Process.GetCurrentProcess().Id));
        }

        internal static void WriteSettings(string user, object settings)
        {
            string path = SettingsReader.GetSettingsPathForUser(user);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(settings));
            SettingsReader.InvalidateCache(user);
        }

        public void Dispose()
        {
            _host.End();
            foreach (var user in new[] { FreeUser, PremiumUser })
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GardeVio\Users\" + user, false);
        }
    }

    [Collection("Service")]
    public class ServiceFlowTests : IClassFixture<ServiceHostFixture>
    {
        private readonly ServiceHostFixture _svc;
        public ServiceFlowTests(ServiceHostFixture svc) { _svc = svc; }

        /// <summary>Writes a Security entry as Windows does: event id and its replacement strings.</summary>
        static void WriteSecurityEvent(int id, params string[] strings)
        {
            const string source = "Microsoft-Windows-Security-Auditing";
            if (!EventLog.SourceExists(source)) EventLog.CreateEventSource(source, "Security");
            EventLog.WriteEvent(source, new EventInstance(id, 0), strings);
        }

        // 4624 fields up to IpAddress ([5] user, [8] logon type, [18] ip).
        static void Logon(string user, string logonType = "2") =>
            WriteSecurityEvent(4624, "S-1-5-18", "PC$", "WORKGROUP", "0x3e7", "S-1-5-21-1", user, "PC", "0x1234", logonType,
                "User32", "Negotiate", "PC", "{0}", "-", "-", "0", "0x2a4", "svchost.exe", "192.168.1.20", "0");

        // 4625 fields up to IpAddress ([5] user, [7] status, [9] sub-status, [10] logon type).
        static void Failed(string user) =>
            WriteSecurityEvent(4625, "S-1-5-18", "PC$", "WORKGROUP", "0x3e7", "S-1-0-0", user, "PC", "0xc000006d", "%%2313",
                "0xc000006a", "2", "User32", "Negotiate", "PC", "-", "-", "0", "0x2a4", "svchost.exe", "192.168.1.20", "0");

        internal static string Ask(string pipeName, string request, bool readReply = true)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                var reader = new StreamReader(pipe);
                writer.WriteLine(request);
                return readReply ? reader.ReadLine() : null;
            }
        }

        static List<LoginEvent> EventsOf(string user) =>
            JsonConvert.DeserializeObject<List<LoginEvent>>(Ask(PipeServer.LatestEventPipeName, "REQUEST_LATEST_EVENTS"))
                .Where(e => e.Username == user).ToList();

        static List<LoginEvent> WaitForEvents(string user, int count)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            List<LoginEvent> events;
            while ((events = EventsOf(user)).Count < count && DateTime.UtcNow < deadline) Thread.Sleep(300);
            return events;
        }

        [Fact]
        public void EventLogLogon_ReachesTheEventPipe_FirstTimeThenSessionLogon_PremiumTypesDropped()
        {
            string user = _svc.FreeUser;
            Logon(user);
            Assert.Equal(new[] { "FirstTimeLogin" }, WaitForEvents(user, 1).Select(e => e.EventType));

            // Lock (SessionLock) and the logon after it (LockLogin) need premium: not written.
            Thread.Sleep(1100);
            WriteSecurityEvent(4800, "S-1-5-21-1", user, "PC", "0x1234", "1");
            Thread.Sleep(1100);
            Logon(user, "7");
            Thread.Sleep(1100);
            Logon(user);

            var events = WaitForEvents(user, 2);
            Assert.Equal(new[] { "FirstTimeLogin", "SessionLogon" }, events.Select(e => e.EventType));
            Assert.Equal("2", events[1].LogonType);
            Assert.Equal("192.168.1.20", events[1].IpAddress);
            Assert.Equal("Normal", events[1].RiskLevel);

            // The app's ACK names the event by its timestamp and records the channels it used.
            Assert.Equal("ACK_OK", Ask(PipeServer.LatestEventPipeName, $"ACK:{events[1].Timestamp}:{DateTime.UtcNow:o}:channels=email"));
            Assert.Equal("ACK_UNKNOWN_EVENT", Ask(PipeServer.LatestEventPipeName, $"ACK:2001-01-01T00:00:00.0000000Z:{DateTime.UtcNow:o}:channels="));
        }

        [Fact]
        public void FailuresReachingTheUsersCount_GiveBruteForce()
        {
            string user = _svc.PremiumUser;
            for (int i = 0; i < 3; i++) { Failed(user); Thread.Sleep(300); }

            var events = WaitForEvents(user, 3);
            Assert.Equal(new[] { "FailedLogon", "FailedLogon", "BruteForce" }, events.Select(e => e.EventType));
            Assert.Equal("Wrong password", events[0].FailureReason);
            Assert.Equal("High", events[2].RiskLevel);
        }

        [Fact]
        public void HandEditedPremiumFlag_GivesOnlyTheFreeTypes()
        {
            // "IsPremium": true typed into the file, without the app's signature (the app's own premium file: the test above).
            string user = "gvedit" + Guid.NewGuid().ToString("N").Substring(0, 6);
            ServiceHostFixture.WriteSettings(user, new { IsPremium = true });
            Failed(user);
            Thread.Sleep(300);
            Logon(user);

            Assert.Equal(new[] { "FirstTimeLogin" }, WaitForEvents(user, 1).Select(e => e.EventType));
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GardeVio\Users\" + user, false);
        }

        [Fact]
        public void UserPipe_AnswersEachCommand()
        {
            string user = _svc.PremiumUser;
            string pipe = "GardeVioPipe_" + user.Replace('.', '_');

            Assert.Equal("NONE", Ask(pipe, "GET_LAST_SHUTDOWN"));
            string shutdown = DateTime.UtcNow.ToString("o");
            Ask(pipe, "RECORD_SHUTDOWN:" + shutdown, readReply: false);
            Thread.Sleep(300);
            Assert.Equal(shutdown, Ask(pipe, "GET_LAST_SHUTDOWN"));

            ChannelUsage.AddUnsynced(user, "email", 3);
            Assert.Equal("COMMIT_OK", Ask(pipe, "COMMIT_SYNCED_DELTAS:{\"email\":2}"));
            Assert.Equal(1, ChannelUsage.GetUnsynced(user, "email"));
            Assert.Equal("QUOTAS_SET", Ask(pipe, "SET_CHANNEL_QUOTAS:{\"whatsapp\":40}"));
            using (var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\GardeVio\Users\{user}\ChannelUsage\whatsapp"))
                Assert.Equal(40, key.GetValue("Quota"));

            // SETTINGS_UPDATED drops the cached settings, so the next read sees the new file.
            Assert.True(SettingsReader.Load(user).Raw.IsPremium);
            ServiceHostFixture.WriteSettings(user, new { IsPremium = false, BruteForceCount = 3 });
            Ask(pipe, "SETTINGS_UPDATED", readReply: false);
            Thread.Sleep(300);
            Assert.False(SettingsReader.Load(user).Raw.IsPremium);

            Assert.Equal("RESET_ALL_DONE", Ask(pipe, "RESET_ALL"));
            Assert.Equal("NONE", Ask(pipe, "GET_LAST_SHUTDOWN"));
            Assert.Equal("UNKNOWN_COMMAND", Ask(pipe, "FLY"));
        }

        [Fact]
        public async Task UnackedEmailRow_IsEmailedByTheService_AckedOneOrOneOutsideTheEmailWindowIsNot()
        {
            int port = AlertTests.FreePort();
            var smtp = SimpleSmtpServer.Start(port);
            try
            {
                string user = "gvmail" + Guid.NewGuid().ToString("N").Substring(0, 6);
                // The user's email window starts hours from now (a window may pass midnight).
                void WriteSettings(int fromHours) => ServiceHostFixture.WriteSettings(user, new
                {
                    EmailEnabled = true, SmtpServer = "127.0.0.1", SmtpPort = port, SmtpUseSsl = false,
                    SenderEmail = "alerts@example.test", RecipientEmail = "owner@example.test",
                    EmailStartTime = DateTime.Now.AddHours(fromHours).ToString("HH:mm:ss"), EmailEndTime = DateTime.Now.AddHours(fromHours + 2).ToString("HH:mm:ss")
                });
                WriteSettings(-1);
                var stateDir = Path.Combine(Path.GetTempPath(), "gv-outbox-" + Guid.NewGuid().ToString("N"));
                var outbox = new EventOutbox(stateDir, null);
                var acked = new LoginEvent { EventType = "SessionLogon", Username = user, Timestamp = "2025-03-01T10:00:00.0000000Z" };
                var unacked = new LoginEvent { EventType = "FirstTimeLogin", Username = user, Timestamp = "2025-03-01T11:00:00.0000000Z" };
                Assert.True(outbox.TryWrite(acked, "PC", canRetry: true, isFleetSafeEvent: false));
                Assert.True(outbox.TryWrite(unacked, "PC", canRetry: true, isFleetSafeEvent: false));
                Assert.Equal(1, outbox.Acknowledge(acked.Timestamp, new[] { "email" }));

                await new OutboxEmailSender(outbox, TimeSpan.Zero, TimeSpan.FromSeconds(1)).SendDueAsync(CancellationToken.None);

                Assert.Equal(1, smtp.ReceivedEmailCount);
                var mail = smtp.ReceivedEmail[0];
                Assert.Contains("First Time Login", mail.Headers["Subject"]);
                Assert.Equal("owner@example.test", mail.ToAddresses[0].Address);
                Assert.Equal(1, ChannelUsage.GetUnsynced(user, "email"));
                Assert.Empty(outbox.GetPendingRows());

                // Outside the window, the service does not email the event either.
                WriteSettings(1);
                Assert.True(outbox.TryWrite(new LoginEvent { EventType = "SessionLogon", Username = user, Timestamp = "2025-03-01T12:00:00.0000000Z" }, "PC", canRetry: true, isFleetSafeEvent: false));
                await new OutboxEmailSender(outbox, TimeSpan.Zero, TimeSpan.FromSeconds(1)).SendDueAsync(CancellationToken.None);
                Assert.Equal(1, smtp.ReceivedEmailCount);
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GardeVio\Users\" + user, false);
            }
            finally
            {
                smtp.Stop();
            }
        }
    }
}
