using System;
using System.Collections.Generic;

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
    /// change it.
    /// </summary>
    public class SessionManager
    {
        public readonly Dictionary<string, SessionState> UserSessionStates =
            new Dictionary<string, SessionState>(StringComparer.OrdinalIgnoreCase);
    }
}
