/*
 * Builds qbXML requests that add, read, modify and delete QuickBooks invoices, sends each through
 * QuickBooksService, and parses the replies with XmlDocument. Create is the main path.
 * BuildInvoiceAddRqXML turns an Invoice and Customer into an InvoiceAddRq, and the reply yields
 * the new TxnID. When any item is a bundle header, Create reads the invoice back with
 * GetInvoiceByListID, and ModifyInvoiceGroupItems fills the groups through an InvoiceModRq; the
 * invoice is deleted if that step throws. The private classes hold the read-back lines in reply
 * order so the modify step can pair them with the cloud items, and one optional
 * QBConnectionContext is passed to every request of a Create.
 */
namespace MelreTor.Data.Services;
using System.Globalization;
using System.Xml;
using MelreTor.Data.Classes;
using MelreTor.Core.Services;
public class InvoiceService
{
    /// <summary>
    /// Passes a null context, which every later request of this Create receives as well.
    /// </summary>
    public static string Create(Invoice invoice, Customer customer) => Create(invoice, customer, null);

    public static string Create(Invoice invoice, Customer customer, QBConnectionContext context)
    {
        // The request is built before anything is sent, so a null BillingAddress or
        // ShippingAddress throws here and nothing reaches QuickBooks.
        string xmlStr = BuildInvoiceAddRqXML(invoice, customer);
        // With no context, QuickBooksService opens a connection for this one call.
        string sResponse = context?.ProcessRequest(xmlStr) ?? QuickBooksService.GetQuickBooksResponseString(xmlStr);

        // A reply starting with "Error:" is treated as failure text rather than qbXML: the request
        // XML is logged, and the exception names the cloud InvoiceID.
        if (sResponse.StartsWith("Error:"))
        {
            LogService.Log($"QBXML: {xmlStr}", false);
            throw new Exception($"Error creating invoice {invoice.InvoiceID}: {sResponse}");
        }
        else if (sResponse.StartsWith('<'))
        {
            // The status is checked before the reply is parsed, so a QuickBooks-reported error
            // surfaces with its message (element 2) rather than as a missing node later on.
            string[] sRetStatus = QuickBooksService.ProcessQBDResponse(sResponse, "InvoiceAddRs");
            if (sRetStatus[1].Equals("Error")) { throw new Exception("QB Response: " + sRetStatus[2]); }

            // Now Create QBXML Response Document for XML processing //
            XmlDocument xmlResponseDoc = new XmlDocument();
            xmlResponseDoc.LoadXml(sResponse);

            // The first child of the first InvoiceAddRs is taken as the created invoice record,
            // and its TxnID is what Create returns and what the read-back uses.
            XmlNode requestRsNode = xmlResponseDoc.GetElementsByTagName("InvoiceAddRs")[0];
            string TxnID = QuickBooksService.GetNodeText(requestRsNode.FirstChild, "TxnID");

            // Check if any InvoiceItems are a bundle header.  If so, we need to modify the InvoiceItems.
            if (invoice.InvoiceItems.Any(item => item.BundleHeader))
            {
                // Despite its name, this queries by TxnID with line items included, to obtain the
                // TxnLineIDs and the EditSequence that the modify request needs.
                InvoiceQuery createdInvoice = GetInvoiceByListID(TxnID, context);

                // If the read-back status is not "0", group filling is skipped and the TxnID is
                // still returned.
                if (createdInvoice != null)
                {
                    try
                    {
                        ModifyInvoiceGroupItems(createdInvoice, invoice, context);
                    }
                    catch (Exception ex)
                    {
                        // Removes the invoice just created so a group invoice with unfilled groups
                        // is not left in QuickBooks. If DeleteInvoice throws, its exception
                        // replaces the wrapped one below.
                        DeleteInvoice(createdInvoice.TxnID, context);
                        throw new Exception($"(InvoiceService.Create): {ex.Message}");
                    }
                }
            }
            return TxnID;
        }
        // Reached when the reply neither starts with "Error:" nor with '<'; the caller gets null
        // instead of a TxnID.
        return null;
    }


