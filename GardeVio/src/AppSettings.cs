/*
 * Holds every setting as a public property so that XmlSerializer can round-trip the whole object.
 * Secrets such as the sender password and the Google and Outlook tokens sit in [XmlIgnore]
 * properties. Each has a paired Encrypted property that is written under the secret's own element
 * name, so the XML carries only the paired value. Nothing in this class links the two, so the
 * values must be copied across around each save and load. Times of day are bridged through string
 * properties because XmlSerializer does not round-trip TimeSpan values.
 */
using System;
using System.Xml.Serialization;

namespace GardeVio
{
    /// <summary>
    /// All runtime-configurable settings for the new plugin architecture.
    /// </summary>
    public class AppSettings
    {
        // ── Setup state ──
        public bool IsSetupCompleted { get; set; } = false;

        // ── SMTP Configuration ──
        public string SmtpServer { get; set; }
        /// <summary>
        /// The port has no initializer, so an unset port is 0.
        /// </summary>
        public int SmtpPort { get; set; }
        public string SenderEmail { get; set; }
        public string RecipientEmail { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        public string RecipientNumber { get; set; }

        // ── Encrypted / plaintext fields ──
        [XmlIgnore]
        public string SenderPassword { get; set; }

        /// <summary>
        /// This property takes the SenderPassword element name in the XML, so the file's
        /// SenderPassword element loads here and not into the plaintext property above.
        /// </summary>
        [XmlElement("SenderPassword")]
        public string SenderPasswordEncrypted { get; set; }

        // ── License ──
        public string SerialKey { get; set; }
        public string LicenseEmail { get; set; }

        // ── Application behaviour ──
        public bool StartOnLogin { get; set; } = false;

        // ── Attachments (Settings tab) ──
        public bool AttachScreenshot { get; set; } = false;
        public bool AttachPhoto { get; set; } = false;
        public bool AttachAudio { get; set; } = false;
        public bool AttachLoginDetails { get; set; } = true;   // Time & Username
        public bool AttachOperatingSystemInfo { get; set; } = false;
        public bool AttachSystemHardwareInfo { get; set; } = false;
        public bool AttachCpuMemoryInfo { get; set; } = false;
        public bool AttachStorageDrivesInfo { get; set; } = false;
        public bool AttachDisplayGraphicsInfo { get; set; } = false;
        public bool AttachNetworkSystemActivityInfo { get; set; } = false;

        // ── Channels (Settings tab) ──
        public bool EnableEmailNotification { get; set; } = true;
        public bool EnableWhatsAppNotification { get; set; } = false;
        public bool EnablePushNotification { get; set; } = false;

        // ── Event Types to Notify On (Settings tab) ──
        /// <summary>
        /// Stores the keys of the event types to notify on.
        /// Serialises as an XML array.
        /// </summary>
        public System.Collections.Generic.List<string> EnabledEventTypes { get; set; }

        // ── UI checkbox fields ──
        public bool AppEnabled { get; set; }
        /// <summary>
        /// Both dates are plain strings, so no format is enforced here and any text round-trips
        /// unchanged.
        /// </summary>
        public string ActivationDate { get; set; }
        public string ExpiryDate { get; set; }

        // ── Auth method ──
        public AuthMethod AuthMethod { get; set; } = AuthMethod.GoogleOAuth;

        // ── Tokens ──
        [XmlIgnore]
        public string GoogleAccessToken { get; set; }

        [XmlIgnore]
        public string GoogleRefreshToken { get; set; }

        /// <summary>
        /// The expiry is serialized directly, unlike the two tokens above, and is DateTime.MinValue
        /// when never set.
        /// </summary>
        public DateTime GoogleTokenExpiry { get; set; }

        /// <summary>
        /// This property is read and written as the GoogleAccessToken element, so the file holds
        /// this value rather than the [XmlIgnore] token above.
        /// </summary>
        [XmlElement("GoogleAccessToken")]
        public string GoogleAccessTokenEncrypted { get; set; }

        [XmlElement("GoogleRefreshToken")]
        public string GoogleRefreshTokenEncrypted { get; set; }

        [XmlIgnore]
        public string OutlookAccessToken { get; set; }

        [XmlIgnore]
        public string OutlookRefreshToken { get; set; }

        public DateTime OutlookTokenExpiry { get; set; }

        /// <summary>
        /// As with the Google tokens, the Outlook elements map to these Encrypted properties and
        /// not to the plaintext ones.
        /// </summary>
        [XmlElement("OutlookAccessToken")]
        public string OutlookAccessTokenEncrypted { get; set; }

        [XmlElement("OutlookRefreshToken")]
        public string OutlookRefreshTokenEncrypted { get; set; }

        // ── TLS ──
        public bool UseSsl { get; set; } = true;

        // ── Last activity timestamps (IT-admin tab) ──
        public DateTime LastLoginTime { get; set; }
        public DateTime LastLockTime { get; set; }
        public DateTime LastEmailSentTime { get; set; }
        public DateTime LastWhatsAppSentTime { get; set; }
        public DateTime LastPushSentTime { get; set; }


        // ── Device selections ──
        public int SelectedWebcamDeviceIndex { get; set; } = -1;

        /// <summary>
        /// Like the webcam index, -1 lies outside any zero-based device index.
        /// </summary>
        public int SelectedAudioDeviceIndex { get; set; } = -1;

        public int AudioDurationSeconds { get; set; } = 10;

        // ── Email scheduling ──
        public bool EmailSchedulingEnabled { get; set; } = true;

        [XmlIgnore]
        public TimeSpan EmailStartTime { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// Only this string form reaches the XML, because the TimeSpan above is ignored by the
        /// serializer.
        /// </summary>
        [XmlElement("EmailStartTime")]
        public string EmailStartTimeString
        {
            // The format writes hours, minutes and seconds with escaped colons, so 9.5 hours gives
            // 09:30:00. A days part is dropped, so 1.02:00:00 writes as 02:00:00.
            get => EmailStartTime.ToString(@"hh\:mm\:ss");
            // Null or unparsable text falls back to TimeSpan.Zero instead of throwing, while a
            // value such as 08:15 parses as 8 hours 15 minutes.
            set => EmailStartTime = TimeSpan.TryParse(value, out var t) ? t : TimeSpan.Zero;
        }

        [XmlIgnore]
        public TimeSpan EmailEndTime { get; set; } = TimeSpan.Zero;

        [XmlElement("EmailEndTime")]
        public string EmailEndTimeString
        {
            get => EmailEndTime.ToString(@"hh\:mm\:ss");
            // This uses the same fallback as the start time, so if both elements are missing or
            // bad, both bounds load as midnight.
            set => EmailEndTime = TimeSpan.TryParse(value, out var t) ? t : TimeSpan.Zero;
        }

        // ── Brute-force detection thresholds ──
        public int BruteForceWindowMinutes { get; set; } = 5;
        public int BruteForceCount { get; set; } = 5;

        // ── Enabled Plugins ──
        public System.Collections.Generic.List<string> EnabledPlugins { get; set; }
            = new System.Collections.Generic.List<string>();

        // ── Diagnostics ──
        public bool EnableDebugLogging { get; set; } = false;
    }
}
