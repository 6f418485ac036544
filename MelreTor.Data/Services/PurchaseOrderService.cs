using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services
{
    public static class PurchaseOrderService
    {
        /// <summary>
        /// Creates a QuickBooks Desktop Purchase Order Object from PurchaseOrder
        /// </summary>
        public static PurchaseOrderCreateResult? Create(PurchaseOrder purchaseOrder)
        {
            // Build the QBXML request for the purchase order
            string qbxmlRequest = BuildPurchaseOrderAddRqXML(purchaseOrder, purchaseOrder.Vendor!);

            // Execute the QBXML request and get the response
            string qbxmlResponse = QuickBooksService.GetQuickBooksResponseString(qbxmlRequest);

            // Error checking
            if (qbxmlResponse.StartsWith("Error:"))
            {
                // The raw response is wrapped in a message prefixed with "Error creating Purchase
                // Order".
                throw new Exception($"Error creating Purchase Order: {qbxmlResponse}");
            }

            // Process the response
            if (qbxmlResponse.StartsWith('<'))
            {
                string[] response = QuickBooksService.ProcessQBDResponse(qbxmlResponse, "PurchaseOrderAddRs")!;
                if (response[1].Equals("Error"))
                {
                    throw new Exception($"Error creating Purchase Order: {response[2]}");
                }

                XmlDocument xmlResponse = new XmlDocument();
                xmlResponse.LoadXml(qbxmlResponse);

                // Get the PurchaseOrderAddRs node
                XmlNodeList purchaseOrderAddRsNodes = xmlResponse.GetElementsByTagName("PurchaseOrderAddRs");
                XmlNode purchaseOrderAddRsNode = purchaseOrderAddRsNodes[0]!;

                // Get the PurchaseOrderRet node from the response
                var purchaseOrderRetNode = purchaseOrderAddRsNode.FirstChild;

                // TxnID may be null if the returned record lacks one; LineTxnLineIDs always starts
                // as an empty list.
                PurchaseOrderCreateResult poCreateResult = new PurchaseOrderCreateResult()
                {
                    TxnID = QuickBooksService.GetNodeText(purchaseOrderRetNode, "TxnID"),
                    LineTxnLineIDs = []
                };

                // Extract all TxnLineIDs from the PurchaseOrderLineRet nodes in the order returned by QuickBooks
                XmlNodeList purchaseOrderLineRetNodes = purchaseOrderRetNode!.SelectNodes("./PurchaseOrderLineRet")!;
                if (purchaseOrderLineRetNodes != null)
                {
                    foreach (XmlNode txnLineRetNode in purchaseOrderLineRetNodes)
                    {
                        var txnLineID = QuickBooksService.GetNodeText(txnLineRetNode, "TxnLineID");
                        // Only add non-empty TxnLineIDs to maintain order from QuickBooks response
                        if (!string.IsNullOrEmpty(txnLineID))
                        {
                            poCreateResult.LineTxnLineIDs.Add(txnLineID);
                        }
                    }
                }

                return poCreateResult;
            }

            // Any response that is neither an error string nor XML yields null.
            return null;
        }

        /// <summary>
        /// Gets the EditSequence for a purchase order from QuickBooks by TxnID
        /// </summary>
        /// <param name="listID">The QuickBooks Desktop purchase order TxnID</param>
        /// <returns>The EditSequence string or null if not found</returns>
        public static string? GetEditSequenceByListID(string? listID, QBConnectionContext? context = null)
        {
            if (listID == null)
            {
                return null;
            }

            // Build the query request
            string qbxmlRequest = QuickBooksService.GetQuickBooksQueryXmlString("PurchaseOrderQueryRq", "TxnID", listID);

            // Get the response from QuickBooks
            string qbxmlResponse = QuickBooksService.GetQuickBooksResponseString(qbxmlRequest, context);

            // Process the response
            string[] response = QuickBooksService.ProcessQBDResponse(qbxmlResponse, "PurchaseOrderQueryRs") 
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            // Check if the query was successful
            if (response[0].Equals("0"))
            {
                // Parse the response
                XmlDocument xmlResponse = new XmlDocument();
                xmlResponse.LoadXml(qbxmlResponse);

                // Get the PurchaseOrderQueryRs node
                XmlNodeList purchaseOrderQueryRsNodes = xmlResponse.GetElementsByTagName("PurchaseOrderQueryRs");
                XmlNode purchaseOrderQueryRsNode = purchaseOrderQueryRsNodes[0]!;

                // Get the EditSequence
                return QuickBooksService.GetNodeText(purchaseOrderQueryRsNode.FirstChild, "EditSequence");
            }

            // Return null if no purchase order found or query failed
            return null;
        }

        private static string BuildPurchaseOrderAddRqXML(PurchaseOrder purchaseOrder, Vendor vendor)
        {
            // Create the XML document
            XmlDocument xmlDoc = new XmlDocument();

            // Create the QBXML and QBXML Msgs Rq
            XmlElement qbXML = QuickBooksService.BuildRequestEnvelope(xmlDoc, Constants.QBXML_VERSION);
            qbXML.SetAttribute("onError", "stopOnError");

            // Create the PurchaseOrderAddRq element and add to QBXML Msgs Rq
            XmlElement purchaseOrderAddRq = xmlDoc.CreateElement("PurchaseOrderAddRq");
            qbXML.AppendChild(purchaseOrderAddRq);

            // Create the PurchaseOrderAdd element and add to PurchaseOrderAddRq
            XmlElement purchaseOrderAdd = xmlDoc.CreateElement("PurchaseOrderAdd");
            purchaseOrderAddRq.AppendChild(purchaseOrderAdd);

            // Create the VendorRef element
            XmlElement vendorRef = xmlDoc.CreateElement("VendorRef");
            purchaseOrderAdd.AppendChild(vendorRef);
            vendorRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", vendor.ListID));

            // Add TxnDate if provided
            if (purchaseOrder.PurchaseOrderDate != DateTime.MinValue)
            {
                var dateStr = QuickBooksService.GetDateString(purchaseOrder.PurchaseOrderDate);
                purchaseOrderAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnDate", dateStr));
            }

            // Add RefNumber if provided
            if (!string.IsNullOrEmpty(purchaseOrder.PurchaseOrderNumber))
            {
                purchaseOrderAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "RefNumber", purchaseOrder.PurchaseOrderNumber));
            }

            // Add ShipToAddress if the PO has a ship to address
            if (purchaseOrder.ShipToAddress != null)
            {
                XmlElement shipAddress = xmlDoc.CreateElement("ShipAddress");
                purchaseOrderAdd.AppendChild(shipAddress);

                // Address lines are renumbered to close gaps, so Addr1 empty and Addr2 "Suite 4"
                // is sent as Addr1 "Suite 4".
                int addrLineCount = 0;
                if (!string.IsNullOrEmpty(purchaseOrder.ShipToAddress.Addr1))
                {
                    addrLineCount++;
                    shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrLineCount.ToString(), purchaseOrder.ShipToAddress.Addr1));
                }
                if (!string.IsNullOrEmpty(purchaseOrder.ShipToAddress.Addr2))
                {
                    addrLineCount++;
                    shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrLineCount.ToString(), purchaseOrder.ShipToAddress.Addr2));
                }
                if (!string.IsNullOrEmpty(purchaseOrder.ShipToAddress.Addr3))
                {
                    addrLineCount++;
                    shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrLineCount.ToString(), purchaseOrder.ShipToAddress.Addr3));
                }
                if (!string.IsNullOrEmpty(purchaseOrder.ShipToAddress.Addr4))
                {
                    addrLineCount++;
                    shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrLineCount.ToString(), purchaseOrder.ShipToAddress.Addr4));
                }
                // City, State and PostalCode are always sent, as empty elements when null.
                shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "City", purchaseOrder.ShipToAddress.City ?? ""));
                shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "State", purchaseOrder.ShipToAddress.State ?? ""));
                shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "PostalCode", purchaseOrder.ShipToAddress.PostalCode ?? ""));
            }

            // Add VendorMsg if provided
            if (!string.IsNullOrEmpty(purchaseOrder.VendorMessage))
            {
                // VendorMsg is cut to its first 99 characters.
                var vendorMsg = purchaseOrder.VendorMessage.Length > 99
                    ? purchaseOrder.VendorMessage.Substring(0, 99)
                    : purchaseOrder.VendorMessage;
                purchaseOrderAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "VendorMsg", vendorMsg));
            }

            // Create the PurchaseOrderLineAdd elements and add to PurchaseOrderAdd
            foreach (PurchaseOrderItem item in purchaseOrder.Items)
            {
                XmlElement purchaseOrderLineAdd = xmlDoc.CreateElement("PurchaseOrderLineAdd");
                purchaseOrderAdd.AppendChild(purchaseOrderLineAdd);

                // Add ItemRef if Item is provided
                if (!string.IsNullOrEmpty(item.Item))
                {
                    XmlElement itemRef = xmlDoc.CreateElement("ItemRef");
                    purchaseOrderLineAdd.AppendChild(itemRef);
                    // Add ListID if available
                    if (!string.IsNullOrEmpty(item.QbItem!.ItemQbdlistID))
                    {
                        itemRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", item.QbItem!.ItemQbdlistID));
                    }
                }

                // Add Description if provided
                if (!string.IsNullOrEmpty(item.Description))
                {
                    purchaseOrderLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Desc", item.Description));
                }

                // Add Quantity if provided
                if (item.Quantity > 0)
                {
                    purchaseOrderLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Quantity", item.Quantity.ToString("0.00", CultureInfo.InvariantCulture)));
                }

                // Add Rate if provided
                if (item.UnitCost > 0)
                {
                    purchaseOrderLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Rate", item.UnitCost.ToString("0.0000", CultureInfo.InvariantCulture)));
                }

                // Add Amount if TotalCost is provided
                if (item.TotalCost > 0)
                {
                    purchaseOrderLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Amount", item.TotalCost.ToString("0.00", CultureInfo.InvariantCulture)));
                }

                // Add CustomerRef if provided
                if (!string.IsNullOrEmpty(item.CustomerQbdlistID))
                {
                    XmlElement customerRef = xmlDoc.CreateElement("CustomerRef");
                    purchaseOrderLineAdd.AppendChild(customerRef);
                    customerRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", item.CustomerQbdlistID));
                }
            }

            // Set the requestID attribute
            purchaseOrderAddRq.SetAttribute("requestID", "99");
            return xmlDoc.OuterXml;
        }
    }
}
