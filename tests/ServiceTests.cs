using System;
using System.Collections.Generic;
using System.IO;
using GardeVio.Contracts;
using GardeVioService;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace GardeVio.Tests
{
    /// <summary>The service's parts; one collection, since the install role lives in HKLM.</summary>
    [Collection("Service")]
    public class ServiceTests
    {
        static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "gv-svc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs body with HKLM\SOFTWARE\GardeVio InstallRole set, restoring the old value after.</summary>
        internal static void WithInstallRole(string role, Action body)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GardeVio"))
            {
                var old = key.GetValue("InstallRole");
                try
                {
                    if (role == null) key.DeleteValue("InstallRole", false);
                    else key.SetValue("InstallRole", role);
                    body();
                }
                finally
                {
                    if (old == null) key.DeleteValue("InstallRole", false);
                    else key.SetValue("InstallRole", old);
                }
            }
        }

        [Fact]
        public void FleetDatabase_Admin_RegistersMachineAndConsumesTokenOnce()
        {
            var db = new FleetDatabase(TempDir(), isAdminRole: true);
            db.UpsertMachinePayload(new FleetRegistrationPayload { MachineId = "PC-1", Os = "Win11", GroupName = "Default", ActiveUsers = new List<string> { "bob" } });
            db.SetMachineStatus("PC-1", MachineStatus.Approved);

            var machine = db.GetMachine("PC-1");
            Assert.Equal("Win11", machine.Os);
            Assert.Equal(MachineStatus.Approved, db.GetMachineStatus("PC-1"));
            Assert.Equal(MachineStatus.Pending, db.GetMachineStatus("unknown"));

            string token = db.CreateEnrollmentToken("Default");
            Assert.Equal((true, "Default"), db.ValidateAndConsumeToken(token, "PC-1"));
            Assert.False(db.ValidateAndConsumeToken(token, "PC-2").Valid);
            Assert.False(db.ValidateAndConsumeToken("LAX-0000-0000", "PC-2").Valid);
        }

        [Fact]
        public void FleetDatabase_Client_KeepsReceivedPolicyAndIgnoresAdminTables()
        {
            var db = new FleetDatabase(TempDir(), isAdminRole: false);
            Assert.Null(db.LoadReceivedPolicy());
            db.SaveReceivedPolicy(JsonConvert.SerializeObject(new AdminPolicy { ManagedMode = true, PolicyVersion = "7", AdminMachine = "ADMIN" }));

            var policy = db.LoadReceivedPolicy();
            Assert.Equal("7", policy.PolicyVersion);
            Assert.Equal("ADMIN", policy.AdminMachine);
            Assert.NotNull(db.GetReceivedAt());
            // The admin-only calls answer as if nothing were stored.
            Assert.Null(db.CreateEnrollmentToken("Default"));
            Assert.Empty(db.GetAllMachines());
        }

        [Fact]
        public void AdminPolicyReader_ReadsAdminAndClientPolicies()
        {
            WithInstallRole("Admin", () =>
            {
                var db = new FleetDatabase(TempDir(), isAdminRole: true);
                db.SaveAdminPolicy(new AdminPolicy { ManagedMode = true, MachineEnabled = false, AdminMachine = "ADMIN" });
                var reader = new AdminPolicyReader(db);
                Assert.True(reader.IsManagedMode());
                Assert.False(reader.IsMachineEnabled());
            });

            WithInstallRole("Client", () =>
            {
                var db = new FleetDatabase(TempDir(), isAdminRole: false);
                var policy = new AdminPolicy { ManagedMode = true };
                policy.Users["carol"] = new UserPolicy { Enabled = false };
                policy.MachineRecords["PC-9"] = new MachineRecord { Status = MachineStatus.Blocked, ChannelOverrides = new ChannelControls { Email = false } };
                db.SaveReceivedPolicy(JsonConvert.SerializeObject(policy));
                var reader = new AdminPolicyReader(db);
                Assert.False(reader.IsUserEnabled("carol"));
                Assert.True(reader.IsUserEnabled("dave"));
                Assert.Equal(MachineStatus.Blocked, reader.GetMachineStatus("PC-9"));
                Assert.Equal(MachineStatus.Active, reader.GetMachineStatus("PC-OTHER"));
                Assert.False(reader.GetEffectiveChannelControls("PC-9").Email);
            });

            // Standalone: no policy, every gate open.
            WithInstallRole(null, () =>
            {
                var reader = new AdminPolicyReader(new FleetDatabase(TempDir(), isAdminRole: false));
                Assert.Null(reader.GetPolicy());
                Assert.True(reader.IsMachineEnabled());
            });
        }

        [Fact]
        public void NetworkEncryption_RoundTripsAndRefusesTamperedMessages()
        {
                        string cipher = NetworkEncryption.Encrypt("{\"status\":\"ok\"}");
            Assert.NotEqual(cipher, NetworkEncryption.Encrypt("{\"status\":\"ok\"}"));
            Assert.Equal("{\"status\":\"ok\"}", NetworkEncryption.Decrypt(cipher));

            byte[] raw = Convert.FromBase64String(cipher);
            raw[20] ^= 0x01;
            Assert.Equal(string.Empty, NetworkEncryption.Decrypt(Convert.ToBase64String(raw)));
            Assert.Equal(string.Empty, NetworkEncryption.Decrypt(Convert.ToBase64String(new byte[48])));
        }

        [Fact]
        public void LoginFrequencyMonitor_ScoresBurstsAndDormancy()
        {
            var monitor = new LoginFrequencyMonitor();
            var now = new DateTime(2025, 3, 1, 12, 0, 0);
            string burstUser = "burst-" + Guid.NewGuid().ToString("N");
            (float score, string reason) result = default;
            for (int i = 0; i < 6; i++)
                result = monitor.Score(burstUser, now.AddMinutes(i), now.AddMinutes(i - 1));
            Assert.Equal(0.35f, result.score, 3);
            Assert.StartsWith("Login frequency spike (6x", result.reason);

            string dormantUser = "dormant-" + Guid.NewGuid().ToString("N");
            var dormant = monitor.Score(dormantUser, now, now.AddDays(-20));
            Assert.Equal(0.40f, dormant.score, 3);
            Assert.Equal("Account was inactive for 20 days", dormant.reason);
            Assert.Equal((0f, (string)null), monitor.Score("quiet-" + Guid.NewGuid().ToString("N"), now, now.AddDays(-1)));
            Assert.Equal((0f, (string)null), monitor.Score("", now, null));

            // Live sign-ins scored before the stored history arrives are not counted again from it.
            string liveUser = "live-" + Guid.NewGuid().ToString("N");
            for (int i = 0; i < 3; i++)
                monitor.Score(liveUser, now.AddMinutes(i), null);
            var history = new[] { now.AddMinutes(-5), now, now.AddMinutes(1), now.AddMinutes(2) };
            Assert.Equal((0f, (string)null), monitor.Score(liveUser, now.AddMinutes(3), now.AddMinutes(2), history));
            Assert.StartsWith("Login frequency spike (6x", monitor.Score(liveUser, now.AddMinutes(4), now.AddMinutes(3)).reason);
        }
    }
}
