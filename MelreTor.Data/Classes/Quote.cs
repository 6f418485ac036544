/*
 * Holds a quote with its customer, tax, class, addresses and line items, and builds one from a
 * dynamic source object. FromDynamicObject copies each property only when Utils.ObjHasProperty
 * reports it on the source. Nested tax and class objects go through their own FromDynamicObject
 * methods. The source's billing and service addresses become Address values, and ShiftAddressLines
 * is called on each one after it is filled.
 */
namespace MelreTor.Data.Classes
{
    using System;
    using System.Collections.Generic;

    public class Quote
    {
        public int QuoteID { get; set; }
        public string QuoteNumber { get; set; }
        public string QuoteDescription { get; set; }
        public int CustomerID { get; set; }
        public DateTime QuoteDate { get; set; }
        public SalesTax SalesTaxObject { get; set; }
        public Class ClassObject { get; set; }
        public int SalesTaxID { get; set; }
        public List<QuoteItem> QuoteItems { get; set; }
        public string EstimateQbdlistID { get; set; }
        /// <summary>
        /// Kept separately from ClassObject; the builder fills the two from different source
        /// properties, so they can disagree.
        /// </summary>
        public string Class { get; set; }

        public Address BillingAddress { get; set; }
        public Address ShippingAddress { get; set; }

        /// <summary>
        /// Properties missing from the source keep their defaults: 0 for the ids, null for strings
        /// and objects, and DateTime.MinValue for QuoteDate.
        /// </summary>
        public static Quote FromDynamicObject(dynamic obj)
        {
            Quote quote = new Quote();
            if (Utils.ObjHasProperty(obj, "QuoteID"))
                quote.QuoteID = obj.QuoteID;
            if (Utils.ObjHasProperty(obj, "QuoteNumber"))
                quote.QuoteNumber = obj.QuoteNumber;
            if (Utils.ObjHasProperty(obj, "QuoteDescription"))
                quote.QuoteDescription = obj.QuoteDescription;
            if (Utils.ObjHasProperty(obj, "CustomerID"))
                quote.CustomerID = obj.CustomerID;
            if (Utils.ObjHasProperty(obj, "QuoteDate"))
                quote.QuoteDate = obj.QuoteDate;
            if (Utils.ObjHasProperty(obj, "SalesTaxObject"))
                quote.SalesTaxObject = SalesTax.FromDynamicObject(obj.SalesTaxObject);
            if (Utils.ObjHasProperty(obj, "ClassObject"))
                quote.ClassObject = global::MelreTor.Data.Classes.Class.FromDynamicObject(obj.ClassObject);
            if (Utils.ObjHasProperty(obj, "SalesTaxID"))
                quote.SalesTaxID = obj.SalesTaxID;
            if (Utils.ObjHasProperty(obj, "EstimateQbdlistID"))
                quote.EstimateQbdlistID = obj.EstimateQbdlistID;
            if (Utils.ObjHasProperty(obj, "Class"))
                quote.Class = obj.Class;
            if (Utils.ObjHasProperty(obj, "BillingAddress"))
            {
                // A present but null BillingAddress still produces an Address, with every field
                // set to an empty string instead of null.
                quote.BillingAddress = new Address
                {
                    Addr1 = (obj.BillingAddress == null ? null : obj.BillingAddress.PrefixLine1) ?? "",
                    Addr2 = (obj.BillingAddress == null ? null : obj.BillingAddress.PrefixLine2) ?? "",
                    Addr3 = (obj.BillingAddress == null ? null : obj.BillingAddress.Line1) ?? "",
                    Addr4 = (obj.BillingAddress == null ? null : obj.BillingAddress.Line2) ?? "",
                    City  = (obj.BillingAddress == null ? null : obj.BillingAddress.City)  ?? "",
                    State = (obj.BillingAddress == null ? null : obj.BillingAddress.State) ?? "",
                    PostalCode = (obj.BillingAddress == null ? null : obj.BillingAddress.ZipCode) ?? ""
                };
                quote.BillingAddress.ShiftAddressLines();
            }
            // The source's ServiceAddress fills ShippingAddress, using the same field mapping and
            // empty-string fallback as the billing address.
            if (Utils.ObjHasProperty(obj, "ServiceAddress"))
            {
                quote.ShippingAddress = new Address
                {
                    Addr1 = (obj.ServiceAddress == null ? null : obj.ServiceAddress.PrefixLine1) ?? "",
                    Addr2 = (obj.ServiceAddress == null ? null : obj.ServiceAddress.PrefixLine2) ?? "",
                    Addr3 = (obj.ServiceAddress == null ? null : obj.ServiceAddress.Line1) ?? "",
                    Addr4 = (obj.ServiceAddress == null ? null : obj.ServiceAddress.Line2) ?? "",
                    City  = (obj.ServiceAddress == null ? null : obj.ServiceAddress.City)  ?? "",
                    State = (obj.ServiceAddress == null ? null : obj.ServiceAddress.State) ?? "",
                    PostalCode = (obj.ServiceAddress == null ? null : obj.ServiceAddress.ZipCode) ?? ""
                };
                quote.ShippingAddress.ShiftAddressLines();
            }

            // Line items are never read from the source, so every built quote starts with an
            // empty, non-null list.
            quote.QuoteItems = new List<QuoteItem>();
            return quote;
        }

    }
}
