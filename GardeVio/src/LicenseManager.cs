/*
 * Keeps the app's premium, trial, plugin and quota state in the current user's registry. Each
 * value is encrypted through EncryptionHelper, and the premium fields are guarded by an HMAC. The
 * state is refreshed from the Windows Store and from a licensing server over HTTP.
 * CheckAndValidateLicenseAsync chooses between Store, cached, offline-grace and server paths, and
 * each successful result goes through SaveLicenseToRegistry. ClearCache must run after any
 * registry change, because GetLicenseInformation, IsTrialActive and GetTrialDaysRemaining keep
 * their first answer in static fields. Server validation also refreshes the quota caches and
 * starts a background worker that posts local usage deltas and passes the results to another
 * process over a per-user named pipe.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Management;
using System.Security.Principal;
using System.Collections.Generic;
using System.Globalization;
using Windows.Services.Store;

namespace GardeVio
{
    /// <summary>
    /// All members are static, so the caches and semaphores below are shared by every caller in the
    /// process. The static constructor loads the quota caches before any member is first used.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Raised by ClearCache. It therefore fires after every cache reset, including resets where
        /// the stored license did not change.
        /// </summary>
        public static event Action PremiumStatusChanged;
        /// <summary>
        /// Every license, trial and quota value lives under this key in HKEY_CURRENT_USER. All
        /// values except KeyLicenseHmac are stored as strings encrypted through EncryptionHelper.
        /// </summary>
        private const string RegistryBasePath = @"Software\GardeVio\Licensing";
        private const string KeyTrialStart = "TrialStart";
        private const string KeyTrialExpiry = "TrialExpiry";
        private const string KeyTrialActive = "TrialActive";
        /// <summary>
        /// Only the presence of this value is tested, by HasTrialBeenUsed. SaveLicenseToRegistry
        /// and ClearPremiumLicense never delete it, so a used trial stays recorded after a premium
        /// purchase or removal.
        /// </summary>
        private const string KeyTrialConsumed = "TrialConsumedFlag";
        private const string KeyPremiumActive = "PremiumActive";
        private const string KeyPremiumExpiry = "PremiumExpiry";
        private const string KeyPremiumStart = "PremiumStart";
        private const string KeyLicenseKey = "LicenseKey";
        private const string KeyLicenseEmail = "LicenseEmail";
        private const string KeyLicenseSource = "LicenseSource";
        /// <summary>
        /// Written by ActivateTrial and compared by IsTrialActive against the current fingerprint.
        /// It is not part of the premium HMAC.
        /// </summary>
        private const string KeyHWID = "LicenseHWID";
        /// <summary>
        /// Time of the last successful server validation. CheckAndValidateLicenseAsync skips an
        /// unforced server call for 24 hours after it.
        /// </summary>
        private const string KeyLastCheckDateTime = "LastLicenseCheckDateTime";
        /// <summary>
        /// Time of the last Windows Store check, successful or not. CheckAndValidateLicenseAsync
        /// repeats an unforced Store check only after 6 hours.
        /// </summary>
        private const string KeyStoreLastCheck = "StoreLastCheckDateTime";
        /// <summary>
        /// Holds the base64 HMAC itself, written without EncryptionHelper, over the decrypted
        /// premium fields listed in ComputeRegistryHmac.
        /// </summary>
        private const string KeyLicenseHmac = "LicenseIntegrity";
        /// <summary>
        /// Comma-separated plugin ids. The list is part of the HMAC material, so changing it
        /// without recomputing the HMAC makes GetLicenseInformation reject the license.
        /// </summary>
        private const string KeyPluginEntitlements = "PluginEntitlements";
        private const string KeyWAQuota = "WAQuotaRemaining";
        private const string KeyPushQuota = "PushQuotaRemaining";
        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE, not the current-user hive above, by
        /// ReadUnsyncedDeltasFromRegistry.
        /// </summary>
        private const string RegistryUsageBase = @"SOFTWARE\GardeVio\Users";

        /// <summary>
        /// Null means no value has been received or loaded yet. A number is the last count the
        /// server reported or the one reloaded from the registry.
        /// </summary>
        public static int? CachedWhatsAppRemainingQuota { get; private set; }
        public static int? CachedPushRemainingQuota { get; private set; }
        /// <summary>
        /// Channel name to remaining count. It is replaced as a whole by server responses, never
        /// merged entry by entry.
        /// </summary>
        public static Dictionary<string, int> CachedChannelQuotas { get; private set; } = new Dictionary<string, int>();

        /// <summary>
        /// Each value is read on its own: a missing value, or one that does not decrypt to an
        /// integer, leaves its property unchanged. Every exception is swallowed, because this runs
        /// from the static constructor, where a throw would make the whole class unusable.
        /// </summary>
        public static void LoadQuotaFromRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
                {
                    if (key == null) return;
                    var waEncrypted = key.GetValue(KeyWAQuota) as string;
                    if (!string.IsNullOrEmpty(waEncrypted) && int.TryParse(EncryptionHelper.DecryptText(waEncrypted), out int wa))
                        CachedWhatsAppRemainingQuota = wa;
                    var pushEncrypted = key.GetValue(KeyPushQuota) as string;
                    if (!string.IsNullOrEmpty(pushEncrypted) && int.TryParse(EncryptionHelper.DecryptText(pushEncrypted), out int push))
                        CachedPushRemainingQuota = push;
                    // This value name is a literal rather than one of the constants above, so any
                    // writer must use the same spelling. A JSON null deserializes to null and is
                    // replaced by an empty dictionary.
                    var cqEncrypted = key.GetValue("ChannelQuotas") as string;
                    if (!string.IsNullOrEmpty(cqEncrypted))
                    {
                        try
                        {
                            var json = EncryptionHelper.DecryptText(cqEncrypted);
                            CachedChannelQuotas = JsonConvert.DeserializeObject<Dictionary<string, int>>(json) ?? new Dictionary<string, int>();
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes only the quotas that hold data and logs failures instead of throwing. Callers
        /// update the cache and persist it without needing a try block.
        /// </summary>
        private static void SaveQuotaToRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryBasePath))
                {
                    // A null quota is not written, and the previously stored value is not removed.
                    // LoadQuotaFromRegistry will bring that older value back on the next start.
                    if (CachedWhatsAppRemainingQuota.HasValue)
                        key.SetValue(KeyWAQuota, EncryptionHelper.EncryptText(CachedWhatsAppRemainingQuota.Value.ToString()));
                    if (CachedPushRemainingQuota.HasValue)
                        key.SetValue(KeyPushQuota, EncryptionHelper.EncryptText(CachedPushRemainingQuota.Value.ToString()));
                    // An empty channel dictionary is skipped the same way, so the stored JSON
                    // keeps its last non-empty content.
                    if (CachedChannelQuotas != null && CachedChannelQuotas.Count > 0)
                        key.SetValue("ChannelQuotas", EncryptionHelper.EncryptText(JsonConvert.SerializeObject(CachedChannelQuotas)));
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"SaveQuotaToRegistry failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the cached quota and persists it at once. Passing null clears only the in-memory
        /// value, as described in SaveQuotaToRegistry.
        /// </summary>
        public static void UpdateCachedWhatsAppQuota(int? remaining)
        {
            CachedWhatsAppRemainingQuota = remaining;
            SaveQuotaToRegistry();
        }

        public static void UpdateCachedPushQuota(int? remaining)
        {
            CachedPushRemainingQuota = remaining;
            SaveQuotaToRegistry();
        }

        /// <summary>
        /// Runs before any static member is first used, so CachedWhatsAppRemainingQuota and the
        /// other quota caches already hold persisted values on first access.
        /// </summary>
        static LicenseManager()
        {
            LoadQuotaFromRegistry();
        }

        /// <summary>
        /// The key is derived on every call with PBKDF2 at 10000 iterations, so each HMAC
        /// computation or check pays that cost. Stored HMACs keep verifying only while
        /// GetOrCreateSalt returns the same salt; a different salt makes every stored license fail
        /// verification.
        /// </summary>
        private static byte[] GetHmacKey()
        {
            // Derive a stable 32-byte key from the stored salt.
            var salt = EncryptionHelper.GetOrCreateSalt();
            using (var kdf = new Rfc2898DeriveBytes("GardeVio_Registry_HMAC", salt, 10000))
                return kdf.GetBytes(32);
        }

        /// <summary>
        /// Joins the fields with the 0x1F unit separator so that moving characters between fields
        /// changes the material. Null and empty fields hash the same. For example, active "True",
        /// source "Server", plugins "" and every other field null produce "True", then "Server",
        /// then five more separators with nothing between them: seven fields and six separators.
        /// </summary>
        private static string ComputeRegistryHmac(string active, string source, string serialKey,
            string email, string start, string expiry, string plugins = "")
        {
            var material = string.Join("\x1F", active ?? "", source ?? "", serialKey ?? "",
                email ?? "", start ?? "", expiry ?? "", plugins ?? "");
            using (var hmac = new HMACSHA256(GetHmacKey()))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(material)));
        }

        /// <summary>
        /// A missing or empty stored MAC always fails. The expected value is recomputed from the
        /// same decrypted fields GetLicenseInformation read, so the check covers plaintext, not
        /// ciphertext.
        /// </summary>
        private static bool VerifyRegistryHmac(string active, string source, string serialKey,
            string email, string start, string expiry, string storedMac, string plugins = "")
        {
            if (string.IsNullOrEmpty(storedMac)) return false;
            var expected = ComputeRegistryHmac(active, source, serialKey, email, start, expiry, plugins);
            return CryptographicEquals(expected, storedMac);
        }

        // Constant-time comparison to prevent timing attacks on the HMAC comparison.
        private static bool CryptographicEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            var ba = Encoding.UTF8.GetBytes(a);
            var bb = Encoding.UTF8.GetBytes(b);
            // Both inputs are base64 of a 32-byte SHA-256 HMAC, which is always 44 characters.
            // Only a malformed stored value differs in length and returns early.
            if (ba.Length != bb.Length) return false;
            int diff = 0;
            // OR-accumulates the XOR of every byte pair, so the loop always runs to the end and
            // diff stays 0 only if all bytes match.
            for (int i = 0; i < ba.Length; i++) diff |= ba[i] ^ bb[i];
            return diff == 0;
        }

        /// <summary>
        /// CheckWindowsStoreLicense tests these ids in this order and stops at the first active
        /// one. GetMsStoreReceiptAsync matches add-on keys by prefix against them.
        /// </summary>
        public static readonly string[] AllowedStoreProductIds = new[] { "PREMIUM_ADDON_STORE_ID", "BUSINESS_ADDON_STORE_ID", "LEGACY_ADDON_STORE_ID_1", "LEGACY_ADDON_STORE_ID_2" };
        /// <summary>
        /// The subset IsBusinessPlanActive accepts. An active id here entitles every plugin in
        /// IsPluginEntitledAsync.
        /// </summary>
        private static readonly string[] BusinessPlanProductIds = new[] { "BUSINESS_ADDON_STORE_ID" };
        private const string LegacyStoreId1 = "LEGACY_ADDON_STORE_ID_1";
        private const string LegacyStoreId2 = "LEGACY_ADDON_STORE_ID_2";
        public const string PremiumAddOnStoreId = "PREMIUM_ADDON_STORE_ID";
        public const string BusinessAddOnStoreId = "BUSINESS_ADDON_STORE_ID";

        /// <summary>
        /// One shared settings instance. Its LoadSettings and SaveSettings results are used by
        /// several methods here, including while the validation lock is held.
        /// </summary>
        private static readonly SettingsManager settingsManager = new SettingsManager();

        /// <summary>
        /// Computed once per process by GetHardwareFingerprint. A failure stores a fixed fallback
        /// string, which is then returned for the rest of the process.
        /// </summary>
        private static string _cachedHardwareFingerprint;

        /// <summary>
        /// Null means not yet computed. These three caches are filled on the first read and only
        /// reset by ClearCache, so a direct registry change is invisible until then.
        /// </summary>
        private static LicenseInfo _cachedLicenseInfo;
        private static bool? _cachedTrialActive;
        private static int? _cachedTrialDaysRemaining;
        /// <summary>
        /// Length of a trial started through the parameterless ActivateTrial.
        /// </summary>
        public const int TrialDays = 30;
        /// <summary>
        /// Days past the stored expiry during which IsOfflinePremiumValid still grants premium when
        /// the server cannot be reached.
        /// </summary>
        public const int GracePeriodDays = 7;

        /// <summary>
        /// Lets only one DeltaSyncWorkerAsync run at a time. Later workers return at once rather
        /// than wait.
        /// </summary>
        private static readonly SemaphoreSlim _deltaSyncLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Computes the fingerprint on a thread-pool thread so the WMI queries do not block the
        /// caller. Later calls then read the cached value.
        /// </summary>
        public static Task InitializeHardwareFingerprintAsync()
        {
            return Task.Run(() => GetHardwareFingerprint());
        }

        /// <summary>
        /// Returns DateTime.MinValue when the key, the value or a parseable date is missing. UtcNow
        /// minus MinValue is then a huge span, so the 24-hour shortcut in
        /// CheckAndValidateLicenseAsync never applies.
        /// </summary>
        public static DateTime GetLastCheckDateTime()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
                {
                    if (key == null) return DateTime.MinValue;

                    string encryptedValue = key.GetValue(KeyLastCheckDateTime) as string;

                    if (string.IsNullOrEmpty(encryptedValue))
                        return DateTime.MinValue;

                    string decryptedValue = EncryptionHelper.DecryptText(encryptedValue);
                    // Parsed with RoundtripKind to match the "O" format used by
                    // SetLastCheckDateTime, so a stored UTC time comes back with Kind Utc.
                    if (DateTime.TryParse(decryptedValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value))
                    {
                        return value;
                    }
                    return DateTime.MinValue;
                }
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Stores the time in the round-trip "O" format so GetLastCheckDateTime can parse it back
        /// exactly. Write failures are logged, not thrown.
        /// </summary>
        public static void SetLastCheckDateTime(DateTime dt)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryBasePath))
                {
                    key.SetValue(KeyLastCheckDateTime, EncryptionHelper.EncryptText(dt.ToString("O", CultureInfo.InvariantCulture)));
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"SetLastCheckDateTime failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Same contract as GetLastCheckDateTime, for the Store check timestamp. A missing or bad
        /// value reads as MinValue and so counts as stale.
        /// </summary>
        private static DateTime GetStoreLastCheckDateTime()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
                {
                    if (key == null) return DateTime.MinValue;
                    string encryptedValue = key.GetValue(KeyStoreLastCheck) as string;
                    if (string.IsNullOrEmpty(encryptedValue)) return DateTime.MinValue;
                    string decryptedValue = EncryptionHelper.DecryptText(encryptedValue);
                    if (DateTime.TryParse(decryptedValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value)) return value;
                    return DateTime.MinValue;
                }
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Called after every Store check in CheckAndValidateLicenseAsync, whatever the outcome.
        /// </summary>
        private static void SetStoreLastCheckDateTime(DateTime dt)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryBasePath))
                {
                    key.SetValue(KeyStoreLastCheck, EncryptionHelper.EncryptText(dt.ToString("O", CultureInfo.InvariantCulture)));
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"SetStoreLastCheckDateTime failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets only the three license and trial caches. The hardware fingerprint and the quota
        /// caches are kept. The event fires on every call.
        /// </summary>
        public static void ClearCache()
        {
            _cachedLicenseInfo = null;
            _cachedTrialActive = null;
            _cachedTrialDaysRemaining = null;
            PremiumStatusChanged?.Invoke();
        }

        /// <summary>
        /// Reads the premium values, checks their HMAC, then works out activity from the expiry.
        /// Every outcome, including "no license" and a failed HMAC check, is cached until
        /// ClearCache, so any code that writes these registry values must call ClearCache before
        /// reading again.
        /// </summary>
        public static LicenseInfo GetLicenseInformation()
        {
            if (_cachedLicenseInfo != null)
                return _cachedLicenseInfo;

            var info = new LicenseInfo
            {
                IsActive = false,
                IsPremium = false,
                StatusMessage = "No active license found.",
                Source = "None"
            };

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
            {
                if (key == null)
                {
                    _cachedLicenseInfo = info;
                    return info;
                }

                string premiumActiveEnc = key.GetValue(KeyPremiumActive) as string;
                if (string.IsNullOrEmpty(premiumActiveEnc))
                {
                    _cachedLicenseInfo = info;
                    return info;
                }

                string decryptedActive = EncryptionHelper.DecryptText(premiumActiveEnc);
                // The flag must decrypt to text that bool.TryParse accepts and that parses as
                // true. "False" or undecryptable text both give the unlicensed result.
                if (!bool.TryParse(decryptedActive, out bool isActive) || !isActive)
                {
                    _cachedLicenseInfo = info;
                    return info;
                }

                // Read raw (encrypted) stored values and verify integrity BEFORE using any value.
                string sourceEnc = key.GetValue(KeyLicenseSource) as string;
                string expiryEnc = key.GetValue(KeyPremiumExpiry) as string;
                string startEnc = key.GetValue(KeyPremiumStart) as string;
                string keyEnc = key.GetValue(KeyLicenseKey) as string;
                string emailEnc = key.GetValue(KeyLicenseEmail) as string;
                string hmacEnc = key.GetValue(KeyLicenseHmac) as string;
                string pluginsEnc = key.GetValue(KeyPluginEntitlements) as string;

                // The flag is decrypted again as raw text because the HMAC covers the exact
                // string. SaveLicenseToRegistry writes true.ToString() and signs the literal
                // "True", and those two strings are the same.
                string rawActive = EncryptionHelper.DecryptText(premiumActiveEnc);
                // Missing values become null, and missing plugins become "", which
                // ComputeRegistryHmac treats as equal. Values SaveLicenseToRegistry deleted
                // because they were empty therefore still verify.
                string rawSource = string.IsNullOrEmpty(sourceEnc) ? null : EncryptionHelper.DecryptText(sourceEnc);
                string rawSerialKey = string.IsNullOrEmpty(keyEnc) ? null : EncryptionHelper.DecryptText(keyEnc);
                string rawEmail = string.IsNullOrEmpty(emailEnc) ? null : EncryptionHelper.DecryptText(emailEnc);
                string rawStart = string.IsNullOrEmpty(startEnc) ? null : EncryptionHelper.DecryptText(startEnc);
                string rawExpiry = string.IsNullOrEmpty(expiryEnc) ? null : EncryptionHelper.DecryptText(expiryEnc);
                string rawPlugins = string.IsNullOrEmpty(pluginsEnc) ? "" : EncryptionHelper.DecryptText(pluginsEnc);

                // On any mismatch, the default unlicensed info is cached and returned. None of the
                // stored fields reach the caller.
                if (!VerifyRegistryHmac(rawActive, rawSource, rawSerialKey, rawEmail, rawStart, rawExpiry, hmacEnc, rawPlugins))
                {
                    Logger.Log("[SECURITY] Registry license HMAC verification failed. License data may have been tampered with. Treating as unlicensed.");
                    _cachedLicenseInfo = info;
                    return info;
                }

                // IsPremium marks a verified stored license even when it has expired, while
                // IsActive says whether it is current. IsOfflinePremiumValid relies on that split
                // to apply the grace period to expired licenses.
                info.IsPremium = true;
                // A verified license with no stored source is reported as "Server".
                info.Source = rawSource ?? "Server";
                info.SerialKey = rawSerialKey;
                info.LicenseEmail = rawEmail;

                if (!string.IsNullOrEmpty(rawStart) && DateTime.TryParse(rawStart, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start))
                    info.ActivationDate = start;

                if (!string.IsNullOrEmpty(rawExpiry) && DateTime.TryParse(rawExpiry, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var exp))
                {
                    info.ExpiryDate = exp;
                    // DateTime comparison uses ticks only and ignores Kind, so an expiry parsed
                    // without a zone marker is compared as if it were UTC.
                    if (DateTime.UtcNow <= exp)
                    {
                        info.IsActive = true;
                        info.StatusMessage = info.Source == "WindowsStore" ? "Windows Store license is active." : "Premium license is active.";
                    }
                    else
                    {
                        info.IsActive = false;
                        info.StatusMessage = info.Source == "WindowsStore" ? "Windows Store license has expired." : "Premium license has expired.";
                    }
                }
                else
                {
                    // No explicit expiry. Windows Store purchases are considered lifetime.
                    if (info.Source == "WindowsStore")
                    {
                        info.IsActive = true;
                        info.StatusMessage = "Windows Store license is active.";
                    }
                    else
                    {
                        info.IsActive = false;
                        info.StatusMessage = "License data is incomplete or corrupted.";
                    }
                }
            }

            _cachedLicenseInfo = info;
            return _cachedLicenseInfo;
        }

        /// <summary>
        /// True only for a verified license whose expiry has not passed, or for a Store license
        /// with no expiry.
        /// </summary>
        public static bool IsPremiumActive()
        {
            return GetLicenseInformation().IsActive;
        }

        /// <summary>
        /// Gives the expiry again in the "O" format, or null when the license is inactive or has no
        /// expiry date.
        /// </summary>
        public static string GetLicenseExpiry()
        {
            var info = GetLicenseInformation();
            if (info.IsActive && info.ExpiryDate.HasValue)
                return info.ExpiryDate.Value.ToString("O", CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>
        /// The serial key and email accessors below return null once the license is inactive, even
        /// though the registry still holds the values.
        /// </summary>
        public static string GetSerialKey()
        {
            var info = GetLicenseInformation();
            return info.IsActive ? info.SerialKey : null;
        }

        public static string GetLicenseEmail()
        {
            var info = GetLicenseInformation();
            return info.IsActive ? info.LicenseEmail : null;
        }

        /// <summary>
        /// Returns the stored email address regardless of premium status.
        /// Reads it from settings first, then falls back to the registry.
        /// </summary>
        public static string GetStoredEmail()
        {
            // 1. Check application settings
            try
            {
                // The settings email takes priority. The registry fallback reads the encrypted
                // value directly, without the HMAC check, so it works for expired or unverified
                // licenses. Errors in either step are swallowed, and the result is "" rather than
                // null when nothing is found.
                var s = settingsManager.LoadSettings();
                if (!string.IsNullOrEmpty(s.LicenseEmail))
                    return s.LicenseEmail;
            }
            catch { }

            // 2. Fall back to the encrypted registry value
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
                {
                    if (key != null)
                    {
                        var enc = key.GetValue(KeyLicenseEmail) as string;
                        if (!string.IsNullOrEmpty(enc))
                            return EncryptionHelper.DecryptText(enc);
                    }
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Returns "None" when there is no license or the HMAC check failed, because that is the
        /// default info's source.
        /// </summary>
        public static string GetLicenseSource()
        {
            var info = GetLicenseInformation();
            return info.Source;
        }

        public static bool IsStoreLicense()
        {
            var source = GetLicenseSource();
            // Case-insensitive, unlike the ordinal "WindowsStore" comparisons elsewhere in this
            // class.
            return string.Equals(source, "WindowsStore", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether a cached premium license should be honored when the
        /// licensing server cannot be reached.
        /// 
        /// Business rules:
        ///  • If no expiry is stored → grant.
        ///  • Active license → always grant.
        ///  • Expired but within the 7-day offline grace window → grant (and surface a warning).
        ///  • Expired beyond grace → deny.
        /// </summary>
        private static bool IsOfflinePremiumValid(LicenseInfo cachedInfo, out string message)
        {
            message = null;

            // Returns false with message left null. Callers then supply their own text through the
            // ?? operator.
            if (!cachedInfo.IsPremium)
                return false;

            // No explicit expiry stored.
            if (!cachedInfo.ExpiryDate.HasValue)
            {
                message = cachedInfo.Source == "WindowsStore"
                    ? "Windows Store license active (offline, no expiry recorded)."
                    : "License active (offline, no expiry recorded).";
                return true;
            }

            var now = DateTime.UtcNow;
            var expiry = cachedInfo.ExpiryDate.Value;
            // The grace window ends exactly GracePeriodDays after the stored expiry instant.
            var graceEnd = expiry.AddDays(GracePeriodDays);

            if (now <= expiry)
            {
                message = cachedInfo.Source == "WindowsStore"
                    ? "Windows Store license active (offline)."
                    : "License active (offline).";
                Logger.Log($"[Offline] License valid, expires {expiry:O}.");
                return true;
            }

            if (now <= graceEnd)
            {
                // Both counts round up. For a license that expired 3.5 days ago with 7 grace days,
                // daysExpired is ceil(3.5) = 4 and graceLeft is ceil(3.5) = 4, so the two shown
                // numbers can add up to more than GracePeriodDays.
                int daysExpired = (int)Math.Ceiling((now - expiry).TotalDays);
                int graceLeft = (int)Math.Ceiling((graceEnd - now).TotalDays);
                message = cachedInfo.Source == "WindowsStore"
                    ? $"Windows Store subscription expired {daysExpired} day(s) ago. Offline grace period active — {graceLeft} day(s) remaining. Please reconnect to verify your subscription."
                    : $"License expired {daysExpired} day(s) ago. Offline grace period active — {graceLeft} day(s) remaining. Please reconnect to verify your subscription.";
                Logger.Log($"[Offline Grace] Expired {daysExpired}d ago, {graceLeft}d of {GracePeriodDays}d grace remaining.");
                return true;
            }

            // Beyond grace, deny.
            int totalExpiredDays = (int)Math.Ceiling((now - expiry).TotalDays);
            message = cachedInfo.Source == "WindowsStore"
                ? $"Your Windows Store subscription expired {totalExpiredDays} day(s) ago and the {GracePeriodDays}-day offline grace period has ended. Please reconnect to renew your subscription."
                : $"Your license expired {totalExpiredDays} day(s) ago and the {GracePeriodDays}-day offline grace period has ended. Please reconnect to renew your subscription.";
            Logger.Log($"[Offline Grace] Expired {totalExpiredDays}d ago — grace period ({GracePeriodDays}d) exhausted. Revoking.");
            return false;
        }

        /// <summary>
        /// Serializes whole validation runs. A second caller waits for the first to finish rather
        /// than skipping, unlike _deltaSyncLock.
        /// </summary>
        private static readonly SemaphoreSlim _validationAsyncLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Tries the Windows Store first when due, then a Store license already in the registry,
        /// then the server when a serial key and email are given. The server path uses a 24-hour
        /// cache, the offline grace rules and transient-error handling. Every result path returns a
        /// tuple of validity, expiry text and a user-facing message; unexpected exceptions become a
        /// generic message.
        /// </summary>
        public static async Task<(bool isValid, string expiry, string message)> CheckAndValidateLicenseAsync(
            string serialKey = null, string licenseEmail = null, bool forceValidation = false)
        {
            await _validationAsyncLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // 1. Load settings before any validation logic is executed.
                settingsManager.LoadSettings();

                // 1.1 Clear cache if force validation is requested
                if (forceValidation)
                {
                    // Forcing drops the caches so that cachedInfo below is read fresh from the
                    // registry.
                    ClearCache();
                    Logger.Log("Forced validation: Cleared cache.");
                }

                DateTime lastStoreCheck = GetStoreLastCheckDateTime();
                var cachedInfo = GetLicenseInformation();

                // OWNERSHIP CHECK: Only skip the Windows Store check if the license key was
                // actually activated through the Server. If activated via Store,
                // always check the store to allow users to upgrade from this state.
                bool hasActiveServerLicense = cachedInfo.IsPremium && 
                                            cachedInfo.Source == "Server" && 
                                            (cachedInfo.ExpiryDate == null || cachedInfo.ExpiryDate > DateTime.UtcNow);

                // Only a forced call carrying both credentials goes straight to the server and
                // skips the Store entirely.
                bool hasServerCredentials = forceValidation && !string.IsNullOrEmpty(serialKey) && !string.IsNullOrEmpty(licenseEmail);
                // A Store check that never ran reads as DateTime.MinValue, which is always stale.
                // Otherwise, 6 or more hours since the last check counts as stale.
                bool isStale = (DateTime.UtcNow - lastStoreCheck).TotalHours >= 6;

                // 2. Windows Store In-App Purchase (IAP)
                if (!hasServerCredentials && (forceValidation || (isStale && !hasActiveServerLicense)))
                {
                    Logger.Log("Checking Windows Store license...");
                    var storeResult = await CheckWindowsStoreLicense();
                    
                    // Mark check time after call returns (whether success or fail)
                    SetStoreLastCheckDateTime(DateTime.UtcNow);

                    if (storeResult.IsValid && storeResult.IsPremium)
                    {
                        Logger.Log("Windows Store license is valid. Activating premium.");
                        string currentEmail = null;
                        // The email to keep comes from settings first, then from the stored
                        // license, so a Store activation does not erase an email already linked.
                        try { currentEmail = settingsManager.LoadSettings().LicenseEmail; } catch { }
                        if (string.IsNullOrEmpty(currentEmail))
                        {
                            currentEmail = GetLicenseInformation().LicenseEmail;
                        }

                        // Prevent far-future expiry overwrites by preserving the existing registry expiry.
                        DateTime? existingExpiry = null;
                        var currentInfo = GetLicenseInformation();
                        if (currentInfo.IsPremium && currentInfo.ExpiryDate.HasValue)
                        {
                            existingExpiry = currentInfo.ExpiryDate.Value;
                        }

                        // Example: a Store add-on with no expiry gets now + 100 years from
                        // CheckWindowsStoreLicense, so its year is above 2090. If the registry
                        // already holds a premium expiry before 2090, that expiry is written
                        // instead, and the far-future one never overwrites it.
                        if (DateTime.TryParse(storeResult.ExpiryDateStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime storeDt))
                        {
                            if (storeDt.Year > 2090 && existingExpiry.HasValue)
                            {
                                if (existingExpiry.Value.Year < 2090)
                                {
                                    Logger.Log($"Preserving registry expiry date '{existingExpiry.Value:O}' instead of far-future incoming expiry '{storeDt:O}'");
                                    storeResult.ExpiryDateStr = existingExpiry.Value.ToString("O", CultureInfo.InvariantCulture);
                                }
                            }
                        }

                        // Passing null for the serial key makes SaveLicenseToRegistry delete any
                        // stored serial key value.
                        SaveLicenseToRegistry(storeResult, null, string.IsNullOrEmpty(currentEmail) ? null : currentEmail);
                        ClearCache();
                        return (true, storeResult.ExpiryDateStr, "Licensed via Windows Store");
                    }
                    
                    // A failed Store check does not touch the registry. Without credentials, the
                    // method ends below with the free-tier result even if an older license is
                    // still stored.
                    Logger.Log($"Windows Store license check result: {storeResult.Message}");
                }
                else if (cachedInfo.IsActive && cachedInfo.Source == "WindowsStore")
                {
                    Logger.Log("Using cached Windows Store license.");
                    return (true, cachedInfo.ExpiryDate?.ToString("O", CultureInfo.InvariantCulture), "Windows Store license active (cached)");
                }

                // 3. Server Serial Key Validation
                if (!string.IsNullOrEmpty(serialKey) && !string.IsNullOrEmpty(licenseEmail))
                {
                    // The 24-hour shortcut applies only to unforced calls and only to an active
                    // server-sourced license. In every other case the server is contacted.
                    if (!forceValidation)
                    {
                        // Check local state if validation occurred recently
                        DateTime lastCheck = GetLastCheckDateTime();
                        if ((DateTime.UtcNow - lastCheck).TotalHours < 24)
                        {
                            cachedInfo = GetLicenseInformation();
                            if (cachedInfo.IsActive && cachedInfo.Source == "Server")
                            {
                                Logger.Log("Using cached server license state (within 24 hours).");
                                return (cachedInfo.IsActive, cachedInfo.ExpiryDate?.ToString("O", CultureInfo.InvariantCulture), "Using cached license state.");
                            }
                        }
                    }

                    // 3.1 Immediate Offline Check
                    if (!NetworkInterface.GetIsNetworkAvailable())
                    {
                        Logger.Log("Network unavailable. Skipping server validation.");
                        cachedInfo = GetLicenseInformation();
                        if (IsOfflinePremiumValid(cachedInfo, out string msg))
                        {
                            Logger.Log($"Offline: granting premium. Reason: {msg}");
                            return (true, cachedInfo.ExpiryDate?.ToString("O", CultureInfo.InvariantCulture), msg);
                        }

                        // msg is non-null only when the grace period has run out. For other
                        // denials, forced and unforced calls return different default texts.
                        if (forceValidation)
                        {
                            return (false, null, msg ?? "Looks like internet is not working. Please try connecting to internet & try again.");
                        }
                        return (false, null, msg ?? "Network unavailable.");
                    }

                    Logger.Log("Validating with server...");
                    var serverResult = await ValidateSerialKeyWithServer(serialKey, licenseEmail);

                    if (serverResult.IsValid && serverResult.IsPremium)
                    {
                        Logger.Log("Server validation successful. Activating premium.");
                        // Order matters: the license is saved, then the server-check time is
                        // written, then ClearCache runs so later reads see the new values.
                        SaveLicenseToRegistry(serverResult, serialKey, licenseEmail);
                        SetLastCheckDateTime(DateTime.UtcNow);
                        ClearCache();
                        return (true, serverResult.ExpiryDateStr, serverResult.Message);
                    }
                    else
                    {
                        Logger.Log("Server validation failed: " + serverResult.Message);
                        
                        // EVALUATE TRANSIENT NETWORK/SERVER ERRORS (DNS, SSL/TLS, timeout, 5xx) => Use offline grace logic
                        string errorMsg = serverResult.Message;
                        
                        // Classifies failures by substrings of the messages
                        // ValidateSerialKeyWithServer builds: "Network error: ...", "Validation
                        // timed out...", "Server unreachable...", "Empty response from server",
                        // "Invalid response format from server" and "Server returned HTTP 5xx".
                        // Messages from its generic handler ("Validation error: ...") match none
                        // of these and take the rejection path below.
                        bool isTransientError = errorMsg.Contains("Network error") || 
                                              errorMsg.Contains("timed out") || 
                                              errorMsg.Contains("unreachable") || 
                                              errorMsg.Contains("Empty response") || 
                                              errorMsg.Contains("Invalid response format") ||
                                              errorMsg.Contains("HTTP 5");

                        if (isTransientError)
                        {
                            Logger.Log($"Transient server/network failure ('{errorMsg}'). Applying offline grace logic.");
                            cachedInfo = GetLicenseInformation();
                            // Transient failures reuse the offline rules, so a stored premium
                            // license stays usable up to GracePeriodDays past its expiry.
                            if (IsOfflinePremiumValid(cachedInfo, out string msg))
                            {
                                Logger.Log($"Grace granted. Reason: {msg}");
                                return (true, cachedInfo.ExpiryDate?.ToString("O", CultureInfo.InvariantCulture), msg);
                            }
                            
                            return (false, null, msg ?? "Something went wrong, please try again after some time.");
                        }
                        
                        // Explicit server rejection (e.g. HTTP 400 Bad Request, 404 Not Found, 403 Forbidden, or "License expired")
                        Logger.Log($"Explicit server rejection: '{errorMsg}'. Clearing premium license.");
                        // Any other failure removes every stored premium value. A server reply
                        // that is valid but not premium also lands here.
                        ClearPremiumLicense();
                        ClearCache();
                        return (false, null, serverResult.Message); // Show exactly "License expired" etc.
                    }
                }

                // Reached without credentials when the Store step did not grant premium, or when
                // the Store check was skipped and no active Store license was cached.
                Logger.Log("No valid premium license found. User is on free tier.");
                return (false, null, "No active premium license found.");
            }
            catch (Exception ex)
            {
                Logger.Log($"CheckAndValidateLicenseAsync error: {ex}");
                return (false, null, "Something went wrong, please try again after some time.");
            }
            finally
            {
                // Released in finally, so an exception in any step cannot leave later validations
                // waiting forever.
                _validationAsyncLock.Release();
            }
        }

        /// <summary>
        /// Writes every premium field, then the HMAC over exactly the values just written. It then
        /// removes the trial values and copies the expiry into the settings. It does not catch
        /// exceptions and does not clear the cache; callers run ClearCache afterwards.
        /// </summary>
        internal static void SaveLicenseToRegistry(LicenseValidationResult validationResult, string serialKey, string licenseEmail)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryBasePath))
            {
                string source    = validationResult.Source;
                string activDate = validationResult.ActivationDateStr;
                string expDate   = validationResult.ExpiryDateStr;

                // For example, entitlements ["a","b"] are stored as "a,b". A null or empty array
                // is stored as "".
                string pluginsCsv = (validationResult.PluginEntitlements != null && validationResult.PluginEntitlements.Length > 0)
                    ? string.Join(",", validationResult.PluginEntitlements)
                    : "";

                // When a Windows Store result carries no plugin entitlements, preserve the
                // previously-saved ones so they are not wiped during the HMAC recompute.
                if (string.IsNullOrEmpty(pluginsCsv) && source == "WindowsStore")
                {
                    try
                    {
                        var existing = key.GetValue(KeyPluginEntitlements) as string;
                        if (!string.IsNullOrEmpty(existing))
                        {
                            var existingDecrypted = EncryptionHelper.DecryptText(existing);
                            if (!string.IsNullOrEmpty(existingDecrypted))
                            {
                                pluginsCsv = existingDecrypted;
                            }
                        }
                    }
                    catch { }
                }

                // Stored as the encryption of true.ToString(). The HMAC below signs the literal
                // "True", which is the same text.
                key.SetValue(KeyPremiumActive, EncryptionHelper.EncryptText(true.ToString()));
                key.SetValue(KeyLicenseSource, EncryptionHelper.EncryptText(source));

                // Empty fields are deleted rather than stored, so GetLicenseInformation reads them
                // as null. ComputeRegistryHmac maps null and "" alike, so the signature below
                // still matches.
                if (!string.IsNullOrEmpty(activDate)) key.SetValue(KeyPremiumStart, EncryptionHelper.EncryptText(activDate));
                else key.DeleteValue(KeyPremiumStart, false);

                if (!string.IsNullOrEmpty(expDate)) key.SetValue(KeyPremiumExpiry, EncryptionHelper.EncryptText(expDate));
                else key.DeleteValue(KeyPremiumExpiry, false);

                if (!string.IsNullOrEmpty(serialKey)) key.SetValue(KeyLicenseKey, EncryptionHelper.EncryptText(serialKey));
                else key.DeleteValue(KeyLicenseKey, false);

                if (!string.IsNullOrEmpty(licenseEmail)) key.SetValue(KeyLicenseEmail, EncryptionHelper.EncryptText(licenseEmail));
                else key.DeleteValue(KeyLicenseEmail, false);

                // Save plugin entitlements as a comma separated list
                key.SetValue(KeyPluginEntitlements, EncryptionHelper.EncryptText(pluginsCsv));

                // Compute and store HMAC over all value fields so tampering can be detected.
                string hmac = ComputeRegistryHmac("True", source, serialKey, licenseEmail, activDate, expDate, pluginsCsv);
                // The HMAC is written last, after every field it covers.
                key.SetValue(KeyLicenseHmac, hmac);

                // Only the trial dates and flag are removed. The consumed flag and HWID stay, so
                // HasTrialBeenUsed remains true.
                key.DeleteValue(KeyTrialStart, false);
                key.DeleteValue(KeyTrialExpiry, false);
                key.DeleteValue(KeyTrialActive, false);

                AppSettings settings = settingsManager.LoadSettings();
                // The settings expiry is only overwritten when a new expiry exists; an empty
                // expiry leaves the old setting as it was.
                if (!string.IsNullOrEmpty(expDate))
                {
                    settings.ExpiryDate = expDate;
                    settingsManager.SaveSettings(settings);
                }
                // GetLicenseEmail and GetSerialKey read through GetLicenseInformation, so they
                // return whatever is cached at this moment. Callers clear the cache only after
                // this method returns.
                SettingsWriter.Write(settings, source, true, expDate, GetLicenseEmail(), GetSerialKey());
            }
        }

        /// <summary>
        /// Removes every premium value, including the HMAC and the plugin list. Trial values, check
        /// timestamps and quotas are kept. It does not clear the cache; callers call ClearCache
        /// themselves.
        /// </summary>
        internal static void ClearPremiumLicense()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryBasePath))
            {
                key.DeleteValue(KeyPremiumActive, false);
                key.DeleteValue(KeyPremiumStart, false);
                key.DeleteValue(KeyPremiumExpiry, false);
                key.DeleteValue(KeyLicenseKey, false);
                key.DeleteValue(KeyLicenseEmail, false);
                key.DeleteValue(KeyLicenseSource, false);
                key.DeleteValue(KeyLicenseHmac, false);
                key.DeleteValue(KeyPluginEntitlements, false);
            }
        }

        // ─── PLUGIN ENTITLEMENT HELPERS ─────────────────────────────────

        public static string[] GetPluginEntitlements()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
                {
                    if (key == null) return Array.Empty<string>();
                    var encrypted = key.GetValue(KeyPluginEntitlements) as string;
                    if (string.IsNullOrEmpty(encrypted)) return Array.Empty<string>();

                    string decrypted = EncryptionHelper.DecryptText(encrypted);
                    if (string.IsNullOrEmpty(decrypted)) return Array.Empty<string>();

                    return decrypted.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[LicenseManager] GetPluginEntitlements failed: {ex.Message}");
                return Array.Empty<string>();
            }
        }

        public static bool IsPluginEntitledViaRegistry(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId)) return false;
            var entitlements = GetPluginEntitlements();
            // Both sides are trimmed and compared case-insensitively, so " B" in the list matches
            // plugin id "b".
            return Array.Exists(entitlements, e => string.Equals(e.Trim(), pluginId.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only an active license whose source is exactly "WindowsStore" can qualify. The add-on
        /// licenses are then read from the app license through GetResults, and any exception gives
        /// false.
        /// </summary>
        public static bool IsBusinessPlanActive()
        {
            var info = GetLicenseInformation();
            if (!info.IsActive || info.Source != "WindowsStore") return false;

            try
            {
                var store = StoreContext.GetDefault();
                if (store == null) return false;
                var license = store.GetAppLicenseAsync().GetResults();
                if (license == null) return false;

                foreach (var id in BusinessPlanProductIds)
                {
                    if (license.AddOnLicenses.TryGetValue(id, out var addOn) && addOn != null && addOn.IsActive)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Grants the plugin through the first match, in order: the business plan, two plugin ids
        /// bundled with an active Store premium license, the stored entitlement list, the plugin's
        /// own Store add-on license, and finally the Store user collection of durable products.
        /// </summary>
        public static async Task<bool> IsPluginEntitledAsync(string pluginId, string storeAddonId)
        {
            if (string.IsNullOrEmpty(pluginId)) return false;

            // Business plan includes all plugins
            if (IsBusinessPlanActive())
            {
                Logger.Log($"[PluginLicense] '{pluginId}' entitled via Business Plan (all plugins included).");
                return true;
            }

            // Store licensees with an active premium license get the telegram and discord plugins
            if (IsStoreLicense())
            {
                // These two ids are compared case-insensitively and are granted only when the
                // Store license is also active.
                if (string.Equals(pluginId, "telegram", StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(pluginId, "discord", StringComparison.OrdinalIgnoreCase))
                {
                    if (IsPremiumActive())
                    {
                        Logger.Log($"[PluginLicense] '{pluginId}' entitled via Windows Store Personal/Business Plan.");
                        return true;
                    }
                }
            }

            // Entitlements stored in the registry (EXE purchase path)
            if (IsPluginEntitledViaRegistry(pluginId))
            {
                Logger.Log($"[PluginLicense] '{pluginId}' entitled via registry (EXE path).");
                return true;
            }

            // Real-time Store API check for individually purchased add-ons
            if (!string.IsNullOrEmpty(storeAddonId))
            {
                try
                {
                    var context = StoreContext.GetDefault();
                    if (context != null)
                    {
                        var license = await context.GetAppLicenseAsync();
                        if (license != null && license.AddOnLicenses.TryGetValue(storeAddonId, out var existingLicense) && existingLicense != null && existingLicense.IsActive)
                        {
                            Logger.Log($"[PluginLicense] '{pluginId}' entitled via Store add-on '{storeAddonId}'.");
                            return true;
                        }

                        // Second chance for an add-on missing from the local license. It needs no
                        // extended error, a product entry with this id, and IsInUserCollection
                        // true.
                        var result = await context.GetUserCollectionAsync(new[] { "Durable" });
                        if (result.ExtendedError == null && result.Products != null && result.Products.TryGetValue(storeAddonId, out var product))
                        {
                            if (product.IsInUserCollection)
                            {
                                Logger.Log($"[PluginLicense] '{pluginId}' entitled via Store UserCollection.");
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"[PluginLicense] Store check for '{pluginId}' failed: {ex.Message}");
                }
            }

            Logger.Log($"[PluginLicense] '{pluginId}' not entitled.");
            return false;
        }

        /// <summary>
        /// Opens the Store purchase dialog for one add-on. It returns true for Succeeded or
        /// AlreadyPurchased. It does not save entitlements or clear caches, so callers must
        /// revalidate to see the purchase.
        /// </summary>
        public static async Task<bool> RequestPluginPurchaseAsync(string storeAddonId, System.Windows.Forms.IWin32Window owner = null)
        {
            if (string.IsNullOrEmpty(storeAddonId)) return false;
            try
            {
                var context = StoreContext.GetDefault();
                if (context == null) return false;

                // Initialize StoreContext with a window handle when running as a WinForms desktop app
                IntPtr handle = IntPtr.Zero;
                if (owner != null)
                {
                    handle = owner.Handle;
                }
                else if (System.Windows.Forms.Application.OpenForms.Count > 0)
                {
                    // Fallback to the first open form
                    handle = System.Windows.Forms.Application.OpenForms[0].Handle;
                }

                if (handle != IntPtr.Zero)
                {
                    Logger.Log($"[PluginLicense] Initializing StoreContext with handle: {handle}");
                    ((IInitializeWithWindow)(object)context).Initialize(handle);
                }

                var result = await context.RequestPurchaseAsync(storeAddonId);
                return result.Status == StorePurchaseStatus.Succeeded || result.Status == StorePurchaseStatus.AlreadyPurchased;
            }
            catch (Exception ex)
            {
                Logger.Log($"[PluginLicense] RequestPurchase for '{storeAddonId}' failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clears the serial key and email from both the settings and the registry. Each store is
        /// handled in its own try, so a failure in one does not stop the other. The cache is
        /// cleared at the end either way.
        /// </summary>
        public static void ClearServerCredentials()
        {
            try
            {
                var settings = settingsManager.LoadSettings();
                settings.SerialKey = string.Empty;
                settings.LicenseEmail = string.Empty;
                settingsManager.SaveSettings(settings);
            }
            catch (Exception ex)
            {
                Logger.Log($"[LicenseManager] ClearServerCredentials settings: {ex.Message}");
            }

            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryBasePath))
                {
                    key?.DeleteValue(KeyLicenseKey, false);
                    key?.DeleteValue(KeyLicenseEmail, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[LicenseManager] ClearServerCredentials registry: {ex.Message}");
            }

            ClearCache();
        }

        /// <summary>
        /// Passing false erases the stored premium license. Passing true writes nothing and only
        /// resets the caches.
        /// </summary>
        public static void SetPremiumActive(bool active)
        {
            if (!active)
            {
                ClearPremiumLicense();
            }
            ClearCache();
        }

        /// <summary>
        /// Asks the Store for the app license, then looks for an allowed add-on in the local
        /// license and, failing that, in the user's durable collection. It returns Source
        /// "WindowsStore" in every case. Dates are filled only on success, and each expected
        /// exception type becomes its own message.
        /// </summary>
        internal static async Task<LicenseValidationResult> CheckWindowsStoreLicense()
        {
            var result = new LicenseValidationResult
            {
                IsValid = false,
                IsPremium = false,
                Source = "WindowsStore",
                Message = "Not running in Store context"
            };

            try
            {
                DateTime? expiryDate = null;

                // Check if running in MSIX container
                var storeContext = StoreContext.GetDefault();
                if (storeContext == null)
                {
                    result.Message = "Store context not available (not running as MSIX package)";
                    Logger.Log("Store context is null - app not running as MSIX package");
                    return result;
                }

                StoreAppLicense appLicense = await storeContext.GetAppLicenseAsync();

                // An inactive or missing app license ends the check before any add-on is examined.
                if (appLicense == null || !appLicense.IsActive)
                {
                    result.Message = "No active Store license found";
                    Logger.Log("Store license check: No active license");
                    return result;
                }

                Logger.Log($"Store license found - IsActive: {appLicense.IsActive}, IsTrial: {appLicense.IsTrial}");

                // FIRST: Check add-on licenses for the premium upgrade in the local license
                if (AllowedStoreProductIds != null && AllowedStoreProductIds.Length > 0)
                {
                    foreach (string storeId in AllowedStoreProductIds)
                    {
                        if (appLicense.AddOnLicenses.TryGetValue(storeId, out StoreLicense productLicense))
                        {
                            if (productLicense != null && productLicense.IsActive)
                            {
                                result.IsValid = true;
                                result.IsPremium = true;
                                result.Message = "Premium unlocked via Microsoft Store In-App Purchase";
                                Logger.Log($"Premium add-on '{storeId}' is active");

                                var expiration = productLicense.ExpirationDate;
                                // An expiration year of 9999 or later is treated as no expiry,
                                // which the date step below turns into now + 100 years.
                                if (expiration.Year >= 9999)
                                {
                                    expiryDate = null; // Standard 9999 value, skip
                                }
                                else
                                {
                                    expiryDate = expiration.UtcDateTime;
                                }
                                break;
                            }
                            else
                            {
                                Logger.Log($"Premium add-on '{storeId}' found but not active");
                            }
                        }
                        else
                        {
                            Logger.Log($"Premium add-on '{storeId}' not found in local license");
                        }
                    }
                }

                // SECOND: If not found locally, query the user's collection directly from the Store.
                if (!result.IsPremium && AllowedStoreProductIds != null && AllowedStoreProductIds.Length > 0)
                {
                    Logger.Log("Not found in local cache. Querying UserCollection directly from Store...");
                    var userCollectionResult = await storeContext.GetUserCollectionAsync(new[] { "Durable" });
                    if (userCollectionResult.ExtendedError == null && userCollectionResult.Products != null)
                    {
                        foreach (string storeId in AllowedStoreProductIds)
                        {
                            if (userCollectionResult.Products.TryGetValue(storeId, out var product))
                            {
                                if (product.IsInUserCollection)
                                {
                                    result.IsValid = true;
                                    result.IsPremium = true;
                                    result.Message = "Premium unlocked via Microsoft Store (User Collection)";
                                    Logger.Log($"Premium add-on '{storeId}' found active in UserCollection.");
                                    break;
                                }
                                else
                                {
                                    Logger.Log($"Premium add-on '{storeId}' found in cloud, but IsInUserCollection = false (not actively owned).");
                                }
                            }
                            else
                            {
                                Logger.Log($"Product '{storeId}' not found in cloud UserCollection.");
                            }
                        }
                    }
                    else if (userCollectionResult.ExtendedError != null)
                    {
                        Logger.Log($"GetUserCollectionAsync error: {userCollectionResult.ExtendedError.Message}");
                    }
                }

                // No premium add-on and the app license is a trial
                if (!result.IsPremium && appLicense.IsTrial)
                {
                    result.Message = "Free/trial version from Store";
                    Logger.Log("Store trial version detected");
                }

                // Activation is stamped as the current check time, not the purchase time. With no
                // expiry, now.AddYears(100) lands past year 2090, which triggers the preservation
                // rule in CheckAndValidateLicenseAsync.
                if (result.IsValid && result.IsPremium)
                {
                    DateTime now = DateTime.UtcNow;
                    result.ActivationDateStr = now.ToString("O", CultureInfo.InvariantCulture);

                    if (expiryDate.HasValue)
                    {
                        result.ExpiryDateStr = expiryDate.Value.ToString("O", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        result.ExpiryDateStr = now.AddYears(100).ToString("O", CultureInfo.InvariantCulture);
                    }
                }

                // Release references to the Store objects
                storeContext = null;
                appLicense = null;
            }
            catch (UnauthorizedAccessException uae)
            {
                // This happens when running outside MSIX container (e.g., debugging, EXE only)
                result.Message = "Store not available (running outside MSIX container)";
                Logger.Log($"Store license check - UnauthorizedAccessException (normal in debug): {uae.Message}");
            }
            catch (TypeLoadException tle)
            {
                // This can happen on older Windows versions
                result.Message = "Windows Store APIs not available on this system";
                Logger.Log($"Store license check - TypeLoadException: {tle.Message}");
            }
            catch (Exception ex)
            {
                result.Message = $"Store check error: {ex.GetType().Name}";
                Logger.Log($"Store license check exception: {ex}");
            }

            return result;
        }

        /// <summary>
        /// Reads locally-stored unsynced usage deltas
        /// </summary>
        private static async Task<Dictionary<string, int>> ReadUnsyncedDeltasFromRegistry()
        {
            var localDeltas = new Dictionary<string, int>();
            try
            {
                // Uses only the part after the last backslash of the Windows account name, so a
                // domain account and a local account with the same short name share a path.
                string username = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
                string basePath = RegistryUsageBase + @"\" + username + @"\ChannelUsage";

                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (RegistryKey baseKey = hklm.OpenSubKey(basePath, false))
                    {
                        if (baseKey == null) return localDeltas;
                        foreach (var subKeyName in baseKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = baseKey.OpenSubKey(subKeyName, false))
                            {
                                if (subKey == null) continue;
                                object valObj = subKey.GetValue("UnsyncedCount");
                                if (valObj == null) continue;

                                // A value that is not a 32-bit integer makes this cast throw. The
                                // outer catch then stops the whole scan and returns only the
                                // entries read before it.
                                int unsynced = (int)valObj;
                                if (unsynced > 0)
                                {
                                    // Subkey names encode ':' as '_', so subkey "a_b" becomes
                                    // channel key "a:b". Every underscore is converted, including
                                    // any that were meant literally.
                                    string channelKey = subKeyName.Replace('_', ':');
                                    localDeltas[channelKey] = unsynced;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[DeltaSync] ReadUnsyncedDeltasFromRegistry failed: {ex.Message}");
            }
            return localDeltas;
        }

        /// <summary>
        /// Background worker that retries sync (5→15→30→60→120s intervals), commits acked deltas over Named Pipe,
        /// and pushes channel quotas over the pipe.
        /// </summary>
        private static async Task DeltaSyncWorkerAsync(string serialKey, string email, Dictionary<string, int> validationQuotas)
        {
            // A zero timeout makes this a try-lock: if another worker already runs, this one
            // returns immediately without syncing.
            if (!await _deltaSyncLock.WaitAsync(0)) return;

            try
            {
                Dictionary<string, int> quotasToSet = validationQuotas ?? new Dictionary<string, int>();
                // The delay comes before every attempt, including the first. Attempts therefore
                // start about 5, 20, 50, 110 and 230 seconds after launch.
                int[] waitTimes = { 5, 15, 30, 60, 120 };
                foreach (int waitSec in waitTimes)
                {
                    await Task.Delay(waitSec * 1000).ConfigureAwait(false);
                    try
                    {
                        var deltas = await ReadUnsyncedDeltasFromRegistry().ConfigureAwait(false);
                        if (deltas.Count > 0)
                        {
                            var syncResult = await PostDeltasToServerAsync(serialKey, email, deltas).ConfigureAwait(false);
                            bool success = syncResult.Item1;
                            var serverQuotas = syncResult.Item2;

                            if (success)
                            {
                                // Server quotas replace the ones from validation only when
                                // non-empty; otherwise the validation quotas are pushed.
                                if (serverQuotas != null && serverQuotas.Count > 0)
                                    quotasToSet = serverQuotas;

                                // A missing or wrong acknowledgement is not retried. The attempt
                                // still goes on to the quota push and returns.
                                bool ackOk = await SendPipeCommandAsync("COMMIT_SYNCED_DELTAS:" + JsonConvert.SerializeObject(deltas), "COMMIT_OK", 3000).ConfigureAwait(false);
                                if (ackOk)
                                {
                                    Logger.Log("[DeltaSync] Committed deltas: " + JsonConvert.SerializeObject(deltas));
                                }
                            }
                            else
                            {
                                Logger.Log($"[DeltaSync] POST failed (wait={waitSec}s). Will retry.");
                                // Skips the quota push and moves on to the next delay. Only a
                                // failed POST or an exception leads to a retry.
                                continue;
                            }
                        }
                        else
                        {
                            Logger.Log("[DeltaSync] No unsynced deltas in registry.");
                        }

                        // Quotas are pushed even when there were no deltas to send. The pipe reply
                        // is not checked.
                        if (quotasToSet.Count > 0)
                        {
                            await SendPipeCommandAsync("SET_CHANNEL_QUOTAS:" + JsonConvert.SerializeObject(quotasToSet), "QUOTAS_SET", 3000).ConfigureAwait(false);
                        }
                        // Returns after the first attempt that gets this far, so later delays are
                        // never used.
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[DeltaSync] Attempt failed (wait={waitSec}s): {ex.Message}");
                    }
                }
                Logger.Log("[DeltaSync] All retries exhausted. Will retry on next app startup.");
            }
            finally
            {
                _deltaSyncLock.Release();
            }
        }

        /// <summary>
        /// Sends encrypted unsynced deltas to the licensing server's usage sync endpoint
        /// </summary>
        private static async Task<(bool success, Dictionary<string, int> quotas)> PostDeltasToServerAsync(string serialKey, string email, Dictionary<string, int> deltas)
        {
            try
            {
                string machineName = Environment.MachineName;
                var requestKvPairs = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("key", WireEncrypt(serialKey, machineName)),
                    new KeyValuePair<string, string>("email", WireEncrypt(email, machineName)),
                    new KeyValuePair<string, string>("machine", machineName),
                    new KeyValuePair<string, string>("usage_deltas", WireEncrypt(JsonConvert.SerializeObject(deltas), machineName))
                });

                var response = await LicenseHttpClient.Instance.PostAsync("service-sync-usage-stats.php", requestKvPairs).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Log($"[DeltaSync] Server returned {(int)response.StatusCode}");
                    return (false, null);
                }

                var jsonResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var resultObj = JsonConvert.DeserializeObject<dynamic>(jsonResult);

                // Only a JSON status of exactly "ok" counts as success, whatever the HTTP status.
                if (resultObj?.status != "ok")
                {
                    return (false, null);
                }

                Dictionary<string, int> newQuotas = null;
                if (resultObj.channel_quotas != null)
                {
                    newQuotas = resultObj.channel_quotas.ToObject<Dictionary<string, int>>();
                    // A null conversion keeps the previous cache. The cache is persisted in both
                    // cases.
                    CachedChannelQuotas = newQuotas ?? CachedChannelQuotas;
                    SaveQuotaToRegistry();
                }

                Logger.Log("[DeltaSync] POST succeeded. Quotas: " + JsonConvert.SerializeObject(newQuotas));
                return (true, newQuotas);
            }
            catch (Exception ex)
            {
                Logger.Log($"[DeltaSync] PostDeltasToServerAsync failed: {ex.Message}");
                return (false, null);
            }
        }

        /// <summary>
        /// Sends one line and reads one line back over a per-user pipe. The user part of the pipe
        /// name has every character other than letters, digits, underscore and hyphen replaced, so
        /// "first.last" becomes GardeVioPipe_first_last.
        /// </summary>
        private static async Task<bool> SendPipeCommandAsync(string command, string expectedAck, int timeoutMs = 3000)
        {
            try
            {
                string user = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
                string safeUserName = Regex.Replace(user, @"[^\w-]", "_");
                string pipeName = $"GardeVioPipe_{safeUserName}";
                using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous))
                {
                    // ConnectAsync throws when the timeout passes without a server. The catch
                    // below turns that into false.
                    await pipe.ConnectAsync(timeoutMs).ConfigureAwait(false);
                    if (!pipe.IsConnected) return false;

                    var writer = new System.IO.StreamWriter(pipe) { AutoFlush = true };
                    using (writer)
                    using (var reader = new System.IO.StreamReader(pipe))
                    {
                        await writer.WriteLineAsync(command).ConfigureAwait(false);
                        string ack = await reader.ReadLineAsync().ConfigureAwait(false);
                        // A null reply (the other side closed the pipe) or one that does not start
                        // with the expected text gives false.
                        return ack != null && ack.StartsWith(expectedAck);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[DeltaSync] SendPipeCommandAsync failed: {ex.Message}");
                return false;
            }
        }

        private static async Task CommitSyncedDeltasAsync(Dictionary<string, int> deltas)
        {
            if (deltas == null || deltas.Count == 0) return;
            await SendPipeCommandAsync("COMMIT_SYNCED_DELTAS:" + JsonConvert.SerializeObject(deltas), "COMMIT_OK", 3000).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the encrypted serial key, email and fingerprint to the licensing server, retrying
        /// once on timeout or network error. It parses the JSON reply into a result with Source
        /// "Server". On a valid reply it also refreshes the quota caches and starts the delta sync
        /// worker. Its failure messages are matched by text in CheckAndValidateLicenseAsync.
        /// </summary>
        internal static async Task<LicenseValidationResult> ValidateSerialKeyWithServer(string serialKey, string email)
        {
            LicenseValidationResult result = new LicenseValidationResult { Source = "Server" };

            try
            {
                string hwid        = GetHardwareFingerprint();
                string machine     = Environment.MachineName;
                // Always an empty dictionary here, so this request carries no usage deltas.
                string usageDeltas = JsonConvert.SerializeObject(new Dictionary<string, int>());

                // Each sensitive field is AES-256-CBC encrypted with a PBKDF2-derived key
                // before transmission.
                string key       = WireEncrypt(serialKey,   machine);
                string emailEnc  = WireEncrypt(email,       machine);
                string hwidEnc   = WireEncrypt(hwid,        machine);
                string deltasEnc = WireEncrypt(usageDeltas, machine);

                Logger.Log($"Validation URL: {LicenseHttpClient.Instance.BaseAddress}license-activator.php, machine={machine}, usageDeltas={usageDeltas}");

                HttpResponseMessage httpResponse = null;
                // A timeout or network error on attempt 1 waits 2 seconds and tries again. The
                // same errors on attempt 2 are not filtered and reach the outer catch blocks,
                // which produce the "timed out" and "Network error" messages.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    // A new content object is built for each attempt instead of reusing the one
                    // from the failed send.
                    var requestKvPairs = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("key",          key),
                        new KeyValuePair<string, string>("email",        emailEnc),
                        new KeyValuePair<string, string>("machine",      machine),
                        new KeyValuePair<string, string>("hwid",         hwidEnc),
                        new KeyValuePair<string, string>("usage_deltas", deltasEnc)
                    });

                    try
                    {
                        httpResponse = await LicenseHttpClient.Instance.PostAsync("license-activator.php", requestKvPairs).ConfigureAwait(false);
                        break;
                    }
                    catch (TaskCanceledException) when (attempt == 1)
                    {
                        Logger.Log("License validation timed out on attempt 1, retrying in 2s...");
                        await Task.Delay(2000).ConfigureAwait(false);
                    }
                    catch (HttpRequestException) when (attempt == 1)
                    {
                        Logger.Log("Network error on attempt 1, retrying in 2s...");
                        await Task.Delay(2000).ConfigureAwait(false);
                    }
                }

                if (httpResponse == null)
                {
                    result.IsValid = false;
                    result.Message = "Server unreachable. Check your internet connection and try again.";
                    Logger.Log("Both validation attempts failed; server unreachable.");
                    return result;
                }

                // 400, 404 and 403 replies still have their bodies parsed, because the server's
                // own message is shown for them. Any other non-success status gives "Server
                // returned HTTP n", which contains "HTTP 5" for 5xx codes.
                if (!httpResponse.IsSuccessStatusCode &&
                    httpResponse.StatusCode != HttpStatusCode.BadRequest &&
                    httpResponse.StatusCode != HttpStatusCode.NotFound &&
                    httpResponse.StatusCode != HttpStatusCode.Forbidden)
                {
                    result.IsValid = false;
                    result.Message = $"Server returned HTTP {(int)httpResponse.StatusCode}. Try again later.";
                    Logger.Log($"Unexpected HTTP status: {(int)httpResponse.StatusCode} {httpResponse.StatusCode}");
                    return result;
                }

                string jsonResult = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Log($"Validation response: '{jsonResult}'");

                if (string.IsNullOrWhiteSpace(jsonResult))
                {
                    result.IsValid = false;
                    result.Message = "Empty response from server";
                    Logger.Log("Server returned empty response");
                    return result;
                }

                try
                {
                    dynamic resultObj = JsonConvert.DeserializeObject(jsonResult);

                    if (resultObj?.status == "valid")
                    {
                        result.IsValid           = true;
                        // Premium needs is_premium to equal true. A missing field or false gives a
                        // valid but non-premium result, which CheckAndValidateLicenseAsync treats
                        // as a rejection.
                        result.IsPremium         = resultObj.is_premium == true;
                        result.ActivationDateStr = resultObj.activation_date;
                        result.ExpiryDateStr     = resultObj.expiry_date;
                        result.Message           = resultObj.message ?? "License validated successfully";

                        try
                        {
                            if (resultObj.plugins != null)
                            {
                                var list = new System.Collections.Generic.List<string>();
                                // Each element is cast to string. Any failure in this block resets
                                // the list to empty rather than keeping part of it.
                                foreach (var p in resultObj.plugins)
                                {
                                    list.Add((string)p);
                                }
                                result.PluginEntitlements = list.ToArray();
                                Logger.Log($"Plugin entitlements from server: [{string.Join(", ", result.PluginEntitlements)}]");
                            }
                            else
                            {
                                result.PluginEntitlements = Array.Empty<string>();
                            }
                        }
                        catch
                        {
                            result.PluginEntitlements = Array.Empty<string>();
                        }

                        // Parse explicit WhatsApp and Push remaining monthly quota fields from server
                        try
                        {
                            if (resultObj.whatsapp_remaining_quota != null)
                            {
                                result.WhatsAppRemainingQuota = (int)resultObj.whatsapp_remaining_quota;
                                CachedWhatsAppRemainingQuota = result.WhatsAppRemainingQuota;
                            }
                            if (resultObj.push_remaining_quota != null)
                            {
                                result.PushRemainingQuota = (int)resultObj.push_remaining_quota;
                                CachedPushRemainingQuota = result.PushRemainingQuota;
                            }
                            if (resultObj.channel_quotas != null)
                            {
                                result.ChannelQuotas = resultObj.channel_quotas.ToObject<Dictionary<string, int>>()
                                    ?? new Dictionary<string, int>();
                                CachedChannelQuotas = result.ChannelQuotas;
                            }
                            Logger.Log($"Quota from server: WhatsApp={result.WhatsAppRemainingQuota}, Push={result.PushRemainingQuota}");
                            SaveQuotaToRegistry();
                        }
                        catch { }

                        // Launch background delta sync task
                        _ = Task.Run(() => DeltaSyncWorkerAsync(serialKey, email, result.ChannelQuotas));

                        Logger.Log($"License validated: Premium={result.IsPremium}, Expiry={result.ExpiryDateStr}");
                    }
                    else
                    {
                        result.IsValid = false;
                        // A reply with any status other than "valid" shows the server's message,
                        // or "Invalid license" when it has none.
                        result.Message = resultObj?.message ?? "Invalid license";
                        Logger.Log($"License validation failed: {result.Message}");
                    }
                }
                catch (JsonException jsonEx)
                {
                    // Only JSON parse errors map here. Other exceptions from the dynamic access
                    // above go to the general catch with a "Validation error" message.
                    result.IsValid = false;
                    result.Message = "Invalid response format from server";
                    Logger.Log($"JSON parsing error: {jsonEx.Message}. Response: {jsonResult}");
                }
            }
            catch (TaskCanceledException ex)
            {
                Logger.Log($"License validation timed out after both attempts: {ex.Message}");
                result.IsValid = false;
                result.Message = "Validation timed out. Check your internet connection.";
            }
            catch (HttpRequestException ex)
            {
                Logger.Log($"Network error during validation: {ex.Message}");
                result.IsValid = false;
                result.Message = $"Network error: {ex.Message}";
            }
            catch (Exception ex)
            {
                Logger.Log($"Validation error: {ex}");
                result.IsValid = false;
                result.Message = $"Validation error: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Asks the server to start a trial for this email and machine, with one retry like
        /// ValidateSerialKeyWithServer. It writes nothing itself; the returned dates are the inputs
        /// ActivateTrial(string, DateTime, DateTime) takes.
        /// </summary>
        public static async Task<(bool success, string message, DateTime? trialStart, DateTime? trialExpiry)> ActivateTrialWithServerAsync(string email)
        {
            try
            {
                string hwid = GetHardwareFingerprint();
                string machine = Environment.MachineName;

                Logger.Log($"Trial activation URL: {LicenseHttpClient.Instance.BaseAddress}trial-activator.php, machine={machine}");

                HttpResponseMessage httpResponse = null;
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    var requestKvPairs = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("email", WireEncrypt(email, machine)),
                        new KeyValuePair<string, string>("machine", machine),
                        new KeyValuePair<string, string>("hwid", WireEncrypt(hwid, machine))
                    });

                    try
                    {
                        httpResponse = await LicenseHttpClient.Instance.PostAsync("trial-activator.php", requestKvPairs).ConfigureAwait(false);
                        break;
                    }
                    catch (TaskCanceledException) when (attempt == 1)
                    {
                        Logger.Log("Trial activation timed out on attempt 1, retrying in 2s...");
                        await Task.Delay(2000).ConfigureAwait(false);
                    }
                    catch (HttpRequestException) when (attempt == 1)
                    {
                        Logger.Log("Network error on trial activation attempt 1, retrying in 2s...");
                        await Task.Delay(2000).ConfigureAwait(false);
                    }
                }

                if (httpResponse == null)
                {
                    Logger.Log("Both trial activation attempts failed; server unreachable.");
                    return (false, "Server unreachable. Check your internet connection and try again.", null, null);
                }

                // The HTTP status is not checked; the body decides the result through its status
                // field.
                string jsonResult = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.Log($"Trial activation response: '{jsonResult}'");

                if (string.IsNullOrWhiteSpace(jsonResult))
                {
                    Logger.Log("Server returned empty response for trial activation");
                    return (false, "Empty response from server", null, null);
                }

                dynamic resultObj = JsonConvert.DeserializeObject(jsonResult);

                string status = resultObj?.status;
                string message = resultObj?.message ?? "Trial activation failed";

                if (status == "valid")
                {
                    string startStr = resultObj.trial_start;
                    string expiryStr = resultObj.trial_expiry;

                    DateTime? trialStartDt = null;
                    DateTime? trialExpiryDt = null;

                    // Parsed with the current culture and default styles, unlike the invariant
                    // round-trip parsing used for registry values. A date that cannot be parsed is
                    // returned as null while success stays true.
                    if (DateTime.TryParse(startStr, out DateTime parsedTrialStart))
                    {
                        trialStartDt = parsedTrialStart;
                    }

                    if (DateTime.TryParse(expiryStr, out DateTime parsedTrialExpiry))
                    {
                        trialExpiryDt = parsedTrialExpiry;
                    }

                    Logger.Log($"Trial server validated: Start={startStr}, Expiry={expiryStr}");
                    return (true, message, trialStartDt, trialExpiryDt);
                }
                else
                {
                    return (false, message, null, null);
                }
            }
            catch (TaskCanceledException ex)
            {
                Logger.Log($"Trial activation timed out after both attempts: {ex.Message}");
                return (false, "Trial activation request timed out. Please check your internet connection and try again.", null, null);
            }
            catch (HttpRequestException ex)
            {
                // Distinguishes no connectivity from an unreachable server, using NetworkMonitor,
                // for the message.
                Logger.Log($"Network error during trial activation: {ex.Message}");
                var network = new NetworkMonitor();
                if (!network.IsNetworkAvailable())
                {
                    return (false, "No active internet connection was detected. Please connect to the internet and try again.", null, null);
                }
                return (false, "Could not reach the licensing server. Please check your connection or try again later.", null, null);
            }
            catch (Exception ex)
            {
                Logger.Log($"ActivateTrialWithServerAsync error: {ex}");
                return (false, $"An error occurred while communicating with the licensing server: {ex.Message}", null, null);
            }
        }

        /// <summary>
        /// Requires the trial flag to be true, a matching fingerprint when one is stored, and an
        /// expiry that has not passed. The answer is cached until ClearCache, so a trial expiring
        /// during a session keeps reading as active.
        /// </summary>
        public static bool IsTrialActive()
        {
            if (_cachedTrialActive != null)
                return (bool)_cachedTrialActive;

            bool active = false;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
            {
                if (key == null)
                {
                    _cachedTrialActive = false;
                    return false;
                }

                string activeEnc = key.GetValue(KeyTrialActive) as string;
                if (string.IsNullOrEmpty(activeEnc))
                {
                    _cachedTrialActive = false;
                    return false;
                }

                string decryptedActive = EncryptionHelper.DecryptText(activeEnc);
                if (!bool.TryParse(decryptedActive, out bool isActive) || !isActive)
                {
                    _cachedTrialActive = false;
                    return false;
                }

                string hwidEnc = key.GetValue(KeyHWID) as string;
                // A missing HWID value skips the fingerprint comparison entirely.
                if (!string.IsNullOrEmpty(hwidEnc))
                {
                    string decryptedHwid = EncryptionHelper.DecryptText(hwidEnc);
                    string currentHwid = GetHardwareFingerprint();
                    if (decryptedHwid != currentHwid)
                    {
                        Logger.Log("Trial HWID mismatch detected");
                        _cachedTrialActive = false;
                        return false;
                    }
                }

                string expiryEnc = key.GetValue(KeyTrialExpiry) as string;
                if (string.IsNullOrEmpty(expiryEnc))
                {
                    _cachedTrialActive = false;
                    return false;
                }

                string decryptedExpiry = EncryptionHelper.DecryptText(expiryEnc);
                if (DateTime.TryParse(decryptedExpiry, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime expiry))
                {
                    // Active up to and including the expiry instant.
                    active = DateTime.UtcNow <= expiry;
                }
                else
                {
                    active = false;
                }
            }

            _cachedTrialActive = active;
            return active;
        }

        /// <summary>
        /// Tests only whether the consumed flag exists; its encrypted content is never read.
        /// </summary>
        public static bool HasTrialBeenUsed()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
            {
                if (key == null) return false;
                return key.GetValue(KeyTrialConsumed) != null;
            }
        }

        /// <summary>
        /// Starts a local trial of TrialDays from now with a fixed placeholder email.
        /// </summary>
        public static void ActivateTrial()
        {
            ActivateTrial("local_fallback@licensing.example", DateTime.UtcNow, DateTime.UtcNow.AddDays(TrialDays));
        }

        /// <summary>
        /// Writes the trial dates, flag, current fingerprint and consumed flag, plus TrialEmail
        /// when given. Premium values are left alone. ClearCache runs so that IsTrialActive rereads
        /// the new values.
        /// </summary>
        public static void ActivateTrial(string email, DateTime start, DateTime expiry)
        {
            string hardwareFingerprint = GetHardwareFingerprint();

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryBasePath))
            {
                key.SetValue(KeyTrialStart, EncryptionHelper.EncryptText(start.ToString("O", CultureInfo.InvariantCulture)));
                key.SetValue(KeyTrialExpiry, EncryptionHelper.EncryptText(expiry.ToString("O", CultureInfo.InvariantCulture)));
                key.SetValue(KeyTrialActive, EncryptionHelper.EncryptText(true.ToString()));
                key.SetValue(KeyHWID, EncryptionHelper.EncryptText(hardwareFingerprint));
                key.SetValue(KeyTrialConsumed, EncryptionHelper.EncryptText(true.ToString()));
                if (!string.IsNullOrEmpty(email))
                {
                    key.SetValue("TrialEmail", EncryptionHelper.EncryptText(email));
                }
            }
            Logger.Log($"Trial activated: email={email}, start={start:O}, expires={expiry:O}");
            ClearCache();
        }

        /// <summary>
        /// Counts whole days left, with truncation: 29.9 days left gives 29, and an expired trial
        /// gives 0 through Math.Max. Unlike IsTrialActive, it ignores the trial flag and the
        /// fingerprint.
        /// </summary>
        public static int GetTrialDaysRemaining()
        {
            if (_cachedTrialDaysRemaining != null)
                return (int)_cachedTrialDaysRemaining;

            int days = 0;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
            {
                if (key == null)
                {
                    _cachedTrialDaysRemaining = 0;
                    return 0;
                }

                string expiryEnc = key.GetValue(KeyTrialExpiry) as string;
                if (string.IsNullOrEmpty(expiryEnc))
                {
                    _cachedTrialDaysRemaining = 0;
                    return 0;
                }

                string decryptedExpiry = EncryptionHelper.DecryptText(expiryEnc);
                if (DateTime.TryParse(decryptedExpiry, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime expiry))
                {
                    days = Math.Max(0, (int)(expiry - DateTime.UtcNow).TotalDays);
                }
                else
                {
                    days = 0;
                }
            }

            _cachedTrialDaysRemaining = days;
            return days;
        }

        /// <summary>
        /// The start and expiry getters below return null for missing, unparseable or unreadable
        /// values, and are not cached.
        /// </summary>
        public static DateTime? GetTrialStartDate()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
                {
                    if (key == null) return null;

                    string startEnc = key.GetValue(KeyTrialStart) as string;
                    if (string.IsNullOrEmpty(startEnc)) return null;

                    string decryptedStart = EncryptionHelper.DecryptText(startEnc);
                    if (DateTime.TryParse(decryptedStart, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime start))
                    {
                        return start;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"GetTrialStartDate failed: {ex.Message}");
                return null;
            }
        }

        public static DateTime? GetTrialExpiryDate()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryBasePath))
                {
                    if (key == null) return null;

                    string expiryEnc = key.GetValue(KeyTrialExpiry) as string;
                    if (string.IsNullOrEmpty(expiryEnc)) return null;

                    string decryptedExpiry = EncryptionHelper.DecryptText(expiryEnc);
                    if (DateTime.TryParse(decryptedExpiry, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime expiry))
                    {
                        return expiry;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"GetTrialExpiryDate failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The premium and trial checks each go through their own cache.
        /// </summary>
        public static bool IsPremiumOrTrialActive()
        {
            return IsPremiumActive() || IsTrialActive();
        }

        /// <summary>
        /// Premium takes priority over a trial. A trial is reported as "Trial", and having neither
        /// gives "None".
        /// </summary>
        public static string GetEffectiveLicenseSource()
        {
            if (IsPremiumActive())
                return GetLicenseSource() ?? "Server";
            if (IsTrialActive())
                return "Trial";
            return "None";
        }

        /// <summary>
        /// Premium expiry first, then the trial expiry in "O" format, otherwise null.
        /// </summary>
        public static string GetEffectiveLicenseExpiry()
        {
            if (IsPremiumActive())
                return GetLicenseExpiry();
            if (IsTrialActive())
            {
                var expiry = GetTrialExpiryDate();
                return expiry?.ToString("O", CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// Hashes the system product UUID together with the baseboard serial number. It drops known
        /// placeholder values, falls back to the baseboard serial alone and then to the machine
        /// name. The result is cached for the process.
        /// </summary>
        private static string GetHardwareFingerprint()
        {
            if (!string.IsNullOrEmpty(_cachedHardwareFingerprint))
                return _cachedHardwareFingerprint;

            try
            {
                // Despite the variable names, the first value is the Win32_ComputerSystemProduct
                // UUID and the second is the Win32_BaseBoard serial number.
                string motherboardSerial = GetWmiProperty("Win32_ComputerSystemProduct", "UUID");
                string diskSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");

                // The listed placeholder values are treated as missing so they do not feed the
                // hash as if they were real identifiers.
                motherboardSerial = string.IsNullOrWhiteSpace(motherboardSerial) ||
                                   motherboardSerial == "00000000-0000-0000-0000-000000000000"
                                   ? "" : motherboardSerial.Trim();

                diskSerial = string.IsNullOrWhiteSpace(diskSerial) ||
                            diskSerial.Trim().Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase) ||
                            diskSerial.Trim().Equals("Default string", StringComparison.OrdinalIgnoreCase)
                            ? "" : diskSerial.Trim();

                string combined;
                // The prefixes keep the three cases from producing the same input. For example, a
                // baseboard serial S with no UUID hashes "FALLBACK|S", while UUID U with serial S
                // hashes "U|S".
                if (!string.IsNullOrEmpty(motherboardSerial))
                {
                    combined = $"{motherboardSerial}|{diskSerial}";
                }
                else if (!string.IsNullOrEmpty(diskSerial))
                {
                    combined = $"FALLBACK|{diskSerial}";
                }
                else
                {
                    combined = $"MACHINE|{Environment.MachineName}";
                    Logger.Log("Warning: Using machine name for HWID (WMI data unavailable)");
                }

                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    // SHA-256 written as 64 uppercase hex characters with the dashes removed. Only
                    // its first 8 characters are logged.
                    _cachedHardwareFingerprint = BitConverter.ToString(hash).Replace("-", "").ToUpper();
                }

                Logger.Log($"Hardware fingerprint generated: {_cachedHardwareFingerprint.Substring(0, 8)}...");
                return _cachedHardwareFingerprint;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error generating hardware fingerprint: {ex.Message}");
                // The fallback is cached too, so WMI is not queried again in this process after a
                // failure.
                _cachedHardwareFingerprint = "UNKNOWN_HWID";
                return _cachedHardwareFingerprint;
            }
        }

        /// <summary>
        /// Returns the first non-empty value of the property across all matching WMI objects, or ""
        /// when there is none or the query fails.
        /// </summary>
        private static string GetWmiProperty(string wmiClass, string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    $"SELECT {property} FROM {wmiClass}"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string value = obj[property]?.ToString();
                        if (!string.IsNullOrEmpty(value))
                            return value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"WMI query failed for {wmiClass}.{property}: {ex.Message}");
            }
            return "";
        }

        // Quota values are not included in the Store receipt.
        // The server is the authority for package-specific quotas.
        public static async Task<(bool Success, string Error)> LinkStoreAccountAsync(string email)
        {
            try
            {
                var receiptPayload = await GetMsStoreReceiptAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(receiptPayload))
                    return (false, "Could not retrieve Microsoft Store receipt. Please try again.");

                string hwid = GetHardwareFingerprint();

                var payload = JsonConvert.SerializeObject(new { email, receipt = receiptPayload, hwid });
                var content = new StringContent(payload, Encoding.UTF8, "application/json");

                // The HTTP status is only logged; the body's success flag decides the outcome.
                var response = await LicenseHttpClient.Instance.PostAsync("service-store-link.php", content).ConfigureAwait(false);
                string resultJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                Logger.Log($"[LinkStore] HTTP {(int)response.StatusCode}: {resultJson}");

                dynamic result = JsonConvert.DeserializeObject(resultJson);

                if (result?.success == true)
                {
                    var settings = settingsManager.LoadSettings();
                    settings.LicenseEmail = email;
                    settingsManager.SaveSettings(settings);

                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryBasePath))
                    {
                        // The email is written on its own here. The HMAC is only recomputed if the
                        // Store re-save below runs.
                        key.SetValue(KeyLicenseEmail, EncryptionHelper.EncryptText(email));
                    }

                    var info = GetLicenseInformation();
                    // Only a stored Store-sourced premium license is re-saved. The dates start
                    // from the cached info and are written back in "O" format.
                    if (info.IsPremium && info.Source == "WindowsStore")
                    {
                        var v = new LicenseValidationResult
                        {
                            IsValid  = true,
                            IsPremium = true,
                            Source   = "WindowsStore",
                            ActivationDateStr = info.ActivationDate?.ToString("O", CultureInfo.InvariantCulture),
                            ExpiryDateStr     = info.ExpiryDate?.ToString("O", CultureInfo.InvariantCulture)
                        };
                        try
                        {
                            if (result.plugins != null)
                            {
                                var list = new List<string>();
                                foreach (var p in result.plugins) list.Add((string)p);
                                v.PluginEntitlements = list.ToArray();
                                Logger.Log($"[LinkStore] Plugin entitlements from server: [{string.Join(", ", v.PluginEntitlements)}]");
                            }
                            else
                                v.PluginEntitlements = Array.Empty<string>();
                        }
                        catch { v.PluginEntitlements = Array.Empty<string>(); }

                        try
                        {
                            // A server expiry replaces the cached one, so the Store license takes
                            // the server's date on the next read.
                            string serverExpiry = (string)result.expiry_date;
                            if (!string.IsNullOrWhiteSpace(serverExpiry))
                            {
                                v.ExpiryDateStr = serverExpiry;
                                Logger.Log($"[LinkStore] Expiry from server: {serverExpiry}");
                            }
                        }
                        catch { }

                        SaveLicenseToRegistry(v, null, email);
                    }

                    try
                    {
                        if (result.whatsapp_remaining_quota != null)
                        {
                            CachedWhatsAppRemainingQuota = (int)result.whatsapp_remaining_quota;
                            Logger.Log($"[LinkStore] WhatsApp quota: {CachedWhatsAppRemainingQuota}");
                        }
                        if (result.push_remaining_quota != null)
                        {
                            CachedPushRemainingQuota = (int)result.push_remaining_quota;
                            Logger.Log($"[LinkStore] Push quota: {CachedPushRemainingQuota}");
                        }
                        if (result.channel_quotas != null)
                        {
                            CachedChannelQuotas = result.channel_quotas.ToObject<Dictionary<string, int>>() ?? new Dictionary<string, int>();
                            Logger.Log("[LinkStore] Channel quotas loaded.");
                        }
                        // Persists whatever quota fields were parsed before any failure in this
                        // block.
                        SaveQuotaToRegistry();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[LinkStore] Quota parse failed: {ex.Message}");
                    }

                    ClearCache();
                    Logger.Log($"[LinkStore] Account linked successfully for {email}.");
                    return (true, null);
                }
                else
                {
                    // The server's error text is shown when present, otherwise a generic message.
                    string error = result?.error ?? "Linking failed. Please try again.";
                    Logger.Log($"[LinkStore] Server error: {error}");
                    return (false, error);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[LinkStore] Exception: {ex.Message}");
                return (false, "An unexpected error occurred. Please try again.");
            }
        }

        private static async Task<string> GetMsStoreReceiptAsync()
        {
            // Prefers an active allowed add-on license; otherwise falls back to
            // the active app license.
            try
            {
                var context = StoreContext.GetDefault();
                if (context == null) return null;

                var license = await context.GetAppLicenseAsync().AsTask();
                if (license == null) return null;

                StoreLicense addon = null;
                // Takes the first active add-on, in the order the map yields it, whose id starts
                // with any allowed id, case-insensitively. An active app license is used only when
                // no such add-on exists.
                foreach (var kvp in license.AddOnLicenses)
                {
                    if (kvp.Value.IsActive)
                    {
                        foreach (var allowed in AllowedStoreProductIds)
                        {
                            if (kvp.Key.StartsWith(allowed, StringComparison.OrdinalIgnoreCase))
                            {
                                addon = kvp.Value;
                                break;
                            }
                        }
                        if (addon != null) break;
                    }
                }
                if (addon != null)
                {
                    var receiptData = new
                    {
                        SkuStoreId       = addon.SkuStoreId,
                        ExtendedJsonData = addon.ExtendedJsonData,
                        ExpirationDate   = addon.ExpirationDate.ToString("O"),
                        IsActive         = addon.IsActive
                    };
                    // The receipt is the base64 of UTF-8 JSON holding the SKU id, extended data,
                    // expiration and active flag.
                    return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(receiptData)));
                }
                else if (license.IsActive)
                {
                    var receiptData = new
                    {
                        SkuStoreId = license.SkuStoreId,
                        ExtendedJsonData = license.ExtendedJsonData,
                        ExpirationDate = license.ExpirationDate.ToString("O"),
                        IsActive = license.IsActive
                    };
                    return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(receiptData)));
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log($"[GetMsStoreReceipt] Exception: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Wire-encrypt a plaintext value for transmission to the licensing server.
        /// Uses AES-256-CBC with key and IV derived via PBKDF2 from the machine name.
        /// </summary>
        private static string WireEncrypt(string plainText, string machineName)
        {
            // Null or empty input returns "", and so does any encryption failure. A field can
            // therefore reach the server empty without an error surfacing.
            if (string.IsNullOrEmpty(plainText)) return string.Empty;
            try
            {
                byte[] salt = Encoding.UTF8.GetBytes("GardeVio_Salt_2025");
                byte[] key, iv;
                // Both key and IV depend only on the machine name passed in and the fixed salt.
                // Callers pass Environment.MachineName, the same value they send as the "machine"
                // form field.
                using (var kdf = new Rfc2898DeriveBytes(machineName, salt, 10000))
                    key = kdf.GetBytes(32);
                using (var kdf = new Rfc2898DeriveBytes(machineName, salt, 10000))
                    iv = kdf.GetBytes(16);

                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode    = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key     = key;
                    aes.IV      = iv;
                    using (var ms = new System.IO.MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        using (var sw = new System.IO.StreamWriter(cs, new UTF8Encoding(false)))
                        {
                            sw.Write(plainText);
                        }
                        // The CryptoStream has been disposed by this point, which writes the final
                        // padded block. Reading the MemoryStream before that would leave out the
                        // last block.
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"WireEncrypt failed: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// COM interface through which RequestPluginPurchaseAsync gives the StoreContext an owner
        /// window handle.
        /// </summary>
        [ComImport, Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IInitializeWithWindow
        {
            void Initialize(IntPtr hwnd);
        }
    }
}
