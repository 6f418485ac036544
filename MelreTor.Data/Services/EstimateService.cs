/*
 * Turns a Quote and Customer into a QuickBooks estimate through qbXML requests sent by
 * QuickBooksService. Create sends the add request built by BuildEstimateAddRqXML. When any quote
 * item is a bundle header, it then reads the new estimate back with its lines and sends a modify
 * request that fills each bundle group with its component items. The add request writes only the
 * first item of each bundle series, so the modify step depends on the returned lines keeping the
 * quote's order. If the modify step throws, the new estimate is deleted before the error is
 * rethrown; GetEditSequenceByListID is a separate lookup of an estimate's current edit sequence.
 */
using MelreTor.Data.Classes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace MelreTor.Data.Services
{
    /// <summary>
    /// Every method is static and the class keeps no fields; each call builds its own XmlDocument,
    /// and state passes between steps only through arguments and return values.
    /// </summary>
    public class EstimateService
    {
        /// <summary>
        /// Holds the ListID and FullName children read from an ItemRef or ItemGroupRef node in a
        /// query response.
        /// </summary>
        private class ItemRef
        {
            public string ListID { get; set; }
            public string FullName { get; set; }
        }

        /// <summary>
        /// Base for parsed estimate lines; TxLineId holds the line's TxnLineID, which
        /// ModifyEstimateGroupItems sends back to name the line it changes. Numeric fields are 0
        /// when the response value is missing or does not parse.
        /// </summary>
        private class LineRet
        {
            public string TxLineId { get; set; }
            public decimal Rate { get; set; }
            public decimal Amount { get; set; }
            public decimal Quantity { get; set; }
            public string Desc { get; set; }
        }

        /// <summary>
        /// An ordinary estimate line, at the top level or inside a group. It does not derive from
        /// EstimateLineGroupRet, so a type test tells the two kinds apart without overlap.
        /// </summary>
        private class EstimateLineRet : LineRet
        {
            public ItemRef ItemRef { get; set; }
        }

        /// <summary>
        /// A group line. The parser fills only TxLineId, TotalAmount, ItemGroupRef and
        /// EstimateLines; the inherited Rate, Amount, Quantity and Desc stay at their defaults.
        /// </summary>
        private class EstimateLineGroupRet : LineRet
        {
            public ItemRef ItemGroupRef { get; set; }
            public decimal TotalAmount { get; set; }
            /// <summary>
            /// Component lines found at any depth under the group node, in document order.
            /// </summary>
            public List<EstimateLineRet> EstimateLines { get; set; }
        }

        /// <summary>
        /// Result of GetEstimateByListID: the estimate's TxnID, the EditSequence a later modify
        /// request must echo, and its top-level lines.
        /// </summary>
        private class EstimateQuery
        {
            public string TxnID { get; set; }
            public string EditSequence { get; set; }
            /// <summary>
            /// Top-level lines and groups in the order the response lists them;
            /// ModifyEstimateGroupItems walks this list by position alongside the quote items.
            /// </summary>
            public List<LineRet> LineRets { get; set; }
        }

        /// <summary>
        /// Returns the TxnID of the new estimate, or null when the response is neither an "Error:"
        /// text nor XML. Throws when nothing comes back, on an "Error:" text, on an error status,
        /// or when filling the groups fails.
        /// </summary>
        public static string Create(Quote quote, Customer customer)
        {
            string response = QuickBooksService.GetQuickBooksResponseString(BuildEstimateAddRqXML(quote, customer))
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            if (response.StartsWith("Error:"))
            {
                throw new Exception($"Error creating estimate {quote.QuoteID}: {response}");
            }
            else if (response.StartsWith("<"))
            {
                string[] responseArray = QuickBooksService.ProcessQBDResponse(response, "EstimateAddRs");
                // The status array marks a failed add with "Error" in its second element and
                // carries the message in its third.
                if (responseArray[1].Equals("Error")) throw new Exception(responseArray[2]);
                XmlDocument resDoc = new XmlDocument();
                resDoc.LoadXml(response);

                // The first child of the first EstimateAddRs is read as the returned estimate; its
                // TxnID is what the caller receives and what the follow-up query and delete use.
                var node = resDoc.GetElementsByTagName("EstimateAddRs")[0];
                XmlNode? eNode = node.FirstChild;
                string estimateListId = QuickBooksService.GetNodeText(eNode, "TxnID");


                // Group lines were added without their components, so only a quote with a bundle
                // header needs the read-back and modify round trip; otherwise the add alone is
                // final.
                if (quote.QuoteItems.Any(item => item.BundleHeader == true))
                {
                    // A null result, from a query status other than "0", skips the modify step and
                    // the id is still returned.
                    EstimateQuery estimate = GetEstimateByListID(estimateListId);
                    if (estimate != null)
                    {
                        try
                        {
                            ModifyEstimateGroupItems(estimate, quote);
                        }
                        catch (Exception ex)
                        {
                            // Removes the estimate whose groups could not be filled so it is not
                            // left behind. If this delete throws, its exception propagates instead
                            // of the wrapped one.
                            DeleteEstimate(estimate.TxnID);
                            throw new Exception("(EstimateService.Create): " + ex.Message);
                        }
                    }
                }

                return estimateListId;
            }
            // Reached when the response is neither an "Error:" text nor XML.
            return null;
        }

        /// <summary>
        /// Returns null for a null id or when the query status is not "0"; throws when no response
        /// comes back or it starts with "Error:". The edit sequence is read from the first child of
        /// EstimateQueryRs.
        /// </summary>
        public static string GetEditSequenceByListID(string listID)
        {
            if (listID == null) return null;

            var response = QuickBooksService.GetQuickBooksResponseString(
                QuickBooksService.GetQuickBooksQueryXmlString("EstimateQueryRq", "TxnID", listID))
                    ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            if (response.StartsWith("Error:"))
            {
                throw new Exception($"Error fetching quote {listID}: {response}");
            }

            var respArray = QuickBooksService.ProcessQBDResponse(response, "EstimateQueryRs");
            if (!respArray[0].Equals("0")) return null;
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(response);

            var node = resDoc.GetElementsByTagName("EstimateQueryRs")[0];
            XmlNode? eNode = node.FirstChild;
            return QuickBooksService.GetNodeText(eNode, "EditSequence");
        }

        /// <summary>
        /// Builds the qbXML text for one EstimateAddRq. Header fields come first, then one line per
        /// plain item and one line per bundle series; bundle components are not written here but
        /// added afterwards by ModifyEstimateGroupItems.
        /// </summary>
        public static string BuildEstimateAddRqXML(Quote quote, Customer customer)
        {
            var qbSettings = QuickBooksSettingsService.Instance.GetPreferences(false);

            XmlDocument requestXmlDoc = new XmlDocument();
            XmlElement qbXML = QuickBooksService.BuildRequestEnvelope(requestXmlDoc, Constants.QBXML_VERSION);
            // stopOnError makes QuickBooks stop processing the message at the first failing
            // request.
            qbXML.SetAttribute("onError", "stopOnError");

            XmlElement estimateAddRq = requestXmlDoc.CreateElement("EstimateAddRq");
            qbXML.AppendChild(estimateAddRq);
            XmlElement estimateAdd = requestXmlDoc.CreateElement("EstimateAdd");
            estimateAddRq.AppendChild(estimateAdd);

            // The element is written only when the customer has a name, but it carries the
            // customer's ListID.
            if (!string.IsNullOrEmpty(customer.Name))
            {
                var customerRef = requestXmlDoc.CreateElement("CustomerRef");
                estimateAdd.AppendChild(customerRef);
                customerRef.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "ListID", customer.CustomerQbdlistID));
            }

            if (!string.IsNullOrEmpty(quote.Class))
            {
                var classRef = requestXmlDoc.CreateElement("ClassRef");
                estimateAdd.AppendChild(classRef);
                classRef.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "FullName", quote.Class));
            }

            var xmlDateForQuote = QuickBooksService.GetDateString(quote.QuoteDate);
            estimateAdd.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "TxnDate", xmlDateForQuote));

            if (!string.IsNullOrEmpty(quote.QuoteNumber))
            {
                estimateAdd.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "RefNumber", quote.QuoteNumber));
            }

            var billAddress = requestXmlDoc.CreateElement("BillAddress");
            estimateAdd.AppendChild(billAddress);
            // Address lines are numbered by how many non-empty lines came before, so gaps close
            // up: with Addr1 empty and Addr2 "Suite 5", the value is written as Addr1.
            int billNum = 0;
            if (!string.IsNullOrEmpty(quote.BillingAddress.Addr1)) { billNum++; billAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "Addr" + billNum.ToString(), quote.BillingAddress.Addr1)); }
            if (!string.IsNullOrEmpty(quote.BillingAddress.Addr2)) { billNum++; billAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "Addr" + billNum.ToString(), quote.BillingAddress.Addr2)); }
            if (!string.IsNullOrEmpty(quote.BillingAddress.Addr3)) { billNum++; billAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "Addr" + billNum.ToString(), quote.BillingAddress.Addr3)); }
            if (!string.IsNullOrEmpty(quote.BillingAddress.Addr4)) { billNum++; billAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "Addr" + billNum.ToString(), quote.BillingAddress.Addr4)); }

            // City, State and PostalCode are written on every request, as empty strings when null.
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "City", quote.BillingAddress.City ?? ""));
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "State", quote.BillingAddress.State ?? ""));
            billAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "PostalCode", quote.BillingAddress.PostalCode ?? ""));

            var shipAddress = requestXmlDoc.CreateElement("ShipAddress");
            estimateAdd.AppendChild(shipAddress);
            // Numbered the same way as the billing address lines.
            int shipNum = 0;
            if (!string.IsNullOrEmpty(quote.ShippingAddress.Addr1)) { shipNum++; shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "Addr" + shipNum.ToString(), quote.ShippingAddress.Addr1)); }
            if (!string.IsNullOrEmpty(quote.ShippingAddress.Addr2)) { shipNum++; shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "Addr" + shipNum.ToString(), quote.ShippingAddress.Addr2)); }
            if (!string.IsNullOrEmpty(quote.ShippingAddress.Addr3)) { shipNum++; shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "Addr" + shipNum.ToString(), quote.ShippingAddress.Addr3)); }
            if (!string.IsNullOrEmpty(quote.ShippingAddress.Addr4)) { shipNum++; shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "Addr" + shipNum.ToString(), quote.ShippingAddress.Addr4)); }

            shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "City", quote.ShippingAddress.City ?? ""));
            shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "State", quote.ShippingAddress.State ?? ""));
            shipAddress.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "PostalCode", quote.ShippingAddress.PostalCode ?? ""));

            // The tax item is referenced only when the quote has a sales tax object with a ListID.
            if (quote.SalesTaxObject != null && quote.SalesTaxObject.SalesTaxQbdlistID != null)
            {
                var itemSalesTaxRef = requestXmlDoc.CreateElement("ItemSalesTaxRef");
                estimateAdd.AppendChild(itemSalesTaxRef);
                itemSalesTaxRef.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "ListID", quote.SalesTaxObject.SalesTaxQbdlistID));
            }

            // Series numbers already written, kept as strings. For series 3 items ordered header,
            // component, component, only the header reaches the request and the two components are
            // skipped.
            List<string> bundleHeaders = new List<string>();
            for (int i = 0; i < quote.QuoteItems.Count; i++)
            {
                var item = quote.QuoteItems[i];

                bool isBundleHeader = item.BundleHeader;
                if (item.BundleSeries > 0)
                {
                    // if this is bundled goods and we already created the Group, then skip this QuoteItem.
                    if (bundleHeaders.Contains(item.BundleSeries.ToString()))
                        continue;
                    else
                        bundleHeaders.Add(item.BundleSeries.ToString());
                }

                // Header items become EstimateLineGroupAdd elements with an ItemGroupRef; every
                // other written item becomes an EstimateLineAdd with an ItemRef.
                string addMod = isBundleHeader ? "EstimateLineGroupAdd" : "EstimateLineAdd";
                XmlElement estimateLineAddMod = requestXmlDoc.CreateElement(addMod);
                estimateAdd.AppendChild(estimateLineAddMod);

                // The ref element is created when the item has a name, and gets a ListID child
                // only when the linked QbItem has one; otherwise the ref is sent empty.
                if (!string.IsNullOrEmpty(item.Item))
                {
                    string refType = isBundleHeader ? "ItemGroupRef" : "ItemRef";
                    XmlElement itemRef = requestXmlDoc.CreateElement(refType);
                    estimateLineAddMod.AppendChild(itemRef);

                    if (!string.IsNullOrEmpty(item.QbItem.ItemQbdlistID))
                    {
                        itemRef.AppendChild(
                    QuickBooksService.MakeSimpleElem(requestXmlDoc, "ListID", item.QbItem.ItemQbdlistID));
                    }
                }

                if (!isBundleHeader && !string.IsNullOrEmpty(item.Description))
                {
                    estimateLineAddMod.AppendChild(
                        QuickBooksService.MakeSimpleElem(requestXmlDoc, "Desc", item.Description));
                }

                // A group is added with quantity 1.00; the header's own quantity is applied later
                // by ModifyEstimateGroupItems. Values use invariant culture and two decimals, so
                // 2.5 is sent as "2.50" whatever the machine's locale.
                decimal itemQty = isBundleHeader ? 1.0M : item.Quantity;
                estimateLineAddMod.AppendChild(
                    QuickBooksService.MakeSimpleElem(requestXmlDoc, "Quantity", itemQty.ToString("0.00", CultureInfo.InvariantCulture)));

                // Group lines carry no Rate, ClassRef or Amount.
                if (!isBundleHeader)
                {
                    estimateLineAddMod.AppendChild(
                        QuickBooksService.MakeSimpleElem(requestXmlDoc, "Rate", item.Rate.ToString("0.00", CultureInfo.InvariantCulture)));

                    // The line class is referenced by ListID, while the estimate-level class above
                    // goes by FullName.
                    if (item.ClassObject != null)
                    {
                        var classRef = requestXmlDoc.CreateElement("ClassRef");
                        estimateLineAddMod.AppendChild(classRef);
                        classRef.AppendChild(
                            QuickBooksService.MakeSimpleElem(requestXmlDoc, "ListID", item.ClassObject.ClassQbdlistID));
                    }

                    // A zero or negative amount is left out of the line.
                    if (item.Amount > Decimal.Zero)
                    {
                        estimateLineAddMod.AppendChild(
                        QuickBooksService.MakeSimpleElem(requestXmlDoc, "Amount", item.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
                    }
                }
            }

            // A fixed request id; the response is read by the EstimateAddRs tag name rather than
            // by this id.
            estimateAddRq.SetAttribute("requestID", "99");

            return requestXmlDoc.OuterXml;
        }

        /// <summary>
        /// Queries one estimate by TxnID with its line items and parses it into an EstimateQuery.
        /// Returns null for a null or empty id or a query status other than "0"; throws when
        /// ProcessQBDResponse gives back null.
        /// </summary>
        private static EstimateQuery GetEstimateByListID(string listID)
        {
            if (string.IsNullOrEmpty(listID)) return null;

            // IncludeLineItems asks QuickBooks to return the estimate's lines; without it LineRets
            // would be empty and ModifyEstimateGroupItems would send nothing.
            var customConditions = new List<dynamic>()
            {
                new
                {
                    field = "IncludeLineItems",
                    value = "true"
                }
            };

            var response = QuickBooksService.GetQuickBooksResponseString(
                QuickBooksService.GetQuickBooksQueryXmlString("EstimateQueryRq", "TxnID", listID, customConditions));

            var queryResponseArray = QuickBooksService.ProcessQBDResponse(response, "EstimateQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            if (!queryResponseArray[0].Equals("0")) return null;

            XmlDocument qbResponseXmlDoc = new XmlDocument();
            qbResponseXmlDoc.LoadXml(response);
            // The first child of the first EstimateQueryRs is taken as the estimate.
            XmlNode? estimateRet = qbResponseXmlDoc.GetElementsByTagName("EstimateQueryRs")[0].FirstChild;

            var estimate = new EstimateQuery()
            {
                TxnID = QuickBooksService.GetNodeText(estimateRet, "TxnID"),
                EditSequence = QuickBooksService.GetNodeText(estimateRet, "EditSequence"),
                LineRets = new List<LineRet>()
            };

            // The XPath keeps only direct children of either line kind, in document order, so
            // LineRets mirrors the estimate's line order; lines nested inside a group are not
            // picked up here.
            foreach (XmlNode itemLineRet in estimateRet.SelectNodes("./*[self::EstimateLineRet or self::EstimateLineGroupRet]"))
            {
                if (itemLineRet.Name == "EstimateLineRet")
                {
                    // Rate, Amount and Quantity become 0 when missing or unparseable under
                    // invariant culture.
                    var lineRet = new EstimateLineRet
                    {
                        TxLineId = QuickBooksService.GetNodeText(itemLineRet, "TxnLineID"),
                        Rate = decimal.TryParse(QuickBooksService.GetNodeText(itemLineRet, "Rate"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal rate) ? rate : 0,
                        Amount = decimal.TryParse(QuickBooksService.GetNodeText(itemLineRet, "Amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) ? amount : 0,
                        Quantity = decimal.TryParse(QuickBooksService.GetNodeText(itemLineRet, "Quantity"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal quantity) ? quantity : 0,
                        Desc = QuickBooksService.GetNodeText(itemLineRet, "Desc")
                    };

                    // ItemRef stays null when the line has no ItemRef node.
                    var itemRefNode = itemLineRet.SelectSingleNode("ItemRef");
                    if (itemRefNode != null)
                    {
                        lineRet.ItemRef = new ItemRef
                        {
                            ListID = QuickBooksService.GetNodeText(itemRefNode, "ListID"),
                            FullName = QuickBooksService.GetNodeText(itemRefNode, "FullName")
                        };
                    }

                    estimate.LineRets.Add(lineRet);
                }
                else if (itemLineRet.Name == "EstimateLineGroupRet")
                {
                    // Only the group's line id, total and group ref are read; its component lines
                    // are gathered below.
                    var lineGroup = new EstimateLineGroupRet
                    {
                        TxLineId = QuickBooksService.GetNodeText(itemLineRet, "TxnLineID"),
                        TotalAmount = decimal.TryParse(QuickBooksService.GetNodeText(itemLineRet, "TotalAmount"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal totalAmount) ? totalAmount : 0,
                        EstimateLines = new List<EstimateLineRet>()
                    };

                    var itemGroupRefNode = itemLineRet.SelectSingleNode("ItemGroupRef");
                    if (itemGroupRefNode != null)
                    {
                        lineGroup.ItemGroupRef = new ItemRef
                        {
                            ListID = QuickBooksService.GetNodeText(itemGroupRefNode, "ListID"),
                            FullName = QuickBooksService.GetNodeText(itemGroupRefNode, "FullName")
                        };
                    }

                    // The descendant search collects component lines at any depth under this
                    // group.
                    var lineNodes = itemLineRet.SelectNodes(".//EstimateLineRet");
                    foreach (XmlNode lineNode in lineNodes)
                    {
                        var itemLine = new EstimateLineRet
                        {
                            TxLineId = QuickBooksService.GetNodeText(lineNode, "TxnLineID"),
                            Rate = decimal.TryParse(QuickBooksService.GetNodeText(lineNode, "Rate"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal rate) ? rate : 0,
                            Amount = decimal.TryParse(QuickBooksService.GetNodeText(lineNode, "Amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) ? amount : 0,
                            Quantity = decimal.TryParse(QuickBooksService.GetNodeText(lineNode, "Quantity"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal quantity) ? quantity : 0,
                            Desc = QuickBooksService.GetNodeText(lineNode, "Desc")
                        };

                        var itemRefNode = lineNode.SelectSingleNode("ItemRef");
                        if (itemRefNode != null)
                        {
                            itemLine.ItemRef = new ItemRef
                            {
                                ListID = QuickBooksService.GetNodeText(itemRefNode, "ListID"),
                                FullName = QuickBooksService.GetNodeText(itemRefNode, "FullName")
                            };
                        }

                        lineGroup.EstimateLines.Add(itemLine);
                    }

                    estimate.LineRets.Add(lineGroup);
                }
            }

            return estimate;
        }

        /// <summary>
        /// Deletes the estimate with the given TxnID through a TxnDelRq. Throws on an "Error:" text
        /// or an error status; a response that is neither is ignored.
        /// </summary>
        private static void DeleteEstimate(string estimateListId)
        {
            XmlDocument requestXmlDoc = new XmlDocument();
            XmlElement qbXML = QuickBooksService.BuildRequestEnvelope(requestXmlDoc, Constants.QBXML_VERSION);
            qbXML.SetAttribute("onError", "stopOnError");

            XmlElement txnDelRq = requestXmlDoc.CreateElement("TxnDelRq");
            qbXML.AppendChild(txnDelRq);
            txnDelRq.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "TxnDelType", "Estimate"));
            txnDelRq.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "TxnID", estimateListId));
            txnDelRq.SetAttribute("requestID", "100");

            string response = QuickBooksService.GetQuickBooksResponseString(requestXmlDoc.OuterXml);

            if (response.StartsWith("Error:"))
            {
                throw new Exception($"DeleteEstimate({estimateListId}): {response}");
            }
            else if (response.StartsWith("<"))
            {
                string[] responseArray = QuickBooksService.ProcessQBDResponse(response, "TxnDelRs");
                if (responseArray[1].Equals("Error")) throw new Exception($"DeleteEstimate({estimateListId}): {responseArray[2]}");
            }
        }

        /// <summary>
        /// Sends one EstimateModRq that sets each group's quantity, adds the quote's bundle
        /// components into the groups, and rewrites quantity, rate and amount on plain lines. Quote
        /// items and estimate.LineRets are walked together: estLineRetIndex moves on after each
        /// plain line, and past a group only when the bundle series changes. Trace: items A, header
        /// H, C1, C2 (series 1), B against lines LineA, Group1, LineB; A updates LineA, H opens
        /// Group1, C1 and C2 are added into it, and B's series change moves to LineB.
        /// </summary>
        private static void ModifyEstimateGroupItems(EstimateQuery estimate, Quote quote)
        {
            // With nothing to match against, no request is sent.
            if (estimate == null || estimate.LineRets == null || estimate.LineRets.Count <= 0) return;

            var qbSettings = QuickBooksSettingsService.Instance.GetPreferences(false);

            XmlDocument requestXmlDoc = new XmlDocument();
            XmlElement qbXML = QuickBooksService.BuildRequestEnvelope(requestXmlDoc, Constants.QBXML_VERSION);
            qbXML.SetAttribute("onError", "stopOnError");

            XmlElement estimateModRq = requestXmlDoc.CreateElement("EstimateModRq");
            qbXML.AppendChild(estimateModRq);
            XmlElement estimateMod = requestXmlDoc.CreateElement("EstimateMod");
            estimateModRq.AppendChild(estimateMod);
            estimateMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "TxnID", estimate.TxnID));
            // QuickBooks accepts the change only when EditSequence matches the estimate's current
            // one; it comes from the read-back done just after the add.
            estimateMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "EditSequence", estimate.EditSequence));

            // Position in estimate.LineRets that the current quote item is matched with.
            int estLineRetIndex = 0;
            // Maps a group's TxnLineID to the EstimateLineGroupMod already written for it, so
            // component items can find their group.
            Dictionary<string, XmlElement> lineGroupMapBundleHeaderToGroupMod = new Dictionary<string, XmlElement>();

            // TxnLineID of the group whose components are being read, or empty when no group is
            // open.
            string currentBundleHeader = "";
            for (int i = 0; i < quote.QuoteItems.Count; i++)
            {
                var item = quote.QuoteItems[i];

                // Running past the end of LineRets throws ArgumentOutOfRangeException, which
                // Create answers by deleting the estimate.
                var estLineRet = estimate.LineRets[estLineRetIndex];
                // An item of another series after a bundle (a non-bundled item, or the next
                // bundle's header) means the group is finished, so the index moves past the group
                // line before this item is matched. Without this step the item would be matched
                // against the group line again.
                if (currentBundleHeader.Length > 0 && item.BundleSeries != quote.QuoteItems[i - 1].BundleSeries)
                {
                    estLineRetIndex += 1;
                    estLineRet = estimate.LineRets[estLineRetIndex];
                    currentBundleHeader = "";
                }

                // if this item has a EstimateLineGroupRet, modify it
                if (estLineRet is EstimateLineGroupRet estimateLineGroupRet)
                {
                    // If item is a bundle header, make new group mod
                    if (item.BundleHeader == true)
                    {
                        // A second header for a group already in the map writes nothing and leaves
                        // currentBundleHeader as it is.
                        if (!lineGroupMapBundleHeaderToGroupMod.TryGetValue(estimateLineGroupRet.TxLineId, out XmlElement groupMod))
                        {
                            groupMod = requestXmlDoc.CreateElement("EstimateLineGroupMod");
                            estimateMod.AppendChild(groupMod);
                            groupMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "TxnLineID", estimateLineGroupRet.TxLineId));
                            // The header's own quantity is set here with four decimals, replacing
                            // the 1.00 used in the add request; 3 is sent as "3.0000".
                            groupMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "Quantity", item.Quantity.ToString("0.0000", CultureInfo.InvariantCulture)));

                            // since we got here, we know this is a bundle header so we track it to add the series of items that follow.
                            lineGroupMapBundleHeaderToGroupMod.Add(estimateLineGroupRet.TxLineId, groupMod);
                            currentBundleHeader = estimateLineGroupRet.TxLineId;
                        }

                    }
                    // if this is not a header then it is a component item, so add it to the previously made group mod
                    else
                    {
                        // A component with no open group finds currentBundleHeader empty, and this
                        // lookup throws KeyNotFoundException.
                        XmlElement groupMod = lineGroupMapBundleHeaderToGroupMod[currentBundleHeader];

                        item = quote.QuoteItems[i];
                        XmlElement estimateLineMod = requestXmlDoc.CreateElement("EstimateLineMod");
                        groupMod.AppendChild(estimateLineMod);
                        // A TxnLineID of -1 tells QuickBooks to add this as a new line inside the
                        // group rather than change an existing one.
                        estimateLineMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "TxnLineID", "-1"));

                        // The ItemRef is written even when both its ListID and FullName end up
                        // empty.
                        XmlElement itemRef = requestXmlDoc.CreateElement("ItemRef");
                        estimateLineMod.AppendChild(itemRef);
                        if (!string.IsNullOrEmpty(item.QbItem.ItemQbdlistID))
                        {
                            itemRef.AppendChild(
                        QuickBooksService.MakeSimpleElem(requestXmlDoc, "ListID", item.QbItem.ItemQbdlistID));
                        }

                        if (!string.IsNullOrEmpty(item.QbItem.Item))
                        {
                            itemRef.AppendChild(
                        QuickBooksService.MakeSimpleElem(requestXmlDoc, "FullName", item.QbItem.Item));
                        }

                        if (!string.IsNullOrEmpty(item.Description))
                        {
                            estimateLineMod.AppendChild(
                                QuickBooksService.MakeSimpleElem(requestXmlDoc, "Desc", item.Description));
                        }

                        // Component quantity and rate use four decimals and amount two, so 2.5
                        // units at 1.24 for 3.10 go out as "2.5000", "1.2400" and "3.10".
                        estimateLineMod.AppendChild(
                            QuickBooksService.MakeSimpleElem(requestXmlDoc, "Quantity", item.Quantity.ToString("0.0000", CultureInfo.InvariantCulture)));
                        estimateLineMod.AppendChild(
                            QuickBooksService.MakeSimpleElem(requestXmlDoc, "Rate", item.Rate.ToString("0.0000", CultureInfo.InvariantCulture)));

                        if (item.ClassObject != null)
                        {
                            var classRef = requestXmlDoc.CreateElement("ClassRef");
                            estimateLineMod.AppendChild(classRef);
                            classRef.AppendChild(
                                QuickBooksService.MakeSimpleElem(requestXmlDoc, "ListID", item.ClassObject.ClassQbdlistID));
                        }

                        // Unlike the add request, the amount is sent even when it is zero.
                        estimateLineMod.AppendChild(
                                QuickBooksService.MakeSimpleElem(requestXmlDoc, "Amount", item.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
                    }
                }

                // Group and plain lines are separate types, so at most one of the two branches
                // runs per item. A plain line is updated through its own TxnLineID, and the index
                // moves on here; group lines are left only through the series check at the top of
                // the loop.
                if (estLineRet is EstimateLineRet estimateLineRet)
                {
                    XmlElement estimateLineMod = requestXmlDoc.CreateElement("EstimateLineMod");
                    estimateMod.AppendChild(estimateLineMod);
                    estimateLineMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXmlDoc, "TxnLineID", estimateLineRet.TxLineId));
                    estimateLineMod.AppendChild(
                        QuickBooksService.MakeSimpleElem(requestXmlDoc, "Quantity", item.Quantity.ToString("0.0000", CultureInfo.InvariantCulture)));
                    estimateLineMod.AppendChild(
                        QuickBooksService.MakeSimpleElem(requestXmlDoc, "Rate", item.Rate.ToString("0.0000", CultureInfo.InvariantCulture)));
                    estimateLineMod.AppendChild(
                            QuickBooksService.MakeSimpleElem(requestXmlDoc, "Amount", item.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
                    estLineRetIndex++;
                }
            }

            estimateModRq.SetAttribute("requestID", "100");

            // Failures below are thrown, so Create's catch deletes the estimate.
            string response = QuickBooksService.GetQuickBooksResponseString(requestXmlDoc.OuterXml);

            if (response.StartsWith("Error:"))
            {
                throw new Exception($"(ModifyEstimateGroupItems): {response}");
            }
            else if (response.StartsWith("<"))
            {
                string[] responseArray = QuickBooksService.ProcessQBDResponse(response, "EstimateModRs");
                if (responseArray[1].Equals("Error")) throw new Exception($"(ModifyEstimateGroupItems): {responseArray[2]}");
            }
        }
    }
}
