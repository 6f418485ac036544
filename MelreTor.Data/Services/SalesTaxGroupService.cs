/*
 * Looks up the current EditSequence of one sales tax group item in QuickBooks by its ListID, which
 * a later modify request has to send back. A null ListID returns null before any request is sent.
 * When ProcessQBDResponse yields nothing the method throws, and a non-zero status or a missing
 * query response node returns null.
 */
using System;
using System.Linq;
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services
{
    public class SalesTaxGroupService
    {
        public static string GetEditSequenceByListID(string listID, QBConnectionContext context = null)
        {
            if (listID == null) return null;

            string xmlRequest = QuickBooksService.GetQuickBooksQueryXmlString("ItemSalesTaxGroupQueryRq", "ListID", listID);

            string responseStr = QuickBooksService.GetQuickBooksResponseString(xmlRequest, context);

            // Handle null response
            string[] responseData = QuickBooksService.ProcessQBDResponse(responseStr, "ItemSalesTaxGroupQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            if (!responseData[0].Equals("0"))
                return null;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseStr);

            // Navigate to response node directly
            XmlNodeList nodeList = xmlDoc.GetElementsByTagName("ItemSalesTaxGroupQueryRs");
            if (nodeList.Count > 0)
            {
                // Only the first child of the first query response node is read, taken as the
                // matched group record, and its EditSequence text is the result.
                XmlNode taxGroupRet = nodeList[0].FirstChild; // ItemSalesTaxGroupRet node
                return QuickBooksService.GetNodeText(taxGroupRet, "EditSequence");
            }

            return null;
        }
    }
}
