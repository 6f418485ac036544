/*
 * Exports a batch of invoices by calling ProcessInvoiceData once per batch entry inside a single
 * connection context, while a progress modal reports each step. Every call shares the same
 * connection and lookup cache, and each call's seven result lists are appended to one accumulator.
 * The first failed invoice or thrown exception ends the batch and hides the modal. The return
 * value then carries the error and the partial results gathered so far.
 */
using System;
using System.Collections.Generic;
using MelreTor.Core.Services;
using MelreTor.Data.Services;
using MelreTor.Services;

namespace MelreTor
{
    public partial class MainWindowHelper
    {
        /// <summary>
        /// Each batch entry is read dynamically and must expose invoice, items and hierarchy, and
        /// its invoice must have an InvoiceNumber. The result is an anonymous object with success
        /// and result, plus error and processedCount on failure.
        /// </summary>
        public object ProcessBatchInvoiceData(List<object> batchData,
                                     string dialogTitle)
        {
            // A null or empty title falls back to the default text.
            if (string.IsNullOrEmpty(dialogTitle))
            {
                dialogTitle = "Exporting Invoices to QuickBooks";
            }

            // Show modal for batch processing
            ModalService.Instance.ShowModal(dialogTitle, "Initializing batch processing...");

            // The list properties are read-only, but the lists themselves are filled in place, so
            // partial data survives an early return.
            var result = new
            {
                customers = new List<dynamic>(),
                items = new List<dynamic>(),
                invoices = new List<dynamic>(),
                tax = new List<dynamic>(),
                classes = new List<dynamic>(),
                customertypes = new List<dynamic>(),
                itemBalances = new List<dynamic>()
            };

            try
            {
                // One cache is passed to every invoice, so customers, classes and items resolved
                // for earlier invoices are reused by later ones.
                var sharedCache = new Dictionary<string, object>();

                // Open connection to QuickBooks
                using (var connection = new QBConnectionContext())
                {
                    // An empty batch skips the loop and returns success with seven empty lists.
                    for (var i = 0; i < batchData.Count; i++)
                    {
                        dynamic invoice = batchData[i];
                        var stepContent = $"Processing Invoice {i + 1} of {batchData.Count}";
                        ModalService.Instance.UpdateModal(
                            stepContent,
                            $"Processing Invoice #{invoice.invoice.InvoiceNumber}"
                        );

                        // The dynamic member lookups happen at runtime, so a missing member throws
                        // and is handled by the catch below.
                        var invoiceResponse = ProcessInvoiceData(
                            invoice.invoice,
                            invoice.items,
                            invoice.hierarchy,
                            stepContent,
                            sharedCache,
                            connection
                        );

                        // Processing stops at the first failure, and later invoices are never
                        // attempted.
                        if (!invoiceResponse.success)
                        {
                            // Hide modal on failure
                            ModalService.Instance.HideModal();

                            var error = $"Failed on invoice {i + 1} of {batchData.Count}: {invoiceResponse.error}";

                            // With a failure at i = 2, the error reads "Failed on invoice 3 of N"
                            // and processedCount is 2, the number of invoices that succeeded.
                            return new
                            {
                                success = false,
                                error,
                                result,
                                processedCount = i
                            };
                        }

                        // Results are appended in batch order, so each list keeps the order in
                        // which the invoices were processed.
                        var invoiceResult = invoiceResponse.result;
                        result.customers.AddRange(invoiceResult.customers);
                        result.items.AddRange(invoiceResult.items);
                        result.invoices.AddRange(invoiceResult.invoices);
                        result.tax.AddRange(invoiceResult.tax);
                        result.classes.AddRange(invoiceResult.classes);
                        result.customertypes.AddRange(invoiceResult.customertypes);
                        result.itemBalances.AddRange(invoiceResult.itemBalances);
                    }
                }

                // Hide modal when batch is successful
                ModalService.Instance.HideModal();
            }
            catch (Exception ex)
            {
                // The log records only the exception message, not the stack trace.
                LogService.Log("ProcessBatchInvoiceData", ex.Message, false);
                // Hide modal on exception
                ModalService.Instance.HideModal();
                // processedCount is the number of invoice entries merged before the exception, not
                // the loop counter i. It only matches the failing position if each earlier invoice
                // added exactly one entry.
                return new { success = false, error = ex.Message, result,
                    processedCount = result.invoices.Count };
            }

            // Success is reported only after every entry has been merged and the connection has
            // been disposed.
            return new { success = true, result };
        }
    }
}
