namespace GardeVioService;

using System;
using Microsoft.Win32;

/// <summary>
/// Detects the role of the GardeVio installation.
/// 
/// Roles:
///   1. Standalone — neither HKLM\Software\GardeVio\InstallRole nor AdminMachine is set. Default mode.
///      The service operates independently with no centralized policy.
///   2. Admin — HKLM\Software\GardeVio\InstallRole = "Admin".
///      The policy is read from the local AdminPolicy table.
///   3. Client — HKLM\Software\GardeVio\InstallRole = "Client", or InstallRole unset
///      and AdminMachine configured.
///      The client reads its policy from the last received fleet config import.
/// </summary>
public static class AdminRoleDetector
{
    /// <summary>
    /// Both values are read from the 64-bit or 32-bit view of HKLM that matches the process, so a
    /// 32-bit build sees the WOW6432Node copy.
    /// </summary>
    private const string RegistryPath = @"SOFTWARE\GardeVio";

    /// <summary>
    /// Returns the configured InstallRole ("Admin", "Client", etc.) from the registry,
    /// or null if unconfigured.
    /// </summary>
    public static string? GetInstallRole()
    {
        try
        {
            // A missing key yields null and falls through to null rather than throwing; only
            // access or I/O errors reach the catch.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryPath);
            string? role = key?.GetValue("InstallRole") as string;
            // Empty strings and non-string values (such as a DWORD) are treated the same as an
            // unset value.
            if (!string.IsNullOrEmpty(role)) return role;
        }
        catch (Exception ex)
        {
            Logger.Log($"[AdminRoleDetector] Error reading InstallRole: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Returns the configured AdminMachine, or null when unset, empty, non-string or unreadable.
    /// </summary>
    public static string? GetAdminMachine()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryPath);
            string? machine = key?.GetValue("AdminMachine") as string;
            if (!string.IsNullOrEmpty(machine)) return machine;
        }
        catch (Exception ex)
        {
            Logger.Log($"[AdminRoleDetector] Error reading AdminMachine: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Returns true only when InstallRole = "Admin".
    /// Default (unconfigured) is standalone.
    /// </summary>
    public static bool IsAdminRole()
    {
        string? role = GetInstallRole();
        // An explicit InstallRole always wins, so "Client" or any unknown value means not admin
        // even if AdminMachine is set.
        if (!string.IsNullOrEmpty(role))
            return string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);

        Logger.Log("[AdminRoleDetector] InstallRole not set in registry. Defaulting to standalone (non-admin) mode.");
        return false;
    }

    /// <summary>
    /// Returns true when InstallRole = "Client", or when InstallRole is unset
    /// and an AdminMachine is configured.
    /// </summary>
    public static bool IsClientRole()
    {
        string? role = GetInstallRole();
        // A set InstallRole decides alone; "Admin" or an unknown value returns false here, so the
        // two roles never overlap.
        if (!string.IsNullOrEmpty(role))
            return string.Equals(role, "Client", StringComparison.OrdinalIgnoreCase);

        // AdminMachine is consulted only when InstallRole is unset, which lets a bare AdminMachine
        // entry enrol a client.
        return !string.IsNullOrEmpty(GetAdminMachine());
    }
}
