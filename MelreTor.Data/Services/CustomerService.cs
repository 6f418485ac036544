/*
 * Reads, creates and updates QuickBooks customer records by building qbXML requests, sending them
 * through QuickBooksService or a caller-supplied QBConnectionContext, and parsing the XML replies.
 * The bulk read opens one connection and one session, then pages through customers with a qbXML
 * iterator, adding every page to a single shared list until QuickBooks reports nothing remaining.
 * The single-record lookups use ListID or full name and return null whenever the reply's status is
 * not "0". Writes go through BuildCustomerAddRqXML or BuildCustomerModRqXML. A modify request
 * first queries the customer's existing ship-to addresses so that a ship address already on file
 * is not sent again. UpdateWithRetries re-reads the EditSequence and tries again only when the
 * failure message reports that another user changed the record.
 */
using MelreTor.Data.Classes;
using Interop.QBXMLRP2Lib;
using System.Xml;

namespace MelreTor.Data.Services
{
    public class CustomerService
    {
        /// <summary>
        /// Returns true when a non-success status message says QuickBooks found nothing, so
        /// GetCustomersRecursive can end quietly instead of throwing. The match is a
        /// case-insensitive substring test. A null, empty or whitespace message returns false.
        /// </summary>
        private static bool IsQuickBooksEmptyQueryMessage(string? statusMessage)
        {
            if (string.IsNullOrWhiteSpace(statusMessage))
                return false;

            return statusMessage.Contains("did not find a matching object", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Normalizes a caller's FromModifiedDate before it goes into the query. A null, empty or
        /// whitespace value is returned unchanged. A value that parses under the invariant culture
        /// is rewritten as year-month-day, a literal T, then hours:minutes:seconds, with no zone
        /// offset; AssumeLocal treats an input with no zone as local time. A value that does not
        /// parse is passed on trimmed, so QuickBooks decides whether it accepts it.
        /// </summary>
        private static string FormatFromModifiedDateForQuickBooks(string fromModifiedDate)
        {
            if (string.IsNullOrWhiteSpace(fromModifiedDate))
                return fromModifiedDate;

            if (DateTime.TryParse(
                    fromModifiedDate.Trim(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out var parsed))
            {
                return parsed.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }

            return fromModifiedDate.Trim();
        }

        private static void LogCustomerQueryDebug(string request, string response, XmlDocument outputXMLDoc, string? fromModifiedDate, string? iteratorId)
        {
            XmlNodeList outputXMLNodeList = outputXMLDoc.GetElementsByTagName("CustomerQueryRs");

            if (outputXMLNodeList == null || outputXMLNodeList.Count == 0)
            {
                return;
            }

            XmlNode rsNode = outputXMLNodeList.Item(0);

            if (rsNode.Attributes != null)
            {
                foreach (XmlAttribute _ in rsNode.Attributes)
                {
                    // no-op debug attribute pass
                }
            }

            var outerCount = 0;
            foreach (XmlNode node in rsNode.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    outerCount++;
                }
            }

        }

        /// <summary>
        /// Returns every customer (or, with fromModifiedDate, only those modified since then) in
        /// pages of chunkSize. One request processor and one session ticket are shared by all the
        /// recursive page requests. The finally block ends the session before closing the
        /// connection, and it runs whether the paging finishes or a page throws, so the exception
        /// still reaches the caller.
        /// </summary>
        public static List<Customer> GetCustomersWithIterator(int chunkSize, string? fromModifiedDate = null)
        {
            RequestProcessor2? rp = null;
            string? ticket = null;
            var returnList = new List<Customer>();

            try
            {
                rp = new RequestProcessor2Class();
                rp.OpenConnection("", "Smart Service CLOUD");
                ticket = rp.BeginSession("", QBFileMode.qbFileOpenDoNotCare);

                // Starts paging with a null iterator ID, which makes the first request an iterator
                // Start and later ones Continue.
                GetCustomersRecursive(returnList, null, chunkSize, rp, ticket, fromModifiedDate);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The session is ended only if BeginSession returned a ticket. It must end before
                // the connection closes.
                if (ticket != null)
                    rp.EndSession(ticket);
                if (rp != null)
                    rp.CloseConnection();
            }

            // The list holds all pages collected up to the point where paging stopped: a final
            // page, a missing iterator attribute or an empty-result status.
            return returnList;
        }

        /// <summary>
        /// Fetches one page, appends its customers to returnList and recurses while customers
        /// remain. For example, with chunkSize 100 and 250 matching customers, the first call
        /// reports 150 remaining, the second 50 and the third 0. That makes three calls in all, and
        /// the list ends with 250 entries. The recursion depth equals the number of pages.
        /// </summary>
        private static void GetCustomersRecursive(List<Customer> returnList, string? iteratorId, int chunkSize, RequestProcessor2 rp, string ticket, string? fromModifiedDate = null)
        {
            // A null or empty iterator ID means this is the first page. That page sends iterator
            // Start and carries the FromModifiedDate filter; later pages send Continue with the ID
            // from the previous reply.
            bool isNewIteration = string.IsNullOrEmpty(iteratorId);
            string request = GetQuickBooksCompleteQueryXmlString(true, iteratorId, chunkSize, !isNewIteration, fromModifiedDate);
            string response = QuickBooksService.GetQuickBooksResponseStringWithProcessor(request, rp, ticket);

            XmlDocument outputXMLDoc = new XmlDocument();
            // LoadXml throws if the reply is not well-formed XML, and that exception leaves the
            // whole bulk read.
            outputXMLDoc.LoadXml(response);

            LogCustomerQueryDebug(request, response, outputXMLDoc, fromModifiedDate, iteratorId);

            XmlNodeList outputXMLNodeList = outputXMLDoc.GetElementsByTagName("CustomerQueryRs");

            // A reply with no CustomerQueryRs element adds nothing and stops the paging.
            if (outputXMLNodeList == null || outputXMLNodeList.Count == 0)
            {
                return;
            }

            XmlNode rsNode = outputXMLNodeList.Item(0);
            // A missing statusCode attribute counts as success. Any value other than "0" goes
            // through the error branch below.
            var statusCode = rsNode.Attributes?["statusCode"]?.Value;
            var statusMessage = rsNode.Attributes?["statusMessage"]?.Value ?? "";

            if (statusCode != null && !statusCode.Equals("0"))
            {
                // QuickBooks reports an empty result as a non-zero status. That case ends paging
                // without an error and keeps any customers already collected.
                if (IsQuickBooksEmptyQueryMessage(statusMessage))
                {
                    return;
                }

                // Any other failure throws with QuickBooks' own message, or with a generic one
                // when the message is blank.
                throw new Exception(
                    string.IsNullOrWhiteSpace(statusMessage)
                        ? "QuickBooks customer query failed."
                        : statusMessage);
            }

            XmlAttribute? iteratorIdAttribute = rsNode.Attributes?["iteratorID"];
            XmlAttribute? remainingCountAttribute = rsNode.Attributes?["iteratorRemainingCount"];
            string? nextIteratorId;

            // Each element child of the response is parsed as a customer. Nodes for which
            // ParseNode returns null are skipped, so the list can be shorter than the page size.
            foreach (XmlNode node in rsNode.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    Customer? customer = Customer.ParseNode(node);
                    if (customer != null)
                    {
                        returnList.Add(customer);
                    }
                }
            }

            // Only try to continue iteration if we have iterator attributes
            if (iteratorIdAttribute == null || remainingCountAttribute == null)
            {
                // No iterator attributes means we've reached the end
                return;
            }

            // int.Parse throws if the remaining-count attribute is not an integer.
            int remainingCount = int.Parse(remainingCountAttribute.Value);

            if (remainingCount <= 0)
            {
                // We've reached the end.
                return;
            }

            // The next request must carry the ID from this reply, so paging continues the same
            // iterator on QuickBooks' side.
            nextIteratorId = iteratorIdAttribute.Value;

            // There are more results.  Make a recursive call
            GetCustomersRecursive(returnList, nextIteratorId, chunkSize, rp, ticket, fromModifiedDate);
        }

        /// <summary>
        /// Builds a complete CustomerQueryRq document: an XML declaration, the qbxml processing
        /// instruction with the configured version, and QBXML/QBXMLMsgsRq with stopOnError. With
        /// useIterator false, no iterator attribute and no MaxReturned are written.
        /// fromModifiedDate is used only when continueIterator is false. For example, (true, null,
        /// 100, false, date) yields iterator="Start", MaxReturned 100 and a FromModifiedDate.
        /// (true, id, 100, true, date) yields iterator="Continue", iteratorID=id, MaxReturned 100
        /// and no date.
        /// </summary>
        public static string GetQuickBooksCompleteQueryXmlString(bool useIterator, string? iteratorId, int chunkSize, bool continueIterator, string? fromModifiedDate = null)
        {
            XmlDocument xmlDocument = new XmlDocument();

            XmlDeclaration xmldecl;
            xmldecl = xmlDocument.CreateXmlDeclaration("1.0", null, null);
            xmlDocument.AppendChild(xmldecl);
            // The processing instruction must come before the root QBXML element, so it is
            // appended first.
            XmlProcessingInstruction xpi = xmlDocument.CreateProcessingInstruction("qbxml", Constants.QBXML_VERSION_STRING);
            xmlDocument.AppendChild(xpi);

            XmlElement qbXML = xmlDocument.CreateElement("QBXML");
            xmlDocument.AppendChild(qbXML);

            XmlElement qbXMLMsgsRq = xmlDocument.CreateElement("QBXMLMsgsRq");
            qbXML.AppendChild(qbXMLMsgsRq);
            qbXMLMsgsRq.SetAttribute("onError", "stopOnError");

            XmlElement CustomerQueryRq = xmlDocument.CreateElement("CustomerQueryRq");
            qbXMLMsgsRq.AppendChild(CustomerQueryRq);
            CustomerQueryRq.SetAttribute("requestID", "1");

            if (useIterator)
            {
                if (!continueIterator)
                {
                    CustomerQueryRq.SetAttribute("iterator", "Start");
                }
                else
                {
                    CustomerQueryRq.SetAttribute("iterator", "Continue");
                }

                // The first page has no ID yet, so the attribute is added only when one is given.
                if (iteratorId != null)
                {
                    CustomerQueryRq.SetAttribute("iteratorID", iteratorId);
                }
                // qbXML checks child order, so MaxReturned goes first, then FromModifiedDate, then
                // the IncludeRetElement entries appended below.
                XmlElement MaxReturned = xmlDocument.CreateElement("MaxReturned");
                MaxReturned.InnerText = $"{chunkSize}";
                CustomerQueryRq.AppendChild(MaxReturned);
            }

            // The date filter belongs only to the Start request. A Continue request that repeats a
            // filter would not match the iterator's original query.
            var isOuterRequest = !continueIterator;

            if (isOuterRequest && !string.IsNullOrWhiteSpace(fromModifiedDate))
            {
                XmlElement FromModifiedDate = xmlDocument.CreateElement("FromModifiedDate");
                FromModifiedDate.InnerText = FormatFromModifiedDateForQuickBooks(fromModifiedDate);
                CustomerQueryRq.AppendChild(FromModifiedDate);
            }

            // Each name becomes an IncludeRetElement, which limits the fields in each returned
            // customer to this list.
            var includeElements = new List<string>()
            {
                "ListID",
                "TimeCreated",
                "TimeModified",
                "EditSequence",
                "Name",
                "FullName",
                "IsActive",
                "ClassRef",
                "ParentRef",
                "Sublevel",
                "CompanyName",
                "Salutation",
                "FirstName",
                "MiddleName",
                "LastName",
                "BillAddress",
                "ShipAddress",
                "Phone",
                "AltPhone",
                "Fax",
                "Email",
                "Contact",
                "AltContact",
                "CustomerTypeRef",
                "TermsRef",
                "SalesRepRef",
                "Balance",
                "TotalBalance",
                "SalesTaxCodeRef",
                "ItemSalesTaxRef",
                "ResaleNumber",
                "AccountNumber",
                "CreditLimit",
                "PreferredPaymentMethodRef",
                "JobStatus",
                "JobStartDate",
                "JobProjectedEndDate",
                "JobEndDate",
                "JobDesc",
                "JobTypeRef",
                "Notes",
                "PriceLevelRef",
                "AdditionalContactRef",

            };


            // The entries are appended in list order, after any filters added above.
            foreach (string element in includeElements)
            {
                CustomerQueryRq.AppendChild(QuickBooksService.IncludeRetElement(xmlDocument, element));
            }

            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Returns the current EditSequence for the customer with the given ListID. That value is
        /// required to modify the record, and UpdateWithRetries calls this method to refresh it. A
        /// null, empty or whitespace ListID returns null without contacting QuickBooks. A null
        /// result from ProcessQBDResponse is treated as QuickBooks not running and throws.
        /// </summary>
        public static string? GetEditSequenceByListID(string listID, QBConnectionContext? context = null)
        {
            if (listID == null || listID.Trim().Length == 0)
            {
                return null;
            }

            string xmlQuery = QuickBooksService.GetQuickBooksQueryXmlString(
                    "CustomerQueryRq",
                    "ListID",
                    listID);

            string response = QuickBooksService.GetQuickBooksResponseString(xmlQuery, context);

            string[] responseTokens = QuickBooksService.ProcessQBDResponse(response, "CustomerQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            // A first token other than "0", such as for a ListID that does not exist, gives null
            // rather than an exception.
            if (!responseTokens[0].Equals("0"))
            {
                return null;
            }

            XmlDocument xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(response);

            XmlNode? rsNode = xmlResponse.GetElementsByTagName("CustomerQueryRs")[0];
            // The first child of CustomerQueryRs is the first returned customer record, and
            // EditSequence is read from it.
            return QuickBooksService.GetNodeText(rsNode.FirstChild, "EditSequence");
        }

        /// <summary>
        /// Same request and status handling as GetEditSequenceByListID, but parses the whole first
        /// returned record into a Customer.
        /// </summary>
        public static Customer? GetCustomerByListId(string listID, QBConnectionContext? context = null)
        {
            if (listID == null || listID.Trim().Length == 0)
            {
                return null;
            }

            string xmlQuery = QuickBooksService.GetQuickBooksQueryXmlString(
                    "CustomerQueryRq",
                    "ListID",
                    listID);

            string response = QuickBooksService.GetQuickBooksResponseString(xmlQuery, context);

            string[] responseTokens = QuickBooksService.ProcessQBDResponse(response, "CustomerQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            if (!responseTokens[0].Equals("0"))
            {
                return null;
            }

            XmlDocument xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(response);

            XmlNode rsNode = xmlResponse.GetElementsByTagName("CustomerQueryRs")[0];
            return Customer.ParseNode(rsNode.FirstChild);
        }

        /// <summary>
        /// Looks a customer up by full name and returns its ListID, or null when the status is not
        /// "0". A null processed response throws, as in the ListID lookups.
        /// </summary>
        public static string? FindListIDByName(string customerFullName, QBConnectionContext? context = null)
        {
            string xmlQuery = QuickBooksService.GetQuickBooksQueryXmlStringWithFullName(
                    "CustomerQueryRq",
                    customerFullName);

            string response = QuickBooksService.GetQuickBooksResponseString(xmlQuery, context);

            string[] responseTokens = QuickBooksService.ProcessQBDResponse(response, "CustomerQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            if (!responseTokens[0].Equals("0"))
            {
                return null;
            }

            XmlDocument xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(response);

            XmlNode rsNode = xmlResponse.GetElementsByTagName("CustomerQueryRs")[0];
            return QuickBooksService.GetNodeText(rsNode.FirstChild, "ListID");
        }

        /// <summary>
        /// Full-name counterpart of GetCustomerByListId: the same status rules, returning the
        /// parsed first record or null.
        /// </summary>
        public static Customer? GetCustomerByName(string customerFullName, QBConnectionContext? context = null)
        {
            string xmlQuery = QuickBooksService.GetQuickBooksQueryXmlStringWithFullName(
                    "CustomerQueryRq",
                    customerFullName);

            string response = QuickBooksService.GetQuickBooksResponseString(xmlQuery, context);

            string[] responseTokens = QuickBooksService.ProcessQBDResponse(response, "CustomerQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            if (!responseTokens[0].Equals("0"))
            {
                return null;
            }

            XmlDocument xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(response);

            XmlNode rsNode = xmlResponse.GetElementsByTagName("CustomerQueryRs")[0];
            return Customer.ParseNode(rsNode.FirstChild);
        }

        /// <summary>
        /// Sends the update without a connection context, so Update falls back to
        /// QuickBooksService's default response path.
        /// </summary>
        public static string? Update(Customer customer, string editSequence)
        {
            return Update(customer, editSequence, null);
        }

        /// <summary>
        /// Tries the update up to retries times. The first attempt uses the EditSequence supplied
        /// by the caller. Each later attempt first re-reads the current EditSequence from
        /// QuickBooks with the same context. With the default of 3, that means at most three Update
        /// calls and two refreshes. Only errors whose message contains the "modified by another
        /// user" text are retried; any other exception is rethrown at once.
        /// </summary>
        public static string? UpdateWithRetries(Customer customer, string editSequence, QBConnectionContext context, int retries = 3)
        {
            string? currentEditSequence = editSequence;
            Exception? lastException = null;

            for (int attempt = 0; attempt < retries; attempt++)
            {
                if (attempt > 0)
                {
                    // The stored EditSequence changes every time the record is saved, so a
                    // conflict can only be retried with the value read fresh from QuickBooks.
                    currentEditSequence = GetEditSequenceByListID(customer.CustomerQbdlistID!, context);
                }

                try
                {
                    return Update(customer, currentEditSequence, context);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    if (!ex.Message.Contains("This list has been modified by another user"))
                    {
                        throw;
                    }
                }
            }

            // Reached only after every attempt failed with the modified-by-another-user error. The
            // last such exception is kept as the inner exception. With retries at 0 or below, the
            // loop does not run and this throws with an empty message suffix.
            throw new Exception($"Customer update failed after {retries} attempts: {lastException?.Message}", lastException);
        }

        /// <summary>
        /// Builds and sends a CustomerModRq and returns the ListID from the reply. The request goes
        /// through the context when one is given; with no context, or when the context returns
        /// null, it goes through QuickBooksService. A reply starting with "Error:" throws. An XML
        /// reply whose second token is "Error" throws with the third token as the message. Any
        /// other non-XML reply returns null.
        /// </summary>
        public static string? Update(Customer customer, string editSequence, QBConnectionContext? context)
        {
            string request = BuildCustomerModRqXML(customer, editSequence);
            string response = context?.ProcessRequest(request) ?? QuickBooksService.GetQuickBooksResponseString(request);

            if (response.StartsWith("Error:"))
            {
                throw new Exception($"Error updating Customer '{customer.Name}' ({customer.CustomerQbdlistID}): {response}");
            }

            if (response.StartsWith('<'))
            {
                string[] responseTokens = QuickBooksService.ProcessQBDResponse(response, "CustomerModRs");

                if (responseTokens[1].Equals("Error"))
                {
                    // UpdateWithRetries matches on this message to decide whether to retry, so the
                    // QuickBooks text must stay in it.
                    throw new Exception($"Error updating Customer '{customer.Name}' ({customer.CustomerQbdlistID}): {responseTokens[2]}");
                }
                else
                {
                    XmlDocument xmlResponse = new XmlDocument();
                    xmlResponse.LoadXml(response);

                    XmlNode? rsNode = xmlResponse.GetElementsByTagName("CustomerModRs")[0];
                    // The ListID comes from the first child of CustomerModRs, the returned
                    // customer record.
                    return QuickBooksService.GetNodeText(rsNode.FirstChild, "ListID");
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the customer through the default QuickBooksService path with no context.
        /// </summary>
        public static string? Create(Customer customer)
        {
            return Create(customer, null);
        }

        /// <summary>
        /// Builds and sends a CustomerAddRq and returns the new record's ListID. It follows the
        /// same rules as Update: an "Error:" prefix or an error token throws, an XML success
        /// returns the ListID, and any other reply returns null.
        /// </summary>
        public static string? Create(Customer customer, QBConnectionContext? context)
        {
            string request = BuildCustomerAddRqXML(customer);
            string response = context?.ProcessRequest(request) ?? QuickBooksService.GetQuickBooksResponseString(request);

            if (response.StartsWith("Error:"))
            {
                throw new Exception("Error creating Customer '" + customer.FullName + "': " + response);
            }

            if (response.StartsWith('<'))
            {
                string[] responseTokens = QuickBooksService.ProcessQBDResponse(response, "CustomerAddRs");

                if (responseTokens[1].Equals("Error"))
                {
                    throw new Exception("Error creating Customer '" + customer.FullName + "': " + responseTokens[2]);
                }
                else
                {
                    XmlDocument xmlResponse = new();
                    xmlResponse.LoadXml(response);

                    XmlNode? rsNode = xmlResponse.GetElementsByTagName("CustomerAddRs")[0];
                    return QuickBooksService.GetNodeText(rsNode.FirstChild, "ListID");
                }
            }

            return null;
        }


        /// <summary>
        /// Builds the CustomerModRq XML for an existing customer. CustomerQbdlistID must be set: it
        /// is both the record key and the key used for the ship-to lookup. The name is not sent,
        /// and IsActive is always set to 1. A ClassRef is written only when the company assigns
        /// classes to names and the customer has a class. Building this request also queries
        /// QuickBooks for ship-to addresses through the default connection.
        /// </summary>
        public static string BuildCustomerModRqXML(Customer customer, string EditSequence)
        {
            QuickBooksPreferences prefs = QuickBooksSettingsService.Instance.GetPreferences();
            XmlDocument xmlDocument = new XmlDocument();

            XmlElement qbxmlMsgsRq = QuickBooksService.BuildRequestEnvelope(xmlDocument, Constants.QBXML_VERSION);
            qbxmlMsgsRq.SetAttribute("onError", "stopOnError");

            //<CustomerModRq >
            XmlElement CustomerModRq = xmlDocument.CreateElement("CustomerModRq");
            qbxmlMsgsRq.AppendChild(CustomerModRq);

            //<CustomerMod >
            XmlElement CustomerMod = xmlDocument.CreateElement("CustomerMod");
            CustomerModRq.AppendChild(CustomerMod);

            //<!--ListID and EditSequence are required for a replacement -->
            CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.CustomerQbdlistID!));
            CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "EditSequence", EditSequence));
            CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "IsActive", "1"));

            // Only the "Names" preference allows a class on the customer record. Under any other
            // setting the class is left off even if the customer has one.
            if (prefs.AccountingPreferences.AssignClassesTo == "Names" && !string.IsNullOrEmpty(customer.ClassListId))
            {
                XmlElement ClassRef = xmlDocument.CreateElement("ClassRef");
                CustomerMod.AppendChild(ClassRef);
                ClassRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.ClassListId));

            }

            if (customer.ParentRef != null)
            {
                XmlElement ParentRef = xmlDocument.CreateElement("ParentRef");
                CustomerMod.AppendChild(ParentRef);
                ParentRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.ParentRef));

            }

