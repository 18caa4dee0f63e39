using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GardeVio;

namespace GardeVioService
{
    /// <summary>
    /// Watches the Security and System event logs and turns sign-in, session and power entries
    /// into LoginEvents for the outbox. Replacement strings are read in Windows' field order for
    /// each event id (e.g. 4624: [5] TargetUserName, [8] LogonType, [18] IpAddress).
    /// </summary>
    public class LoginMonitor
    {
        private readonly SessionManager _sessions;
        private readonly EventOutbox _outbox;
        private readonly LoginFrequencyMonitor _frequency = new LoginFrequencyMonitor();
        private readonly Dictionary<string, List<DateTime>> _failures = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _lastLogon = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly List<EventLog> _logs = new List<EventLog>();
        private readonly object _lock = new object();

        public LoginMonitor(SessionManager sessions, EventOutbox outbox)
        {
            _sessions = sessions;
            _outbox = outbox;
        }

        public void Start()
        {
            foreach (var logName in new[] { "Security", "System" })
            {
                try
                {
                    var log = new EventLog(logName);
                    log.EntryWritten += (s, e) => OnEntryWritten(e.Entry);
                    log.EnableRaisingEvents = true;
                    _logs.Add(log);
                    Logger.Log($"[LoginMonitor] Watching the {logName} event log.");
                }
                catch (Exception ex)
                {
                    Logger.Log($"[LoginMonitor] Cannot watch the {logName} event log: {ex.Message}");
                }
            }
        }

        public void Stop()
        {
            foreach (var log in _logs)
            {
                try { log.EnableRaisingEvents = false; log.Dispose(); } catch { }
            }
            _logs.Clear();
        }

        private void OnEntryWritten(EventLogEntry entry)
        {
            try
            {
                // Classic sources carry severity bits above the 16-bit event id.
                int id = (int)(entry.InstanceId & 0xFFFF);
                var events = ToLoginEvents(id, entry.Source ?? "", entry.ReplacementStrings ?? new string[0], entry.TimeGenerated);
                foreach (var evt in events) Write(evt);
            }
            catch (Exception ex)
            {
                Logger.Log($"[LoginMonitor] Failed to handle event {entry?.InstanceId}: {ex.Message}");
            }
        }

