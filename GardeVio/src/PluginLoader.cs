using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GardeVio.Contracts;

namespace GardeVio
{
    /// <summary>
    /// Plugin loader — discovers INotificationPlugin implementations from
    /// subfolders inside the exe's local <c>plugins</c> folder.
    ///
    /// Each subfolder must contain a plugin.json manifest naming the entry
    /// assembly (relative to the subfolder) and the entry class.
    ///
    /// Paid plugins (IsPaid = true in their plugin.json) are subject to license
    /// verification via <see cref="LicenseManager.IsPluginEntitledAsync"/>.
    /// </summary>
    public sealed class PluginLoader
    {
        // ── Public state ─────────────────────────────────────────────────

        /// <summary>All successfully loaded and initialized plugins (ready to dispatch).</summary>
        public IReadOnlyList<INotificationPlugin> LoadedPlugins => _plugins.ConvertAll(p => p).AsReadOnly();

        /// <summary>Paid plugins that were found but not licensed. Shown (locked) in the Extensions tab.</summary>
        public IReadOnlyList<UnlicensedPluginInfo> UnlicensedPlugins => _unlicensed.ConvertAll(u => u).AsReadOnly();

        // ── Static constructor — register assembly resolver ──────────────

        static PluginLoader()
        {
            // Register a handler that fires when the CLR cannot bind a
            // dependency referenced by a plugin (e.g. NAudio.Core, MimeKit, Google.Apis.*).
            // We scan the current AppDomain for any already-loaded assembly that
            // matches the requested name.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // The handler only reuses assemblies already in the AppDomain and does no disk
                // probing. Returning null lets the CLR raise its normal load failure.
                try
                {
                    var requested = new AssemblyName(args.Name).Name;
                    var found = AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a =>
                            string.Equals(a.GetName().Name, requested,
                                          StringComparison.OrdinalIgnoreCase));
                    if (found != null) return found;
                }
                catch (Exception ex)
                {
                    Logger.Log("[PluginLoader] AssemblyResolve error for '" + args.Name + "': " + ex.Message);
                }
                return null;
            };
        }

        // ── Private state ────────────────────────────────────────────────

        private readonly List<INotificationPlugin> _plugins      = new List<INotificationPlugin>();
        private readonly List<UnlicensedPluginInfo> _unlicensed  = new List<UnlicensedPluginInfo>();

        // Prevents concurrent LoadPluginsAsync calls (e.g. two rapid Save clicks)
        // from both iterating _plugins and calling Shutdown()+Initialize() simultaneously.
        private readonly SemaphoreSlim _loadLock = new SemaphoreSlim(1, 1);

        // ── Paths ────────────────────────────────────────────────────────

        /// <summary>
        /// Returns the plugins root directory relative to the exe.
        /// Try {appbase}/plugins and then {appbase}/../plugins depending on deployment layout.
        /// </summary>
        public static string PluginsFolder
        {
            get
            {
                string appBase = AppDomain.CurrentDomain.BaseDirectory;
                // 1. Look inside bin/{plugins}
                string innerPath = Path.Combine(appBase, "plugins");
                if (Directory.Exists(innerPath)) return innerPath;

                // 2. Look in parent directory (install root folder layout)
                string parentPath = Path.GetFullPath(Path.Combine(appBase, "..", "plugins"));
                if (Directory.Exists(parentPath)) return parentPath;

                // Default to inner if neither exists yet (first run)
                return innerPath;
            }
        }

        /// <summary>
        /// Returns the user-writable root for plugin data and settings.
        /// %APPDATA%\GardeVio\plugins — never inside %LOCALAPPDATA%\Programs\GardeVio\.
        /// </summary>
        public static string PluginDataRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GardeVio", "plugins");

        // ── Public API ───────────────────────────────────────────────────

        /// <summary>
        /// Async implementation of plugin discovery and initialization.
        /// </summary>
        public async Task LoadPluginsAsync(IPluginUIHost uiHost = null)
        {
            // Serializes reloads so shutdown, clearing and re-initialization of the lists never
            // interleave. The lists are not otherwise locked.
            await _loadLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Existing plugins are shut down before the lists are cleared. A plugin that
                // throws here is still dropped.
                foreach (var p in _plugins)
                {
                    try { p.Shutdown(); }
                    catch (Exception ex) { Logger.Log("[PluginLoader] Shutdown error for '" + p.Name + "': " + ex.Message); }
                }
                _plugins.Clear();
                _unlicensed.Clear();

                string folder = PluginsFolder;
                Logger.Log("[PluginLoader] Resolved plugins folder path: '" + folder + "'");
                if (!Directory.Exists(folder))
                {
                    Logger.Log("[PluginLoader] No plugins folder found (no plugins installed).");
                    return;
                }

                var subDirs = Directory.GetDirectories(folder);
                Logger.Log($"[PluginLoader] Scanning {subDirs.Length} plugin folder(s)...");

                foreach (var pluginDir in subDirs)
                {
                    // Folders load one at a time in the order GetDirectories returns. That order
                    // decides which folder wins when two plugins report the same Id.
                    await TryLoadPluginAsync(pluginDir, uiHost).ConfigureAwait(false);
                }

                Logger.Log($"[PluginLoader] Loaded {_plugins.Count} licensed plugin(s), {_unlicensed.Count} unlicensed.");
            }
            finally
            {
                _loadLock.Release();
            }
        }

        /// <summary>Scan the plugins folder, load all present plugins, and initialize them.</summary>
        public void LoadPlugins(IPluginUIHost uiHost = null)
        {
            LoadPluginsAsync(uiHost).GetAwaiter().GetResult();
        }

        /// <summary>Look up a loaded plugin by ID (case-insensitive). Returns null if not found.</summary>
        public INotificationPlugin GetPlugin(string id) =>
            _plugins.Find(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

        // ── Async load helper ────────────────────────────────────────────

        private async Task TryLoadPluginAsync(string pluginDir, IPluginUIHost uiHost)
        {
            string manifestPath = Path.Combine(pluginDir, "plugin.json");
            if (!File.Exists(manifestPath))
            {
                Logger.Log("[PluginLoader] Skipping '" + pluginDir + "' — no plugin.json found.");
                return;
            }

            PluginManifest manifest;
            string manifestJson;
            try
            {
                manifestJson = File.ReadAllText(manifestPath);
                // An empty or "null" manifest deserializes to null and is rejected by the check
                // below.
                manifest = JsonConvert.DeserializeObject<PluginManifest>(manifestJson);
            }
            catch (Exception ex)
            {
                Logger.Log("[PluginLoader] Failed to parse manifest in '" + pluginDir + "': " + ex.Message);
                return;
            }

            if (manifest == null || string.IsNullOrWhiteSpace(manifest.EntryAssembly) ||
                string.IsNullOrWhiteSpace(manifest.EntryClass))
            {
                Logger.Log("[PluginLoader] Manifest in '" + pluginDir + "' is missing EntryAssembly or EntryClass. Skipping.");
                return;
            }

            // ── Resolve the entry assembly ────────────────────────────────
            string assemblyPath = Path.Combine(pluginDir, manifest.EntryAssembly);
            if (!File.Exists(assemblyPath))
            {
                Logger.Log("[PluginLoader] Assembly not found: '" + assemblyPath + "'. Skipping plugin '" + manifest.Name + "'.");
                return;
            }

            try
            {
                // Load the assembly from disk
                var asm = Assembly.LoadFrom(assemblyPath);

                // Find and instantiate the entry class
                Type entryType = asm.GetType(manifest.EntryClass, throwOnError: false);
                if (entryType == null)
                {
                    Logger.Log("[PluginLoader] Class '" + manifest.EntryClass + "' not found in '" + assemblyPath + "'. Skipping.");
                    return;
                }

                if (!typeof(INotificationPlugin).IsAssignableFrom(entryType))
                {
                    Logger.Log("[PluginLoader] '" + manifest.EntryClass + "' does not implement INotificationPlugin. Skipping.");
                    return;
                }

                // Requires a public parameterless constructor. A missing one or a constructor
                // exception is caught below and skips only this plugin.
                var plugin = (INotificationPlugin)Activator.CreateInstance(entryType);

                // Duplicate guard: skip if a plugin with the same ID is already loaded
                if (_plugins.Exists(p => string.Equals(p.Id, plugin.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.Log("[PluginLoader] Skipping plugin from '" + pluginDir + "' — ID '" + plugin.Id + "' already loaded.");
                    return;
                }

                // ── Version gate ───────────────────────────────────────────
                if (!string.IsNullOrWhiteSpace(manifest.MinHostVersion))
                {
                    if (Version.TryParse(manifest.MinHostVersion, out var required))
                    {
                        // Compares against the host assembly version. An unparseable
                        // MinHostVersion disables the gate rather than blocking the plugin.
                        var execVersionStr = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
                        Version.TryParse(execVersionStr, out var current);
                        // Version comparison is numeric per component, so 1.10 counts as newer
                        // than 1.9.
                        if (current != null && current < required)
                        {
                            Logger.Log(string.Format(
                                "[PluginLoader] Skipping '{0}' — requires host v{1} (current: {2}).",
                                manifest.Name, manifest.MinHostVersion, current));
                            return;
                        }
                    }
                }

                // ── Manifest ID cross-check ───────────────────────────────
                if (!string.IsNullOrWhiteSpace(manifest.Id) &&
                    !string.Equals(plugin.Id, manifest.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // Mismatched ids are only logged. The plugin still loads under its own Id.
                    Logger.Log("[PluginLoader] WARNING: manifest declares id='" + manifest.Id +
                               "' but plugin reports Id='" + plugin.Id + "'. " +
                               "GetPlugin() lookups by manifest id will fail.");
                }

                // ── License gate for paid plugins ─────────────────────────
                if (manifest.IsPaid)
                {
                    // The entitlement check is awaited per paid plugin, so a slow license lookup
                    // delays every folder after it.
                    bool entitled = await LicenseManager.IsPluginEntitledAsync(
                                        manifest.Id, manifest.StoreAddonId ?? string.Empty)
                                        .ConfigureAwait(false);
                    if (!entitled)
                    {
                        Logger.Log("[PluginLoader] Plugin '" + manifest.Name + "' is not licensed — added to unlicensed list.");
                        _unlicensed.Add(new UnlicensedPluginInfo
                        {
                            Id           = manifest.Id           ?? plugin.Id,
                            Name         = manifest.Name         ?? plugin.Name,
                            Version      = manifest.Version      ?? plugin.Version,
                            Icon         = plugin.Icon,
                            BrandColor   = plugin.BrandColor,
                            StoreAddonId = manifest.StoreAddonId ?? string.Empty
                        });
                        return; // Do NOT initialize or register in _plugins
                    }
                }

                // Auto-migrate: move settings left in the binary folder by old plugin
                // versions into the writable APPDATA data folder before initializing.
                string dataFolder = Path.Combine(PluginDataRoot, Path.GetFileName(pluginDir));
                // Must run before Initialize so the plugin reads the migrated settings on its
                // first load.
                MigratePluginData(pluginDir, dataFolder);

                // Initialize with user-writable data folder
                plugin.Initialize(dataFolder, uiHost);
                // Added only after Initialize returns. A plugin whose Initialize throws is logged
                // and left out of LoadedPlugins.
                _plugins.Add(plugin);

                Logger.Log(string.Format(
                    "[PluginLoader] Loaded plugin: '{0}' v{1}. " +
                    "Configured={2}",
                    plugin.Name, plugin.Version,
                    plugin.IsConfigured));
            }
            catch (Exception ex)
            {
                Logger.Log("[PluginLoader] Failed to load plugin from '" + assemblyPath + "': " + ex.Message + "\nStackTrace: " + ex.StackTrace);
            }
        }

        // ── Data migration ───────────────────────────────────────────────

        /// <summary>
        /// Copies <c>settings.json</c> from the old binary folder into the writable
        /// APPDATA data folder if the new location doesn't yet have one.
        /// </summary>
        private static void MigratePluginData(string binaryDir, string dataDir)
        {
            string oldSettings = Path.Combine(binaryDir, "settings.json");
            string newSettings = Path.Combine(dataDir,   "settings.json");
            // Copies rather than moves, and never overwrites existing settings, so the migration
            // happens at most once per data folder.
            if (File.Exists(oldSettings) && !File.Exists(newSettings))
            {
                try
                {
                    Directory.CreateDirectory(dataDir);
                    File.Copy(oldSettings, newSettings);
                    Logger.Log("[PluginLoader] Migrated settings: '" + oldSettings + "' → '" + newSettings + "'");
                }
                catch (Exception ex)
                {
                    Logger.Log("[PluginLoader] Migration failed for '" + oldSettings + "': " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Represents a paid plugin that is present on disk but not yet licensed.
    /// Displayed (locked) in the Extensions tab.
    /// </summary>
    public sealed class UnlicensedPluginInfo
    {
        public string Id           { get; set; }
        public string Name         { get; set; }
        public string Version      { get; set; }
        public string Icon         { get; set; }
        public Color  BrandColor   { get; set; }
        public string StoreAddonId { get; set; }
    }
}
