// Stand-in for Windows.Services.Store (the Microsoft Store licensing and purchase API; no Store
// here). Every answer is unpaid: the app licence is inactive, the user's collection is empty and
// a purchase ends NotPurchased. Only a test's own call to StoreStandIn makes it answer paid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Services.Store
{
    /// <summary>
    /// The switches a test may set: whether the process has a package identity and which add-ons
    /// the signed-in user owns. Nothing in the app sets them.
    /// </summary>
    public static class StoreStandIn
    {
        private static readonly HashSet<string> ownedAddOns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool Packaged { get; set; }

        public static void GrantAddOn(string storeId)
        {
            lock (ownedAddOns) ownedAddOns.Add(storeId);
        }

        /// <summary>Back to an unpackaged desktop app whose user owns nothing.</summary>
        public static void Reset()
        {
            Packaged = false;
            lock (ownedAddOns) ownedAddOns.Clear();
        }

        internal static string[] OwnedAddOns()
        {
            lock (ownedAddOns) return ownedAddOns.ToArray();
        }
    }

    public enum StorePurchaseStatus
    {
        Succeeded = 0,
        AlreadyPurchased = 1,
        NotPurchased = 2,
        NetworkError = 3,
        ServerError = 4
    }

    public sealed class StoreContext
    {
        private static readonly StoreContext defaultContext = new StoreContext();

        private StoreContext()
        {
        }

        public static StoreContext GetDefault() => defaultContext;

        public IAsyncOperation<StoreAppLicense> GetAppLicenseAsync()
        {
            var addOns = StoreStandIn.OwnedAddOns().ToDictionary(
                id => id, id => new StoreLicense(id), StringComparer.OrdinalIgnoreCase);
            return Completed(new StoreAppLicense(StoreStandIn.Packaged, addOns));
        }

        public IAsyncOperation<StoreProductQueryResult> GetUserCollectionAsync(IEnumerable<string> productKinds)
        {
            if (productKinds == null) throw new ArgumentNullException(nameof(productKinds));
            // The product kinds are used only for the null check: every owned add-on comes back,
            // whereas the Store returns only products of the kinds listed.
            var products = StoreStandIn.OwnedAddOns().ToDictionary(
                id => id, id => new StoreProduct(true), StringComparer.OrdinalIgnoreCase);
            return Completed(new StoreProductQueryResult(products));
        }

        public IAsyncOperation<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            bool owned = StoreStandIn.OwnedAddOns().Contains(storeId, StringComparer.OrdinalIgnoreCase);
            // No purchase dialog is shown here, and the status is never Succeeded. The Store would
            // show its purchase UI and can complete a buy.
            return Completed(new StorePurchaseResult(owned ? StorePurchaseStatus.AlreadyPurchased : StorePurchaseStatus.NotPurchased));
        }

        private static IAsyncOperation<T> Completed<T>(T result) => new AsyncOperation<T>(Task.FromResult(result));
    }

    public sealed class StoreAppLicense
    {
        internal StoreAppLicense(bool isActive, IReadOnlyDictionary<string, StoreLicense> addOnLicenses)
        {
            IsActive = isActive;
            AddOnLicenses = addOnLicenses;
        }

        public bool IsActive { get; }
        /// <summary>
        /// This is fixed false here, whereas the Store reports true for a trial licence.
        /// </summary>
        public bool IsTrial => false;
        public string SkuStoreId => IsActive ? "APP/0010" : string.Empty;
        public string ExtendedJsonData => string.Empty;
        public DateTimeOffset ExpirationDate => StoreLicense.NoExpiry;
        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; }
    }

    /// <summary>An owned add-on: active, durable (no expiry).</summary>
    public sealed class StoreLicense
    {
        internal static readonly DateTimeOffset NoExpiry = new DateTimeOffset(9999, 12, 31, 0, 0, 0, TimeSpan.Zero);

        internal StoreLicense(string storeId)
        {
            SkuStoreId = storeId + "/0010";
        }

        public bool IsActive => true;
        public string SkuStoreId { get; }
        public string ExtendedJsonData => string.Empty;
        public DateTimeOffset ExpirationDate => NoExpiry;
    }

    public sealed class StoreProduct
    {
        internal StoreProduct(bool isInUserCollection)
        {
            IsInUserCollection = isInUserCollection;
        }

        public bool IsInUserCollection { get; }
    }

    public sealed class StoreProductQueryResult
    {
        internal StoreProductQueryResult(IReadOnlyDictionary<string, StoreProduct> products)
        {
            Products = products;
        }

        public IReadOnlyDictionary<string, StoreProduct> Products { get; }
        public Exception ExtendedError => null;
    }

    public sealed class StorePurchaseResult
    {
        internal StorePurchaseResult(StorePurchaseStatus status)
        {
            Status = status;
        }

        public StorePurchaseStatus Status { get; }
        public Exception ExtendedError => null;
    }
}
