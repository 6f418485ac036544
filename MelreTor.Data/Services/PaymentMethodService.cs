/*
 * Looks up a QuickBooks payment method's ListID by method type: it sends a PaymentMethodQueryRq
 * through QuickBooksService and reads the first returned record. The nested constants give the
 * type strings to pass in.
 */
using System;
using System.Xml;

namespace MelreTor.Data.Services
{
    public class PaymentMethodService
    {

        /// <summary>
        /// Returns the ListID of the first payment method with this type, or null when the status
        /// is non-zero, for example when none exists. Throws when QuickBooks gives no response.
        /// </summary>
        public static string GetListIdForType(string methodType)
        {
            // No connection context is passed, so the default QuickBooksService path is used.
            var responseString = QuickBooksService.GetQuickBooksResponseString(
                QuickBooksService.GetQuickBooksQueryXmlString("PaymentMethodQueryRq", "PaymentMethodType", methodType), null);
            var statusCodeSeverityArray = QuickBooksService.ProcessQBDResponse(responseString, "PaymentMethodQueryRs")
                ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
            if (!statusCodeSeverityArray[0].Equals("0")) return null;
            XmlDocument xmlMsgsRs = new XmlDocument();
            xmlMsgsRs.LoadXml(responseString);
            return QuickBooksService.GetNodeText(xmlMsgsRs.GetElementsByTagName("PaymentMethodQueryRs")[0].FirstChild, "ListID");
        }


        /// <summary>
        /// These are string constants rather than an enum, so each value can be passed straight to
        /// GetListIdForType as methodType.
        /// </summary>
        public struct PaymentMethodType
        {
            public const string Cash = "Cash";
            public const string Check = "Check";
            public const string AmericanExpress = "AmericanExpress";
            public const string Discover = "Discover";
            public const string MasterCard = "MasterCard";
            public const string Visa = "Visa";
            public const string Other = "Other";
            public const string ECheck = "ECheck";
            public const string OtherCreditCard = "OtherCreditCard";
        }
    }
}
