using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Interop.QBXMLRP2Lib;

namespace MelreTor.Data.Services
{
    /// <summary>
    /// QuickBooks service methods using QBXML
    /// </summary>
    public static class QuickBooksService
    {
        /// <summary>
        /// Creates IncludeRetElement XML fragment to be added to existing XML doc.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="include"></param>
        /// <returns></returns>
        public static XmlElement IncludeRetElement(XmlDocument doc, string include)
        {
            XmlElement el = doc.CreateElement("IncludeRetElement");
            el.InnerText = include;
            return el;
        }

        /// <summary>
        /// Generate query XML string WITH additional filter
        /// </summary>
        /// <param name="elementName"></param>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <param name="additionalElements"></param>
        /// <returns></returns>
        public static string GetQuickBooksQueryXmlString(string elementName, string field, string value, List<object> additionalElements)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            // This processing instruction tells the processor which qbXML version to parse
            // against. Without it, the request is rejected.
            doc.AppendChild(doc.CreateProcessingInstruction("qbxml", Constants.QBXML_VERSION_STRING));

            XmlElement qbxmlElement = doc.CreateElement("QBXML");
            doc.AppendChild(qbxmlElement);

            XmlElement qbxmlMsgsRqElement = doc.CreateElement("QBXMLMsgsRq");
            qbxmlElement.AppendChild(qbxmlMsgsRqElement);
            // With stopOnError, the processor stops at the first failing request in the message,
            // not skipping it and going on.
            qbxmlMsgsRqElement.SetAttribute("onError", "stopOnError");

            // The first filter child always comes before any additional filters, so the field
            // passed in is written first in the query.
            XmlElement element = doc.CreateElement(elementName);
            XmlElement fieldElement = doc.CreateElement(field);
            fieldElement.InnerText = value;
            element.AppendChild(fieldElement);

            if (additionalElements != null && additionalElements.Count > 0)
            {
                // Each entry is read late-bound, so it must expose members named field and value.
                // A missing member throws at run time, and the element is still appended to the
                // request.
                foreach (dynamic additional in additionalElements)
                {
                    // The field value becomes the element name. It must be a valid XML name, or
                    // CreateElement throws.
                    XmlElement additionalElem = doc.CreateElement(additional.field);
                    additionalElem.InnerText = additional.value;

                    element.AppendChild(additionalElem);
                }
            }

            qbxmlMsgsRqElement.AppendChild(element);
            // Only one request is sent per message, so requestID is always "1". The reply's status
            // element carries the same ID.
            element.SetAttribute("requestID", "1");

            return doc.OuterXml;
        }

        /// <summary>
        /// Generate query XML string WITHOUT additional filter
        /// </summary>
        /// <param name="elementName"></param>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetQuickBooksQueryXmlString(string elementName, string field, string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            doc.AppendChild(doc.CreateProcessingInstruction("qbxml", Constants.QBXML_VERSION_STRING));

            XmlElement qbxmlElement = doc.CreateElement("QBXML");
            doc.AppendChild(qbxmlElement);

            XmlElement qbxmlMsgsRqElement = doc.CreateElement("QBXMLMsgsRq");
            qbxmlElement.AppendChild(qbxmlMsgsRqElement);
            qbxmlMsgsRqElement.SetAttribute("onError", "stopOnError");

            XmlElement element = doc.CreateElement(elementName);
            XmlElement fieldElement = doc.CreateElement(field);
            fieldElement.InnerText = value;
            element.AppendChild(fieldElement);

            qbxmlMsgsRqElement.AppendChild(element);
            element.SetAttribute("requestID", "1");

