using System;
using Microsoft.Win32;

namespace GardeVioService
{
    /// <summary>
    /// Per-user channel counters under HKLM\SOFTWARE\GardeVio\Users\&lt;user&gt;\ChannelUsage\&lt;channel&gt;
    /// (':' in a channel key is stored as '_'). UnsyncedCount (DWORD) counts what the service sent
    /// and the app has not yet synced; the app reads it and commits what it synced.
    /// </summary>
    public static class ChannelUsage
    {
        private const string UsersPath = @"SOFTWARE\GardeVio\Users";

        private static string KeyPath(string username, string channel) =>
            $@"{UsersPath}\{username}\ChannelUsage\{channel.Replace(':', '_')}";

        public static void AddUnsynced(string username, string channel, int delta)
        {
            lock (typeof(ChannelUsage))
            {
                using (var key = Registry.LocalMachine.CreateSubKey(KeyPath(username, channel)))
                {
                    int current = key.GetValue("UnsyncedCount") is int i ? i : 0;
                    key.SetValue("UnsyncedCount", Math.Max(0, current + delta), RegistryValueKind.DWord);
                }
            }
        }

        public static int GetUnsynced(string username, string channel)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath(username, channel)))
                return key?.GetValue("UnsyncedCount") is int i ? i : 0;
        }

        public static void SetQuota(string username, string channel, int quota)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath(username, channel)))
                key.SetValue("Quota", quota, RegistryValueKind.DWord);
        }

        /// <summary>The user's own values (e.g. LastShutdown) under HKLM\SOFTWARE\GardeVio\Users\&lt;user&gt;.</summary>
        public static string GetUserValue(string username, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey($@"{UsersPath}\{username}"))
                return key?.GetValue(name) as string;
        }

        public static void SetUserValue(string username, string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey($@"{UsersPath}\{username}"))
            {
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value, RegistryValueKind.String);
            }
        }
    }
}
