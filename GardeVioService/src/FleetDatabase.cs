/*
 * Keeps a service's fleet state in one SQLite file, fleet.db, under a state directory, and the
 * role chosen at construction decides which tables exist and which methods do anything. In the
 * admin role it stores machines, groups, per-user policies, key/value policy settings, login
 * events, an audit log and enrollment tokens. It can assemble these into one AdminPolicy for
 * sending to clients, or take one apart and write it back. In the client role it only keeps the
 * latest policy JSON received. Every query runs under one instance-wide lock on its own
 * short-lived connection, and timestamps the code creates are UTC round-trip strings that SQL
 * filters compare as text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using GardeVio.Contracts;
using GardeVio;
using Newtonsoft.Json;

namespace GardeVioService
{
    /// <summary>
    /// Methods meant for the other role do not throw: they return at once with null, an empty list,
    /// a zero tuple, all-true channel controls or Pending. A caller therefore cannot tell "wrong
    /// role" apart from "nothing stored".
    /// </summary>
    public class FleetDatabase
    {
        /// <summary>
        /// Full path of fleet.db. Migration tests whether this file exists, so it must be set
        /// before anything opens a connection.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Fixed for the life of the instance. It picks the schema and gates every public method.
        /// </summary>
        private readonly bool _isAdminRole;
        /// <summary>
        /// Serialises all database work done through this instance. Each method opens and disposes
        /// its own connection inside the lock, so no connection is shared between calls.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// The order matters. The directory must exist before SQLite creates a file in it, and
        /// migration must run before any connection is opened, because opening creates fleet.db and
        /// migration treats an existing fleet.db as "already migrated".
        /// </summary>
        public FleetDatabase(string stateDir, bool isAdminRole)
        {
            _isAdminRole = isAdminRole;
            // Does nothing if the directory already exists.
            Directory.CreateDirectory(stateDir);
            _dbPath = Path.Combine(stateDir, "fleet.db");
            // Runs at most once in practice: it returns early whenever fleet.db is already there.
            MigrateFromLegacyJson(stateDir);
            // Runs even after a migration that already created the schema. It is harmless to
            // repeat, because every statement uses IF NOT EXISTS or INSERT OR IGNORE.
            if (_isAdminRole)
                InitAdminSchema();
            else
                InitClientSchema();
        }

        /// <summary>
        /// Each call returns a new open connection that the caller must dispose, which every caller
        /// does with a using block. Opening creates fleet.db if it is missing.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            // Write-ahead logging lets readers in other processes proceed while a write is in
            // progress. SQLite keeps -wal and -shm side files next to fleet.db.
            var conn = new SQLiteConnection($"Data Source={_dbPath};Version=3;Journal Mode=WAL;");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Creates the admin tables and indexes, then seeds the Default group and three policy
        /// keys. INSERT OR IGNORE never overwrites values already stored, so calling this again
        /// keeps admin changes.
        /// </summary>
        private void InitAdminSchema()
        {
            // In the machines table, ip_address, os, service_version, last_seen, pending_events,
            // active_users and registered_at come from machine reports. group_name, status, the
            // invite and approval timestamps, ip_or_hostname and channel_overrides are
            // admin-managed. The upserts below update these two sets separately.
            ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS machines (
                    machine_id        TEXT PRIMARY KEY,
                    ip_address        TEXT,
                    os                TEXT,
                    service_version   TEXT,
                    group_name        TEXT NOT NULL DEFAULT 'Default',
                    status            TEXT NOT NULL DEFAULT 'Pending',
                    last_seen         TEXT,
                    pending_events    INTEGER DEFAULT 0,
                    active_users      TEXT,
                    registered_at     TEXT,
                    invited_at        TEXT,
                    approved_at       TEXT,
                    removed_at        TEXT,
                    ip_or_hostname    TEXT,
                    invite_attempts   INTEGER DEFAULT 0,
                    last_invite_at    TEXT,
                    channel_overrides TEXT
                );
                CREATE TABLE IF NOT EXISTS groups (
                    group_name        TEXT PRIMARY KEY,
                    description       TEXT,
                    channel_overrides TEXT
                );
                CREATE TABLE IF NOT EXISTS policy_settings (
                    key   TEXT PRIMARY KEY,
                    value TEXT
                );
                CREATE TABLE IF NOT EXISTS user_policies (
                    username       TEXT PRIMARY KEY,
                    enabled        INTEGER NOT NULL DEFAULT 1,
                    local_controls TEXT
                );
                CREATE TABLE IF NOT EXISTS fleet_events (
                    id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    machine_id     TEXT NOT NULL,
                    username       TEXT,
                    event_type     TEXT,
                    timestamp      TEXT,
                    ip_address     TEXT,
                    logon_type     TEXT,
                    failure_reason TEXT,
                    anomaly_score  REAL,
                    risk_level     TEXT,
                    reasons        TEXT,
                    geo_country    TEXT,
                    received_at    TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_fleet_events_machine ON fleet_events(machine_id, timestamp DESC);
                CREATE INDEX IF NOT EXISTS idx_fleet_events_time    ON fleet_events(received_at DESC);
                CREATE TABLE IF NOT EXISTS audit_log (
                    id           INTEGER PRIMARY KEY AUTOINCREMENT,
                    action       TEXT NOT NULL,
                    machine_id   TEXT,
                    performed_by TEXT,
                    performed_at TEXT NOT NULL,
                    details      TEXT
                );
                INSERT OR IGNORE INTO groups (group_name, description)
                VALUES ('Default', 'Default group for all unassigned machines');
                INSERT OR IGNORE INTO policy_settings (key, value)
                VALUES ('HeartbeatIntervalMinutes', '5');
                INSERT OR IGNORE INTO policy_settings (key, value)
                VALUES ('AdminCertFingerprint', '');
                INSERT OR IGNORE INTO policy_settings (key, value)
                VALUES ('AdminTlsCertPfx', '');
                CREATE TABLE IF NOT EXISTS enrollment_tokens (
                    token       TEXT PRIMARY KEY,
                    group_name  TEXT NOT NULL DEFAULT 'Default',
                    created_at  TEXT NOT NULL,
                    expires_at  TEXT NOT NULL,
                    used        INTEGER NOT NULL DEFAULT 0,
                    used_by     TEXT
                );
            ")
            ;
        }

        /// <summary>
        /// The client keeps exactly one policy row. The CHECK (id = 1) makes any other id fail, so
        /// SaveReceivedPolicy always writes row 1.
        /// </summary>
        private void InitClientSchema()
        {
            ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS received_policy (
                    id             INTEGER PRIMARY KEY CHECK (id = 1),
                    policy_json    TEXT NOT NULL,
                    received_at    TEXT NOT NULL,
                    schema_version INTEGER NOT NULL DEFAULT 1
                );
            ");
        }

        // Migration

        private void MigrateFromLegacyJson(string stateDir)
        {
            // An existing database means migration already happened, or was never needed, so
            // legacy files are then left alone.
            if (File.Exists(_dbPath)) return;

            var policyPath   = Path.Combine(stateDir, "admin_policy.json");
            var registryPath = Path.Combine(stateDir, "fleet_registry.json");
            var hasPolicy    = File.Exists(policyPath);
            var hasRegistry  = File.Exists(registryPath);

            // Nothing to migrate. The constructor goes on to create an empty schema.
            if (!hasPolicy && !hasRegistry) return;

            Logger.Log("[FleetDatabase] Legacy JSON files detected — starting migration to fleet.db.");
            try
            {
                // The schema is created here, ahead of the constructor's own call, because the
                // migration writes through the normal upsert methods and those need the tables.
                if (_isAdminRole)
                {
                    InitAdminSchema();
                    MigrateAdminJsonToDb(policyPath, registryPath);
                }
                else
                {
                    InitClientSchema();
                    // A client only carries the policy file over, stored verbatim as its received
                    // policy. A registry file, if present, is not read but is still renamed below.
                    if (hasPolicy)
                    {
                        var json = SafeReadFile(policyPath);
                        if (!string.IsNullOrEmpty(json))
                            SaveReceivedPolicy(json);
                    }
                }

                // Renaming only after a successful import means the next start sees a database and
                // no legacy files. If an exception is thrown before this point, the files keep
                // their names.
                if (hasPolicy)   SafeRename(policyPath,   policyPath   + ".bak");
                if (hasRegistry) SafeRename(registryPath, registryPath + ".bak");
                Logger.Log("[FleetDatabase] Migration complete. Legacy files renamed to .bak.");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so construction continues and the schema is
                // still created.
                Logger.Log($"[FleetDatabase] Migration error: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds admin tables from the two legacy JSON files. Settings, groups and users come
        /// from the policy file. Machine rows come from the policy's MachineRecords, joined with
        /// the registry file's reports, or from the registry alone when the policy has no records.
        /// </summary>
        private void MigrateAdminJsonToDb(string policyPath, string registryPath)
        {
            AdminPolicy policy = null;
            if (File.Exists(policyPath))
            {
                // A missing, unreadable or malformed file leaves policy null. SafeReadFile returns
                // null on read errors, and the resulting deserialisation exception is caught here.
                try { policy = JsonConvert.DeserializeObject<AdminPolicy>(SafeReadFile(policyPath)); }
                catch { }
            }

            FleetRegistryData registry = null;
            if (File.Exists(registryPath))
            {
                try { registry = JsonConvert.DeserializeObject<FleetRegistryData>(SafeReadFile(registryPath)); }
                catch { }
            }

            // Write policy settings
            if (policy != null)
            {
                // Booleans are stored as lowercase "true"/"false" and RegistrationMode as its
                // integer value. GetAdminPolicy parses exactly these forms back.
                SetPolicySetting("ManagedMode",            policy.ManagedMode.ToString().ToLower());
                SetPolicySetting("PolicyVersion",          policy.PolicyVersion   ?? "");
                SetPolicySetting("AdminMachine",           policy.AdminMachine    ?? "");
                SetPolicySetting("AdminName",              policy.AdminName       ?? "");
                SetPolicySetting("AdminContact",           policy.AdminContact    ?? "");
                SetPolicySetting("MachineEnabled",         policy.MachineEnabled.ToString().ToLower());
                SetPolicySetting("RegistrationMode",       ((int)policy.RegistrationMode).ToString());

                if (policy.ForcedSettings != null)
                    SetPolicySetting("ForcedSettings",     JsonConvert.SerializeObject(policy.ForcedSettings));
                if (policy.AdminNotify != null)
                    SetPolicySetting("AdminNotify",        JsonConvert.SerializeObject(policy.AdminNotify));

                // Groups
                if (policy.Groups != null)
                    foreach (var kv in policy.Groups)
                        UpsertGroup(kv.Key, kv.Value.Description,
                            kv.Value.ChannelOverrides != null
                                ? JsonConvert.SerializeObject(kv.Value.ChannelOverrides) : null);

                // User policies
                if (policy.Users != null)
                    foreach (var kv in policy.Users)
                        UpsertUserPolicy(kv.Key, kv.Value.Enabled,
                            kv.Value.LocalControls != null
                                ? JsonConvert.SerializeObject(kv.Value.LocalControls) : null);
            }

            // Machines from registry
            var registryDict = new Dictionary<string, FleetRegistrationPayload>(StringComparer.OrdinalIgnoreCase);
            // Keyed case-insensitively so that a policy record for "pc01" finds a registry entry
            // for "PC01". If the registry lists one id twice, the later entry wins.
            if (registry?.Machines != null)
                foreach (var m in registry.Machines)
                    registryDict[m.MachineId] = m;

            // When the policy has machine records, only those machines are migrated. Registry
            // machines without a matching record are not imported on this path.
            if (policy?.MachineRecords != null)
            {
                foreach (var kv in policy.MachineRecords)
                {
                    FleetRegistrationPayload reg;
                    // reg stays null when no registry entry matches. UpsertMachineFromMigration
                    // then leaves the reported columns NULL and pending_events at 0.
                    registryDict.TryGetValue(kv.Key, out reg);
                    UpsertMachineFromMigration(kv.Key, kv.Value, reg);
                }
            }
            else if (registry?.Machines != null)
            {
                // Registry-only path. UpsertMachinePayload stamps last_seen with the current time
                // instead of the registry's own LastSeen.
                foreach (var m in registry.Machines)
                    UpsertMachinePayload(m);
            }
        }

        /// <summary>
        /// Inserts one migrated machine, with admin fields from the policy record and reported
        /// fields from the registry entry. On conflict only the admin-managed columns are
        /// overwritten, so reported data already in the row is kept.
        /// </summary>
        private void UpsertMachineFromMigration(string machineId, MachineRecord rec, FleetRegistrationPayload reg)
        {
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        INSERT INTO machines
                            (machine_id, ip_address, os, service_version, group_name, status,
                             last_seen, pending_events, active_users, registered_at,
                             invited_at, approved_at, removed_at, ip_or_hostname,
                             invite_attempts, last_invite_at, channel_overrides)
                        VALUES
                            (@mid, @ip, @os, @sv, @grp, @status,
                             @ls, @pe, @au, @rat,
                             @inv, @appr, @rem, @ioh,
                             @ia, @lia, @co)
                        ON CONFLICT(machine_id) DO UPDATE SET
                            group_name=excluded.group_name, status=excluded.status,
                            invited_at=excluded.invited_at, approved_at=excluded.approved_at,
                            removed_at=excluded.removed_at, ip_or_hostname=excluded.ip_or_hostname,
                            invite_attempts=excluded.invite_attempts, last_invite_at=excluded.last_invite_at,
                            channel_overrides=excluded.channel_overrides";
                    cmd.Parameters.AddWithValue("@mid", machineId);
                    cmd.Parameters.AddWithValue("@ip",  (object)reg?.IpAddress      ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@os",  (object)reg?.Os             ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@sv",  (object)reg?.ServiceVersion ?? DBNull.Value);
                    // A record without a group lands in Default, matching the column default and
                    // the seeded group.
                    cmd.Parameters.AddWithValue("@grp", rec.GroupName ?? "Default");
                    cmd.Parameters.AddWithValue("@status", rec.Status.ToString());
                    cmd.Parameters.AddWithValue("@ls",  (object)reg?.LastSeen        ?? DBNull.Value);
                    // With no registry entry, the null-conditional gives null and the count falls
                    // back to 0.
                    cmd.Parameters.AddWithValue("@pe",  reg?.PendingEvents ?? 0);
                    cmd.Parameters.AddWithValue("@au",  reg?.ActiveUsers != null ? JsonConvert.SerializeObject(reg.ActiveUsers) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@rat", (object)reg?.RegisteredAt    ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@inv", (object)rec.InvitedAt        ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@appr",(object)rec.ApprovedAt       ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@rem", (object)rec.RemovedAt        ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ioh", (object)rec.IpOrHostname     ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ia",  rec.InviteAttempts);
                    cmd.Parameters.AddWithValue("@lia", (object)rec.LastInviteAttempt ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@co",  rec.ChannelOverrides != null ? JsonConvert.SerializeObject(rec.ChannelOverrides) : (object)DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // Admin: Machines

        public void UpsertMachinePayload(FleetRegistrationPayload payload)
        {
            // Records a machine's self-report, keyed by machine id.
            if (!_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // On conflict, group_name and status are not in the SET list, so a report
                    // never changes an admin's grouping or approval decision. Those two values
                    // from the payload only apply when the row is first created. COALESCE keeps
                    // the first registered_at ever stored.
                    cmd.CommandText = @"
                        INSERT INTO machines
                            (machine_id, ip_address, os, service_version, group_name, status,
                             last_seen, pending_events, active_users, registered_at)
                        VALUES
                            (@mid, @ip, @os, @sv, @grp, @status, @ls, @pe, @au, @rat)
                        ON CONFLICT(machine_id) DO UPDATE SET
                            ip_address=excluded.ip_address, os=excluded.os,
                            service_version=excluded.service_version,
                            last_seen=excluded.last_seen,
                            pending_events=excluded.pending_events,
                            active_users=excluded.active_users,
                            registered_at=COALESCE(machines.registered_at, excluded.registered_at)";
                    cmd.Parameters.AddWithValue("@mid", payload.MachineId);
                    cmd.Parameters.AddWithValue("@ip",  (object)payload.IpAddress      ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@os",  (object)payload.Os             ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@sv",  (object)payload.ServiceVersion ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@grp", payload.GroupName ?? "Default");
                    cmd.Parameters.AddWithValue("@status", payload.Status.ToString());
                    // last_seen is the time this service stored the report, not a time taken from
                    // the payload. The online/offline queries compare against it.
                    cmd.Parameters.AddWithValue("@ls",  DateTime.UtcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@pe",  payload.PendingEvents);
                    cmd.Parameters.AddWithValue("@au",  payload.ActiveUsers != null ? JsonConvert.SerializeObject(payload.ActiveUsers) : (object)DBNull.Value);
                    // Used only on first insert or when the stored registered_at is NULL, because
                    // of the COALESCE above.
                    cmd.Parameters.AddWithValue("@rat", payload.RegisteredAt ?? DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sets a machine's status, creating a bare row if the id is unknown. The timestamp columns
        /// change only for the matching status.
        /// </summary>
        public void SetMachineStatus(string machineId, MachineStatus status)
        {
            if (!_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    var now = DateTime.UtcNow.ToString("o");
                    // Example: Approved sets approved_at to now and keeps removed_at. Removed sets
                    // removed_at and keeps approved_at. Blocked or Pending changes only status and
                    // keeps both timestamps. The @status text is compared with the enum names as
                    // ToString writes them.
                    cmd.CommandText = @"
                        INSERT INTO machines (machine_id, status, approved_at, removed_at)
                        VALUES (@mid, @status, @appr, @rem)
                        ON CONFLICT(machine_id) DO UPDATE SET
                            status=excluded.status,
                            approved_at=CASE WHEN @status='Approved' THEN @appr ELSE machines.approved_at END,
                            removed_at=CASE WHEN @status='Removed' THEN @rem ELSE machines.removed_at END";
                    cmd.Parameters.AddWithValue("@mid",    machineId);
                    cmd.Parameters.AddWithValue("@status", status.ToString());
                    cmd.Parameters.AddWithValue("@appr",   status == MachineStatus.Approved ? (object)now : DBNull.Value);
                    cmd.Parameters.AddWithValue("@rem",    status == MachineStatus.Removed  ? (object)now : DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Changes the group of an existing row only. An unknown machine id updates nothing, and
        /// the group name is not checked against the groups table.
        /// </summary>
        public void SetMachineGroup(string machineId, string groupName)
        {
            if (!_isAdminRole) return;
            ExecuteParam("UPDATE machines SET group_name=@grp WHERE machine_id=@mid",
                cmd => { cmd.Parameters.AddWithValue("@grp", groupName); cmd.Parameters.AddWithValue("@mid", machineId); });
        }

        /// <summary>
        /// The row is kept with status Removed. GetAllMachines and GetFleetSummary skip it, but
        /// GetMachine, GetAdminPolicy and the events tables still see it.
        /// </summary>
        public void DeleteMachine(string machineId)
        {
            if (!_isAdminRole) return;
            // Soft-remove
            var now = DateTime.UtcNow.ToString("o");
            ExecuteParam("UPDATE machines SET status='Removed', removed_at=@rem WHERE machine_id=@mid",
                cmd => { cmd.Parameters.AddWithValue("@rem", now); cmd.Parameters.AddWithValue("@mid", machineId); });
        }

        /// <summary>
        /// Records an invitation by hostname or IP, creating the machine row if needed.
        /// </summary>
        public void SetMachineInvite(string machineId, string ipOrHostname, string groupName,
            int attempts, string lastAttemptUtc)
        {
            if (!_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // invited_at is only written on insert, so repeated invites keep the first
                    // invite time while attempts and last_invite_at are replaced. On conflict,
                    // status is set to Invited whatever it was before.
                    cmd.CommandText = @"
                        INSERT INTO machines (machine_id, ip_or_hostname, group_name, status, invited_at, invite_attempts, last_invite_at)
                        VALUES (@mid, @ioh, @grp, 'Invited', @inv, @ia, @lia)
                        ON CONFLICT(machine_id) DO UPDATE SET
                            ip_or_hostname=excluded.ip_or_hostname, group_name=excluded.group_name,
                            status=excluded.status, invite_attempts=excluded.invite_attempts,
                            last_invite_at=excluded.last_invite_at";
                    cmd.Parameters.AddWithValue("@mid", machineId);
                    cmd.Parameters.AddWithValue("@ioh", ipOrHostname);
                    cmd.Parameters.AddWithValue("@grp", groupName);
                    cmd.Parameters.AddWithValue("@inv", DateTime.UtcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@ia",  attempts);
                    cmd.Parameters.AddWithValue("@lia", (object)lastAttemptUtc ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the full row, including a soft-removed one, or null when the id is unknown.
        /// </summary>
        public FleetRegistrationPayload GetMachine(string machineId)
        {
            if (!_isAdminRole) return null;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM machines WHERE machine_id=@mid";
                    cmd.Parameters.AddWithValue("@mid", machineId);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return null;
                        return ReadMachineRow(r);
                    }
                }
            }
        }

        /// <summary>
        /// Soft-removed machines are excluded. Results are sorted by id as SQLite compares text.
        /// </summary>
        public List<FleetRegistrationPayload> GetAllMachines()
        {
            var list = new List<FleetRegistrationPayload>();
            if (!_isAdminRole) return list;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM machines WHERE status != 'Removed' ORDER BY machine_id";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) list.Add(ReadMachineRow(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Pending is returned for the client role, for an unknown id, for a NULL status and for
        /// text that is not a MachineStatus name.
        /// </summary>
        public MachineStatus GetMachineStatus(string machineId)
        {
            if (!_isAdminRole) return MachineStatus.Pending;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT status FROM machines WHERE machine_id=@mid";
                    cmd.Parameters.AddWithValue("@mid", machineId);
                    var val = cmd.ExecuteScalar() as string;
                    return (val != null && Enum.TryParse<MachineStatus>(val, out var s)) ? s : MachineStatus.Pending;
                }
            }
        }

        public string GetMachineIpOrHostname(string machineId)
        {
            if (!_isAdminRole) return null;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // Prefers the address the admin entered for invitations over the one the
                    // machine reported. The result is null when no row exists or both columns are
                    // NULL.
                    cmd.CommandText = "SELECT COALESCE(ip_or_hostname, ip_address) FROM machines WHERE machine_id=@mid";
                    cmd.Parameters.AddWithValue("@mid", machineId);
                    return cmd.ExecuteScalar() as string;
                }
            }
        }

        /// <summary>
        /// Maps a machines row read with SELECT * to a payload by column name. The invite, approval
        /// and channel-override columns are not carried over.
        /// </summary>
        private FleetRegistrationPayload ReadMachineRow(SQLiteDataReader r)
        {
            // SQLite returns INTEGER columns as long, so pending_events is narrowed to int; NULL
            // becomes 0.
            var m = new FleetRegistrationPayload
            {
                MachineId      = r["machine_id"]       as string,
                IpAddress      = r["ip_address"]        as string,
                Os             = r["os"]                as string,
                ServiceVersion = r["service_version"]   as string,
                GroupName      = r["group_name"]        as string ?? "Default",
                LastSeen       = r["last_seen"]         as string,
                RegisteredAt   = r["registered_at"]     as string,
                PendingEvents  = r["pending_events"]    is long pl ? (int)pl : 0
            };
            // An unparseable or NULL status leaves Status at the payload's default.
            if (Enum.TryParse<MachineStatus>(r["status"] as string, out var st))
                m.Status = st;
            // active_users holds a JSON array of strings. Malformed JSON is ignored and leaves
            // ActiveUsers as the payload sets it.
            var au = r["active_users"] as string;
            if (!string.IsNullOrEmpty(au))
                try { m.ActiveUsers = JsonConvert.DeserializeObject<List<string>>(au); } catch { }
            return m;
        }

        // Admin: Groups

        public void UpsertGroup(string groupName, string description, string channelOverridesJson)
        {
            // Overwrites both description and overrides on conflict. Passing null clears the
            // stored value instead of keeping it.
            if (!_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        INSERT INTO groups (group_name, description, channel_overrides)
                        VALUES (@g, @d, @co)
                        ON CONFLICT(group_name) DO UPDATE SET description=excluded.description, channel_overrides=excluded.channel_overrides";
                    cmd.Parameters.AddWithValue("@g",  groupName);
                    cmd.Parameters.AddWithValue("@d",  (object)description ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@co", (object)channelOverridesJson ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // Admin: User Policies

        public void UpsertUserPolicy(string username, bool enabled, string localControlsJson)
        {
            if (!_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // enabled is stored as 1 or 0. GetAdminPolicy reads only 1 as enabled.
                    cmd.CommandText = @"
                        INSERT INTO user_policies (username, enabled, local_controls)
                        VALUES (@u, @e, @lc)
                        ON CONFLICT(username) DO UPDATE SET enabled=excluded.enabled, local_controls=excluded.local_controls";
                    cmd.Parameters.AddWithValue("@u",  username);
                    cmd.Parameters.AddWithValue("@e",  enabled ? 1 : 0);
                    cmd.Parameters.AddWithValue("@lc", (object)localControlsJson ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // Admin: Policy Settings

        public string GetPolicySetting(string key)
        {
            // Returns null for the client role, for a missing key and for a stored NULL value.
            if (!_isAdminRole) return null;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT value FROM policy_settings WHERE key=@k";
                    cmd.Parameters.AddWithValue("@k", key);
                    return cmd.ExecuteScalar() as string;
                }
            }
        }

        public void SetPolicySetting(string key, string value)
        {
            if (!_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // Upsert on the primary key, so each key holds a single value and the last
                    // write wins.
                    cmd.CommandText = "INSERT INTO policy_settings (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                    cmd.Parameters.AddWithValue("@k", key);
                    cmd.Parameters.AddWithValue("@v", (object)value ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // Policy transport: AdminPolicy assembled from DB

        public AdminPolicy GetAdminPolicy()
        {
            // Rebuilds the whole policy from the database on each call. In the client role the
            // default object is returned as is, before the AdminMachine fallback at the end.
            var policy = new AdminPolicy();
            if (!_isAdminRole) return policy;

            lock (_lock)
            {
                // One connection serves all four queries, and the lock is held throughout, so no
                // other call on this instance can interleave writes while the policy is being
                // assembled.
                using (var conn = OpenConnection())
                {
                    // policy_settings
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT key, value FROM policy_settings";
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var k = r.GetString(0);
                                var v = r.IsDBNull(1) ? null : r.GetString(1);
                                switch (k)
                                {
                                    // The two booleans use opposite defaults: ManagedMode is true
                                    // only for the exact text "true", while MachineEnabled is
                                    // false only for the exact text "false". A missing or empty
                                    // MachineEnabled value therefore leaves the machine enabled.
                                    case "ManagedMode":                 policy.ManagedMode       = v == "true"; break;
                                    case "PolicyVersion":               policy.PolicyVersion     = v; break;
                                    case "AdminMachine":                policy.AdminMachine      = v; break;
                                    case "AdminName":                   policy.AdminName         = v; break;
                                    case "AdminContact":                policy.AdminContact      = v; break;
                                    case "MachineEnabled":              policy.MachineEnabled    = v != "false"; break;
                                    // A non-numeric value leaves RegistrationMode at the object's
                                    // default. A number is cast without checking that it names a
                                    // defined enum member.
                                    case "RegistrationMode":            if (int.TryParse(v, out int rm)) policy.RegistrationMode = (RegistrationMode)rm; break;
                                    case "ForcedSettings":              if (!string.IsNullOrEmpty(v)) try { policy.ForcedSettings = JsonConvert.DeserializeObject<ForcedSettings>(v); } catch { } break;
                                    case "AdminNotify":                 if (!string.IsNullOrEmpty(v)) try { policy.AdminNotify   = JsonConvert.DeserializeObject<AdminNotifyChannels>(v); } catch { } break;
                                    // Clamped to 1..30 minutes: a stored 0 gives 1, a stored 45
                                    // gives 30, and text that is not a number leaves the default.
                                    case "HeartbeatIntervalMinutes":    if (int.TryParse(v, out int hb)) policy.HeartbeatIntervalMinutes = Math.Max(1, Math.Min(30, hb)); break;
                                    // Keys not matched here, such as AdminTlsCertPfx, are not
                                    // copied into the policy, so they are not part of what
                                    // SerializePolicyForTransmission sends.
                                    case "AdminCertFingerprint":        policy.AdminCertFingerprint = v; break;
                                }
                            }
                        }
                    }
                    // Groups
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT group_name, description, channel_overrides FROM groups";
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var name = r.GetString(0);
                                var coJson = r.IsDBNull(2) ? null : r.GetString(2);
                                var gp = new GroupPolicy { Description = r.IsDBNull(1) ? null : r.GetString(1) };
                                if (!string.IsNullOrEmpty(coJson))
                                    try { gp.ChannelOverrides = JsonConvert.DeserializeObject<ChannelControls>(coJson); } catch { }
                                // Indexer assignment, so a name already present is replaced
                                // instead of throwing.
                                policy.Groups[name] = gp;
                            }
                        }
                    }
                    // User policies
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT username, enabled, local_controls FROM user_policies";
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var u = r.GetString(0);
                                // Only 1 counts as enabled; any other integer reads as disabled.
                                var up = new UserPolicy { Enabled = r.GetInt32(1) == 1 };
                                var lcJson = r.IsDBNull(2) ? null : r.GetString(2);
                                if (!string.IsNullOrEmpty(lcJson))
                                    try { up.LocalControls = JsonConvert.DeserializeObject<ChannelControls>(lcJson); } catch { }
                                policy.Users[u] = up;
                            }
                        }
                    }
                    // Machine records
                    using (var cmd = conn.CreateCommand())
                    {
                        // No status filter here, so removed machines are also sent, with status
                        // Removed and removed_at set.
                        cmd.CommandText = "SELECT machine_id, group_name, status, channel_overrides, invited_at, approved_at, removed_at, invite_attempts, last_invite_at, ip_or_hostname FROM machines";
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var mid = r.GetString(0);
                                var mr  = new MachineRecord
                                {
                                    GroupName         = r.IsDBNull(1) ? "Default" : r.GetString(1),
                                    InvitedAt         = r.IsDBNull(4) ? null : r.GetString(4),
                                    ApprovedAt        = r.IsDBNull(5) ? null : r.GetString(5),
                                    RemovedAt         = r.IsDBNull(6) ? null : r.GetString(6),
                                    InviteAttempts    = r.IsDBNull(7) ? 0 : r.GetInt32(7),
                                    LastInviteAttempt = r.IsDBNull(8) ? null : r.GetString(8),
                                    IpOrHostname      = r.IsDBNull(9) ? null : r.GetString(9)
                                };
                                // A NULL or unknown status leaves the record's default status.
                                if (Enum.TryParse<MachineStatus>(r.IsDBNull(2) ? null : r.GetString(2), out var ms))
                                    mr.Status = ms;
                                var coJson = r.IsDBNull(3) ? null : r.GetString(3);
                                if (!string.IsNullOrEmpty(coJson))
                                    try { mr.ChannelOverrides = JsonConvert.DeserializeObject<ChannelControls>(coJson); } catch { }
                                policy.MachineRecords[mid] = mr;
                            }
                        }
                    }
                }
            }

            // The admin's own name unless another was saved: clients fall back to it, its offline monitor needs it.
            if (string.IsNullOrEmpty(policy.AdminMachine)) policy.AdminMachine = Environment.MachineName;
            return policy;
        }

        /// <summary>
        /// Returns the JSON of a policy assembled on the spot. In the client role this is the
        /// default AdminPolicy without the AdminMachine fallback.
        /// </summary>
        public string SerializePolicyForTransmission()
        {
            // Returns AdminPolicy JSON for transport to clients
            return JsonConvert.SerializeObject(GetAdminPolicy());
        }

        /// <summary>
        /// Writes a policy back key by key and row by row. Each helper takes the lock and commits
        /// separately, so the save is not one transaction, and an exception partway leaves the
        /// earlier writes in place.
        /// </summary>
        public void SaveAdminPolicy(AdminPolicy policy)
        {
            if (!_isAdminRole || policy == null) return;

            SetPolicySetting("ManagedMode",   policy.ManagedMode.ToString().ToLower());
            SetPolicySetting("PolicyVersion", policy.PolicyVersion ?? "");
            SetPolicySetting("AdminMachine",  policy.AdminMachine ?? "");
            SetPolicySetting("AdminName",     policy.AdminName ?? "");
            SetPolicySetting("AdminContact",  policy.AdminContact ?? "");
            SetPolicySetting("MachineEnabled", policy.MachineEnabled.ToString().ToLower());
            SetPolicySetting("RegistrationMode", ((int)policy.RegistrationMode).ToString());
            // A null ForcedSettings, AdminNotify or AdminCertFingerprint keeps the previously
            // stored value instead of clearing it.
            if (policy.ForcedSettings != null)
                SetPolicySetting("ForcedSettings", JsonConvert.SerializeObject(policy.ForcedSettings));
            if (policy.AdminNotify != null)
                SetPolicySetting("AdminNotify", JsonConvert.SerializeObject(policy.AdminNotify));
            // The interval is stored already clamped: 0 is saved as "1" and 60 as "30".
            SetPolicySetting("HeartbeatIntervalMinutes", Math.Max(1, Math.Min(30, policy.HeartbeatIntervalMinutes)).ToString());
            if (policy.AdminCertFingerprint != null)
                SetPolicySetting("AdminCertFingerprint", policy.AdminCertFingerprint);

            // Groups, users and machines are upserted only. Entries missing from the incoming
            // policy are not deleted from the database.
            if (policy.Groups != null)
                foreach (var kv in policy.Groups)
                    UpsertGroup(kv.Key, kv.Value.Description,
                        kv.Value.ChannelOverrides != null ? JsonConvert.SerializeObject(kv.Value.ChannelOverrides) : null);

            if (policy.Users != null)
                foreach (var kv in policy.Users)
                    UpsertUserPolicy(kv.Key, kv.Value.Enabled,
                        kv.Value.LocalControls != null ? JsonConvert.SerializeObject(kv.Value.LocalControls) : null);

            // Each machine record gets its own lock and connection. Other callers may run between
            // records.
            if (policy.MachineRecords != null)
                foreach (var kv in policy.MachineRecords)
                {
                    var mr = kv.Value;
                    lock (_lock)
                    {
                        using (var conn = OpenConnection())
                        using (var cmd = conn.CreateCommand())
                        {
                            // Only the admin-managed columns are written. A machine's reported
                            // fields (ip_address, os, last_seen and so on) survive a policy save.
                            cmd.CommandText = @"
                                INSERT INTO machines (machine_id, group_name, status, channel_overrides, invited_at, approved_at, removed_at, invite_attempts, last_invite_at, ip_or_hostname)
                                VALUES (@mid, @grp, @st, @co, @inv, @appr, @rem, @ia, @lia, @ioh)
                                ON CONFLICT(machine_id) DO UPDATE SET
                                    group_name=excluded.group_name, status=excluded.status,
                                    channel_overrides=excluded.channel_overrides,
                                    invited_at=excluded.invited_at, approved_at=excluded.approved_at,
                                    removed_at=excluded.removed_at, invite_attempts=excluded.invite_attempts,
                                    last_invite_at=excluded.last_invite_at, ip_or_hostname=excluded.ip_or_hostname";
                            cmd.Parameters.AddWithValue("@mid",  kv.Key);
                            cmd.Parameters.AddWithValue("@grp",  mr.GroupName ?? "Default");
                            cmd.Parameters.AddWithValue("@st",   mr.Status.ToString());
                            cmd.Parameters.AddWithValue("@co",   mr.ChannelOverrides != null ? JsonConvert.SerializeObject(mr.ChannelOverrides) : (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@inv",  (object)mr.InvitedAt  ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@appr", (object)mr.ApprovedAt ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@rem",  (object)mr.RemovedAt  ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@ia",   mr.InviteAttempts);
                            cmd.Parameters.AddWithValue("@lia",  (object)mr.LastInviteAttempt ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@ioh",  (object)mr.IpOrHostname ?? DBNull.Value);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
        }

        // Admin: Effective channel controls for a machine

        public ChannelControls GetEffectiveChannelControls(string machineId)
        {
            // Starting point when nothing overrides a channel: all three built-in channels on, no
            // plugin entries.
            var result = new ChannelControls { Email = true, Push = true, WhatsApp = true };
            if (!_isAdminRole) return result;

            lock (_lock)
            {
                using (var conn = OpenConnection())
                {
                    // 1. Get machine's group and per-machine overrides
                    string groupName = "Default";
                    string machineCoJson = null;
                    using (var cmd = conn.CreateCommand())
                    {
                        // An unknown machine leaves groupName as "Default" and no machine
                        // overrides, so the Default group's settings apply.
                        cmd.CommandText = "SELECT group_name, channel_overrides FROM machines WHERE machine_id=@mid";
                        cmd.Parameters.AddWithValue("@mid", machineId);
                        using (var r = cmd.ExecuteReader())
                        {
                            if (r.Read())
                            {
                                groupName    = r.IsDBNull(0) ? "Default" : r.GetString(0);
                                machineCoJson = r.IsDBNull(1) ? null : r.GetString(1);
                            }
                        }
                    }

                    // 2. Get group-level channel controls
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT channel_overrides FROM groups WHERE group_name=@g";
                        cmd.Parameters.AddWithValue("@g", groupName);
                        using (var r = cmd.ExecuteReader())
                        {
                            // A missing group row, NULL overrides or malformed JSON leaves the
                            // defaults untouched.
                            if (r.Read() && !r.IsDBNull(0))
                                try
                                {
                                    var cc = JsonConvert.DeserializeObject<ChannelControls>(r.GetString(0));
                                    // The three flags are copied as a set from the deserialised
                                    // object, not only the ones present in the JSON. Plugin
                                    // entries are merged by key: added or overwritten, never
                                    // removed.
                                    if (cc != null) { result.Email = cc.Email; result.Push = cc.Push; result.WhatsApp = cc.WhatsApp; if (cc.Plugins != null) foreach (var kv in cc.Plugins) result.Plugins[kv.Key] = kv.Value; }
                                }
                                catch { }
                        }
                    }

                    // 3. Machine overrides win over group
                    if (!string.IsNullOrEmpty(machineCoJson))
                        try
                        {
                            // Applied after the group, so the machine's values replace the
                            // group's. Example: group {Email:false, Plugins{a:false}} then machine
                            // {Email:true, Plugins{b:false}} gives Email true with both plugins a
                            // and b present.
                            var cc = JsonConvert.DeserializeObject<ChannelControls>(machineCoJson);
                            if (cc != null) { result.Email = cc.Email; result.Push = cc.Push; result.WhatsApp = cc.WhatsApp; if (cc.Plugins != null) foreach (var kv in cc.Plugins) result.Plugins[kv.Key] = kv.Value; }
                        }
                        catch { }
                }
            }
            return result;
        }

        public ChannelControls GetUserLocalControls(string username)
        {
            // Returned for the client role, when managed mode is off, when the user has no row or
            // NULL controls, and when the JSON does not parse.
            var result = new ChannelControls { Email = true, Push = true, WhatsApp = true };
            if (!_isAdminRole) return result;

            // Per-user controls only apply when the ManagedMode setting is exactly "true".
            // GetPolicySetting takes and releases the lock before the lock below is taken.
            var managed = GetPolicySetting("ManagedMode");
            if (managed != "true") return result;

            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT local_controls FROM user_policies WHERE username=@u";
                    cmd.Parameters.AddWithValue("@u", username);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read() && !r.IsDBNull(0))
                            try
                            {
                                var cc = JsonConvert.DeserializeObject<ChannelControls>(r.GetString(0));
                                // The stored object is returned whole. It is not merged with the
                                // defaults, unlike the machine and group layering above.
                                if (cc != null) return cc;
                            }
                            catch { }
                    }
                }
            }
            return result;
        }

        // Admin: Fleet Events

        public void InsertFleetEvent(LoginEvent evt, string machineId)
        {
            // Stores one login event reported by a machine.
            if (!_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // machine_id comes from the caller, not from the event, so the same event
                    // object can be stored under any machine.
                    cmd.CommandText = @"
                        INSERT INTO fleet_events
                            (machine_id, username, event_type, timestamp, ip_address,
                             logon_type, failure_reason, anomaly_score, risk_level, reasons, geo_country, received_at)
                        VALUES
                            (@mid, @u, @et, @ts, @ip, @lt, @fr, @as, @rl, @re, @gc, @ra)";
                    cmd.Parameters.AddWithValue("@mid", machineId);
                    cmd.Parameters.AddWithValue("@u",   (object)evt.Username      ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@et",  (object)evt.EventType     ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ts",  (object)evt.Timestamp     ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ip",  (object)evt.IpAddress     ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@lt",  (object)evt.LogonType     ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@fr",  (object)evt.FailureReason ?? DBNull.Value);
                    // Stored as REAL and read back with GetDouble, then cast to float.
                    cmd.Parameters.AddWithValue("@as",  evt.AnomalyScore);
                    cmd.Parameters.AddWithValue("@rl",  (object)evt.RiskLevel     ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@re",  (object)evt.Reasons       ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@gc",  (object)evt.GeoCountry    ?? DBNull.Value);
                    // received_at is the arrival time at this service. Retention, "today" counts
                    // and the since filters use it, while result ordering uses the event's own
                    // timestamp.
                    cmd.Parameters.AddWithValue("@ra",  DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns at most 1000 events that arrived at or after since, for one machine or, with a
        /// null or empty id, for all machines.
        /// </summary>
        public List<LoginEvent> GetFleetEvents(string machineId, DateTime since)
        {
            var events = new List<LoginEvent>();
            if (!_isAdminRole) return events;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // Rows are chosen by arrival time but ordered by the event timestamp text, and
                    // the limit keeps the first 1000 in that order. since is formatted with its
                    // own kind, and the match is a text comparison against the stored strings.
                    cmd.CommandText = string.IsNullOrEmpty(machineId)
                        ? "SELECT machine_id, username, event_type, timestamp, ip_address, logon_type, failure_reason, anomaly_score, risk_level, reasons, geo_country FROM fleet_events WHERE received_at >= @since ORDER BY timestamp DESC LIMIT 1000"
                        : "SELECT machine_id, username, event_type, timestamp, ip_address, logon_type, failure_reason, anomaly_score, risk_level, reasons, geo_country FROM fleet_events WHERE machine_id=@mid AND received_at >= @since ORDER BY timestamp DESC LIMIT 1000";
                    if (!string.IsNullOrEmpty(machineId))
                        cmd.Parameters.AddWithValue("@mid", machineId);
                    cmd.Parameters.AddWithValue("@since", since.ToString("o"));
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // The machine is folded into Username as user@machine, for example
                            // "admin" on "WS01" gives "admin@WS01". An empty machine id keeps the
                            // plain user name.
                            var mid = r.IsDBNull(0) ? "" : r.GetString(0);
                            var u = r.IsDBNull(1) ? "" : r.GetString(1);
                            events.Add(new LoginEvent
                            {
                                Username      = string.IsNullOrEmpty(mid) ? u : $"{u}@{mid}",
                                EventType     = r.IsDBNull(2)  ? null  : r.GetString(2),
                                Timestamp     = r.IsDBNull(3)  ? null  : r.GetString(3),
                                IpAddress     = r.IsDBNull(4)  ? null  : r.GetString(4),
                                LogonType     = r.IsDBNull(5)  ? null  : r.GetString(5),
                                FailureReason = r.IsDBNull(6)  ? null  : r.GetString(6),
                                AnomalyScore  = r.IsDBNull(7)  ? 0f      : (float)r.GetDouble(7),
                                RiskLevel     = r.IsDBNull(8)  ? null  : r.GetString(8),
                                Reasons       = r.IsDBNull(9)  ? null  : r.GetString(9),
                                GeoCountry    = r.IsDBNull(10) ? null  : r.GetString(10)
                            });
                        }
                    }
                }
            }
            return events;
        }

        // Admin: Audit Log

        public void AppendAuditLog(string action, string machineId, string performedBy, string detailsJson)
        {
            // performed_at is the storage time in UTC. HasRecentAuditAction and GetAuditLogs
            // depend on it.
            if (!_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO audit_log (action, machine_id, performed_by, performed_at, details) VALUES (@a, @mid, @pb, @pa, @d)";
                    cmd.Parameters.AddWithValue("@a",   action);
                    cmd.Parameters.AddWithValue("@mid", (object)machineId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@pb",  (object)performedBy ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@pa",  DateTime.UtcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@d",   (object)detailsJson ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // Admin: Cleanup

        public void CleanupOldEvents(int retentionDays = 30)
        {
            if (!_isAdminRole) return;
            // Example: with the default 30, events that arrived more than 30 days ago are deleted.
            // A retention of 0 deletes everything received before now. Age is measured by
            // received_at, not by the event's own timestamp.
            var cutoff = DateTime.UtcNow.AddDays(-retentionDays).ToString("o");
            ExecuteParam("DELETE FROM fleet_events WHERE received_at < @c",
                cmd => cmd.Parameters.AddWithValue("@c", cutoff));
        }

        // Admin: Dashboard helpers

        public int GetTodayEventCount()
        {
            if (!_isAdminRole) return 0;
            // The Date property keeps the UTC kind, so the string is today's midnight in the same
            // "Z" form the stored received_at values use.
            var today = DateTime.UtcNow.Date.ToString("o");
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM fleet_events WHERE received_at >= @s";
                    cmd.Parameters.AddWithValue("@s", today);
                    var val = cmd.ExecuteScalar();
                    return val is long l ? (int)l : 0;
                }
            }
        }

        public (int Online, int Pending, int Blocked) GetFleetSummary()
        {
            if (!_isAdminRole) return (0, 0, 0);
            // A machine counts as online when it is Approved and reported within the last 65
            // minutes.
            var threshold = DateTime.UtcNow.AddMinutes(-65).ToString("o");
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // SUM over zero rows yields NULL, not 0, which is why each column is checked
                    // with IsDBNull below.
                    cmd.CommandText = @"
                        SELECT
                            SUM(CASE WHEN status='Approved' AND last_seen >= @t THEN 1 ELSE 0 END),
                            SUM(CASE WHEN status='Pending' THEN 1 ELSE 0 END),
                            SUM(CASE WHEN status='Blocked' THEN 1 ELSE 0 END)
                        FROM machines WHERE status != 'Removed'";
                    cmd.Parameters.AddWithValue("@t", threshold);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            // SQLite returns the sums as long. Each is narrowed to int.
                            var on  = r.IsDBNull(0) ? 0 : (int)(long)r[0];
                            var pe  = r.IsDBNull(1) ? 0 : (int)(long)r[1];
                            var bl  = r.IsDBNull(2) ? 0 : (int)(long)r[2];
                            return (on, pe, bl);
                        }
                    }
                }
            }
            return (0, 0, 0);
        }

        // Client: Received policy

        public void SaveReceivedPolicy(string policyJson)
        {
            // Keeps only the latest policy. The text is stored without validation, and a later
            // call replaces both the JSON and received_at.
            if (_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // schema_version is set to 1 on the first insert only, because the conflict
                    // clause does not update it.
                    cmd.CommandText = @"INSERT INTO received_policy (id, policy_json, received_at, schema_version)
                        VALUES (1, @j, @ra, 1)
                        ON CONFLICT(id) DO UPDATE SET policy_json=excluded.policy_json, received_at=excluded.received_at";
                    cmd.Parameters.AddWithValue("@j",  policyJson);
                    cmd.Parameters.AddWithValue("@ra", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public AdminPolicy LoadReceivedPolicy()
        {
            // Returns null for the admin role, for no stored row, and for JSON that fails to
            // deserialise.
            if (_isAdminRole) return null;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT policy_json FROM received_policy WHERE id=1";
                    var json = cmd.ExecuteScalar() as string;
                    if (!string.IsNullOrEmpty(json))
                        try { return JsonConvert.DeserializeObject<AdminPolicy>(json); }
                        catch { }
                }
            }
            return null;
        }

        public DateTime? GetReceivedAt()
        {
            if (_isAdminRole) return null;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT received_at FROM received_policy WHERE id=1";
                    var val = cmd.ExecuteScalar() as string;
                    // RoundtripKind keeps the UTC kind carried by the trailing "Z" of the stored
                    // value, so the result is not shifted to local time.
                    if (!string.IsNullOrEmpty(val) && DateTime.TryParse(val, null, DateTimeStyles.RoundtripKind, out var dt))
                        return dt;
                }
            }
            return null;
        }

        public void ClearReceivedPolicy()
        {
            if (_isAdminRole) return;
            // After this, LoadReceivedPolicy and GetReceivedAt return null until a new policy is
            // saved.
            ExecuteNonQuery("DELETE FROM received_policy WHERE id=1");
        }

        // -----------------------------------------------------------------------
        // Admin: Enrollment Tokens
        // -----------------------------------------------------------------------

        public string CreateEnrollmentToken(string groupName, int expiryMinutes = 30)
        {
            if (!_isAdminRole) return null;
            // Format is "LAX-" then two groups of four uppercase hex characters, each taken from a
            // separate new GUID, shaped like LAX-XXXX-XXXX.
            var rawToken = "LAX-" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpper() + "-" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpper();
            var createdAt = DateTime.UtcNow.ToString("o");
            // Expiry is measured from creation. The default of 30 gives a token valid for half an
            // hour.
            var expiresAt = DateTime.UtcNow.AddMinutes(expiryMinutes).ToString("o");
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // The token is the primary key, so a repeated value makes the insert throw
                    // instead of creating a second row.
                    cmd.CommandText = "INSERT INTO enrollment_tokens (token, group_name, created_at, expires_at) VALUES (@t, @g, @c, @e)";
                    cmd.Parameters.AddWithValue("@t", rawToken);
                    cmd.Parameters.AddWithValue("@g", groupName ?? "Default");
                    cmd.Parameters.AddWithValue("@c", createdAt);
                    cmd.Parameters.AddWithValue("@e", expiresAt);
                    cmd.ExecuteNonQuery();
                }
            }
            return rawToken;
        }

        /// <summary>
        /// Single-use check: a token is accepted once, and accepting it marks it used and records
        /// usedBy. The read and the update happen under one lock on one connection, so two calls on
        /// this instance cannot both accept the same token.
        /// </summary>
        public (bool Valid, string GroupName) ValidateAndConsumeToken(string token, string usedBy)
        {
            if (!_isAdminRole) return (false, null);
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT group_name, expires_at, used FROM enrollment_tokens WHERE token=@t";
                    cmd.Parameters.AddWithValue("@t", token);
                    using (var r = cmd.ExecuteReader())
                    {
                        // An unknown, already used or revoked token fails, returning (false,
                        // null).
                        if (!r.Read()) return (false, null);
                        if (r.GetInt32(2) == 1) return (false, null);
                        // Expiry is checked only when the stored text parses. A value that does
                        // not parse is treated as not expired.
                        if (DateTime.TryParse(r.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind, out var exp))
                            if (exp < DateTime.UtcNow) return (false, null);
                        var groupName = r.GetString(0);
                        // The update runs while the reader on the same connection is still open.
                        // It sets used=1, and usedBy is stored as an empty string when null.
                        using (var upd = conn.CreateCommand())
                        {
                            upd.CommandText = "UPDATE enrollment_tokens SET used=1, used_by=@u WHERE token=@t";
                            upd.Parameters.AddWithValue("@u", usedBy ?? "");
                            upd.Parameters.AddWithValue("@t", token);
                            upd.ExecuteNonQuery();
                        }
                        return (true, groupName);
                    }
                }
            }
        }

        /// <summary>
        /// Every stored token, including used and expired ones,
        /// newest first.
        /// </summary>
        public List<EnrollmentToken> GetAllTokens()
        {
            var list = new List<EnrollmentToken>();
            if (!_isAdminRole) return list;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // created_at values are same-format UTC strings, so text order equals time
                    // order.
                    cmd.CommandText = "SELECT token, group_name, created_at, expires_at, used, used_by FROM enrollment_tokens ORDER BY created_at DESC";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new EnrollmentToken
                            {
                                Token     = r.GetString(0),
                                GroupName = r.GetString(1),
                                CreatedAt = r.GetString(2),
                                ExpiresAt = r.GetString(3),
                                Used      = r.GetInt32(4) == 1,
                                UsedBy    = r.IsDBNull(5) ? null : r.GetString(5)
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Revoking just marks the token used and leaves used_by unchanged. ValidateAndConsumeToken
        /// then rejects it like a consumed token.
        /// </summary>
        public void RevokeToken(string token)
        {
            if (!_isAdminRole) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE enrollment_tokens SET used=1 WHERE token=@t";
                    cmd.Parameters.AddWithValue("@t", token);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Only unused tokens past their expiry are deleted. Used and revoked tokens stay as a
        /// record of who enrolled.
        /// </summary>
        public void CleanupExpiredTokens()
        {
            if (!_isAdminRole) return;
            var now = DateTime.UtcNow.ToString("o");
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM enrollment_tokens WHERE expires_at < @c AND used=0";
                    cmd.Parameters.AddWithValue("@c", now);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // Heartbeat: Admin helpers

        public int GetHeartbeatInterval()
        {
            // Reads the stored interval clamped to 1..30 and falls back to 5 for a missing or
            // non-numeric value, for the client role (where GetPolicySetting gives null) and for
            // any exception.
            try
            {
                var raw = GetPolicySetting("HeartbeatIntervalMinutes");
                if (int.TryParse(raw, out var minutes))
                    return Math.Max(1, Math.Min(30, minutes));
            }
            catch { }
            return 5;
        }

        /// <summary>
        /// Lists Approved machines that reported within the threshold (65 minutes by default), with
        /// the admin-entered address when there is one.
        /// </summary>
        public List<(string MachineId, string IpOrHostname)> GetOnlineApprovedMachines(int thresholdMinutes = 65)
        {
            var list = new List<(string, string)>();
            if (!_isAdminRole) return list;
            var threshold = DateTime.UtcNow.AddMinutes(-thresholdMinutes).ToString("o");
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // Strictly greater than the cutoff, and a NULL last_seen never compares true,
                    // so machines that never reported are left out.
                    cmd.CommandText = "SELECT machine_id, ip_or_hostname FROM machines WHERE status='Approved' AND last_seen > @cutoff";
                    cmd.Parameters.AddWithValue("@cutoff", threshold);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            list.Add((r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Lists Approved machines that missed about two expected heartbeats.
        /// </summary>
        public List<string> GetOfflineMachines(int expectedIntervalMinutes = 5)
        {
            var list = new List<string>();
            if (!_isAdminRole) return list;
            // The cutoff is twice the interval: with the default 5, a machine is offline after 10
            // minutes without a report.
            var threshold = DateTime.UtcNow.AddMinutes(-expectedIntervalMinutes * 2).ToString("o");
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // A NULL last_seen counts as offline, so an approved machine that has never
                    // reported is included.
                    cmd.CommandText = "SELECT machine_id FROM machines WHERE status='Approved' AND (last_seen IS NULL OR last_seen < @cutoff)";
                    cmd.Parameters.AddWithValue("@cutoff", threshold);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            list.Add(r.GetString(0));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Tells whether an audit entry with this machine and action exists within the last
        /// withinMinutes, using performed_at strictly after the cutoff.
        /// </summary>
        public bool HasRecentAuditAction(string machineId, string action, int withinMinutes)
        {
            if (!_isAdminRole) return false;
            var cutoff = DateTime.UtcNow.AddMinutes(-withinMinutes).ToString("o");
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM audit_log WHERE machine_id=@id AND action=@action AND performed_at > @cutoff";
                    cmd.Parameters.AddWithValue("@id",     machineId);
                    cmd.Parameters.AddWithValue("@action", action);
                    cmd.Parameters.AddWithValue("@cutoff", cutoff);
                    return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                }
            }
        }

        // Shared helpers

        private void ExecuteNonQuery(string sql)
        {
            // Runs SQL with no parameters. The schema scripts pass several statements in one text,
            // and the SQLite provider executes them in order.
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The callback adds the parameters to the command before it runs, so callers don't repeat
        /// the connection and lock boilerplate.
        /// </summary>
        private void ExecuteParam(string sql, Action<SQLiteCommand> parameterize)
        {
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    parameterize(cmd);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Overrides are returned as raw JSON text, not parsed.
        /// </summary>
        public List<GroupPolicyRecord> GetAllGroups()
        {
            var list = new List<GroupPolicyRecord>();
            if (!_isAdminRole) return list;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT group_name, description, channel_overrides FROM groups";
                    using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    list.Add(new GroupPolicyRecord
                    {
                        GroupName             = r.GetString(0),
                        Description           = r.IsDBNull(1) ? null : r.GetString(1),
                        ChannelOverridesJson  = r.IsDBNull(2) ? null : r.GetString(2)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Moves machines and tokens to the new name, copies the group row, then deletes the old
        /// row, all in one transaction.
        /// </summary>
        public void RenameGroup(string oldName, string newName)
        {
            if (!_isAdminRole) return;
            // Empty names and renaming to the same name do nothing. "Default" is not excluded
            // here, and InitAdminSchema recreates a Default row on the next construction.
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) || oldName == newName) return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                {
                    // If any step throws, the rollback undoes the earlier updates so no rows point
                    // at a half-renamed group.
                    using (var tx = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = "UPDATE machines SET group_name=@n WHERE group_name=@o";
                                cmd.Parameters.AddWithValue("@n", newName);
                                cmd.Parameters.AddWithValue("@o", oldName);
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = "UPDATE enrollment_tokens SET group_name=@n WHERE group_name=@o";
                                cmd.Parameters.AddWithValue("@n", newName);
                                cmd.Parameters.AddWithValue("@o", oldName);
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                // If a group named newName already exists, this insert fails on
                                // the primary key and the whole rename rolls back. If oldName has
                                // no row, nothing is inserted but the machines and tokens still
                                // move.
                                cmd.CommandText = "INSERT INTO groups (group_name, description, channel_overrides) SELECT @n, description, channel_overrides FROM groups WHERE group_name=@o";
                                cmd.Parameters.AddWithValue("@n", newName);
                                cmd.Parameters.AddWithValue("@o", oldName);
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = "DELETE FROM groups WHERE group_name=@o";
                                cmd.Parameters.AddWithValue("@o", oldName);
                                cmd.ExecuteNonQuery();
                            }
                            tx.Commit();
                        }
                        catch
                        {
                            // The exception is rethrown after the rollback, so callers see the
                            // failure.
                            tx.Rollback();
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves members and pending tokens to Default before deleting the row, in one transaction,
        /// so nothing is left pointing at a group that no longer exists.
        /// </summary>
        public void DeleteGroup(string groupName)
        {
            if (!_isAdminRole) return;
            // Default is protected because it is the fallback group used all over this class.
            if (string.IsNullOrEmpty(groupName) || groupName == "Default") return;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                {
                    using (var tx = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = "UPDATE machines SET group_name='Default' WHERE group_name=@g";
                                cmd.Parameters.AddWithValue("@g", groupName);
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = "UPDATE enrollment_tokens SET group_name='Default' WHERE group_name=@g";
                                cmd.Parameters.AddWithValue("@g", groupName);
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = "DELETE FROM groups WHERE group_name=@g";
                                cmd.Parameters.AddWithValue("@g", groupName);
                                cmd.ExecuteNonQuery();
                            }
                            tx.Commit();
                        }
                        catch
                        {
                            tx.Rollback();
                            throw;
                        }
                    }
                }
            }
        }

        public List<AuditLogEntry> GetAuditLogs()
        {
            var logs = new List<AuditLogEntry>();
            if (!_isAdminRole) return logs;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // Only the 200 newest entries by performed_at are returned.
                    cmd.CommandText = "SELECT id, action, machine_id, performed_by, performed_at, details FROM audit_log ORDER BY performed_at DESC LIMIT 200";
                    using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    logs.Add(new AuditLogEntry
                    {
                        Id                = r.GetInt32(0),
                        Action            = r.GetString(1),
                        MachineId         = r.IsDBNull(2) ? null : r.GetString(2),
                        PerformedBy       = r.IsDBNull(3) ? null : r.GetString(3),
                        PerformedAt       = r.GetString(4),
                        Details           = r.IsDBNull(5) ? null : r.GetString(5)
                    });
                }
            }
            return logs;
        }

        /// <summary>
        /// Returns the whole file text, or null on any error such as a missing file or denied
        /// access.
        /// </summary>
        private static string SafeReadFile(string path)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                    return sr.ReadToEnd();
            }
            catch { return null; }
        }

        /// <summary>
        /// Errors are ignored, so a failed rename leaves the legacy file in place without stopping
        /// migration.
        /// </summary>
        private static void SafeRename(string source, string dest)
        {
            try
            {
                // File.Move refuses to overwrite, so an older .bak is deleted first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(source, dest);
            }
            catch { }
        }

        // Per-group event feed

        public List<LoginEvent> GetFleetEventsForGroup(string groupName, DateTime since)
        {
            // Returns at most 1000 events for machines currently in the group, in the same shape
            // as GetFleetEvents.
            var events = new List<LoginEvent>();
            if (!_isAdminRole) return events;
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // The inner join drops events whose machine has no row, and membership is
                    // judged by the machine's current group, not its group when the event
                    // happened.
                    cmd.CommandText = @"
                        SELECT e.machine_id, e.username, e.event_type, e.timestamp, e.ip_address, e.logon_type, e.failure_reason, e.anomaly_score, e.risk_level, e.reasons, e.geo_country 
                        FROM fleet_events e
                        JOIN machines m ON e.machine_id = m.machine_id
                        WHERE m.group_name = @group AND e.received_at >= @since 
                        ORDER BY e.timestamp DESC LIMIT 1000";
                    cmd.Parameters.AddWithValue("@group", groupName);
                    cmd.Parameters.AddWithValue("@since", since.ToString("o"));
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var mid = r.IsDBNull(0) ? "" : r.GetString(0);
                            var u = r.IsDBNull(1) ? "" : r.GetString(1);
                            events.Add(new LoginEvent
                            {
                                Username      = string.IsNullOrEmpty(mid) ? u : $"{u}@{mid}",
                                EventType     = r.IsDBNull(2)  ? null  : r.GetString(2),
                                Timestamp     = r.IsDBNull(3)  ? null  : r.GetString(3),
                                IpAddress     = r.IsDBNull(4)  ? null  : r.GetString(4),
                                LogonType     = r.IsDBNull(5)  ? null  : r.GetString(5),
                                FailureReason = r.IsDBNull(6)  ? null  : r.GetString(6),
                                AnomalyScore  = r.IsDBNull(7)  ? 0f      : (float)r.GetDouble(7),
                                RiskLevel     = r.IsDBNull(8)  ? null  : r.GetString(8),
                                Reasons       = r.IsDBNull(9)  ? null  : r.GetString(9),
                                GeoCountry    = r.IsDBNull(10) ? null  : r.GetString(10)
                            });
                        }
                    }
                }
            }
            return events;
        }
    }
}
