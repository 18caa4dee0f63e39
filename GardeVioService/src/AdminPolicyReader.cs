namespace GardeVioService;

using System;
using GardeVio.Contracts;

/// <summary>
/// In-memory reader for the centralized policy.
///
/// This class provides fast, in-memory access to the policy for channel veto checks and gating.
///
/// Policy sources:
///   - Admin: reads from local fleet.db AdminPolicy table.
///   - Client: reads from local fleet.db ReceivedPolicy table (populated by Fleet Config import).
/// </summary>
public class AdminPolicyReader
{
    private readonly FleetDatabase _db;
    private bool _isClientRole;
    private readonly object _lock = new object();
    private AdminPolicy? _cachedPolicy;

    /// <summary>
    /// Role is detected here, but LoadPolicy re-detects it immediately, so the supplied value is
    /// overwritten.
    /// </summary>
    public AdminPolicyReader(FleetDatabase db) : this(db, AdminRoleDetector.IsClientRole()) { }

    public AdminPolicyReader(FleetDatabase db, bool isClientRole)
    {
        _db = db;
        _isClientRole = isClientRole;
        LoadPolicy();
    }

    public void LoadPolicy()
    {
        lock (_lock)
        {
            try
            {
                // The role is refreshed on every reload so registry changes take effect without
                // restarting; admin and client paths read different tables.
                _isClientRole = AdminRoleDetector.IsClientRole();
                // Standalone installs keep no policy, which makes every gate below fall back to
                // its permissive default.
                if (!AdminRoleDetector.IsAdminRole() && !_isClientRole)
                {
                    _cachedPolicy = null;
                    return;
                }

                _cachedPolicy = _isClientRole ? _db.LoadReceivedPolicy() : _db.GetAdminPolicy();
                Logger.Log($"[AdminPolicyReader] Loaded policy ({(_isClientRole ? "client" : "admin")} role) from fleet.db. Version: {_cachedPolicy?.PolicyVersion}, ManagedMode: {_cachedPolicy?.ManagedMode}");
            }
            catch (Exception ex)
            {
                Logger.Log($"[AdminPolicyReader] Load error: {ex.Message}");
                // On a failed load the cached policy is dropped rather than kept, so a bad
                // fleet.db reverts the machine to unmanaged defaults.
                _cachedPolicy = null;
            }
        }
    }

    public AdminPolicy? GetPolicy()
    {
        lock (_lock)
        {
            return _cachedPolicy;
        }
    }

    /// <summary>
    /// Returns true if policy exists and managed mode is enabled.
    /// </summary>
    public bool IsManagedMode()
    {
        lock (_lock)
        {
            return _cachedPolicy != null && _cachedPolicy.ManagedMode;
        }
    }

    /// <summary>
    /// Returns whether the machine is enabled by policy.
    /// Defaults to true if no policy or managed mode is off.
    /// </summary>
    public bool IsMachineEnabled()
    {
        lock (_lock)
        {
            // Without managed mode the stored MachineEnabled flag is ignored; only a managed
            // policy can disable the machine.
            if (_cachedPolicy == null || !_cachedPolicy.ManagedMode)
            {
                return true;
            }

            return _cachedPolicy.MachineEnabled;
        }
    }

    /// <summary>
    /// Returns whether a specific user is enabled by policy.
    /// Defaults to true if the user has no policy record.
    /// </summary>
    public bool IsUserEnabled(string username)
    {
        lock (_lock)
        {
            if (_cachedPolicy == null || !_cachedPolicy.ManagedMode)
            {
                return true;
            }

            // Lookup uses the dictionary's own comparer, so name case sensitivity depends on how
            // Users was built.
            if (_cachedPolicy.Users != null && _cachedPolicy.Users.TryGetValue(username, out var userPolicy))
            {
                return userPolicy.Enabled;
            }

            // User has no dedicated policy — enabled by default.
            return true;
        }
    }

    /// <summary>
    /// Returns the computed machine status for routing channels.
    /// </summary>
    public MachineStatus GetMachineStatus(string machineId)
    {
        lock (_lock)
        {
            // Unlike the other gates, this ignores ManagedMode: a stored record applies even when
            // managed mode is off, and an unknown machine counts as Active.
            if (_cachedPolicy?.MachineRecords != null && _cachedPolicy.MachineRecords.TryGetValue(machineId, out var record))
            {
                return record.Status;
            }
            return MachineStatus.Active;
        }
    }

    /// <summary>
    /// Returns the forced setting values from the policy.
    /// Returns null if no policy or managed mode off.
    /// </summary>
    public ForcedSettings? GetForcedSettings()
    {
        lock (_lock)
        {
            if (_cachedPolicy == null || !_cachedPolicy.ManagedMode)
            {
                return null;
            }

            return _cachedPolicy.ForcedSettings;
        }
    }

    /// <summary>
    /// Returns effective channel controls for a machine.
    ///
    /// Client: returns the channel overrides policy directly from memory.
    /// Admin:  delegates to FleetDatabase.GetEffectiveChannelControls(machineName).
    /// Standalone (neither role): returns fully-enabled controls (no-op).
    /// </summary>
    public GardeVio.Contracts.ChannelControls GetEffectiveChannelControls(string machineName)
    {
        // _isClientRole is read outside the lock; a concurrent LoadPolicy may change it, but the
        // policy itself is only read under the lock.
        if (_isClientRole)
        {
            lock (_lock)
            {
                // A record without ChannelOverrides is treated like a missing record: all channels
                // allowed.
                if (_cachedPolicy?.MachineRecords != null && _cachedPolicy.MachineRecords.TryGetValue(machineName, out var record) && record.ChannelOverrides != null)
                {
                    return record.ChannelOverrides;
                }
                return new GardeVio.Contracts.ChannelControls { Email = true, Push = true, WhatsApp = true };
            }
        }
        else if (AdminRoleDetector.IsAdminRole())
        {
            return _db.GetEffectiveChannelControls(machineName);
        }

        return new GardeVio.Contracts.ChannelControls
        {
            Email = true,
            Push = true,
            WhatsApp = true,
        };
    }

    /// <summary>
    /// Returns a user's local channel controls from policy overrides.
    ///
    /// Client: returns the channel controls from memory.
    /// Admin:  delegates to FleetDatabase.GetUserLocalControls(username).
    /// Standalone (neither role): returns fully-enabled controls (no-op).
    /// </summary>
    public GardeVio.Contracts.ChannelControls GetUserLocalControls(string username)
    {
        if (_isClientRole)
        {
            lock (_lock)
            {
                // A user without LocalControls gets all channels allowed, matching the
                // missing-user case.
                if (_cachedPolicy?.Users != null && _cachedPolicy.Users.TryGetValue(username, out var uPolicy) && uPolicy.LocalControls != null)
                {
                    return uPolicy.LocalControls;
                }
                return new GardeVio.Contracts.ChannelControls { Email = true, Push = true, WhatsApp = true };
            }
        }
        else if (AdminRoleDetector.IsAdminRole())
        {
            return _db.GetUserLocalControls(username);
        }

        return new GardeVio.Contracts.ChannelControls
        {
            Email = true,
            Push = true,
            WhatsApp = true,
        };
    }
}
