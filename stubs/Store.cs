// Stands in for the Microsoft Store's Windows.Services.Store off Windows; billing and sign-in are not
// rebuilt. Add-ons come from the tab-separated file that STORE_CATALOG names: store id, product kind,
// in-app offer token, formatted price.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Foundation;

namespace Windows.Services.Store
{
    public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError }
    public class StorePrice { public string FormattedPrice; }
    public class StoreProduct { public string StoreId, InAppOfferToken; public StorePrice Price; }
    public class StoreProductQueryResult { public IReadOnlyDictionary<string, StoreProduct> Products; public Exception ExtendedError; }
    public class StorePurchaseResult { public StorePurchaseStatus Status; public Exception ExtendedError; }
    public class StoreContext : IInitializeWithWindow
    {
        // The answer to a purchase of a catalog add-on: unpaid. Only a test's own call sets it.
        public static StorePurchaseStatus PurchaseStatus = StorePurchaseStatus.NotPurchased;
        IntPtr window;
        public static StoreContext GetDefault() { return new StoreContext(); }
        void IInitializeWithWindow.Initialize(IntPtr hwnd) { window = hwnd; }
        // The catalog's add-ons whose kind is in kinds, or all of them where kinds is null.
        static Dictionary<string, StoreProduct> Catalog(IEnumerable<string> kinds)
        {
            var d = new Dictionary<string, StoreProduct>();
            foreach (var line in File.ReadAllLines(Environment.GetEnvironmentVariable("STORE_CATALOG")))
            {
                var f = line.Split('\t');
                if (f.Length == 4 && (kinds == null || kinds.Contains(f[1])))
                    d[f[0]] = new StoreProduct { StoreId = f[0], InAppOfferToken = f[2], Price = new StorePrice { FormattedPrice = f[3] } };
            }
            return d;
        }
        public IAsyncOperation<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds)
        {
            return new AsyncOperation<StoreProductQueryResult>(delegate
            {
                try { return new StoreProductQueryResult { Products = Catalog(productKinds) }; }
                catch (Exception e) { return new StoreProductQueryResult { ExtendedError = e }; }
            });
        }
        // Nobody is signed in where the ticket is empty; else the key carries the user id and the ticket.
        public IAsyncOperation<string> GetCustomerCollectionsIdAsync(string serviceTicket, string publisherUserId)
        {
            return new AsyncOperation<string>(() => string.IsNullOrEmpty(serviceTicket) ? "" : publisherUserId + "." + serviceTicket);
        }
        public IAsyncOperation<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            IntPtr bound = window;
            return new AsyncOperation<StorePurchaseResult>(delegate
            {
                if (bound == IntPtr.Zero) throw new InvalidOperationException("Invalid window handle: init first.");
                string why = storeId + " is not in the catalog";
                try { if (Catalog(null).ContainsKey(storeId)) return new StorePurchaseResult { Status = PurchaseStatus }; }
                catch (Exception e) { why = storeId + ": " + e.Message; }
                return new StorePurchaseResult { Status = StorePurchaseStatus.ServerError, ExtendedError = new Exception(why) };
            });
        }
    }
}
