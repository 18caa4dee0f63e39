/*
 * Connects the host's notification contract to Slack. Initialize loads the saved configuration.
 * SendAsync filters each login event by risk level and cooldown, hands it to the shared sender,
 * and on success stamps the send time and saves. The settings panel edits the same configuration
 * object, and it is saved on every change and whenever focus leaves the panel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using GardeVio.Contracts;

namespace GardeVio.Plugin.Slack
{
    public sealed class SlackPlugin : INotificationPlugin
    {
        public string Id { get; } = "slack";
        public string Name { get; } = "Slack";
        public string Version { get; } = "2.0.0";
        public string Author { get; } = "Login AlertX";
        public string Icon { get; } = "slack";
        public Color BrandColor { get; } = Color.FromArgb(74, 21, 75);

        private string _pluginFolder;
        private IPluginUIHost _uiHost;
        private SlackPluginConfig _config = new SlackPluginConfig();
        private readonly SlackSender _sender = new SlackSender();
        private volatile SlackSettingsPanel _uiPanel;

        public bool IsConfigured =>
            _config != null && _config.Enabled && !string.IsNullOrWhiteSpace(_config.WebhookUrl);

        public MediaRequirements WantsMedia => MediaRequirements.None;

        public void Initialize(string pluginDataFolder, IPluginUIHost uiHost)
        {
            _pluginFolder = pluginDataFolder;
            _uiHost = uiHost;
            _config = SlackPluginConfig.Load(pluginDataFolder);
        }

        public async Task<bool> SendAsync(LoginEventDto evt, CancellationToken cancellationToken = default)
        {
            // Returns false without any network call when disabled, the webhook address is
            // blank, the event is below the chosen risk level or the last post is within the cooldown.
            int risk = Array.IndexOf(new[] { "Normal", "Low", "Medium", "High" }, evt.RiskLevel);
            // The index maps Normal, Low, Medium and High to 0 through 3, and anything else, null
            // included, to -1. So "Medium" passes MediumAndAbove but not HighOnly, and an unknown
            // level passes only when neither filter is chosen.
            if (!IsConfigured || _config.NotifyOnRiskLevel == "MediumAndAbove" && risk < 2 || _config.NotifyOnRiskLevel == "HighOnly" && risk < 3
                || DateTime.UtcNow < _config.LastNotificationSentUtc.AddSeconds(_config.CooldownSeconds))
                return false;

            if (!await _sender.SendAsync(_config.WebhookUrl, evt, cancellationToken).ConfigureAwait(false))
                return false;
            // The cooldown starts only after a successful post, and saving keeps the stamp across
            // restarts.
            _config.LastNotificationSentUtc = DateTime.UtcNow;
            _config.Save(_pluginFolder);
            return true;
        }

        public Control GetSettingsPanel()
        {
            if (_uiPanel != null)
                return _uiPanel;

            var panel = new SlackSettingsPanel(_config, _uiHost);

            panel.TestRequested = async webhookUrl =>
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    return await _sender.SendTestAsync(webhookUrl, cts.Token).ConfigureAwait(false);
                }
            };

            panel.SettingsChanged += () => SaveSettings();
            panel.Leave += (s, e) => SaveSettings();

            // If two callers race, the first panel stored wins and the other newly built panel is
            // disposed.
            var old = Interlocked.CompareExchange(ref _uiPanel, panel, null);
            if (old != null) panel.Dispose();

            return _uiPanel;
        }

        public void SaveSettings()
        {
            // Before Initialize there is no folder, so nothing is saved.
            if (string.IsNullOrEmpty(_pluginFolder))
                return;

            _uiPanel?.ApplyToConfig();

            _config.Save(_pluginFolder);
        }

        public void Shutdown()
        {
            var p = _uiPanel;
            if (p != null)
            {
                // The field is cleared before disposal so a later GetSettingsPanel builds a fresh
                // panel.
                _uiPanel = null;
                p.Dispose();
            }
        }
    }
}
