using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GardeVio
{
    /// <summary>
    /// Writes the current user's notification settings to ProgramData so the
    /// GardeVioService can read them.
    ///
    /// Credentials are encrypted with DPAPI machine scope so the service can decrypt them.
    /// An HMAC-SHA256 signature over license flags binds them to this machine.
    ///
    /// File path:
    ///   C:\ProgramData\GardeVio\settings_{user}.json
    /// </summary>
    public static class SettingsWriter
    {
        private const string AppFolderName = "GardeVio";
        private const string SettingsFileName = "notification_settings.json";

        private static string SettingsPath
        {
            get
            {
                string programData = Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData";
                return Path.Combine(programData, AppFolderName, "settings_" + System.Environment.UserName + ".json");
            }
        }

        public static void Write(AppSettings settings, string licenseSource, bool isPremium, string licenseExpiry, string licenseEmail = null, string serialKey = null)
        {
            try
            {
                var payload = new NotificationSettingsPayload
                {
                    // Email notification fields
                    EmailEnabled      = settings.EnableEmailNotification,
                    SmtpServer        = settings.SmtpServer,
                    SmtpPort          = settings.SmtpPort,
                    SmtpUseSsl        = settings.UseSsl,
                    SenderEmail       = settings.SenderEmail,
                    SenderPasswordEncrypted = string.Empty, // filled below
                    RecipientEmail    = settings.RecipientEmail,
                    AuthMethod        = settings.AuthMethod.ToString(),
                    GoogleRefreshTokenEncrypted = string.Empty,
                    OutlookRefreshTokenEncrypted = string.Empty,

                    // Push notification fields
                    PushEnabled       = settings.EnablePushNotification,
                    WhatsAppEnabled   = settings.EnableWhatsAppNotification,
                    WhatsAppRecipientNumber = settings.RecipientNumber,

                    // License state mirrored for service
                    IsPremium        = isPremium,
                    LicenseSource    = licenseSource ?? string.Empty,
                    LicenseExpiry    = licenseExpiry ?? string.Empty,
                    LicenseEmail     = licenseEmail  ?? string.Empty,
                    SerialKey        = serialKey ?? string.Empty,

                    // Attachment flags
                    AttachPhoto      = settings.AttachPhoto,
                    AttachScreenshot = settings.AttachScreenshot,
                    AttachAudio      = settings.AttachAudio,
                    AttachLoginDetails = settings.AttachLoginDetails,
                    SelectedWebcamDeviceIndex = settings.SelectedWebcamDeviceIndex,
                    SelectedAudioDeviceIndex = settings.SelectedAudioDeviceIndex,
                    AudioDurationSeconds = settings.AudioDurationSeconds,
                    AttachOperatingSystemInfo = settings.AttachOperatingSystemInfo,
                    AttachSystemHardwareInfo = settings.AttachSystemHardwareInfo,
                    AttachCpuMemoryInfo = settings.AttachCpuMemoryInfo,
                    AttachStorageDrivesInfo = settings.AttachStorageDrivesInfo,
                    AttachDisplayGraphicsInfo = settings.AttachDisplayGraphicsInfo,
                    AttachNetworkSystemActivityInfo = settings.AttachNetworkSystemActivityInfo,

                    // Email Schedule & Templates
                    EmailSchedulingEnabled = settings.EmailSchedulingEnabled,
                    EmailStartTime = settings.EmailStartTime.ToString(@"hh\:mm\:ss"),
                    EmailEndTime = settings.EmailEndTime.ToString(@"hh\:mm\:ss"),
                    EmailSubject = settings.EmailSubject,
                    EmailBody = settings.EmailBody,

                    // Brute-Force & Events Settings
                    BruteForceWindowMinutes = settings.BruteForceWindowMinutes,
                    BruteForceCount = settings.BruteForceCount,
                    EnabledEventTypes = settings.EnabledEventTypes,
                    EnabledPlugins = settings.EnabledPlugins
                };

                // The sender password may be stored via EncryptionHelper or as plaintext;
                // recover the plaintext and re-encrypt at machine scope so the service can decrypt it.
                string plainSender = settings.SenderPassword ?? string.Empty;
                string decrypted = EncryptionHelper.DecryptText(plainSender);
                if (string.IsNullOrEmpty(decrypted) && !string.IsNullOrEmpty(plainSender))
                {
                    decrypted = plainSender; // was never encrypted — store as-is (already plaintext)
                }
                payload.SenderPasswordEncrypted = EncryptLocalMachine(decrypted);

                // OAuth refresh tokens are re-encrypted at machine scope for the service.
                payload.GoogleRefreshTokenEncrypted = EncryptLocalMachine(settings.GoogleRefreshToken);
                payload.OutlookRefreshTokenEncrypted = EncryptLocalMachine(settings.OutlookRefreshToken);

                // HMAC signature binds license flags to this specific machine.
                payload.LicenseHmac = GardeVioService.SettingsReader.ComputeSignature(isPremium, licenseSource, licenseExpiry);

                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented);
                // Atomic write: temp file then replace so the Service never reads a truncated JSON.
                string tempPath = SettingsPath + ".tmp";
                File.WriteAllText(tempPath, json, Encoding.UTF8);
                if (File.Exists(SettingsPath))
                {
                    try { File.Replace(tempPath, SettingsPath, null); }
                    catch (UnauthorizedAccessException)
                    {
                        File.Delete(SettingsPath);
                        File.Move(tempPath, SettingsPath);
                    }
                }
                else
                {
                    File.Move(tempPath, SettingsPath);
                }

                // Replicate settings to all enabled secondary monitored accounts so the background
                // service is triggered for secondary login attempts as well.
                try
                {
                    string currentUser = System.Environment.UserName;
                    var accounts = TrustedAccountsManager.GetAll();
                    if (accounts != null)
                    {
                        foreach (var acc in accounts)
                        {
                            if (!string.IsNullOrEmpty(acc.Username) && !acc.Username.Equals(currentUser, System.StringComparison.OrdinalIgnoreCase) && acc.IsEnabled)
                            {
                                string programData = Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData";
                                string targetPath = Path.Combine(programData, AppFolderName, "settings_" + acc.Username + ".json");
                                File.Copy(SettingsPath, targetPath, true);
                                Logger.Log($"[SettingsWriter] Replicated settings JSON from {currentUser} to secondary monitored account {acc.Username}");
                            }
                        }
                    }
                }
                catch (Exception replicateEx)
                {
                    Logger.Log($"[SettingsWriter] Failed to replicate settings JSON to secondary accounts: {replicateEx.Message}");
                }

                Logger.Log($"[SettingsWriter] Notification settings written for {System.Environment.UserName}. " +
                    $"Email={payload.EmailEnabled}, Push={payload.PushEnabled}, WhatsApp={payload.WhatsAppEnabled}, " +
                    $"isPremium={isPremium}");
            }
            catch (Exception ex)
            {
                Logger.Log($"[SettingsWriter] Write failed: {ex.Message}");
            }
        }

        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("GardeVio_NotifSettings_LocalMachine_v1");

        public static string EncryptLocalMachine(string plaintext)
        {
            if (string.IsNullOrEmpty(plaintext))
                return string.Empty;

            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plaintext);
                byte[] cipherBytes = ProtectedData.Protect(plainBytes, DpapiEntropy, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(cipherBytes);
            }
            catch (Exception ex)
            {
                Logger.Log($"[SettingsWriter] EncryptLocalMachine failed: {ex.Message}");
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Payload written to ProgramData for the service to read.
    /// </summary>
    internal class NotificationSettingsPayload
    {
        public bool   EmailEnabled      { get; set; }
        public string SmtpServer        { get; set; }
        public int    SmtpPort          { get; set; }
        public bool   SmtpUseSsl        { get; set; }
        public string SenderEmail       { get; set; }
        public string SenderPasswordEncrypted  { get; set; }
        public string RecipientEmail    { get; set; }
        public string AuthMethod        { get; set; }
        public string GoogleRefreshTokenEncrypted { get; set; }
        public string OutlookRefreshTokenEncrypted { get; set; }

        public bool   PushEnabled       { get; set; }
        public string PushTokenEncrypted { get; set; }
        public string PushProvider      { get; set; }

        public bool   WhatsAppEnabled   { get; set; }
        public string WhatsAppApiKeyEncrypted  { get; set; }
        public string WhatsAppRecipientNumber  { get; set; }

        /// <summary>User's premium status at time of save.</summary>
        public bool   IsPremium         { get; set; }
        /// <summary>License source, or empty.</summary>
        public string LicenseSource     { get; set; }
        /// <summary>Expiry date string, or empty.</summary>
        public string LicenseExpiry     { get; set; }
        /// <summary>Base64 HMAC-SHA256 over license flags + machine GUID. Set-up by SettingsWriter.Write.</summary>
        public string LicenseHmac       { get; set; }

        /// <summary>Whether to attach webcam photo when login alert fires.</summary>
        public bool AttachPhoto { get; set; }
        /// <summary>Whether to attach screenshot when login alert fires.</summary>
        public bool AttachScreenshot { get; set; }
        /// <summary>Whether to attach audio recording when login alert fires.</summary>
        public bool AttachAudio { get; set; }
        /// <summary>Whether to attach login details in notifications.</summary>
        public bool AttachLoginDetails { get; set; }
        /// <summary>User's selected webcam device index (defaults to -1).</summary>
        public int SelectedWebcamDeviceIndex { get; set; } = -1;
        /// <summary>User's selected audio device index (defaults to -1).</summary>
        public int SelectedAudioDeviceIndex { get; set; } = -1;
        /// <summary>Duration in seconds for audio recording.</summary>
        public int AudioDurationSeconds { get; set; } = 10;
        
        /// <summary>OS, system & network details toggles.</summary>
        public bool AttachOperatingSystemInfo { get; set; }
        public bool AttachSystemHardwareInfo { get; set; }
        public bool AttachCpuMemoryInfo { get; set; }
        public bool AttachStorageDrivesInfo { get; set; }
        public bool AttachDisplayGraphicsInfo { get; set; }
        public bool AttachNetworkSystemActivityInfo { get; set; }

        /// <summary>Email scheduling window & custom email subject/body templates.</summary>
        public bool EmailSchedulingEnabled { get; set; } = true;
        public string EmailStartTime { get; set; } = "00:00:00";
        public string EmailEndTime { get; set; } = "23:59:59";
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }

        /// <summary>Brute Force parameters & Enabled Event Triggers.</summary>
        public int BruteForceWindowMinutes { get; set; } = 5;
        public int BruteForceCount { get; set; } = 5;
        public System.Collections.Generic.List<string> EnabledEventTypes { get; set; }

        public System.Collections.Generic.List<string> EnabledPlugins { get; set; }
        public string LicenseEmail        { get; set; }
        public string SerialKey         { get; set; }
    }
}
