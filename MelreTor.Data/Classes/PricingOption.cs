using System.Collections.Generic;
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    /// <summary>
    /// Holds one pricing option. It is built either from a dynamic object or from a QuickBooks
    /// price level XML node, and Items is filled only for per-item options parsed from XML.
    /// </summary>
    public class PricingOption
    {
        public int PricingOptionID { get; set; }
        public string PricingOptionName { get; set; }
        public int PricingOptionType { get; set; }
        public bool PricingOptionActive { get; set; }
        public decimal PricingOptionPercentage { get; set; }
        public string PricingOptionQbdlistID { get; set; }

        //Not in database:
        public List<PricingOptionItem> Items { get; set; }

        /// <summary>
        /// These values are stored in PricingOptionType as plain ints.
        /// </summary>
        enum PriceLevelType
        {
            FixedPercentage = 1,
            PerItem = 2
        }

        /// <summary>
        /// Copies only the properties the object actually has, so any absent one keeps its default
        /// (0, false or null); Items is never set here.
        /// </summary>
        public static PricingOption FromDynamicObject(dynamic obj)
        {
            var pricingOption = new PricingOption();
            if (Utils.ObjHasProperty(obj, "PricingOptionName")) pricingOption.PricingOptionName = obj.PricingOptionName;
            if (Utils.ObjHasProperty(obj, "PricingOptionQbdlistID")) pricingOption.PricingOptionQbdlistID = obj.PricingOptionQbdlistID;
            if (Utils.ObjHasProperty(obj, "PricingOptionID")) pricingOption.PricingOptionID = obj.PricingOptionID;
            if (Utils.ObjHasProperty(obj, "PricingOptionActive")) pricingOption.PricingOptionActive = obj.PricingOptionActive;
            if (Utils.ObjHasProperty(obj, "PricingOptionType")) pricingOption.PricingOptionType = obj.PricingOptionType;
            // The explicit cast turns the dynamic value into a decimal, so a value of another
            // numeric type can still be assigned.
            if (Utils.ObjHasProperty(obj, "PricingOptionPercentage")) pricingOption.PricingOptionPercentage = (decimal)obj.PricingOptionPercentage;
            return pricingOption;
        }

        /// <summary>
        /// Returns null for an inactive node, so callers must check the result before using it.
        /// </summary>
        public static PricingOption ParseNode(XmlNode node)
        {
            if (QuickBooksService.NodeIsActive(node))
            {
                var pricingOption = new PricingOption();
                // Always true here, because only active nodes get past the check above.
                pricingOption.PricingOptionActive = true;
                pricingOption.PricingOptionQbdlistID = QuickBooksService.GetNodeText(node, "ListID");
                pricingOption.PricingOptionName = QuickBooksService.GetNodeText(node, "Name");
                pricingOption.PricingOptionType = (QuickBooksService.GetNodeText(node, "PriceLevelType ") == "FixedPercentage") ? (int)PriceLevelType.FixedPercentage : (int)PriceLevelType.PerItem;
                if (pricingOption.PricingOptionType == (int)PriceLevelType.FixedPercentage)
                {
                    // Stored as a fraction, so 10 in the XML becomes 0.10.
                    pricingOption.PricingOptionPercentage = QuickBooksService.GetNodeDecimal(node, "PriceLevelFixedPercentage") / 100;
                }
                else
                {
                    // A per-item option starts with an empty list, so Items is non-null even when
                    // no child nodes match; a fixed-percentage option leaves Items null.
                    pricingOption.Items = new List<PricingOptionItem>();
                    foreach (XmlNode perItemNode in node.SelectNodes(".//PriceLevelPerItemRet"))
                    {
                        // Child items that parse to null are skipped, and each item kept is tagged
                        // as PerItem.
                        var perItem = PricingOptionItem.ParseNode(perItemNode);
                        if (perItem != null)
                        {
                            perItem.PricingOptionType = (int)PriceLevelType.PerItem;
                            pricingOption.Items.Add(perItem);
                        }
                    }
                }
                return pricingOption;
            }
            return null;
        }
    }
}
