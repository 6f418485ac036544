/*
 * Tests the customer, item, invoice and estimate services end to end. Each test creates records
 * through the services, which send qbXML through QuickBooksService, then reads them back and
 * compares fields. The helpers build customers with fixed addresses and items with accounts looked
 * up by type. QueryTxn fetches a transaction with its lines so that group lines can be inspected.
 * Because the company is shared, records get random name suffixes, and each test checks only the
 * records it created.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;
using Xunit;

namespace MelreTor.Tests
{
    /// <summary>
    /// The data layer's services against the QuickBooks stand-in. Every test shares the one
    /// in-memory company of the process, so each names its records uniquely.
    /// </summary>
    public class DataServiceTests
    {
        /// <summary>
        /// Appends a space and the first eight hex characters of a new GUID, so names from other
        /// tests and runs do not collide.
        /// </summary>
        static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..8];

        /// <summary>
        /// Creates a customer with fixed bill and ship addresses, optionally under a parent given
        /// by ListID.
        /// </summary>
        static Customer CreateCustomer(string? parentListId = null)
        {
            var customer = new Customer
            {
                Name = Unique("Cust"), ParentRef = parentListId,
                BillAddr1 = "1 Main St", BillCity = "Springfield", BillState = "IL", BillPostalCode = "62701",
                ShipAddr1 = "2 Side Rd", ShipCity = "Shelbyville", ShipState = "IL", ShipPostalCode = "62565",
            };
            // Create returns the new ListID; storing it on the object lets later calls such as
            // Update, or a child's ParentRef, use it.
            customer.CustomerQbdlistID = CustomerService.Create(customer);
            return customer;
        }

        /// <summary>
        /// Builds an item of the given category. A Bundle passes parts that must already exist,
        /// because their ListIDs are copied in, each with a quantity of two.
        /// </summary>
        static QbItem CreateItem(string category, params QbItem[] bundleParts)
        {
            var item = new QbItem
            {
                Item = Unique(category), Category = category, Description = category + " item", Rate = 12.5m,
                UnitCost = category == "Non-Inventory" ? 4m : 0m,
                AccountRef = Account("Income"), CogsAccountRef = Account("CostOfGoodsSold"), AssetAccountRef = Account("OtherCurrentAsset"),
                BundleItems = bundleParts.Select(part => new CloudBundleItem { ItemQbdlistID = part.ItemQbdlistID, BundleQuantity = 2 }).ToList(),
            };
            item.ItemQbdlistID = ItemService.Create(item);
            return item;
        }

        /// <summary>
        /// Takes the first account of the type; First throws if the company holds none.
        /// </summary>
        static string Account(string type) => AccountService.GetAccountsByTypes([type]).First().ListID;

        /// <summary>Reads a transaction back with its lines, as the services' own queries do.</summary>
        static XmlNode QueryTxn(string request, string txnId)
        {
            // Extra query fields are passed as dynamic objects with field and value members. This
            // one asks for IncludeLineItems so the transaction comes back with its lines.
            dynamic includeLines = new ExpandoObject();
            includeLines.field = "IncludeLineItems";
            includeLines.value = "true";
            var doc = new XmlDocument();
            // Builds a query filtered on TxnID and sends it through the same path the services
            // use.
            doc.LoadXml(QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString(request, "TxnID", txnId, [includeLines])));
            // The response element is the request name with Rq swapped for Rs, e.g. InvoiceQueryRq
            // becomes InvoiceQueryRs. Its first child is taken as the returned transaction.
            return doc.GetElementsByTagName(request.Replace("Rq", "Rs"))[0]!.FirstChild!;
        }

        [Fact]
        public void CustomerWithParent_IsCreatedAndReadBack_WithItsFullNameAndAddresses()
        {
            var parent = CreateCustomer();
            var child = CreateCustomer(parent.CustomerQbdlistID);
            // A child's full name is the parent's name, a colon, then its own name, so the look-up
            // by name must use this form.
            var fullName = parent.Name + ":" + child.Name;

            // The look-up by ListID and the look-up by full name must both return the same fields.
            foreach (var read in new[] { CustomerService.GetCustomerByListId(child.CustomerQbdlistID!)!, CustomerService.GetCustomerByName(fullName)! })
            {
                Assert.Equal((child.CustomerQbdlistID, fullName, parent.CustomerQbdlistID), (read.CustomerQbdlistID, read.FullName, read.ParentRef));
                Assert.Equal(("1 Main St", "Springfield", "IL", "62701"), (read.BillAddr1, read.BillCity, read.BillState, read.BillPostalCode));
                Assert.Equal(("2 Side Rd", "Shelbyville", "IL", "62565"), (read.ShipAddr1, read.ShipCity, read.ShipState, read.ShipPostalCode));
            }
        }

        [Fact]
        public void InvoiceAndEstimate_WithTwoBundlesInARow_GetTheRightGroupLines()
        {
            var customer = CreateCustomer();
            var (a, b, c) = (CreateItem("Service"), CreateItem("Service"), CreateItem("Service"));
            // Three service items split into a two-part bundle and a one-part bundle.
            var (first, second) = (CreateItem("Bundle", a, b), CreateItem("Bundle", c));
            // Each bundle's header line comes first, then its parts; the second header follows
            // the first bundle's parts directly.
            var lines = new (QbItem Item, bool Header, int Series, decimal Quantity)[]
                { (first, true, 1, 2), (a, false, 1, 3), (b, false, 1, 4), (second, true, 2, 5), (c, false, 2, 6) };
            // The same lines feed both an invoice and a quote. A header line carries its bundle's
            // quantity, and BundleSeries ties each part to its header.
            var invoice = new Invoice
            {
                InvoiceDate = DateTime.Today, DueDate = DateTime.Today, BillingAddress = new Address(), ShippingAddress = new Address(),
                InvoiceItems = lines.Select(l => new InvoiceItem { ItemName = l.Item.Item, QbItem = l.Item, BundleHeader = l.Header, BundleSeries = l.Series, Quantity = l.Quantity, Rate = 10 }).ToList(),
            };
            var quote = new Quote
            {
                QuoteDate = DateTime.Today, BillingAddress = new Address(), ShippingAddress = new Address(),
                QuoteItems = lines.Select(l => new QuoteItem { Item = l.Item.Item, QbItem = l.Item, BundleHeader = l.Header, BundleSeries = l.Series, Quantity = l.Quantity, Rate = 10 }).ToList(),
            };

            // Each document is created and then read back by the TxnID that Create returns. kind
            // supplies the Invoice or Estimate prefix of the line elements.
            foreach (var (txn, kind) in new[] { (QueryTxn("InvoiceQueryRq", InvoiceService.Create(invoice, customer)), "Invoice"), (QueryTxn("EstimateQueryRq", EstimateService.Create(quote, customer)), "Estimate") })
            {
                var groups = txn.SelectNodes(kind + "LineGroupRet")!.Cast<XmlNode>().ToList();
                // The group lines must come back in header order, with the header quantities 2 and
                // 5.
                Assert.Equal([first.ItemQbdlistID, second.ItemQbdlistID], groups.Select(g => g.SelectSingleNode("ItemGroupRef/ListID")!.InnerText));
                Assert.Equal([2m, 5m], groups.Select(g => decimal.Parse(g.SelectSingleNode("Quantity")!.InnerText)));
                // Parts a and b must fall in the first group and c alone in the second. This shows
                // that the second header starts a new group right after b.
                Assert.Equal([a.ItemQbdlistID, b.ItemQbdlistID], groups[0].SelectNodes(kind + "LineRet/ItemRef/ListID")!.Cast<XmlNode>().Select(n => n.InnerText));
                Assert.Equal([c.ItemQbdlistID], groups[1].SelectNodes(kind + "LineRet/ItemRef/ListID")!.Cast<XmlNode>().Select(n => n.InnerText));
            }
        }

        [Fact]
        public void UpdatingACustomerQuickBooksHolds_ChangesItThere()
        {
            var customer = CreateCustomer();
            // The changes span phone, both addresses, website and mobile, so the update must carry
            // each kind of field.
            customer.Phone = "555-0100";
            customer.BillCity = "Capital City";
            customer.ShipAddr1 = "9 New Rd";
            customer.Website = "example.com";
            customer.MobilePhone = "555-0199";

            // Update needs the record's current EditSequence, read from QuickBooks by ListID.
            var editSequence = CustomerService.GetEditSequenceByListID(customer.CustomerQbdlistID!)!;
            // Update returns the ListID of the customer it changed.
            Assert.Equal(customer.CustomerQbdlistID, CustomerService.Update(customer, editSequence));

            var read = CustomerService.GetCustomerByListId(customer.CustomerQbdlistID!)!;
            Assert.Equal(("555-0100", "Capital City", "9 New Rd", "example.com", "555-0199"), (read.Phone, read.BillCity, read.ShipAddr1, read.Website, read.MobilePhone));
        }
    }
}
