/*
 * Translates one BillItem into an ItemLineAdd element under a bill's add element, writing only the
 * fields that carry a value. BillService calls it once per item, in item order, while it builds
 * BillAddRq. A line gets an ItemRef or a LinkToTxn but never both, since the two branches test
 * HasLinkToTxn in opposite ways.
 */
using System.Globalization;
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services
{
    /// <summary>
    /// Bill item line XML construction.
    /// </summary>
    public static class BillItemLineXmlBuilder
    {
        /// <summary>
        /// Appends an ItemLineAdd child to the given parent with the given BillItem.
        /// </summary>
        public static void AppendItemLine(XmlDocument doc, XmlElement parent, BillItem billItem)
        {
            var billItemLineAdd = doc.CreateElement("ItemLineAdd");
            // The element is attached before it is filled, so a BillItem with no usable fields
            // still leaves an empty ItemLineAdd in the parent.
            parent.AppendChild(billItemLineAdd);
            // ItemRef is written only when the line doesn't link to a transaction and its item has
            // a non-empty ListID.
            if (!billItem.HasLinkToTxn && billItem.QbItem != null && !string.IsNullOrEmpty(billItem.QbItem.ItemQbdlistID))
            {
                var itemRef = doc.CreateElement("ItemRef");
                billItemLineAdd.AppendChild(itemRef);
                itemRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", billItem.QbItem.ItemQbdlistID));
            }
            if (!string.IsNullOrEmpty(billItem.Description))
            {
                billItemLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Desc", billItem.Description));
            }
            // Zero or negative quantities are left out rather than sent as 0.00; the same rule
            // holds for Cost and Amount below.
            if (billItem.Quantity > 0)
            {
                // Numbers are fixed to two decimals with the invariant culture, so 3.5 becomes
                // "3.50" even where the locale uses a comma, and 1.234 is sent as "1.23".
                billItemLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Quantity", billItem.Quantity.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if (billItem.UnitCost > 0)
            {
                billItemLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Cost", billItem.UnitCost.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            // Amount is sent independently of Quantity and Cost; nothing here checks that it
            // equals their product.
            if (billItem.TotalCost > 0)
            {
                billItemLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Amount", billItem.TotalCost.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if (!string.IsNullOrEmpty(billItem.CustomerQbdlistID))
            {
                var customerRef = doc.CreateElement("CustomerRef");
                billItemLineAdd.AppendChild(customerRef);
                customerRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", billItem.CustomerQbdlistID));
            }
            // A true HasWorkOrder sends BillableStatus HasBeenBilled; false leaves the element
            // out.
            if (billItem.HasWorkOrder)
            {
                billItemLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "BillableStatus", "HasBeenBilled"));
            }
            if (billItem.HasLinkToTxn)
            {
                var linkToTxn = doc.CreateElement("LinkToTxn");
                billItemLineAdd.AppendChild(linkToTxn);
                // TxnID and TxnLineID are written as given, since this branch checks neither for
                // emptiness.
                linkToTxn.AppendChild(QuickBooksService.MakeSimpleElem(doc, "TxnID", billItem.LinkToTxnID));
                linkToTxn.AppendChild(QuickBooksService.MakeSimpleElem(doc, "TxnLineID", billItem.LinkToTxnLineID));
            }
        }
    }
}
