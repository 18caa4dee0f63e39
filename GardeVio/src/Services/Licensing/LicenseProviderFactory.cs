/*
 * Picks the licensing implementation at run time. It uses the Store provider when the process is
 * packaged and a default StoreContext exists, and otherwise the legacy web-key provider.
 */
namespace GardeVio.Services.Licensing
{
    public static class LicenseProviderFactory
    {
        public static ILicenseProvider GetProvider()
        {
            try
            {
                try {
                    // Package.Current throws when the process has no package identity; the empty
                    // catch then leads to the legacy provider.
                    var pkg = Windows.ApplicationModel.Package.Current;
                    if (Windows.Services.Store.StoreContext.GetDefault() != null)
                    {
                        return new StoreLicenseProvider();
                    }
                } catch {}
            }
            catch (System.Exception ex)
            {
                Logger.Log("Error detecting Store Context: " + ex.Message);
            }
            
            return new LegacyLicenseProvider();
        }
    }
}
