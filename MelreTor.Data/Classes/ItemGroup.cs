/*
 * Reads a qbXML item group node into the group's ListID, name, description and print flag, plus
 * one ItemGroupItem per group line; an inactive node gives null.
 */
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    /// <summary>
    /// An item group as the bundle importer reads it: the group and the items it holds.
    /// </summary>
    public class ItemGroup
    {
        public string QbdlistID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool PrintItemInGroup { get; set; }
        /// <summary>
        /// Holds one entry per ItemGroupLine child, in document order; a group with no lines gives
        /// an empty list, not null.
        /// </summary>
        public List<ItemGroupItem> Items { get; set; }

        public class ItemGroupItem
        {
            public string ListID { get; set; }
            /// <summary>
            /// Read with GetNodeDecimal from the line's Quantity element.
            /// </summary>
            public decimal GroupQuantity { get; set; }
        }

        public static ItemGroup? ParseNode(XmlNode node)
        {
            if (QuickBooksService.NodeIsActive(node))
            {
                // PrintItemInGroup is true only for the exact text "true"; "True", "1" or a
                // missing value all give false.
                return new ItemGroup
                {
                    QbdlistID = QuickBooksService.GetNodeText(node, "ListID"),
                    Name = QuickBooksService.GetNodeText(node, "Name"),
                    Description = QuickBooksService.GetNodeText(node, "ItemDesc"),
                    PrintItemInGroup = QuickBooksService.GetNodeText(node, "IsPrintItemsInGroup") == "true",
                    Items = node.SelectNodes("ItemGroupLine").Cast<XmlNode>().Select(line => new ItemGroupItem
                    {
                        ListID = QuickBooksService.GetNodeText(line, "ItemRef", "ListID"),
                        GroupQuantity = QuickBooksService.GetNodeDecimal(line, "Quantity"),
                    }).ToList(),
                };
            }

            return null;
        }
    }
}
