/*
 * Holds one payment record, its optional Customer and Invoice, and a merchant response.
 * FromDynamicObject builds a Payment from a loosely typed object. GetPaymentMethodId turns the
 * PaymentMethod text, plus a card prefix from RefNumber, into a type name. It then asks
 * PaymentMethodService for that type's list ID and throws when none is returned.
 */
using System.Dynamic;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes;

/// <summary>
///     Represents a payment entity
/// </summary>
public class Payment
{
    public int PaymentID { get; set; }
    public int CustomerID { get; set; }
    public DateTime Date { get; set; }
    public string? PaymentMethod { get; set; }
    public decimal TotalAmount { get; set; }
    public string? RefNumber { get; set; }
    public int InvoiceID { get; set; }
    public string? QuickBooksPaymentID { get; set; }
    public string? PaymentQbdlistID { get; set; }
    public string? Memo { get; set; }
    public bool IsSplit { get; set; }

    public Customer? Customer { get; set; }
    public Invoice? Invoice { get; set; }

    public string? MerchantResponse { get; set; }


    /// <summary>
    /// A null obj yields a Payment with default values. Otherwise each property is copied only when
    /// Utils.ObjHasProperty reports it, so absent ones keep their defaults (0, null, false, default
    /// DateTime). QuickBooksPaymentID is not set here.
    /// </summary>
    public static Payment FromDynamicObject(dynamic obj)
    {
        var p = new Payment();

        if (obj != null)
        {
            if (Utils.ObjHasProperty(obj, "PaymentID")) p.PaymentID = obj.PaymentID;
            if (Utils.ObjHasProperty(obj, "CustomerID")) p.CustomerID = obj.CustomerID;
            if (Utils.ObjHasProperty(obj, "Date")) p.Date = obj.Date;
            if (Utils.ObjHasProperty(obj, "PaymentMethod")) p.PaymentMethod = obj.PaymentMethod;
            // The explicit cast converts the dynamic value at runtime, so a numeric value of
            // another type is turned into decimal.
            if (Utils.ObjHasProperty(obj, "TotalAmount")) p.TotalAmount = (decimal)obj.TotalAmount;
            if (Utils.ObjHasProperty(obj, "RefNumber")) p.RefNumber = obj.RefNumber;
            if (Utils.ObjHasProperty(obj, "MerchantResponse")) p.MerchantResponse = obj.MerchantResponse;
            // The null check keeps a null from being assigned to the non-nullable int; InvoiceID
            // then stays 0.
            if (Utils.ObjHasProperty(obj, "InvoiceID") && obj.InvoiceID != null) p.InvoiceID = obj.InvoiceID;
            if (Utils.ObjHasProperty(obj, "PaymentQbdlistID")) p.PaymentQbdlistID = obj.PaymentQbdlistID;
            if (Utils.ObjHasProperty(obj, "Memo")) p.Memo = obj.Memo;
            if (Utils.ObjHasProperty(obj, "IsSplit")) p.IsSplit = obj.IsSplit;
            // Nested objects go through their own FromDynamicObject, so the same present-property
            // rules apply one level down.
            if (Utils.ObjHasProperty(obj, "Customer") && obj.Customer != null) p.Customer = Customer.FromDynamicObject(obj.Customer);
            if (Utils.ObjHasProperty(obj, "Invoice") && obj.Invoice != null) p.Invoice = Invoice.FromDynamicObject(obj.Invoice);
        }

        return p;
    }

    public string GetPaymentMethodId()
    {
        // Payment Method
        var paymentMethod = "";

        // An unmatched or null PaymentMethod hits no case, leaving paymentMethod at its initial
        // value, which is still passed to the lookup.
        switch (PaymentMethod)
        {
            case "Paper Check":
                paymentMethod = "Check";
                break;
            case "Cash":
                paymentMethod = "Cash";
                break;
            case "Credit Card":
                // Card brand comes only from the lowercase prefix of RefNumber, e.g. "MC-1234"
                // gives "MasterCard" and "Visa 99" gives "Visa"; any other prefix, or no
                // RefNumber, falls back to "OtherCreditCard".
                if (RefNumber?.ToLower().StartsWith("visa") == true)
                    paymentMethod = "Visa";
                else if (RefNumber?.ToLower().StartsWith("mc") == true)
                    paymentMethod = "MasterCard";
                else if (RefNumber?.ToLower().StartsWith("disc") == true)
                    paymentMethod = "Discover";
                else if (RefNumber?.ToLower().StartsWith("amex") == true)
                    paymentMethod = "AmericanExpress";
                else
                    paymentMethod = "OtherCreditCard";
                break;
            case "Electronic Check":
                paymentMethod = "ECheck";
                break;
        }

        var paymentMethodId = PaymentMethodService.GetListIdForType(paymentMethod);

        // A missing list ID is an error, not a fallback; the message carries the mapped type and
        // PaymentID to trace the record.
        if (paymentMethodId == null) throw new Exception($"Payment Method for type '{paymentMethod}' not found in QuickBooks (PaymentID {PaymentID})");

        return paymentMethodId;
    }
}
