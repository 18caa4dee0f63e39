/*
 * Holds the Telegram plugin settings and stores them as indented UTF-8 JSON in config.json inside
 * a plugin folder. Load returns defaults when the file is missing, unreadable or parses to null,
 * and always attaches the given log callback. Save creates the folder first and reports failures
 * through that callback instead of throwing.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace GardeVio.Plugin.Telegram
{
    public class TelegramPluginConfig
    {
        public bool Enabled { get; set; } = false;
        public string BotToken { get; set; } = string.Empty;
        public string ChatId { get; set; } = string.Empty;
        public bool AttachPhoto { get; set; }
        public bool AttachScreenshot { get; set; } = false;
        public bool AttachAudio { get; set; } = false;
        public string NotifyOnRiskLevel { get; set; } = "All";
        public int CooldownSeconds { get; set; } = 30;
        /// <summary>
        /// Serialized with the settings, so each Save also writes it back; it keeps
        /// DateTime.MinValue when absent from the file.
        /// </summary>
        public DateTime LastNotificationSentUtc { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Kept out of the JSON, so Load must reassign it on every path.
        /// </summary>
        [JsonIgnore]
        public Action<string> LogAction { get; set; } = null;

        private static string SettingsPath(string folder) => Path.Combine(folder, "config.json");

        public static TelegramPluginConfig Load(string pluginFolder, Action<string> log = null)
        {
            string path = SettingsPath(pluginFolder);
            if (!File.Exists(path))
                return new TelegramPluginConfig { LogAction = log };

            try
            {
                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                var cfg = JsonConvert.DeserializeObject<TelegramPluginConfig>(json);
                // Newtonsoft yields null for empty or literal null JSON text.
                if (cfg == null) return new TelegramPluginConfig { LogAction = log };
                cfg.LogAction = log;
                return cfg;
            }
            catch (Exception ex)
            {
                // Parse and IO errors are logged only when a callback was given.
                log?.Invoke("[Telegram] Config load failed: " + ex.Message);
                return new TelegramPluginConfig { LogAction = log };
            }
        }

        public void Save(string pluginFolder)
        {
            try
            {
                Directory.CreateDirectory(pluginFolder);
                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(SettingsPath(pluginFolder), json, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Errors are swallowed, so callers cannot tell whether the write succeeded.
                LogAction?.Invoke("[Telegram] Config save failed: " + ex.Message);
            }
        }
    }
}