        private List<LoginEvent> ToLoginEvents(int id, string source, string[] replacementStrings, DateTime time)
        {
            string Field(int i) => i < replacementStrings.Length && replacementStrings[i] != "-" ? replacementStrings[i] : null;
            var result = new List<LoginEvent>();
            LoginEvent New(string type, string user) => new LoginEvent
            {
                EventType = type,
                Username = user,
                Timestamp = time.ToUniversalTime().ToString("o"),
                RiskLevel = "Normal"
            };

            lock (_lock)
            {
                switch (id)
                {
                    case 4624:
                    {
                        string user = Field(5), logonType = Field(8);
                        if (!IsInteractive(logonType) || IsSystemAccount(user, Field(6))) break;
                        // Windows writes two 4624s for an elevated account's split token.
                        if (_lastLogon.TryGetValue(user, out var last) && Math.Abs((time - last).TotalSeconds) < 1) break;
                        bool rdp = logonType == "10";
                        var evt = New(LogonEventType(_sessions.RecordLogon(user), rdp), user);
                        evt.LogonType = logonType;
                        evt.IpAddress = Field(18);
                        var history = _outbox.GetLogonTimes(user);
                        DateTime? previous = _lastLogon.TryGetValue(user, out last) ? last : history.Count > 0 ? history.Max() : (DateTime?)null;
                        var (score, reason) = _frequency.Score(user, time, previous, history);
                        evt.AnomalyScore = score;
                        evt.RiskLevel = RiskLevel(score);
                        evt.Reasons = reason;
                        _lastLogon[user] = time;
                        result.Add(evt);
                        break;
                    }
                    case 4625:
                    {
                        string user = Field(5);
                        if (string.IsNullOrEmpty(user)) break;
                        var settings = SettingsReader.Load(user)?.Raw;
                        int window = settings?.BruteForceWindowMinutes ?? 5, count = settings?.BruteForceCount ?? 5;
                        if (!_failures.TryGetValue(user, out var times)) _failures[user] = times = new List<DateTime>();
                        times.RemoveAll(t => time - t > TimeSpan.FromMinutes(window));
                        times.Add(time);
                        bool bruteForce = times.Count >= count;
                        var evt = New(bruteForce ? "BruteForce" : "FailedLogon", user);
                        evt.LogonType = Field(10);
                        evt.IpAddress = Field(19);
                        evt.FailureReason = FailureReason(Field(9), Field(7));
                        if (bruteForce)
                        {
                            evt.AnomalyScore = 1.0f;
                            evt.RiskLevel = "High";
                            evt.Reasons = $"{times.Count} failed logons within {window} minutes";
                            times.Clear();
                        }
                        result.Add(evt);
                        break;
                    }
                    case 4634:
                    case 4647:
                    {
                        string user = Field(1);
                        if (IsSystemAccount(user, Field(2))) break;
                        if (id == 4634 && !IsInteractive(Field(4))) break;
                        // 4647 (sign-out) is followed by 4634 (logoff) for the same session.
                        lock (_sessions.UserSessionStates)
                            if (_sessions.UserSessionStates.TryGetValue(user, out var st) && st == SessionState.LoggedOut) break;
                        _sessions.SetState(user, SessionState.LoggedOut);
                        result.Add(New("SessionLogoff", user));
                        break;
                    }
                    case 4800:
                    case 4801:
                    {
                        string user = Field(1);
                        if (IsSystemAccount(user, Field(2))) break;
                        _sessions.SetState(user, id == 4800 ? SessionState.Locked : SessionState.LoggedIn);
                        result.Add(New(id == 4800 ? "SessionLock" : "SessionUnlock", user));
                        break;
                    }
                    case 4778:
                    case 4779:
                    {
                        string user = Field(0);
                        if (IsSystemAccount(user, Field(1))) break;
                        _sessions.SetState(user, id == 4778 ? SessionState.LoggedIn : SessionState.RdpDisconnected);
                        var evt = New(id == 4778 ? "RDPSessionReconnect" : "RDPSessionDisconnect", user);
                        evt.IpAddress = Field(5);
                        evt.LogonType = "10";
                        result.Add(evt);
                        break;
                    }
                    case 6005:
                    case 6006:
                    case 6008:
                        _sessions.SetAllStates(SessionState.LoggedOut, SessionState.LoggedIn, SessionState.Locked, SessionState.Sleeping, SessionState.RdpDisconnected);
                        string type = id == 6005 ? "SystemStart" : id == 6006 ? "SystemShutdown" : "UnexpectedReboot";
                        foreach (var user in SettingsReader.GetUsersWithSettings()) result.Add(New(type, user));
                        break;
                    case 1074:
                    {
                        // [6] is the user as DOMAIN\name; [4] the shutdown type ("power off", "restart").
                        string user = Field(6)?.Split('\\').Last();
                        if (string.IsNullOrEmpty(user) || IsSystemAccount(user, null)) break;
                        var evt = New("UserShutDown", user);
                        evt.Reasons = string.Join(", ", new[] { Field(4), Field(2), Field(0) }.Where(v => !string.IsNullOrEmpty(v)));
                        result.Add(evt);
                        break;
                    }
                    case 42 when source.Contains("Kernel-Power"):
                    case 1 when source.Contains("Power-Troubleshooter"):
                    {
                        string powerType;
                        if (id == 1) powerType = "SystemResume";
                        else
                        {
                            _sessions.SetAllStates(SessionState.Sleeping, SessionState.LoggedIn, SessionState.Locked);
                            // [0] TargetState: 5 is hibernation (S4), 4 sleep (S3).
                            powerType = Field(0) == "5" ? "SystemHibernate" : "SystemSleep";
                        }
                        foreach (var user in SettingsReader.GetUsersWithSettings()) result.Add(New(powerType, user));
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>The session state before a logon decides what kind of logon it was.</summary>
        private static string LogonEventType(SessionState? before, bool rdp)
        {
            switch (before)
            {
                case null: return rdp ? "RDPFirstConnect" : "FirstTimeLogin";
                case SessionState.Locked: return rdp ? "RDPConnect" : "LockLogin";
                case SessionState.Sleeping: return rdp ? "RDPSleepConnect" : "SleepLogin";
                case SessionState.LoggedOut: return rdp ? "RDPLogoutConnect" : "LogoutLogin";
                default: return rdp ? "RDPConnect" : "SessionLogon";
            }
        }

        private void Write(LoginEvent evt)
        {
            var settings = SettingsReader.Load(evt.Username)?.Raw;
            bool premium = settings?.IsPremium ?? false;
            if (!EventTierConfig.IsAllowed(evt.EventType, premium))
            {
                Logger.Log($"[LoginMonitor] {evt.EventType} for {evt.Username} needs premium; not queued.");
                return;
            }
            // An empty list means every event the tier allows.
            if (settings?.EnabledEventTypes != null && settings.EnabledEventTypes.Count > 0 && !settings.EnabledEventTypes.Contains(evt.EventType))
            {
                Logger.Log($"[LoginMonitor] {evt.EventType} for {evt.Username} is turned off in the user's settings.");
                return;
            }
            _outbox.TryWrite(evt, Environment.MachineName, canRetry: true, isFleetSafeEvent: false);
        }

        // 2 interactive, 7 unlock, 10 remote desktop, 11 cached interactive.
        private static bool IsInteractive(string logonType) =>
            logonType == "2" || logonType == "7" || logonType == "10" || logonType == "11";

        private static bool IsSystemAccount(string user, string domain)
        {
            if (string.IsNullOrEmpty(user) || user.EndsWith("$")) return true;
            if (string.Equals(domain, "NT AUTHORITY", StringComparison.OrdinalIgnoreCase)
                || string.Equals(domain, "Window Manager", StringComparison.OrdinalIgnoreCase)
                || string.Equals(domain, "Font Driver Host", StringComparison.OrdinalIgnoreCase)) return true;
            string u = user.ToUpperInvariant();
            return u == "SYSTEM" || u == "LOCAL SERVICE" || u == "NETWORK SERVICE" || u == "ANONYMOUS LOGON"
                || u.StartsWith("DWM-") || u.StartsWith("UMFD-");
        }

        private static string RiskLevel(float score) =>
            score >= 0.7f ? "High" : score >= 0.4f ? "Medium" : score > 0f ? "Low" : "Normal";

        /// <summary>4625's SubStatus ([9]) names the reason; Status ([7]) when SubStatus is 0.</summary>
        private static string FailureReason(string subStatus, string status)
        {
            string code = (string.IsNullOrEmpty(subStatus) || subStatus == "0x0" ? status : subStatus)?.ToUpperInvariant();
            switch (code)
            {
                case "0XC000006A": return "Wrong password";
                case "0XC0000064": return "Unknown user name";
                case "0XC0000234": return "Account locked out";
                case "0XC0000072": return "Account disabled";
                case "0XC0000193": return "Account expired";
                case "0XC0000071": return "Password expired";
                case "0XC0000224": return "Password must be changed";
                case "0XC000006F": return "Outside allowed logon hours";
                case "0XC0000070": return "Workstation not allowed";
                case "0XC000015B": return "Access denied";
                case "0XC000006D": return "Wrong user name or password";
                default: return string.IsNullOrEmpty(code) ? "Unknown" : $"Logon failed ({code})";
            }
        }
    }
}
