using System;
using System.Linq;
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services
{
    /// <summary>
    /// Looks up price levels by ListID, unlike payments and purchase orders, which are looked up by
    /// TxnID.
    /// </summary>
    public class PriceLevelService
    {
        /// <summary>
        /// Gets the EditSequence for a price level from QuickBooks
        /// </summary>
        /// <param name="listID">The QuickBooks Desktop price level list ID</param>
        /// <returns>The EditSequence string or null if not found</returns>
        public static string? GetEditSequenceByListID(string? listID, QBConnectionContext? context = null)
        {
            // A null id returns null without contacting QuickBooks.
            if (listID == null)
            {
                return null;
            }

            // Build the query request
            string qbxmlRequest = QuickBooksService.GetQuickBooksQueryXmlString("PriceLevelQueryRq", "ListID", listID);

            // Get the response from QuickBooks
            string qbxmlResponse = QuickBooksService.GetQuickBooksResponseString(qbxmlRequest, context);

            // Process the response
            string[] response = QuickBooksService.ProcessQBDResponse(qbxmlResponse, "PriceLevelQueryRs") 
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            // Check if the query was successful
            if (response[0].Equals("0"))
            {
                // Parse the response
                XmlDocument xmlResponse = new XmlDocument();
                xmlResponse.LoadXml(qbxmlResponse);

                // Get the PriceLevelQueryRs node
                XmlNodeList priceLevelQueryRsNodes = xmlResponse.GetElementsByTagName("PriceLevelQueryRs");
                // Assumes the response holds a PriceLevelQueryRs element and reads the first child
                // beneath it.
                XmlNode priceLevelQueryRsNode = priceLevelQueryRsNodes[0]!;

                // Get the EditSequence
                return QuickBooksService.GetNodeText(priceLevelQueryRsNode.FirstChild, "EditSequence");
            }

            // Return null if no price level found or query failed
            return null;
        }
    }
}