            return doc.OuterXml;
        }

        /// <summary>
        /// Generates generic query string when no specific search criteria provided
        /// </summary>
        /// <param name="elementName"></param>
        /// <returns></returns>
        public static string GetQuickBooksQueryXmlString(string elementName)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            doc.AppendChild(doc.CreateProcessingInstruction("qbxml", Constants.QBXML_VERSION_STRING));

            XmlElement qbxmlElement = doc.CreateElement("QBXML");
            doc.AppendChild(qbxmlElement);

            XmlElement qbxmlMsgsRqElement = doc.CreateElement("QBXMLMsgsRq");
            qbxmlElement.AppendChild(qbxmlMsgsRqElement);
            qbxmlMsgsRqElement.SetAttribute("onError", "stopOnError");

            XmlElement element = doc.CreateElement(elementName);

            qbxmlMsgsRqElement.AppendChild(element);
            element.SetAttribute("requestID", "1");

            return doc.OuterXml;
        }

        /// <summary>
        /// Generates QuickBooks query XML string based on the specified element name and field name with a fully qualified type
        /// </summary>
        /// <param name="elementName"></param>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public static string GetQuickBooksQueryXmlStringWithFullName(string elementName, string fullName)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            doc.AppendChild(doc.CreateProcessingInstruction("qbxml", Constants.QBXML_VERSION_STRING));

            XmlElement qbxmlElement = doc.CreateElement("QBXML");
            doc.AppendChild(qbxmlElement);

            XmlElement qbxmlMsgsRqElement = doc.CreateElement("QBXMLMsgsRq");
            qbxmlElement.AppendChild(qbxmlMsgsRqElement);
            qbxmlMsgsRqElement.SetAttribute("onError", "stopOnError");

            XmlElement element = doc.CreateElement(elementName);
            XmlElement fieldElement = doc.CreateElement("FullName");
            fieldElement.InnerText = fullName;
            element.AppendChild(fieldElement);

            qbxmlMsgsRqElement.AppendChild(element);
            element.SetAttribute("requestID", "1");

            return doc.OuterXml;
        }

        /// <summary>
        /// Setup XML document with the request envelope for the given qbXML version
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="maxVer"></param>
        /// <returns></returns>
        public static XmlElement BuildRequestEnvelope(XmlDocument doc, string maxVer)
        {
            // xml processing instructions
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "ISO-8859-1", null));
            // Unlike the query builders, the version comes from the caller and the declaration
            // names ISO-8859-1. The caller must pass only the version number, e.g. "13.0" gives
            // version="13.0".
            doc.AppendChild(doc.CreateProcessingInstruction("qbxml", "version=\"" + maxVer + "\""));

            // Create outer envelope
            XmlElement outer = doc.CreateElement("QBXML");
            doc.AppendChild(outer);

            // Create QBXML message request sub-envelope
            XmlElement inner = doc.CreateElement("QBXMLMsgsRq");
            outer.AppendChild(inner);
            inner.SetAttribute("onError", "stopOnError");

            // The inner QBXMLMsgsRq element is returned, not the root, so callers add their
            // request elements directly to it.
            return inner;
        }

        /// <summary>
        /// Send XML request to QuickBooks and receive the response, either through the given
        /// connection context or through a new request processor session
        /// </summary>
        /// <param name="xmlString"></param>
        /// <returns></returns>
        public static string GetQuickBooksResponseString(string xmlString, QBConnectionContext context = null)
        {
            if (context != null)
            {
                try
                {
                    // Failures come back as a string starting with "Error: " and are not thrown.
                    // Callers must check for that prefix before parsing the reply as XML.
                    return context.ProcessRequest(xmlString);
                }
                catch (Exception ex)
                {
                    return "Error: " + ex.Message;
                }
            }
            else
            {
                // create processor and response to null
                RequestProcessor2 rp = null;
                string ticket = null;
                string response = null;
                try // establish connection with QuickBooks and get response
                {
                    // With no context, each call opens a connection, begins a session, sends one
                    // request and closes everything again.
                    rp = new RequestProcessor2Class();
                    rp.OpenConnection("", "Dispatch Desk");
                    // Passing an empty file name together with qbFileOpenDoNotCare uses whichever
                    // company file is already open.
                    ticket = rp.BeginSession("", QBFileMode.qbFileOpenDoNotCare);
                    response = rp.ProcessRequest(ticket, xmlString);
                }
                catch (Exception ex)
                {
                    // Returning from the catch block still runs the finally block, so the session
                    // and connection are closed on error too.
                    return "Error: " + ex.Message;
                }
                finally
                {
                    // The session ends before the connection closes. The ticket is non-null only
                    // if BeginSession succeeded, so a failed open skips EndSession.
                    if (ticket != null)
                        rp.EndSession(ticket);
                    if (rp != null)
                        rp.CloseConnection();
                }

                return response;
            }
        }

        /// <summary>
        /// Make cached request
        /// </summary>
        /// <param name="xmlString"></param>
        /// <param name="rp"></param>
        /// <param name="ticket"></param>
        /// <returns></returns>
        public static string GetQuickBooksResponseStringWithProcessor(string xmlString, RequestProcessor2 rp, string ticket)
        {
            string response = null;
            try // get response using the open session
            {
                // The caller owns rp and ticket. This method never opens or ends a session, so one
                // session can serve many requests.
                response = rp.ProcessRequest(ticket, xmlString);
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Gets a QB formatted date string from a regular .NET date time
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string GetDateString(DateTime dt)
        {
            // The fixed yyyy-MM-dd pattern gives the date in ISO form, e.g. 5 March 2024 becomes
            // "2024-03-05". Any time of day is dropped.
            return dt.ToString("yyyy-MM-dd");
        }

        #region Safe Query Helpers

        /// <summary>
        /// Gets the child node of the node
        /// </summary>
        public static XmlNode GetNode(XmlNode node, string nodeName)
            => node.SelectSingleNode(nodeName);

        /// <summary>
        /// Safely gets the sub node text
        /// </summary>
        public static string GetNodeText(XmlNode node, string nodeName)
        {
            XmlNode subNode = node.SelectSingleNode(nodeName);
            // Returns null when the child is absent, so an absent node and an empty one can be
            // told apart.
            return subNode?.InnerText;
        }

        /// <summary>
        /// Safely gets a nested node's text
        /// </summary>
        public static string GetNodeText(XmlNode node, string nodeName1, string nodeName2)
        {
            XmlNode nested = node.SelectSingleNode(nodeName1);
            if (nested == null) return null;
            return GetNodeText(nested, nodeName2);
        }

        /// <summary>
        /// Gets a boolean from a node NOTE: "true" is the only valid value; a missing node is false
        /// </summary>
        public static bool GetNodeBool(XmlNode node, string nodeName)
            => GetNodeText(node, nodeName) == "true";

        /// <summary>
        /// Gets a decimal from a node (returns 0 on null/empty)
        /// </summary>
        public static decimal GetNodeDecimal(XmlNode node, string nodeName)
        {
            string text = GetNodeText(node, nodeName);
            // Missing or empty text gives 0, but text that is present and not a number still
            // throws FormatException. QuickBooks writes numbers with a dot, whatever the culture.
            if (!string.IsNullOrEmpty(text))
                return decimal.Parse(text, CultureInfo.InvariantCulture);
            return 0.0M;
        }

        /// <summary>
        /// Gets a decimal from a nested node
        /// </summary>
        public static decimal GetNodeDecimal(XmlNode node, string nodeName1, string nodeName2)
        {
            string text = GetNodeText(node, nodeName1, nodeName2);
            if (!string.IsNullOrEmpty(text))
                return decimal.Parse(text, CultureInfo.InvariantCulture);
            return 0.0M;
        }

        /// <summary>
        /// Gets an integer from a node
        /// </summary>
        public static int GetNodeInteger(XmlNode node, string nodeName)
        {
            string text = GetNodeText(node, nodeName);
            // As with decimals, an absent value gives 0 and text that cannot be parsed throws. A
            // value outside the int range throws OverflowException.
            if (!string.IsNullOrEmpty(text))
                return int.Parse(text);
            return 0;
        }

        /// <summary>
        /// Gets an integer from a nested node
        /// </summary>
        public static int GetNodeInteger(XmlNode node, string nodeName1, string nodeName2)
        {
            string text = GetNodeText(node, nodeName1, nodeName2);
            if (!string.IsNullOrEmpty(text))
                return int.Parse(text);
            return 0;
        }

        /// <summary>
        /// Determines if the item is active from the list node
        /// </summary>
        public static bool NodeIsActive(XmlNode node)
            => GetNodeBool(node, "IsActive");

        /// <summary>
        /// Checks to see if a property exists
        /// </summary>
        public static bool PropertyExists(dynamic obj, string name)
        {
            try
            {
                // Any failure of the dynamic indexer, such as a missing key or a type with no
                // indexer, is caught and treated as "does not exist". A present key whose value is
                // null also returns false.
                return obj[name] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Processing for QuickBooksManager Data Operations

        #region XML element building helpers

        /// <summary>
        /// Makes easy elements for additional contact references
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tagName"></param>
        /// <param name="tagVal"></param>
        /// <returns></returns>
        public static XmlElement MakeSimpleElem(XmlDocument doc, string tagName, string tagVal)
        {
            XmlElement el = doc.CreateElement(tagName);
            el.InnerText = tagVal;
            return el;
        }

        /// <summary>
        /// Makes additional contact references
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="ContactName"></param>
        /// <param name="ContactValue"></param>
        /// <returns></returns>
        public static XmlElement MakeAdditionalContactElement(XmlDocument doc, string ContactName, string ContactValue)
        {
            XmlElement contactRef = doc.CreateElement("AdditionalContactRef");
            contactRef.AppendChild(MakeSimpleElem(doc, "ContactName", ContactName));
            contactRef.AppendChild(MakeSimpleElem(doc, "ContactValue", ContactValue));

            return contactRef;
        }

        /// <summary>
        /// Processes a QBD XML response
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="tagName"></param>
        /// <returns></returns>
        public static string[] ProcessQBDResponse(string xml, string tagName)
        {
            // The array order is fixed: [0] is statusCode, [1] is statusSeverity, [2] is
            // statusMessage.
            string[] status = new string[3];
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);

                // Only the first element with the tag is read. A missing tag or attribute throws,
                // and the method then returns null, not a partial array.
                XmlAttributeCollection attrCol = doc.GetElementsByTagName(tagName).Item(0).Attributes;
                XmlNode statusCodeAttr = attrCol.GetNamedItem("statusCode");
                status[0] = Convert.ToString(statusCodeAttr.Value);

                XmlNode statusSeveAttr = attrCol.GetNamedItem("statusSeverity");
                status[1] = Convert.ToString(statusSeveAttr.Value);

                XmlNode statusMsgAttr = attrCol.GetNamedItem("statusMessage");
                status[2] = Convert.ToString(statusMsgAttr.Value);
            }
            catch (Exception)
            {
                // Callers must null-check the result. Invalid XML, such as an "Error: ..." string,
                // also ends up here.
                status = null;
            }

            return status;
        }

        #endregion

        #region Open Quickbooks Transaction

        /// <summary>
        /// Open quickbooks transaction based on an ID and transaction type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string OpenQuickbooksTransaction(string type, string id)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            doc.AppendChild(doc.CreateProcessingInstruction("qbxml", Constants.QBXML_VERSION_STRING));

            XmlElement qbXML = doc.CreateElement("QBXML");
            doc.AppendChild(qbXML);

            XmlElement qbXMLMsgsRq = doc.CreateElement("QBXMLMsgsRq");
            qbXML.AppendChild(qbXMLMsgsRq);
            qbXMLMsgsRq.SetAttribute("onError", "stopOnError");

            XmlElement txnDisplayModRq = doc.CreateElement("TxnDisplayModRq");

            XmlElement txnType = MakeSimpleElem(doc, "TxnDisplayModType", type);
            txnDisplayModRq.AppendChild(txnType);

            XmlElement txnId = MakeSimpleElem(doc, "TxnID", id);
            txnDisplayModRq.AppendChild(txnId);

            // The request element is appended before requestID is set. Setting the attribute after
            // the append gives the same result.
            qbXMLMsgsRq.AppendChild(txnDisplayModRq);
            txnDisplayModRq.SetAttribute("requestID", "1");

            // This always opens a new session, since no context is passed. The returned string may
            // be an "Error: " message.
            return GetQuickBooksResponseString(doc.OuterXml);
        }

        #endregion

        #endregion
    }
}
