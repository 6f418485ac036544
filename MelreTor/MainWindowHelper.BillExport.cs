/*
 * Exports one bill to QuickBooks as either a bill or an item receipt, and returns what it created.
 * First it turns each customer hierarchy into QuickBooks list IDs. Then it looks up the posting
 * accounts and makes sure each line's item exists. Next it creates or updates the vendor and
 * creates the transaction if QuickBooks has none yet. Last, it records line IDs and inventory
 * balances. A shared cache dictionary lets several calls reuse customer lists, vendor ListIDs and
 * created items. A non-null cache marks the call as a child operation, which leaves the progress
 * modal to the caller. Failures in the main block come back as success=false together with the
 * entities created so far.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MelreTor.Data.Services;
using MelreTor.Data.Classes;
using MelreTor.Core.Services;
using MelreTor.Services;

namespace MelreTor
    {
        public partial class MainWindowHelper
        {
        /// <summary>
        /// Processes bill data and synchronizes it with QuickBooks, including vendors, items, and related line items.
        /// </summary>
        /// <param name="bill">The bill data object containing bill details, vendor information, and associated line items to be exported.</param>
        /// <param name="items">A list of dynamic objects representing the bill line items along with their item and quantity information.</param>
        /// <param name="dialogTitle">The title to display in modal dialogs during progress updates. Uses "Exporting Bill to QuickBooks" if empty.</param>
        /// <returns>
        /// An object indicating the success status and the lists of created or updated customers, vendors, customer types, classes, items, bills, bill items, and item balances:
        /// <para>- success (<c>bool</c>): True if all processing succeeded; otherwise, false.</para>
        /// <para>- result: Contains created/updated QuickBooks entities, also on failure, when error holds the message.</para>
        /// </returns>
        /// <remarks>
        /// <para>This method performs necessary exports or updates to QuickBooks using respective web service connectors, ensuring all dependencies for the bill are properly exported.</para>
        /// <para>Each stage (vendor, bill, items, inventory) of the process can update the progress modal with updated messages.</para>
        /// </remarks>
        private object ProcessBillData(
            dynamic bill,
            List<object> items,
            List<object> hierarchies,
            string dialogTitle,
            Dictionary<string, object>? sharedCache,
            QBConnectionContext? qbContext = null)
            {
                // An empty or null title falls back to the default text before any modal update
                // uses it.
                if (string.IsNullOrEmpty(dialogTitle))
                {
                    dialogTitle = "Exporting Bill to QuickBooks";
                }

                // Initialize or use provided shared cache
                var cache = sharedCache ?? new Dictionary<string, object>(); // Cache for (ListID) to prevent duplicate queries
                // Passing a cache means another operation owns this one, so the UpdateModal and
                // HideModal calls below run only when no cache was supplied.
                var isChildOperation = sharedCache != null; // Flag to determine if processing is a child operation

                if (!isChildOperation) {
                    ModalService.Instance.UpdateModal(dialogTitle, "Processing data...");
                }

                // These lists fill up stage by stage and are returned on both success and failure,
                // so the caller sees what was already created in QuickBooks before an error
                // stopped the export.
                var exportedEntities = new
                {
                    customers = new List<object>(),
                    vendors = new List<object>(),
                    customertypes = new List<object>(),
                    classes = new List<object>(),
                    items = new List<object>(),
                    bills = new List<object>(),
                    billItems = new List<object>(),
                    itemBalances = new List<object>()
                };

                try
                {
                    // Maps a local CustomerID to the QuickBooks ListID of the billing customer,
                    // the last level of its hierarchy; bill lines that lack a ListID are filled
                    // from it later.
                    var customerIdMapping = new Dictionary<int, string>();

                    // Process Customer Hierarchy

                    if (hierarchies != null && hierarchies.Count > 0)
                    {
                        if (!isChildOperation) {
                            ModalService.Instance.UpdateModal(dialogTitle, "Processing customer hierarchy...");
                        }

                        // Each hierarchy entry is itself a sequence of customer levels, with the
                        // billing customer as its last element.
                        foreach (dynamic customerHierarchyFlat in hierarchies)
                        {
                            // The dynamic value is copied into a list so Count and Last can be
                            // used on it.
                            var customerHierarchy = ((IEnumerable)customerHierarchyFlat).Cast<object>().ToList();

                            if (customerHierarchy.Count > 0)
                            {
                                // Get all unique customer options from the hierarchy
                                dynamic lastHierarchyItem = customerHierarchy.Last();
                                var currentCustomerIdValue = lastHierarchyItem?.CustomerID;
                                // Convert.ToInt32 accepts numeric or string IDs; a CustomerID of
                                // 42 gives the cache key "customer_42", and a missing CustomerID
                                // gives no key, so that hierarchy is neither cached nor mapped.
                                int? currentCustomerId = currentCustomerIdValue != null ? Convert.ToInt32(currentCustomerIdValue) : null;
                                var currentCustomerKey = currentCustomerId != null ? $"customer_{currentCustomerId}" : null;
                                List<Customer> processedCustomers;

                                // On a cache hit the earlier processed list is reused, and no new
                                // customers, classes or types are reported again, because the call
                                // that filled the cache already reported them.
                                if (currentCustomerKey != null && cache.ContainsKey(currentCustomerKey))
                                {
                                    processedCustomers = (List<Customer>)cache[currentCustomerKey];
                                }
                                else
                                {
                                    var hierarchyResult = ProcessCustomerHierarchy(
                                        customerHierarchy,
                                        qbContext,
                                        cache
                                    );

                                    // New entities are appended before the success check, so a
                                    // failed hierarchy still reports the records it managed to
                                    // create.
                                    exportedEntities.customers.AddRange(hierarchyResult.NewCustomers);
                                    exportedEntities.classes.AddRange(hierarchyResult.NewClasses);
                                    exportedEntities.customertypes.AddRange(hierarchyResult.NewCustomerTypes);
                                    processedCustomers = hierarchyResult.ProcessedCustomers;

                                    // A hierarchy failure returns at once, skipping the items,
                                    // vendor and bill entirely.
                                    if (!hierarchyResult.Success)
                                    {
                                        LogService.Log("ProcessBillData", $"Customer hierarchy processing failed: {hierarchyResult.ErrorMessage}");
                                        if (!isChildOperation)
                                        {
                                            ModalService.Instance.HideModal();
                                        }
                                        return new { success = false, error = hierarchyResult.ErrorMessage, result = exportedEntities };
                                    }

                                    // Update cache with processed customer list
                                    if (currentCustomerKey != null)
                                    {
                                        // The cache is written only after a successful hierarchy,
                                        // so a failed one is retried by the next call that meets
                                        // it.
                                        cache[currentCustomerKey] = processedCustomers!;
                                    }
                                }

                                // Build customer ID mapping using the processed customers
                                if (currentCustomerId != null && processedCustomers?.Count > 0)
                                {
                                    // Only a non-empty ListID on the last processed customer goes
                                    // into the mapping; otherwise lines for that customer keep
                                    // whatever ListID they came with.
                                    var billingCustomer = processedCustomers.Last();
                                    var customerListId = billingCustomer?.CustomerQbdlistID;

                                    if (!string.IsNullOrEmpty(customerListId))
                                    {
                                        customerIdMapping[currentCustomerId.Value] = customerListId;
                                    }
                                }
                            }
                        }
                    }

                    // Process Bill
                    var incomeAccountNames = new List<string> { "Income" };
                    var assetAccountNames = new List<string> { "OtherAsset", "OtherCurrentAsset" };
                    var cogsAccountNames = new List<string> { "CostOfGoodsSold" };
                    var expenseAccountNames = new List<string> { "Expense" };

                    // One call fetches the accounts of all four type groups; each account
                    // reference below is the first match of its group, or null if none matches.
                    List<AccountService.Account>? accounts = AccountService.GetAccountsByTypes(
                        [.. assetAccountNames, .. incomeAccountNames, .. cogsAccountNames, .. expenseAccountNames]
                    );
                    var incomeAccount = accounts?.Where(x => incomeAccountNames.Contains(x.Type)).FirstOrDefault();
                    // An account named "Inventory Asset" is preferred for items, and any
                    // other-asset or other-current-asset account is used only when that name is
                    // absent.
                    AccountService.Account? inventoryAssetAccount = accounts?.Find(x => x.Name == "Inventory Asset");
                    AccountService.Account? itemAccount = inventoryAssetAccount ?? accounts?.Where(x => assetAccountNames.Contains(x.Type)).FirstOrDefault();
                    var cogsAccount = accounts?.Where(x => cogsAccountNames.Contains(x.Type)).FirstOrDefault();
                    var expenseAccount = accounts?.Where(x => expenseAccountNames.Contains(x.Type)).FirstOrDefault();

                    if (!isChildOperation) {
                        ModalService.Instance.UpdateModal(dialogTitle, "Processing item data...");
                    }

                    var billLines = new List<BillItem>();
                    // The created-items map lives in the cache under "created_items", so items
                    // created for one bill are reused by later calls; a missing or mistyped entry
                    // is replaced with a new empty map.
                    if (!cache.TryGetValue("created_items", out var rawCreatedItems) || rawCreatedItems is not Dictionary<int, string> createdItems)
                    {
                        createdItems = new Dictionary<int, string>();
                        cache["created_items"] = createdItems;
                    }

                    foreach (var itemFromBill in items)
                    {
                        var billLine = BillItem.FromDynamicObject(itemFromBill);
                        // The mapping only fills lines that have a CustomerID but no ListID yet,
                        // so a ListID already on the line is never overwritten.
                        if (string.IsNullOrEmpty(billLine.CustomerQbdlistID) && billLine.CustomerID != null)
                        {
                            if (customerIdMapping.TryGetValue(billLine.CustomerID.Value, out var mappedCustomerListID))
                            {
                                billLine.CustomerQbdlistID = mappedCustomerListID;
                            }
                        }
                        // The line's own Item name wins; the linked QbItem's name is the fallback,
                        // and both may be null.
                        var qbItemName = !string.IsNullOrEmpty(billLine.Item) ? billLine.Item : billLine.QbItem?.Item;
                        var itemRef = ProcessItem(
                            billLine,
                            new AccountReferences(
                                incomeAccount,
                                inventoryAssetAccount,
                                itemAccount,
                                cogsAccount,
                                expenseAccount
                            ),
                            "ProcessBillData",
                            qbItemName,
                            qbContext,
                            createdItems
                            );
                        // A null from ProcessItem adds no exported item, but the line is still
                        // kept for the bill.
                        if (itemRef != null)
                        {
                            exportedEntities.items.Add(itemRef);
                        }

                        billLines.Add(billLine);
                    }

                    Bill billToProcess = Bill.FromDynamicObject(bill);
                    if (!isChildOperation) {
                        ModalService.Instance.UpdateModal(dialogTitle, "Processing vendor data...");
                    }
                    // A bill without a vendor throws; the catch below turns this into a failed
                    // result that still carries any customers and items already exported.
                    if (billToProcess.Vendor == null)
                    {
                        var errorMsg = $"No vendor associated with Bill {billToProcess.BillNumber}";
                        LogService.Log("ProcessBillData", errorMsg);
                        throw new Exception(errorMsg);
                    }

                    // Process vendor with caching
                    var vendorCacheKey = $"vendor_{billToProcess.VendorID}";
                    // The vendor ListID is cached per VendorID, and only a string value counts as
                    // a hit, which skips both the QuickBooks lookup and any update for that
                    // vendor.
                    if (cache.TryGetValue(vendorCacheKey, out object? cachedVendorValue) && cachedVendorValue is string)
                    {
                        // Vendor already processed in another bill/credit - reuse existing ListID
                        billToProcess.Vendor.ListID = (string)cachedVendorValue;
                    }
                    else
                    {
                        // Process vendor normally
                        string? vendorEditSequenceActual = VendorService.GetEditSequenceByListID(billToProcess.Vendor.ListID);
                        // A null edit sequence means QuickBooks returned nothing for the vendor's
                        // ListID; a vendor with no ListID is created, but one that has a ListID
                        // and is not found aborts the export instead of creating a second vendor.
                        if (vendorEditSequenceActual == null)
                        {
                            if (billToProcess.Vendor.ListID != null)
                            {
                                var errorMsg = $"The specified bill ({billToProcess.BillNumber}) has been previously exported from Smart Service Cloud but cannot be found in QuickBooks.\nPlease ensure the correct QuickBooks company file is loaded.";
                                LogService.Log("ProcessBillData", errorMsg);
                                throw new Exception(errorMsg);
                            }

                            // The new ListID is written back onto the vendor object so the bill
                            // created below refers to it.
                            var vendorListId = VendorService.Create(billToProcess.Vendor);
                            billToProcess.Vendor.ListID = vendorListId;
                            exportedEntities.vendors.Add(new { VendorID = billToProcess.VendorID, ListID = vendorListId });
                        }
                        else
                        {
                            // An existing vendor is updated with its current edit sequence rather
                            // than created again.
                            VendorService.Update(billToProcess.Vendor, vendorEditSequenceActual);
                        }

                        // Cache the vendor ListID for future reuse
                        if (!string.IsNullOrEmpty(billToProcess.Vendor.ListID))
                        {
                            // Only a non-empty ListID is cached, so a vendor creation that yields
                            // no ID is looked up again on the next call.
                            cache[vendorCacheKey] = billToProcess.Vendor.ListID;
                        }
                    }

                    if (!isChildOperation) {
                        ModalService.Instance.UpdateModal(dialogTitle, "Processing bill data...");
                    }
                    // BillReceived chooses the transaction type: true looks for a bill, false
                    // looks for an item receipt.
                    string? billEditSequenceActual = (billToProcess.BillReceived
                        ? BillService.GetEditSequenceByListID(billToProcess?.BillQbdlistID, qbContext)
                        : ItemReceiptService.GetEditSequenceByListID(billToProcess?.BillQbdlistID, qbContext));

                    // if not found then search in the other type.
                    if (billEditSequenceActual == null) {
                        // The other transaction type is checked only when the bill has a stored
                        // ListID, so a transaction that was exported as the other type is still
                        // detected.
                        if (!string.IsNullOrEmpty(billToProcess?.BillQbdlistID))
                        {
                            billEditSequenceActual = (billToProcess.BillReceived
                                        ? ItemReceiptService.GetEditSequenceByListID(billToProcess.BillQbdlistID, qbContext)
                                        : BillService.GetEditSequenceByListID(billToProcess.BillQbdlistID, qbContext));
                        }
                    }

                    // A transaction is created only when neither lookup found one; otherwise the
                    // export fails.
                    if (billEditSequenceActual == null)
                    {

                        // The processed lines, with their filled customer ListIDs, are attached
                        // just before creation.
                        billToProcess.Items = billLines;
                        var createResult = (billToProcess.BillReceived
                            ? BillService.Create(billToProcess)
                            : ItemReceiptService.Create(billToProcess));
                        exportedEntities.bills.Add(new { BillID = billToProcess.BillID, ListID = createResult.TxnID });

                        // Store line item references in billLines and exportedEntities
                        var maxItems = Math.Min(billLines.Count, createResult.LineTxnLineIDs.Count);
                        // Lines are paired with the returned line IDs by position; with 3 lines
                        // and 2 IDs, the first two get TxnID and TxnLineID and the third is left
                        // without them.
                        for (int i = 0; i < maxItems; i++)
                        {
                            billLines[i].TxnID = createResult.TxnID;
                            billLines[i].TxnLineID = createResult.LineTxnLineIDs[i];
                            exportedEntities.billItems.Add(new
                            {
                                BillItemID = billLines[i].BillItemID,
                                TxnID = billLines[i].TxnID,
                                TxnLineID = billLines[i].TxnLineID
                            });
                        }

                        // After successfully creating the bill in QuickBooks, update each inventory item's QuantityOnHand with what it was in qbd.
                        if (!isChildOperation)
                        {
                            // The quantity refresh runs only after a successful create, and it
                            // uses the same lines that now carry their transaction IDs.
                            ModalService.Instance.UpdateModal(dialogTitle, "Refreshing item quantities...");
                        }
                        // Balance records for the bill's inventory lines are appended to
                        // itemBalances for the caller.
                        AddInventoryBalanceOnHandUpdates(
                            exportedEntities.itemBalances,
                            billLines,
                            "ProcessBillData",
                            qbContext
                        );

                    }
                    else
                    {
                        // An existing transaction throws here, so nothing is created for the bill,
                        // while customers, items and vendor changes made earlier remain in the
                        // result.
                        var errorMsg = "Bill already exists in QuickBooks";

                        LogService.Log("ProcessBillData", errorMsg);
                        throw new Exception(errorMsg);
                    }

                    // A child operation leaves the modal open for its owner to hide.
                    if (!isChildOperation)
                    {
                        ModalService.Instance.HideModal();
                    }
                    return new { success = true, result = exportedEntities };
                }
                catch (Exception ex)
                {
                    // Every exception inside the try ends here, including the ones thrown above;
                    // its message becomes the error field, and the partly filled entity lists are
                    // returned with it.
                    LogService.Log("ProcessBillData", ex.Message);
                    if (!isChildOperation)
                    {
                        ModalService.Instance.HideModal();
                    }
                    // A failed result keeps the same shape as a success plus an error field, so
                    // the caller can read the result lists either way.
                    return new { success = false, error = ex.Message, result = exportedEntities };
                }

        }
    }
        }
