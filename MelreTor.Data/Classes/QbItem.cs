using System.Globalization;
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    /// <summary>
    /// An item as the web app and QuickBooks both know it; Category is the web app's name for the
    /// kind of item (Service, Other, Non-Inventory, Inventory, Discount or Bundle).
    /// </summary>
    public class QbItem
    {
        public string ItemQbdlistID { get; set; }
        public int ItemID { get; set; }
        public string Item { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public decimal Rate { get; set; }
        public decimal UnitCost { get; set; }
        public decimal BalanceOnHand { get; set; }
        public decimal Quantity { get; set; }
        public string UomUnitOfMeasure { get; set; }
        public string UnitOfMeasureSetRef { get; set; }
        public string SalesTaxCodeName { get; set; }
        public Class ClassObject { get; set; }
        public IEnumerable<CloudBundleItem> BundleItems { get; set; }
        public bool BundlePrintInGroup { get; set; }
        public string AccountRef { get; set; }
        public string CogsAccountRef { get; set; }
        public string AssetAccountRef { get; set; }
        public string ExpenseAccountRef { get; set; }
        public string PrefVendorListId { get; set; }

        /// <summary>
        /// Copies only the members the record holds; the account references are not part of the
        /// record and are filled in by the export before an item is created.
        /// </summary>
        public static QbItem FromDynamicObject(dynamic obj)
        {
            var item = new QbItem();
            if (Utils.ObjHasProperty(obj, "ItemQbdlistID")) item.ItemQbdlistID = obj.ItemQbdlistID;
            if (Utils.ObjHasProperty(obj, "ItemID")) item.ItemID = obj.ItemID;
            if (Utils.ObjHasProperty(obj, "Item")) item.Item = obj.Item;
            if (Utils.ObjHasProperty(obj, "Category")) item.Category = obj.Category;
            if (Utils.ObjHasProperty(obj, "Description")) item.Description = obj.Description;
            if (Utils.ObjHasProperty(obj, "Rate")) item.Rate = (decimal)obj.Rate;
            if (Utils.ObjHasProperty(obj, "UnitCost")) item.UnitCost = (decimal)obj.UnitCost;
            if (Utils.ObjHasProperty(obj, "UomUnitOfMeasure")) item.UomUnitOfMeasure = obj.UomUnitOfMeasure;
            if (Utils.ObjHasProperty(obj, "ClassObject")) item.ClassObject = Class.FromDynamicObject(obj.ClassObject);
            if (Utils.ObjHasProperty(obj, "BundleItems"))
                item.BundleItems = ((IEnumerable<object>)obj.BundleItems).Select(bundleItem => CloudBundleItem.FromDynamicObject(bundleItem)).ToList();
            if (Utils.ObjHasProperty(obj, "BundlePrintInGroup")) item.BundlePrintInGroup = obj.BundlePrintInGroup;
            if (Utils.ObjHasProperty(obj, "PrefVendorListId")) item.PrefVendorListId = obj.PrefVendorListId;
            return item;
        }

        /// <summary>
        /// Reads any item Ret element. The category comes from the element name; kinds the web app
        /// has no category for (assemblies, subtotals, payments, sales tax) give null.
        /// </summary>
        public static QbItem ParseNode(XmlNode node)
        {
            string category = node.Name switch
            {
                "ItemServiceRet" => "Service",
                "ItemOtherChargeRet" => "Other",
                "ItemNonInventoryRet" => "Non-Inventory",
                "ItemInventoryRet" => "Inventory",
                "ItemDiscountRet" => "Discount",
                "ItemGroupRet" => "Bundle",
                _ => null
            };

            if (category == null || !QuickBooksService.NodeIsActive(node))
            {
                return null;
            }

            // Service, other charge and non-inventory items keep their prices in a
            // SalesOrPurchase or SalesAndPurchase block; the other kinds keep them on the item.
            XmlNode prices = node.SelectSingleNode("SalesOrPurchase") ?? node.SelectSingleNode("SalesAndPurchase") ?? node;
            string rate = QuickBooksService.GetNodeText(prices, "Price") ?? QuickBooksService.GetNodeText(prices, "SalesPrice") ?? QuickBooksService.GetNodeText(prices, "DiscountRate");

            return new QbItem
            {
                ItemQbdlistID = QuickBooksService.GetNodeText(node, "ListID"),
                Item = QuickBooksService.GetNodeText(node, "Name"),
                Category = category,
                Description = QuickBooksService.GetNodeText(prices, "Desc") ?? QuickBooksService.GetNodeText(prices, "SalesDesc") ?? QuickBooksService.GetNodeText(prices, "ItemDesc"),
                Rate = string.IsNullOrEmpty(rate) ? 0.0M : decimal.Parse(rate, CultureInfo.InvariantCulture),
                UnitCost = QuickBooksService.GetNodeDecimal(prices, "PurchaseCost"),
                BalanceOnHand = QuickBooksService.GetNodeDecimal(node, "QuantityOnHand"),
                UnitOfMeasureSetRef = QuickBooksService.GetNodeText(node, "UnitOfMeasureSetRef", "ListID"),
                SalesTaxCodeName = QuickBooksService.GetNodeText(node, "SalesTaxCodeRef", "FullName"),
                PrefVendorListId = QuickBooksService.GetNodeText(prices, "PrefVendorRef", "ListID"),
            };
        }
    }
}
