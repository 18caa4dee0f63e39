using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using GardeVio.Contracts;
using GardeVio.UI;
using GardeVio.UI.Helpers;
using GardeVioService;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace GardeVio
{
    /// <summary>
    /// The Fleet Status tab of a client machine: its connection to the admin, the policy it
    /// received, and joining (an enrolment token), leaving and syncing. What it shows comes from
    /// the registry values the service's FleetRegistrationService keeps and the policy it stored
    /// in fleet.db; join, leave and sync reach the service through its enrolment listener.
    /// </summary>
    public partial class MainForm
    {
        private const string FleetRegistryPath = @"SOFTWARE\GardeVio";
        private const int FleetEnrollmentPort = 28029;

        private static FleetDatabase OpenFleetDatabase() =>
            new FleetDatabase(AdminPolicyClientReader.StateDir, AdminPolicyClientReader.IsAdmin());

        private static object GetFleetRegistryValue(string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(FleetRegistryPath))
                    return key?.GetValue(name);
            }
            catch (Exception ex)
            {
                Logger.Log("[Fleet] Registry read failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// One line to a machine's enrolment listener (28029), encrypted with the fleet key as the
        /// listener reads it; message gets the address this end of the connection has, which is
        /// this admin as the other machine reaches it. Returns the decrypted answer when asked for.
        /// </summary>
        private static async Task<string> SendFleetPingAsync(string host, Func<string, object> message, bool readAnswer = false)
        {
            using (var client = new TcpClient())
            {
                var connect = client.ConnectAsync(host, FleetEnrollmentPort);
                if (await Task.WhenAny(connect, Task.Delay(5000)) != connect)
                    throw new TimeoutException($"{host}:{FleetEnrollmentPort} did not answer.");
                await connect;

                var stream = client.GetStream();
                string localAddress = ((System.Net.IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                await writer.WriteLineAsync(NetworkEncryption.Encrypt(JsonConvert.SerializeObject(message(localAddress))));
                if (!readAnswer) return null;

                var read = new StreamReader(stream, Encoding.UTF8).ReadLineAsync();
                if (await Task.WhenAny(read, Task.Delay(5000)) != read)
                    throw new TimeoutException($"{host}:{FleetEnrollmentPort} sent no answer.");
                return NetworkEncryption.Decrypt(await read);
            }
        }

        private void InitializeClientFleetStatusPanel()
        {
            _clientFleetStatusContainer = new DoubleBufferedPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = backgroundSecondaryColor };

            _clientFleetStatusHeaderPanel = new Panel { Location = new Point(20, 10), Size = new Size(700, 60), BackColor = transparentColor };
            var title = StyleHelper.CreateSectionTitle("Fleet Status");
            title.Location = new Point(0, 0);
            var subtitle = StyleHelper.CreateSectionSubtitle("This machine's connection to its fleet admin and the policy it received.");
            subtitle.Location = new Point(2, 32);
            _clientFleetStatusHeaderPanel.Controls.AddRange(new Control[] { title, subtitle });

            _fleetWarningBanner = new Panel { Location = new Point(20, 75), Size = new Size(700, 36), BackColor = Color.FromArgb(254, 243, 199), Visible = false };
            _lblFleetWarningText = new Label { Location = new Point(12, 9), Size = new Size(676, 20), ForeColor = Color.FromArgb(180, 83, 9), BackColor = transparentColor, UseMnemonic = false };
            _fleetWarningBanner.Controls.Add(_lblFleetWarningText);

            int y = 0;
            _fleetCardConnection = CreateFleetCard("Connection", new Point(20, 120), 345, 200);
            y = 40;
            _lblFleetConnStatus = AddFleetRow(_fleetCardConnection, "Status", ref y);
            _lblFleetAdminNode = AddFleetRow(_fleetCardConnection, "Admin machine", ref y);
            _lblFleetAdminName = AddFleetRow(_fleetCardConnection, "Admin", ref y);
            _lblFleetAdminContact = AddFleetRow(_fleetCardConnection, "Contact", ref y);
            _lblFleetLastSynced = AddFleetRow(_fleetCardConnection, "Last sync", ref y);
            _lblTlsStatus = AddFleetRow(_fleetCardConnection, "TLS", ref y);

            _fleetCardMachine = CreateFleetCard("This machine", new Point(375, 120), 345, 200);
            y = 40;
            _lblFleetMachineId = AddFleetRow(_fleetCardMachine, "Machine id", ref y);
            _lblFleetGroup = AddFleetRow(_fleetCardMachine, "Group", ref y);
            _lblFleetRegistration = AddFleetRow(_fleetCardMachine, "Registration", ref y);
            _lblPendingEvents = AddFleetRow(_fleetCardMachine, "Pending events", ref y);

            _fleetCardPolicy = CreateFleetCard("Policy", new Point(20, 330), 345, 160);
            y = 40;
            _lblFleetManagedMode = AddFleetRow(_fleetCardPolicy, "Mode", ref y);
            _fleetChannelCard = new Panel { Location = new Point(0, y), Size = new Size(345, 90), BackColor = transparentColor };
            int cy = 0;
            _lblFleetChannelEmail = AddFleetRow(_fleetChannelCard, "Email", ref cy);
            _lblFleetChannelWa = AddFleetRow(_fleetChannelCard, "WhatsApp", ref cy);
            _lblFleetChannelPush = AddFleetRow(_fleetChannelCard, "Push", ref cy);
            _fleetCardPolicy.Controls.Add(_fleetChannelCard);

            _fleetSyncCard = CreateFleetCard("Join, leave, sync", new Point(375, 330), 345, 240);
            _adminIpPanel = new Panel { Location = new Point(0, 36), Size = new Size(345, 150), BackColor = transparentColor };
            var lblAdmin = new Label { Text = "Admin machine (IP or hostname)", Location = new Point(15, 0), AutoSize = true, ForeColor = textSecondaryColor, BackColor = transparentColor };
            _txtAdminMachineClient = new TextBox { Location = new Point(15, 20), Width = 310, BorderStyle = BorderStyle.FixedSingle };
            var lblToken = new Label { Text = "Enrolment token", Location = new Point(15, 50), AutoSize = true, ForeColor = textSecondaryColor, BackColor = transparentColor };
            _txtEnrollToken = new TextBox { Location = new Point(15, 70), Width = 310, BorderStyle = BorderStyle.FixedSingle };
            _btnJoinFleet = ControlExtensions.CreateModernButton("Join", successColor, new Point(15, 104), 95);
            _btnJoinFleet.Click += (s, e) => JoinFleet();
            _adminIpPanel.Controls.AddRange(new Control[] { lblAdmin, _txtAdminMachineClient, lblToken, _txtEnrollToken, _btnJoinFleet });
            _btnLeaveFleet = ControlExtensions.CreateModernButton("Leave", dangerColor, new Point(15, 190), 95);
            _btnLeaveFleet.Click += (s, e) => LeaveFleet();
            _btnForceSync = ControlExtensions.CreateModernButton("Force Sync", primaryColor, new Point(120, 190), 120);
            _btnForceSync.Click += async (s, e) => await ForceFleetSync();
            _fleetSyncCard.Controls.AddRange(new Control[] { _adminIpPanel, _btnLeaveFleet, _btnForceSync });

            _clientFleetStatusContainer.Controls.AddRange(new Control[] { _clientFleetStatusHeaderPanel, _fleetWarningBanner,
                _fleetCardConnection, _fleetCardMachine, _fleetCardPolicy, _fleetSyncCard });
            panelClientFleetStatus.Controls.Add(_clientFleetStatusContainer);

            btnNavFleetStatus.Click += (s, e) => RefreshClientFleetStatus();
            // The service may receive a policy, or be told to forget its admin, at any heartbeat.
            _fleetDisconnectPollTimer = new System.Windows.Forms.Timer(components) { Interval = 15000 };
            _fleetDisconnectPollTimer.Tick += (s, e) => { if (btnNavFleetStatus.Visible) RefreshClientFleetStatus(); };
            _fleetDisconnectPollTimer.Start();
        }

        private Panel CreateFleetCard(string caption, Point location, int width, int height)
        {
            var card = StyleHelper.CreateCardPanel();
            card.Location = location;
            card.Size = new Size(width, height);
            card.Controls.Add(new Label { Text = caption, Font = _navBoldFont, ForeColor = textColor, Location = new Point(15, 12), AutoSize = true, BackColor = transparentColor });
            return card;
        }

        private Label AddFleetRow(Panel card, string caption, ref int y)
        {
            card.Controls.Add(new Label { Text = caption, Location = new Point(15, y), Size = new Size(110, 20), ForeColor = textSecondaryColor, BackColor = transparentColor });
            var value = new Label { Text = "-", Location = new Point(125, y), Size = new Size(card.Width - 135, 20), ForeColor = textColor, BackColor = transparentColor, UseMnemonic = false, AutoEllipsis = true };
            card.Controls.Add(value);
            y += 26;
            return value;
        }

        /// <summary>
        /// Reads the connection afresh. When it changed since the last look (a policy came in, or the
        /// admin let this machine go), the channel lockdown is worked out again.
        /// </summary>
        private void RefreshClientFleetStatus()
        {
            if (_lblFleetConnStatus == null) return;
            try
            {
                string machine = Environment.MachineName;
                string adminMachine = GetFleetRegistryValue("AdminMachine") as string;
                bool locked = GetFleetRegistryValue("AdminMachineLocked") is int l && l == 1;
                var db = OpenFleetDatabase();
                AdminPolicy policy = db.LoadReceivedPolicy();
                DateTime? receivedAt = db.GetReceivedAt();
                MachineRecord record = null;
                policy?.MachineRecords?.TryGetValue(machine, out record);

                bool connected = policy != null && !string.IsNullOrEmpty(adminMachine);
                _lblFleetConnStatus.Text = connected ? "Connected" : string.IsNullOrEmpty(adminMachine) ? "Not connected" : "Waiting for the admin";
                _lblFleetConnStatus.ForeColor = connected ? successColor : string.IsNullOrEmpty(adminMachine) ? dangerColor : warningColor;
                _lblFleetAdminNode.Text = adminMachine ?? policy?.AdminMachine ?? "-";
                _lblFleetAdminName.Text = string.IsNullOrEmpty(policy?.AdminName) ? "-" : policy.AdminName;
                _lblFleetAdminContact.Text = string.IsNullOrEmpty(policy?.AdminContact) ? "-" : policy.AdminContact;
                _lblFleetLastSynced.Text = receivedAt.HasValue ? receivedAt.Value.ToLocalTime().ToString("g") : "Never";
                _lblTlsStatus.Text = policy == null ? "-" : string.IsNullOrEmpty(policy.AdminCertFingerprint)
                    ? "TLS 1.2, admin certificate not pinned"
                    : "TLS 1.2, pinned " + policy.AdminCertFingerprint.Substring(0, Math.Min(16, policy.AdminCertFingerprint.Length)) + "...";

                _lblFleetMachineId.Text = machine;
                _lblFleetGroup.Text = GetFleetRegistryValue("GroupName") as string ?? record?.GroupName ?? "Default";
                _lblFleetRegistration.Text = record != null ? record.Status.ToString() : connected ? "Approved" : string.IsNullOrEmpty(adminMachine) ? "Not registered" : "Pending";
                try { _lblPendingEvents.Text = new EventOutbox(AdminPolicyClientReader.StateDir, null).GetPendingRows().Count.ToString(); }
                catch (Exception ex) { _lblPendingEvents.Text = "-"; Logger.Log("[Fleet] Outbox read failed: " + ex.Message); }

                _lblFleetManagedMode.Text = policy == null ? "No policy" : policy.ManagedMode ? "Managed by the administrator" : "Not managed";
                var user = AdminPolicyClientReader.GetUserLocalControls(Environment.UserName);
                var effective = AdminPolicyClientReader.GetEffectiveChannelControls(machine);
                SetFleetChannel(_lblFleetChannelEmail, user.Email && effective.Email);
                SetFleetChannel(_lblFleetChannelWa, user.WhatsApp && effective.WhatsApp);
                SetFleetChannel(_lblFleetChannelPush, user.Push && effective.Push);

                _fleetWarningBanner.Visible = !connected;
                _lblFleetWarningText.Text = string.IsNullOrEmpty(adminMachine)
                    ? "This machine has no fleet admin. Join with the admin's address and an enrolment token."
                    : $"Not connected yet: {adminMachine} has not sent a policy (approval pending, or the admin is not reachable).";
                _btnJoinFleet.Enabled = !locked;
                _btnLeaveFleet.Enabled = !string.IsNullOrEmpty(adminMachine);
                _btnForceSync.Enabled = !string.IsNullOrEmpty(adminMachine);

                // The label keeps what it last saw; the first look finds the lockdown LoadSettings set.
                string seen = connected + "|" + receivedAt?.ToString("o");
                if (_lblFleetConnStatus.Tag is string before && before != seen)
                    RefreshAdminMode();
                _lblFleetConnStatus.Tag = seen;
            }
            catch (Exception ex)
            {
                Logger.Log("[Fleet] Status refresh failed: " + ex.Message);
            }
        }

        private void SetFleetChannel(Label label, bool allowed)
        {
            label.Text = allowed ? "Allowed" : "Locked by the administrator";
            label.ForeColor = allowed ? successColor : dangerColor;
        }

        /// <summary>
        /// Writes the admin and the token where the service's registration loop reads them, then
        /// wakes the loop through the service's own listener so it registers now.
        /// </summary>
        private async void JoinFleet()
        {
            string adminMachine = _txtAdminMachineClient.Text.Trim();
            string token = _txtEnrollToken.Text.Trim();
            if (adminMachine.Length == 0 || token.Length == 0)
            {
                MessageBox.Show(this, "Enter the admin machine and the enrolment token.", "Join fleet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(FleetRegistryPath))
                {
                    key.SetValue("AdminMachine", adminMachine, RegistryValueKind.String);
                    key.SetValue("EnrollToken", token, RegistryValueKind.String);
                    key.Flush();
                }
                Logger.Log($"[Fleet] Joining {adminMachine} with an enrolment token.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save the fleet settings: " + ex.Message, "Join fleet", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _txtEnrollToken.Clear();
            RefreshClientFleetStatus();
            try { await SendFleetPingAsync("127.0.0.1", _ => new { action = "policy_refresh" }); }
            catch (Exception ex) { Logger.Log("[Fleet] Service not reached, it joins at its next round: " + ex.Message); }
        }

        /// <summary>
        /// Forgets the admin as the service does when it is disconnected: the registry values and
        /// the received policy go, and the service is told so it drops its cached policy too.
        /// </summary>
        private async void LeaveFleet()
        {
            if (MessageBox.Show(this, "Leave the fleet? Policies from the admin stop applying to this machine.", "Leave fleet",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(FleetRegistryPath))
                {
                    foreach (var name in new[] { "AdminMachine", "GroupName", "AdminMachineLocked" })
                        key.DeleteValue(name, false);
                    key.Flush();
                }
                OpenFleetDatabase().ClearReceivedPolicy();
                Logger.Log("[Fleet] Left the fleet.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not leave the fleet: " + ex.Message, "Leave fleet", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            RefreshClientFleetStatus();
            try { await SendFleetPingAsync("127.0.0.1", _ => new { action = "disconnect" }); }
            catch (Exception ex) { Logger.Log("[Fleet] Service not reached for the disconnect: " + ex.Message); }
        }

        /// <summary>Asks the service to register with its admin now rather than at the next heartbeat.</summary>
        private async Task ForceFleetSync()
        {
            _btnForceSync.Enabled = false;
            try
            {
                string answer = await SendFleetPingAsync("127.0.0.1", _ => new { action = "remote_cmd", cmd = "force_sync" }, readAnswer: true);
                _lblFleetLastSynced.Text = answer != null && answer.Contains("\"ok\"") ? "Syncing..." : "Sync not confirmed";
                await Task.Delay(5000);
                RefreshClientFleetStatus();
            }
            catch (Exception ex)
            {
                Logger.Log("[Fleet] Force sync failed: " + ex.Message);
                MessageBox.Show(this, "The service did not answer: " + ex.Message, "Force Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _btnForceSync.Enabled = true;
            }
        }
    }
}
