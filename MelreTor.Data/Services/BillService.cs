/*
 * Adds bills to QuickBooks Desktop and looks up a bill's EditSequence. Create builds a BillAddRq
 * from the bill, its vendor and one item line per BillItem, sends it, and turns an error reply
 * into an exception. On success it returns the new TxnID together with the TxnLineIDs of the item
 * lines. GetEditSequenceByListID queries a bill by TxnID and reads its EditSequence.
 */
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services
{
    /// <summary>
    /// Create and Get Bill in QuickBooks Desktop.
    /// </summary>
    public static class BillService
    {
        public static BillCreateResult? Create(Bill bill)
        {
            // bill.Vendor must be non-null, since its ListID is read while the request is built.
            string responseString = QuickBooksService.GetQuickBooksResponseString(BuildBillAddRqXML(bill, bill.Vendor!));

            // A reply that begins with "Error:" is thrown whole, before any XML parsing.
            if (responseString.StartsWith("Error:"))
            {
                throw new Exception("Error creating Bill: " + responseString);
            }
            // Only a reply that looks like XML is parsed; any other text falls through to return
            // null.
            if (responseString.StartsWith('<'))
            {
                string[] values = QuickBooksService.ProcessQBDResponse(responseString, "BillAddRs");
                // A second field reading "Error" is thrown with the third field as its message;
                // any other value continues.
                if (values[1].Equals("Error"))
                {
                    throw new Exception("Error creating Bill: " + values[2]);
                }
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseString);
                // The first child of BillAddRs is read as the returned bill.
                var node = xmlDoc.GetElementsByTagName("BillAddRs")[0].FirstChild;
                var result = new BillCreateResult
                {
                    TxnID = QuickBooksService.GetNodeText(node, "TxnID"),
                    LineTxnLineIDs = new List<string>()
                };
                // Only direct ItemLineRet children are read, in document order; lines with an
                // empty TxnLineID are dropped, so the list can be shorter than the number of
                // lines.
                var itemLineNodes = node.SelectNodes("./ItemLineRet");
                if (itemLineNodes != null)
                {
                    foreach (XmlNode? itemLineNode in itemLineNodes)
                    {
                        string? txnLineId = QuickBooksService.GetNodeText(itemLineNode, "TxnLineID");
                        if (!string.IsNullOrEmpty(txnLineId))
                        {
                            result.LineTxnLineIDs.Add(txnLineId);
                        }
                    }
                }
                return result;
            }

            return null;
        }

        public static string? GetEditSequenceByListID(string listID, QBConnectionContext context = null)
        {
            if (listID == null)
            {
                return null;
            }

            // The given ID is sent as the TxnID filter of a BillQueryRq.
            string responseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("BillQueryRq", "TxnID", listID), context);
            // A missing reply throws, while a non-zero status only returns null, so callers can
            // tell an unreachable QuickBooks from a failed query.
            string[] values = QuickBooksService.ProcessQBDResponse(responseString, "BillQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
            if (!values[0].Equals("0"))
            {
                return null;
            }

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseString);
            return QuickBooksService.GetNodeText(xmlDoc.GetElementsByTagName("BillQueryRs")[0].FirstChild, "EditSequence");
        }

        /// <summary>
        /// Builds the full BillAddRq document; the vendor is referenced only by ListID.
        /// </summary>
        private static string BuildBillAddRqXML(Bill bill, Vendor vendor)
        {
            var doc = new XmlDocument();
            var qbxml = QuickBooksService.BuildRequestEnvelope(doc, Constants.QBXML_VERSION);
            qbxml.SetAttribute("onError", "stopOnError");
            var billAddRq = doc.CreateElement("BillAddRq");
            qbxml.AppendChild(billAddRq);
            var billAdd = doc.CreateElement("BillAdd");
            billAddRq.AppendChild(billAdd);
            var vendorRef = doc.CreateElement("VendorRef");
            billAdd.AppendChild(vendorRef);
            vendorRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", vendor.ListID));
            // DateTime.MinValue stands for no date, so TxnDate is left out.
            if (bill.BillDate != DateTime.MinValue)
            {
                var txnDate = QuickBooksService.GetDateString(bill.BillDate);
                billAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "TxnDate", txnDate));
            }
            if (!string.IsNullOrEmpty(bill.BillNumber))
            {
                billAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "RefNumber", bill.BillNumber));
            }

            // Item lines are appended last, after VendorRef, TxnDate and RefNumber.
            foreach (var billItem in bill.Items)
            {
                BillItemLineXmlBuilder.AppendItemLine(doc, billAdd, billItem);
            }
            billAddRq.SetAttribute("requestID", "99");
            return doc.OuterXml;
        }
    }
}
