/*
 * Contract shared by Store and web-key licensing: report Store context, validate a license, start
 * a purchase and read the cached license.
 */
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GardeVio.Services.Licensing
{
    public interface ILicenseProvider
    {
        bool IsStoreContext { get; }
        Task<LicenseValidationResult> ValidateLicenseAsync(string key = null, string email = null);
        Task<bool> PurchaseLicenseAsync(IWin32Window owner = null, string storeAddonId = null);
        LicenseInfo GetCachedLicense();
    }
}
