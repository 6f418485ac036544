/*
 * Picks the JavaScript validation call for a page by matching the end of its address against fixed
 * fragment names, returning null when nothing matches.
 */
using System;
using System.Runtime.Versioning;
using System.Windows;

namespace MelreTor;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{

    /// <summary>
    /// Returns the JS validation script for the current page, or null if the page doesn't need validation.
    /// </summary>
    private static string? GetValidationScriptForAddress(string? address)
    {
        if (string.IsNullOrEmpty(address)) return null;
        // Only the suffix is compared, and the first match wins; for example, "app#invoices1"
        // matches, but "app#invoices?x=1" falls through.
        if (address.EndsWith("#invoices") || address.EndsWith("#invoices1"))
            return "DataHandler.ValidateInvoice()";
        if (address.EndsWith("#payments1") || address.EndsWith("#payments"))
            return "DataHandler.ValidatePayment()";
        if (address.EndsWith("#quotes") || address.EndsWith("#quotes1"))
            return "DataHandler.ValidateQuote()";
        if (address.EndsWith("#purchaseorders") || address.EndsWith("#purchaseorders1") || address.EndsWith("#purchaseorders"))
            return "DataHandler.ValidatePurchaseOrder()";
        // The "/bills" form also matches a path ending with no fragment.
        if (address.EndsWith("#bills") || address.EndsWith("#bills1") || address.EndsWith("/bills"))
            return "DataHandler.ValidateBill()";
        // An unmatched address gives null, the same as empty input.
        return null;
    }
}
