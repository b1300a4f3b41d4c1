/*
 * Handles a help page's back key and three donation buttons. Pressing back sends the user to the
 * main page with a reload query instead of popping the page. Each donation button loads the store
 * listing, picks the durable in-app product with a fixed id, and asks the store to buy it. If the
 * product's license is active afterwards, it reports fulfillment and shows a thank-you message.
 * Any exception along the way is swallowed without feedback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Windows.ApplicationModel.Store;
using System.ComponentModel;

namespace PhoneDirect3DXamlAppInterop
{
    public partial class PivotPage1 : PhoneApplicationPage
    {
        public PivotPage1()
        {
            InitializeComponent();
            // Subscribed once in the constructor, so the back key is intercepted for as long as
            // this page instance lives.
            this.BackKeyPress += PivotPage1_BackKeyPress;
        }
        void PivotPage1_BackKeyPress(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            // Cancelling the default back action and navigating forward instead puts the main page
            // on top of the stack with reload=true in its query.
            this.NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
        }

        /// <summary>
        /// Buys the "onedonation" durable; its two siblings differ only in the product id.
        /// </summary>
        private async void btnDonateOne_Click(object sender, RoutedEventArgs e)
        {
            {
                try
                {
                    ListingInformation listingInformation = await CurrentApp.LoadListingInformationAsync();
                    // The match must have both the id and the Durable type. With no match,
                    // FirstOrDefault gives a default pair whose Value is null, so the next line
                    // throws and the empty catch ends the handler silently.
                    var productListing = listingInformation.ProductListings.FirstOrDefault(p => p.Value.ProductId == "onedonation" && p.Value.ProductType == ProductType.Durable);
                    // Awaiting ensures the license check below runs only after the purchase
                    // request has finished. Passing true asks for a receipt, which is not used.
                    await CurrentApp.RequestProductPurchaseAsync(productListing.Value.ProductId, true);

                    // Check whether or not the user has purchased the durable.
                    if (CurrentApp.LicenseInformation.ProductLicenses[productListing.Value.ProductId].IsActive == true)
                    {
                        // Runs only when the license reads active after the purchase request;
                        // otherwise no message is shown.
                        CurrentApp.ReportProductFulfillment(productListing.Value.ProductId);
                        MessageBox.Show(PhoneDirect3DXamlAppInterop.Resources.AppResources.ConfirmDonationText, PhoneDirect3DXamlAppInterop.Resources.AppResources.ConfirmDonationTittle, MessageBoxButton.OK);
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Same purchase flow for the "fivedonation" durable.
        /// </summary>
        private async void btnDonateFive_Click(object sender, RoutedEventArgs e)
        {
            {
                try
                {
                    ListingInformation listingInformation = await CurrentApp.LoadListingInformationAsync();
                    var productListing = listingInformation.ProductListings.FirstOrDefault(p => p.Value.ProductId == "fivedonation" && p.Value.ProductType == ProductType.Durable);
                    await CurrentApp.RequestProductPurchaseAsync(productListing.Value.ProductId, true);

                    // Check whether or not the user has purchased the durable.
                    if (CurrentApp.LicenseInformation.ProductLicenses[productListing.Value.ProductId].IsActive == true)
                    {
                        CurrentApp.ReportProductFulfillment(productListing.Value.ProductId);
                        MessageBox.Show(PhoneDirect3DXamlAppInterop.Resources.AppResources.ConfirmDonationText, PhoneDirect3DXamlAppInterop.Resources.AppResources.ConfirmDonationTittle, MessageBoxButton.OK);

                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Same purchase flow for the "tendonation" durable.
        /// </summary>
        private async void btnDonateTen_Click(object sender, RoutedEventArgs e)
        {
            {
                try
                {
                    ListingInformation listingInformation = await CurrentApp.LoadListingInformationAsync();
                    var productListing = listingInformation.ProductListings.FirstOrDefault(p => p.Value.ProductId == "tendonation" && p.Value.ProductType == ProductType.Durable);
                    await CurrentApp.RequestProductPurchaseAsync(productListing.Value.ProductId, true);

                    // Check whether or not the user has purchased the durable.
                    if (CurrentApp.LicenseInformation.ProductLicenses[productListing.Value.ProductId].IsActive == true)
                    {
                        CurrentApp.ReportProductFulfillment(productListing.Value.ProductId);
                        MessageBox.Show(PhoneDirect3DXamlAppInterop.Resources.AppResources.ConfirmDonationText, PhoneDirect3DXamlAppInterop.Resources.AppResources.ConfirmDonationTittle, MessageBoxButton.OK);   

                    }
                }
                catch (Exception)
                { }
            }
        }
    }
}
