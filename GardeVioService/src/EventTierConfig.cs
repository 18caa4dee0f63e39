using System.Collections.Generic;

namespace GardeVioService
{
    /// <summary>
    /// Event tier configuration: which event types require a premium license.
    /// 2 ungated (SessionLogon, FirstTimeLogin — Free basic).
    /// All others are premium.
    /// </summary>
    public static class EventTierConfig
    {
        /// <summary>
        /// Keys are matched case-sensitively, since the default comparer is used, so "sessionlogon"
        /// is treated as an unknown event.
        /// </summary>
        public static readonly Dictionary<string, bool> RequiresPremium = new Dictionary<string, bool>()
        {
            // ── Up — Free basic monitoring ──
            {"SessionLogon",         false},
            {"FirstTimeLogin",       false},

            // ── Up — Premium tracking ──
            {"SessionLock",          true},
            {"SessionUnlock",        true},
            {"SessionLogoff",        true},
            {"FailedLogon",          true},
            {"SleepLogin",           true},
            {"LockLogin",            true},
            {"LogoutLogin",          true},

            // ── Up — Brute force ──
            {"BruteForce",           true},

            // ── Up — RDP ──
            {"RDPFirstConnect",      true},
            {"RDPLogoutConnect",     true},
            {"RDPConnect",           true},
            {"RDPSleepConnect",      true},
            {"RDPSessionReconnect",  true},
            {"RDPSessionDisconnect", true},

            // ── Down — Computer down ──
            {"SystemStart",          true},
            {"SystemShutdown",       true},
            {"SystemSleep",          true},
            {"SystemResume",         true},
            {"SystemHibernate",      true},
            {"UserShutDown",         true},
            {"UnexpectedReboot",     true},
        };

        /// <summary>
        /// A free user gets only the two event types mapped to false; a premium user gets every
        /// event type, listed or not.
        /// </summary>
        public static bool IsAllowed(string eventType, bool isPremium)
        {
            // A null eventType makes TryGetValue throw ArgumentNullException.
            if (!RequiresPremium.TryGetValue(eventType, out bool needsPremium))
                return isPremium; // unknown events require premium
            // Allowed when the event is free, or when it needs premium and the user has premium.
            return !needsPremium || isPremium;
        }
    }
}
