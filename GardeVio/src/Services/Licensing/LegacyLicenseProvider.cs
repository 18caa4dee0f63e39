/*
 * Handles licensing outside the Store. Purchases open the web pricing page. Validation checks a
 * serial key and email with the server through LicenseManager and saves premium results to the
 * registry.
 */
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GardeVio.Services.Licensing
{
    public class LegacyLicenseProvider : ILicenseProvider
    {
        public bool IsStoreContext => false;

        public LicenseInfo GetCachedLicense() => LicenseManager.GetLicenseInformation();

        public Task<bool> PurchaseLicenseAsync(IWin32Window owner = null, string storeAddonId = null)
        {
            // Open web pricing
            System.Diagnostics.Process.Start("https://pricing-portal.example/pricing/?utm_source=app&utm_medium=settings_subscribe&utm_campaign=premium_upgrade");
            // Always false, because buying happens in the browser and the app cannot see the
            // outcome here.
            return Task.FromResult(false);
        }

        public async Task<LicenseValidationResult> ValidateLicenseAsync(string key = null, string email = null)
        {
            // Both values are required, so the server is never called with a missing key or email.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(email))
                return new LicenseValidationResult { IsValid = false, Message = "Key and Email required" };

            var result = await LicenseManager.ValidateSerialKeyWithServer(key, email);
            // A valid but non-premium result is returned without being saved.
            if (result.IsValid && result.IsPremium)
            {
                LicenseManager.SaveLicenseToRegistry(result, key, email);
            }
            return result;
        }
    }
}