            // Longer company names are cut to their first 41 characters, so a 50-character name is
            // sent as its first 41. A null name stays null.
            string? companyName = customer.CompanyName?.Length > 41 ? customer.CompanyName?.Substring(0, 41) : customer.CompanyName;
            CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "CompanyName", companyName));

            // Salutation is always sent as an empty value.
            CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Salutation", ""));
            CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "FirstName", customer.FirstName));
            CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "MiddleName", customer.MiddleName));
            CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "LastName", customer.LastName));


            //<BillAddress > 
            XmlElement BillAddress = xmlDocument.CreateElement("BillAddress");
            CustomerMod.AppendChild(BillAddress);
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr1", customer.BillAddr1));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr2", customer.BillAddr2));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr3", customer.BillAddr3));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr4", customer.BillAddr4));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "City", customer.BillCity));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "State", customer.BillState));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "PostalCode", customer.BillPostalCode));

            // Check if shipping address already exists among the customer's ship-to addresses
            var existingShipAddresses = GetShipToAddresses(customer.CustomerQbdlistID!);
            string shipAddr1 = customer.ShipAddr1 ?? "";
            string shipAddr2 = customer.ShipAddr2 ?? "";
            string shipAddr3 = customer.ShipAddr3 ?? "";
            string shipAddr4 = customer.ShipAddr4 ?? "";
            string shipCity = customer.ShipCity ?? "";
            string shipState = customer.ShipState ?? "";
            string shipPostalCode = customer.ShipPostalCode ?? "";
            // Both sides are normalized the same way: whitespace-separated tokens joined by one
            // space, so blank lines and doubled spaces don't cause a mismatch. For example, "12
            // Main St", "", "Springfield", "IL", "62701" becomes "12 Main St Springfield IL
            // 62701". Both sides join Addr1 to Addr4, City, State and PostalCode.
            string currentShipAddress = string.Join(" ", $"{shipAddr1} {shipAddr2} {shipAddr3} {shipAddr4} {shipCity} {shipState} {shipPostalCode}".Split(' ', StringSplitOptions.RemoveEmptyEntries));
            
            // The match is exact and case-sensitive after normalization. If QuickBooks returns no
            // ship-to addresses, the list is empty, and the ship address is always sent.
            if (!existingShipAddresses.Contains(currentShipAddress))
            {
                //<ShipAddress > 
                XmlElement ShipAddress = xmlDocument.CreateElement("ShipAddress");
                CustomerMod.AppendChild(ShipAddress);
                ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr1", customer.ShipAddr1));
                ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr2", customer.ShipAddr2));
                ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr3", customer.ShipAddr3));
                ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr4", customer.ShipAddr4));
                ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "City", customer.ShipCity));
                ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "State", customer.ShipState));
                ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "PostalCode", customer.ShipPostalCode));

            }

            // Phone, AltPhone, Fax and Email are written only when non-empty. A null or empty
            // value adds no element to the request.
            if (customer.Phone?.Length > 0)
            {
                CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Phone", customer.Phone));
            }

            if (customer.AltPhone?.Length > 0)
            {
                CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "AltPhone", customer.AltPhone));

            }

            if (customer.Fax?.Length > 0)
            {
                CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Fax", customer.Fax));

            }

            if (customer.Email?.Length > 0)
            {
                CustomerMod.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Email", customer.Email));
            }


            //<CustomerTypeRef >
            if (customer.TypeListId != null)
            {
                XmlElement CustomerTypeRef = xmlDocument.CreateElement("CustomerTypeRef");
                CustomerMod.AppendChild(CustomerTypeRef);
                CustomerTypeRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.TypeListId));
            }

            //< ItemSalesTaxRef >
            if (customer.SalesTaxListId != null)
            {
                XmlElement ItemSalesTaxRef = xmlDocument.CreateElement("ItemSalesTaxRef");
                CustomerMod.AppendChild(ItemSalesTaxRef);
                ItemSalesTaxRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.SalesTaxListId));
            }
            // Website and mobile go in as additional-contact entries rather than simple fields,
            // and only when non-empty.
            if (customer.Website?.Length > 0)
            {
                CustomerMod.AppendChild(QuickBooksService.MakeAdditionalContactElement(xmlDocument, "Website", customer.Website));
            }

            if (customer.MobilePhone?.Length > 0)
            {
                CustomerMod.AppendChild(QuickBooksService.MakeAdditionalContactElement(xmlDocument, "Mobile", customer.MobilePhone));
            }

            // The request ID is set after the children; attribute placement does not affect the
            // child order.
            CustomerModRq.SetAttribute("requestID", "99");

            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Builds the CustomerAddRq XML for a new customer. Name must be set. Unlike the modify
        /// request, it always writes both address blocks and the phone, fax and email fields
        /// whatever their values. It includes terms and price level refs when present, but no
        /// additional contacts. Class handling and the 41-character company-name cut follow the
        /// same rules as in BuildCustomerModRqXML.
        /// </summary>
        public static string BuildCustomerAddRqXML(Customer customer)
        {
            QuickBooksPreferences prefs = QuickBooksSettingsService.Instance.GetPreferences();
            XmlDocument xmlDocument = new XmlDocument();

            XmlElement qbxmlMsgsRq = QuickBooksService.BuildRequestEnvelope(xmlDocument, Constants.QBXML_VERSION);
            qbxmlMsgsRq.SetAttribute("onError", "stopOnError");

            XmlElement CustomerAddRq = xmlDocument.CreateElement("CustomerAddRq");
            qbxmlMsgsRq.AppendChild(CustomerAddRq);

            XmlElement CustomerAdd = xmlDocument.CreateElement("CustomerAdd");
            CustomerAddRq.AppendChild(CustomerAdd);

            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Name", customer.Name!));
            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "IsActive", "1"));


            // The same "Names" preference rule as in the modify request decides whether a ClassRef
            // is written.
            if (prefs.AccountingPreferences.AssignClassesTo == "Names" && !string.IsNullOrEmpty(customer.ClassListId))
            {
                XmlElement ClassRef = xmlDocument.CreateElement("ClassRef");
                CustomerAdd.AppendChild(ClassRef);
                ClassRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.ClassListId!));

            }

            if (customer.ParentRef != null)
            {
                XmlElement ParentRef = xmlDocument.CreateElement("ParentRef");
                CustomerAdd.AppendChild(ParentRef);
                ParentRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.ParentRef));

            }

            // Truncated to 41 characters exactly as in the modify request.
            string? companyName = customer.CompanyName?.Length > 41 ? customer.CompanyName?.Substring(0, 41) : customer.CompanyName;
            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "CompanyName", companyName));

            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Salutation", ""));
            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "FirstName", customer.FirstName));
            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "MiddleName", customer.MiddleName));
            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "LastName", customer.LastName));



            //<BillAddress > 
            XmlElement BillAddress = xmlDocument.CreateElement("BillAddress");
            CustomerAdd.AppendChild(BillAddress);
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr1", customer.BillAddr1));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr2", customer.BillAddr2));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr3", customer.BillAddr3));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr4", customer.BillAddr4));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "City", customer.BillCity));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "State", customer.BillState));
            BillAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "PostalCode", customer.BillPostalCode));


            //<ShipAddress > 
            XmlElement ShipAddress = xmlDocument.CreateElement("ShipAddress");
            CustomerAdd.AppendChild(ShipAddress);
            ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr1", customer.ShipAddr1));
            ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr2", customer.ShipAddr2));
            ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr3", customer.ShipAddr3));
            ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Addr4", customer.ShipAddr4));
            ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "City", customer.ShipCity));
            ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "State", customer.ShipState));
            ShipAddress.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "PostalCode", customer.ShipPostalCode));


            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Phone", customer.Phone));
            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "AltPhone", customer.AltPhone));
            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Fax", customer.Fax));
            CustomerAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "Email", customer.Email));


            //<CustomerTypeRef >
            if (customer.TypeListId != null)
            {
                XmlElement CustomerTypeRef = xmlDocument.CreateElement("CustomerTypeRef");
                CustomerAdd.AppendChild(CustomerTypeRef);
                CustomerTypeRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.TypeListId));
            }

            //<TermsRef >
            if (customer.TermsListId != null)
            {
                XmlElement TermsRef = xmlDocument.CreateElement("TermsRef");
                CustomerAdd.AppendChild(TermsRef);
                TermsRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.TermsListId));
            }

            //< ItemSalesTaxRef >
            if (customer.SalesTaxListId != null)
            {
                XmlElement ItemSalesTaxRef = xmlDocument.CreateElement("ItemSalesTaxRef");
                CustomerAdd.AppendChild(ItemSalesTaxRef);
                ItemSalesTaxRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.SalesTaxListId));
            }

            //< PriceLevelRef >
            if (customer.PriceLevelListId != null)
            {
                XmlElement PriceLevelRef = xmlDocument.CreateElement("PriceLevelRef");
                CustomerAdd.AppendChild(PriceLevelRef);
                PriceLevelRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDocument, "ListID", customer.PriceLevelListId));
            }

            CustomerAddRq.SetAttribute("requestID", "99");



            return xmlDocument.OuterXml;
        }

        // Helper method to get existing shipping addresses from QuickBooks
        public static List<string> GetShipToAddresses(string listId)
        {
            var request = new XmlDocument();
            XmlElement qbxmlMsgsRq = QuickBooksService.BuildRequestEnvelope(request, Constants.QBXML_VERSION);
            qbxmlMsgsRq.SetAttribute("onError", "stopOnError");
            
            XmlElement CustomerQueryRq = request.CreateElement("CustomerQueryRq");
            qbxmlMsgsRq.AppendChild(CustomerQueryRq);
            
            CustomerQueryRq.AppendChild(QuickBooksService.MakeSimpleElem(request, "ListID", listId));
            CustomerQueryRq.AppendChild(QuickBooksService.MakeSimpleElem(request, "IncludeRetElement", "ShipToAddress"));

            string response = QuickBooksService.GetQuickBooksResponseString(request.OuterXml);
            var doc = new XmlDocument();
            doc.LoadXml(response);

            var addresses = new List<string>();
            // The descendant search finds ShipToAddress elements at any depth in the reply.
            var shipToNodes = doc.SelectNodes("//ShipToAddress");
            
            if (shipToNodes != null)
            {
                foreach (XmlNode node in shipToNodes)
                {
                    // A missing part becomes an empty string. The split below then drops it, so
                    // absent and blank parts produce the same joined text.
                    string addr1 = node.SelectSingleNode("Addr1")?.InnerText ?? "";
                    string addr2 = node.SelectSingleNode("Addr2")?.InnerText ?? "";
                    string addr3 = node.SelectSingleNode("Addr3")?.InnerText ?? "";
                    string addr4 = node.SelectSingleNode("Addr4")?.InnerText ?? "";
                    string city = node.SelectSingleNode("City")?.InnerText ?? "";
                    string state = node.SelectSingleNode("State")?.InnerText ?? "";
                    string postal = node.SelectSingleNode("PostalCode")?.InnerText ?? "";
                    
                    string combinedAddress = string.Join(" ", $"{addr1} {addr2} {addr3} {addr4} {city} {state} {postal}".Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    addresses.Add(combinedAddress);
                }
            }

            return addresses;
        }

    }
}
