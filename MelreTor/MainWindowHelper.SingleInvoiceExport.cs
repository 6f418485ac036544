/*
 * Opens a connection context for one invoice and hands everything to the fuller ProcessInvoiceData
 * overload, passing null for its extra argument.
 */
using System.Collections.Generic;
using MelreTor.Data.Services;

namespace MelreTor
{
    /// <summary>
    /// Helper methods for MainWindow functionality
    /// </summary>
    public partial class MainWindowHelper
    {
        public dynamic ProcessInvoiceData(dynamic invoice, List<dynamic> items, List<dynamic> hierarchy, string dialogTitle)
        {
            // Disposed when this method returns, after the delegated call finishes.
            using var qbContext = new QBConnectionContext();
            return ProcessInvoiceData(invoice, items, hierarchy, dialogTitle, null, qbContext);
        }
    }
}
