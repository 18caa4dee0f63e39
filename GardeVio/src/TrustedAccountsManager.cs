using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace GardeVio
{
    /// <summary>An account on the watch list.</summary>
    public class TrustedAccount
    {
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsEnabled { get; set; } = true;
        public string AddedBy { get; set; }
        public DateTime AddedUtc { get; set; }
    }

    /// <summary>
    /// The watch list of local accounts, kept machine-wide in %ProgramData%\GardeVio\trusted_accounts.json
    /// beside the per-user settings files the service reads. Names match case-insensitively, as
    /// Windows account names do. Each change is saved at once and reports success as a bool.
    /// </summary>
    public static class TrustedAccountsManager
    {
        private static readonly object _lock = new object();

        private static string StorePath
        {
            get
            {
                string programData = Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData";
                return Path.Combine(programData, "GardeVio", "trusted_accounts.json");
            }
        }

        public static List<TrustedAccount> GetAll()
        {
            lock (_lock)
            {
                return Load();
            }
        }

        /// <summary>The account marked primary on the list, or null when none is.</summary>
        public static string GetDesignatedOwner()
        {
            return GetAll().FirstOrDefault(a => a.IsPrimary)?.Username;
        }

        public static string GetUserDisplayName(string username)
        {
            var known = GetAll().FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
            return string.IsNullOrEmpty(known?.DisplayName) ? username : known.DisplayName;
        }

        public static bool AddAccount(string username, string displayName, bool isPrimary, string addedBy)
        {
            if (string.IsNullOrWhiteSpace(username)) return false;
            lock (_lock)
            {
                var accounts = Load();
                var existing = accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.DisplayName = displayName;
                    existing.IsPrimary = isPrimary;
                    existing.IsEnabled = true;
                }
                else
                {
                    accounts.Add(new TrustedAccount
                    {
                        Username = username,
                        DisplayName = displayName,
                        IsPrimary = isPrimary,
                        IsEnabled = true,
                        AddedBy = addedBy,
                        AddedUtc = DateTime.UtcNow
                    });
                }
                return Save(accounts, $"added {username}");
            }
        }

        public static bool RemoveAccount(string username)
        {
            lock (_lock)
            {
                var accounts = Load();
                int removed = accounts.RemoveAll(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
                if (removed == 0 || !Save(accounts, $"removed {username}")) return false;
                DropSettingsCopy(username);
                return true;
            }
        }

        public static bool ToggleAccount(string username, bool enabled)
        {
            lock (_lock)
            {
                var accounts = Load();
                var account = accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
                if (account == null) return false;
                account.IsEnabled = enabled;
                if (!Save(accounts, $"{(enabled ? "enabled" : "disabled")} {username}")) return false;
                if (!enabled) DropSettingsCopy(username);
                return true;
            }
        }

        /// <summary>
        /// Deletes the account's copy of the settings (settings_&lt;account&gt;.json, which SettingsWriter
        /// makes for each enabled account but the current user), so the service, once told, stops
        /// alerting for it.
        /// </summary>
        private static void DropSettingsCopy(string username)
        {
            if (username.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase)) return;
            try { File.Delete(GardeVioService.SettingsReader.GetSettingsPathForUser(username)); }
            catch (Exception ex) { Logger.Log($"[TrustedAccountsManager] Settings of {username} not deleted: {ex.Message}"); }
        }

        private static List<TrustedAccount> Load()
        {
            try
            {
                if (!File.Exists(StorePath)) return new List<TrustedAccount>();
                return JsonConvert.DeserializeObject<List<TrustedAccount>>(File.ReadAllText(StorePath))
                       ?? new List<TrustedAccount>();
            }
            catch (Exception ex)
            {
                Logger.Log("[TrustedAccountsManager] Load failed: " + ex.Message);
                return new List<TrustedAccount>();
            }
        }

        private static bool Save(List<TrustedAccount> accounts, string what)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(accounts, Formatting.Indented));
                Logger.Log("[TrustedAccountsManager] Saved watch list: " + what);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("[TrustedAccountsManager] Save failed (" + what + "): " + ex.Message);
                return false;
            }
        }
    }
}
