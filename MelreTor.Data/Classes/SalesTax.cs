/*
 * Builds a sales-tax record from one of two inputs: a dynamic object, copying whichever known
 * properties it carries, or an XML list node, which yields null when inactive.
 */
using MelreTor.Data.Services;
using System.Xml;

namespace MelreTor.Data.Classes
{
    public class SalesTax
    {
        public string SalesTaxQbdlistID { get; set; }

        public string Name { get; set; }

        public decimal Rate { get; set; }

        public string TaxVendorListId { get; set; }

        public bool SalesTaxCombinedRate { get; set; }

        public int SalesTaxID { get; set; }

        public static SalesTax FromDynamicObject(dynamic obj)
        {
            var salesTax = new SalesTax();

            // Each property is copied only when present, so absent ones keep their defaults (0,
            // null, false); note the dynamic "SalesTax" property feeds Name.
            if (Utils.ObjHasProperty(obj, "SalesTaxID"))
            {
                salesTax.SalesTaxID = obj.SalesTaxID;
            }

            if (Utils.ObjHasProperty(obj, "SalesTax"))
            {
                salesTax.Name = obj.SalesTax;
            }

            if (Utils.ObjHasProperty(obj, "SalesTaxQbdlistID"))
            {
                salesTax.SalesTaxQbdlistID = obj.SalesTaxQbdlistID;
            }

            if (Utils.ObjHasProperty(obj, "SalesTaxRate"))
            {
                salesTax.Rate = (decimal)obj.SalesTaxRate;
            }

            if (Utils.ObjHasProperty(obj, "SalesTaxCombinedRate"))
            {
                salesTax.SalesTaxCombinedRate = obj.SalesTaxCombinedRate;
            }

            return salesTax;
        }

        public static SalesTax ParseNode(XmlNode node)
        {
            // Callers must expect null for inactive nodes.
            if (!QuickBooksService.NodeIsActive(node)) return null;

            var listId = QuickBooksService.GetNodeText(node, "ListID");
            var name = QuickBooksService.GetNodeText(node, "Name");
            // The node's percentage is scaled to a fraction, so a TaxRate of 8.25 gives Rate
            // 0.0825.
            var rate = QuickBooksService.GetNodeDecimal(node, "TaxRate") / 100.0m;

            // TaxVendorListId, SalesTaxCombinedRate and SalesTaxID are left at their defaults
            // here.
            return new SalesTax
            {
                SalesTaxQbdlistID = listId,
                Name = name,
                Rate = rate
            };
        }
    }
}
