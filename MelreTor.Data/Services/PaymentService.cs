/*
 * Turns a local Payment into a QuickBooks Desktop received-payment transaction and reads payment
 * data back. Create builds a ReceivePaymentAddRq through BuildPaymentAddRqXML, sends it through
 * QuickBooksService and returns the new TxnID. GetEditSequenceByListID queries one payment by
 * TxnID and returns its EditSequence. MerchantResponse is the JSON shape that supplies the
 * payment's reference number. MerchantResponseToDictionary separately parses brace-wrapped
 * key=value text into typed values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services
{
    public class PaymentService
    {
        /// <summary>
        /// Deserialization target for Payment.MerchantResponse. With default System.Text.Json
        /// options, JSON keys must match these lower-case names exactly to bind. Only retref is
        /// read in this file.
        /// </summary>
        public class MerchantResponse
        {
            public string? gsacard { get; set; }
            public string? amount { get; set; }
            public string? resptext { get; set; }
            public string? acctid { get; set; }
            public string? commcard { get; set; }
            public string? cvvresp { get; set; }
            public string? respcode { get; set; }
            public string? batchid { get; set; }
            public string? avsresp { get; set; }
            public string? entrymode { get; set; }
            public string? defaultacct { get; set; }
            public string? merchid { get; set; }
            public string? token { get; set; }
            public string? authcode { get; set; }
            public string? respproc { get; set; }
            public string? bintype { get; set; }
            public string? profileid { get; set; }
            public string? cof { get; set; }
            public string? expiry { get; set; }
            /// <summary>
            /// Becomes the RefNumber of the payment add request, without the 20-character cut
            /// applied to Payment.RefNumber.
            /// </summary>
            public string? retref { get; set; }
            public string? respstat { get; set; }
            public string? account { get; set; }
        }

        /// <summary>
        /// Creates a QuickBooks Desktop Payment Object from Payment
        /// </summary>
        public static string? Create(Payment payment)
        {
            // Get the customer ListID
            string customerQbdListId = payment.Customer!.CustomerQbdlistID!;

            // Build the QBXML request
            string qbxmlRequest = BuildPaymentAddRqXML(payment, customerQbdListId);

            // Execute the QBXML request and get the response
            string qbxmlResponse = QuickBooksService.GetQuickBooksResponseString(qbxmlRequest);

            // Error checking
            if (qbxmlResponse.StartsWith("Error:"))
            {
                // A response starting with "Error:" signals a failure before any qbXML came back,
                // and its text is rethrown unchanged.
                throw new Exception(qbxmlResponse);
            }

            // Process the response
            if (qbxmlResponse.StartsWith('<'))
            {
                // Element 1 is compared with "Error" and element 2 becomes the exception message.
                string[] response = QuickBooksService.ProcessQBDResponse(qbxmlResponse, "ReceivePaymentAddRs")!;
                if (response[1].Equals("Error"))
                {
                    throw new Exception($"Error processing QBXML creating payment {payment.PaymentID}: {response[2]}");
                }

                XmlDocument xmlResponse = new XmlDocument();
                xmlResponse.LoadXml(qbxmlResponse);

                // Get the ReceivePaymentAddRs node
                XmlNodeList receivePaymentAddRsNodes = xmlResponse.GetElementsByTagName("ReceivePaymentAddRs");
                // The first child of the first ReceivePaymentAddRs node is read as the created
                // payment record.
                XmlNode receivePaymentAddRsNode = receivePaymentAddRsNodes[0]!;

                // Parse the TxnID from the response
                return QuickBooksService.GetNodeText(receivePaymentAddRsNode.FirstChild, "TxnID");
            }

            // A response starting with neither "Error:" nor '<' yields null, so callers must
            // expect a missing TxnID.
            return null;
        }

        /// <summary>
        /// Gets the EditSequence for a payment from QuickBooks
        /// </summary>
        /// <param name="listID">The QuickBooks Desktop payment list ID</param>
        /// <returns>The EditSequence string or null if not found</returns>
        public static string? GetEditSequenceByListID(string? listID, QBConnectionContext? context = null)
        {
            // The id is matched against TxnID in the query despite the parameter name. A null id
            // returns before QuickBooks is contacted.
            if (listID == null)
            {
                return null;
            }

            // Build the query request
            string qbxmlRequest = QuickBooksService.GetQuickBooksQueryXmlString("ReceivePaymentQueryRq", "TxnID", listID);

            // Get the response from QuickBooks
            string qbxmlResponse = QuickBooksService.GetQuickBooksResponseString(qbxmlRequest, context);

            // Process the response
            string[] response = QuickBooksService.ProcessQBDResponse(qbxmlResponse, "ReceivePaymentQueryRs") 
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");

            // Check if the query was successful
            if (response[0].Equals("0"))
            {
                // Parse the response
                XmlDocument xmlResponse = new XmlDocument();
                // This is reached only when status element 0 is "0"; the raw text is parsed again
                // to reach the result record.
                xmlResponse.LoadXml(qbxmlResponse);

                // Get the ReceivePaymentQueryRs node
                XmlNodeList receivePaymentQueryRsNodes = xmlResponse.GetElementsByTagName("ReceivePaymentQueryRs");
                // If the query returns several records, only the first child of the first
                // ReceivePaymentQueryRs is used.
                XmlNode receivePaymentQueryRsNode = receivePaymentQueryRsNodes[0]!;

                // Get the EditSequence
                return QuickBooksService.GetNodeText(receivePaymentQueryRsNode.FirstChild, "EditSequence");
            }

            // Return null if no payment found or query failed
            return null;
        }

        /// <summary>
        /// Children are appended to ReceivePaymentAdd in this fixed sequence: CustomerRef,
        /// ARAccountRef, TxnDate, RefNumber, TotalAmount, PaymentMethodRef, Memo, then
        /// AppliedToTxnAdd or IsAutoApply. Memo is computed before PaymentMethodRef but appended
        /// after it.
        /// </summary>
        private static string BuildPaymentAddRqXML(Payment payment, string customerQbdListID)
        {
            // Create the XML document
            XmlDocument xmlDoc = new XmlDocument();

            // Create the QBXML and QBXML Msgs Rq
            XmlElement qbXML = QuickBooksService.BuildRequestEnvelope(xmlDoc, Constants.QBXML_VERSION);
            // With stopOnError, QuickBooks stops processing at the first failing request in the
            // message set.
            qbXML.SetAttribute("onError", "stopOnError");

            // Create the ReceivePaymentAddRq element and add to QBXML Msgs Rq
            XmlElement receivePaymentAddRq = xmlDoc.CreateElement("ReceivePaymentAddRq");
            // The fixed id is echoed on the matching response element.
            receivePaymentAddRq.SetAttribute("requestID", "99");
            qbXML.AppendChild(receivePaymentAddRq);

            // Create the ReceivePaymentAdd element and add to ReceivePaymentAddRq
            XmlElement receivePaymentAdd = xmlDoc.CreateElement("ReceivePaymentAdd");
            receivePaymentAddRq.AppendChild(receivePaymentAdd);

            // Create the CustomerRef element
            XmlElement customerRef = xmlDoc.CreateElement("CustomerRef");
            receivePaymentAdd.AppendChild(customerRef);
            customerRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", customerQbdListID));

            // Determine ARAccountRef account (FullName) with priority: invoice.Araccount -> customer.Araccount
            string? arAccountFullName = null;
            // The invoice's AR account wins. The customer's is used only when there is no invoice
            // or the invoice's Araccount is null. For example, invoice null and customer "Accounts
            // Receivable" gives "Accounts Receivable".
            if (payment.Invoice != null && payment.Invoice.Araccount != null)
            {
                arAccountFullName = payment.Invoice.Araccount;
            }
            else if (payment.Customer != null && payment.Customer.Araccount != null)
            {
                arAccountFullName = payment.Customer.Araccount;
            }

            // Add ARAccountRef if resolved
            if (arAccountFullName != null)
            {
                XmlElement arAccountRef = xmlDoc.CreateElement("ARAccountRef");
                arAccountRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "FullName", arAccountFullName));
                // When neither source has an account, ARAccountRef is left out entirely.
                receivePaymentAdd.AppendChild(arAccountRef);
            }

            // Add the TxnDate
            DateTime paymentDate = payment.Date;
            var dateStr = QuickBooksService.GetDateString(paymentDate);
            receivePaymentAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnDate", dateStr));

            // Extract reference number from merchant_response retref if available
            String refNumberValue = "";
            if (!string.IsNullOrEmpty(payment.MerchantResponse))
            {
                // A non-empty MerchantResponse takes precedence even when it has no retref. In
                // that case no RefNumber element is written, and RefNumber still appears in Memo.
                // Malformed JSON makes Deserialize throw, which aborts the build.
                var merchantResponseObj = JsonSerializer.Deserialize<MerchantResponse>(payment.MerchantResponse);
                refNumberValue = merchantResponseObj!.retref ?? "";
            }
            else if (!string.IsNullOrEmpty(payment.RefNumber))
            {
                // The value is cut to its first 20 characters, so a 25-character reference keeps
                // characters 1–20.
                refNumberValue = payment.RefNumber.Length > 20 ? payment.RefNumber.Substring(0, 20) : payment.RefNumber;
            }

            if (!string.IsNullOrEmpty(refNumberValue))
            {
                // An empty reference produces no RefNumber element.
                receivePaymentAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "RefNumber", refNumberValue));
            }

            // Add the Amount
            receivePaymentAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TotalAmount", payment.TotalAmount.ToString("0.00", CultureInfo.InvariantCulture)));
                
            // Build Memo
            string memoValue = string.IsNullOrEmpty(payment.RefNumber) ? "" : payment.RefNumber;

            // Add Memo if provided
            if (!string.IsNullOrEmpty(payment.Memo))
            {
                // The full, uncut RefNumber leads the memo. For example, RefNumber "R1" and Memo
                // "Paid" give "R1 - Paid", while an empty RefNumber gives "Paid".
                if (!string.IsNullOrEmpty(memoValue))
                {
                    memoValue += " - " + payment.Memo;
                }
                else
                {
                    memoValue = payment.Memo;
                }
            }

            // Add the PaymentMethodRef if provided
            if (!string.IsNullOrEmpty(payment.PaymentMethod))
            {
                XmlElement paymentMethodRef = xmlDoc.CreateElement("PaymentMethodRef");
                receivePaymentAdd.AppendChild(paymentMethodRef);
                // The ListID comes from Payment.GetPaymentMethodId, not from the PaymentMethod
                // text checked above.
                paymentMethodRef.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "ListID", payment.GetPaymentMethodId()));
            }

            if (!string.IsNullOrEmpty(memoValue))
            {
                // An empty memo adds no Memo element.
                receivePaymentAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "Memo", memoValue));
            }

            // Associate with invoice
            if (payment.Invoice != null && !payment.IsSplit)
            {
                // A non-split payment with an invoice is applied to that invoice for its whole
                // TotalAmount. Split payments and payments without an invoice get IsAutoApply
                // instead.
                string invoiceQuickBooksID = payment.Invoice.InvoiceQbdlistID!;
                // Fetching the invoice's EditSequence serves as an existence check, which costs an
                // extra QuickBooks round trip while building the request.
                var sequence = InvoiceService.GetEditSequenceByListID(payment.Invoice.InvoiceQbdlistID);
                if (sequence != null)
                {
                    XmlElement appliedToTxnAdd = xmlDoc.CreateElement("AppliedToTxnAdd");
                    receivePaymentAdd.AppendChild(appliedToTxnAdd);
                    appliedToTxnAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "TxnID", invoiceQuickBooksID));
                    appliedToTxnAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "PaymentAmount", payment.TotalAmount.ToString("0.00", CultureInfo.InvariantCulture)));
                }
                else
                {
                    // A missing invoice aborts the build, so Create never sends the request.
                    throw new Exception("This payment is tied to an invoice that does not exist in QuickBooks Desktop");
                }
            }
            else
            {
                // We could not associate the payment with an invoice, autoapply it instead
                receivePaymentAdd.AppendChild(QuickBooksService.MakeSimpleElem(xmlDoc, "IsAutoApply", "true"));
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Parses text such as "{a=1, b=2.5, c=x}" into a=1 (int), b=2.5 (decimal) and c="x"
        /// (string).
        /// </summary>
        public static Dictionary<string, object> MerchantResponseToDictionary(string input)
        {
            var result = new Dictionary<string, object>();

            // Remove braces and whitespace
            var pairs = input.Trim().TrimStart('{').TrimEnd('}').Trim().Split(',');

            foreach (var pair in pairs)
            {
                // Splitting on commas first means a value containing a comma is cut into pieces.
                // Limiting to two parts keeps any '=' inside the value.
                var kvp = pair.Split('=', 2);
                // Pieces without '=' are skipped silently.
                if (kvp.Length == 2)
                {
                    var key = kvp[0].Trim();
                    var valueStr = kvp[1].Trim();

                    // Try parsing ints, decimals, otherwise keep string
                    if (int.TryParse(valueStr, out int intValue))
                    {
                        // Int is tried before decimal, so "7" stays an int. Both parses use the
                        // current culture.
                        result[key] = intValue;
                    }
                    else if (decimal.TryParse(valueStr, out decimal decimalValue))
                    {
                        result[key] = decimalValue;
                    }
                    else
                    {
                        // A repeated key overwrites the earlier value.
                        result[key] = valueStr;
                    }
                }
            }

            // Empty input yields an empty dictionary.
            return result;
        }
    }
}
