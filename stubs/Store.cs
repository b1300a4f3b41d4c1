// Stand-in for the phone's app store (Windows.ApplicationModel.Store, Microsoft.Phone.Marketplace): it sells nothing.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.ApplicationModel.Store
{
    public enum ProductType
    {
        Unknown,
        Durable,
        Consumable
    }

    public class ProductListing
    {
        internal ProductListing(string productId, ProductType productType)
        {
            ProductId = productId;
            ProductType = productType;
        }

        public string ProductId { get; }
        public ProductType ProductType { get; }
    }

    public class ListingInformation
    {
        internal ListingInformation(IReadOnlyDictionary<string, ProductListing> productListings)
        {
            ProductListings = productListings;
        }

        public IReadOnlyDictionary<string, ProductListing> ProductListings { get; }
    }

    public class ProductLicense
    {
        internal ProductLicense(string productId, bool isActive)
        {
            ProductId = productId;
            IsActive = isActive;
        }

        public string ProductId { get; }
        public bool IsActive { get; }
    }

    public class LicenseInformation
    {
        internal LicenseInformation(IReadOnlyDictionary<string, ProductLicense> productLicenses)
        {
            ProductLicenses = productLicenses;
        }

        public IReadOnlyDictionary<string, ProductLicense> ProductLicenses { get; }
    }

    public static class CurrentApp
    {
        private static readonly Dictionary<string, ProductListing> listings = new Dictionary<string, ProductListing>();
        private static readonly Dictionary<string, ProductLicense> licenses = new Dictionary<string, ProductLicense>();

        public static List<string> PurchaseRequests { get; } = new List<string>();
        public static List<string> Fulfilled { get; } = new List<string>();

        public static LicenseInformation LicenseInformation
        {
            get { return new LicenseInformation(new Dictionary<string, ProductLicense>(licenses)); }
        }

        public static Task<ListingInformation> LoadListingInformationAsync()
        {
            return Task.FromResult(new ListingInformation(new Dictionary<string, ProductListing>(listings)));
        }

        public static Task<string> RequestProductPurchaseAsync(string productId, bool includeReceipt)
        {
            PurchaseRequests.Add(productId);
            return Task.FromResult("");
        }

        public static void ReportProductFulfillment(string productId)
        {
            Fulfilled.Add(productId);
        }

        internal static void AddProduct(string productId, ProductType type, bool active)
        {
            listings[productId] = new ProductListing(productId, type);
            licenses[productId] = new ProductLicense(productId, active);
        }

        internal static void Reset()
        {
            listings.Clear();
            licenses.Clear();
            PurchaseRequests.Clear();
            Fulfilled.Clear();
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    public class LicenseInformation
    {
        internal static bool Licensed { get; set; }

        public bool IsTrial()
        {
            return !Licensed;
        }
    }
}
