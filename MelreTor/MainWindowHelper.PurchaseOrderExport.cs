using System;
using System.Collections.Generic;
using System.Linq;
using MelreTor.Core.Services;
using MelreTor.Data;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;

namespace MelreTor
{
    public partial class MainWindowHelper
    {
        /// <summary>
        /// Public entry point for a top-level export. It passes no shared cache, so the call owns
        /// the progress modal. The connection context is disposed when this call returns.
        /// </summary>
        public object ProcessPurchaseOrderData(
            dynamic purchaseOrder,
            List<dynamic> items,
            List<dynamic> hierarchies = null)
        {
            // Every service call in this export, including nested ones, runs on this single
            // connection context.
            using (var qbContext = new QBConnectionContext())
            {
                // Delegate to main method with QBConnectionContext
                return ProcessPurchaseOrderData(purchaseOrder, items, hierarchies, "Exporting Purchase Order to QuickBooks", null, qbContext);
            }
        }
        /// <summary>
        /// Processes a Purchase Order and all its related data with proper hierarchical ordering
        /// Enhanced version with support for custom modal dialog titles and shared cache for nested calls
        /// </summary>
        /// <param name="purchaseOrder">The Purchase Order to process</param>
        /// <param name="items">List of Purchase Order items</param>
        /// <param name="hierarchies">Optional customer hierarchies to process first</param>
        /// <param name="dialogTitle">Custom title for progress modal dialog</param>
        /// <param name="sharedCache">Shared cache for nested PO calls to avoid duplicate processing</param>
        /// <returns>An object with a success flag, an optional error and the newly created entities for web sync</returns>
        private object ProcessPurchaseOrderData(
            dynamic purchaseOrder,
            List<dynamic> items,
            List<dynamic> hierarchies,
            string dialogTitle,
            Dictionary<string, dynamic> sharedCache,  // Track all processed entities across PO calls
            QBConnectionContext qbContext = null)     // Optional QBConnectionContext parameter
        {
            // Use default title if not provided
            if (string.IsNullOrEmpty(dialogTitle))
            {
                dialogTitle = "Exporting Purchase Order to QuickBooks";
            }

            // Create a new cache if not provided
            var globalCache = sharedCache ?? new Dictionary<string, dynamic>();

            // Track if we're creating our own modal or using a shared one
            bool usingExternalModal = sharedCache != null;

            // Only update modal service if we're not in a nested call
            if (!usingExternalModal)
            {
                MelreTor.Services.ModalService.Instance.UpdateModal(dialogTitle, "Processing data...");
            }

            // Track newly created entities for web sync
            var newlyCreatedEntities = new
            {
                customers = new List<dynamic>(),
                classes = new List<dynamic>(),
                customertypes = new List<dynamic>(),
                purchaseOrders = new List<dynamic>(),
                purchaseOrderItems = new List<dynamic>(),
                items = new List<dynamic>(),
                vendors = new List<dynamic>()
            };

            // Any exception inside this block is turned into a failure result rather than
            // rethrown. The entities collected before the failure are still returned so the
            // records already created in QuickBooks can be synced to the web.
            try
            {
                // Dictionary to store mappings from Smart Service Cloud IDs to QuickBooks ListIDs
                Dictionary<int, string> customerListIDs = new Dictionary<int, string>();

                // Process hierarchies if available
                if (hierarchies != null && hierarchies.Count > 0)
                {
                    if (!usingExternalModal)
                    {
                        MelreTor.Services.ModalService.Instance.UpdateModal(dialogTitle, "Processing customer hierarchy...");
                    }

                    // Hierarchies are processed before the items, so that the customer ListIDs
                    // from this step can fill in items that don't have one.
                    foreach (var hierarchy in hierarchies)
                    {
                        // Convert to list if it's not already
                        List<dynamic> customerHierarchy = ((IEnumerable<dynamic>)hierarchy).Cast<dynamic>().ToList();

                        // Skip empty hierarchies
                        if (customerHierarchy.Count == 0) continue;

                        // Get the target customer ID from the last element in hierarchy
                        var targetCustomer = customerHierarchy.Last();
                        // A missing CustomerID gives a null key. That hierarchy is still processed
                        // but is never cached, so the same anonymous hierarchy is processed again
                        // on each call.
                        dynamic rawTargetCustomerId = targetCustomer?.CustomerID;
                        int? targetCustomerId = rawTargetCustomerId != null ? Convert.ToInt32(rawTargetCustomerId) : null;

                        // Create cache key for this customer
                        string customerCacheKey = targetCustomerId != null ? $"customer_{targetCustomerId}" : null;

                        List<Customer> processedCustomers;

                        // Check if customer already processed - reuse entire hierarchy if so
                        if (customerCacheKey != null && globalCache.ContainsKey(customerCacheKey))
                        {
                            // A cache hit reuses the hierarchy from an earlier call and skips
                            // ProcessCustomerHierarchy entirely, so this call adds no customers,
                            // classes or customer types to its web sync lists.
                            processedCustomers = (List<Customer>)globalCache[customerCacheKey];
                        }
                        else
                        {
                            // Process customer hierarchy using our centralized method with new modal update support
                            var customerResult = ProcessCustomerHierarchy(customerHierarchy, qbContext, globalCache);

                            // Add any newly created entities to our collection
                            newlyCreatedEntities.customers.AddRange(customerResult.NewCustomers);
                            newlyCreatedEntities.classes.AddRange(customerResult.NewClasses);
                            newlyCreatedEntities.customertypes.AddRange(customerResult.NewCustomerTypes);

                            processedCustomers = customerResult.ProcessedCustomers;

                            // New entities are recorded before the success check, so that a
                            // partial failure still reports what was created.
                            if (!customerResult.Success)
                            {
                                LogService.Log("ProcessPurchaseOrderData", "Customer hierarchy processing failed: " + customerResult.ErrorMessage, false);

                                // Only hide modal if we're not using an external one
                                if (!usingExternalModal)
                                {
                                    MelreTor.Services.ModalService.Instance.HideModal();
                                }

                                // Return failure with web entities collection for partial sync
                                return new
                                {
                                    success = false,
                                    error = customerResult.ErrorMessage,
                                    result = newlyCreatedEntities
                                };
                            }

                            // Cache the processed hierarchy for future nested PO calls
                            if (customerCacheKey != null)
                            {
                                // The cache is filled only after a successful run. A failed
                                // hierarchy is processed again by the next call.
                                globalCache[customerCacheKey] = processedCustomers;
                            }
                        }

                        // Store mapping if we have a target customer
                        if (targetCustomerId != null && processedCustomers?.Count > 0)
                        {
                            // The last customer in the processed list is taken as the target of
                            // the hierarchy, matching the input where the target is the last
                            // element.
                            string realCustomerListID = processedCustomers.Last()?.CustomerQbdlistID;
                            if (!string.IsNullOrEmpty(realCustomerListID))
                            {
                                customerListIDs[targetCustomerId.Value] = realCustomerListID;
                            }
                        }
                    }
                }

                // Load all accounts we need
                List<string> assetAccountNames = new List<string> { "OtherAsset", "OtherCurrentAsset" };
                List<string> incomeAccountNames = new List<string> { "Income" };
                List<string> cogsAccountNames = new List<string> { "CostOfGoodsSold" };
                List<string> expenseAccountNames = new List<string> { "Expense" };

                // Create aggregated list to get all needed accounts in a single query
                List<string> aggregatedAccountNames = new List<string>();
                aggregatedAccountNames.AddRange(assetAccountNames);
                aggregatedAccountNames.AddRange(incomeAccountNames);
                aggregatedAccountNames.AddRange(cogsAccountNames);
                aggregatedAccountNames.AddRange(expenseAccountNames);

                // Get all accounts in one query for better performance
                var allAccounts = AccountService.GetAccountsByTypes(aggregatedAccountNames);

                // Select specific account objects
                AccountService.Account incomeAccount = allAccounts?.Where(x => incomeAccountNames.Contains(x.Type)).FirstOrDefault();
                // An account named "Inventory Asset" takes priority. If there isn't one, the first
                // OtherAsset or OtherCurrentAsset account is used. Any of these accounts may be
                // null when nothing matches.
                AccountService.Account inventoryAssetAccount = allAccounts?.Find(x => x.Name == "Inventory Asset");
                AccountService.Account assetAccount = inventoryAssetAccount
                                    ?? allAccounts?.Where(x => assetAccountNames.Contains(x.Type)).FirstOrDefault();
                AccountService.Account cogsAccount = allAccounts?.Where(x => cogsAccountNames.Contains(x.Type)).FirstOrDefault();
                AccountService.Account expenseAccount = allAccounts?.Where(x => expenseAccountNames.Contains(x.Type)).FirstOrDefault();

                if (!usingExternalModal)
                {
                    MelreTor.Services.ModalService.Instance.UpdateModal(dialogTitle, "Processing item data...");
                }

                // Process items
                List<PurchaseOrderItem> qbItems = new List<PurchaseOrderItem>();

                // Get or create created_items cache for PO items
                Dictionary<int, string> createdItems = null;
                // The created_items map is stored in the shared cache so that nested calls reuse
                // the same item mappings and don't create an item twice. A value of the wrong type
                // under this key is replaced with an empty map.
                if (globalCache.TryGetValue("created_items", out var cachedItems))
                {
                    createdItems = cachedItems as Dictionary<int, string>;
                }
                if (createdItems == null)
                {
                    createdItems = new Dictionary<int, string>();
                    globalCache["created_items"] = createdItems;
                }

                foreach (var item in items)
                {
                    PurchaseOrderItem qbItem = PurchaseOrderItem.FromDynamicObject(item);

                    // Use customer ListID if it's empty and we have a matching ID
                    if (string.IsNullOrEmpty(qbItem.CustomerQbdlistID) && qbItem.CustomerID.HasValue)
                    {
                        if (customerListIDs.TryGetValue(qbItem.CustomerID.Value, out string customerListID))
                        {
                            qbItem.CustomerQbdlistID = customerListID;
                        }
                    }

                    // Use our unified ProcessItem method with PO-specific context
                    dynamic createdItem = ProcessItem(qbItem, new AccountReferences(incomeAccount, inventoryAssetAccount, assetAccount, cogsAccount, expenseAccount), "ProcessPurchaseOrderData", qbItem.Item, qbContext, createdItems);

                    if (createdItem != null)
                    {
                        newlyCreatedEntities.items.Add(createdItem);
                    }

                    qbItems.Add(qbItem);
                }

                // Convert PO to PurchaseOrder class
                var qbPurchaseOrder = (PurchaseOrder)PurchaseOrder.FromDynamicObject(purchaseOrder);

                if (!usingExternalModal)
                {
                    MelreTor.Services.ModalService.Instance.UpdateModal(dialogTitle, "Processing vendor data...");
                }

                if (qbPurchaseOrder.Vendor == null)
                {
                    string msg = $"No vendor associated with Purchase Order {qbPurchaseOrder.PurchaseOrderNumber}";
                    LogService.Log("ProcessPurchaseOrderData", msg, false);
                    // Items have already been processed at this point. Any items created in
                    // QuickBooks before this throw are still returned in result.
                    throw new Exception(msg);
                }

                // Handle saving Vendor to QuickBooks
                var vendorCacheKey = $"vendor_{qbPurchaseOrder.VendorID}";
                // The cached value must be a string ListID; any other type stored under this key
                // falls through and the vendor is looked up and saved again.
                if (globalCache.TryGetValue(vendorCacheKey, out var cachedVendor) && cachedVendor is string cachedVendorListID)
                {
                    // Vendor already processed - reuse the cached entity
                    qbPurchaseOrder.Vendor.ListID = cachedVendorListID;
                }
                else
                {
                    // Vendor not cached - process it normally
                    string vendorEditSequence = VendorService.GetEditSequenceByListID(qbPurchaseOrder.Vendor.ListID);
                    // A null edit sequence means no vendor was found for this ListID. A vendor
                    // that already has a ListID but is not found stops the export, because
                    // creating it again would duplicate it.
                    if (vendorEditSequence == null)
                    {
                        string vendorListID;

                        // Check if this vendor already exists in QBD by checking for an existing ListID
                        if (qbPurchaseOrder.Vendor.ListID != null)
                        {
                            // This vendor has a ListID but wasn't found by GetEditSequenceByListID
                            // This means it's missing from QBD or there's an issue with the ListID
                            string msg = $"The specified purchase order ({qbPurchaseOrder.PurchaseOrderNumber}) has been previously exported from Smart Service Cloud but cannot be found in QuickBooks.\nPlease ensure the correct QuickBooks company file is loaded.";
                            LogService.Log("ProcessPurchaseOrderData", msg, false);
                            throw new Exception(msg);
                        }
                        else
                        {
                            // No ListID provided, create the vendor as if NEW
                            vendorListID = VendorService.Create(qbPurchaseOrder.Vendor);
                            qbPurchaseOrder.Vendor.ListID = vendorListID;

                            // Track newly created vendor for web sync
                            newlyCreatedEntities.vendors.Add(new
                            {
                                VendorID = qbPurchaseOrder.VendorID,
                                ListID = vendorListID
                            });
                        }
                    }
                    else
                    {
                        // Vendor exists in QuickBooks, update it
                        VendorService.Update(qbPurchaseOrder.Vendor, vendorEditSequence);
                    }

                    // Cache the processed vendor for future PO calls
                    if (!string.IsNullOrEmpty(qbPurchaseOrder.Vendor.ListID))
                    {
                        globalCache[vendorCacheKey] = qbPurchaseOrder.Vendor.ListID;
                    }
                }

                if (!usingExternalModal)
                {
                    MelreTor.Services.ModalService.Instance.UpdateModal(dialogTitle, "Processing purchase order data...");
                }

                // Handle saving Purchase Order to QuickBooks
                string purchaseOrderEditSequence = PurchaseOrderService.GetEditSequenceByListID(qbPurchaseOrder?.PurchaseOrderQbdlistID, qbContext);
                // Only a purchase order that is not already found gets created. Finding an
                // existing one throws, so re-running an export never creates a duplicate
                // transaction.
                if (purchaseOrderEditSequence == null)
                {
                    // Items are attached only here, after every item has been saved through
                    // ProcessItem, so each line can refer to an item that already exists.
                    qbPurchaseOrder.Items = qbItems;
                    var createResult = PurchaseOrderService.Create(qbPurchaseOrder);

                    // Track newly created purchase order for web sync
                    newlyCreatedEntities.purchaseOrders.Add(new
                    {
                        PurchaseOrderID = qbPurchaseOrder.PurchaseOrderID,
                        ListID = createResult.TxnID
                    });

                    // Track newly created purchase order items for web sync
                    int itemsCount = Math.Min(qbItems.Count, createResult.LineTxnLineIDs.Count);
                    for (int i = 0; i < itemsCount; i++)
                    {
                        // Set TxnID and TxnLineID on the PO item
                        qbItems[i].TxnID = createResult.TxnID;
                        qbItems[i].TxnLineID = createResult.LineTxnLineIDs[i];

                        // Track the created item
                        newlyCreatedEntities.purchaseOrderItems.Add(new
                        {
                            PurchaseOrderItemID = qbItems[i].PurchaseOrderItemID,
                            TxnID = qbItems[i].TxnID,
                            TxnLineID = qbItems[i].TxnLineID
                        });
                    }
                }
                else
                {
                    string msg = $"Purchase Order already exists in QuickBooks";
                    LogService.Log("ProcessPurchaseOrderData", msg, false);
                    throw new Exception(msg);
                }

                // Only hide modal if we're not using an external one
                if (!usingExternalModal)
                {
                    MelreTor.Services.ModalService.Instance.HideModal();
                }

                return new { success = true, result = newlyCreatedEntities };
            }
            catch (Exception ex)
            {
                LogService.Log("ProcessPurchaseOrderData", ex.Message, false);

                // Only hide modal if we're not using an external one
                if (!usingExternalModal)
                {
                    MelreTor.Services.ModalService.Instance.HideModal();
                }

                return new { success = false, error = ex.Message, result = newlyCreatedEntities };
            }
        }
    }
}
