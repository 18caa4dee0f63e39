using System;
using System.IO;
using GardeVio.Contracts;
using GardeVioService;

namespace GardeVio
{
    /// <summary>
    /// The app's view of the fleet role and policy: the service's own AdminRoleDetector and
    /// AdminPolicyReader over the service's fleet.db in %ProgramData%\GardeVio. Each call reads
    /// afresh, so a policy the service has just received shows at once.
    /// </summary>
    public static class AdminPolicyClientReader
    {
        internal static string StateDir => Path.Combine(
            Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData", "GardeVio");

        /// <summary>"Admin", "Client", ... or null for a standalone install.</summary>
        public static string GetInstallRole() => AdminRoleDetector.GetInstallRole();

        public static bool IsAdmin() => AdminRoleDetector.IsAdminRole();

        public static bool IsManagedMode() => OpenReader().IsManagedMode();

        public static AdminPolicy Load() => OpenReader().GetPolicy();

        public static ForcedSettings GetForcedSettings() => OpenReader().GetForcedSettings();

        public static ChannelControls GetUserLocalControls(string username) => OpenReader().GetUserLocalControls(username);

        public static ChannelControls GetEffectiveChannelControls(string machineName) => OpenReader().GetEffectiveChannelControls(machineName);

        private static AdminPolicyReader OpenReader()
        {
            return new AdminPolicyReader(new FleetDatabase(StateDir, AdminRoleDetector.IsAdminRole()));
        }
    }
}
