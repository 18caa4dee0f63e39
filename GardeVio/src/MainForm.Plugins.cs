using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GardeVio.Contracts;
using GardeVio.UI;
using GardeVio.UI.Helpers;

namespace GardeVio
{
    /// <summary>
    /// The Plugins tab: the plug-ins PluginLoader found, each with its enable toggle, its own
    /// settings panel and Save, and the paid ones not yet licensed, locked with a buy button.
    /// </summary>
    public partial class MainForm : Form
    {
        private const int PluginCardWidth = 710;
        private Task _pluginLoadTask;
        private FlowLayoutPanel _pluginCardsPanel;
        private readonly Dictionary<string, Control> _pluginCards = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Control> _placedPluginPanels = new List<Control>();

        /// <summary>
        /// Loads the plug-ins off the UI thread (their licence checks may wait on the Store), then
        /// fills the tab.
        /// </summary>
        private void StartPluginLoading()
        {
            _pluginLoader = new PluginLoader();
            _activatePluginCardAction = id =>
            {
                if (id == null || !_pluginCards.TryGetValue(id, out var card)) return;
                ShowTab(btnNavPlugins, panelPlugins);
                panelPlugins.ScrollControlIntoView(card);
            };
            BuildPluginsPanel();
            _pluginLoadTask = LoadPluginsOffUiThreadAsync(null);
        }

        private Task LoadPluginsOffUiThreadAsync(string activateId)
        {
            return Task.Run(() => _pluginLoader.LoadPluginsAsync(_pluginUIHost)).ContinueWith(t =>
            {
                if (t.IsFaulted) Logger.Log("[Plugins] Loading failed: " + t.Exception.GetBaseException().Message);
                RunWhenHandleReady(() =>
                {
                    BuildPluginsPanel();
                    _activatePluginCardAction?.Invoke(activateId);
                });
            });
        }

        /// <summary>Runs action on the UI thread once the window has a handle.</summary>
        private void RunWhenHandleReady(Action action)
        {
            int started = 0;
            Action run = () =>
            {
                if (Interlocked.Exchange(ref started, 1) != 0) return;
                try { BeginInvoke((MethodInvoker)(() => { if (!IsDisposed) action(); })); }
                catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException) { }
            };
            EventHandler onCreated = null;
            onCreated = (s, e) => { HandleCreated -= onCreated; run(); };
            HandleCreated += onCreated;
            if (IsHandleCreated) run();
        }

        private void BuildPluginsPanel()
        {
            _isInitializingPlugins = true;
            panelPlugins.SuspendLayout();
            try
            {
                // The plug-ins keep their settings panels; only the window's own cards go.
                DetachPluginPanels(false);
                foreach (Control c in panelPlugins.Controls.Cast<Control>().ToList())
                    c.Dispose();
                panelPlugins.Controls.Clear();
                _pluginToggleCards.Clear();
                _pluginCards.Clear();

                var header = CreateContentHeaderPanel(new Point(10, 10), new Size(PluginCardWidth, 80), "plugin",
                    "Plugins", new Point(95, 15), primaryColor,
                    "Send your login alerts to other apps", new Point(95, 45), false, true);

                _pluginCardsPanel = new FlowLayoutPanel
                {
                    Location = new Point(10, header.Bottom + 20),
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    BackColor = transparentColor
                };
                panelPlugins.Controls.AddRange(new Control[] { header, _pluginCardsPanel });

                var loaded = _pluginLoader?.LoadedPlugins ?? new List<INotificationPlugin>();
                var unlicensed = _pluginLoader?.UnlicensedPlugins ?? new List<UnlicensedPluginInfo>();
                if (_pluginLoadTask == null || !_pluginLoadTask.IsCompleted)
                    _pluginCardsPanel.Controls.Add(CreateInAppLabel("Loading plug-ins…", Point.Empty));
                else if (loaded.Count == 0 && unlicensed.Count == 0)
                    _pluginCardsPanel.Controls.Add(CreateInAppLabel("No plug-ins installed (" + PluginLoader.PluginsFolder + ").", Point.Empty));

                var enabledList = settingsManager.LoadSettings().EnabledPlugins ?? new List<string>();
                bool premiumActive = LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
                foreach (var plugin in loaded)
                    _pluginCardsPanel.Controls.Add(CreatePluginCard(plugin, enabledList.Contains(plugin.Id), premiumActive));
                foreach (var info in unlicensed)
                    _pluginCardsPanel.Controls.Add(CreateLockedPluginCard(info));
            }
            finally
            {
                panelPlugins.ResumeLayout(true);
                _isInitializingPlugins = false;
            }
            // The admin policy may still lock a plug-in the licence allows.
            if (_pluginToggleCards.Count > 0) RefreshAdminMode();
        }

