using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GardeVio.Contracts;
using GardeVio.UI;
using GardeVio.UI.Controls;
using GardeVio.UI.Helpers;
using GardeVioService;
using Newtonsoft.Json;

namespace GardeVio
{
    /// <summary>
    /// The Fleet Management tab of the admin machine, over the fleet.db its service answers
    /// clients from: machines (approve, block, remove, add an endpoint), enrolment tokens, groups,
    /// fleet events, the audit log and the policy the clients receive.
    /// </summary>
    public partial class MainForm
    {
        private const string AllFilter = "All";

        private void InitializeFleetManagementPanel()
        {
            var title = StyleHelper.CreateSectionTitle("Fleet Management");
            title.Location = new Point(20, 10);
            var sections = new TabControl { Location = new Point(20, 50), Size = new Size(740, 510), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            sections.TabPages.AddRange(new[] { BuildMachinesPage(), BuildTokensPage(), BuildGroupsPage(), BuildFleetEventsPage(), BuildAuditPage(), BuildPolicyPage() });
            panelFleetManagement.Controls.AddRange(new Control[] { title, sections });

            btnNavFleetManagement.Click += (s, e) => RefreshFleetManagement();
            // Machines call in at every heartbeat; the table follows while the tab is open.
            _autoRefreshTimer = new System.Windows.Forms.Timer(components) { Interval = 30000 };
            _autoRefreshTimer.Tick += (s, e) => { if (panelFleetManagement.Visible) RefreshFleetMachines(); };
            _autoRefreshTimer.Start();
        }

        private static DataGridView CreateFleetGrid(Point location, Size size, params string[] columns)
        {
            var grid = new DataGridView
            {
                Location = location,
                Size = size,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = ColorScheme.SurfaceColor
            };
            foreach (var c in columns) grid.Columns.Add(c.Replace(" ", ""), c);
            return grid;
        }

        private Button AddFleetButton(Control parent, string text, Color color, Point location, int width, Action onClick)
        {
            var button = ControlExtensions.CreateModernButton(text, color, location, width);
            button.Click += (s, e) => onClick();
            parent.Controls.Add(button);
            return button;
        }

        private static string SelectedCell(DataGridView grid) =>
            grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Cells[0].Value as string : null;

        private static void AuditFleetAction(FleetDatabase db, string action, string machineId, object details = null) =>
            db.AppendAuditLog(action, machineId, Environment.UserName, details == null ? null : JsonConvert.SerializeObject(details));

        private void RefreshFleetManagement()
        {
            RefreshFleetMachines();
            RefreshFleetTokens();
            RefreshFleetGroups();
            RefreshFleetEvents();
            RefreshFleetAudit();
            LoadFleetPolicyEditor();
        }

        // Machines

        private TabPage BuildMachinesPage()
        {
            var page = new TabPage("Machines") { BackColor = surfaceColor };
            txtSearchFleetNodes = new TextBox { Location = new Point(10, 14), Width = 200, BorderStyle = BorderStyle.FixedSingle };
            txtSearchFleetNodes.TextChanged += (s, e) => ShowFleetMachines();
            cbGroupFilter = new ComboBox { Location = new Point(220, 14), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            cbGroupFilter.SelectedIndexChanged += (s, e) => ShowFleetMachines();
            page.Controls.AddRange(new Control[] { txtSearchFleetNodes, cbGroupFilter });
            AddFleetButton(page, "Add Endpoint", primaryColor, new Point(380, 8), 130, AddFleetEndpoint);
            AddFleetButton(page, "Refresh", secondaryColor, new Point(520, 8), 90, RefreshFleetMachines);

            dgvFleetTable = CreateFleetGrid(new Point(10, 54), new Size(710, 360), "Machine", "Status", "Group", "IP address", "OS", "Version", "Last seen", "Pending events", "Users");
            page.Controls.Add(dgvFleetTable);
            AddFleetButton(page, "Approve", successColor, new Point(10, 424), 100, () => SetSelectedMachineStatus(MachineStatus.Approved));
            AddFleetButton(page, "Block", warningColor, new Point(120, 424), 100, () => SetSelectedMachineStatus(MachineStatus.Blocked));
            AddFleetButton(page, "Remove", dangerColor, new Point(230, 424), 100, () => SetSelectedMachineStatus(MachineStatus.Removed));
            return page;
        }

        private void RefreshFleetMachines()
        {
            try
            {
                var db = OpenFleetDatabase();
                _lastFleetData = new FleetRegistryData { Machines = db.GetAllMachines() };
                string group = cbGroupFilter.SelectedItem as string;
                var groups = new List<string> { AllFilter };
                groups.AddRange(db.GetAllGroups().Select(g => g.GroupName));
                groups.AddRange(_lastFleetData.Machines.Select(m => m.GroupName).Where(g => !groups.Contains(g)).Distinct());
                cbGroupFilter.Items.Clear();
                cbGroupFilter.Items.AddRange(groups.ToArray());
                cbGroupFilter.SelectedItem = group != null && groups.Contains(group) ? group : AllFilter;
                ShowFleetMachines();
            }
            catch (Exception ex)
            {
                Logger.Log("[FleetManagement] Machines refresh failed: " + ex.Message);
            }
        }

        /// <summary>The last machine list through the search box and the group filter.</summary>
        private void ShowFleetMachines()
        {
            if (_lastFleetData == null) return;
            string search = txtSearchFleetNodes.Text.Trim();
            string group = cbGroupFilter.SelectedItem as string ?? AllFilter;
            string selected = SelectedCell(dgvFleetTable);
            dgvFleetTable.Rows.Clear();
            foreach (var m in _lastFleetData.Machines)
            {
                if (group != AllFilter && m.GroupName != group) continue;
                if (search.Length > 0 && !new[] { m.MachineId, m.IpAddress, m.Os }.Any(v => v != null && v.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                DateTime seen;
                string lastSeen = DateTime.TryParse(m.LastSeen, null, System.Globalization.DateTimeStyles.RoundtripKind, out seen) ? seen.ToLocalTime().ToString("g") : "Never";
                int row = dgvFleetTable.Rows.Add(m.MachineId, m.Status.ToString(), m.GroupName, m.IpAddress, m.Os, m.ServiceVersion,
                    lastSeen, m.PendingEvents, m.ActiveUsers != null ? string.Join(", ", m.ActiveUsers) : "");
                dgvFleetTable.Rows[row].Selected = m.MachineId == selected;
            }
        }

        /// <summary>
        /// The machine's next registration gets the answer for its new status; it is pinged to
        /// register now rather than at its next heartbeat.
        /// </summary>
        private void SetSelectedMachineStatus(MachineStatus status)
        {
            string machineId = SelectedCell(dgvFleetTable);
            if (machineId == null) return;
            if (status == MachineStatus.Removed && MessageBox.Show(this, $"Remove {machineId} from the fleet?", "Remove machine",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                var db = OpenFleetDatabase();
                if (status == MachineStatus.Removed) db.DeleteMachine(machineId);
                else db.SetMachineStatus(machineId, status);
                AuditFleetAction(db, "machine_" + status.ToString().ToLowerInvariant(), machineId);
                Logger.Log($"[FleetManagement] {machineId} set to {status}.");
                PingFleetMachines(new[] { db.GetMachineIpOrHostname(machineId) }, new { action = "policy_refresh" });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not change the machine: " + ex.Message, "Fleet", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshFleetMachines();
            RefreshFleetAudit();
        }

        private void PingFleetMachines(IEnumerable<string> addresses, object message)
        {
            foreach (var address in addresses.Where(a => !string.IsNullOrEmpty(a)).Distinct())
                Task.Run(async () =>
                {
                    try { await SendFleetPingAsync(address, _ => message); }
                    catch (Exception ex) { Logger.Log($"[FleetManagement] {address} not reached: {ex.Message}"); }
                });
        }

        private void AddFleetEndpoint()
        {
            using (var dialog = new AddEndpointDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                InviteFleetEndpoint(dialog.IpAddress, dialog.GroupName);
            }
        }

        /// <summary>
        /// Records the invitation and sends the endpoint's enrolment listener this admin's address
        /// and the group; the endpoint then registers and, being invited, is approved. One that
        /// cannot be reached is kept as Unreachable, and is approved likewise when it calls in.
        /// </summary>
        private async void InviteFleetEndpoint(string address, string group)
        {
            var db = OpenFleetDatabase();
            db.SetMachineInvite(address, address, group, 1, DateTime.UtcNow.ToString("o"));
            AuditFleetAction(db, "endpoint_invited", address, new { group });
            RefreshFleetMachines();
            try
            {
                await SendFleetPingAsync(address, adminAddress => new { action = "enroll", adminMachine = adminAddress, group });
                Logger.Log($"[FleetManagement] Enrolment sent to {address} (group {group}).");
            }
            catch (Exception ex)
            {
                db.SetMachineStatus(address, MachineStatus.Unreachable);
                Logger.Log($"[FleetManagement] {address} not reached: {ex.Message}");
                MessageBox.Show(this, $"{address} did not answer on port {FleetEnrollmentPort}. It joins when its service is running and reachable.",
                    "Add Endpoint", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RefreshFleetMachines();
        }

        // Enrolment tokens

        private TabPage BuildTokensPage()
        {
            var page = new TabPage("Enrolment Tokens") { BackColor = surfaceColor };
            page.Controls.Add(new Label { Text = "Group", Location = new Point(10, 18), AutoSize = true, BackColor = transparentColor });
            _cbTokenGroup = new ComboBox { Location = new Point(60, 14), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            page.Controls.Add(_cbTokenGroup);
            _btnGenerateToken = AddFleetButton(page, "Create Token", successColor, new Point(230, 8), 130, CreateFleetToken);
            AddFleetButton(page, "Revoke", dangerColor, new Point(370, 8), 100, () =>
            {
                string token = SelectedCell(_dgvTokens);
                if (token == null) return;
                var db = OpenFleetDatabase();
                db.RevokeToken(token);
                AuditFleetAction(db, "token_revoked", null, new { token });
                RefreshFleetTokens();
                RefreshFleetAudit();
            });
            _dgvTokens = CreateFleetGrid(new Point(10, 54), new Size(710, 400), "Token", "Group", "Created", "Expires", "Used", "Used by");
            page.Controls.Add(_dgvTokens);
            return page;
        }

        /// <summary>A token for the chosen group, valid 30 minutes and once; a client joins with it from its Fleet Status tab.</summary>
        private void CreateFleetToken()
        {
            var db = OpenFleetDatabase();
            string group = _cbTokenGroup.SelectedItem as string ?? "Default";
            string token = db.CreateEnrollmentToken(group);
            AuditFleetAction(db, "token_created", null, new { token, group });
            RefreshFleetTokens();
            RefreshFleetAudit();
            foreach (DataGridViewRow row in _dgvTokens.Rows)
                row.Selected = (string)row.Cells[0].Value == token;
        }

        private void RefreshFleetTokens()
        {
            try
            {
                _dgvTokens.Rows.Clear();
                foreach (var t in OpenFleetDatabase().GetAllTokens())
                    _dgvTokens.Rows.Add(t.Token, t.GroupName, FleetTime(t.CreatedAt), FleetTime(t.ExpiresAt), t.Used ? "Yes" : "No", t.UsedBy);
            }
            catch (Exception ex)
            {
                Logger.Log("[FleetManagement] Tokens refresh failed: " + ex.Message);
            }
        }

        private static string FleetTime(string stored) =>
            DateTime.TryParse(stored, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t.ToLocalTime().ToString("g") : stored;

        // Groups

        private TabPage BuildGroupsPage()
        {
            var page = new TabPage("Groups") { BackColor = surfaceColor };
            page.Controls.Add(new Label { Text = "Name", Location = new Point(10, 18), AutoSize = true, BackColor = transparentColor });
            var txtName = new TextBox { Location = new Point(60, 14), Width = 150, BorderStyle = BorderStyle.FixedSingle };
            page.Controls.Add(new Label { Text = "Description", Location = new Point(220, 18), AutoSize = true, BackColor = transparentColor });
            var txtDescription = new TextBox { Location = new Point(300, 14), Width = 200, BorderStyle = BorderStyle.FixedSingle };
            page.Controls.AddRange(new Control[] { txtName, txtDescription });
            _dgvGroups = CreateFleetGrid(new Point(10, 54), new Size(710, 360), "Group", "Description", "Machines");
            _dgvGroups.SelectionChanged += (s, e) =>
            {
                if (_dgvGroups.SelectedRows.Count == 0) return;
                txtName.Text = _dgvGroups.SelectedRows[0].Cells[0].Value as string;
                txtDescription.Text = _dgvGroups.SelectedRows[0].Cells[1].Value as string;
            };
            page.Controls.Add(_dgvGroups);

            AddFleetButton(page, "Save", successColor, new Point(510, 8), 90, () => ChangeFleetGroup(db =>
            {
                // A group's channel overrides stay as they are; only its name and description are edited here.
                string name = txtName.Text.Trim();
                if (name.Length == 0) return;
                var existing = db.GetAllGroups().FirstOrDefault(g => g.GroupName == name);
                db.UpsertGroup(name, txtDescription.Text.Trim(), existing?.ChannelOverridesJson);
                AuditFleetAction(db, "group_saved", null, new { group = name });
            }));
            AddFleetButton(page, "Rename", secondaryColor, new Point(10, 424), 100, () => ChangeFleetGroup(db =>
            {
                string selected = SelectedCell(_dgvGroups), name = txtName.Text.Trim();
                if (selected == null || name.Length == 0 || name == selected) return;
                db.RenameGroup(selected, name);
                AuditFleetAction(db, "group_renamed", null, new { from = selected, to = name });
            }));
            AddFleetButton(page, "Delete", dangerColor, new Point(120, 424), 100, () => ChangeFleetGroup(db =>
            {
                string selected = SelectedCell(_dgvGroups);
                if (selected == null || selected == "Default") return;
                db.DeleteGroup(selected);
                AuditFleetAction(db, "group_deleted", null, new { group = selected });
            }));
            return page;
        }

        private void ChangeFleetGroup(Action<FleetDatabase> change)
        {
            try { change(OpenFleetDatabase()); }
            catch (Exception ex) { MessageBox.Show(this, "Could not change the group: " + ex.Message, "Groups", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            RefreshFleetGroups();
            RefreshFleetMachines();
            RefreshFleetAudit();
        }

        private void RefreshFleetGroups()
        {
            try
            {
                var db = OpenFleetDatabase();
                var groups = db.GetAllGroups();
                var machines = db.GetAllMachines();
                _dgvGroups.Rows.Clear();
                foreach (var g in groups)
                    _dgvGroups.Rows.Add(g.GroupName, g.Description, machines.Count(m => m.GroupName == g.GroupName));
                string chosen = _cbTokenGroup.SelectedItem as string;
                _cbTokenGroup.Items.Clear();
                _cbTokenGroup.Items.AddRange(groups.Select(g => (object)g.GroupName).ToArray());
                _cbTokenGroup.SelectedItem = chosen != null && _cbTokenGroup.Items.Contains(chosen) ? chosen : "Default";
            }
            catch (Exception ex)
            {
                Logger.Log("[FleetManagement] Groups refresh failed: " + ex.Message);
            }
        }

        // Fleet events

        private TabPage BuildFleetEventsPage()
        {
            var page = new TabPage("Fleet Events") { BackColor = surfaceColor };
            txtFleetEventSearch = new TextBox { Location = new Point(10, 14), Width = 200, BorderStyle = BorderStyle.FixedSingle };
            cbFleetEventMachine = new ComboBox { Location = new Point(220, 14), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            cbFleetEventType = new ComboBox { Location = new Point(390, 14), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            txtFleetEventSearch.TextChanged += (s, e) => RefreshFleetEvents();
            cbFleetEventMachine.SelectionChangeCommitted += (s, e) => RefreshFleetEvents();
            cbFleetEventType.SelectionChangeCommitted += (s, e) => RefreshFleetEvents();
            page.Controls.AddRange(new Control[] { txtFleetEventSearch, cbFleetEventMachine, cbFleetEventType });
            AddFleetButton(page, "Refresh", secondaryColor, new Point(560, 8), 90, RefreshFleetEvents);
            dgvFleetEvents = CreateFleetGrid(new Point(10, 54), new Size(710, 400), "Time", "User", "Event", "IP address", "Risk", "Country");
            page.Controls.Add(dgvFleetEvents);
            return page;
        }

        /// <summary>The last 30 days of events the machines forwarded (the service keeps no more).</summary>
        private void RefreshFleetEvents()
        {
            try
            {
                var db = OpenFleetDatabase();
                string machine = cbFleetEventMachine.SelectedItem as string;
                string type = cbFleetEventType.SelectedItem as string;
                string search = txtFleetEventSearch.Text.Trim();
                var events = db.GetFleetEvents(machine == null || machine == AllFilter ? null : machine, DateTime.UtcNow.AddDays(-30));

                cbFleetEventMachine.Items.Clear();
                cbFleetEventMachine.Items.Add(AllFilter);
                cbFleetEventMachine.Items.AddRange(db.GetAllMachines().Select(m => (object)m.MachineId).ToArray());
                cbFleetEventMachine.SelectedItem = machine != null && cbFleetEventMachine.Items.Contains(machine) ? machine : AllFilter;
                cbFleetEventType.Items.Clear();
                cbFleetEventType.Items.Add(AllFilter);
                cbFleetEventType.Items.AddRange(events.Select(e => e.EventType).Where(t => t != null).Distinct().OrderBy(t => t).Cast<object>().ToArray());
                cbFleetEventType.SelectedItem = type != null && cbFleetEventType.Items.Contains(type) ? type : AllFilter;

                dgvFleetEvents.Rows.Clear();
                foreach (var e in events)
                {
                    if (type != null && type != AllFilter && e.EventType != type) continue;
                    if (search.Length > 0 && !new[] { e.Username, e.EventType, e.IpAddress }.Any(v => v != null && v.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                        continue;
                    dgvFleetEvents.Rows.Add(FleetTime(e.Timestamp), e.Username, e.EventType, e.IpAddress, e.RiskLevel, e.GeoCountry);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[FleetManagement] Events refresh failed: " + ex.Message);
            }
        }

        // Audit log

        private TabPage BuildAuditPage()
        {
            var page = new TabPage("Audit Log") { BackColor = surfaceColor };
            _dgvAuditLogs = CreateFleetGrid(new Point(10, 14), new Size(710, 440), "Time", "Action", "Machine", "By", "Details");
            page.Controls.Add(_dgvAuditLogs);
            return page;
        }

        private void RefreshFleetAudit()
        {
            try
            {
                _dgvAuditLogs.Rows.Clear();
                foreach (var a in OpenFleetDatabase().GetAuditLogs())
                    _dgvAuditLogs.Rows.Add(FleetTime(a.PerformedAt), a.Action, a.MachineId, a.PerformedBy, a.Details);
            }
            catch (Exception ex)
            {
                Logger.Log("[FleetManagement] Audit refresh failed: " + ex.Message);
            }
        }

        // Policy

        private TabPage BuildPolicyPage()
        {
            var page = new TabPage("Policy") { BackColor = surfaceColor };
            int y = 16;
            Func<string, Control, Control> row = (caption, input) =>
            {
                page.Controls.Add(new Label { Text = caption, Location = new Point(10, y + 3), Size = new Size(230, 20), BackColor = transparentColor });
                input.Location = new Point(250, y);
                page.Controls.Add(input);
                y += 34;
                return input;
            };
            chkManagedMode = new CheckBox { Text = "Clients follow this policy (managed mode)", AutoSize = true };
            row("Managed mode", chkManagedMode);
            txtAdminName = (TextBox)row("Admin name", new TextBox { Width = 250, BorderStyle = BorderStyle.FixedSingle });
            txtAdminContact = (TextBox)row("Admin contact", new TextBox { Width = 250, BorderStyle = BorderStyle.FixedSingle });
            txtPolicyVersion = (TextBox)row("Policy version", new TextBox { Width = 120, BorderStyle = BorderStyle.FixedSingle });
            cbRegistrationMode = (ComboBox)row("New machines", new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList });
            cbRegistrationMode.Items.AddRange(Enum.GetNames(typeof(RegistrationMode)));
            txtForceBruteForceCount = (TextBox)row("Forced brute-force count", new TextBox { Width = 80, BorderStyle = BorderStyle.FixedSingle });
            txtForceBruteForceWindow = (TextBox)row("Forced brute-force window (minutes)", new TextBox { Width = 80, BorderStyle = BorderStyle.FixedSingle });
            _nudHeartbeatInterval = (NumericUpDown)row("Heartbeat (minutes)", new NumericUpDown { Width = 80, Minimum = 1, Maximum = 30, Value = 5 });
            _lblTlsStatusAdmin = (Label)row("TLS (port 28028)", new Label { Size = new Size(450, 20), BackColor = transparentColor, UseMnemonic = false, AutoEllipsis = true });
            AddFleetButton(page, "Save Policy", successColor, new Point(250, y + 10), 140, SaveFleetPolicy);
            return page;
        }

        private void LoadFleetPolicyEditor()
        {
            try
            {
                var db = OpenFleetDatabase();
                _loadedAdminPolicy = db.GetAdminPolicy();
                chkManagedMode.Checked = _loadedAdminPolicy.ManagedMode;
                txtAdminName.Text = _loadedAdminPolicy.AdminName ?? "";
                txtAdminContact.Text = _loadedAdminPolicy.AdminContact ?? "";
                txtPolicyVersion.Text = _loadedAdminPolicy.PolicyVersion ?? "";
                cbRegistrationMode.SelectedItem = _loadedAdminPolicy.RegistrationMode.ToString();
                txtForceBruteForceCount.Text = _loadedAdminPolicy.ForcedSettings?.BruteForceCount?.ToString() ?? "";
                txtForceBruteForceWindow.Text = _loadedAdminPolicy.ForcedSettings?.BruteForceWindowMinutes?.ToString() ?? "";
                _nudHeartbeatInterval.Value = Math.Max(1, Math.Min(30, _loadedAdminPolicy.HeartbeatIntervalMinutes));
                string fingerprint = db.GetPolicySetting("AdminCertFingerprint");
                _lblTlsStatusAdmin.Text = string.IsNullOrEmpty(fingerprint)
                    ? "No certificate yet (the service makes one when it starts)"
                    : "TLS 1.2, certificate " + fingerprint;
            }
            catch (Exception ex)
            {
                Logger.Log("[FleetManagement] Policy load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the edited settings onto the policy as stored now (machines and groups may have
        /// changed since the editor loaded), then asks the online machines to fetch it.
        /// </summary>
        private void SaveFleetPolicy()
        {
            int? count = null, window = null;
            if (txtForceBruteForceCount.Text.Trim().Length > 0)
            {
                if (!int.TryParse(txtForceBruteForceCount.Text.Trim(), out int c) || c < 1) { ShowFleetPolicyError("The failed-logon count must be a whole number above 0."); return; }
                count = c;
            }
            if (txtForceBruteForceWindow.Text.Trim().Length > 0)
            {
                if (!int.TryParse(txtForceBruteForceWindow.Text.Trim(), out int w) || w < 1) { ShowFleetPolicyError("The brute-force window must be a whole number of minutes above 0."); return; }
                window = w;
            }
            try
            {
                var db = OpenFleetDatabase();
                var policy = db.GetAdminPolicy();
                policy.ManagedMode = chkManagedMode.Checked;
                policy.AdminName = txtAdminName.Text.Trim();
                policy.AdminContact = txtAdminContact.Text.Trim();
                policy.PolicyVersion = txtPolicyVersion.Text.Trim();
                if (Enum.TryParse(cbRegistrationMode.SelectedItem as string, out RegistrationMode mode)) policy.RegistrationMode = mode;
                policy.ForcedSettings = policy.ForcedSettings ?? new ForcedSettings();
                policy.ForcedSettings.BruteForceCount = count;
                policy.ForcedSettings.BruteForceWindowMinutes = window;
                policy.HeartbeatIntervalMinutes = (int)_nudHeartbeatInterval.Value;
                db.SaveAdminPolicy(policy);
                AuditFleetAction(db, "policy_saved", null, new { version = policy.PolicyVersion, managed = policy.ManagedMode });
                Logger.Log($"[FleetManagement] Policy {policy.PolicyVersion} saved (managed: {policy.ManagedMode}).");
                PingFleetMachines(db.GetOnlineApprovedMachines().Select(m => db.GetMachineIpOrHostname(m.MachineId)), new { action = "policy_refresh" });
            }
            catch (Exception ex)
            {
                ShowFleetPolicyError("Could not save the policy: " + ex.Message);
                return;
            }
            LoadFleetPolicyEditor();
            RefreshFleetAudit();
        }

        private void ShowFleetPolicyError(string text) =>
            MessageBox.Show(this, text, "Fleet policy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
