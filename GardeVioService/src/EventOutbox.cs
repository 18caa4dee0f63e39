using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using GardeVio;
using GardeVio.Contracts;
using Newtonsoft.Json;

namespace GardeVioService
{
    /// <summary>
    /// Durable queue of login events waiting for delivery, kept in outbox.db in the service state
    /// folder. One outbox row per event (channel states for email, push and WhatsApp) and one
    /// plugin_outbox row per event and plug-in.
    /// </summary>
    public class EventOutbox
    {
        /// <summary>Delivery attempts per channel; a row written without retry gets only the last one.</summary>
        public const int MaxAttempts = 5;

        private readonly string _dbPath;
        private readonly AdminPolicyReader _policyReader;
        private readonly object _lock = new object();

        public EventOutbox(string stateDir, AdminPolicyReader policyReader)
        {
            Directory.CreateDirectory(stateDir);
            _dbPath = Path.Combine(stateDir, "outbox.db");
            _policyReader = policyReader;
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS outbox (
                        id                       TEXT PRIMARY KEY,
                        username                 TEXT,
                        event_json               TEXT NOT NULL,
                        is_premium_snapshot      INTEGER NOT NULL DEFAULT 0,
                        capture_status           TEXT,
                        capture_path             TEXT,
                        email_enabled            INTEGER NOT NULL DEFAULT 0,
                        email_status             TEXT,
                        email_attempts           INTEGER NOT NULL DEFAULT 0,
                        email_next_retry         TEXT,
                        push_enabled             INTEGER NOT NULL DEFAULT 0,
                        push_status              TEXT,
                        push_attempts            INTEGER NOT NULL DEFAULT 0,
                        push_next_retry          TEXT,
                        whatsapp_enabled         INTEGER NOT NULL DEFAULT 0,
                        whatsapp_status          TEXT,
                        whatsapp_attempts        INTEGER NOT NULL DEFAULT 0,
                        whatsapp_next_retry      TEXT,
                        toast_status             TEXT,
                        pipe_delivered           INTEGER NOT NULL DEFAULT 0,
                        followup_email_status    TEXT,
                        followup_push_status     TEXT,
                        followup_whatsapp_status TEXT,
                        email_body               TEXT,
                        created_at               TEXT NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS plugin_outbox (
                        outbox_id           TEXT NOT NULL,
                        plugin_id           TEXT NOT NULL,
                        status              TEXT,
                        attempts            INTEGER NOT NULL DEFAULT 0,
                        next_retry          TEXT,
                        event_json          TEXT,
                        username            TEXT,
                        is_premium_snapshot INTEGER NOT NULL DEFAULT 0,
                        PRIMARY KEY (outbox_id, plugin_id)
                    );";
                cmd.ExecuteNonQuery();
            }
        }

