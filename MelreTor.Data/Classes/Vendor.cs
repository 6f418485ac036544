/*
 * Holds a vendor's names, one address, phone, fax, email, website, contact and terms reference.
 * FromDynamicObject maps a dynamic record whose members go by other names. It passes that record's
 * billing address through Address, so empty lines are closed up before they reach AddressLine1 to
 * AddressLine4. ParseNode reads an active qbXML vendor node, takes the address from VendorAddress,
 * and gives null when NodeIsActive rejects the node.
 */
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    public class Vendor
    {
        public string? ListID { get; set; }
        public string? Name { get; set; }
        public string? CompanyName { get; set; }
        public string? Salutation { get; set; }
        public string? FirstName { get; set; }
        public string? MiddleName { get; set; }
        public string? LastName { get; set; }
        /// <summary>
        /// ParseNode reads only Addr1 to Addr4 into AddressLine1 to AddressLine4 and does not shift
        /// them, unlike FromDynamicObject.
        /// </summary>
        public string? AddressLine1 { get; set; }
        public string? AddressLine2 { get; set; }
        public string? AddressLine3 { get; set; }
        public string? AddressLine4 { get; set; }
        public string? AddressLine5 { get; set; }
        public string? AddressCity { get; set; }
        public string? AddressState { get; set; }
        public string? AddressPostalCode { get; set; }
        public string? Phone { get; set; }
        public string? AltPhone { get; set; }
        public string? MobilePhone { get; set; }
        public string? Fax { get; set; }
        public string? Email { get; set; }
        public string? Website { get; set; }
        public string? Contact { get; set; }
        /// <summary>
        /// Only ParseNode fills TermsRef, so FromDynamicObject leaves it null.
        /// </summary>
        public string? TermsRef { get; set; }

        /// <summary>
        /// Copies only the members the record holds. The record uses the names the vendor
        /// importer writes: VendorQbdlistID fills ListID, FullName fills Name, Company,
        /// PrimaryPhone, AlternatePhone, Mobile and PrimaryEmail fill CompanyName, Phone, AltPhone,
        /// MobilePhone and Email, and its BillingAddress fills the address lines, shifted up over
        /// empty ones.
        /// </summary>
        public static Vendor FromDynamicObject(dynamic obj)
        {
            // Properties whose member obj lacks stay null, and members that are present are copied
            // without any check for empty text.
            var vendor = new Vendor();
            if (Utils.ObjHasProperty(obj, "VendorQbdlistID")) vendor.ListID = obj.VendorQbdlistID;
            if (Utils.ObjHasProperty(obj, "FullName")) vendor.Name = obj.FullName;
            if (Utils.ObjHasProperty(obj, "Company")) vendor.CompanyName = obj.Company;
            if (Utils.ObjHasProperty(obj, "FirstName")) vendor.FirstName = obj.FirstName;
            if (Utils.ObjHasProperty(obj, "MiddleName")) vendor.MiddleName = obj.MiddleName;
            if (Utils.ObjHasProperty(obj, "LastName")) vendor.LastName = obj.LastName;
            if (Utils.ObjHasProperty(obj, "PrimaryPhone")) vendor.Phone = obj.PrimaryPhone;
            if (Utils.ObjHasProperty(obj, "AlternatePhone")) vendor.AltPhone = obj.AlternatePhone;
            if (Utils.ObjHasProperty(obj, "Mobile")) vendor.MobilePhone = obj.Mobile;
            if (Utils.ObjHasProperty(obj, "Fax")) vendor.Fax = obj.Fax;
            if (Utils.ObjHasProperty(obj, "PrimaryEmail")) vendor.Email = obj.PrimaryEmail;
            if (Utils.ObjHasProperty(obj, "Website")) vendor.Website = obj.Website;
            // Only BillingAddress itself is checked. PrefixLine1, PrefixLine2, Line1, Line2, City,
            // State and ZipCode are then read from it directly, so it must carry all of them.
            if (Utils.ObjHasProperty(obj, "BillingAddress"))
            {
                // The two prefix lines go first. With PrefixLine1 and PrefixLine2 empty, Line1 "12
                // Main St" and Line2 "Suite 4", the shift leaves AddressLine1 "12 Main St",
                // AddressLine2 "Suite 4" and the last two null.
                var address = new Address
                {
                    Addr1 = obj.BillingAddress.PrefixLine1,
                    Addr2 = obj.BillingAddress.PrefixLine2,
                    Addr3 = obj.BillingAddress.Line1,
                    Addr4 = obj.BillingAddress.Line2,
                };
                // The shift runs before the copy so that blank prefix lines do not sit above the
                // street lines in the vendor.
                address.ShiftAddressLines();
                (vendor.AddressLine1, vendor.AddressLine2, vendor.AddressLine3, vendor.AddressLine4) = (address.Addr1, address.Addr2, address.Addr3, address.Addr4);
                // City, State and ZipCode bypass the shift and are copied as they are.
                vendor.AddressCity = obj.BillingAddress.City;
                vendor.AddressState = obj.BillingAddress.State;
                vendor.AddressPostalCode = obj.BillingAddress.ZipCode;
            }
            // Returned even when obj held none of the checked members, as a vendor with every
            // property null.
            return vendor;
        }

        /// <summary>
        /// Returns null for a node NodeIsActive rejects, so callers reading many vendor nodes must
        /// drop the nulls.
        /// </summary>
        public static Vendor? ParseNode(XmlNode node)
        {
            if (QuickBooksService.NodeIsActive(node))
            {
                // Mobile and website come from the AdditionalContactRef entries named Mobile and
                // Website, the same way Customer.ParseNode reads them.
                return new Vendor
                {
                    ListID = QuickBooksService.GetNodeText(node, "ListID"),
                    Name = QuickBooksService.GetNodeText(node, "Name"),
                    CompanyName = QuickBooksService.GetNodeText(node, "CompanyName"),
                    FirstName = QuickBooksService.GetNodeText(node, "FirstName"),
                    MiddleName = QuickBooksService.GetNodeText(node, "MiddleName"),
                    LastName = QuickBooksService.GetNodeText(node, "LastName"),
                    AddressLine1 = QuickBooksService.GetNodeText(node, "VendorAddress", "Addr1"),
                    AddressLine2 = QuickBooksService.GetNodeText(node, "VendorAddress", "Addr2"),
                    AddressLine3 = QuickBooksService.GetNodeText(node, "VendorAddress", "Addr3"),
                    AddressLine4 = QuickBooksService.GetNodeText(node, "VendorAddress", "Addr4"),
                    AddressCity = QuickBooksService.GetNodeText(node, "VendorAddress", "City"),
                    AddressState = QuickBooksService.GetNodeText(node, "VendorAddress", "State"),
                    AddressPostalCode = QuickBooksService.GetNodeText(node, "VendorAddress", "PostalCode"),
                    Phone = QuickBooksService.GetNodeText(node, "Phone"),
                    AltPhone = QuickBooksService.GetNodeText(node, "AltPhone"),
                    Fax = QuickBooksService.GetNodeText(node, "Fax"),
                    Email = QuickBooksService.GetNodeText(node, "Email"),
                    MobilePhone = QuickBooksService.GetNodeText(node, "AdditionalContactRef[ContactName='Mobile']", "ContactValue"),
                    Website = QuickBooksService.GetNodeText(node, "AdditionalContactRef[ContactName='Website']", "ContactValue"),
                    // The ListID, not the name: the importer matches it against TermsQbdlistID.
                    TermsRef = QuickBooksService.GetNodeText(node, "TermsRef", "ListID"),
                };
            }

            // Reached only for a node NodeIsActive rejects.
            return null;
        }
    }
}
