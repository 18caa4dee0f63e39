using System;
using System.Globalization;
using Microsoft.Win32;

namespace GardeVio
{
    /// <summary>When each channel last delivered an alert for a user (UTC; null = never).</summary>
    public class DispatchStats
    {
        public DateTime? LastEmailSentUtc { get; set; }
        public DateTime? LastWhatsAppSentUtc { get; set; }
        public DateTime? LastPushSentUtc { get; set; }
    }

    /// <summary>
    /// Reads the last-send times that the sends record in the per-user key the service keeps,
    /// HKLM\SOFTWARE\GardeVio\Users\&lt;user&gt;: string values LastEmailSentUtc,
    /// LastWhatsAppSentUtc and LastPushSentUtc in round-trip ("o") format. A missing key or value
    /// reads as never sent.
    /// </summary>
    public static class DispatchStatsReader
    {
        private const string UsersKeyPath = @"SOFTWARE\GardeVio\Users";

        public static DispatchStats Read(string username)
        {
            var stats = new DispatchStats();
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(UsersKeyPath + @"\" + username, false))
                {
                    if (key == null) return stats;
                    stats.LastEmailSentUtc = ReadUtc(key, "LastEmailSentUtc");
                    stats.LastWhatsAppSentUtc = ReadUtc(key, "LastWhatsAppSentUtc");
                    stats.LastPushSentUtc = ReadUtc(key, "LastPushSentUtc");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[DispatchStatsReader] Read failed for {username}: {ex.Message}");
            }
            return stats;
        }

        private static DateTime? ReadUtc(RegistryKey key, string name)
        {
            return key.GetValue(name) is string text &&
                   DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
                ? value
                : (DateTime?)null;
        }
    }
}