        private SQLiteConnection OpenConnection()
        {
            var conn = new SQLiteConnection($"Data Source={_dbPath};Version=3;Journal Mode=WAL;");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Queues one event for <paramref name="machine"/>. Unless the event is fleet-safe, a
        /// disabled machine or user, or a blocked or removed machine, drops it. Channels are those
        /// the user's settings enable and the policy allows; plug-in rows follow EnabledPlugins.
        /// Returns false when nothing was written.
        /// </summary>
        public bool TryWrite(LoginEvent evt, string machine, bool canRetry, bool isFleetSafeEvent)
        {
            try
            {
                if (!isFleetSafeEvent && _policyReader != null)
                {
                    var status = _policyReader.GetMachineStatus(machine);
                    if (!_policyReader.IsMachineEnabled() || !_policyReader.IsUserEnabled(evt.Username)
                        || status == MachineStatus.Blocked || status == MachineStatus.Removed)
                    {
                        Logger.Log($"[EventOutbox] {evt.EventType} for {evt.Username} dropped by policy (machine status {status}).");
                        return false;
                    }
                }

                var settings = SettingsReader.Load(evt.Username)?.Raw;
                var machineControls = _policyReader?.GetEffectiveChannelControls(machine) ?? new ChannelControls();
                var userControls = _policyReader?.GetUserLocalControls(evt.Username) ?? new ChannelControls();
                TimeSpan.TryParse(settings?.EmailStartTime, out var start);
                TimeSpan.TryParse(settings?.EmailEndTime, out var end);
                bool email = settings != null && settings.EmailEnabled && machineControls.Email && userControls.Email
                    && IsWithinEmailWindow(settings.EmailSchedulingEnabled, start, end, DateTime.Now.TimeOfDay);
                bool push = settings != null && settings.PushEnabled && machineControls.Push && userControls.Push;
                bool whatsApp = settings != null && settings.WhatsAppEnabled && machineControls.WhatsApp && userControls.WhatsApp;
                bool premium = settings?.IsPremium ?? false;
                // Without retry a channel starts one attempt short of the limit, so it is tried once.
                int attempts = canRetry ? 0 : MaxAttempts - 1;
                string id = Guid.NewGuid().ToString("N");
                string json = JsonConvert.SerializeObject(evt);
                string now = DateTime.UtcNow.ToString("o");

                lock (_lock)
                {
                    using (var conn = OpenConnection())
                    using (var tx = conn.BeginTransaction())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = @"
                                INSERT INTO outbox
                                    (id, username, event_json, is_premium_snapshot, capture_status,
                                     email_enabled, email_status, email_attempts, email_next_retry,
                                     push_enabled, push_status, push_attempts, push_next_retry,
                                     whatsapp_enabled, whatsapp_status, whatsapp_attempts, whatsapp_next_retry,
                                     toast_status, pipe_delivered, email_body, created_at)
                                VALUES
                                    (@id, @u, @json, @prem, 'none',
                                     @ee, @es, @att, @now,
                                     @pe, @ps, @att, @now,
                                     @we, @ws, @att, @now,
                                     'pending', 0, @body, @now)";
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.Parameters.AddWithValue("@u", (object)evt.Username ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@json", json);
                            cmd.Parameters.AddWithValue("@prem", premium ? 1 : 0);
                            cmd.Parameters.AddWithValue("@ee", email ? 1 : 0);
                            cmd.Parameters.AddWithValue("@es", email ? "pending" : "disabled");
                            cmd.Parameters.AddWithValue("@pe", push ? 1 : 0);
                            cmd.Parameters.AddWithValue("@ps", push ? "pending" : "disabled");
                            cmd.Parameters.AddWithValue("@we", whatsApp ? 1 : 0);
                            cmd.Parameters.AddWithValue("@ws", whatsApp ? "pending" : "disabled");
                            cmd.Parameters.AddWithValue("@att", attempts);
                            cmd.Parameters.AddWithValue("@now", now);
                            cmd.Parameters.AddWithValue("@body", BuildEmailBody(evt, machine));
                            cmd.ExecuteNonQuery();
                        }
                        foreach (var pluginId in settings?.EnabledPlugins ?? new List<string>())
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = @"
                                    INSERT OR IGNORE INTO plugin_outbox
                                        (outbox_id, plugin_id, status, attempts, next_retry, event_json, username, is_premium_snapshot)
                                    VALUES (@id, @pid, 'pending', @att, @now, @json, @u, @prem)";
                                cmd.Parameters.AddWithValue("@id", id);
                                cmd.Parameters.AddWithValue("@pid", pluginId);
                                cmd.Parameters.AddWithValue("@att", attempts);
                                cmd.Parameters.AddWithValue("@now", now);
                                cmd.Parameters.AddWithValue("@json", json);
                                cmd.Parameters.AddWithValue("@u", (object)evt.Username ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@prem", premium ? 1 : 0);
                                cmd.ExecuteNonQuery();
                            }
                        }
                        tx.Commit();
                    }
                }
                Logger.Log($"[EventOutbox] Queued {evt.EventType} for {evt.Username} (email={email}, push={push}, whatsapp={whatsApp}).");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"[EventOutbox] TryWrite failed for {evt?.EventType}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Whether email may go out at this time of day: always, unless scheduling is on with a
        /// start different from the end (a window past midnight wraps). The app's alerts and the
        /// service's own email both keep to it.
        /// </summary>
        public static bool IsWithinEmailWindow(bool schedulingEnabled, TimeSpan start, TimeSpan end, TimeSpan now)
        {
            if (!schedulingEnabled || start == end) return true;
            return start < end ? now >= start && now < end : now >= start || now < end;
        }

        private static string BuildEmailBody(LoginEvent evt, string machine)
        {
            var lines = new List<string>
            {
                $"{LoginEventLabels.FriendlyEventType(evt.EventType)} on {machine}",
                $"User: {evt.Username}",
                $"Time: {evt.TimestampDateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? evt.Timestamp}"
            };
            if (!string.IsNullOrEmpty(evt.LogonType)) lines.Add($"Logon type: {LoginEventLabels.FriendlyLogonType(evt.LogonType)}");
            if (!string.IsNullOrEmpty(evt.IpAddress)) lines.Add($"IP address: {evt.IpAddress}");
            if (!string.IsNullOrEmpty(evt.FailureReason)) lines.Add($"Reason: {evt.FailureReason}");
            if (!string.IsNullOrEmpty(evt.RiskLevel)) lines.Add($"Risk: {evt.RiskLevel} ({evt.AnomalyScore:F2}) {evt.Reasons}");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>Rows with at least one enabled channel still pending, oldest first.</summary>
        public List<OutboxRow> GetPendingRows()
        {
            return QueryRows(@"WHERE (email_enabled = 1 AND email_status = 'pending')
                                  OR (push_enabled = 1 AND push_status = 'pending')
                                  OR (whatsapp_enabled = 1 AND whatsapp_status = 'pending')
                               ORDER BY created_at", null);
        }

        /// <summary>The events queued after <paramref name="after"/> up to <paramref name="until"/> ("o" UTC times), oldest first.</summary>
        public List<LoginEvent> GetEventsQueuedBetween(string after, string until) =>
            QueryRows("WHERE created_at > @a AND created_at <= @u ORDER BY created_at", cmd => { cmd.Parameters.AddWithValue("@a", after); cmd.Parameters.AddWithValue("@u", until); })
                .ConvertAll(r => JsonConvert.DeserializeObject<LoginEvent>(r.EventJson));

        /// <summary>
        /// The newest <paramref name="count"/> events (oldest first) as the app's event pipe
        /// returns them; their rows are marked as delivered over the pipe.
        /// </summary>
        public List<LoginEvent> GetRecentEvents(int count)
        {
            var rows = QueryRows("WHERE id IN (SELECT id FROM outbox ORDER BY created_at DESC LIMIT @n) ORDER BY created_at",
                cmd => cmd.Parameters.AddWithValue("@n", count));
            var events = new List<LoginEvent>();
            foreach (var row in rows)
            {
                var evt = JsonConvert.DeserializeObject<LoginEvent>(row.EventJson);
                if (evt != null) events.Add(evt);
            }
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE outbox SET pipe_delivered = 1 WHERE pipe_delivered = 0 AND id IN (SELECT id FROM outbox ORDER BY created_at DESC LIMIT @n)";
                    cmd.Parameters.AddWithValue("@n", count);
                    cmd.ExecuteNonQuery();
                }
            }
            return events;
        }

        /// <summary>
        /// Records that the app delivered the event with this timestamp on the given channels
        /// ("email", "push", "whatsapp" or a plug-in id). Returns the number of rows matched.
        /// </summary>
        public int Acknowledge(string eventTimestamp, IEnumerable<string> channels)
        {
            var matched = new List<string>();
            var users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in QueryRows("ORDER BY created_at DESC LIMIT 500", null))
            {
                var evt = JsonConvert.DeserializeObject<LoginEvent>(row.EventJson);
                if (evt != null && evt.Timestamp == eventTimestamp) { matched.Add(row.Id); users.Add(row.Username); }
            }
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var tx = conn.BeginTransaction())
                {
                    foreach (var id in matched)
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE outbox SET pipe_delivered = 1 WHERE id = @id";
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                        foreach (var raw in channels)
                        {
                            string channel = raw.Trim().ToLowerInvariant();
                            if (channel.Length == 0) continue;
                            using (var cmd = conn.CreateCommand())
                            {
                                switch (channel)
                                {
                                    case "email": cmd.CommandText = "UPDATE outbox SET email_status = 'acked' WHERE id = @id"; break;
                                    case "push": cmd.CommandText = "UPDATE outbox SET push_status = 'acked' WHERE id = @id"; break;
                                    case "whatsapp": cmd.CommandText = "UPDATE outbox SET whatsapp_status = 'acked' WHERE id = @id"; break;
                                    default:
                                        cmd.CommandText = "UPDATE plugin_outbox SET status = 'acked' WHERE outbox_id = @id AND plugin_id = @pid";
                                        cmd.Parameters.AddWithValue("@pid", raw.Trim());
                                        break;
                                }
                                cmd.Parameters.AddWithValue("@id", id);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    tx.Commit();
                }
            }
            // The last send of each built-in channel, as the app's DispatchStatsReader reads it.
            foreach (var user in users)
                foreach (var channel in channels)
                    RecordLastSent(user, channel);
            return matched.Count;
        }

