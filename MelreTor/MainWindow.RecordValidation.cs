/*
 * Runs the QuickBooks validation script that matches the browser's current address, and reports
 * through toasts when the page has no such script or cannot yet run JavaScript.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CefSharp;
using MelreTor.Configurations;
using MelreTor.Services;
namespace MelreTor;

public partial class MainWindow : Window
{
    private async Task RunRecordValidationForAddressAsync(string address, bool showErrorIfNotExportable)
    {
        string script = GetValidationScriptForAddress(address);

        // Null means the address matches no exportable record type. The toast appears only when
        // the caller asks for it.
        if (script == null)
        {
            if (showErrorIfNotExportable)
            {
                ToastService.Instance.ShowToast("QuickBooks", "This page is not an exportable record type. Open an invoice, payment, quote, purchase order, or bill to validate.", ToastType.Error);
            }
            return;
        }

        if (!webBrowser.CanExecuteJavascriptInMainFrame)
        {
            if (showErrorIfNotExportable)
            {
                ToastService.Instance.ShowToast("QuickBooks", "The current page is not ready for validation. Try again in a moment.", ToastType.Error);
            }
            return;
        }

        // Evaluated first, so a fresh window.DataHandler exists before the address-specific script
        // runs.
        await webBrowser.EvaluateScriptAsync(Scripts.MainWindowActions);
        await webBrowser.EvaluateScriptAsync(script);
    }
}