    /// <summary>
    /// Queries one invoice by TxnID (the parameter is named listID) and returns its EditSequence.
    /// Returns null for a null ID or a non-"0" status, and throws when ProcessQBDResponse gives
    /// back null.
    /// </summary>
    public static string GetEditSequenceByListID(string listID, QBConnectionContext? context = null)
    {
        if (listID == null)
            return null;

        string sXmlStr = QuickBooksService.GetQuickBooksQueryXmlString("InvoiceQueryRq", "TxnID", listID);
        string sResponse = QuickBooksService.GetQuickBooksResponseString(sXmlStr, context);

        string[] sRetStatus = QuickBooksService.ProcessQBDResponse(sResponse, "InvoiceQueryRs") ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
        if (!sRetStatus[0].Equals("0")) { return null; }

        // Now Create QBXML Response Document for XML processing //
        XmlDocument xmlResponseDoc = new XmlDocument();
        xmlResponseDoc.LoadXml(sResponse);

        XmlNode requestRsNode = xmlResponseDoc.GetElementsByTagName("InvoiceQueryRs")[0];
        // Only the first child of InvoiceQueryRs is read, so if several records came back, the
        // first one wins.
        return QuickBooksService.GetNodeText(requestRsNode.FirstChild, "EditSequence");
    }

    /// <summary>
    /// Same query as GetEditSequenceByListID but always without a context. Returns null also when
    /// the invoice carries no ARAccountRef; the EditSequence in the result belongs to the invoice,
    /// not to the account.
    /// </summary>
    public static ARAccountInfo GetARAccountByInvoiceTxnID(string invoiceTxnID)
    {
        // Unlike GetEditSequenceByListID, an empty string also returns null here without querying.
        if (string.IsNullOrEmpty(invoiceTxnID))
            return null;

        string sXmlStr = QuickBooksService.GetQuickBooksQueryXmlString("InvoiceQueryRq", "TxnID", invoiceTxnID);
        string sResponse = QuickBooksService.GetQuickBooksResponseString(sXmlStr);

        string[] sRetStatus = QuickBooksService.ProcessQBDResponse(sResponse, "InvoiceQueryRs") ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
        if (!sRetStatus[0].Equals("0")) { return null; }

        // Now Create QBXML Response Document for XML processing
        XmlDocument xmlResponseDoc = new XmlDocument();
        xmlResponseDoc.LoadXml(sResponse);

        // Get invoice data node (usually "InvoiceRet")
        XmlNode invoiceRetNode = xmlResponseDoc.GetElementsByTagName("InvoiceQueryRs")[0].FirstChild;
        string editSequence = QuickBooksService.GetNodeText(invoiceRetNode, "EditSequence");

        // ARAccountRef is optional in the response, so check if it exists
        XmlNode arAccountRefNode = invoiceRetNode.SelectSingleNode("ARAccountRef");
        if (arAccountRefNode == null)
            return null;

        string arAccountListID = QuickBooksService.GetNodeText(arAccountRefNode, "ListID");
        string arAccountFullName = QuickBooksService.GetNodeText(arAccountRefNode, "FullName");

        return new ARAccountInfo
        {
            ARAccountListID = arAccountListID,
            FullName = arAccountFullName,
            EditSequence = editSequence
        };
    }