        /// <summary>
        /// Stores now as the user's LastEmailSentUtc, LastWhatsAppSentUtc or LastPushSentUtc
        /// (HKLM\SOFTWARE\GardeVio\Users\&lt;user&gt;, "o" format); plug-in channels have none.
        /// </summary>
        public static void RecordLastSent(string username, string channel)
        {
            string name;
            switch (channel.Trim().ToLowerInvariant())
            {
                case "email": name = "LastEmailSentUtc"; break;
                case "whatsapp": name = "LastWhatsAppSentUtc"; break;
                case "push": name = "LastPushSentUtc"; break;
                default: return;
            }
            try { ChannelUsage.SetUserValue(username, name, DateTime.UtcNow.ToString("o")); }
            catch (Exception ex) { Logger.Log($"[EventOutbox] {name} not recorded for {username}: {ex.Message}"); }
        }

        /// <summary>
        /// Rows whose email is still pending (not ACKed by the app) at least
        /// <paramref name="ackWait"/> after they were written, and whose retry time has come.
        /// </summary>
        public List<OutboxRow> GetEmailRowsDue(TimeSpan ackWait)
        {
            return QueryRows("WHERE email_enabled = 1 AND email_status = 'pending' AND created_at <= @cutoff AND (email_next_retry IS NULL OR email_next_retry <= @now) ORDER BY created_at",
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@cutoff", DateTime.UtcNow.Subtract(ackWait).ToString("o"));
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                });
        }

