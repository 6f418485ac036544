/*
 * Reads, creates and modifies QuickBooks items by building qbXML request strings, sending them
 * through QuickBooksService or a supplied QBConnectionContext, and reading ListID or EditSequence
 * values back from the response XML. Bulk reads page through the item list with an iterator, one
 * request per chunk, parse each returned node with QbItem.ParseNode and skip assembly items.
 * Create and Update each pick a response element name from the item's normalized category, then
 * call a builder that repeats the same category switch, so the two switches must map categories
 * identically. The builders write a shared header and hand the category-specific body to helper
 * methods, which take a flag saying whether they write an add or a modify request.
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
    /// Every member is static and each request builds its own XmlDocument, so no state is shared
    /// between calls.
    /// </summary>
    public class ItemService
    {
        /// <summary>
        /// Starts an iteration with no iterator ID and collects every page into one list.
        /// </summary>
        public static List<QbItem> GetItemsWithIterator(int chunkSize)
        {
            List<QbItem> returnList = new List<QbItem>();
            // The helper fills returnList in place, adding one recursion level per chunk.
            GetItemsRecursive(returnList, null, chunkSize);
            return returnList;
        }
        /// <summary>
        /// Sends one iterator request and appends that page's items to returnList. It then recurses
        /// with the iterator ID from the response while QuickBooks reports items remaining. For
        /// example, 250 items with chunkSize 100 take three calls, which report remaining counts of
        /// 150, 50 and 0; the third call ends the recursion.
        /// </summary>
        private static void GetItemsRecursive(List<QbItem> returnList, string iteratorId, int chunkSize)
        {
            // A null iteratorId yields a Start request; any other value yields a Continue request
            // for that iterator.
            string requestXML = GetRequestString(true, iteratorId, chunkSize);
            string responseXml = QuickBooksService.GetQuickBooksResponseString(requestXML, null);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseXml);
            // Only the first ItemQueryRs element is read; it holds both the iterator attributes
            // and the returned item nodes.
            XmlNode itemQueryRsNode = xmlDoc.GetElementsByTagName("ItemQueryRs").Item(0);

            XmlAttribute iteratorIdAttribute = itemQueryRsNode.Attributes["iteratorID"];
            XmlAttribute iteratorRemainingCountAttribute = itemQueryRsNode.Attributes["iteratorRemainingCount"];
            // Both attributes are needed to keep paging, so a response without them is treated as
            // a failure rather than as an empty page.
            if (iteratorIdAttribute == null)
            {
                throw new Exception("Couldn't retrieve iterator ID from item iterator");
            }
            if (iteratorRemainingCountAttribute == null)
            {
                throw new Exception("Couldn't retrieve remaining count from item iterator");
            }
            // int.Parse throws if the attribute value is not an integer.
            int remainingCount = int.Parse(iteratorRemainingCountAttribute.Value);
            // The ID from this response, not the one passed in, is carried to the next call.
            string newIteratorId = iteratorIdAttribute.Value;
            foreach (XmlNode qbItemNode in itemQueryRsNode.ChildNodes)
            {
                // Assembly items are left out before parsing; GetQuantityOnHandByListIds applies
                // the same filter.
                if (qbItemNode.Name.Equals("ItemInventoryAssemblyRet"))
                {
                    continue;
                }
                var qbItem = QbItem.ParseNode(qbItemNode);
                // Nodes that ParseNode turns into null are dropped rather than added.
                if (qbItem != null) returnList.Add(qbItem);
            }
            // A remaining count of zero ends the paging, and no further request is sent.
            if (remainingCount > 0)
            {
                GetItemsRecursive(returnList, newIteratorId, chunkSize);
            }
        }

        /// <summary>
        /// Builds a complete ItemQueryRq message by hand: the XML declaration, the qbxml processing
        /// instruction with the version string, then QBXML, QBXMLMsgsRq and ItemQueryRq. With
        /// useIterator false, no iterator attribute or MaxReturned element is written, so
        /// iteratorId and chunkSize are ignored.
        /// </summary>
        public static string GetRequestString(bool useIterator, string iteratorId, int chunkSize)
        {
            XmlDocument requestXML = new XmlDocument();
            requestXML.AppendChild(requestXML.CreateXmlDeclaration("1.0", null, null));
            requestXML.AppendChild(requestXML.CreateProcessingInstruction("qbxml", Constants.QBXML_VERSION_STRING));
            XmlElement qbXML = requestXML.CreateElement("QBXML");
            requestXML.AppendChild(qbXML);
            XmlElement qbXMLMsgsRq = requestXML.CreateElement("QBXMLMsgsRq");
            qbXML.AppendChild(qbXMLMsgsRq);
            // stopOnError tells QuickBooks to stop processing the message set at the first failing
            // request.
            qbXMLMsgsRq.SetAttribute("onError", "stopOnError");
            XmlElement itemQueryRq = requestXML.CreateElement("ItemQueryRq");
            qbXMLMsgsRq.AppendChild(itemQueryRq);
            itemQueryRq.SetAttribute("requestID", "1");
            if (useIterator)
            {
                if (iteratorId != null)
                {
                    itemQueryRq.SetAttribute("iterator", "Continue");
                    itemQueryRq.SetAttribute("iteratorID", iteratorId);
                }
                else
                {
                    itemQueryRq.SetAttribute("iterator", "Start");
                }
                // MaxReturned caps each page at chunkSize records; for example, 100 produces
                // <MaxReturned>100</MaxReturned>.
                XmlElement maxRecords = requestXML.CreateElement("MaxReturned");
                maxRecords.InnerText = $"{chunkSize}";
                itemQueryRq.AppendChild(maxRecords);
            }
            return requestXML.OuterXml;
        }

        /// <summary>Modifies an existing item/service/product in QB</summary>
        public static string Update(QbItem item, string editSequence)
        {
            // A null context sends the request through QuickBooksService directly.
            return Update(item, editSequence, null);
        }

        /// <summary>Modifies an existing item/service/product in QB</summary>
        public static string Update(QbItem item, string editSequence, QBConnectionContext context)
        {
            string queryType;
            // queryType is used only to find the response element name (queryType plus Rs). It
            // must match the element that BuildItemModRqXML picks for the same category, or the
            // status check and ListID read below look at the wrong element.
            switch (Utils.NormalizeCategoryString(item.Category))
            {
                case "service": queryType = "ItemServiceMod"; break;
                case "labor": queryType = "ItemServiceMod"; break; // In QuickBooks a labor item is a service item
                case "inventory": queryType = "ItemInventoryMod"; break;
                case "noninventory": queryType = "ItemNonInventoryMod"; break;
                case "discount": queryType = "ItemDiscountMod"; break;
                case "other": queryType = "ItemOtherChargeMod"; break;
                case "bundle": queryType = "ItemGroupMod"; break;
                // Any category outside these seven throws before a request is built or sent.
                default: throw new ArgumentException("Unsupported item category for item '" + item.Item + "': " + item.Category);
            }

            var reqXml = BuildItemModRqXML(item, editSequence);
            // When a context is given, its ProcessRequest result is used. A null result from it,
            // or having no context at all, falls back to GetQuickBooksResponseString with no
            // context.
            var response = context?.ProcessRequest(reqXml) ?? QuickBooksService.GetQuickBooksResponseString(reqXml, null);
            // Unlike Create, failures here return null instead of throwing: a string prefixed
            // Error:, an error severity, or a response that is not XML all give null.
            if (response.StartsWith("Error:")) return null;
            if (response.StartsWith('<'))
            {
                // The status array is read as the code at index 0, the severity at index 1 and the
                // message at index 2, the same way the other methods here use it.
                var responseStatus = QuickBooksService.ProcessQBDResponse(response, queryType + "Rs");
                if (responseStatus[1].Equals("Error")) return null;
                var respXML = new XmlDocument();
                respXML.LoadXml(response);
                // The ListID is read from the first child of the response element, which is the
                // returned item record.
                return QuickBooksService.GetNodeText(respXML.GetElementsByTagName(queryType + "Rs")[0].FirstChild, "ListID");
            }
            return null;
        }
        /// <summary>Adds a new item/service/product into QB</summary>
        public static string Create(QbItem item)
        {
            // Delegates with a null context, so the request goes through QuickBooksService
            // directly.
            return Create(item, null);
        }
        /// <summary>
        /// Adds an item and returns its new ListID. Transport errors and error-severity statuses
        /// throw with the response text or status message; a non-XML response that is not prefixed
        /// Error: returns null.
        /// </summary>
        public static string Create(QbItem item, QBConnectionContext context)
        {
            string queryType;
            // This picks the response element name only, and it must agree with the add element
            // that BuildItemAddRqXML picks for the same category.
            switch (Utils.NormalizeCategoryString(item.Category))
            {
                case "service": queryType = "ItemServiceAdd"; break;
                case "labor": queryType = "ItemServiceAdd"; break;
                case "inventory": queryType = "ItemInventoryAdd"; break;
                case "noninventory": queryType = "ItemNonInventoryAdd"; break;
                case "discount": queryType = "ItemDiscountAdd"; break;
                case "other": queryType = "ItemOtherChargeAdd"; break;
                case "bundle": queryType = "ItemGroupAdd"; break;
                default: throw new ArgumentException("Unsupported item category for item '" + item.Item + "': " + item.Category);
            }

            var reqXml = BuildItemAddRqXML(item);
            var response = context?.ProcessRequest(reqXml) ?? QuickBooksService.GetQuickBooksResponseString(reqXml, null);
            if (response.StartsWith("Error:")) throw new Exception("(ItemService.Create): " + response);
            if (response.StartsWith('<'))
            {
                var responseStatus = QuickBooksService.ProcessQBDResponse(response, queryType + "Rs");
                if (responseStatus[1].Equals("Error")) throw new Exception("(ItemService.Create): " + responseStatus[2]);
                var respXML = new XmlDocument();
                respXML.LoadXml(response);
                return QuickBooksService.GetNodeText(respXML.GetElementsByTagName(queryType + "Rs")[0].FirstChild, "ListID");
            }
            return null;
        }
        /// <summary>
        /// Queries one item by ListID and returns its EditSequence text, the kind of value that
        /// BuildItemModRqXML writes next to the ListID. A missing status throws, and any non-zero
        /// status code returns null.
        /// </summary>
        public static string GetEditSequenceByListID(string listID, QBConnectionContext context = null)
        {
            var responseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("ItemQueryRq", "ListID", listID), context);

            // A null result from ProcessQBDResponse is taken to mean QuickBooks gave no response.
            var statusCodeSeverityArray = QuickBooksService.ProcessQBDResponse(responseString, "ItemQueryRs") ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
            if (!statusCodeSeverityArray[0].Equals("0")) return null;
            XmlDocument xmlMsgsRs = new XmlDocument();
            xmlMsgsRs.LoadXml(responseString);
            return QuickBooksService.GetNodeText(xmlMsgsRs.GetElementsByTagName("ItemQueryRs")[0].FirstChild, "EditSequence");
        }

        /// <summary>Gets the stock on hand (QuantityOnHand) for a set of ListIDs.</summary>
        public static List<QbItem> GetQuantityOnHandByListIds(IEnumerable<string> listIds, QBConnectionContext context = null)
        {
            // Null input, null or empty IDs and duplicates are removed first: ["A", "", null, "A",
            // "B"] becomes ["A", "B"].
            var distinct = listIds?.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList() ?? new List<string>();
            // With nothing left to ask for, an empty list is returned without contacting
            // QuickBooks.
            if (distinct.Count == 0) return new List<QbItem>();

            // All IDs go into a single ItemQueryRq, so one round trip serves the whole set.
            var reqXml = BuildItemQueryByListIdsXml(distinct);
            var response = QuickBooksService.GetQuickBooksResponseString(reqXml, context);

            var responseStatus = QuickBooksService.ProcessQBDResponse(response, "ItemQueryRs") ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
            // Any non-zero status code throws with the status message, unlike the lookup methods
            // here, which return null.
            if (!responseStatus[0].Equals("0"))
            {
                throw new Exception("(ItemService.GetQuantityOnHandByListIds): " + responseStatus[2]);
            }

            var doc = new XmlDocument();
            doc.LoadXml(response);
            var rs = doc.GetElementsByTagName("ItemQueryRs")[0];
            var items = new List<QbItem>();
            foreach (XmlNode child in rs.ChildNodes)
            {
                if (child.Name.Equals("ItemInventoryAssemblyRet")) continue;
                var qbItem = QbItem.ParseNode(child);
                // Only items whose normalized category is inventory are kept, so the result can be
                // shorter than the list of IDs passed in.
                if (qbItem != null && Utils.NormalizeCategoryString(qbItem.Category) == "inventory") items.Add(qbItem);
            }
            return items;
        }

        /// <summary>
        /// Writes one ListID element per ID, in list order, inside a single ItemQueryRq. It uses
        /// the shared envelope builder rather than the hand-built header in GetRequestString.
        /// </summary>
        private static string BuildItemQueryByListIdsXml(List<string> listIds)
        {
            var requestXML = new XmlDocument();
            var qbXMLMsgsRq = QuickBooksService.BuildRequestEnvelope(requestXML, Constants.QBXML_VERSION);
            qbXMLMsgsRq.SetAttribute("onError", "stopOnError");
            XmlElement itemQueryRq = requestXML.CreateElement("ItemQueryRq");
            qbXMLMsgsRq.AppendChild(itemQueryRq);
            itemQueryRq.SetAttribute("requestID", "1");
            foreach (var id in listIds)
            {
                itemQueryRq.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "ListID", id));
            }
            return requestXML.OuterXml;
        }
        /// <summary>Finds the ListID of an item by its FullName.</summary>
        /// <param name="itemName">The item's FullName in QuickBooks</param>
        public static string FindListIDByName(string itemName, QBConnectionContext context = null)
        {
            var responseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlStringWithFullName("ItemQueryRq", itemName), context);
            var statusCodeSeverityArray = QuickBooksService.ProcessQBDResponse(responseString, "ItemQueryRs");
            // Any non-zero status code returns null; otherwise the ListID of the first returned
            // record is returned.
            if (!statusCodeSeverityArray[0].Equals("0")) return null;
            XmlDocument xmlMsgsRs = new XmlDocument();
            xmlMsgsRs.LoadXml(responseString);
            return QuickBooksService.GetNodeText(xmlMsgsRs.GetElementsByTagName("ItemQueryRs")[0].FirstChild, "ListID");
        }

        /// <summary>Builds QBXML request string for create item/service request from transaction worksheet.</summary>
        public static string BuildItemAddRqXML(QbItem item)
        {
            var requestXML = new XmlDocument();
            // These preferences decide below whether a ClassRef is written.
            var prefs = QuickBooksSettingsService.Instance.GetPreferences(false);
            var qbXMLMsgsRq = QuickBooksService.BuildRequestEnvelope(requestXML, Constants.QBXML_VERSION);
            qbXMLMsgsRq.SetAttribute("onError", "stopOnError");
            XmlElement itemAddRq;
            string qbItemAddType;
            // The category also chooses the element names: the Add type becomes both the request
            // element (with Rq appended) and its child. Labor and service share ItemServiceAdd.
            switch (Utils.NormalizeCategoryString(item.Category))
            {
                case "service": qbItemAddType = "ItemServiceAdd"; break;
                case "labor": qbItemAddType = "ItemServiceAdd"; break;
                case "inventory": qbItemAddType = "ItemInventoryAdd"; break;
                case "noninventory": qbItemAddType = "ItemNonInventoryAdd"; break;
                case "discount": qbItemAddType = "ItemDiscountAdd"; break;
                case "other": qbItemAddType = "ItemOtherChargeAdd"; break;
                case "bundle": qbItemAddType = "ItemGroupAdd"; break;
                default: throw new ArgumentException("Unsupported item category for item '" + item.Item + "': " + item.Category);
            }
            itemAddRq = requestXML.CreateElement(qbItemAddType + "Rq");
            qbXMLMsgsRq.AppendChild(itemAddRq);
            XmlElement itemAdd = requestXML.CreateElement(qbItemAddType);
            itemAddRq.AppendChild(itemAdd);
            // Children are appended in the order they appear in the request, so moving these calls
            // changes the element order sent to QuickBooks.
            itemAdd.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "Name", item.Item));

            // Every created item is sent as active.
            itemAdd.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "IsActive", "true"));

            // ClassRef is written only when classes are assigned to names and the item has a
            // class. Its ListID follows FullName and is added only when known.
            if (prefs.AccountingPreferences.AssignClassesTo == "Names" && item.ClassObject != null)
            {
                XmlElement classRef = requestXML.CreateElement("ClassRef");
                classRef.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "FullName", item.ClassObject.ClassName));
                if (item.ClassObject.ClassQbdlistID != null)
                {
                    classRef.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "ListID", item.ClassObject.ClassQbdlistID));
                }
                itemAdd.AppendChild(classRef);
            }

            // A null or empty unit of measure leaves out UnitOfMeasureSetRef entirely.
            if (!string.IsNullOrEmpty(item.UomUnitOfMeasure))
            {
                XmlElement uomSetRef = requestXML.CreateElement("UnitOfMeasureSetRef");
                uomSetRef.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "FullName", item.UomUnitOfMeasure));
                itemAdd.AppendChild(uomSetRef);
            }

            // No default branch is needed because the first switch already threw for any other
            // category. The other category reuses the service body.
            switch (Utils.NormalizeCategoryString(item.Category))
            {
                case "service":
                case "labor":
                case "other":
                    AddServiceElements(requestXML, itemAdd, item, false);
                    break;
                case "inventory":
                    AddInventoryElements(requestXML, itemAdd, item, false);
                    break;
                case "noninventory":
                    AddNonInventoryElements(requestXML, itemAdd, item, false);
                    break;
                case "discount":
                    AddDiscountElements(requestXML, itemAdd, item, false);
                    break;
                case "bundle":
                    AddGroupItemElements(requestXML, itemAdd, item, false);
                    break;
            }

            // The requestID is set after the body is built; it is an attribute, so it does not
            // affect the order of the children.
            itemAddRq.SetAttribute("requestID", "99");

            return requestXML.OuterXml;
        }

        /// <summary>Builds QBXML request string for modifying an item/service request from transaction worksheet.</summary>
        public static string BuildItemModRqXML(QbItem item, string editSequence)
        {
            XmlDocument requestXML = new XmlDocument();
            var prefs = QuickBooksSettingsService.Instance.GetPreferences(false);
            XmlElement qbXMLMsgsRq = QuickBooksService.BuildRequestEnvelope(requestXML, Constants.QBXML_VERSION);
            qbXMLMsgsRq.SetAttribute("onError", "stopOnError");
            XmlElement itemModRq;
            string qbItemModType;
            switch (Utils.NormalizeCategoryString(item.Category))
            {
                case "service": qbItemModType = "ItemServiceMod"; break;
                case "labor": qbItemModType = "ItemServiceMod"; break;
                case "inventory": qbItemModType = "ItemInventoryMod"; break;
                case "noninventory": qbItemModType = "ItemNonInventoryMod"; break;
                case "discount": qbItemModType = "ItemDiscountMod"; break;
                case "other": qbItemModType = "ItemOtherChargeMod"; break;
                case "bundle": qbItemModType = "ItemGroupMod"; break;
                default: throw new ArgumentException("Unsupported item category for item '" + item.Item + "': " + item.Category);
            }
            itemModRq = requestXML.CreateElement(qbItemModType + "Rq");
            qbXMLMsgsRq.AppendChild(itemModRq);
            XmlElement itemMod = requestXML.CreateElement(qbItemModType);
            itemModRq.AppendChild(itemMod);
            // ListID and EditSequence identify the record being changed and are written ahead of
            // Name.
            itemMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "ListID", item.ItemQbdlistID));
            itemMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "EditSequence", editSequence));
            itemMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "Name", item.Item));

            // Every modify request sends IsActive true, so an updated item is left active.
            itemMod.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "IsActive", "true"));

            if (prefs.AccountingPreferences.AssignClassesTo == "Names" && item.ClassObject != null)
            {
                XmlElement classRef = requestXML.CreateElement("ClassRef");
                classRef.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "FullName", item.ClassObject.ClassName));
                if (item.ClassObject.ClassQbdlistID != null)
                {
                    classRef.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "ListID", item.ClassObject.ClassQbdlistID));
                }
                itemMod.AppendChild(classRef);
            }

            if (!string.IsNullOrEmpty(item.UomUnitOfMeasure))
            {
                XmlElement uomSetRef = requestXML.CreateElement("UnitOfMeasureSetRef");
                uomSetRef.AppendChild(QuickBooksService.MakeSimpleElem(requestXML, "FullName", item.UomUnitOfMeasure));
                itemMod.AppendChild(uomSetRef);
            }

            // Passing true makes each helper use the Mod wrapper names and leave out the account
            // references that are written on add.
            switch (Utils.NormalizeCategoryString(item.Category))
            {
                case "service":
                case "labor":
                case "other":
                    AddServiceElements(requestXML, itemMod, item, true);
                    break;
                case "inventory":
                    AddInventoryElements(requestXML, itemMod, item, true);
                    break;
                case "noninventory":
                    AddNonInventoryElements(requestXML, itemMod, item, true);
                    break;
                case "discount":
                    AddDiscountElements(requestXML, itemMod, item, true);
                    break;
                case "bundle":
                    AddGroupItemElements(requestXML, itemMod, item, true);
                    break;
            }

            itemModRq.SetAttribute("requestID", "99");

            return requestXML.OuterXml;
        }

        /// <summary>
        /// Writes the group description, the print-items flag and one ItemGroupLine per bundle
        /// item, each pointing at its component by ListID. The same lines are written for add and
        /// modify.
        /// </summary>
        private static void AddGroupItemElements(XmlDocument doc, XmlElement itemAdd, QbItem item, bool mod = false)
        {
            itemAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ItemDesc", item.Description));
            itemAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "IsPrintItemsInGroup", item.BundlePrintInGroup ? "true" : "false"));
            foreach (CloudBundleItem bundleItem in item.BundleItems)
            {
                XmlElement itemGroupLine = doc.CreateElement("ItemGroupLine");
                XmlElement itemRef = doc.CreateElement("ItemRef");
                itemGroupLine.AppendChild(itemRef);
                itemRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", bundleItem.ItemQbdlistID));
                // Invariant culture keeps the decimal point, so a quantity of 2.5 is written as
                // 2.5 even where the current culture uses a comma.
                itemGroupLine.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Quantity", bundleItem.BundleQuantity.ToString(CultureInfo.InvariantCulture)));
                itemAdd.AppendChild(itemGroupLine);
            }
        }

        /// <summary>
        /// A positive UnitCost selects the SalesAndPurchase form, which carries both sales and
        /// purchase details; zero or negative selects SalesOrPurchase, with a single description
        /// and price. For example, UnitCost 12 and Rate 30 give SalesPrice 30 and PurchaseCost 12,
        /// while UnitCost 0 and Rate 49.95 give only Price 49.95.
        /// </summary>
        private static void AddServiceElements(XmlDocument doc, XmlElement itemAdd, QbItem item, bool mod = false)
        {
            if (item.UnitCost > decimal.Zero)
            {
                // On modify, the wrapper name gains a Mod suffix.
                XmlElement salesAndPurchase = doc.CreateElement("SalesAndPurchase" + (mod ? "Mod" : ""));
                salesAndPurchase.AppendChild(QuickBooksService.MakeSimpleElem(doc, "SalesDesc", item.Description));
                salesAndPurchase.AppendChild(QuickBooksService.MakeSimpleElem(doc, "SalesPrice", item.Rate.ToString(CultureInfo.InvariantCulture)));
                // The income account is sent only when adding; modify requests leave it out.
                if (!mod)
                {
                    XmlElement incomeAccountRef = doc.CreateElement("IncomeAccountRef");
                    incomeAccountRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.AccountRef));
                    salesAndPurchase.AppendChild(incomeAccountRef);
                }
                salesAndPurchase.AppendChild(QuickBooksService.MakeSimpleElem(doc, "PurchaseCost", item.UnitCost.ToString(CultureInfo.InvariantCulture)));
                // Only this form gets a preferred vendor; the SalesOrPurchase branch writes none.
                AppendPrefVendorRef(doc, salesAndPurchase, item);
                itemAdd.AppendChild(salesAndPurchase);
            }
            else
            {
                XmlElement salesOrPurchase = doc.CreateElement("SalesOrPurchase" + (mod ? "Mod" : ""));
                salesOrPurchase.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Desc", item.Description));
                salesOrPurchase.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Price", item.Rate.ToString(CultureInfo.InvariantCulture)));
                if (!mod)
                {
                    XmlElement accountRef = doc.CreateElement("AccountRef");
                    accountRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.AccountRef));
                    salesOrPurchase.AppendChild(accountRef);
                }
                itemAdd.AppendChild(salesOrPurchase);
            }
        }

        /// <summary>
        /// Inventory fields go directly under the item element, with no wrapper. On add the order
        /// is SalesDesc, SalesPrice, IncomeAccountRef, PurchaseCost, COGSAccountRef, PrefVendorRef,
        /// AssetAccountRef; on modify the three account references are left out.
        /// </summary>
        private static void AddInventoryElements(XmlDocument doc, XmlElement itemAdd, QbItem item, bool mod = false)
        {
            itemAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "SalesDesc", item.Description));
            itemAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "SalesPrice", item.Rate.ToString(CultureInfo.InvariantCulture)));
            if (!mod)
            {
                XmlElement incomeAccountRef = doc.CreateElement("IncomeAccountRef");
                incomeAccountRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.AccountRef));
                // Each account reference is required on add: a null or empty ListID throws, with a
                // message naming the missing account type, before the request is finished.
                if (item.AccountRef == null || item.AccountRef.Length == 0)
                {
                    throw new Exception("Could not create item '" + item.Item + "' -- Please ensure your QuickBooks file has at least one Income account.");
                }
                itemAdd.AppendChild(incomeAccountRef);
            }
            // PurchaseCost is always written here, even at zero, unlike the service and
            // non-inventory forms, which branch on it.
            itemAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "PurchaseCost", item.UnitCost.ToString(CultureInfo.InvariantCulture)));
            if (!mod)
            {
                XmlElement cogsAccountRef = doc.CreateElement("COGSAccountRef");
                cogsAccountRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.CogsAccountRef));
                if (item.CogsAccountRef == null || item.CogsAccountRef.Length == 0)
                {
                    throw new Exception("Could not create item '" + item.Item + "' -- Please ensure your QuickBooks file has at least one Cost of Goods Sold account.");
                }
                itemAdd.AppendChild(cogsAccountRef);
                AppendPrefVendorRef(doc, itemAdd, item);
                XmlElement assetAccountRef = doc.CreateElement("AssetAccountRef");
                assetAccountRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.AssetAccountRef));
                if (item.AssetAccountRef == null || item.AssetAccountRef.Length == 0)
                {
                    throw new Exception("Could not create item '" + item.Item + "' -- Please ensure your QuickBooks file has at least one Asset account.");
                }
                itemAdd.AppendChild(assetAccountRef);
            }
            else
            {
                // On modify, the preferred vendor is still sent, right after PurchaseCost.
                AppendPrefVendorRef(doc, itemAdd, item);
            }
        }

        /// <summary>
        /// Uses the same UnitCost split as AddServiceElements, plus an optional expense account on
        /// add.
        /// </summary>
        private static void AddNonInventoryElements(XmlDocument doc, XmlElement itemAdd, QbItem item, bool mod = false)
        {
            if (item.UnitCost > decimal.Zero)
            {
                XmlElement salesAndPurchase = doc.CreateElement("SalesAndPurchase" + (mod ? "Mod" : ""));
                salesAndPurchase.AppendChild(QuickBooksService.MakeSimpleElem(doc, "SalesDesc", item.Description));
                salesAndPurchase.AppendChild(QuickBooksService.MakeSimpleElem(doc, "SalesPrice", item.Rate.ToString(CultureInfo.InvariantCulture)));
                if (!mod)
                {
                    XmlElement incomeAccountRef = doc.CreateElement("IncomeAccountRef");
                    incomeAccountRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.AccountRef));
                    salesAndPurchase.AppendChild(incomeAccountRef);
                }
                salesAndPurchase.AppendChild(QuickBooksService.MakeSimpleElem(doc, "PurchaseCost", item.UnitCost.ToString(CultureInfo.InvariantCulture)));
                // ExpenseAccountRef is written only on add and only when set, between PurchaseCost
                // and the preferred vendor.
                if (!mod && !string.IsNullOrEmpty(item.ExpenseAccountRef))
                {
                    XmlElement expenseAccountRef = doc.CreateElement("ExpenseAccountRef");
                    expenseAccountRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.ExpenseAccountRef));
                    salesAndPurchase.AppendChild(expenseAccountRef);
                }
                AppendPrefVendorRef(doc, salesAndPurchase, item);
                itemAdd.AppendChild(salesAndPurchase);
            }
            else
            {
                XmlElement sop = doc.CreateElement("SalesOrPurchase" + (mod ? "Mod" : ""));
                sop.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Desc", item.Description));
                sop.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Price", item.Rate.ToString(CultureInfo.InvariantCulture)));
                if (!mod)
                {
                    XmlElement accountRef = doc.CreateElement("AccountRef");
                    accountRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.AccountRef));
                    sop.AppendChild(accountRef);
                }
                itemAdd.AppendChild(sop);
            }
        }

        /// <summary>
        /// The item's Rate is written as DiscountRate, and the account reference is sent only on
        /// add.
        /// </summary>
        private static void AddDiscountElements(XmlDocument doc, XmlElement itemAdd, QbItem item, bool mod = false)
        {
            itemAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ItemDesc", item.Description));
            itemAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "DiscountRate", item.Rate.ToString(CultureInfo.InvariantCulture)));
            if (!mod)
            {
                XmlElement accountRef = doc.CreateElement("AccountRef");
                accountRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.AccountRef));
                itemAdd.AppendChild(accountRef);
            }
        }

        /// <summary>Helper: appends PrefVendorRef block when item has a pre-resolved vendor ListID.</summary>
        private static void AppendPrefVendorRef(XmlDocument doc, XmlElement parent, QbItem item)
        {
            // A null or empty vendor ListID leaves the parent unchanged, so callers can call this
            // without checking first.
            if (string.IsNullOrEmpty(item.PrefVendorListId)) return;
            XmlElement vendorRef = doc.CreateElement("PrefVendorRef");
            vendorRef.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", item.PrefVendorListId));
            parent.AppendChild(vendorRef);
        }
    }
}