    /// <summary>
    /// Returns the InvoiceAddRq as a string without sending it. Elements appear in the request in
    /// the order they are appended below, so moving an append moves the element.
    /// </summary>
    public static string BuildInvoiceAddRqXML(Invoice invoice, Customer customer)
    {
        var settings = QuickBooksSettingsService.Instance.GetPreferences(false);
        
        XmlDocument xmlDoc = new XmlDocument();

        XmlElement qbXmlMsgsRq = QuickBooksService.BuildRequestEnvelope(xmlDoc, Constants.QBXML_VERSION);
        // Asks QuickBooks to stop at the first failing request in this message set.
        qbXmlMsgsRq.SetAttribute("onError", "stopOnError");

        XmlElement invoiceAddRq = xmlDoc.CreateElement("InvoiceAddRq");
        qbXmlMsgsRq.AppendChild(invoiceAddRq);

        XmlElement invoiceAdd = xmlDoc.CreateElement("InvoiceAdd");
        invoiceAddRq.AppendChild(invoiceAdd);

        // The check is on the customer's Name, but the reference sent is the customer's ListID.
        if (!string.IsNullOrEmpty(customer.Name))
        {
            XmlElement eCustomerRef = xmlDoc.CreateElement("CustomerRef");
            invoiceAdd.AppendChild(eCustomerRef);
            eCustomerRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", customer.CustomerQbdlistID));
        }

        if (!string.IsNullOrEmpty(invoice.Class))
        {
            XmlElement eClassRef = xmlDoc.CreateElement("ClassRef");
            invoiceAdd.AppendChild(eClassRef);
            eClassRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "FullName", invoice.Class));
        }

        // The A/R account and the class are referenced by FullName, whereas customer, sales tax
        // and line items are referenced by ListID.
        if (!string.IsNullOrEmpty(invoice.Araccount))
        {
            XmlElement eARAccountRef = xmlDoc.CreateElement("ARAccountRef");
            invoiceAdd.AppendChild(eARAccountRef);
            eARAccountRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "FullName", invoice.Araccount));
        }

        DateTime txnDate = invoice.InvoiceDate;
        // TxnDate and DueDate are always sent, both formatted by GetDateString.
        string dtTxnDate = QuickBooksService.GetDateString(txnDate);
        invoiceAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnDate", dtTxnDate));

        if (!string.IsNullOrEmpty(invoice.InvoiceNumber))
        {
            invoiceAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "RefNumber", invoice.InvoiceNumber));
        }

        //Bill To Address
        XmlElement billAddress = xmlDoc.CreateElement("BillAddress");
        invoiceAdd.AppendChild(billAddress);
        // Address lines are renumbered so empty ones leave no gap. Example: Addr1 empty, Addr2
        // "Suite 4", Addr3 "Main St" produce Addr1 "Suite 4" and Addr2 "Main St". Addr5 is never
        // written as a line.
        int addrIdx = 0;

        if (!string.IsNullOrEmpty(invoice.BillingAddress.Addr1))
        {
            addrIdx++;
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrIdx.ToString(), invoice.BillingAddress.Addr1));
        }
        if (!string.IsNullOrEmpty(invoice.BillingAddress.Addr2))
        {
            addrIdx++;
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrIdx.ToString(), invoice.BillingAddress.Addr2));
        }
        if (!string.IsNullOrEmpty(invoice.BillingAddress.Addr3))
        {
            addrIdx++;
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrIdx.ToString(), invoice.BillingAddress.Addr3));
        }
        if (!string.IsNullOrEmpty(invoice.BillingAddress.Addr4))
        {
            addrIdx++;
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrIdx.ToString(), invoice.BillingAddress.Addr4));
        }

        if (!string.IsNullOrEmpty(invoice.BillingAddress.Addr5) || true) //always add these
        {
            // A null City, State or PostalCode becomes an empty element rather than being left
            // out.
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "City", invoice.BillingAddress.City ?? ""));
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "State", invoice.BillingAddress.State ?? ""));
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "PostalCode", invoice.BillingAddress.PostalCode ?? ""));
        }

        //Ship To Address
        XmlElement shipAddress = xmlDoc.CreateElement("ShipAddress");
        invoiceAdd.AppendChild(shipAddress);
        // The counter restarts so the ship address is compacted the same way from Addr1.
        addrIdx = 0;

        if (!string.IsNullOrEmpty(invoice.ShippingAddress.Addr1))
        {
            addrIdx++;
            shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrIdx.ToString(), invoice.ShippingAddress.Addr1));
        }
        if (!string.IsNullOrEmpty(invoice.ShippingAddress.Addr2))
        {
            addrIdx++;
            shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrIdx.ToString(), invoice.ShippingAddress.Addr2));
        }
        if (!string.IsNullOrEmpty(invoice.ShippingAddress.Addr3))
        {
            addrIdx++;
            shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrIdx.ToString(), invoice.ShippingAddress.Addr3));
        }
        if (!string.IsNullOrEmpty(invoice.ShippingAddress.Addr4))
        {
            addrIdx++;
            shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Addr" + addrIdx.ToString(), invoice.ShippingAddress.Addr4));
        }
        shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "City", invoice.ShippingAddress.City ?? ""));
        shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "State", invoice.ShippingAddress.State ?? ""));
        shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "PostalCode", invoice.ShippingAddress.PostalCode ?? ""));


        // The check is for null only, so an empty PurchaseOrder still yields an empty PONumber
        // element; Terms below follows the same rule.
        if (invoice.PurchaseOrder != null)
        {
            invoiceAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "PONumber", invoice.PurchaseOrder));
        }

        if (invoice.Terms != null)
        {
            XmlElement eTermsRef = xmlDoc.CreateElement("TermsRef");
            invoiceAdd.AppendChild(eTermsRef);

            XmlElement eFullName = xmlDoc.CreateElement("FullName");
            eFullName.InnerText = invoice.Terms;

            eTermsRef.AppendChild(eFullName);
        }

        DateTime dueDate = invoice.DueDate;
        string dtDueDate = QuickBooksService.GetDateString(dueDate);
        invoiceAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "DueDate", dtDueDate));

        // Sales tax is referenced only when both the object and its ListID are present.
        if (invoice.SalesTaxObject != null && invoice.SalesTaxObject.SalesTaxQbdlistID != null)
        {
            XmlElement eItemSalesTaxRef = xmlDoc.CreateElement("ItemSalesTaxRef");
            invoiceAdd.AppendChild(eItemSalesTaxRef);
            eItemSalesTaxRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", invoice.SalesTaxObject.SalesTaxQbdlistID));
        }

        // Holds the positive BundleSeries values already written, as strings. Only the first item
        // of each such series becomes a line here; the rest are added later by
        // ModifyInvoiceGroupItems. Example: series [0,1,1,1,0] writes lines for items 0, 1 and 4.
        List<string> bundleSeriesList = new();

        for (var itemIdx = 0; itemIdx < invoice.InvoiceItems.Count; itemIdx++)
        {
            InvoiceItem invItem = invoice.InvoiceItems[itemIdx];

            var bundleHeader = invItem.BundleHeader;
            if (invItem.BundleSeries > 0)
            {
                if (bundleSeriesList.Contains(invItem.BundleSeries.ToString()))
                {
                    continue;
                }

                bundleSeriesList.Add(invItem.BundleSeries.ToString());
            }

            // A header becomes an InvoiceLineGroupAdd with an ItemGroupRef and a fixed quantity of
            // 1; its member items are not listed here.
            string lineName = bundleHeader ? "InvoiceLineGroupAdd" : "InvoiceLineAdd";
            XmlElement invoiceLineAdd = xmlDoc.CreateElement(lineName);
            invoiceAdd.AppendChild(invoiceLineAdd);

            // The ref element is appended whenever ItemName is set, and it gets a ListID child
            // only when the QbItem has one.
            if (!string.IsNullOrEmpty(invItem.ItemName))
            {
                string rName = bundleHeader ? "ItemGroupRef" : "ItemRef";
                XmlElement eItemRef = xmlDoc.CreateElement(rName);
                invoiceLineAdd.AppendChild(eItemRef);

                if (!string.IsNullOrEmpty(invItem.QbItem.ItemQbdlistID))
                {
                    eItemRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", invItem.QbItem.ItemQbdlistID));
                }
            }

            if (!bundleHeader && !string.IsNullOrEmpty(invItem.Description))
            {
                invoiceLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Desc", invItem.Description));
            }

            // Discount-category items send no Quantity. Invariant formatting keeps '.' as the
            // separator in any locale, for example 2.5 becomes "2.50".
            if (invItem.QbItem.Category != "Discount")
            {
                decimal quantity = bundleHeader ? 1 : invItem.Quantity;
                invoiceLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Quantity", quantity.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (!bundleHeader)
            {
                invoiceLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Rate", invItem.Rate.ToString("0.00", CultureInfo.InvariantCulture)));

                if (invItem.ClassObject != null)
                {
                    XmlElement eClassRef = xmlDoc.CreateElement("ClassRef");
                    invoiceLineAdd.AppendChild(eClassRef);
                    eClassRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", invItem.ClassObject.ClassQbdlistID));
                }

                // Only a positive Amount is sent, so lines with a zero or negative amount go
                // without one.
                if (invItem.Amount > 0.00m)
                {
                    invoiceLineAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Amount", invItem.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
                }
            }
        }

        invoiceAddRq.SetAttribute("requestID", "99");
        return xmlDoc.OuterXml;
    }

    /// <summary>
    /// Reads one invoice, line items included, into an InvoiceQuery. Returns null for an empty ID
    /// or a non-"0" status, and throws when ProcessQBDResponse returns null.
    /// </summary>
    private static InvoiceQuery GetInvoiceByListID(string listID, QBConnectionContext context)
    {
        if (string.IsNullOrEmpty(listID))
        {
            return null;
        }

        List<object> additionalParams = [new { field = "IncludeLineItems", value = "true" }];
        string sXmlStr = QuickBooksService.GetQuickBooksQueryXmlString("InvoiceQueryRq", "TxnID", listID, additionalParams);
        string sResponse = QuickBooksService.GetQuickBooksResponseString(sXmlStr, context);

        string[] sRetStatus = QuickBooksService.ProcessQBDResponse(sResponse, "InvoiceQueryRs") ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
        if (!sRetStatus[0].Equals("0")) { return null; }

        // Now Create QBXML Response Document for XML processing
        XmlDocument xmlResponseDoc = new XmlDocument();
        xmlResponseDoc.LoadXml(sResponse);

        XmlNode invoiceRetNode = xmlResponseDoc.GetElementsByTagName("InvoiceQueryRs")[0].FirstChild;

        InvoiceQuery invoiceQuery = new()
        {
            TxnID = QuickBooksService.GetNodeText(invoiceRetNode, "TxnID"),
            EditSequence = QuickBooksService.GetNodeText(invoiceRetNode, "EditSequence"),
            LineRets = []
        };

        // Selects only direct children that are plain lines or groups, in document order, so
        // LineRets keeps lines and groups interleaved as QuickBooks returned them;
        // ModifyInvoiceGroupItems depends on that order.
        XmlNodeList lineRets = invoiceRetNode.SelectNodes("./*[self::InvoiceLineRet or self::InvoiceLineGroupRet]");
        foreach (XmlNode lineRet in lineRets)
        {
            if(lineRet.Name == "InvoiceLineRet")
            {
                // A missing or unparseable Rate, Amount or Quantity becomes 0 instead of throwing,
                // and InvariantCulture reads '.' as the decimal point.
                var invoiceLineRet = new InvoiceLineRet()
                {
                    TxLineId = QuickBooksService.GetNodeText(lineRet, "TxnLineID"),
                    Rate = decimal.TryParse(QuickBooksService.GetNodeText(lineRet, "Rate"), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) ? rate : 0,
                    Amount = decimal.TryParse(QuickBooksService.GetNodeText(lineRet, "Amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0,
                    Quantity = decimal.TryParse(QuickBooksService.GetNodeText(lineRet, "Quantity"), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) ? qty : 0,
                    Desc = QuickBooksService.GetNodeText(lineRet, "Desc"),
                };

                XmlNode itemRefNode = lineRet.SelectSingleNode("ItemRef");
                if (itemRefNode != null)
                {
                    invoiceLineRet.ItemRef = new ItemRef
                    {
                        ListID = QuickBooksService.GetNodeText(itemRefNode, "ListID"),
                        FullName = QuickBooksService.GetNodeText(itemRefNode, "FullName"),
                    };
                }
                invoiceQuery.LineRets.Add(invoiceLineRet);
            }
            else if(lineRet.Name == "InvoiceLineGroupRet")
            {
                // For a group, only TxnLineID, TotalAmount, the group ref and the member lines are
                // filled; the inherited Rate, Amount, Quantity and Desc stay at their defaults.
                var invoiceLineGroupRet = new InvoiceLineGroupRet()
                {
                    TxLineId = QuickBooksService.GetNodeText(lineRet, "TxnLineID"),
                    TotalAmount = decimal.TryParse(QuickBooksService.GetNodeText(lineRet, "TotalAmount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var totalAmount) ? totalAmount : 0,

                    InvoiceLines = [],
                };

                XmlNode itemRefNode = lineRet.SelectSingleNode("ItemGroupRef");
                if (itemRefNode != null)
                {
                    invoiceLineGroupRet.ItemGroupRef = new ItemRef
                    {
                        ListID = QuickBooksService.GetNodeText(itemRefNode, "ListID"),
                        FullName = QuickBooksService.GetNodeText(itemRefNode, "FullName"),
                    };
                }

                // The leading ".//" matches member lines at any depth under the group, not only
                // direct children.
                XmlNodeList invoiceLines = lineRet.SelectNodes(".//InvoiceLineRet");
                foreach (XmlNode invoiceLine in invoiceLines)
                {
                    var invoiceLineRet = new InvoiceLineRet()
                    {
                        TxLineId = QuickBooksService.GetNodeText(invoiceLine, "TxnLineID"),
                        Rate = decimal.TryParse(QuickBooksService.GetNodeText(invoiceLine, "Rate"), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) ? rate : 0,
                        Amount = decimal.TryParse(QuickBooksService.GetNodeText(invoiceLine, "Amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0,
                        Quantity = decimal.TryParse(QuickBooksService.GetNodeText(invoiceLine, "Quantity"), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) ? qty : 0,
                        Desc = QuickBooksService.GetNodeText(invoiceLine, "Desc"),
                    };

                    XmlNode aItemRefNode = invoiceLine.SelectSingleNode("ItemRef");
                    if (aItemRefNode != null)
                    {
                        invoiceLineRet.ItemRef = new ItemRef
                        {
                            ListID = QuickBooksService.GetNodeText(aItemRefNode, "ListID"),
                            FullName = QuickBooksService.GetNodeText(aItemRefNode, "FullName"),
                        };
                    }

                    invoiceLineGroupRet.InvoiceLines.Add(invoiceLineRet);
                }
                invoiceQuery.LineRets.Add(invoiceLineGroupRet);
            }
        }

        return invoiceQuery;
    }

    /// <summary>
    /// Sends a TxnDelRq of type Invoice for the given TxnID and throws on an "Error:" reply or an
    /// "Error" status; any other reply returns silently.
    /// </summary>
    private static void DeleteInvoice(string invoiceListId, QBConnectionContext context)
    {
        XmlDocument xmlDoc = new XmlDocument();

        XmlElement qbXmlMsgsRq = QuickBooksService.BuildRequestEnvelope(xmlDoc, Constants.QBXML_VERSION);
        qbXmlMsgsRq.SetAttribute("onError", "stopOnError");

        XmlElement txnDelRq = xmlDoc.CreateElement("TxnDelRq");
        qbXmlMsgsRq.AppendChild(txnDelRq);

        txnDelRq.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnDelType", "Invoice"));
        txnDelRq.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnID", invoiceListId));

        txnDelRq.SetAttribute("requestID", "100");

        string sXmlStr = xmlDoc.OuterXml;
        string sResponse = QuickBooksService.GetQuickBooksResponseString(sXmlStr, context);

        if (sResponse.StartsWith("Error:"))
        {
            throw new Exception("DeleteInvoice(" + invoiceListId + "): " + sResponse);
        }
        else if (sResponse.StartsWith('<'))
        {
            string[] sRetStatus = QuickBooksService.ProcessQBDResponse(sResponse, "TxnDelRs");
            if (sRetStatus[1].Equals("Error"))
            {
                throw new Exception("DeleteInvoice(" + invoiceListId + "): " + sRetStatus[2]);
            }
        }

        return;
    }

    /// <summary>
    /// Walks the cloud items in order alongside the read-back lines. This assumes QuickBooks
    /// returned one line per line written by BuildInvoiceAddRqXML, in the same order; if there are
    /// more items than lines, indexing LineRets throws, and Create then deletes the invoice.
    /// </summary>
    private static void ModifyInvoiceGroupItems(InvoiceQuery invoice, Invoice cloudInvoice, QBConnectionContext context)
    {
        if (invoice == null || invoice.LineRets == null || invoice.LineRets.Count == 0)
        {
            return;
        }

        var settings = QuickBooksSettingsService.Instance.GetPreferences(false);

        XmlDocument xmlDoc = new XmlDocument();

        XmlElement qbXmlMsgsRq = QuickBooksService.BuildRequestEnvelope(xmlDoc, Constants.QBXML_VERSION);
        qbXmlMsgsRq.SetAttribute("onError", "stopOnError");

        XmlElement invoiceModRq = xmlDoc.CreateElement("InvoiceModRq");
        qbXmlMsgsRq.AppendChild(invoiceModRq);

        XmlElement invoiceMod = xmlDoc.CreateElement("InvoiceMod");
        invoiceModRq.AppendChild(invoiceMod);

        invoiceMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnID", invoice.TxnID));
        // QuickBooks requires the current EditSequence for a modification, and the one read right
        // after creation is used.
        invoiceMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "EditSequence", invoice.EditSequence));

        int groupIdx = 0;
        // Maps a group's TxnLineID to its InvoiceLineGroupMod, and bundleRef names the group that
        // is open now.
        Dictionary<string, XmlElement> groupMods = [];
        string bundleRef = "";

        for (int itemIdx = 0; itemIdx < cloudInvoice.InvoiceItems.Count; itemIdx++)
        {
            // Trace: items A(0), H(1, header), B(1), C(1), D(0) against lines a, g, d. A modifies
            // a and moves on to g. H opens g, and B and C are added to g. D differs from C's
            // series, so the walk moves to d.
            InvoiceItem invItem = cloudInvoice.InvoiceItems[itemIdx];
            // groupIdx points at the returned line that matches the current cloud item. It only
            // moves forward: past a plain line once that line is written, or past a group when the
            // first item of another series follows it.
            LineRet lineRet = invoice.LineRets[groupIdx];

            // A non-empty bundleRef means the previous items belonged to a group. An item of
            // another BundleSeries (0, or the next bundle's) ends that group, so this moves on to
            // the next returned line before the item is handled.
            if(bundleRef.Length > 0 && invItem.BundleSeries != cloudInvoice.InvoiceItems[itemIdx - 1].BundleSeries)
            {
                groupIdx++;
                lineRet = invoice.LineRets[groupIdx];
                bundleRef = "";
            }

            // Inside a group, a non-header item looks up groupMods by bundleRef, so the series'
            // header has to come before its members.
            if (lineRet is InvoiceLineGroupRet group)
            {
                if(invItem.BundleHeader)
                {
                    // Only the first header of a series opens an InvoiceLineGroupMod. Later items
                    // of the same series reuse it through groupMods, keyed by the group's TxnLineID.
                    if(!groupMods.TryGetValue(group.TxLineId, out var groupMod))
                    {
                        groupMod = xmlDoc.CreateElement("InvoiceLineGroupMod");
                        invoiceMod.AppendChild(groupMod);
                        groupMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnLineID", group.TxLineId));
                        // The group now gets the header's real quantity, four decimals, for
                        // example 2 becomes "2.0000"; the add request had sent 1.
                        groupMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Quantity", invItem.Quantity.ToString("0.0000", CultureInfo.InvariantCulture)));
                        
                        groupMods.Add(group.TxLineId, groupMod);
                        bundleRef = group.TxLineId;
                    }
                }
                else
                {
                    XmlElement groupMod = groupMods[bundleRef];
                    invItem = cloudInvoice.InvoiceItems[itemIdx];
                    XmlElement invoiceLineMod = xmlDoc.CreateElement("InvoiceLineMod");
                    groupMod.AppendChild(invoiceLineMod);
                    // A TxnLineID of -1 asks QuickBooks to add a new line to the group rather than
                    // change an existing one.
                    invoiceLineMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnLineID", "-1"));

                    XmlElement eItemRef = xmlDoc.CreateElement("ItemRef");
                    invoiceLineMod.AppendChild(eItemRef);

                    if (!string.IsNullOrEmpty(invItem.QbItem.ItemQbdlistID))
                    {
                        eItemRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", invItem.QbItem.ItemQbdlistID));
                    }

                    if (!string.IsNullOrEmpty(invItem.QbItem.Item))
                    {
                        eItemRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "FullName", invItem.QbItem.Item));
                    }

                    if(!string.IsNullOrEmpty(invItem.Description))
                    {
                        invoiceLineMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Desc", invItem.Description));
                    }

                    if (invItem.Category != "Discount")
                    {
                        invoiceLineMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Quantity", invItem.Quantity.ToString("0.0000", CultureInfo.InvariantCulture)));
                    }

                    invoiceLineMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Rate", invItem.Rate.ToString("0.0000", CultureInfo.InvariantCulture)));


                    if (invItem.ClassObject != null)
                    {
                        XmlElement eClassRef = xmlDoc.CreateElement("ClassRef");
                        invoiceLineMod.AppendChild(eClassRef);
                        eClassRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", invItem.ClassObject.ClassQbdlistID));
                    }

                    // Amount is always sent here, zero included, unlike the add request, which
                    // omits non-positive amounts.
                    invoiceLineMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Amount", invItem.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
                }
            }

            // InvoiceLineRet and InvoiceLineGroupRet are sibling types, so at most one of the two
            // branches runs for a given line.
            if (lineRet is InvoiceLineRet line)
            {
                XmlElement invoiceLineMod = xmlDoc.CreateElement("InvoiceLineMod");
                invoiceMod.AppendChild(invoiceLineMod);
                // An existing plain line is overwritten with the cloud item's quantity, rate and
                // amount, four decimals for the first two and two for the amount.
                invoiceLineMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnLineID", line.TxLineId));

                if (invItem.Category != "Discount")
                {
                    invoiceLineMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Quantity", invItem.Quantity.ToString("0.0000", CultureInfo.InvariantCulture)));
                }

                invoiceLineMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Rate", invItem.Rate.ToString("0.0000", CultureInfo.InvariantCulture)));
                invoiceLineMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Amount", invItem.Amount.ToString("0.00", CultureInfo.InvariantCulture)));

                // Only plain lines move the index here; a group is left only by the series check
                // at the top of the loop.
                groupIdx++;
            }
        }

        invoiceModRq.SetAttribute("requestID", "100");

        string sXmlStr = xmlDoc.OuterXml;
        string sResponse = QuickBooksService.GetQuickBooksResponseString(sXmlStr, context);

        // Errors are reported the same way as in DeleteInvoice, and Create catches them to delete
        // the new invoice.
        if (sResponse.StartsWith("Error:"))
        {
            throw new Exception("(ModifyInvoiceGroupItems): " + sResponse);
        }
        else if (sResponse.StartsWith('<'))
        {
            string[] sRetStatus = QuickBooksService.ProcessQBDResponse(sResponse, "InvoiceModRs");
            if (sRetStatus[1].Equals("Error"))
            {
                throw new Exception("(ModifyInvoiceGroupItems): " + sRetStatus[2]);
            }
        }
        return;
    }

    #region Private Classes
    /// <summary>
    /// A ListID and FullName pair read from an ItemRef or ItemGroupRef in the query reply.
    /// </summary>
    private class ItemRef
    {
        public string ListID { get; set; }
        public string FullName { get; set; }
    }

    /// <summary>
    /// Fields shared by plain and group lines, so LineRets can hold both in reply order; the
    /// TxLineId is what the modify request uses to address a line.
    /// </summary>
    private class LineRet
    {
        public string TxLineId { get; set; }
        public decimal Rate { get; set; }
        public decimal Amount { get; set; }
        public decimal Quantity { get; set; }
        public string Desc { get; set; }
    }

    private class InvoiceLineRet : LineRet
    {
        public ItemRef ItemRef { get; set; }
    }

    /// <summary>
    /// A group line from the reply; InvoiceLines holds its member lines, parsed the same way as
    /// plain lines.
    /// </summary>
    private class InvoiceLineGroupRet : LineRet
    {
        public ItemRef ItemGroupRef { get; set; }
        public decimal TotalAmount { get; set; }
        public List<InvoiceLineRet> InvoiceLines { get; set; }
    }

    /// <summary>
    /// The invoice as read back: the TxnID and EditSequence the modify request needs, and its
    /// top-level lines in reply order.
    /// </summary>
    private class InvoiceQuery
    {
        public string TxnID { get; set; }
        public string EditSequence { get; set; }

        public List<LineRet> LineRets { get; set; }
    }
    #endregion
    /// <summary>
    /// Returned by GetARAccountByInvoiceTxnID, where EditSequence is the invoice's own, read from
    /// the same reply.
    /// </summary>
    public class ARAccountInfo
    {
        public string ARAccountListID { get; set; }
        public string EditSequence { get; set; }
        public string FullName { get; set; }
    }
}
