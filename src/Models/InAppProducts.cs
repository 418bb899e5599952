using System;
using System.Threading.Tasks;
using Obdera.Common;
using Windows.ApplicationModel.Store;

namespace Obdera.Models
{
    /// <summary>
    /// In-app purchases, as the Store licence reports them.
    /// </summary>
    public class InAppProducts : BindableBase
    {
        private static InAppProducts current;

        public static InAppProducts Current
        {
            get { return current ?? (current = new InAppProducts()); }
        }

        public InAppProducts()
        {
            CurrentApp.LicenseInformation.LicenseChanged += () => OnPropertyChanged(nameof(Premium));
        }

        public bool Premium
        {
            get { return CurrentApp.LicenseInformation.ProductLicenses["premium"].IsActive; }
        }

        /// <summary>
        /// Asks the Store to buy the feature; the licence tells afterwards whether it was bought.
        /// </summary>
        public async Task BuyFeature(string featureId)
        {
            if (!CurrentApp.LicenseInformation.ProductLicenses[featureId].IsActive)
            {
                await CurrentApp.RequestProductPurchaseAsync(featureId);
                OnPropertyChanged(nameof(Premium));
            }
        }
    }
}
