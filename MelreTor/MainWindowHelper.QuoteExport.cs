/*
 * Exports one quote to QuickBooks Desktop as an estimate by running a fixed sequence of steps:
 * check that estimates are enabled, sync the customer hierarchy, resolve accounts, push the
 * quote's items, check or sync its class, check its sales tax item, then create the estimate for
 * the hierarchy's last customer. Each step that creates a record appends it to one shared data
 * object, so both the success and the failure results carry it. Most failures are thrown and
 * turned into a failed result by the single catch block. A failed customer hierarchy returns
 * directly instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelreTor.Core.Services;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;
using MelreTor.Services;

namespace MelreTor
{
    public partial class MainWindowHelper
    {
        /// <summary>
        /// Exports one quote as a QuickBooks Desktop estimate. Returns an anonymous object with
        /// success, an optional error and result listing every record created along the way,
        /// including those created before a later step failed.
        /// </summary>
        public dynamic ProcessQuoteData(dynamic quote, List<dynamic> items, List<dynamic> hierarchy)
        {
            // One title is reused for every progress message so the modal keeps the same heading
            // throughout the export.
            string jobTitle = "Exporting Quote to QuickBooks";
            ModalService.Instance.UpdateModal(jobTitle, "Processing data...");
            // Declared before the try so the catch block can still return the records collected up
            // to the failure.
            dynamic data = new 
            {
                customers = new List<dynamic>(),
                items = new List<dynamic>(),
                quotes = new List<dynamic>(),
                tax = new List<dynamic>(),
                classes = new List<dynamic>(),
                customertypes = new List<dynamic>(),
                terms = new List<dynamic>()
            };
            try
            {
                // Precondition: with the estimates preference off, the export stops here and the
                // result has empty lists.
                if (!QuickBooksSettingsService.Instance.GetPreferences().JobsAndEstimatesPreferences.IsUsingEstimates)
                {
                    throw new Exception("Quotes cannot be exported to QuickBooks Desktop while Estimates are not enabled.");
                }
                
                // Process customer hierarchy
                ModalService.Instance.UpdateModal(jobTitle, "Processing customer hierarchy...");
                var hierarchyResult = ProcessCustomerHierarchy(hierarchy);
                
                // Add any new entities that were created
                data.customers.AddRange(hierarchyResult.NewCustomers);
                // New entities are recorded before Success is checked, so a partly failed
                // hierarchy still reports what it created.
                data.classes.AddRange(hierarchyResult.NewClasses);
                data.customertypes.AddRange(hierarchyResult.NewCustomerTypes);
                
                var processedCustomers = hierarchyResult.ProcessedCustomers;
                
                // This failure returns directly rather than throwing, so its log text differs from
                // the catch block's.
                if (!hierarchyResult.Success)
                {
                    LogService.Log("ProcessQuoteData", $"Customer hierarchy processing failed: {hierarchyResult.ErrorMessage}");
                    // The modal is hidden on this early return, on success and in the catch block.
                    ModalService.Instance.HideModal();
                    return new 
                    { 
                        success = false, 
                        error = hierarchyResult.ErrorMessage, 
                        result = data 
                    };
                }

                VendorService.GetFirstVendorListId();

                ModalService.Instance.UpdateModal(jobTitle, "Processing item data...");
                var assetAccountNames = new List<string> { "OtherAsset", "OtherCurrentAsset" };
                var incomeAccountNames = new List<string> { "Income" };
                var cogsAccountNames = new List<string> { "CostOfGoodsSold" };
                var expenseAccountNames = new List<string> { "Expense" };
                // One query fetches all four account type groups; the lines below pick from that
                // single list.
                var accounts = AccountService.GetAccountsByTypes(assetAccountNames.Concat(incomeAccountNames).Concat(cogsAccountNames).Concat(expenseAccountNames).ToList());
                // The ?. chains give null when the query returned null, and FirstOrDefault gives
                // null when no account of the type exists.
                var incomeAccount = accounts?.Where(x => incomeAccountNames.Contains(x.Type)).FirstOrDefault();
                var inventoryAccount = accounts?.Find(x => x.Name == "Inventory Asset");
                // An account named "Inventory Asset" is preferred; otherwise the first OtherAsset
                // or OtherCurrentAsset account is used.
                var assetAccount = inventoryAccount ?? accounts?.Where(x => assetAccountNames.Contains(x.Type)).FirstOrDefault();
                var cogsAccount = accounts?.Where(x => cogsAccountNames.Contains(x.Type)).FirstOrDefault();
                var expenseAccount = accounts?.Where(x => expenseAccountNames.Contains(x.Type)).FirstOrDefault();
                var accountReferences = new AccountReferences(incomeAccount, inventoryAccount, assetAccount, cogsAccount, expenseAccount);
                
                List<QuoteItem> quoteItems = new List<QuoteItem>();
                // The same dictionary is passed to every ProcessItem call, so entries added while
                // processing one item are visible to later items.
                Dictionary<int, string> createdItemListIds = new Dictionary<int, string>();
                // Bundle items get key 1 and others key 0, so bundles are processed last. OrderBy
                // is stable, so [Bundle A, Part B, Bundle C, Part D] becomes B, D, A, C.
                foreach (dynamic item in items.Select((dynamic item) => QuoteItem.FromDynamicObject(item)).OrderBy((dynamic quoteItem) => (quoteItem.QbItem?.Category == "Bundle" ? 1 : 0)).ToList())
                {
                    // Only non-null results count as newly created items for the result.
                    var newItem = ProcessItem(item, accountReferences, "ProcessQuoteData", item.Item, createdItemListIds: createdItemListIds);
                    if (newItem != null)
                    {
                        data.items.Add(newItem);
                    }
                    // Every item is kept for the estimate, whether or not ProcessItem returned a
                    // new record.
                    quoteItems.Add(item);
                }
                // Restores the quote's own line order after the bundle-last processing order.
                // List.Sort is unstable, so items with equal Sort values may swap.
                quoteItems.Sort((a, b) => a.Sort.CompareTo(b.Sort));

                // Process quote class & tax data
                Quote quoteData = Quote.FromDynamicObject(quote);
                if (quoteData.ClassObject != null)
                {
                    // A class found by full name in QuickBooks is updated in place. Otherwise a
                    // new class is created.
                    if (ClassService.GetEditSequenceByName(quoteData.ClassObject?.ClassFullName) != null)
                    {
                        LogService.Log("ProcessQuoteData", $"Updating class item {quoteData.ClassObject?.ClassName}...");
                        ClassService.Update(quoteData.ClassObject);
                    }
                    else
                    {
                        LogService.Log("ProcessQuoteData", $"Creating class item {quoteData.ClassObject?.ClassName}...");
                        // A class that already has a list ID but cannot be found was exported
                        // before. Creating it again would duplicate it, so the export fails
                        // instead.
                        if (quoteData.ClassObject?.ClassQbdlistID != null)
                        {
                            string message = $"The specified class ({quoteData.ClassObject.ClassName}) has been previously exported from Smart Service Cloud but cannot be found in QuickBooks.\nPlease ensure the correct QuickBooks company file is loaded.";
                            LogService.Log("ProcessQuoteData", message);
                            throw new Exception(message);
                        }
                        string newClassId = ClassService.Create(quoteData.ClassObject);
                        // Pairs the local ClassID with the ListID QuickBooks assigned.
                        data.classes.Add(new { quoteData.ClassObject.ClassID, ListID = newClassId});
                    }
                }
                if (quoteData.SalesTaxObject != null)
                {
                    // A non-combined rate must match an imported sales tax item, and a combined
                    // rate must match an imported group. Both checks only confirm existence and
                    // create nothing.
                    if (!quoteData.SalesTaxObject.SalesTaxCombinedRate)
                    {
                        if (SalesTaxService.GetEditSequenceByListID(quoteData.SalesTaxObject?.SalesTaxQbdlistID) == null)
                        {
                            string message = $"Sales tax item '{quoteData.SalesTaxObject.Name}' has not been imported from QuickBooks. Please import your item list and try again.";
                            LogService.Log("ProcessQuoteData", message);
                            throw new Exception(message);
                        }
                    }
                    else
                    {
                        if (SalesTaxGroupService.GetEditSequenceByListID(quoteData.SalesTaxObject?.SalesTaxQbdlistID) == null)
                        {
                            string message = $"Sales tax group item '{quoteData.SalesTaxObject.Name}' has not been imported from QuickBooks. Please import your item list and try again.";
                            LogService.Log("ProcessQuoteData", message);
                            throw new Exception(message);
                        }
                    }
                }

                // Push quote to quickbooks
                if (EstimateService.GetEditSequenceByListID(quoteData?.EstimateQbdlistID) == null)
                {
                    // Attaches the items in their restored Sort order before the estimate is
                    // built.
                    quoteData.QuoteItems = quoteItems;
                    LogService.Log("ProcessQuoteData", "Pushing quote to quickbooks...");
                    
                    // Get the last processed customer (which should be the leaf customer of the hierarchy)
                    var leafCustomer = processedCustomers.Last();
                    
                    // Create the quote with customer data
                    string quoteListID = EstimateService.Create(quoteData, leafCustomer);
                    LogService.Log("ProcessQuoteData", $"Created Quote {quoteListID}");
                    // Maps the local QuoteID to the new estimate's ListID.
                    data.quotes.Add(new
                    {
                        QuoteID = quote.QuoteID,
                        ListID = quoteListID
                    });
                }
                else
                {
                    string message = "Quote already exists in QuickBooks";
                    LogService.Log("ProcessQuoteData", message);
                    throw new Exception(message);
                }

                // Hides the modal on the success path before the return outside the try.
                ModalService.Instance.HideModal();
            }
            catch (Exception ex)
            {
                // Any step after the hierarchy can fail here after earlier records were created.
                // Those records remain in data.
                LogService.Log("ProcessQuoteData", ex.Message);
                ModalService.Instance.HideModal();
                return new
                {
                    success = false,
                    error = ex.Message,
                    result = data
                };
            }

            // The success result has no error member, unlike both failure results.
            return new
            {
                success = true,
                result = data
            };
        }
    }
}
