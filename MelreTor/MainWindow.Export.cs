/*
 * Adds a menu action that exports the record open in the embedded browser to an accounting
 * platform. The click handler asks the page for its accounting platform setting, works out the
 * record type from the browser address, then asks the user to confirm. Only the confirm action of
 * that modal runs the export, which injects the page's action script and then calls the matching
 * export function. The record type is captured when the user clicks and is not re-read when they
 * confirm.
 */
using MelreTor.Services;
using System;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;

namespace MelreTor
{
    public partial class MainWindow : Window
    {
        private async void ExportToQuickBooks_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently while another modal is up, so a second click cannot stack prompts
            // or start a parallel export.
            if (ModalService.Instance.IsShowing)
            {
                return;
            }

            var accountingPlatformResponse = await webBrowser.EvaluateScriptAsync("__settings.accountingPlatform");
            // If the page returns no value, this becomes null, fails the comparison below and
            // shows the error.
            string accountingPlatform = accountingPlatformResponse.Result?.ToString();
            if(accountingPlatform != "QuickBooks Desktop")
            {
                ModalService.Instance.ShowDismissibleModal(mainMessage: "Error", buttonText: "Okay", subMessage: "This action is not permitted while your accounting platform is not set to QuickBooks Desktop.");
                return;
            }

            var exportRecordType = GetExportRecordType();

            // None means the address matched no known record page.
            if(exportRecordType == ExportRecordType.None)
            {
                ModalService.Instance.ShowDismissibleModal(mainMessage: "Error", buttonText: "Okay", subMessage: "Please open an invoice, payment, quote, purchase order, or bill you wish to export to QuickBooks Desktop");
                return;
            }

            string message = "Any modifications made related record data in QuickBooks will be overwritten by the data as it exists in Smart Service CLOUD. Do you wish to proceed?";
            // Bills get their own warning; every other record type keeps the overwrite warning.
            if(exportRecordType == ExportRecordType.Bill)
            {
                message = "Exporting a bill record will create a bill within QuickBooks and add applicable billable items to the associated work order(s). Do you wish to proceed?";
            }

            // The export is only reached through the confirm action; the handler returns as soon
            // as the modal is shown.
            ShowActionModal(
                "Export to QuickBooks",
                message,
                "Yes, export",
                "No, cancel",
                new ModalAction(async () =>
                {
                    await DoExportToQuickBooks(exportRecordType);
                }),
                null);
        }

        /// <summary>
        /// Starts the page's export for the open record type. The page reports progress and the
        /// outcome through its own dialog calls.
        /// </summary>
        private async Task DoExportToQuickBooks(ExportRecordType exportRecordType)
        {
            // The progress modal is shown before any script runs, so the user sees feedback while
            // the page gathers data.
            ModalService.Instance.ShowModal("Exporting to QuickBooks", "Gathering data...");

            // None never gets here: the click handler returns before confirming.
            string script = exportRecordType switch
            {
                ExportRecordType.Invoice => "DataHandler.ExportInvoiceData()",
                ExportRecordType.Payment => "DataHandler.ExportPaymentData()",
                ExportRecordType.Quote => "DataHandler.ExportQuoteData()",
                ExportRecordType.PurchaseOrder => "DataHandler.ExportPurchaseOrderData()",
                _ => "DataHandler.ExportBillData()",
            };

            // Defines DataHandler in the page, the same way record validation does.
            await webBrowser.EvaluateScriptAsync(Configurations.Scripts.MainWindowActions);
            // Runs only after the definition script, so the call can find DataHandler; its result
            // is not checked here.
            await webBrowser.EvaluateScriptAsync(script);
        }

        /// <summary>
        /// Tests the address suffix in a fixed order, and the first match wins. For example, an
        /// address ending "#quotes1" fails the invoice and payment checks and returns Quote.
        /// </summary>
        private ExportRecordType GetExportRecordType()
        {
            string url = webBrowser.Address;

            if (url.EndsWith("/invoices") || url.EndsWith("#invoices") || url.EndsWith("#invoices1"))
            {
                return ExportRecordType.Invoice;
            }

            // This test has no "/" or "#", so any address ending in "payments", such as
            // "#payments", also counts as a payment.
            if (url.EndsWith("payments") || url.EndsWith("#payments1"))
            {
                return ExportRecordType.Payment;
            }

            if (url.EndsWith("#quotes") || url.EndsWith("#quotes1"))
            {
                return ExportRecordType.Quote;
            }

            if (url.EndsWith("#purchaseorders") || url.EndsWith("#purchaseorders1"))
            {
                return ExportRecordType.PurchaseOrder;
            }

            if (url.EndsWith("#bills") || url.EndsWith("#bills1") || url.EndsWith("/bills"))
            {
                return ExportRecordType.Bill;
            }

            return ExportRecordType.None;
        }
    }
}
