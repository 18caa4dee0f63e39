extern alias app;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using app::GardeVio;
using GardeVio.Contracts;
using GardeVioService;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;
using static GardeVio.Tests.MainWindowTests;

namespace GardeVio.Tests
{
    /// <summary>
    /// The fleet tabs of the main window: the admin's Fleet Management over its fleet.db while its
    /// listener (28028) answers a client, and a client's Fleet Status over the policy it received.
    /// The role lives in HKLM and one window exists at a time, hence the shared collection.
    /// </summary>
    [Collection("MainWindow")]
    public class FleetTabTests : IDisposable
    {
        const string RegistryPath = @"SOFTWARE\GardeVio";
        static readonly string[] FleetValues = { "InstallRole", "AdminMachine", "GroupName", "EnrollToken", "AdminMachineLocked", "FleetEventsForwardedUntil" };
        readonly string _root = Path.Combine(Path.GetTempPath(), "gv-fleettab-" + Guid.NewGuid().ToString("N"));
        readonly object[] _saved = new object[FleetValues.Length];

        public FleetTabTests()
        {
            for (int i = 0; i < FleetValues.Length; i++) _saved[i] = GetValue(FleetValues[i]);
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath))
                foreach (var name in FleetValues) key.DeleteValue(name, false);
            UseMachine("admin");
        }

        public void Dispose()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                for (int i = 0; i < FleetValues.Length; i++)
                    if (_saved[i] == null) key.DeleteValue(FleetValues[i], false);
                    else key.SetValue(FleetValues[i], _saved[i]);
                key.Flush();
            }
        }

        /// <summary>The app's settings and the service's state folder of one machine, as its runs have them.</summary>
        string UseMachine(string name)
        {
            foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("ProgramData", "programdata") })
            {
                string path = Path.Combine(_root, name, folder);
                Directory.CreateDirectory(path);
                Environment.SetEnvironmentVariable(variable, path);
            }
            return Path.Combine(_root, name, "programdata", "GardeVio");
        }

        static object GetValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RegistryPath)) return key?.GetValue(name);
        }

        static void SetValue(string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath)) key.SetValue(name, value);
        }

        /// <summary>Clicks a button as the user does: its section of the tab brought up first.</summary>
        static void Click(Control root, string text)
        {
            var button = All(root).OfType<Button>().Single(b => b.Text == text);
            for (Control c = button; c != null; c = c.Parent)
                if (c is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
            Application.DoEvents();
            button.PerformClick();
            Application.DoEvents();
        }

        static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        static MainForm OpenWindow(string navButton)
        {
            var form = new MainForm();
            form.Show();
            Application.DoEvents();
            var nav = Field<Button>(form, navButton);
            Assert.True(nav.Visible, navButton + " is hidden for this role");
            nav.PerformClick();
            Application.DoEvents();
            return form;
        }

        /// <summary>One registration round of the client's service, off the window's thread.</summary>
        static void RegisterOnce(FleetRegistrationService client) =>
            Task.Run(() => (Task)typeof(FleetRegistrationService).GetMethod("RegisterWithAdminOnce", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(client, new object[] { "127.0.0.1" })).Wait();

        /// <summary>Runs body with this machine as a fleet admin whose service listens on 28028.</summary>
        void AsAdmin(Action<FleetDatabase> body)
        {
            SetValue("InstallRole", "Admin");
            var adminDb = new FleetDatabase(UseMachine("admin"), isAdminRole: true);
            var listener = new FleetAdminListener(adminDb);
            using (var cts = new CancellationTokenSource())
            {
                listener.Start(cts.Token);
                try
                {
                    var until = DateTime.UtcNow.AddSeconds(30);
                    while (!CanConnect(FleetAdminListener.Port) && DateTime.UtcNow < until) Thread.Sleep(100);
                    body(adminDb);
                }
                finally
                {
                    cts.Cancel();
                    listener.Stop();
                }
            }
        }

        static bool CanConnect(int port)
        {
            try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } }
            catch (SocketException) { return false; }
        }

        static string MachineStatusInTable(DataGridView grid) =>
            grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == Environment.MachineName).Cells[1].Value as string;

        [Fact]
        public void AdminTab_ListsRegisteredMachine_ApproveAndBlockReachTheClientsNextAnswer()
        {
            AsAdmin(adminDb =>
            {
                var clientDb = new FleetDatabase(Path.Combine(_root, "client"), isAdminRole: false);
                var client = new FleetRegistrationService(null, null, new AdminPolicyReader(clientDb), clientDb);
                RegisterOnce(client);

                var form = OpenWindow("btnNavFleetManagement");
                try
                {
                    var table = Field<DataGridView>(form, "dgvFleetTable");
                    Assert.Equal("Pending", MachineStatusInTable(table));

                    table.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == Environment.MachineName).Selected = true;
                    Click(form, "Approve");
                    RegisterOnce(client);
                    Assert.NotNull(clientDb.LoadReceivedPolicy());
                    Assert.Equal("Approved", MachineStatusInTable(table));

                    Click(form, "Block");
                    Assert.Equal("Blocked", MachineStatusInTable(table));
                    RegisterOnce(client);
                    Assert.Null(clientDb.LoadReceivedPolicy());
                    Assert.Equal(new[] { "machine_blocked", "machine_approved" },
                        adminDb.GetAuditLogs().Select(a => a.Action).ToArray());
                }
                finally { ExitThroughTray(form); form.Dispose(); }
            });
        }

        [Fact]
        public void TokenMadeInAdminTab_JoinedFromClientTab_EnrolsOnce()
        {
            AsAdmin(adminDb =>
            {
                adminDb.UpsertGroup("Lab", "lab machines", null);
                string token;
                var adminForm = OpenWindow("btnNavFleetManagement");
                try
                {
                    Field<ComboBox>(adminForm, "_cbTokenGroup").SelectedItem = "Lab";
                    Click(adminForm, "Create Token");
                    token = (string)Field<DataGridView>(adminForm, "_dgvTokens").SelectedRows[0].Cells[0].Value;
                }
                finally { ExitThroughTray(adminForm); adminForm.Dispose(); }

                // The client machine: its own state, its role, its window.
                SetValue("InstallRole", "Client");
                var clientDb = new FleetDatabase(UseMachine("client"), isAdminRole: false);
                var client = new FleetRegistrationService(null, null, new AdminPolicyReader(clientDb), clientDb);
                var clientForm = OpenWindow("btnNavFleetStatus");
                try
                {
                    Field<TextBox>(clientForm, "_txtAdminMachineClient").Text = "127.0.0.1";
                    Field<TextBox>(clientForm, "_txtEnrollToken").Text = token;
                    Click(clientForm, "Join");
                    Assert.Equal("127.0.0.1", GetValue("AdminMachine"));
                    RegisterOnce(client);

                    var machine = adminDb.GetMachine(Environment.MachineName);
                    Assert.Equal(MachineStatus.Approved, machine.Status);
                    Assert.Equal("Lab", machine.GroupName);
                    var used = adminDb.GetAllTokens().Single(t => t.Token == token);
                    Assert.True(used.Used);
                    Assert.Equal(Environment.MachineName, used.UsedBy);

                    Field<Button>(clientForm, "btnNavFleetStatus").PerformClick();
                    Assert.Equal("Connected", Field<Label>(clientForm, "_lblFleetConnStatus").Text);
                }
                finally { ExitThroughTray(clientForm); clientForm.Dispose(); }
            });
        }

        [Fact]
        public void ClientTab_UnderManagedPolicy_ShowsAdmin_AndLocksForbiddenChannel()
        {
            SetValue("InstallRole", "Client");
            SetValue("AdminMachine", "ADMINBOX");
            SetValue("AdminMachineLocked", 1);
            var policy = new AdminPolicy { ManagedMode = true, AdminName = "Dana Admin", AdminContact = "it@example.org", PolicyVersion = "3" };
            policy.MachineRecords[Environment.MachineName] = new MachineRecord
            {
                Status = MachineStatus.Approved,
                GroupName = "Lab",
                ChannelOverrides = new ChannelControls { Email = false }
            };
            new FleetDatabase(UseMachine("client"), isAdminRole: false).SaveReceivedPolicy(JsonConvert.SerializeObject(policy));

            var form = OpenWindow("btnNavFleetStatus");
            try
            {
                Assert.Equal("Connected", Field<Label>(form, "_lblFleetConnStatus").Text);
                Assert.Equal("ADMINBOX", Field<Label>(form, "_lblFleetAdminNode").Text);
                Assert.Equal("Dana Admin", Field<Label>(form, "_lblFleetAdminName").Text);
                Assert.Equal("it@example.org", Field<Label>(form, "_lblFleetAdminContact").Text);
                Assert.Equal("Managed by the administrator", Field<Label>(form, "_lblFleetManagedMode").Text);
                Assert.Equal("Locked by the administrator", Field<Label>(form, "_lblFleetChannelEmail").Text);
                Assert.Equal("Allowed", Field<Label>(form, "_lblFleetChannelWa").Text);

                // The email settings themselves sit under the lockdown, which names the admin.
                var overlay = Field<Panel>(form, "panelEmailSettings").Controls["panelEmailSettings_LockdownOverlay"];
                Assert.NotNull(overlay);
                string shown = string.Join("\n", All(overlay).OfType<Label>().Select(l => l.Text));
                Assert.Contains("Dana Admin", shown);
                Assert.Contains("it@example.org", shown);
                Assert.False(Field<CheckBox>(form, "chkEmailNotification").Enabled);
            }
            finally { ExitThroughTray(form); form.Dispose(); }
        }
    }
}
