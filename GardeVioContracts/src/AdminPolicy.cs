using System;
using System.Collections.Generic;

namespace GardeVio.Contracts
{
    /// <summary>
    /// Master policy file.
    /// Supports Multi-Admin, Strict Invite Lifecycle, Group Overrides, and Plugin Controls.
    /// </summary>
    public class AdminPolicy
    {
        // ── Core Governance ──────────────────────────────
        public bool ManagedMode { get; set; } = false;
        public string PolicyVersion { get; set; }
        public string AdminMachine { get; set; }
        public string AdminName { get; set; }
        public string AdminContact { get; set; }

        // ── Global State ──────────────────────────────────
        public bool MachineEnabled { get; set; } = true; // Master kill switch
        /// <summary>
        /// New machines wait for approval unless the admin picks another mode.
        /// </summary>
        public RegistrationMode RegistrationMode { get; set; } = RegistrationMode.PendingApproval;
        public int HeartbeatIntervalMinutes { get; set; } = 5;

        // ── Object Collections ────────────────────────────
        public Dictionary<string, UserPolicy> Users { get; set; }
        public Dictionary<string, MachineRecord> MachineRecords { get; set; }
        public Dictionary<string, GroupPolicy> Groups { get; set; }
        /// <summary>
        /// Nullable values inside ForcedSettings mean "not forced"; only set values override local
        /// settings.
        /// </summary>
        public ForcedSettings ForcedSettings { get; set; }
        public AdminNotifyChannels AdminNotify { get; set; }
        
        // Fleet identity only.
        public string AdminCertFingerprint { get; set; }

        public AdminPolicy()
        {
            // Dictionaries start empty rather than null, so lookups and adds need no null check on
            // a freshly built policy.
            Users = new Dictionary<string, UserPolicy>();
            MachineRecords = new Dictionary<string, MachineRecord>();
            // A "Default" group is seeded because MachineRecord.GroupName and
            // FleetRegistrationPayload.GroupName both default to "Default"; renaming or removing
            // it leaves those records pointing at a missing group.
            Groups = new Dictionary<string, GroupPolicy> {
                { "Default", new GroupPolicy { Description = "Default group for all unassigned machines" } }
            };
            // ForcedSettings and AdminNotify are created here so callers can read their members
            // without a null check.
            ForcedSettings = new ForcedSettings();
            AdminNotify = new AdminNotifyChannels();
        }
    }

    // ── Group System ──────────────────────────────
    public class GroupPolicy
    {
        public string Description { get; set; }
        /// <summary>
        /// Null means the group overrides nothing; an empty ChannelControls would instead switch
        /// every built-in channel on, since its flags default to true.
        /// </summary>
        public ChannelControls ChannelOverrides { get; set; }
    }

    // ── Per-Machine Full State Machine ───────────
    public class MachineRecord
    {
        public string IpOrHostname { get; set; }
        public string GroupName { get; set; } = "Default";
        public MachineStatus Status { get; set; }
        /// <summary>
        /// Per-machine overrides, null when the machine has none.
        /// </summary>
        public ChannelControls ChannelOverrides { get; set; }
        /// <summary>
        /// Timestamps are kept as strings, so their format is set by whoever writes them, not by
        /// this type.
        /// </summary>
        public string InvitedAt { get; set; }
        public string ApprovedAt { get; set; }
        public string RemovedAt { get; set; }
        /// <summary>
        /// Counts invites sent to this machine; LastInviteAttempt holds when the latest one was
        /// made.
        /// </summary>
        public int InviteAttempts { get; set; }
        public string LastInviteAttempt { get; set; }
    }

    // ── Custom Multi-Admin Notifiers ─────────────
    public class AdminNotifyChannels
    {
        public bool Email { get; set; }
        public bool Push { get; set; }
        public bool WhatsApp { get; set; }
    }


    public class UserPolicy
    {
        public bool Enabled { get; set; } = true;
        public ChannelControls LocalControls { get; set; }

        public UserPolicy()
        {
            // Built eagerly so a new user starts with every channel enabled.
            LocalControls = new ChannelControls();
        }
    }

    public class ChannelControls
    {
        /// <summary>
        /// Channels default to on, so a missing entry never silences a notification.
        /// </summary>
        public bool Email { get; set; } = true;
        public bool Push { get; set; } = true;
        public bool WhatsApp { get; set; } = true;
        // Dynamic Plugin Overrides
        public Dictionary<string, bool> Plugins { get; set; }

        public ChannelControls()
        {
            Plugins = new Dictionary<string, bool>();
        }
    }

    public class ForcedSettings
    {
        public int? BruteForceCount { get; set; }
        public int? BruteForceWindowMinutes { get; set; }
        /// <summary>
        /// Empty list means no forced event filter.
        /// </summary>
        public List<string> NotifyOn { get; set; }

        public ForcedSettings()
        {
            NotifyOn = new List<string>();
        }
    }
}
