/*
 * Stores the user's app settings as an XML file in the per-user application data folder and keeps
 * one cached copy for the process. Saving validates the settings, encrypts credential fields with
 * DPAPI under the current user, writes the XML, restores the plaintext fields, updates the cache,
 * mirrors the settings to the service's JSON through SettingsWriter, and then raises
 * SettingsChanged. Loading returns the cached copy, or else reads and decrypts the file. If any
 * credential was stored as plaintext or could not be decrypted, loading saves the settings again
 * so they are stored encrypted. All cache access runs under one lock, and that lock is re-entered
 * when a load or a setup check calls SaveSettings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace GardeVio
{
    public class SettingsManager
    {
        private readonly string _settingsPath;
        /// <summary>
        /// The one shared instance that every LoadSettings call returns, so a change made by any
        /// caller is seen by all. It is null until the first load or save.
        /// </summary>
        private AppSettings _cachedSettings;
        /// <summary>
        /// Monitor locks are re-entrant, so LoadSettings and IsConfigured can call SaveSettings
        /// while holding this lock without deadlocking.
        /// </summary>
        private readonly object _cacheLock = new object();

        // DPAPI entropy scopes credential bytes to this app; plaintext or undecryptable values are migrated on load.
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("GardeVio_Settings_v2_2025");

        /// <summary>
        /// Raised on the saving thread after a save succeeds, including the re-saves done by
        /// migration and by IsConfigured. In those two cases the handlers run while _cacheLock is
        /// held.
        /// </summary>
        public event Action<AppSettings> SettingsChanged;

        public SettingsManager()
        {
            _settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GardeVio", "settings.xml");
        }

        /// <summary>
        /// A null argument is logged twice, once here and once in the outer catch, because the
        /// throw passes through that catch before it is rethrown.
        /// </summary>
        public void SaveSettings(AppSettings settings)
        {
            try
            {
                if (settings == null)
                {
                    Logger.Log("Failed to save settings: Settings object is null");
                    throw new ArgumentNullException(nameof(settings), "Settings object cannot be null");
                }

                Validate(settings);

                // Fills the *Encrypted properties from the plaintext ones. For example, a
                // SenderPassword of "abc" becomes Base64 DPAPI ciphertext in
                // SenderPasswordEncrypted.
                EncryptSensitiveFields(settings);

                Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath));
                using (var writer = new StreamWriter(_settingsPath))
                {
                    var serializer = new XmlSerializer(typeof(AppSettings));
                    serializer.Serialize(writer, settings);
                }

                // Rebuilds the plaintext properties from the ciphertext that was just written, so
                // the caller's object and the cache hold usable credentials again. The migration
                // flag it returns is ignored here.
                DecryptSensitiveFields(settings);

                Logger.Log($"Settings saved successfully to {_settingsPath}, AuthMethod={settings.AuthMethod}");
                lock (_cacheLock)
                {
                    _cachedSettings = settings;
                }
                // Mirror the saved settings to the Service's JSON at
                // ProgramData\GardeVio\settings_<user>.json so the Service reads
                // exactly what the GUI saved.
                try
                {
                    // The mirror is encrypted at machine scope rather than user scope so the
                    // service can decrypt it. A failure here is only logged and does not undo the
                    // XML save.
                    SettingsWriter.Write(
                        settings,
                        LicenseManager.GetEffectiveLicenseSource(),
                        LicenseManager.IsPremiumOrTrialActive(),
                        LicenseManager.GetEffectiveLicenseExpiry(),
                        LicenseManager.GetLicenseEmail(),
                        settings.SerialKey);
                }
                catch (Exception mirrorEx)
                {
                    Logger.Log($"[SettingsManager] Failed to mirror settings to Service: {mirrorEx.Message}");
                }
                SettingsChanged?.Invoke(settings);
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to save settings: {ex.Message}");
                // Rethrows so callers see validation errors such as the ArgumentException messages
                // from Validate.
                throw;
            }
        }

        /// <summary>
        /// The checks SaveSettings makes before writing; a failed one throws an ArgumentException
        /// whose message is the one to show. The Email tab runs them on values it has not saved.
        /// </summary>
        public void Validate(AppSettings settings)
        {
            if (!string.IsNullOrEmpty(settings.LicenseEmail) && !IsValidEmail(settings.LicenseEmail))
            {
                Logger.Log($"Invalid LicenseEmail format: {settings.LicenseEmail}");
                throw new ArgumentException("Invalid email format for LicenseEmail.");
            }
            
            // RecipientEmail is required only for SMTP with email notifications on. With
            // AuthMethod set to GoogleOAuth, an empty recipient passes.
            if (settings.EnableEmailNotification && settings.AuthMethod == AuthMethod.Smtp)
            {
                if (string.IsNullOrEmpty(settings.RecipientEmail) || !IsValidEmail(settings.RecipientEmail))
                {
                    Logger.Log($"Invalid or missing RecipientEmail: {settings.RecipientEmail}");
                    throw new ArgumentException("RecipientEmail is required and must be a valid email address.");
                }
            }
        }

        public AppSettings LoadSettings()
        {
            lock (_cacheLock)
            {
                // Returns the same object on every call, not a copy.
                if (_cachedSettings != null)
                {
                    return _cachedSettings;
                }

                try
                {
                    if (File.Exists(_settingsPath))
                    {
                        using (var reader = new StreamReader(_settingsPath))
                        {
                            var serializer = new XmlSerializer(typeof(AppSettings));
                            var settings = (AppSettings)serializer.Deserialize(reader);
                            // A null result returns defaults without caching them, so the next
                            // call reads the file again.
                            if (settings == null)
                            {
                                Logger.Log($"Deserialization returned null for {_settingsPath}");
                                return GetDefaultSettings();
                            }

                            bool migrationNeeded = DecryptSensitiveFields(settings);

                            Logger.Log($"Settings loaded successfully from {_settingsPath}, AuthMethod={settings.AuthMethod}");
                            _cachedSettings = settings;

                            // SaveSettings re-encrypts the fields, rewrites the XML, mirrors the
                            // settings, and raises SettingsChanged. If it throws, for example
                            // because Validate rejects a stored email, the catch below returns
                            // defaults, but the loaded settings stay cached for later calls.
                            if (migrationNeeded)
                            {
                                Logger.Log("Migrating plaintext credentials to encrypted storage.");
                                SaveSettings(_cachedSettings);
                            }

                            return _cachedSettings;
                        }
                    }

                    Logger.Log($"Settings file not found at {_settingsPath}, returning default settings");
                    // A missing file is treated as a first run, so the defaults are cached and
                    // later calls reuse them.
                    _cachedSettings = GetDefaultSettings();
                    return _cachedSettings;
                }
                catch (Exception ex)
                {
                    Logger.Log($"Failed to load settings from {_settingsPath}: {ex.Message}\nStackTrace: {ex.StackTrace}");
                    // On a read or parse error the defaults are returned without being cached, so
                    // _cachedSettings can still be null afterwards.
                    return GetDefaultSettings();
                }
            }
        }

        /// <summary>
        /// Returns true once setup is flagged, or once credentials show it was done. In that second
        /// case the flag is set and saved so later checks take the fast path.
        /// </summary>
        public bool IsConfigured()
        {
            lock (_cacheLock)
            {
                if (_cachedSettings == null)
                {
                    LoadSettings();
                }

                // LoadSettings does not cache its fallback after an error, so a failed read leaves
                // the cache null and the result is false.
                if (_cachedSettings == null)
                {
                    return false;
                }

                if (_cachedSettings.IsSetupCompleted)
                {
                    return true;
                }

                // Either an OAuth access token, or a sender address together with an SMTP server,
                // counts as configured. The defaults have SmtpServer set but an empty SenderEmail,
                // so they return false.
                if (!string.IsNullOrEmpty(_cachedSettings.GoogleAccessToken) ||
                    (!string.IsNullOrEmpty(_cachedSettings.SenderEmail) && !string.IsNullOrEmpty(_cachedSettings.SmtpServer)))
                {
                    _cachedSettings.IsSetupCompleted = true;
                    SaveSettings(_cachedSettings);
                    return true;
                }

                return false;
            }
        }

        public bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;
            try
            {
                var regex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
                return regex.IsMatch(email);
            }
            catch (Exception ex)
            {
                Logger.Log($"Email validation failed for {email}: {ex.Message}");
                return false;
            }
        }

        private static void EncryptSensitiveFields(AppSettings s)
        {
            s.SenderPasswordEncrypted     = DpapiEncrypt(s.SenderPassword);
            s.GoogleAccessTokenEncrypted  = DpapiEncrypt(s.GoogleAccessToken);
            s.GoogleRefreshTokenEncrypted = DpapiEncrypt(s.GoogleRefreshToken);
            s.OutlookAccessTokenEncrypted = DpapiEncrypt(s.OutlookAccessToken);
            s.OutlookRefreshTokenEncrypted= DpapiEncrypt(s.OutlookRefreshToken);
        }

        /// <summary>
        /// Returns true if any field held plaintext or undecryptable data, which tells LoadSettings
        /// to save again. Each field is still replaced by the best value available.
        /// </summary>
        private static bool DecryptSensitiveFields(AppSettings s)
        {
            bool migrationNeeded = false;
            s.SenderPassword     = DpapiDecryptOrMigrate(s.SenderPasswordEncrypted, ref migrationNeeded);
            s.GoogleAccessToken  = DpapiDecryptOrMigrate(s.GoogleAccessTokenEncrypted, ref migrationNeeded);
            s.GoogleRefreshToken = DpapiDecryptOrMigrate(s.GoogleRefreshTokenEncrypted, ref migrationNeeded);
            s.OutlookAccessToken = DpapiDecryptOrMigrate(s.OutlookAccessTokenEncrypted, ref migrationNeeded);
            s.OutlookRefreshToken= DpapiDecryptOrMigrate(s.OutlookRefreshTokenEncrypted, ref migrationNeeded);
            return migrationNeeded;
        }

        private static string DpapiEncrypt(string value)
        {
            // Empty and null both give an empty string, so an absent credential is never
            // encrypted.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            try
            {
                byte[] plain  = Encoding.UTF8.GetBytes(value);
                // CurrentUser scope means only the same Windows user account can decrypt this
                // value.
                byte[] cipher = ProtectedData.Protect(plain, DpapiEntropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(cipher);
            }
            catch (Exception ex)
            {
                Logger.Log($"SettingsManager.DpapiEncrypt failed: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets its result by decoding the Base64 text and unprotecting it with the same entropy
        /// and scope used by DpapiEncrypt. The ref flag is set only, never cleared, so one bad
        /// field marks the whole settings object for migration.
        /// </summary>
        private static string DpapiDecryptOrMigrate(string stored, ref bool migrationNeeded)
        {
            if (string.IsNullOrEmpty(stored)) return string.Empty;
            try
            {
                // Text that is not valid Base64 raises a FormatException, and is treated as a
                // credential saved before encryption was used.
                byte[] cipher = Convert.FromBase64String(stored);
                byte[] plain  = ProtectedData.Unprotect(cipher, DpapiEntropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (FormatException)
            {
                Logger.Log("SettingsManager: detected plaintext credential; will migrate to encrypted storage.");
                migrationNeeded = true;
                return stored;
            }
            catch (CryptographicException)
            {
                // Valid Base64 that DPAPI rejects, for example data protected by another user or
                // with other entropy, is returned unchanged and then encrypted again on the next
                // save.
                Logger.Log("SettingsManager: DPAPI decryption failed (wrong key/entropy or plaintext); treating as plaintext and migrating.");
                migrationNeeded = true;
                return stored;
            }
            catch (Exception ex)
            {
                // Any other error yields an empty credential and does not trigger migration.
                Logger.Log($"SettingsManager.DpapiDecryptOrMigrate unexpected error: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a new object on every call, so callers can change it freely. The cache holds it
        /// only when LoadSettings stores it. Null tokens with expiries of DateTime.MinValue mean no
        /// OAuth session. Port 465 is paired with UseSsl set to true.
        /// </summary>
        internal AppSettings GetDefaultSettings()
        {
            var defaults = new AppSettings
            {
                SmtpServer = "smtp.gmail.com",
                SmtpPort = 465,
                SenderEmail = "",
                SenderPassword = "",
                RecipientEmail = "notify@mail.example",
                EmailSubject = "Login AlertX: Windows Login Detected",
                EmailBody = "⛔ User has logged in to the Windows system. Please login to your computer to view the recent activity or details.",
                RecipientNumber = "",
                SerialKey = "",
                LicenseEmail = "",
                StartOnLogin = true,
                AttachScreenshot = false,
                AttachPhoto = false,
                AttachAudio = false,
                AttachOperatingSystemInfo = false,
                AttachSystemHardwareInfo = false,
                AttachCpuMemoryInfo = false,
                AttachStorageDrivesInfo = false,
                AttachDisplayGraphicsInfo = false,
                AttachNetworkSystemActivityInfo = false,
                AttachLoginDetails = true,
                EnableEmailNotification = true,
                EnableWhatsAppNotification = false,
                AppEnabled = true,
                ActivationDate = "NA",
                ExpiryDate = "NA",
                AuthMethod = AuthMethod.GoogleOAuth,
                UseSsl = true,
                GoogleAccessToken = null,
                GoogleRefreshToken = null,
                GoogleTokenExpiry = DateTime.MinValue,
                OutlookAccessToken = null,
                OutlookRefreshToken = null,
                OutlookTokenExpiry = DateTime.MinValue
            };
            Logger.Log($"Returning default settings, AppEnabled=true, AuthMethod={defaults.AuthMethod}");
            return defaults;
        }
    }
}
