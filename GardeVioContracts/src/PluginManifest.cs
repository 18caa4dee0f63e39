namespace GardeVio.Contracts
{
    /// <summary>
    /// Describes a plugin DLL. Used by the Store (remote manifest) and by the
    /// host when loading plugins from disk.
    /// </summary>
    public sealed class PluginManifest
    {
        /// <summary>
        /// Id ties the manifest to the plugin's own Id.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        /// <summary>
        /// EntryAssembly and EntryClass tell the host which assembly and type to instantiate.
        /// </summary>
        public string EntryAssembly { get; set; }
        public string EntryClass { get; set; }
        /// <summary>
        /// Kept as a string, so any comparison with the host version needs parsing by the caller.
        /// </summary>
        public string MinHostVersion { get; set; }
        /// <summary>
        /// True when this plugin is a premium (paid via Store). 
        /// Premium plugins require an active subscription to load.
        /// </summary>
        public bool IsPaid { get; set; }
        /// <summary>
        /// The Store add-on ID this plugin belongs to (e.g. "GardeVio-Signal").
        /// Used by the premium gate to check which add-on owns this plugin.
        /// </summary>
        public string StoreAddonId { get; set; }
    }
}
