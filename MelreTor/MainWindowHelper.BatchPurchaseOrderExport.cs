namespace MelreTor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using MelreTor.Data.Services;
    using MelreTor.Services;
    using MelreTor.Core.Services;

    public partial class MainWindowHelper
    {
        public dynamic ProcessBatchPurchaseOrderData(List<dynamic> batchData, string dialogTitle)
        {
            // An empty or null title falls back to the default export title.
            if (string.IsNullOrEmpty(dialogTitle))
            {
                dialogTitle = "Exporting Purchase Orders to QuickBooks";
            }

            // Show modal with batch processing message
            ModalService.Instance.ShowModal(dialogTitle, "Initializing batch processing...");
            
            // Anonymous type with one list per record kind; the same object is returned on success
            // and failure, so callers see partial results either way.
            var newData = new
            {
                customers = new List<dynamic>(),
                items = new List<dynamic>(),
                vendors = new List<dynamic>(),
                purchaseOrders = new List<dynamic>(),
                purchaseOrderItems = new List<dynamic>(),
                classes = new List<dynamic>(),
                customertypes = new List<dynamic>()
            };

            try
            {
                // Shared across all orders in the batch so customers, vendors and items resolved for
                // one order are reused by later orders instead of being looked up again.
                Dictionary<string, dynamic> sharedCache = new Dictionary<string, dynamic>();

                // One connection context spans the whole batch and is disposed on every exit path,
                // including the early failure return and exceptions.
                using (var context = new QBConnectionContext())
                {
                    // Process each purchase order in the batch
                    for (int i = 0; i < batchData.Count; i++)
                    {
                        var batchPurchaseData = batchData[i];
                        // Position is one-based for display; two orders give "1 of 2" then "2 of
                        // 2".
                        string statusText = $"Processing Purchase Order {i + 1} of {batchData.Count}";
                        string descriptionText = $"Processing Purchase Order #{batchPurchaseData.purchaseOrder.PurchaseOrderNumber}";
                        
                        // Update modal with current progress
                        ModalService.Instance.UpdateModal(statusText, descriptionText);
                        
                        var items = ((IEnumerable)batchPurchaseData.items).Cast<dynamic>().ToList();
                        List<dynamic> hierarchies = null;
                        // Hierarchies are optional; null is passed through, while items is
                        // required and a null value throws before the order is processed.
                        if (batchPurchaseData.hierarchies != null)
                        {
                            hierarchies = ((IEnumerable)batchPurchaseData.hierarchies).Cast<dynamic>().ToList();
                        }
                        // Process the individual purchase order
                        var result = this.ProcessPurchaseOrderData(
                            batchPurchaseData.purchaseOrder,
                            items,
                            hierarchies,
                            statusText,
                            sharedCache,
                            context
                        );

                        // The batch stops at the first failure; records from earlier orders are
                        // returned in newData, and nothing from the failing order is added.
                        if (!result.success)
                        {
                            // Hide modal on error
                            ModalService.Instance.HideModal();
                            
                            // Return the failure of this PO
                            return new
                            {
                                success = false,
                                error = $"Failed on purchase order {i + 1} of {batchData.Count}: {result.error}",
                                result = newData,
                                processedCount = i
                            };
                        }

                        // Every list on the result must be non-null, since AddRange throws on null
                        // and the exception path would then report the batch as failed.
                        var currentResult = result.result;

                        // Aggregate the results from this PO
                        newData.customers.AddRange(currentResult.customers);
                        newData.items.AddRange(currentResult.items);
                        newData.vendors.AddRange(currentResult.vendors);
                        newData.purchaseOrders.AddRange(currentResult.purchaseOrders);
                        newData.purchaseOrderItems.AddRange(currentResult.purchaseOrderItems);
                        newData.classes.AddRange(currentResult.classes);
                        newData.customertypes.AddRange(currentResult.customertypes);
                    }
                }

                // Hide modal after successful batch processing
                ModalService.Instance.HideModal();
            }
            catch (Exception unexpectedError)
            {
                LogService.Log("ProcessBatchPurchaseOrderData", unexpectedError.Message, false);
                
                // Hide modal on exception
                ModalService.Instance.HideModal();
                
                // processedCount here is the count of aggregated purchase orders, which equals the
                // failing order's position only if each earlier order added exactly one purchase
                // order record.
                return new
                {
                    success = false,
                    error = unexpectedError.Message,
                    result = newData,
                    processedCount = newData.purchaseOrders.Count
                };
            }

            // Return successful result with all processed data
            return new
            {
                success = true,
                result = newData
            };
        }
    }
}
