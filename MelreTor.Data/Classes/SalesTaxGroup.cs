/*
 * Models a sales tax group read from QuickBooks XML, with a helper that turns a dynamic record
 * into a SalesTax. ParseNode skips inactive nodes and gathers the ListID of each tax item the
 * group references.
 */
using MelreTor.Data.Services;
using System.Collections.Generic;

namespace MelreTor.Data.Classes
{
    public class SalesTaxGroup
    {
        public string SalesTaxQbdlistID { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
        public string TaxVendorListId { get; set; }

        public List<string> taxItemIds { get; set; }

        /// <summary>
        /// Builds a SalesTax, not a group, copying only the properties the dynamic object actually
        /// has; missing ones keep their defaults.
        /// </summary>
        public static SalesTax FromDynamicObject(dynamic obj)
        {
            var salesTax = new SalesTax();
            if (Utils.ObjHasProperty(obj, "SalesTax")) salesTax.Name = obj.SalesTax;
            if (Utils.ObjHasProperty(obj, "SalesTaxQbdlistID")) salesTax.SalesTaxQbdlistID = obj.SalesTaxQbdlistID;
            if (Utils.ObjHasProperty(obj, "SalesTaxRate")) salesTax.Rate = (decimal)obj.SalesTaxRate;

            return salesTax;
        }


        public static SalesTaxGroup? ParseNode(System.Xml.XmlNode node)
        {
            // An inactive node gives null, so callers must skip nulls.
            if (!QuickBooksService.NodeIsActive(node)) return null;

            string listId = QuickBooksService.GetNodeText(node, "ListID");
            string name = QuickBooksService.GetNodeText(node, "Name");
            List<string> itemIds = new();
            // The ".//" path matches ItemSalesTaxRef at any depth, in document order; a group with
            // none gets an empty list.
            foreach (System.Xml.XmlNode item in node.SelectNodes(".//ItemSalesTaxRef"))
            {
                itemIds.Add(QuickBooksService.GetNodeText(item, "ListID"));
            }

            // Rate and TaxVendorListId are not set here, so Rate stays zero.
            return new SalesTaxGroup
            {
                SalesTaxQbdlistID = listId,
                Name = name,
                taxItemIds = itemIds
            };
        }
    }
}