        /// <summary>Takes the plug-ins' panels off the cards; disposed too when the plug-ins are about to be reloaded.</summary>
        private void DetachPluginPanels(bool dispose)
        {
            foreach (var panel in _placedPluginPanels)
            {
                panel.Parent?.Controls.Remove(panel);
                if (dispose) panel.Dispose();
            }
            _placedPluginPanels.Clear();
        }

        /// <summary>An icon key IconHelper draws: the plug-in's own, else the plug shape.</summary>
        private static string PluginIconKey(string icon) => IconHelper.GetIcon(icon, 16) != null ? icon : "plugin";

        private Control CreatePluginCard(INotificationPlugin plugin, bool enabled, bool premiumActive)
        {
            var card = CreateModernCard(Point.Empty, new Size(PluginCardWidth, 100), null, true, plugin.BrandColor);
            card.Margin = new Padding(0, 0, 0, 16);

            var toggle = CreateModernToggleCard(plugin.Name, "Version " + plugin.Version + " · send each login alert to " + plugin.Name,
                premiumActive ? "" : "PREMIUM", PluginIconKey(plugin.Icon), plugin.BrandColor,
                new Point(16, 16), new Size(PluginCardWidth - 32, 64), 1, true);
            toggle.Enabled = premiumActive;
            toggle.Checked = enabled;
            toggle.CheckedChanged += (s, e) => SavePluginToggles();
            _pluginToggleCards[plugin.Id] = toggle;
            card.Controls.Add(toggle);

            Control settingsPanel = null;
            try { settingsPanel = plugin.GetSettingsPanel(); }
            catch (Exception ex) { Logger.Log("[Plugins] '" + plugin.Name + "' has no settings panel: " + ex.Message); }

            var btnSave = CreateModernButton("Save", primaryColor, 120);
            var lblStatus = new Label { Font = captionFont, ForeColor = textMutedColor, AutoSize = true, BackColor = transparentColor };
            btnSave.Click += (s, e) =>
            {
                try
                {
                    plugin.SaveSettings();
                    lblStatus.Text = plugin.Name + " settings saved.";
                    lblStatus.ForeColor = successColor;
                }
                catch (Exception ex)
                {
                    Logger.Log("[Plugins] Save failed for '" + plugin.Name + "': " + ex.Message);
                    lblStatus.Text = "Could not save: " + ex.Message;
                    lblStatus.ForeColor = dangerColor;
                }
            };
            card.Controls.AddRange(new Control[] { btnSave, lblStatus });

            Action layout = () =>
            {
                int y = toggle.Bottom + 12;
                if (settingsPanel != null && !settingsPanel.IsDisposed)
                {
                    settingsPanel.Location = new Point(16, y);
                    settingsPanel.Width = PluginCardWidth - 32;
                    y = settingsPanel.Bottom + 12;
                }
                btnSave.Location = new Point(16, y);
                lblStatus.Location = new Point(btnSave.Right + 12, y + (btnSave.Height - lblStatus.Height) / 2);
                card.Height = btnSave.Bottom + 16;
            };
            if (settingsPanel != null)
            {
                card.Controls.Add(settingsPanel);
                _placedPluginPanels.Add(settingsPanel);
                settingsPanel.SizeChanged += (s, e) => layout();
            }
            layout();
            _pluginCards[plugin.Id] = card;
            return card;
        }

