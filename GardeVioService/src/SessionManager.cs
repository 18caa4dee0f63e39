using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GardeVioService
{
    /// <summary>State of one user's session, as the login monitor last saw it.</summary>
    public enum SessionState
    {
        LoggedOut,
        LoggedIn,
        Locked,
        Sleeping,
        RdpDisconnected
    }

    /// <summary>
    /// Keeps each user's session state. Callers lock UserSessionStates itself while they read or
    /// change it. Users who ever logged on are kept in known_users.json in the state folder, so a
    /// first logon is recognised across restarts.
    /// </summary>
    public class SessionManager
    {
        public readonly Dictionary<string, SessionState> UserSessionStates =
            new Dictionary<string, SessionState>(StringComparer.OrdinalIgnoreCase);

        private readonly string _knownUsersPath;
        private readonly HashSet<string> _knownUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public SessionManager(string stateDir)
        {
            _knownUsersPath = Path.Combine(stateDir, "known_users.json");
            try
            {
                if (File.Exists(_knownUsersPath))
                    _knownUsers.UnionWith(JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(_knownUsersPath)) ?? new List<string>());
            }
            catch (Exception ex)
            {
                Logger.Log($"[SessionManager] Could not read known users: {ex.Message}");
            }
        }

        /// <summary>
        /// Records a logon and returns the session state before it: null when the user has never
        /// logged on before, LoggedIn when the user is known but this run has not seen them yet.
        /// </summary>
        public SessionState? RecordLogon(string username)
        {
            lock (UserSessionStates)
            {
                SessionState? before;
                if (_knownUsers.Add(username))
                {
                    before = null;
                    try { File.WriteAllText(_knownUsersPath, JsonConvert.SerializeObject(_knownUsers)); }
                    catch (Exception ex) { Logger.Log($"[SessionManager] Could not save known users: {ex.Message}"); }
                }
                else
                {
                    before = UserSessionStates.TryGetValue(username, out var s) ? s : SessionState.LoggedIn;
                }
                UserSessionStates[username] = SessionState.LoggedIn;
                return before;
            }
        }

        public void SetState(string username, SessionState state)
        {
            lock (UserSessionStates) UserSessionStates[username] = state;
        }

        /// <summary>Moves every user in <paramref name="from"/> states to <paramref name="to"/> (sleep, shutdown).</summary>
        public void SetAllStates(SessionState to, params SessionState[] from)
        {
            lock (UserSessionStates)
            {
                foreach (var user in new List<string>(UserSessionStates.Keys))
                    if (Array.IndexOf(from, UserSessionStates[user]) >= 0) UserSessionStates[user] = to;
            }
        }
    }
}
