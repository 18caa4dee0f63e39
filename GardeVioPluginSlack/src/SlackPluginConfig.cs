/*
 * Holds the plugin's settings and persists them as indented JSON in the plugin data folder,
 * keeping the webhook address on disk only in encrypted form. The plain address is decrypted
 * lazily and cached. Setting it re-encrypts at once, so the serialized ciphertext follows the last
 * value set. Load falls back to defaults on a missing or unreadable file. It also migrates
 * ciphertext written under the older per-user scheme by re-encrypting it and saving.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace GardeVio.Plugin.Slack
{
    internal sealed class SlackPluginConfig
    {
        /// <summary>
        /// Encryption and decryption must use the same entropy, so changing these bytes makes
        /// previously saved webhook addresses undecryptable.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("GardeVio_SlackPlugin_LocalMachine_v1");
        private static readonly byte[] DpapiEntropyLegacy = Encoding.UTF8.GetBytes("GardeVio_SlackPlugin_v1");

        public bool Enabled { get; set; } = true;

        [JsonIgnore]
        private string _webhookUrlPlain;

        public string WebhookUrlEncrypted { get; set; }

        [JsonIgnore]
        public string WebhookUrl
        {
            get
            {
                // Null means not yet decrypted. A failed decryption caches an empty string, so it
                // is not retried until InvalidateCache.
                if (_webhookUrlPlain == null)
                    _webhookUrlPlain = DecryptLocalMachine(WebhookUrlEncrypted);
                return _webhookUrlPlain;
            }
            set
            {
                _webhookUrlPlain = value;
                WebhookUrlEncrypted = EncryptLocalMachine(value);
            }
        }

        public string NotifyOnRiskLevel { get; set; } = "All";

        public int CooldownSeconds { get; set; } = 30;

        public DateTime LastNotificationSentUtc { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Forces the next WebhookUrl read to decrypt WebhookUrlEncrypted again.
        /// </summary>
        internal void InvalidateCache() => _webhookUrlPlain = null;

        private static string SettingsPath(string folder) => Path.Combine(folder, "settings.json");

        public static SlackPluginConfig Load(string pluginFolder)
        {
            var path = SettingsPath(pluginFolder);
            if (!File.Exists(path)) return new SlackPluginConfig();

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                var cfg = JsonConvert.DeserializeObject<SlackPluginConfig>(json);
                if (cfg == null) return new SlackPluginConfig();

                var pt = DecryptLocalMachine(cfg.WebhookUrlEncrypted);
                // Empty plaintext alongside non-empty ciphertext means the machine-scoped
                // decryption failed, so the older user-scoped key is tried. On success the address
                // is re-encrypted machine-wide and saved at once.
                if (string.IsNullOrEmpty(pt) && !string.IsNullOrEmpty(cfg.WebhookUrlEncrypted))
                {
                    var legacy = DecryptLegacyCurrentUser(cfg.WebhookUrlEncrypted);
                    if (!string.IsNullOrEmpty(legacy))
                    {
                        cfg._webhookUrlPlain = legacy;
                        cfg.WebhookUrlEncrypted = EncryptLocalMachine(legacy);
                        cfg.Save(pluginFolder);
                    }
                }
                else
                {
                    cfg._webhookUrlPlain = pt;
                }

                return cfg;
            }
            catch (Exception)
            {
                // Any read or parse error yields defaults instead of an exception from Initialize.
                return new SlackPluginConfig();
            }
        }

        public void Save(string pluginFolder)
        {
            try
            {
                // Write errors are swallowed below, so callers cannot tell whether the file was
                // saved.
                Directory.CreateDirectory(pluginFolder);
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(SettingsPath(pluginFolder), json, Encoding.UTF8);
            }
            catch (Exception) { }
        }

        private static string EncryptLocalMachine(string plaintext)
        {
            if (string.IsNullOrEmpty(plaintext)) return string.Empty;
            try
            {
                var bytes = Encoding.UTF8.GetBytes(plaintext);
                // LocalMachine scope lets any account on this machine decrypt the value, not only
                // the account that saved it.
                var protectedBytes = ProtectedData.Protect(bytes, DpapiEntropy, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(protectedBytes);
            }
            catch (Exception) { return string.Empty; }
        }

        private static string DecryptLocalMachine(string ciphertext)
        {
            if (string.IsNullOrEmpty(ciphertext)) return string.Empty;
            try
            {
                var protectedBytes = Convert.FromBase64String(ciphertext);
                var bytes = ProtectedData.Unprotect(protectedBytes, DpapiEntropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return string.Empty; }
        }

        private static string DecryptLegacyCurrentUser(string ciphertext)
        {
            if (string.IsNullOrEmpty(ciphertext)) return string.Empty;
            try
            {
                var protectedBytes = Convert.FromBase64String(ciphertext);
                var bytes = ProtectedData.Unprotect(protectedBytes, DpapiEntropyLegacy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return string.Empty; }
        }
    }
}
