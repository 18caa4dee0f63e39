/*
 * Loads one user's notification settings from a per-user JSON file under ProgramData and caches
 * the result per username for 60 seconds. Load checks the cache under a lock, reads the file with
 * retries, and deserializes it. It then clears the premium flag unless its stored signature
 * matches ComputeSignature, decrypts each DPAPI-protected secret through DecryptLocalMachine, and
 * caches the result. ComputeSignature keys its HMAC from the machine GUID, so a signature only
 * matches on the machine that produced it. InvalidateCache drops entries so the next Load rereads
 * the disk, and GetUsersWithSettings scans the folder that GetSettingsPathForUser points into.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace GardeVioService
{
    /// <summary>
    /// Notification settings schema.
    /// Customer credentials are stored with DPAPI LocalMachine encryption.
    /// </summary>
    public class NotificationSettings
    {
        // ── Email ──────────────────────────────────────────────
        public bool EmailEnabled { get; set; } = false;
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public bool SmtpUseSsl { get; set; } = true;
        public string SenderEmail { get; set; }
        public string SenderPasswordEncrypted { get; set; }        // DPAPI LocalMachine
        public string RecipientEmail { get; set; }
        public string AuthMethod { get; set; }
        public string GoogleRefreshTokenEncrypted { get; set; }    // DPAPI LocalMachine
        public string OutlookRefreshTokenEncrypted { get; set; }   // DPAPI LocalMachine

        // ── Web Push ───────────────────────────────────────────
        public bool PushEnabled { get; set; } = false;
        public string PushTokenEncrypted { get; set; }             // DPAPI LocalMachine
        public string PushProvider { get; set; }

        // ── WhatsApp ───────────────────────────────────────────
        public bool WhatsAppEnabled { get; set; } = false;
        public string WhatsAppApiKeyEncrypted { get; set; }        // DPAPI LocalMachine
        public string WhatsAppRecipientNumber { get; set; }

        // ── Premium license ────────────────────────────────────
        public bool IsPremium { get; set; } = false;
        public string LicenseSource { get; set; }
        public string LicenseExpiry { get; set; }
        public string LicenseHmac { get; set; }

        // ── Attach toggles ─────────────────────────────────────
        public bool AttachPhoto { get; set; } = false;
        public bool AttachScreenshot { get; set; } = false;
        public bool AttachAudio { get; set; } = false;
        public bool AttachOperatingSystemInfo { get; set; } = false;
        public bool AttachSystemHardwareInfo { get; set; } = false;
        public bool AttachCpuMemoryInfo { get; set; } = false;
        public bool AttachStorageDrivesInfo { get; set; } = false;
        public bool AttachDisplayGraphicsInfo { get; set; } = false;
        public bool AttachNetworkSystemActivityInfo { get; set; } = false;

        // ── Email content ──────────────────────────────────────
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }

        // ── License identity ───────────────────────────────────
        public string LicenseEmail { get; set; }
        public string SerialKey { get; set; }

        // ── Event / device selection ───────────────────────────
        public List<string> EnabledEventTypes { get; set; }
        public int SelectedWebcamDeviceIndex { get; set; } = -1;
        public int SelectedAudioDeviceIndex { get; set; } = -1;
        public int AudioDurationSeconds { get; set; } = 10;

        // ── Scheduling ─────────────────────────────────────────
        public bool EmailSchedulingEnabled { get; set; } = true;
        /// <summary>
        /// With the default start and end both 00:00:00 there is no window: email goes out at any time.
        /// </summary>
        public string EmailStartTime { get; set; } = "00:00:00";
        public string EmailEndTime { get; set; } = "00:00:00";

        // ── Extras ─────────────────────────────────────────────
        public bool AttachLoginDetails { get; set; } = true;
        public int BruteForceWindowMinutes { get; set; } = 5;
        public int BruteForceCount { get; set; } = 5;
        public List<string> EnabledPlugins { get; set; } = new List<string>();
    }

    /// <summary>
    /// Pairs the deserialized settings with the plaintext of each encrypted field. Load fills it,
    /// and a secret is an empty string when its ciphertext was absent or could not be decrypted.
    /// </summary>
    public class DecryptedNotificationSettings
    {
        public NotificationSettings Raw { get; set; }
        public string SenderPassword { get; set; }
        public string GoogleRefreshToken { get; set; }
        public string OutlookRefreshToken { get; set; }
        public string PushToken { get; set; }
        public string WhatsAppApiKey { get; set; }
    }

    /// <summary>
    /// Reads per-user settings files from ProgramData\GardeVio with a
    /// 60-second in-memory cache.
    /// </summary>
    public static class SettingsReader
    {
        private const string AppFolderName = "GardeVio";
        private const string SettingsFileName = "notification_settings.json";

        /// <summary>
        /// This must equal the entropy used when the secrets were encrypted; with any other value
        /// Unprotect throws and every secret loads as empty.
        /// </summary>
        private static readonly byte[] DpapiEntropy =
            Encoding.UTF8.GetBytes("GardeVio_NotifSettings_LocalMachine_v1");
        /// <summary>
        /// Keys compare case-insensitively, so "Admin" and "admin" share one entry. The stored UTC
        /// time is checked against CacheTtlSeconds in Load.
        /// </summary>
        private static readonly Dictionary<string, (DecryptedNotificationSettings data, DateTime loadedAt)>
            _settingsCache = new Dictionary<string, (DecryptedNotificationSettings, DateTime)>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _cacheLock = new object();
        private const int CacheTtlSeconds = 60;

        /// <summary>
        /// A null username clears every entry; otherwise only that user's entry is removed, which
        /// does nothing if it is absent.
        /// </summary>
        public static void InvalidateCache(string username = null)
        {
            lock (_cacheLock)
            {
                if (username == null) _settingsCache.Clear();
                else _settingsCache.Remove(username);
            }
            Logger.Log($"[SettingsReader] Cache invalidated for {username ?? "all users"}");
        }

        public static string GetSettingsPathForUser(string username)
        {
            try
            {
                // The username goes straight into the file name, e.g. "svc" gives
                // ProgramData\GardeVio\settings_svc.json.
                string programData = Environment.GetEnvironmentVariable("ProgramData")
                    ?? @"C:\ProgramData";
                return Path.Combine(programData, AppFolderName, $"settings_{username}.json");
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into null, which Load treats the same as a
                // missing file.
                Logger.Log($"[SettingsReader] Failed to build settings path for {username}: {ex.Message}");
                return null;
            }
        }

        /// <summary>The users that have a settings_&lt;user&gt;.json file, i.e. the users the app set up.</summary>
        public static List<string> GetUsersWithSettings()
        {
            var users = new List<string>();
            try
            {
                // "x" only serves to obtain the folder, since the directory part of the path is
                // the same for every user.
                string dir = Path.GetDirectoryName(GetSettingsPathForUser("x"));
                if (Directory.Exists(dir))
                    foreach (var file in Directory.GetFiles(dir, "settings_*.json"))
                    {
                        // Strips the "settings_" prefix and the extension, so settings_svc.json
                        // gives "svc"; a file named settings_.json gives an empty name and is
                        // skipped.
                        string name = Path.GetFileNameWithoutExtension(file).Substring("settings_".Length);
                        if (name.Length > 0) users.Add(name);
                    }
            }
            catch (Exception ex)
            {
                // Names collected before the failure are still returned, so the list may be
                // partial or empty.
                Logger.Log($"[SettingsReader] Failed to list users: {ex.Message}");
            }
            return users;
        }

        public static DecryptedNotificationSettings Load(string username)
        {
            lock (_cacheLock)
            {
                // An entry aged 59.4 s is returned; at 60 s or more it is bypassed, not removed,
                // and is overwritten once the reload succeeds.
                if (_settingsCache.TryGetValue(username, out var cached))
                {
                    var age = (DateTime.UtcNow - cached.loadedAt).TotalSeconds;
                    if (age < CacheTtlSeconds)
                    {
                        Logger.Log($"[SettingsReader] Cache hit for {username} (age={age:F0}s)");
                        return cached.data;
                    }
                }
            }

            // The read and decryption run outside the lock, so two callers that miss at the same
            // time may both load, and the later one's result replaces the other's in the cache.
            try
            {
                string path = GetSettingsPathForUser(username);
                // Nothing is cached for a missing file, so every call checks the disk again until
                // the file exists.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    Logger.Log($"[SettingsReader] No notification_settings.json found for {username} at {path}");
                    return null;
                }
                string json = null;
                // There are at most three attempts, with FileShare.ReadWrite so reading can
                // proceed while another process has the file open for writing. The first two
                // IOExceptions each wait 200 ms; on the third the filter is false, so the
                // exception reaches the outer catch and Load returns null.
                for (int retry = 3; retry > 0; retry--)
                {
                    try
                    {
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                       FileShare.ReadWrite))
                        using (var sr = new StreamReader(fs, Encoding.UTF8))
                            json = sr.ReadToEnd();
                        break;
                    }
                    catch (IOException) when (retry > 1)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                }
                // Properties absent from the JSON keep their initializer defaults; JSON text of
                // just null yields a null object, handled below.
                var settings = JsonConvert.DeserializeObject<NotificationSettings>(json);
                if (settings == null)
                {
                    Logger.Log($"[SettingsReader] Deserialization returned null for {username}");
                    return null;
                }
                // A premium flag without the app's signature for this machine counts as free.
                if (settings.IsPremium && settings.LicenseHmac != ComputeSignature(true, settings.LicenseSource, settings.LicenseExpiry))
                    settings.IsPremium = false;

                // Each secret decrypts on its own, so one failure leaves that field empty without
                // stopping the others.
                var decrypted = new DecryptedNotificationSettings
                {
                    Raw = settings,
                    SenderPassword = DecryptLocalMachine(settings.SenderPasswordEncrypted),
                    GoogleRefreshToken = DecryptLocalMachine(settings.GoogleRefreshTokenEncrypted),
                    OutlookRefreshToken = DecryptLocalMachine(settings.OutlookRefreshTokenEncrypted),
                    PushToken = DecryptLocalMachine(settings.PushTokenEncrypted),
                    WhatsAppApiKey = DecryptLocalMachine(settings.WhatsAppApiKeyEncrypted),
                };

                Logger.Log($"[SettingsReader] Loaded settings for {username}: " +
                           $"Email={settings.EmailEnabled}, Push={settings.PushEnabled}, " +
                           $"WhatsApp={settings.WhatsAppEnabled}, IsPremium={settings.IsPremium}");

                // Callers within the TTL receive this same instance, so changes made to it are
                // seen by later cache hits.
                lock (_cacheLock)
                {
                    _settingsCache[username] = (decrypted, DateTime.UtcNow);
                }
                return decrypted;
            }
            catch (Exception ex)
            {
                // Parse errors and the final IOException end here; an expired earlier entry stays
                // in the cache, where later calls keep bypassing it.
                Logger.Log($"[SettingsReader] Load failed for {username}: {ex.Message}");
                return null;
            }
        }

        /// <summary>The app's signature over the licence flags, bound to this machine (SettingsWriter writes it as LicenseHmac).</summary>
        internal static string ComputeSignature(bool isPremium, string licenseSource, string licenseExpiry)
        {
            // The machine GUID appears in both the message and the key, so a signature made on
            // another machine will not match here.
            string machineGuid = GetMachineGuid();
            string canonical = string.Join("\u001F",
                isPremium ? "1" : "0",
                licenseSource ?? "",
                licenseExpiry ?? "",
                machineGuid);
            // The key is derived afresh on every call. Load's && only reaches this when IsPremium
            // is true, so free settings skip the 10000-iteration cost.
            byte[] key = GetHmacKey(machineGuid);
            using (var hmac = new HMACSHA256(key))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                // A 32-byte hash encodes as 44 Base64 characters. Load compares it with
                // LicenseHmac by ordinal string equality.
                return Convert.ToBase64String(hash);
            }
        }

        private static byte[] GetHmacKey(string machineGuid)
        {
            // With a fixed salt and fixed iteration count, the same GUID always yields the same
            // 32-byte key, so signatures stay stable across restarts.
            byte[] salt = Encoding.UTF8.GetBytes("GardeVio_Service_LicenseHmac_v1");
            using (var pbkdf2 = new Rfc2898DeriveBytes(machineGuid, salt, 10000))
            {
                return pbkdf2.GetBytes(32);
            }
        }

        private static string GetMachineGuid()
        {
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same value as
                // a 64-bit one. A missing key, a missing or non-string value, or any exception
                // gives "unknown".
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey cryptoKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                {
                    return cryptoKey?.GetValue("MachineGuid") as string ?? "unknown";
                }
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// DPAPI LocalMachine decrypt — works in Session 0 (service context).
        /// </summary>
        public static string DecryptLocalMachine(string ciphertext)
        {
            // Null or empty input returns "" without calling DPAPI. Bad Base64 or data DPAPI
            // cannot unprotect is logged and also gives "", so callers cannot tell an unset secret
            // from a failed one.
            if (string.IsNullOrEmpty(ciphertext)) return string.Empty;
            try
            {
                byte[] encrypted = Convert.FromBase64String(ciphertext);
                byte[] decrypted = ProtectedData.Unprotect(
                    encrypted, DpapiEntropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch (Exception ex)
            {
                Logger.Log($"[SettingsReader] DecryptLocalMachine failed: {ex.Message}");
                return string.Empty;
            }
        }
    }
}
