/*
 * Builds a unit-of-measure set record from an XML node, taking its list ID, name and base unit
 * abbreviation, but only when the QuickBooks service helper judges the node active.
 */
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    public class UnitOfMeasureSet
    {
        public string UomqbdlistID { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
        
        public static UnitOfMeasureSet ParseNode(XmlNode node)
        {
            if(QuickBooksService.NodeIsActive(node))
            {
                string listId = QuickBooksService.GetNodeText(node, "ListID");
                string name = QuickBooksService.GetNodeText(node, "Name");
                // The abbreviation is read from the nested BaseUnit element, not from the set
                // itself.
                string abbreviation = QuickBooksService.GetNodeText(node, "BaseUnit", "Abbreviation");
                return new UnitOfMeasureSet
                {
                    UomqbdlistID = listId,
                    Name = name,
                    Abbreviation = abbreviation
                };
            }
            // Inactive nodes yield null, so callers must handle a null result.
            return null;
        }
    }
}
