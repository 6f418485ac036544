/*
 * Holds pricing option values for one item and builds an instance from an XML node via ParseNode.
 * ParseNode fills only ItemListId and PricingOptionPerItemCustomPrice, so the ID, type, quantity
 * and rate properties keep their default zero. The XML lookups go through QuickBooksService
 * helpers.
 */
using MelreTor.Data.Services;
using System.Xml;

namespace MelreTor.Data.Classes
{
    public class PricingOptionItem
    {
        public int PricingOptionID { get; set; }

        public int ItemID { get; set; }

        public int PricingOptionType { get; set; }

        public decimal PricingOptionPerItemCustomPrice { get; set; }

        public decimal PricingOptionAbsoluteQuantity { get; set; }

        public decimal PricingOptionAbsoluteRate { get; set; }

        public decimal PricingOptionProgressiveQuantity { get; set; }

        public decimal PricingOptionProgressiveBaseRate { get; set; }

        public decimal PricingOptionProgressiveAdditionalRate { get; set; }

        // QB
        public string ItemListId { get; set; }

        public static PricingOptionItem ParseNode(XmlNode node)
        {
            var item = new PricingOptionItem();

            var itemRef = QuickBooksService.GetNodeText(node, "ItemRef", "ListID");
            // ItemListId stays unset when the node has no ItemRef ListID text.
            if (itemRef != null)
            {
                item.ItemListId = itemRef;
            }

            item.PricingOptionPerItemCustomPrice = QuickBooksService.GetNodeDecimal(node, "CustomPrice");

            return item;
        }
    }
}
