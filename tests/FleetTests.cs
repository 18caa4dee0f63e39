using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GardeVio.Contracts;
using GardeVioService;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace GardeVio.Tests
{
    /// <summary>
    /// The fleet over loopback: an admin (FleetAdminListener on 28028 with its own fleet.db) and a
    /// client (FleetRegistrationService with its own fleet.db, AdminMachine = 127.0.0.1) in one process.
    /// The client's install role lives in HKLM, hence the shared collection.
    /// </summary>
    [Collection("Service")]
    public class FleetTests
    {
        const string RegistryPath = @"SOFTWARE\GardeVio";
        const string LanmanPath = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
        static readonly string[] FleetValues = { "InstallRole", "AdminMachine", "GroupName", "EnrollToken", "AdminMachineLocked", "FleetEventsForwardedUntil" };

        static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "gv-fleet-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static object GetValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RegistryPath)) return key?.GetValue(name);
        }

        static void SetValue(string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath)) key.SetValue(name, value);
        }

        /// <summary>
        /// Runs body as a client of 127.0.0.1 with a running admin listener, restoring the fleet
        /// registry values after.
        /// </summary>
        static async Task AsClientOfAdmin(Func<FleetDatabase, FleetDatabase, CancellationToken, Task> body)
        {
            var saved = new object[FleetValues.Length];
            for (int i = 0; i < FleetValues.Length; i++) saved[i] = GetValue(FleetValues[i]);
            using (var cts = new CancellationTokenSource())
            {
                var adminDb = new FleetDatabase(TempDir(), isAdminRole: true);
                var admin = new FleetAdminListener(adminDb);
                try
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath))
                        foreach (var name in FleetValues) key.DeleteValue(name, false);
                    SetValue("InstallRole", "Client");
                    SetValue("AdminMachine", "127.0.0.1");
                    admin.Start(cts.Token);
                    await WaitUntil(() => CanConnect(FleetAdminListener.Port), "the admin listener");
                    await body(adminDb, new FleetDatabase(TempDir(), isAdminRole: false), cts.Token);
                }
                finally
                {
                    cts.Cancel();
                    admin.Stop();
                    using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath))
                    {
                        for (int i = 0; i < FleetValues.Length; i++)
                            if (saved[i] == null) key.DeleteValue(FleetValues[i], false);
                            else key.SetValue(FleetValues[i], saved[i]);
                        // Mono writes registry changes out a moment later; the test host may exit first.
                        key.Flush();
                    }
                }
            }
        }

        static bool CanConnect(int port)
        {
            try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } }
            catch (SocketException) { return false; }
        }

        static async Task WaitUntil(Func<bool> condition, string what, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("Waited in vain for " + what);
                await Task.Delay(100);
            }
        }

        /// <summary>One registration round as the client's loop runs it.</summary>
        static Task RegisterOnce(FleetRegistrationService client) =>
            (Task)typeof(FleetRegistrationService).GetMethod("RegisterWithAdminOnce", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(client, new object[] { "127.0.0.1" });

        /// <summary>What the admin's app sends to a client's enrolment listener on 28029.</summary>
        static void Ping(object message)
        {
            using (var c = new TcpClient("127.0.0.1", 28029))
            using (var w = new StreamWriter(c.GetStream(), Encoding.UTF8) { AutoFlush = true })
                w.WriteLine(NetworkEncryption.Encrypt(JsonConvert.SerializeObject(message)));
        }

        [Fact]
        public async Task Client_RegistersWithAdmin_StoresPolicy_FollowsPolicyRefreshAndDisconnect()
        {
            await AsClientOfAdmin(async (adminDb, clientDb, ct) =>
            {
                adminDb.SaveAdminPolicy(new AdminPolicy { RegistrationMode = RegistrationMode.AutoApprove, PolicyVersion = "1", HeartbeatIntervalMinutes = 30 });
                var reader = new AdminPolicyReader(clientDb);
                var client = new FleetRegistrationService(null, null, reader, clientDb);
                object guestAuth;
                using (var key = Registry.LocalMachine.OpenSubKey(LanmanPath)) guestAuth = key?.GetValue("AllowInsecureGuestAuth");
                client.Start(ct);
                try
                {
                    // The loop's first round comes 15 s after the start.
                    await WaitUntil(() => clientDb.LoadReceivedPolicy() != null, "the first registration", 40);
                    Assert.Equal(MachineStatus.Approved, adminDb.GetMachineStatus(Environment.MachineName));
                    var received = reader.GetPolicy();
                    Assert.Equal("1", received.PolicyVersion);
                    Assert.Equal(adminDb.GetPolicySetting("AdminCertFingerprint"), received.AdminCertFingerprint);
                    Assert.Equal(1, GetValue("AdminMachineLocked"));
                    // The machine's Windows file-sharing settings are left as they were.
                    using (var key = Registry.LocalMachine.OpenSubKey(LanmanPath)) Assert.Equal(guestAuth, key?.GetValue("AllowInsecureGuestAuth"));

                    // The admin changes the policy and asks the client to fetch it now, not in 30 minutes.
                    adminDb.SetPolicySetting("PolicyVersion", "2");
                    Ping(new { action = "policy_refresh" });
                    await WaitUntil(() => reader.GetPolicy()?.PolicyVersion == "2", "the refreshed policy", 10);

                    Ping(new { action = "disconnect" });
                    await WaitUntil(() => clientDb.LoadReceivedPolicy() == null, "the disconnect", 10);
                    Assert.Null(GetValue("AdminMachine"));
                    Assert.Null(GetValue("AdminMachineLocked"));
                    Assert.Null(reader.GetPolicy());
                }
                finally
                {
                    client.Stop();
                }
            });
        }

        [Fact]
        public async Task EnrolmentToken_ApprovesIntoItsGroupOnce_ThenIsRefused()
        {
            await AsClientOfAdmin(async (adminDb, clientDb, ct) =>
            {
                adminDb.UpsertGroup("Lab", "lab machines", null);
                string token = adminDb.CreateEnrollmentToken("Lab");
                var client = new FleetRegistrationService(null, null, new AdminPolicyReader(clientDb), clientDb);

                SetValue("EnrollToken", token);
                await RegisterOnce(client);
                var machine = adminDb.GetMachine(Environment.MachineName);
                Assert.Equal(MachineStatus.Approved, machine.Status);
                Assert.Equal("Lab", machine.GroupName);
                Assert.NotNull(clientDb.LoadReceivedPolicy());
                Assert.Null(GetValue("EnrollToken"));

                // The same token again, from a machine the admin has set back to pending: no approval.
                adminDb.SetMachineStatus(Environment.MachineName, MachineStatus.Pending);
                clientDb.ClearReceivedPolicy();
                SetValue("EnrollToken", token);
                await RegisterOnce(client);
                Assert.Equal(MachineStatus.Pending, adminDb.GetMachineStatus(Environment.MachineName));
                Assert.Null(clientDb.LoadReceivedPolicy());
                Assert.Equal(token, GetValue("EnrollToken"));
                Assert.Equal(new[] { "enroll_token_refused", "enroll_token_accepted" },
                    adminDb.GetAuditLogs().ConvertAll(e => e.Action).ToArray());
            });
        }

        [Fact]
        public async Task QueuedEvents_GoWithTheNextAcceptedRegistration_IntoFleetEventsOnce()
        {
            await AsClientOfAdmin(async (adminDb, clientDb, ct) =>
            {
                adminDb.SaveAdminPolicy(new AdminPolicy { RegistrationMode = RegistrationMode.AutoApprove });
                var reader = new AdminPolicyReader(clientDb);
                var outbox = new EventOutbox(TempDir(), reader);
                foreach (var type in new[] { "FirstTimeLogin", "SessionLogon" })
                    outbox.TryWrite(new LoginEvent { EventType = type, Username = "alice", Timestamp = DateTime.UtcNow.ToString("o") }, Environment.MachineName, canRetry: true, isFleetSafeEvent: false);
                var client = new FleetRegistrationService(null, outbox, reader, clientDb);
                await RegisterOnce(client);
                await RegisterOnce(client);
                var events = adminDb.GetFleetEvents(Environment.MachineName, DateTime.UtcNow.AddHours(-1));
                string user = "alice@" + Environment.MachineName;
                Assert.Equal(new[] { user + " FirstTimeLogin", user + " SessionLogon" }, events.Select(e => e.Username + " " + e.EventType).OrderBy(e => e));
            });
        }

        [Fact]
        public async Task EndpointInvitedByAddress_IsApprovedWhenItRegistersUnderItsName()
        {
            await AsClientOfAdmin(async (adminDb, clientDb, ct) =>
            {
                // As Add Endpoint records it; the machine then calls in from that address.
                adminDb.SetMachineInvite("127.0.0.1", "127.0.0.1", "Default", 1, DateTime.UtcNow.ToString("o"));
                await RegisterOnce(new FleetRegistrationService(null, null, new AdminPolicyReader(clientDb), clientDb));
                Assert.Equal(MachineStatus.Approved, adminDb.GetMachineStatus(Environment.MachineName));
                Assert.Equal(new[] { Environment.MachineName }, adminDb.GetAllMachines().ConvertAll(m => m.MachineId).ToArray());
                Assert.NotNull(clientDb.LoadReceivedPolicy());
            });
        }

        [Fact]
        public async Task AdminsPolicy_NamesTheAdminMachine()
        {
            await AsClientOfAdmin(async (adminDb, clientDb, ct) =>
            {
                adminDb.SaveAdminPolicy(new AdminPolicy { RegistrationMode = RegistrationMode.AutoApprove });
                await RegisterOnce(new FleetRegistrationService(null, null, new AdminPolicyReader(clientDb), clientDb));
                Assert.Equal(Environment.MachineName, clientDb.LoadReceivedPolicy().AdminMachine);
            });
        }

        [Fact]
        public void SetupIniRoleAdmin_StartsTheFleetListenerAtThisStart()
        {
            string ini = Path.Combine(Path.GetDirectoryName(typeof(FleetAdminListener).Assembly.Location), "setup.ini");
            ServiceTests.WithInstallRole(null, () =>
            {
                File.WriteAllText(ini, "Role=Admin");
                ServiceHostFixture.EnsureEnvironment();
                var host = new ServiceHostFixture.Host();
                host.Begin();
                try { WaitUntil(() => CanConnect(FleetAdminListener.Port), "the admin listener", 10).Wait(); }
                finally { host.End(); File.Delete(ini); }
            });
        }

        [Fact]
        public async Task Registration_NewMachineWaitsForApproval_BlockedMachineIsToldAndClears()
        {
            await AsClientOfAdmin(async (adminDb, clientDb, ct) =>
            {
                var client = new FleetRegistrationService(null, null, new AdminPolicyReader(clientDb), clientDb);

                // The default registration mode: a new machine is recorded as pending and gets no policy.
                await RegisterOnce(client);
                Assert.Equal(MachineStatus.Pending, adminDb.GetMachineStatus(Environment.MachineName));
                Assert.Null(clientDb.LoadReceivedPolicy());

                adminDb.SetMachineStatus(Environment.MachineName, MachineStatus.Approved);
                await RegisterOnce(client);
                Assert.NotNull(clientDb.LoadReceivedPolicy());
                Assert.Equal(1, GetValue("AdminMachineLocked"));

                adminDb.SetMachineStatus(Environment.MachineName, MachineStatus.Blocked);
                await RegisterOnce(client);
                Assert.Null(clientDb.LoadReceivedPolicy());
                Assert.Null(GetValue("AdminMachine"));
                Assert.Null(GetValue("AdminMachineLocked"));
            });
        }
    }
}