        /// <summary>
        /// Counts one email attempt on the row: sent, or pending again after a growing delay until
        /// MaxAttempts is reached, then failed.
        /// </summary>
        public void RecordEmailAttempt(OutboxRow row, bool sent)
        {
            int attempts = row.EmailAttempts + 1;
            string status = sent ? "sent" : attempts >= MaxAttempts ? "failed" : "pending";
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE outbox SET email_status = @s, email_attempts = @a, email_next_retry = @n WHERE id = @id";
                    cmd.Parameters.AddWithValue("@s", status);
                    cmd.Parameters.AddWithValue("@a", attempts);
                    cmd.Parameters.AddWithValue("@n", status == "pending" ? (object)DateTime.UtcNow.AddMinutes(attempts * 2).ToString("o") : DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", row.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Logon times of a user's logon events still in the outbox, for the frequency monitor.
        /// </summary>
        public List<DateTime> GetLogonTimes(string username)
        {
            var times = new List<DateTime>();
            foreach (var row in QueryRows("WHERE username = @u ORDER BY created_at", cmd => cmd.Parameters.AddWithValue("@u", username)))
            {
                var evt = JsonConvert.DeserializeObject<LoginEvent>(row.EventJson);
                if (evt?.TimestampDateTime != null && evt.EventType != null
                    && (evt.EventType.EndsWith("Login") || evt.EventType.StartsWith("RDP") && evt.EventType.EndsWith("Connect") || evt.EventType == "SessionLogon"))
                    times.Add(evt.TimestampDateTime.Value);
            }
            return times;
        }

        /// <summary>
        /// Drops the user's rows that are still waiting on a channel or plug-in, so nothing stale is
        /// retried. Returns the number of rows removed.
        /// </summary>
        public int ResetUser(string username)
        {
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var tx = conn.BeginTransaction())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        DELETE FROM plugin_outbox WHERE username = @u AND status IN ('pending', 'failed');
                        DELETE FROM outbox WHERE username = @u AND (email_status IN ('pending', 'failed')
                            OR push_status IN ('pending', 'failed') OR whatsapp_status IN ('pending', 'failed'));";
                    cmd.Parameters.AddWithValue("@u", username);
                    int removed = cmd.ExecuteNonQuery();
                    tx.Commit();
                    return removed;
                }
            }
        }

        private List<OutboxRow> QueryRows(string whereAndOrder, Action<SQLiteCommand> addParameters)
        {
            var rows = new List<OutboxRow>();
            lock (_lock)
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT id, username, event_json, is_premium_snapshot, capture_status, capture_path,
                            email_enabled, email_status, email_attempts, email_next_retry,
                            push_enabled, push_status, push_attempts, push_next_retry,
                            whatsapp_enabled, whatsapp_status, whatsapp_attempts, whatsapp_next_retry,
                            toast_status, pipe_delivered, followup_email_status, followup_push_status,
                            followup_whatsapp_status, email_body
                        FROM outbox " + whereAndOrder;
                    addParameters?.Invoke(cmd);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string S(int i) => r.IsDBNull(i) ? null : r.GetString(i);
                            int I(int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
                            rows.Add(new OutboxRow
                            {
                                Id = S(0), Username = S(1), EventJson = S(2), IsPremiumSnapshot = I(3) != 0,
                                CaptureStatus = S(4), CapturePath = S(5),
                                EmailEnabled = I(6) != 0, EmailStatus = S(7), EmailAttempts = I(8), EmailNextRetry = S(9),
                                PushEnabled = I(10) != 0, PushStatus = S(11), PushAttempts = I(12), PushNextRetry = S(13),
                                WhatsAppEnabled = I(14) != 0, WhatsAppStatus = S(15), WhatsAppAttempts = I(16), WhatsAppNextRetry = S(17),
                                ToastStatus = S(18), PipeDelivered = I(19) != 0, FollowupEmailStatus = S(20),
                                FollowupPushStatus = S(21), FollowupWhatsAppStatus = S(22), EmailBody = S(23)
                            });
                        }
                    }
                }
            }
            return rows;
        }
    }
}
