// Stand-in for Windows writing its own event-log entries (the Security auditing and System
// entries the service watches). Writes one entry shaped as Windows writes it: the event id, the
// source, and the replacement strings in Windows' field order for that id. Under Mono, run with
// MONO_EVENTLOG_TYPE=local:<folder> (the same folder the service uses).
using System;
using System.Diagnostics;

namespace EventLogWriter
{
    public static class Program
    {
        private const string Security = "Microsoft-Windows-Security-Auditing";

        public static int Main(string[] args)
        {
            if (args.Length == 0) return Usage();
            string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
            string user = Arg(1, Environment.UserName);
            string domain = Environment.MachineName;
            string sid = "S-1-5-21-1000-1000-1000-1001";
            string logonId = "0x" + new Random().Next(0x10000, 0xFFFFFF).ToString("x");

            string log, source;
            int id;
            string[] s;
            switch (args[0])
            {
                case "logon": // logon <user> [logonType] [ip]
                    // 4624: SubjectUserSid, SubjectUserName, SubjectDomainName, SubjectLogonId, TargetUserSid,
                    // TargetUserName, TargetDomainName, TargetLogonId, LogonType, LogonProcessName,
                    // AuthenticationPackageName, WorkstationName, LogonGuid, TransmittedServices, LmPackageName,
                    // KeyLength, ProcessId, ProcessName, IpAddress, IpPort, ImpersonationLevel, RestrictedAdminMode,
                    // TargetOutboundUserName, TargetOutboundDomainName, VirtualAccount, TargetLinkedLogonId, ElevatedToken
                    (log, source, id) = ("Security", Security, 4624);
                    s = new[] { "S-1-5-18", domain + "$", "WORKGROUP", "0x3e7", sid, user, domain, logonId, Arg(2, "2"),
                        "User32", "Negotiate", domain, "{00000000-0000-0000-0000-000000000000}", "-", "-", "0",
                        "0x2a4", @"C:\Windows\System32\svchost.exe", Arg(3, "127.0.0.1"), "0", "%%1833", "-", "-", "-",
                        "%%1843", "0x0", "%%1842" };
                    break;
                case "failed": // failed <user> [subStatus] [ip]
                    // 4625: SubjectUserSid, SubjectUserName, SubjectDomainName, SubjectLogonId, TargetUserSid,
                    // TargetUserName, TargetDomainName, Status, FailureReason, SubStatus, LogonType, LogonProcessName,
                    // AuthenticationPackageName, WorkstationName, TransmittedServices, LmPackageName, KeyLength,
                    // ProcessId, ProcessName, IpAddress, IpPort
                    (log, source, id) = ("Security", Security, 4625);
                    s = new[] { "S-1-5-18", domain + "$", "WORKGROUP", "0x3e7", "S-1-0-0", user, domain, "0xc000006d",
                        "%%2313", Arg(2, "0xc000006a"), "2", "User32", "Negotiate", domain, "-", "-", "0", "0x2a4",
                        @"C:\Windows\System32\svchost.exe", Arg(3, "127.0.0.1"), "0" };
                    break;
                case "logoff": // 4634: TargetUserSid, TargetUserName, TargetDomainName, TargetLogonId, LogonType
                    (log, source, id) = ("Security", Security, 4634);
                    s = new[] { sid, user, domain, logonId, Arg(2, "2") };
                    break;
                case "signout": // 4647: TargetUserSid, TargetUserName, TargetDomainName, TargetLogonId
                    (log, source, id) = ("Security", Security, 4647);
                    s = new[] { sid, user, domain, logonId };
                    break;
                case "lock":   // 4800 / 4801: TargetUserSid, TargetUserName, TargetDomainName, TargetLogonId, SessionId
                case "unlock":
                    (log, source, id) = ("Security", Security, args[0] == "lock" ? 4800 : 4801);
                    s = new[] { sid, user, domain, logonId, "1" };
                    break;
                case "rdp-reconnect": // 4778 / 4779: AccountName, AccountDomain, LogonID, SessionName, ClientName, ClientAddress
                case "rdp-disconnect":
                    (log, source, id) = ("Security", Security, args[0] == "rdp-reconnect" ? 4778 : 4779);
                    s = new[] { user, domain, logonId, "RDP-Tcp#0", "CLIENT-PC", Arg(2, "127.0.0.1") };
                    break;
                case "start":      // 6005 / 6006: no fields of their own
                case "shutdown":
                    (log, source, id) = ("System", "EventLog", args[0] == "start" ? 6005 : 6006);
                    s = new string[0];
                    break;
                case "unexpected": // 6008: the time and date of the previous shutdown
                    (log, source, id) = ("System", "EventLog", 6008);
                    s = new[] { DateTime.Now.AddMinutes(-5).ToString("HH:mm:ss"), DateTime.Now.ToString("yyyy-MM-dd") };
                    break;
                case "user-shutdown": // 1074: process, computer, reason, reason code, shutdown type, comment, user
                    (log, source, id) = ("System", "User32", 1074);
                    s = new[] { @"C:\Windows\System32\RuntimeBroker.exe (" + domain + ")", domain,
                        "Other (Unplanned)", "0x0", Arg(2, "power off"), "", domain + @"\" + user };
                    break;
                case "sleep": // 42: TargetState (4 sleep, 5 hibernate), EffectiveState, Reason, Flags
                    (log, source, id) = ("System", "Microsoft-Windows-Kernel-Power", 42);
                    s = new[] { Arg(1, "4"), "5", "7", "0" };
                    break;
                case "wake": // 1: SleepTime, WakeTime, ...
                    (log, source, id) = ("System", "Microsoft-Windows-Power-Troubleshooter", 1);
                    s = new[] { DateTime.UtcNow.AddMinutes(-30).ToString("o"), DateTime.UtcNow.ToString("o") };
                    break;
                default:
                    return Usage();
            }

            if (!EventLog.SourceExists(source)) EventLog.CreateEventSource(source, log);
            var type = id == 4625 ? EventLogEntryType.FailureAudit : log == "Security" ? EventLogEntryType.SuccessAudit : EventLogEntryType.Information;
            EventLog.WriteEvent(source, new EventInstance(id, 0, type), s);
            Console.WriteLine($"{log}/{source}: event {id} [{string.Join(" | ", s)}]");
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("EventLogWriter logon <user> [logonType=2] [ip] | failed <user> [subStatus] [ip] | logoff <user> [logonType]");
            Console.Error.WriteLine("  | signout <user> | lock <user> | unlock <user> | rdp-reconnect <user> [ip] | rdp-disconnect <user> [ip]");
            Console.Error.WriteLine("  | start | shutdown | unexpected | user-shutdown <user> [type] | sleep [4|5] | wake");
            return 2;
        }
    }
}
