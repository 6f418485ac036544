using System;
using System.Collections.Generic;
using System.Linq;
using MelreTor.Core.Services;
using MelreTor.Data.Services;
using MelreTor.Services;

namespace MelreTor
{
    /// <summary>
    /// Helper class to extract bill processing functionality from MainWindow
    /// </summary>
    public partial class MainWindowHelper
    {
        /// <summary>
        /// Process a batch of bill data to QuickBooks and collect the responses
        /// </summary>
        /// <param name="batchData">The list of bills to process</param>
        /// <param name="dialogTitle">The title for the progress dialog</param>
        /// <returns>An object with success status, error message, and collected responses</returns>
        public dynamic ProcessBatchBillData(List<dynamic> batchData, string dialogTitle)
        {
            // Default title if not provided
            if (string.IsNullOrEmpty(dialogTitle))
            {
                // An empty string is treated like null here, so the dialog never shows a blank
                // title.
                dialogTitle = "Exporting Bills to QuickBooks";
            }
            
            // Show the modal immediately before any processing begins
            ModalService.Instance.ShowModal(dialogTitle, "Initializing batch processing...");
            
            // Prepare the responses
            var resp = new
            {
                customers = new List<dynamic>(),
                items = new List<dynamic>(),
                vendors = new List<dynamic>(),
                bills = new List<dynamic>(),
                billItems = new List<dynamic>(),
                itemBalances = new List<dynamic>(),
                classes = new List<dynamic>(),
                customertypes = new List<dynamic>()
            };
            
            // sharedContext and the connection are created once outside the loop, so state and the
            // open session carry from one bill to the next. The using block disposes the
            // connection even when returning early on a failed bill.
            try
            {
                // Create a shared context dictionary that will persist across all bills
                Dictionary<string, dynamic> sharedContext = new Dictionary<string, dynamic>();
                
                // Create a single QuickBooks connection for the entire batch
                using (QBConnectionContext qbConnectionContext = new QBConnectionContext())
                {
                    // Process each bill in the batch
                    for (int i = 0; i < batchData.Count; i++)
                    {
                        // Each entry must expose bill, items and hierarchies members. A missing
                        // member throws at run time because the entries are dynamic.
                        var bill = batchData[i];
                        string progressMessage = $"Processing Bill {i+1} of {batchData.Count}";
                        string detailMessage = string.Format("Processing Bill #{0}", bill.bill.BillNumber);
                        
                        // Update the modal for this bill
                        ModalService.Instance.UpdateModal(progressMessage, detailMessage);
                        
                        // Collect the items and hierarchies passed for this bill
                        var billItems = Enumerable.ToList<object>(Enumerable.Cast<object>(bill.items));
                        // A null hierarchies is passed on as null rather than as an empty list,
                        // whereas items is always enumerated and so must not be null.
                        List<dynamic> billHierarchies = null;
                        if (bill.hierarchies != null)
                        {
                            billHierarchies = Enumerable.ToList<object>(Enumerable.Cast<object>(bill.hierarchies));
                        }
                        
                        // Process this individual bill
                        dynamic result = ProcessBillData(
                            bill.bill, 
                            billItems, 
                            billHierarchies, 
                            progressMessage,
                            sharedContext,
                            qbConnectionContext
                        );
                        
                        // Check for failure
                        if (!result.success)
                        {
                            // The modal is hidden before every return, on success, failure and
                            // exception, so the dialog never outlives the call.
                            ModalService.Instance.HideModal();
                            // result still carries everything gathered from bills before index
                            // i, so the caller can see what was already created before the
                            // failure. processedCount is the number of bills before the failing one,
                            // while the message counts from 1.
                            return new
                            {
                                success = false,
                                error = string.Format(
                                    "Failed on bill {0} of {1}: {2}", 
                                    i+1, 
                                    batchData.Count, 
                                    result.error
                                ),
                                result = resp,
                                processedCount = i
                            };
                        }
                        
                        // Collect all the response data
                        dynamic responseData = result.result;
                        // The per-bill lists are appended only after a bill succeeds, so a failed
                        // bill adds nothing to resp. Each property of result.result must be a
                        // non-null enumerable or AddRange throws and the catch path reports the
                        // batch as failed.
                        resp.customers.AddRange(responseData.customers);
                        resp.items.AddRange(responseData.items);
                        resp.vendors.AddRange(responseData.vendors);
                        resp.bills.AddRange(responseData.bills);
                        resp.billItems.AddRange(responseData.billItems);
                        resp.itemBalances.AddRange(responseData.itemBalances);
                        resp.classes.AddRange(responseData.classes);
                        resp.customertypes.AddRange(responseData.customertypes);
                    }
                }
                
                // Hide the modal after successful processing
                ModalService.Instance.HideModal();
            }
            catch (Exception batchEx)
            {
                // Only the message is logged and returned. The stack trace is not kept.
                LogService.Log("ProcessBatchBillData", batchEx.Message, false);
                ModalService.Instance.HideModal();
                
                // In the catch path processedCount is resp.bills.Count, the number of bills
                // already collected, so it points at the failing bill only if every earlier bill
                // added exactly one entry to bills. An exception thrown after the loop would also
                // land here.
                return new
                {
                    success = false,
                    error = batchEx.Message,
                    result = resp,
                    processedCount = resp.bills.Count
                };
            }
            
            // Return success with all the collected data
            return new
            {
                success = true,
                result = resp
            };
        }
    }
}
