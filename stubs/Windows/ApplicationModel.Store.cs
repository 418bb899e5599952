// Stand-in for Windows.ApplicationModel.Store: an app store that answers unpaid. No licence is active
// and every purchase request comes back not purchased.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.ApplicationModel.Store
{
    public delegate void LicenseChangedEventHandler();

    public enum ProductPurchaseStatus { Succeeded, AlreadyPurchased, NotFulfilled, NotPurchased }

    public static class CurrentApp
    {
        public static LicenseInformation LicenseInformation { get; } = new LicenseInformation();

        public static IAsyncOperation<PurchaseResults> RequestProductPurchaseAsync(string productId)
        {
            Console.WriteLine($"Store: purchase of '{productId}' not completed (no store here)");
            return Task.FromResult(new PurchaseResults()).AsAsyncOperation();
        }
    }

    public sealed class LicenseInformation
    {
        internal LicenseInformation() { }

        /// <summary>Answers an inactive licence for any product id.</summary>
        public IReadOnlyDictionary<string, ProductLicense> ProductLicenses { get; } = new ProductLicenseMap();

        public event LicenseChangedEventHandler LicenseChanged;
    }

    public sealed class ProductLicense
    {
        internal ProductLicense(string productId) { ProductId = productId; }
        public string ProductId { get; }
        public bool IsActive { get; }
    }

    public sealed class PurchaseResults
    {
        internal PurchaseResults() { }
        public ProductPurchaseStatus Status => ProductPurchaseStatus.NotPurchased;
    }

    internal sealed class ProductLicenseMap : IReadOnlyDictionary<string, ProductLicense>
    {
        private readonly ConcurrentDictionary<string, ProductLicense> map = new ConcurrentDictionary<string, ProductLicense>();

        public ProductLicense this[string key] => map.GetOrAdd(key, id => new ProductLicense(id));
        public IEnumerable<string> Keys => map.Keys;
        public IEnumerable<ProductLicense> Values => map.Values;
        public int Count => map.Count;
        /// <summary>
        /// Any id counts as present and gets a new inactive licence, and Count and Keys list only
        /// ids asked for so far; the store's map holds just the app's products and throws
        /// KeyNotFoundException for another id.
        /// </summary>
        public bool ContainsKey(string key) => true;
        public bool TryGetValue(string key, out ProductLicense value) { value = this[key]; return true; }
        public IEnumerator<KeyValuePair<string, ProductLicense>> GetEnumerator() => map.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
