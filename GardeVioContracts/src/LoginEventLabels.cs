using System;
using System.Text.RegularExpressions;

namespace GardeVio.Contracts
{
    public static class LoginEventLabels
    {
        public static string FriendlyEventType(string eventType)
        {
            // Null or empty input yields a generic label instead of an empty string.
            if (string.IsNullOrEmpty(eventType))
                return "Login Event";

            // Matching is exact and case-sensitive; any unlisted name falls through to the word
            // splitter.
            switch (eventType)
            {
                case "SessionLogon": return "Interactive Logon";
                case "FirstTimeLogin": return "First Time Login";
                case "LockLogin": return "Lock Screen Login";
                case "LogoutLogin": return "Sign-Out Login";
                case "SleepLogin": return "Sleep / Wake Login";
                // The variation selector makes the warning sign render as an emoji.
                case "FailedLogon": return "⚠\uFE0F Failed Login Attempt";

                // Remote Sessions
                case "RDPConnect": return "Remote Desktop Login";
                case "RDPFirstConnect": return "Remote Desktop First Login";
                case "RDPLogoutConnect": return "Remote Desktop Login (After Sign-Out)";
                case "RDPSleepConnect": return "Remote Desktop Login (After Sleep)";
                case "RDPSessionReconnect": return "Remote Desktop Session Reconnect";
                case "RDPSessionDisconnect": return "Remote Desktop Session Disconnect";

                // Unlock & Session Events
                case "SessionUnlock": return "Screen Unlock";
                case "SessionLock": return "Screen Lock";
                case "SessionLogoff": return "Sign Out";

                // System Events
                case "SystemStart": return "System Startup";
                case "SystemShutdown": return "System Shutdown";
                case "UserShutdown": return "User Shutdown";
                case "SystemSleep": return "System Sleep";
                case "SystemHibernate": return "System Hibernate";
                case "SystemResume": return "System Wake";

                default:
                    // First pass splits an acronym from a following word, e.g. "RDPTest" becomes
                    // "RDP Test".
                    string spaced = Regex.Replace(eventType, "([A-Z]+)([A-Z][a-z])", "$1 $2");
                    // Second pass splits lower-to-upper boundaries, e.g. "UserIdle" becomes "User
                    // Idle"; an all-lowercase name passes through unchanged.
                    return Regex.Replace(spaced, "([a-z])([A-Z])", "$1 $2");
            }
        }

        public static string FriendlyLogonType(string logonType)
        {
            // Whitespace-only input counts as missing, unlike FriendlyEventType which only checks
            // for null or empty.
            if (string.IsNullOrWhiteSpace(logonType))
                return "Unknown";

            // Accepts both numeric codes and names; an unknown value is returned untrimmed as
            // given.
            switch (logonType.Trim())
            {
                case "2": return "Interactive Logon";
                case "3": return "Network Logon";
                case "4": return "Batch / Scheduled Logon";
                case "5": return "Service Logon";
                case "7": return "Screen Unlock Logon";
                case "8": return "Network Logon (Unencrypted)";
                case "9": return "Alternate Credentials Logon";
                case "10": return "Remote Desktop Logon";
                case "11": return "Cached / Offline Logon";
                case "Interactive": return "Interactive Logon";
                case "Network": return "Network Logon";
                case "Unlock": return "Screen Unlock Logon";
                case "RemoteInteractive": return "Remote Desktop Logon";
                default: return logonType;
            }
        }
    }
}
