/*
 * Creates, reuses or updates QuickBooks items during an export, and gathers on-hand stock levels
 * for inventory line items. ProcessItem takes one of three paths. If the item has no list ID, it
 * reuses a list ID recorded earlier in the run, or creates the item with account references
 * attached. If the item has a list ID, it fetches the edit sequence and updates the item. The
 * optional createdItemListIds dictionary, keyed by ItemID, is shared across calls so items created
 * once are not created again. Each QuickBooks call passes the optional connection context through
 * to ItemService.
 */
using MelreTor.Core.Services;
using MelreTor.Data;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MelreTor
{
    public partial class MainWindowHelper
    {
        /// <summary>
        /// Collects on-hand stock levels for inventory line items into target as anonymous {ItemID,
        /// BalanceOnHand} entries; any failure is only logged, so export results already in target
        /// are kept.
        /// </summary>
        private static void AddInventoryBalanceOnHandUpdates(List<object> target, IEnumerable<BaseItem> lineItems, string logCategory, QBConnectionContext? qbContext = null)
        {
            try
            {
                // Builds one query key per list ID; duplicates keep the ItemID of the first line
                // item, e.g. three lines with list ID X and ItemIDs 5, 5, 7 give X→5.
                var qbListIdToLineItemId = lineItems
                    .Where(item => item?.QbItem != null && !string.IsNullOrEmpty(item.QbItem.ItemQbdlistID) && Utils.NormalizeCategoryString(item.QbItem.Category) == "inventory")
                    .GroupBy(item => item.QbItem.ItemQbdlistID)
                    .ToDictionary(group => group.Key, group => group.First().QbItem.ItemID);

                // With no inventory items that have list IDs there is nothing to look up, so the
                // service call is skipped.
                if (qbListIdToLineItemId.Count == 0)
                {
                    return;
                }

                var qbItems = ItemService.GetQuantityOnHandByListIds(qbListIdToLineItemId.Keys, qbContext);
                foreach (var qbItem in qbItems.Where(item => item != null && !string.IsNullOrEmpty(item.ItemQbdlistID)))
                {
                    // Results whose list ID was not requested are ignored rather than added with
                    // an unknown ItemID.
                    if (qbListIdToLineItemId.TryGetValue(qbItem.ItemQbdlistID, out var lineItemId))
                    {
                        target.Add(new {ItemID = lineItemId, BalanceOnHand = qbItem.BalanceOnHand});
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed, so any entries added before the failure remain in
                // target.
                LogService.Log(logCategory, $"BOH refresh after export failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns an {ItemID, ListID} entry only when a new item is created; reuse of an item
        /// created earlier in the run and updates return null.
        /// </summary>
        public object? ProcessItem<T>(T? item, AccountReferences accounts, string logCategory, string itemName, QBConnectionContext? qbContext = null, Dictionary<int, string>? createdItemListIds = null) where T : BaseItem
        {
            if (item?.QbItem == null)
            {
                // Missing item data stops the export of this item outright, unlike the account
                // checks below.
                throw new Exception($"Could not find item data associated with item '{itemName}' during export");
            }

            // A null list ID means the item has not yet been created in QuickBooks.
            if (item?.QbItem?.ItemQbdlistID == null)
            {
                // A default ItemID of 0 is never looked up or recorded; returning null keeps a
                // reused item from being reported as new twice.
                if (createdItemListIds != null && item != null && item.QbItem.ItemID != default && createdItemListIds.TryGetValue(item.QbItem.ItemID, out string? createdItemListId))
                {
                    item.QbItem.ItemQbdlistID = createdItemListId;
                    return null;
                }

                LogService.Log(logCategory, $"Item {itemName} doesn't exist, creating");
                
                // Only the income account is required for creation; the asset, COGS and expense
                // references are set only when those accounts exist.
                if (accounts.IncomeAccount == null)
                {
                    string errorMessage = "Could not find an income account in QuickBooks to associate with new item " + item!.QbItem!.Item + "!";
                    LogService.Log(logCategory, errorMessage);
                    throw new Exception(errorMessage);
                }
                if (accounts.IncomeAccount != null && item != null)
                {
                    item.QbItem.AccountRef = accounts.IncomeAccount.ListID;
                }
                if (accounts.AssetAccount != null && item != null)
                {
                    item.QbItem.AssetAccountRef = accounts.AssetAccount.ListID;
                }
                if (accounts.CogsAccount != null && item != null)
                {
                    item.QbItem.CogsAccountRef = accounts.CogsAccount.ListID;
                }
                if (accounts.ExpenseAccount != null && item != null)
                {
                    item.QbItem.ExpenseAccountRef = accounts.ExpenseAccount.ListID;
                }

                // Storing the returned list ID on the item means a later call with this same
                // object takes the update path.
                item!.QbItem!.ItemQbdlistID = ItemService.Create(item.QbItem, qbContext);
                if (createdItemListIds != null && item.QbItem.ItemID != default)
                {
                    // Line items that are separate objects but share this ItemID pick up this list
                    // ID instead of creating a duplicate.
                    createdItemListIds[item.QbItem.ItemID] = item.QbItem.ItemQbdlistID;
                }

                return new { item.QbItem.ItemID, ListID = item.QbItem.ItemQbdlistID };
            }

            // Update needs the current edit sequence; a null result is treated as the item missing
            // from the loaded company file.
            var itemEditSequence = ItemService.GetEditSequenceByListID(item.QbItem.ItemQbdlistID, qbContext);
            if (itemEditSequence == null)
            {
                var errorMessage = $"The specified item ({itemName}) has been previously exported from Smart Service Cloud but cannot be found in QuickBooks.\nPlease ensure the correct QuickBooks company file is loaded.";
                LogService.Log(logCategory, errorMessage);
                throw new Exception(errorMessage);
            }

            LogService.Log(logCategory, $"Item {itemName} already exists, updating item");

            ItemService.Update(item.QbItem, itemEditSequence, qbContext);
            return null;
        }
    }
}
