/*
 * Turns a Bill into a qbXML ItemReceiptAddRq, sends it to QuickBooks and reads the new
 * transaction's TxnID and line IDs from the reply. It also queries an existing item receipt by
 * TxnID to read its EditSequence. Create builds the request XML first and only then sends it. Both
 * public methods load the raw reply into an XmlDocument again after
 * QuickBooksService.ProcessQBDResponse has checked it.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services
{
    public static class ItemReceiptService
    {
        public static BillCreateResult Create(Bill bill)
        {
            string request = BuildItemReceiptAddRqXML(bill, bill.Vendor);
            
            string responseStr = QuickBooksService.GetQuickBooksResponseString(request, null);

            // A reply starting with "Error:" is treated as a failure before any XML parsing is
            // tried.
            if (responseStr.StartsWith("Error:"))
            {
                 throw new Exception("Error creating Item Receipt: " + responseStr);
            }
            
            if (responseStr.StartsWith('<'))
            {
                string[] responseArray = QuickBooksService.ProcessQBDResponse(responseStr, "ItemReceiptAddRs");
                // The second element of the processed array holding "Error" marks a failed add,
                // and the third element supplies the message.
                if (responseArray[1].Equals("Error"))
                {
                    throw new Exception("Error creating Item Receipt: " + responseArray[2]);
                }
                
                // Parse response for TxnID and LineTxnLineIDs
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseStr);
                // Takes the first child of the first ItemReceiptAddRs element, so a reply without
                // that element throws here rather than returning a partial result.
                var rsNode = doc.GetElementsByTagName("ItemReceiptAddRs")[0].FirstChild; // ItemReceiptRet
                
                var result = new BillCreateResult
                {
                    TxnID = QuickBooksService.GetNodeText(rsNode, "TxnID"),
                    LineTxnLineIDs = new List<string>()
                };

                // The relative XPath matches only ItemLineRet elements that are direct children of
                // the returned receipt.
                var lineNodes = rsNode.SelectNodes("./ItemLineRet");
                if (lineNodes != null)
                {
                    foreach (XmlNode lineNode in lineNodes)
                    {
                        string lineID = QuickBooksService.GetNodeText(lineNode, "TxnLineID");
                        // Lines with a missing or empty TxnLineID are skipped, so the list can be
                        // shorter than the number of returned lines.
                        if (!string.IsNullOrEmpty(lineID)) result.LineTxnLineIDs.Add(lineID);
                    }
                }
                
                return result;
            }

            // Reached when the reply starts with neither "Error:" nor '<', so callers must handle
            // a null result.
            return null; 
        }

        public static string GetEditSequenceByListID(string listID, QBConnectionContext context = null)
        {
            // A null ID returns null without sending a query.
            if (listID == null) return null;
            
            string request = QuickBooksService.GetQuickBooksQueryXmlString("ItemReceiptQueryRq", "TxnID", listID);
            string responseStr = QuickBooksService.GetQuickBooksResponseString(request, context);
            
            var responseArray = QuickBooksService.ProcessQBDResponse(responseStr, "ItemReceiptQueryRs") ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
            
            // The EditSequence is read only when the first element of the processed array is "0";
            // any other value yields null.
            if (responseArray[0].Equals("0")) 
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseStr);
                XmlNode node = doc.GetElementsByTagName("ItemReceiptQueryRs")[0].FirstChild; // ItemReceiptRet
                return QuickBooksService.GetNodeText(node, "EditSequence");
            }
            return null;
        }

        private static string BuildItemReceiptAddRqXML(Bill bill, Vendor vendor)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement env = QuickBooksService.BuildRequestEnvelope(doc, Constants.QBXML_VERSION);
            env.SetAttribute("onError", "stopOnError");

            XmlElement reqMsg = doc.CreateElement("ItemReceiptAddRq");
            env.AppendChild(reqMsg);

            XmlElement add = doc.CreateElement("ItemReceiptAdd");
            reqMsg.AppendChild(add);

            XmlElement vendorRef = doc.CreateElement("VendorRef");
            add.AppendChild(vendorRef);
            vendorRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", vendor.ListID));
            
            // DateTime.MinValue counts as an unset date, so TxnDate is left out of the request.
            if (bill.BillDate != DateTime.MinValue)
            {
                string dateStr = QuickBooksService.GetDateString(bill.BillDate);
                add.AppendChild(QuickBooksService.MakeSimpleElem(doc, "TxnDate", dateStr));
            }
            
            if (!string.IsNullOrEmpty(bill.BillNumber))
            {
                add.AppendChild(QuickBooksService.MakeSimpleElem(doc, "RefNumber", bill.BillNumber));
            }

            // Item lines are appended in the order of bill.Items, after VendorRef, TxnDate and
            // RefNumber.
            foreach (var item in bill.Items)
            {
                BillItemLineXmlBuilder.AppendItemLine(doc, add, item);
            }

            // Every add request carries the same fixed requestID.
            reqMsg.SetAttribute("requestID", "99");
            return doc.OuterXml;
        }
    }
}
