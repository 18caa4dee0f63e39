using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;

namespace GardeVio.Contracts
{
    public interface INotificationPlugin
    {
        string Id { get; }
        string Name { get; }
        string Version { get; }
        string Icon { get; }

        /// <summary>
        /// Brand colour of the integration (e.g. Telegram = Color.FromArgb(255, 0, 136, 204)).
        /// This is NEVER themed by the host.
        /// </summary>
        Color BrandColor { get; }

        // Lifecycle & Configuration
        bool IsConfigured { get; }
        /// <summary>
        /// The plugin should keep its files under pluginDataFolder and build UI through uiHost.
        /// </summary>
        void Initialize(string pluginDataFolder, IPluginUIHost uiHost);
        /// <summary>
        /// Returns false when the alert was not delivered; plugins should honour the token and stop
        /// early.
        /// </summary>
        Task<bool> SendAsync(LoginEventDto evt, CancellationToken cancellationToken = default);

        // UI
        Control GetSettingsPanel();
        /// <summary>
        /// Called to persist what the user entered in the panel from GetSettingsPanel.
        /// </summary>
        void SaveSettings();
        void Shutdown();

        /// <summary>
        /// Declares which extra media this plugin wants attached to a login event.
        /// The host reads this before calling SendAsync and captures exactly what is
        /// needed — never more. Text-only plugins return MediaRequirements.None.
        /// </summary>
        MediaRequirements WantsMedia { get; }
    }
}
