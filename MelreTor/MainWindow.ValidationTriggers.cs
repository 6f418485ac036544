/*
 * Routes browser addresses into record validation, either automatically (skipping the address
 * already seen) or from the menu, which first requires that no modal is open and that a page
 * setting reads "QuickBooks Desktop".
 */
using CefSharp;
using System.Windows;

namespace MelreTor
{
    public partial class MainWindow : Window
    {
        private async void ValidateData(string address)
        {
            if (address == _previousAddress) return;
            // Passing false for showErrorIfNotExportable keeps automatic checks silent on pages
            // that cannot be exported.
            await RunRecordValidationForAddressAsync(address, false);
        }

        // User-initiated record validation triggered from the menu
        private async void ValidateRecordMenu_Click(object sender, RoutedEventArgs e)
        {
            if (MelreTor.Services.ModalService.Instance.IsShowing) return;
            // A missing setting gives null, which also differs from the expected text, so it is
            // refused as well.
            if ((await webBrowser.EvaluateScriptAsync("__settings.accountingPlatform")).Result?.ToString() != "QuickBooks Desktop")
            {
                MelreTor.Services.ModalService.Instance.ShowDismissibleModal("Error", "Okay", "This action is not permitted while your accounting platform is not set to QuickBooks Desktop.");
                return;
            }
            string address = webBrowser.Address;
            await RunRecordValidationForAddressAsync(address, showErrorIfNotExportable: true);
        }

        private enum ExportRecordType
        {
            None = 0,
            Invoice = 1,
            Payment = 2,
            Quote = 3,
            PurchaseOrder = 4,
            Bill = 5
        }
    }
}
