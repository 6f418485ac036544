/*
 * Pushes one invoice and what it depends on into QuickBooks: it resolves the customer hierarchy,
 * picks default accounts, creates or reuses line items, checks the invoice's class and sales tax,
 * creates the invoice and then refreshes inventory on-hand quantities. A string-keyed cache
 * carries customer results, handled classes and created items from one call to the next, so a
 * caller passing the same sharedCache for each invoice of a batch avoids repeating that work.
 * Without a shared cache, the dictionary is kept in _batchProcessingCache. Progress dialog updates
 * appear only outside batch mode. Errors are logged and returned as a failure object rather than
 * thrown.
 */
using MelreTor.Core.Services;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;
using MelreTor.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreTor
{
    public partial class MainWindowHelper
    {
        /// <summary>
        /// Exports one invoice and returns an anonymous object with success, an optional error
        /// and result. Setup failures are returned rather than thrown, and result always holds
        /// whatever was created before the failure.
        /// </summary>
        private object ProcessInvoiceData(dynamic invoice, List<dynamic> items, List<dynamic> hierarchy, string dialogTitle, Dictionary<string, object> sharedCache, QBConnectionContext qbContext = null)
        {
            // A null or empty title falls back to a fixed dialog title, so callers can pass
            // either.
            if (string.IsNullOrEmpty(dialogTitle))
            {
                dialogTitle = "Exporting Invoice to QuickBooks";
            }

            // Use the provided shared cache, else the batch cache, else a new one
            Dictionary<string, object> cache = sharedCache ?? _batchProcessingCache ?? new Dictionary<string, object>();
            
            // If this is a single export (no shared cache), save it to the class field
            if (sharedCache == null)
            {
                // A single export reuses whatever dictionary _batchProcessingCache already holds,
                // so entries such as created_items can carry over from earlier single exports
                // until that field is replaced.
                _batchProcessingCache = cache;
            }
            
            // Determine if we're in batch mode (using shared cache) or single export mode
            bool isBatchMode = sharedCache != null;

            // Only show modal updates if not in batch mode (no shared cache)
            if (!isBatchMode)
            {
                ModalService.Instance.UpdateModal(dialogTitle, "Processing data...");
            }

            // The anonymous object's members are read-only, but each list is filled as records are
            // created; every return path hands this object back, so a failed export still reports
            // what was made.
            var allCreatedLists = new
            {
                customers = new List<object>(),
                items = new List<object>(),
                itemBalances = new List<object>(),
                invoices = new List<object>(),
                tax = new List<object>(),
                classes = new List<object>(),
                vendors = new List<object>(),
                customertypes = new List<object>(),
                accounts = new List<object>()
            };

            List<Customer> processedCustomers;

            try
            {
                processedCustomers = new List<Customer>();

                // Only use the customer cache when the last hierarchy level has a customer ID
                var lastCustomerId = hierarchy?.LastOrDefault()?.CustomerID;
                // For example, CustomerID 42 gives the key "customer_42"; the key is only read or
                // written when the ID is non-null.
                string customerCacheKey = $"customer_{lastCustomerId}";

                if (lastCustomerId != null && cache.ContainsKey(customerCacheKey))
                {
                    // Use cached results for this customer
                    processedCustomers = (List<Customer>)cache[customerCacheKey];
                }
                else
                {
                    // Process hierarchy if not in cache
                    if (!isBatchMode)
                    {
                        ModalService.Instance.UpdateModal(dialogTitle, "Processing customer hierarchy...");
                    }
                    
                    // Customers, classes and customer types created by the hierarchy step are
                    // recorded before the success check, so a partial failure still reports them.
                    var result = ProcessCustomerHierarchy(hierarchy, qbContext, cache);
                    allCreatedLists.customers.AddRange(result.NewCustomers);
                    allCreatedLists.classes.AddRange(result.NewClasses);
                    allCreatedLists.customertypes.AddRange(result.NewCustomerTypes);
                    processedCustomers = result.ProcessedCustomers;

                    if (!result.Success)
                    {
                        LogService.Log("ProcessInvoiceData", $"Customer hierarchy processing failed: {result.ErrorMessage}");
                        if (!isBatchMode)
                        {
                            ModalService.Instance.HideModal();
                        }
                        return new { success = false, error = result.ErrorMessage, result = allCreatedLists };
                    }

                    if (lastCustomerId != null)
                    {
                        // Only a successful result is cached, since the failure path returns
                        // before this line.
                        cache[customerCacheKey] = processedCustomers;
                    }
                }

                var assetAccountNames = new List<string> { "OtherAsset", "OtherCurrentAsset" };
                var incomeAccountNames = new List<string> { "Income" };
                var cogsAccountNames = new List<string> { "CostOfGoodsSold" };
                var expenseAccountNames = new List<string> { "Expense" };

                var allAccountNames = new List<string>(assetAccountNames);
                allAccountNames.AddRange(incomeAccountNames);
                allAccountNames.AddRange(cogsAccountNames);
                allAccountNames.AddRange(expenseAccountNames);

                // One account query covers all four groups; each reference below takes the first
                // match of its type, and any can be null if no account of that type exists.
                List<AccountService.Account> allAccounts = AccountService.GetAccountsByTypes(allAccountNames);
                AccountService.Account accountRefIncome = allAccounts != null ? allAccounts.Where(x => incomeAccountNames.Contains(x.Type)).FirstOrDefault() : null;
                AccountService.Account accountRefInventory = allAccounts?.Find(x => x.Name == "Inventory Asset");
                // The asset account prefers the account named "Inventory Asset" and otherwise
                // takes the first OtherAsset or OtherCurrentAsset account.
                AccountService.Account accountRefAssets = accountRefInventory ?? (allAccounts != null ? allAccounts.Where(x => assetAccountNames.Contains(x.Type)).FirstOrDefault() : null);
                AccountService.Account accountRefCogs = allAccounts != null ? allAccounts.Where(x => cogsAccountNames.Contains(x.Type)).FirstOrDefault() : null;
                AccountService.Account accountRefExpenses = allAccounts != null ? allAccounts.Where(x => expenseAccountNames.Contains(x.Type)).FirstOrDefault() : null;

                VendorService.GetFirstVendorListId();

                if (!isBatchMode)
                {
                    ModalService.Instance.UpdateModal(dialogTitle, "Processing item data...");
                }
                
                var invoiceItems = new List<InvoiceItem>();
                
                // Track created items to avoid duplicates across this export
                if (!cache.TryGetValue("created_items", out var createdItemsObj) || 
                    !(createdItemsObj is Dictionary<int, string> createdItems))
                {
                    createdItems = new Dictionary<int, string>();
                    cache["created_items"] = createdItems;
                }
                
                // OrderBy is stable, so non-bundle items keep their order and run first, with
                // bundles after them; items a bundle uses can then be created before the bundle
                // itself.
                foreach (var item in items.Select(item => InvoiceItem.FromDynamicObject(item)).OrderBy(invoiceItem => invoiceItem.QbItem?.Category == "Bundle" ? 1 : 0).ToList())
                {
                    var processedItem = ProcessItem(item, new AccountReferences(accountRefIncome, accountRefInventory, accountRefAssets, accountRefCogs, accountRefExpenses), "ProcessInvoiceData", item.ItemName, qbContext, createdItems);
                    if (processedItem != null)
                    {
                        allCreatedLists.items.Add(processedItem);
                    }
                    // Every item is added to the invoice, even when ProcessItem returns null
                    // because nothing new was created.
                    invoiceItems.Add(item);
                }
                
                // Processing order was bundle-driven; this restores the invoice's own line order
                // by the Sort value before the lines are attached.
                invoiceItems.Sort((a, b) => a.Sort.CompareTo(b.Sort));

                Invoice invoiceObject = Invoice.FromDynamicObject(invoice);

                if (invoiceObject.ClassObject != null)
                {
                    // Marking the class key after the first check means later invoices of a batch
                    // with the same ClassID skip the QuickBooks lookup.
                    string classKey = $"class_{invoiceObject.ClassObject.ClassID}";
                    if (!cache.ContainsKey(classKey))
                    {
                        var classEditSequence = ClassService.GetEditSequenceByName(invoiceObject.ClassObject?.ClassFullName, qbContext);

                        if (classEditSequence != null)
                        {
                            // A class found by full name is only updated when it already carries a
                            // QuickBooks list ID.
                            if (invoiceObject.ClassObject.ClassQbdlistID != null)
                            {
                                LogService.Log("ProcessInvoiceData", $"Class {invoiceObject.ClassObject.ClassName} exists, updating");
                                ClassService.Update(invoiceObject.ClassObject, qbContext);
                            }
                        }
                        else
                        {
                            // A class that holds a QuickBooks list ID but can no longer be found
                            // by name is treated as an error instead of being created again.
                            if (invoiceObject.ClassObject?.ClassQbdlistID != null)
                            {
                                var errorMessage = $"Could not find class {invoiceObject.ClassObject.ClassName} in QuickBooks";
                                LogService.Log("ProcessInvoiceData", errorMessage);
                                throw new Exception(errorMessage);
                            }
                            LogService.Log("ProcessInvoiceData", $"Class {invoiceObject.ClassObject.ClassName} doesn't exist, creating");
                            var listId = ClassService.Create(invoiceObject.ClassObject, qbContext);
                            // The new ListID is paired with the local ClassID so the caller can
                            // link the record.
                            allCreatedLists.classes.Add(new { ClassID = invoiceObject.ClassObject.ClassID, ListID = listId });
                        }

                        cache[classKey] = true;
                    }
                }

                if (invoiceObject.SalesTaxObject != null)
                {
                    string taxKey = $"tax_{invoiceObject.SalesTaxID}";
                    // The check is skipped whenever the cache already holds this tax key; sales
                    // tax is only verified here, never created, so a missing item or group ends
                    // the export.
                    if (!cache.ContainsKey(taxKey))
                    {
                        // A sales tax without a combined rate is looked up as a single sales tax item.
                        // A combined rate is looked up as a sales tax group.
                        if (invoiceObject.SalesTaxObject.SalesTaxCombinedRate == false)
                        {
                            var salesTaxEditSequence = SalesTaxService.GetEditSequenceByListID(invoiceObject.SalesTaxObject?.SalesTaxQbdlistID, qbContext);
                            if (salesTaxEditSequence == null)
                            {
                                var errorMessage = $"Sales tax item '{invoiceObject.SalesTaxObject.Name}' assigned to invoice '{invoiceObject.InvoiceNumber}' does not exist in QuickBooks.";
                                LogService.Log("ProcessInvoiceData", errorMessage);
                                throw new Exception(errorMessage);
                            }
                        }
                        else
                        {
                            var salesTaxEditSequence = SalesTaxGroupService.GetEditSequenceByListID(invoiceObject.SalesTaxObject?.SalesTaxQbdlistID, qbContext);
                            if (salesTaxEditSequence == null)
                            {
                                var errorMessage = $"Sales tax group item '{invoiceObject.SalesTaxObject.Name}' has not been imported from QuickBooks. Please import your item list and try again.";
                                LogService.Log("ProcessInvoiceData", errorMessage);
                                throw new Exception(errorMessage);
                            }
                        }
                    }
                }

                // A non-null edit sequence means an invoice with this QuickBooks list ID already
                // exists, which is handled as an error below.
                var invoiceEditSequence = InvoiceService.GetEditSequenceByListID(invoiceObject?.InvoiceQbdlistID, qbContext);

                if (invoiceEditSequence == null)
                {
                    invoiceObject.InvoiceItems = invoiceItems;
                    LogService.Log("ProcessInvoiceData", "Pushing invoice to quickbooks...");

                    // The last processed customer is the one at the end of the hierarchy; an empty
                    // list makes Last throw, which the catch turns into a failure result.
                    var customer = processedCustomers.Last();
                    string pushedInvoiceId = InvoiceService.Create(invoiceObject, customer, qbContext);
                    LogService.Log("ProcessInvoiceData", "Created Invoice " + pushedInvoiceId);
                    // The local InvoiceID is recorded next to the new QuickBooks ID so the caller
                    // can store the link.
                    allCreatedLists.invoices.Add(new { InvoiceID = invoice.InvoiceID, ListID = pushedInvoiceId });

                    // Update quantities on hand
                    if (!isBatchMode)
                    {
                        ModalService.Instance.UpdateModal(dialogTitle, "Refreshing item quantities...");
                    }
                    // On-hand quantity updates are only run after a successful create, and their
                    // results are collected in itemBalances.
                    AddInventoryBalanceOnHandUpdates(allCreatedLists.itemBalances, invoiceItems, "ProcessInvoiceData", qbContext);
                }
                else
                {
                    var errorMessage = $"Invoice {invoiceObject.InvoiceNumber} already exists in QuickBooks";
                    LogService.Log("ProcessInvoiceData", errorMessage);
                    throw new Exception(errorMessage);
                }

                // Only hide modal here if we're NOT in batch mode
                if (!isBatchMode)
                {
                    // In batch mode the dialog is left open for the caller to manage across all
                    // invoices.
                    ModalService.Instance.HideModal();
                }
            }
            catch (Exception ex)
            {
                // Any thrown error, including the class, tax and duplicate-invoice checks above,
                // ends here; records already created in QuickBooks are not undone and stay listed
                // in the returned result.
                LogService.Log("ProcessInvoiceData", ex.Message);
                if (!isBatchMode)
                {
                    ModalService.Instance.HideModal();
                }
                return new { success = false, error = ex.Message, result = allCreatedLists };
            }

            // Success is returned only after the invoice has been created and the balances
            // refreshed.
            return new { success = true, result = allCreatedLists };
        }
    }
}
