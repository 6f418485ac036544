/*
 * Holds one customer's names, billing and shipping addresses, contact details and the ListIDs of
 * records it refers to. FromDynamicObject fills only the ID, Name and Araccount from a dynamic
 * record. ParseNode fills everything but Araccount from a qbXML customer node, and gives null when
 * QuickBooksService.NodeIsActive rejects the node. The two shift methods close up the four lines
 * of one address: they copy the lines into an Address, shift them there and copy all four back, so
 * callers run them after the lines are filled.
 */
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    public class Customer
    {
        /// <summary>
        /// Filled from the node's ListID by ParseNode, and from the record member of the same name
        /// by FromDynamicObject.
        /// </summary>
        public string? CustomerQbdlistID { get; set; }
        /// <summary>
        /// FromDynamicObject puts the record's FullName here and leaves FullName null, while
        /// ParseNode fills Name and FullName from their own elements.
        /// </summary>
        public string? Name { get; set; }
        public string? FullName { get; set; }
        public string? CompanyName { get; set; }
        public string? FirstName { get; set; }
        public string? MiddleName { get; set; }
        public string? LastName { get; set; }
        /// <summary>
        /// BillAddr1 to BillAddr4 are rewritten together by ShiftBillingAddressLines, which may
        /// move text from a later line into an earlier one.
        /// </summary>
        public string? BillAddr1 { get; set; }
        public string? BillAddr2 { get; set; }
        public string? BillAddr3 { get; set; }
        public string? BillAddr4 { get; set; }
        public string? BillCity { get; set; }
        public string? BillState { get; set; }
        public string? BillPostalCode { get; set; }
        public string? ShipAddr1 { get; set; }
        public string? ShipAddr2 { get; set; }
        public string? ShipAddr3 { get; set; }
        public string? ShipAddr4 { get; set; }
        public string? ShipCity { get; set; }
        public string? ShipState { get; set; }
        public string? ShipPostalCode { get; set; }
        public string? Phone { get; set; }
        public string? AltPhone { get; set; }
        public string? Fax { get; set; }
        public string? Email { get; set; }
        public string? MobilePhone { get; set; }
        /// <summary>
        /// ParseNode reads Website and MobilePhone from additional contacts, not from elements of
        /// their own.
        /// </summary>
        public string? Website { get; set; }
        public string? Contact { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Only FromDynamicObject sets Araccount, so a customer from ParseNode leaves it null.
        /// </summary>
        public string? Araccount { get; set; }
        /// <summary>
        /// ClassListId to PriceLevelListId each hold the ListID inside the matching Ref element,
        /// not the referenced record's name.
        /// </summary>
        public string? ClassListId { get; set; }
        /// <summary>
        /// Holds the parent's ListID, read from ParentRef/ListID.
        /// </summary>
        public string? ParentRef { get; set; }
        public string? TypeListId { get; set; }
        public string? TermsListId { get; set; }
        public string? SalesTaxListId { get; set; }
        public string? PriceLevelListId { get; set; }

        /// <summary>
        /// Copies only the members the record holds. The record's FullName fills Name, as in
        /// the customer hierarchy export.
        /// </summary>
        public static Customer FromDynamicObject(dynamic obj)
        {
            // A member missing from obj leaves its property null; for example, a record with only
            // FullName gives a customer whose Name alone is set.
            var customer = new Customer();
            if (Utils.ObjHasProperty(obj, "CustomerQbdlistID")) customer.CustomerQbdlistID = obj.CustomerQbdlistID;
            if (Utils.ObjHasProperty(obj, "FullName")) customer.Name = obj.FullName;
            if (Utils.ObjHasProperty(obj, "Araccount")) customer.Araccount = obj.Araccount;
            return customer;
        }

        /// <summary>
        /// Moves filled billing lines up over empty ones, e.g. "", "A", "", "B" becomes "A", "B",
        /// null, null.
        /// </summary>
        public void ShiftBillingAddressLines()
        {
            // Address is used only for its line shifting, so City, State and PostalCode take no
            // part and stay as they are.
            var address = new Address { Addr1 = BillAddr1, Addr2 = BillAddr2, Addr3 = BillAddr3, Addr4 = BillAddr4 };
            address.ShiftAddressLines();
            (BillAddr1, BillAddr2, BillAddr3, BillAddr4) = (address.Addr1, address.Addr2, address.Addr3, address.Addr4);
        }

        /// <summary>
        /// Does for the ShipAddr lines what ShiftBillingAddressLines does for the BillAddr lines,
        /// through the same copy, shift and write-back.
        /// </summary>
        public void ShiftShippingAddressLines()
        {
            var address = new Address { Addr1 = ShipAddr1, Addr2 = ShipAddr2, Addr3 = ShipAddr3, Addr4 = ShipAddr4 };
            address.ShiftAddressLines();
            (ShipAddr1, ShipAddr2, ShipAddr3, ShipAddr4) = (address.Addr1, address.Addr2, address.Addr3, address.Addr4);
        }

        /// <summary>
        /// Returns null for a node NodeIsActive rejects, so a caller reading many nodes must drop
        /// the nulls.
        /// </summary>
        public static Customer? ParseNode(XmlNode node)
        {
            if (QuickBooksService.NodeIsActive(node))
            {
                // The two-name GetNodeText calls read a child of a child, for example BillAddress
                // then Addr1, and each Ref element is read for its ListID.
                return new Customer
                {
                    CustomerQbdlistID = QuickBooksService.GetNodeText(node, "ListID"),
                    Name = QuickBooksService.GetNodeText(node, "Name"),
                    FullName = QuickBooksService.GetNodeText(node, "FullName"),
                    CompanyName = QuickBooksService.GetNodeText(node, "CompanyName"),
                    FirstName = QuickBooksService.GetNodeText(node, "FirstName"),
                    MiddleName = QuickBooksService.GetNodeText(node, "MiddleName"),
                    LastName = QuickBooksService.GetNodeText(node, "LastName"),
                    ClassListId = QuickBooksService.GetNodeText(node, "ClassRef", "ListID"),
                    ParentRef = QuickBooksService.GetNodeText(node, "ParentRef", "ListID"),
                    TypeListId = QuickBooksService.GetNodeText(node, "CustomerTypeRef", "ListID"),
                    TermsListId = QuickBooksService.GetNodeText(node, "TermsRef", "ListID"),
                    SalesTaxListId = QuickBooksService.GetNodeText(node, "ItemSalesTaxRef", "ListID"),
                    PriceLevelListId = QuickBooksService.GetNodeText(node, "PriceLevelRef", "ListID"),
                    BillAddr1 = QuickBooksService.GetNodeText(node, "BillAddress", "Addr1"),
                    BillAddr2 = QuickBooksService.GetNodeText(node, "BillAddress", "Addr2"),
                    BillAddr3 = QuickBooksService.GetNodeText(node, "BillAddress", "Addr3"),
                    BillAddr4 = QuickBooksService.GetNodeText(node, "BillAddress", "Addr4"),
                    BillCity = QuickBooksService.GetNodeText(node, "BillAddress", "City"),
                    BillState = QuickBooksService.GetNodeText(node, "BillAddress", "State"),
                    BillPostalCode = QuickBooksService.GetNodeText(node, "BillAddress", "PostalCode"),
                    ShipAddr1 = QuickBooksService.GetNodeText(node, "ShipAddress", "Addr1"),
                    ShipAddr2 = QuickBooksService.GetNodeText(node, "ShipAddress", "Addr2"),
                    ShipAddr3 = QuickBooksService.GetNodeText(node, "ShipAddress", "Addr3"),
                    ShipAddr4 = QuickBooksService.GetNodeText(node, "ShipAddress", "Addr4"),
                    ShipCity = QuickBooksService.GetNodeText(node, "ShipAddress", "City"),
                    ShipState = QuickBooksService.GetNodeText(node, "ShipAddress", "State"),
                    ShipPostalCode = QuickBooksService.GetNodeText(node, "ShipAddress", "PostalCode"),
                    Phone = QuickBooksService.GetNodeText(node, "Phone"),
                    AltPhone = QuickBooksService.GetNodeText(node, "AltPhone"),
                    Fax = QuickBooksService.GetNodeText(node, "Fax"),
                    Email = QuickBooksService.GetNodeText(node, "Email"),
                    Contact = QuickBooksService.GetNodeText(node, "Contact"),
                    Notes = QuickBooksService.GetNodeText(node, "Notes"),
                    // Website and mobile are kept as additional contacts, under the names
                    // CustomerService writes them with.
                    Website = QuickBooksService.GetNodeText(node, "AdditionalContactRef[ContactName='Website']", "ContactValue"),
                    MobilePhone = QuickBooksService.GetNodeText(node, "AdditionalContactRef[ContactName='Mobile']", "ContactValue"),
                };
            }

            // Reached only for a node NodeIsActive rejects.
            return null;
        }
    }
}
