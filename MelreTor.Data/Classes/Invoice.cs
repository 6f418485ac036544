/*
 * Builds an Invoice from a loosely typed dynamic record, copying each member only when
 * Utils.ObjHasProperty reports it present, so absent members keep their defaults (0, null or
 * DateTime.MinValue). Nested tax and class records go through their own FromDynamicObject
 * converters. Billing and service addresses are remapped field by field into Address objects.
 * Invoice items are never read from the source; the list always comes back empty.
 */
namespace MelreTor.Data.Classes;

public class Invoice
{
    public int InvoiceID { get; set; }
    public int CustomerID { get; set; }
    public string InvoiceNumber { get; set; }
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public string QuickBooksInvoiceID { get; set; }
    public string Notes { get; set; }
    public string Terms { get; set; }
    public SalesTax SalesTaxObject { get; set; }
    /// <summary>
    /// The type is written as Classes.Class because, inside Invoice, a bare Class would bind to the
    /// string property of that name declared below.
    /// </summary>
    public Classes.Class ClassObject { get; set; }
    public int SalesTaxID { get; set; }
    public string Class { get; set; }
    public string PurchaseOrder { get; set; }
    public string Araccount { get; set; }
    public List<InvoiceItem> InvoiceItems { get; set; }
    public string InvoiceQbdlistID { get; set; }
    public Address BillingAddress { get; set; }
    public Address ShippingAddress { get; set; }
    
    /// <summary>
    /// Assignments are bound at run time, so a present member whose value can't convert to the
    /// target type throws a runtime binder exception instead of being skipped; for example, a null
    /// InvoiceID can't be stored in the int property.
    /// </summary>
    public static Invoice FromDynamicObject(dynamic obj)
    {
        var result = new Invoice();

        if (Utils.ObjHasProperty(obj, "InvoiceID"))
        {
            result.InvoiceID = obj.InvoiceID;
        }

        if (Utils.ObjHasProperty(obj, "CustomerID"))
        {
            result.CustomerID = obj.CustomerID;
        }

        if (Utils.ObjHasProperty(obj, "InvoiceNumber"))
        {
            result.InvoiceNumber = obj.InvoiceNumber;
        }

        if (Utils.ObjHasProperty(obj, "InvoiceDate"))
        {
            result.InvoiceDate = obj.InvoiceDate;
        }

        if (Utils.ObjHasProperty(obj, "DueDate"))
        {
            result.DueDate = obj.DueDate;
        }

        if (Utils.ObjHasProperty(obj, "QuickBooksInvoiceID"))
        {
            result.QuickBooksInvoiceID = obj.QuickBooksInvoiceID;
        }

        if (Utils.ObjHasProperty(obj, "Notes"))
        {
            result.Notes = obj.Notes;
        }

        if (Utils.ObjHasProperty(obj, "Terms"))
        {
            result.Terms = obj.Terms;
        }

        if (Utils.ObjHasProperty(obj, "SalesTaxID"))
        {
            result.SalesTaxID = obj.SalesTaxID;
        }

        if (Utils.ObjHasProperty(obj, "SalesTaxObject"))
        {
            // The nested value is passed through as found, so this runs even when the member
            // exists but holds null; that case is left to SalesTax.FromDynamicObject.
            result.SalesTaxObject = SalesTax.FromDynamicObject(obj.SalesTaxObject);
        }

        if (Utils.ObjHasProperty(obj, "ClassObject"))
        {
            result.ClassObject = Classes.Class.FromDynamicObject(obj.ClassObject);
        }

        if (Utils.ObjHasProperty(obj, "PurchaseOrder"))
        {
            result.PurchaseOrder = obj.PurchaseOrder;
        }

        if (Utils.ObjHasProperty(obj, "InvoiceQbdlistID"))
        {
            result.InvoiceQbdlistID = obj.InvoiceQbdlistID;
        }

        if (Utils.ObjHasProperty(obj, "Class"))
        {
            result.Class = obj.Class;
        }

        if (Utils.ObjHasProperty(obj, "Araccount"))
        {
            result.Araccount = obj.Araccount;
        }

        // When the member exists but is null, every field becomes an empty string, so
        // BillingAddress is still a non-null Address. The source's two prefix lines fill Addr1 and
        // Addr2, and its Line1 and Line2 fill Addr3 and Addr4.
        if (Utils.ObjHasProperty(obj, "BillingAddress"))
        {
            result.BillingAddress = new Address()
            {
                Addr1 = obj.BillingAddress != null ? obj.BillingAddress.PrefixLine1 ?? "" : "",
                Addr2 = obj.BillingAddress != null ? obj.BillingAddress.PrefixLine2 ?? "" : "",
                Addr3 = obj.BillingAddress != null ? obj.BillingAddress.Line1 ?? "" : "",
                Addr4 = obj.BillingAddress != null ? obj.BillingAddress.Line2 ?? "" : "",
                City = obj.BillingAddress != null ? obj.BillingAddress.City ?? "" : "",
                State = obj.BillingAddress != null ? obj.BillingAddress.State ?? "" : "",
                PostalCode = obj.BillingAddress != null ? obj.BillingAddress.ZipCode ?? "" : ""
            };
            result.BillingAddress.ShiftAddressLines();
        }

        // ShippingAddress is filled from the source's ServiceAddress member; a source member named
        // ShippingAddress is not read.
        if (Utils.ObjHasProperty(obj, "ServiceAddress"))
        {
            result.ShippingAddress = new Address()
            {
                Addr1 = obj.ServiceAddress != null ? obj.ServiceAddress.PrefixLine1 ?? "" : "",
                Addr2 = obj.ServiceAddress != null ? obj.ServiceAddress.PrefixLine2 ?? "" : "",
                Addr3 = obj.ServiceAddress != null ? obj.ServiceAddress.Line1 ?? "" : "",
                Addr4 = obj.ServiceAddress != null ? obj.ServiceAddress.Line2 ?? "" : "",
                City = obj.ServiceAddress != null ? obj.ServiceAddress.City ?? "" : "",
                State = obj.ServiceAddress != null ? obj.ServiceAddress.State ?? "" : "",
                PostalCode = obj.ServiceAddress != null ? obj.ServiceAddress.ZipCode ?? "" : ""
            };
            result.ShippingAddress.ShiftAddressLines();
        }

        // Always set, so callers get an empty list rather than null and can add items to it.
        result.InvoiceItems = new();

        return result;
    }
}
