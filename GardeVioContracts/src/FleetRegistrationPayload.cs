using System.Collections.Generic;

namespace GardeVio.Contracts
{
    /// <summary>
    /// Enum values are numbered by declaration order; inserting or reordering members changes what
    /// stored numeric values mean.
    /// </summary>
    public enum MachineStatus
    {
        Pending,
        Invited,
        Approved,
        Blocked,
        Unreachable,
        Removed,
        Active
    }

    /// <summary>
    /// Same ordering rule as MachineStatus: append new modes at the end.
    /// </summary>
    public enum RegistrationMode
    {
        AutoApprove,
        PendingApproval,
        AllowlistOnly
    }

    public class FleetRegistrationPayload
    {
        // Machine Identity
        public string MachineId { get; set; }
        public string ServiceVersion { get; set; }
        public string Os { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// Matches the group seeded in AdminPolicy.
        /// </summary>
        public string GroupName { get; set; } = "Default";

        // Organization State
        public MachineStatus Status { get; set; }

        // Real-Time Status Tracking
        public List<string> ActiveUsers { get; set; }
        /// <summary>
        /// Number of events waiting to be forwarded.
        /// </summary>
        public int PendingEvents { get; set; }

        // Timestamps
        public string RegisteredAt { get; set; }
        public string LastSeen { get; set; }

        // Queue
        public List<object> ForwardedEvents { get; set; }
    }

    public class FleetRegistryData
    {
        public List<FleetRegistrationPayload> Machines { get; set; } = new List<FleetRegistrationPayload>();
    }
}
