/*
 * Creates payment terms in QuickBooks and looks up existing ones. Create picks standard or
 * date-driven terms from the TermsType text, builds the matching add request, sends it over the
 * default connection and returns the new ListID read from the reply. FindListIDByName maps a terms
 * name to its ListID through a standard terms query. GetEditSequenceByListID reads the current
 * EditSequence for a ListID through a terms query that may use a given connection context. Both
 * add requests are set to stop on error, and the discount percent is written with four decimals.
 */
using System;
using System.Globalization;
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services
{
    public class TermsService
    {
        /// <summary>
        /// Find ListID for Payment Terms by name
        /// </summary>
        public static string FindListIDByName(string termsFullName)
        {
            // Only a standard terms query is sent, matched on the full name, so the result is the
            // ListID of standard terms with that name.
            string requestXML = QuickBooksService.GetQuickBooksQueryXmlStringWithFullName("StandardTermsQueryRq", termsFullName);
            string responseStr = QuickBooksService.GetQuickBooksResponseString(requestXML);

            // No response, or a non-zero status, which includes no match, returns null.
            if (QuickBooksService.ProcessQBDResponse(responseStr, "StandardTermsQueryRs")?[0] != "0")
            {
                return null;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseStr);
            XmlNodeList nodeList = xmlDoc.GetElementsByTagName("StandardTermsQueryRs");
            // The first child of the first query response node is taken as the matched record, and
            // its ListID is returned.
            return QuickBooksService.GetNodeText(nodeList[0].FirstChild, "ListID");
        }

        public static string GetEditSequenceByListID(string listID, QBConnectionContext context = null)
        {
            // Returns null on a non-zero status or when no query response node exists, and throws
            // when ProcessQBDResponse yields no result; context may be null and is passed on
            // unchanged.
            string xmlRequest = QuickBooksService.GetQuickBooksQueryXmlString("TermsQueryRq", "ListID", listID);

            string responseStr = QuickBooksService.GetQuickBooksResponseString(xmlRequest, context);

            // Handle null response
            string[] responseData = QuickBooksService.ProcessQBDResponse(responseStr, "TermsQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            if (!responseData[0].Equals("0"))
                return null;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseStr);

            XmlNodeList nodeList = xmlDoc.GetElementsByTagName("TermsQueryRs");
            if (nodeList.Count > 0)
            {
                XmlNode termsRet = nodeList[0].FirstChild;
                return QuickBooksService.GetNodeText(termsRet, "EditSequence");
            }

            return null;
        }

        public static string Create(Terms paymentTerms)
        {
            // Determine which type of terms to create
            switch (paymentTerms.TermsType.ToLower())
            {
                case "standard":
                    return CreateStandardTerms(paymentTerms);

                case "date_driven":
                    return CreateDateDrivenTerms(paymentTerms);

                // Any other TermsType returns null without sending a request, so a caller gets
                // null both here and when a reply carries no ListID.
                default:
                    // Invalid terms type
                    return null;
            }
        }

        public static string CreateStandardTerms(Terms paymentTerms)
        {
            // No context is taken, so the request goes over the default connection. Errors are
            // thrown with an Error creating Terms: prefix, whether the reply starts with Error: or
            // the processed response's second element reads Error. A reply starting with neither
            // Error: nor < returns null.
            string requestXML = BuildStandardTermsAddRqXML(paymentTerms);
            string responseStr = QuickBooksService.GetQuickBooksResponseString(requestXML);

            if (responseStr.StartsWith("Error:"))
            {
                throw new Exception("Error creating Terms: " + responseStr);
            }

            if (responseStr.StartsWith("<"))
            {
                string[] responseData = QuickBooksService.ProcessQBDResponse(responseStr, "StandardTermsAddRs");

                if (responseData[1].Equals("Error"))
                {
                    throw new Exception("Error creating Terms: " + responseData[2]);
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseStr);

                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("StandardTermsAddRs");
                if (nodeList.Count > 0)
                {
                    XmlNode node = nodeList[0].FirstChild;
                    return QuickBooksService.GetNodeText(node, "ListID");
                }
            }

            return null;
        }

        public static string CreateDateDrivenTerms(Terms paymentTerms)
        {
            // Same steps as CreateStandardTerms, reading the DateDrivenTermsAddRs node for the new
            // ListID.
            string requestXML = BuildDateDrivenTermsAddRqXML(paymentTerms);
            string responseStr = QuickBooksService.GetQuickBooksResponseString(requestXML);

            if (responseStr.StartsWith("Error:"))
            {
                throw new Exception("Error creating Terms: " + responseStr);
            }

            if (responseStr.StartsWith("<"))
            {
                string[] responseData = QuickBooksService.ProcessQBDResponse(responseStr, "DateDrivenTermsAddRs");

                if (responseData[1].Equals("Error"))
                {
                    throw new Exception("Error creating Terms: " + responseData[2]);
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseStr);

                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("DateDrivenTermsAddRs");
                if (nodeList.Count > 0)
                {
                    XmlNode node = nodeList[0].FirstChild;
                    return QuickBooksService.GetNodeText(node, "ListID");
                }
            }

            return null;
        }

        public static string BuildStandardTermsAddRqXML(Terms paymentTerms)
        {
            // Create the Xml document
            XmlDocument inputXMLDoc = new XmlDocument();

            XmlElement qbXML = QuickBooksService.BuildRequestEnvelope(inputXMLDoc, Constants.QBXML_VERSION);
            qbXML.SetAttribute("onError", "stopOnError");

            // Create the main request aggregates
            XmlElement standardTermsAddRq = inputXMLDoc.CreateElement("StandardTermsAddRq");
            qbXML.AppendChild(standardTermsAddRq);

            XmlElement standardTermsAdd = inputXMLDoc.CreateElement("StandardTermsAdd");
            standardTermsAddRq.AppendChild(standardTermsAdd);

            // Name, IsActive, StdDueDays, StdDiscountDays and DiscountPct are appended in that
            // order, which qbXML requires.
            standardTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "Name", paymentTerms.Name));
            // IsActive is written as 1 here, while the sales tax requests write true.
            standardTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "IsActive", "1"));
            standardTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "StdDueDays", paymentTerms.TermsDueDays.ToString()));
            standardTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "StdDiscountDays", paymentTerms.TermsDiscountDays.ToString()));
            // DiscountPct is written as given, not multiplied by 100 like the sales tax rate, so 2
            // becomes 2.0000, with the invariant culture keeping the dot.
            standardTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "DiscountPct", paymentTerms.TermsDiscountPercent.ToString("0.0000", CultureInfo.InvariantCulture)));

            standardTermsAddRq.SetAttribute("requestID", "99");

            // Convert the XmlDocument to XML and return
            return inputXMLDoc.OuterXml;
        }

        public static string BuildDateDrivenTermsAddRqXML(Terms paymentTerms)
        {
            // Create the Xml document
            XmlDocument inputXMLDoc = new XmlDocument();

            XmlElement qbXML = QuickBooksService.BuildRequestEnvelope(inputXMLDoc, Constants.QBXML_VERSION);
            qbXML.SetAttribute("onError", "stopOnError");

            // Create the main request aggregates
            XmlElement dateDrivenTermsAddRq = inputXMLDoc.CreateElement("DateDrivenTermsAddRq");
            qbXML.AppendChild(dateDrivenTermsAddRq);

            XmlElement dateDrivenTermsAdd = inputXMLDoc.CreateElement("DateDrivenTermsAdd");
            dateDrivenTermsAddRq.AppendChild(dateDrivenTermsAdd);

            dateDrivenTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "Name", paymentTerms.Name));
            dateDrivenTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "IsActive", "1"));

            // DayOfMonthDue, DueNextMonthDays and DiscountDayOfMonth take the place of the
            // standard day counts, and DiscountPct below is formatted as in the standard request.
            dateDrivenTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "DayOfMonthDue", paymentTerms.TermsDayOfMonthDue.ToString()));
            dateDrivenTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "DueNextMonthDays", paymentTerms.TermsDueNextMonthDays.ToString()));
            dateDrivenTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "DiscountDayOfMonth", paymentTerms.TermsDiscountDayOfMonth.ToString()));
            dateDrivenTermsAdd.AppendChild(QuickBooksService.MakeSimpleElem(inputXMLDoc, "DiscountPct", paymentTerms.TermsDiscountPercent.ToString("0.0000", CultureInfo.InvariantCulture)));

            dateDrivenTermsAddRq.SetAttribute("requestID", "99");

            // Convert the XmlDocument to XML and return
            return inputXMLDoc.OuterXml;
        }
    }
}
