/*
 * Sends sales tax item requests to QuickBooks and reads back what they return.
 * GetEditSequenceByListID queries one item for its EditSequence, and Update must send that value
 * with the item's ListID for the change to be accepted. Create and Update each build a request
 * with the matching Build…XML method and send it through the given connection context or the
 * default one. They then check the reply and return the ListID from the first record under the
 * response node. Both builders wrap one request in an envelope set to stop on error and write the
 * rate as a percentage with four decimals.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services
{
    public class SalesTaxService
    {

        /// <summary>
        /// Returns null for a null ListID or a non-zero status, and throws only when
        /// ProcessQBDResponse yields no result; the context, which may be null, goes straight to
        /// GetQuickBooksResponseString.
        /// </summary>
        public static string GetEditSequenceByListID(string listID, QBConnectionContext context = null)
        {
            if (listID == null) return null;

            string xmlRequest = QuickBooksService.GetQuickBooksQueryXmlString("ItemSalesTaxQueryRq", "ListID", listID);

            string responseStr = QuickBooksService.GetQuickBooksResponseString(xmlRequest, context);

            // Handle null response
            string[] responseData = QuickBooksService.ProcessQBDResponse(responseStr, "ItemSalesTaxQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            if (!responseData[0].Equals("0"))
                return null;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseStr);

            // Navigate to response node directly
            XmlNodeList nodeList = xmlDoc.GetElementsByTagName("ItemSalesTaxQueryRs");
            if (nodeList.Count > 0)
            {
                // The first child of the query response node is taken as the matched item record.
                XmlNode taxRet = nodeList[0].FirstChild; // ItemSalesTaxRet node
                return QuickBooksService.GetNodeText(taxRet, "EditSequence");
            }

            return null;
        }

        /// <summary>
        /// Create new SalesTax in QuickBooks
        /// </summary>
        public static string Create(SalesTax salesTax)
        {
            // Delegates with a null context, so the request goes over the default connection.
            return Create(salesTax, null);
        }

        /// <summary>
        /// Create new SalesTax in QuickBooks using the provided context
        /// </summary>
        public static string Create(SalesTax salesTax, QBConnectionContext context)
        {
            string xmlRequest = BuildItemSalesTaxAddRqXML(salesTax);

            // A null context, or a context whose ProcessRequest returns null, falls back to
            // GetQuickBooksResponseString.
            string responseStr = context?.ProcessRequest(xmlRequest)
                ?? QuickBooksService.GetQuickBooksResponseString(xmlRequest);

            // A reply starting with Error: becomes the exception message unchanged; a reply
            // starting with neither Error: nor < skips parsing and ends in null.
            if (responseStr.StartsWith("Error:"))
            {
                throw new Exception(responseStr);
            }

            if (responseStr.StartsWith("<"))
            {
                string[] responseData = QuickBooksService.ProcessQBDResponse(responseStr, "ItemSalesTaxAddRs");

                // When the second element of the processed response reads Error, the third element
                // holds the message that is thrown; any other value goes on to read the ListID.
                if (responseData[1].Equals("Error"))
                {
                    throw new Exception(responseData[2]);
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseStr);

                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("ItemSalesTaxAddRs");
                if (nodeList.Count > 0)
                {
                    XmlNode node = nodeList[0].FirstChild;
                    return QuickBooksService.GetNodeText(node, "ListID");
                }
            }

            return null;
        }

        // Update SalesTax in QuickBooks
        public static string Update(SalesTax salesTax, string editSequence)
        {
            // Same as the three-argument overload with a null context; editSequence should be the
            // value GetEditSequenceByListID returned for this item.
            return Update(salesTax, editSequence, null);
        }

        /// <summary>
        /// Update SalesTax in QuickBooks using the provided context
        /// </summary>
        public static string Update(SalesTax salesTax, string editSequence, QBConnectionContext context)
        {
            // Follows the same send, check and parse steps as Create but reads the
            // ItemSalesTaxModRs node, so the returned ListID is that of the modified item.
            string xmlRequest = BuildItemSalesTaxModRqXML(salesTax, editSequence);

            string responseStr = context?.ProcessRequest(xmlRequest)
                ?? QuickBooksService.GetQuickBooksResponseString(xmlRequest);

            if (responseStr.StartsWith("Error:"))
            {
                throw new Exception(responseStr);
            }

            if (responseStr.StartsWith("<"))
            {
                string[] responseData = QuickBooksService.ProcessQBDResponse(responseStr, "ItemSalesTaxModRs");

                if (responseData[1].Equals("Error"))
                {
                    throw new Exception(responseData[2]);
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseStr);

                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("ItemSalesTaxModRs");
                if (nodeList.Count > 0)
                {
                    XmlNode node = nodeList[0].FirstChild;
                    return QuickBooksService.GetNodeText(node, "ListID");
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a modify request setting Name, IsActive and TaxRate for the item named by
        /// SalesTaxQbdlistID and editSequence; unlike the add request, no TaxVendorRef is written.
        /// </summary>
        public static string BuildItemSalesTaxModRqXML(SalesTax salesTax, string editSequence)
        {
            // Create the Xml document
            XmlDocument inputXMLDoc = new XmlDocument();

            XmlElement qbXML = QuickBooksService.BuildRequestEnvelope(inputXMLDoc, Constants.QBXML_VERSION);
            qbXML.SetAttribute("onError", "stopOnError");

            // Create the main request aggregates
            XmlElement itemSalesTaxModRq = inputXMLDoc.CreateElement("ItemSalesTaxModRq");
            qbXML.AppendChild(itemSalesTaxModRq);

            XmlElement itemSalesTaxMod = inputXMLDoc.CreateElement("ItemSalesTaxMod");
            itemSalesTaxModRq.AppendChild(itemSalesTaxMod);

            // ListID and EditSequence go ahead of the changed fields, because qbXML expects the
            // elements of an aggregate in a fixed order.
            itemSalesTaxMod.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "ListID", salesTax.SalesTaxQbdlistID));
            itemSalesTaxMod.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "EditSequence", editSequence));
            itemSalesTaxMod.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "Name", salesTax.Name));
            // IsActive is always sent as true, so an update also makes an inactive item active.
            itemSalesTaxMod.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "IsActive", "true"));

            // Rate is multiplied by 100 and written with four decimals in the invariant culture,
            // so 0.0725 becomes 7.2500.
            itemSalesTaxMod.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "TaxRate", (salesTax.Rate * 100.0M).ToString("0.0000", CultureInfo.InvariantCulture)));

            itemSalesTaxModRq.SetAttribute("requestID", "99");

            // Convert the XmlDocument aggregate to XML and return
            return inputXMLDoc.OuterXml;
        }

        /// <summary>
        /// Builds the add request with Name, IsActive, TaxRate and a TaxVendorRef holding
        /// TaxVendorListId; no ListID is sent, since Create reads the new one from the reply.
        /// </summary>
        public static string BuildItemSalesTaxAddRqXML(SalesTax salesTax)
        {
            // Create the Xml document
            XmlDocument inputXMLDoc = new XmlDocument();

            XmlElement qbXML = QuickBooksService.BuildRequestEnvelope(inputXMLDoc, Constants.QBXML_VERSION);
            qbXML.SetAttribute("onError", "stopOnError");

            // Create the main request aggregates
            XmlElement itemSalesTaxAddRq = inputXMLDoc.CreateElement("ItemSalesTaxAddRq");
            qbXML.AppendChild(itemSalesTaxAddRq);

            XmlElement itemSalesTaxAdd = inputXMLDoc.CreateElement("ItemSalesTaxAdd");
            itemSalesTaxAddRq.AppendChild(itemSalesTaxAdd);

            // Add Sales Tax data
            itemSalesTaxAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "Name", salesTax.Name));
            itemSalesTaxAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "IsActive", "true"));

            itemSalesTaxAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "TaxRate", (salesTax.Rate * 100.0M).ToString("0.0000", CultureInfo.InvariantCulture)));

            // Add the tax vendor reference
            XmlElement taxVendorRef = inputXMLDoc.CreateElement("TaxVendorRef");
            taxVendorRef.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "ListID", salesTax.TaxVendorListId));
            itemSalesTaxAdd.AppendChild(taxVendorRef);

            itemSalesTaxAddRq.SetAttribute("requestID", "99");

            // Convert the XmlDocument aggregate to XML and return
            return inputXMLDoc.OuterXml;
        }
    }
}
