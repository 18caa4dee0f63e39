/*
 * Handles licensing through Microsoft Store add-ons. A purchase gets the default StoreContext,
 * ties it to an owner window, requests the add-on and, on success or an existing purchase,
 * re-checks the license through ValidateLicenseAsync. When the Store is missing, the request fails
 * or an exception occurs, the user is offered the web pricing page instead. Validation asks
 * LicenseManager for the Store license and, when it is premium, writes it to the registry and
 * clears LicenseManager's cache. Every purchase path except a verified premium license returns
 * false.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System;
using System.Runtime.InteropServices;

namespace GardeVio.Services.Licensing
{
    public class StoreLicenseProvider : ILicenseProvider
    {
        public bool IsStoreContext => true;

        // Store Add-On IDs
        private const string PremiumAddOnStoreId = "YOUR_STORE_ADDON_ID";

        public LicenseInfo GetCachedLicense() => LicenseManager.GetLicenseInformation();

        /// <summary>
        /// COM interface used to give the StoreContext an owner window, which a desktop app needs
        /// before the Store can show purchase UI.
        /// </summary>
        [ComImport, Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IInitializeWithWindow
        {
            void Initialize(IntPtr hwnd);
        }

        public async Task<bool> PurchaseLicenseAsync(IWin32Window owner = null, string storeAddonId = null)
        {
            // A null or empty id falls back to the premium add-on constant, so callers without an
            // id buy premium.
            string addonIdToPurchase = string.IsNullOrEmpty(storeAddonId) ? PremiumAddOnStoreId : storeAddonId;

            try
            {
                var context = Windows.Services.Store.StoreContext.GetDefault();
                // Without a StoreContext nothing can be bought, so the browser offer replaces the
                // Store flow and the method reports no purchase.
                if (context == null)
                {
                    Logger.Log("StoreContext.GetDefault() returned null. Falling back to browser.");
                    var result = MessageBox.Show(
                        "Microsoft Store is not available. Open purchase page in browser?",
                        "Store Unavailable",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question
                    );
                    if (result == DialogResult.Yes)
                    {
                        Process.Start("https://pricing-portal.example/pricing/?utm_source=app&utm_medium=store_fallback_null&utm_campaign=premium_upgrade");
                    }
                    return false;
                }

                // The handle comes from the given owner, then from the first open form, and
                // otherwise stays zero; with zero the purchase is still attempted, only without
                // owner initialization.
                IntPtr handle = IntPtr.Zero;
                if (owner != null)
                {
                    handle = owner.Handle;
                }
                else if (Application.OpenForms.Count > 0)
                {
                    handle = Application.OpenForms[0].Handle;
                }

                if (handle != IntPtr.Zero)
                {
                    Logger.Log($"Initializing StoreContext with handle: {handle}");
                    // The cast goes through object so the runtime queries the COM object for the
                    // interface instead of applying a compile-time conversion.
                    var initialized = (IInitializeWithWindow)(object)context;
                    initialized.Initialize(handle);
                }
                else
                {
                    Logger.Log("Warning: No window handle found for StoreContext initialization");
                }

                Logger.Log("Requesting purchase for " + addonIdToPurchase + "...");
                var purchaseResult = await context.RequestPurchaseAsync(addonIdToPurchase).AsTask();
                
                Logger.Log($"Purchase request completed. Status: {purchaseResult.Status}, ExtendedError: {purchaseResult.ExtendedError?.Message ?? "None"}");

                // AlreadyPurchased counts as success, so a user who already owns the add-on gets
                // it activated rather than an error.
                if (purchaseResult.Status == Windows.Services.Store.StorePurchaseStatus.Succeeded || 
                    purchaseResult.Status == Windows.Services.Store.StorePurchaseStatus.AlreadyPurchased)
                {
                    // Calls this class's own validation without a key or email; it reads the Store
                    // license and, if premium, saves it, so true here means the license was also
                    // persisted.
                    var verification = await ValidateLicenseAsync();
                    if (verification.IsPremium)
                    {
                        return true;
                    }
                    else
                    {
                        // The message depends on the status: an already-owned add-on that fails
                        // verification points at the signed-in account, and a fresh purchase
                        // points at delayed sync; both suggest Restore Purchases.
                        string msg = (purchaseResult.Status == Windows.Services.Store.StorePurchaseStatus.AlreadyPurchased) 
                            ? "The Store reports you already have a subscription, but we could not verify it on this device. Please ensure you are signed into Windows with the account that made the purchase, and try 'Restore Purchases'."
                            : "Purchase succeeded, but activation verification failed. Please try clicking 'Restore Purchases' in a few moments to sync the license.";

                        MessageBox.Show(
                            msg,
                            "Verification Pending",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning
                        );
                        return false;
                    }
                }
                else
                {
                    // Log failure
                    Logger.Log($"Store purchase failed with status: {purchaseResult.Status}");

                    // Offer website fallback
                    var fallbackResult = MessageBox.Show(
                        $"Store purchase did not complete.\nStatus: {purchaseResult.Status}\n\nWould you like to purchase via our website instead?",
                        "Purchase Incomplete",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question
                    );

                    // The answer only decides whether the browser opens; the result stays false
                    // either way.
                    if (fallbackResult == DialogResult.Yes)
                    {
                        Process.Start("https://pricing-portal.example/pricing/?utm_source=app&utm_medium=store_failure&utm_campaign=premium_upgrade");
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the Store calls, the COM cast or verification all end here with
                // the same browser offer and a false result.
                Logger.Log($"Store purchase error: {ex.Message}");

                var fallbackResult = MessageBox.Show(
                    $"The Microsoft Store could not be reached.\n\nError: {ex.Message}\n\nWould you like to purchase a license via our website instead?",
                    "Store Unavailable",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );

                if (fallbackResult == DialogResult.Yes)
                {
                    Process.Start("https://pricing-portal.example/pricing/?utm_source=app&utm_medium=store_fallback&utm_campaign=premium_upgrade");
                }
                return false;
            }
        }

        public async Task<LicenseValidationResult> ValidateLicenseAsync(string key = null, string email = null)
        {
            // The key and email parameters are ignored; only LicenseManager's Store check decides
            // the result.
            var result = await LicenseManager.CheckWindowsStoreLicense();
            if (result.IsValid && result.IsPremium)
            {
                string currentEmail = null;
                // Settings errors are swallowed so that they cannot stop a valid premium license
                // from being saved.
                try {
                    var sm = new SettingsManager();
                    currentEmail = sm.LoadSettings().LicenseEmail;
                } catch {}

                // The email comes from the saved settings first, then from the current license
                // information; if both are empty, null is stored.
                if (string.IsNullOrEmpty(currentEmail))
                {
                    currentEmail = LicenseManager.GetLicenseInformation().LicenseEmail;
                }

                // Store licenses have no serial key, so null is passed for the key.
                LicenseManager.SaveLicenseToRegistry(result, null, string.IsNullOrEmpty(currentEmail) ? null : currentEmail);
                LicenseManager.ClearCache();
            }
            return result;
        }
    }
}