        private Control CreateLockedPluginCard(UnlicensedPluginInfo info)
        {
            var card = CreateModernCard(Point.Empty, new Size(PluginCardWidth, 84), null, true, info.BrandColor);
            card.Margin = new Padding(0, 0, 0, 16);

            var icon = CreateIconPanel(new Point(16, 20), new Size(44, 44), PluginIconKey(info.Icon), info.BrandColor, Color.FromArgb(28, info.BrandColor), 8);
            var title = new Label { Text = info.Name, Font = _navBoldFont, ForeColor = textColor, Location = new Point(72, 18), AutoSize = true, BackColor = transparentColor, UseMnemonic = false };
            var line = new Label { Text = "Version " + info.Version + " · paid plug-in, locked until purchased", Font = captionFont, ForeColor = textMutedColor, Location = new Point(72, 42), AutoSize = true, BackColor = transparentColor, UseMnemonic = false };
            var lockIcon = CreateIconPanel(new Point(PluginCardWidth - 190, 28), new Size(28, 28), "lock", textMutedColor, transparentColor, 2);
            var btnBuy = CreateModernButton("Buy", info.BrandColor, 120);
            btnBuy.Location = new Point(PluginCardWidth - 150, 24);
            var lblStatus = new Label { Font = captionFont, ForeColor = textMutedColor, AutoSize = true, Location = new Point(72, 62), BackColor = transparentColor, UseMnemonic = false };

            btnBuy.Click += async (s, e) =>
            {
                btnBuy.Enabled = false;
                lblStatus.ForeColor = textMutedColor;
                lblStatus.Text = "Opening the Store…";
                bool purchased = await LicenseManager.RequestPluginPurchaseAsync(info.StoreAddonId, this);
                if (IsDisposed || btnBuy.IsDisposed) return;
                if (purchased)
                {
                    lblStatus.Text = "Purchased. Loading " + info.Name + "…";
                    // The plug-ins' panels go here, on the UI thread, before the loader shuts the plug-ins down.
                    DetachPluginPanels(true);
                    await LoadPluginsOffUiThreadAsync(info.Id);
                    return;
                }
                Logger.Log("[Plugins] '" + info.Name + "' not purchased.");
                lblStatus.Text = "Not purchased.";
                lblStatus.ForeColor = dangerColor;
                btnBuy.Enabled = true;
            };

            card.Controls.AddRange(new Control[] { icon, title, line, lockIcon, btnBuy, lblStatus });
            _pluginCards[info.Id] = card;
            return card;
        }

        /// <summary>
        /// Keeps the plug-in toggles in settings' EnabledPlugins (ids of plug-ins not shown stay),
        /// then writes the service's copy and tells it.
        /// </summary>
        private void SavePluginToggles()
        {
            if (_isInitializingPlugins || _isUpdatingUI) return;
            try
            {
                var fresh = settingsManager.LoadSettings();
                var enabled = (fresh.EnabledPlugins ?? new List<string>()).Where(id => !_pluginToggleCards.ContainsKey(id)).ToList();
                enabled.AddRange(_pluginToggleCards.Where(kvp => kvp.Value.Checked).Select(kvp => kvp.Key));
                fresh.EnabledPlugins = enabled;
                settings.EnabledPlugins = enabled;
                settingsManager.SaveSettings(fresh);
                SettingsWriter.Write(fresh, LicenseManager.GetEffectiveLicenseSource(), LicenseManager.IsPremiumOrTrialActive(), LicenseManager.GetEffectiveLicenseExpiry(), LicenseManager.GetLicenseEmail(), LicenseManager.GetSerialKey());
                Logger.Log("[Plugins] Enabled plug-ins: " + string.Join(", ", enabled));
                NotifyServiceSettingsUpdated(Environment.UserName);
            }
            catch (Exception ex)
            {
                Logger.Log("[Plugins] Saving the enabled plug-ins failed: " + ex.Message);
            }
        }
    }
}
