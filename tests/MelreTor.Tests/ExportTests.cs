/*
 * Runs the page's export jobs end to end against an in-memory QuickBooks company and checks both
 * the JSON answer and what QuickBooks now holds. Each test builds anonymous records shaped like
 * the page's cloud records, with fresh IDs from NewId and fresh names from Unique. It passes them
 * to a MainWindowHelper Process…Data method through Page.Record and Page.List. Succeeded or
 * Page.Read then opens the answer, and Ids maps each returned list to cloud ID → ListID or TxnID.
 * Held re-queries QuickBooks by that ID so Ref can compare the stored references. Failure tests
 * instead check the error text, the empty result lists, processedCount and how often the modal was
 * hidden.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using MelreTor.Data.Services;
using MelreTor.Services;
using Xunit;

namespace MelreTor.Tests
{
    /// <summary>
    /// The export jobs as the page's DataHandler.Export…Data functions run them: page records built
    /// as the Request…Data functions build them go to pribenixApp, and the answer is read by the
    /// names the page reads (success, result, error, processedCount, and per record the
    /// {…ID, ListID} pairs its UpdateNew…Records functions write back to the cloud). Every test
    /// shares the one in-memory company, and the export caches cloud IDs, so both are unique.
    /// </summary>
    // Exports and the dialog tests both raise and count the one ModalService's events, so they
    // take turns.
    [Collection("ModalService events")]
    public class ExportTests
    {
        /// <summary>
        /// Seeded once from a random value in [1,000,000, 1,000,000,000) and only ever incremented,
        /// so IDs within a run never repeat and IDs from separate runs seldom overlap.
        /// </summary>
        static int _lastId = Random.Shared.Next(1_000_000, 1_000_000_000);
        /// <summary>
        /// Interlocked makes the increment atomic, so tests running in parallel still get distinct
        /// IDs. It returns the new value, e.g. 5000001 after 5000000.
        /// </summary>
        static int NewId() => Interlocked.Increment(ref _lastId);
        /// <summary>
        /// Adds the first 8 hex characters of a new GUID, e.g. "Cust " plus 8 characters, so no two
        /// records share a name in the shared company.
        /// </summary>
        static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..8];

        // A ListID that QuickBooks never gave out.
        const string MissingListId = "7FFFFFFF-0000000000";

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own helper; only
        /// the statics above are shared.
        /// </summary>
        readonly MainWindowHelper pribenixApp = new();

        /// <summary>
        /// The casts give the anonymous type string? members, so the null lines are carried as
        /// typed null values.
        /// </summary>
        static object Address() => new { PrefixLine1 = (string?)null, PrefixLine2 = (string?)null, Line1 = "1 Main St", Line2 = (string?)null, City = "Springfield", State = "IL", ZipCode = "62701" };

        /// <summary>A Customers record as GetCustomerHierarchy passes it on.</summary>
        static dynamic Customer(string? listId = null, object? classRecord = null, object? customerType = null) => new
        {
            CustomerID = NewId(), FullName = Unique("Cust"), Company = (string?)null, FirstName = "Pat", MiddleInitials = (string?)null, LastName = "Lee",
            PrimaryPhone = "555-0100", AlternatePhone = (string?)null, Fax = (string?)null, PrimaryEmail = (string?)null, CustomerQbdlistID = listId,
            ClassRecord = classRecord, CustomerType = customerType, BillingAddress = Address(), ServiceAddress = Address(),
        };

        /// <summary>A Vendors record as RequestPurchaseOrderData and RequestBillData attach it.</summary>
        static dynamic Vendor() => new
        {
            VendorID = NewId(), FullName = Unique("Vendor"), Company = "Supply Co", FirstName = (string?)null, LastName = (string?)null,
            PrimaryPhone = "555-0101", PrimaryEmail = (string?)null, VendorQbdlistID = (string?)null, BillingAddress = Address(),
        };

        /// <summary>An Items record, as GetItemsByIds attaches it to a line as QbItem; not yet in QuickBooks.</summary>
        static dynamic Item(string category = "Service") => new
        {
            ItemID = NewId(), Item = Unique(category), Category = category, Description = category + " item", Rate = 12.5, UnitCost = 4.0, ItemQbdlistID = (string?)null,
        };

        /// <summary>
        /// InvoiceNumber takes its own NewId, so it never equals InvoiceID. The returned dynamic
        /// lets tests read invoice.InvoiceID without a declared type.
        /// </summary>
        static dynamic Invoice(dynamic customer) => new
        {
            InvoiceID = NewId(), InvoiceNumber = NewId().ToString(), CustomerID = customer.CustomerID, InvoiceDate = DateTime.Today, DueDate = DateTime.Today.AddDays(30),
            Terms = (string?)null, Class = (string?)null, PurchaseOrder = (string?)null, InvoiceQbdlistID = (string?)null, BillingAddress = Address(), ServiceAddress = Address(),
        };

        /// <summary>
        /// Copies the item's fields onto the line and also embeds the whole item as QbItem. Sort
        /// decides where the line lands in QuickBooks, and quantity defaults to 2.
        /// </summary>
        static object InvoiceLine(dynamic invoice, dynamic item, int sort = 1, double quantity = 2) => new
        {
            InvoiceItemID = NewId(), invoice.InvoiceID, item.ItemID, item.Item, ItemCategory = item.Category, item.Description, Quantity = quantity, item.Rate, Sort = sort, QbItem = item,
        };

        /// <summary>
        /// Copies ClassID and Class from the class record and also keeps that record as
        /// ClassObject. A class record with ClassQbdlistID null makes the export create the class.
        /// </summary>
        static dynamic Quote(dynamic customer, dynamic classRecord) => new
        {
            QuoteID = NewId(), QuoteNumber = NewId().ToString(), QuoteDescription = "Quote", CustomerID = customer.CustomerID, QuoteDate = DateTime.Today,
            classRecord.ClassID, classRecord.Class, ClassObject = classRecord, EstimateQbdlistID = (string?)null, BillingAddress = Address(), ServiceAddress = Address(),
        };

        /// <summary>
        /// Quote lines always ask for 3 units at the item's Rate.
        /// </summary>
        static object QuoteLine(dynamic quote, dynamic item) => new
        {
            QuoteItemID = NewId(), quote.QuoteID, item.ItemID, item.Item, ItemCategory = item.Category, item.Description, Quantity = 3, item.Rate, Sort = 1, QbItem = item,
        };

        /// <summary>
        /// Carries both VendorID and the whole Vendor record. The vendor's VendorQbdlistID is null,
        /// so the export creates the vendor.
        /// </summary>
        static dynamic PurchaseOrder(dynamic vendor) => new
        {
            PurchaseOrderID = NewId(), PurchaseOrderNumber = NewId().ToString(), PurchaseOrderDate = DateTime.Today, vendor.VendorID, Vendor = vendor,
            VendorMessage = (string?)null, PurchaseOrderQbdlistID = (string?)null, ShipToAddress = Address(),
        };

        /// <summary>
        /// A PurchaseOrderItems record; for a work-order line, attachCustomerListIdsFromWorkOrders
        /// has added the work order's CustomerID.
        /// </summary>
        static object PurchaseOrderLine(dynamic purchaseOrder, dynamic item, dynamic? customer = null) => new
        {
            PurchaseOrderItemID = NewId(), purchaseOrder.PurchaseOrderID, item.ItemID, item.Item, ItemCategory = item.Category, item.Description,
            Quantity = 4, item.UnitCost, WorkOrderID = customer == null ? null : (int?)NewId(), CustomerID = customer?.CustomerID, QbItem = item,
        };

        /// <summary>
        /// received picks the QuickBooks transaction: a received bill is read back as a Bill, and
        /// an unreceived one as an ItemReceipt (see
        /// BillBatch_OfUnreceivedBills_CreatesItemReceipts).
        /// </summary>
        static dynamic Bill(dynamic vendor, bool received) => new
        {
            BillID = NewId(), BillNumber = NewId().ToString(), BillDate = DateTime.Today, BillReceived = received, vendor.VendorID, Vendor = vendor,
            BillQbdlistID = (string?)null, Notes = (string?)null,
        };

        /// <summary>
        /// Like PurchaseOrderLine, but with 5 units and BillableStatus 0. A line gets a WorkOrderID
        /// and CustomerID only when a customer is passed.
        /// </summary>
        static object BillLine(dynamic bill, dynamic item, dynamic? customer = null) => new
        {
            BillItemID = NewId(), bill.BillID, item.ItemID, item.Item, ItemCategory = item.Category, item.Description, Quantity = 5, item.UnitCost,
            BillableStatus = 0, WorkOrderID = customer == null ? null : (int?)NewId(), CustomerID = customer?.CustomerID, QbItem = item,
        };

        /// <summary>The hierarchies a purchase order or bill carries, one per work-order customer, each a top-level customer here.</summary>
        static List<dynamic> Hierarchies(params object[] customers) => Page.List(customers.Select(customer => new[] { customer }).ToArray());

        /// <summary>The {idName, ListID} pairs of one list of the result, by cloud ID.</summary>
        static Dictionary<int, string> Ids(JsonElement result, string list, string idName) =>
            result.GetProperty(list).EnumerateArray().ToDictionary(e => e.GetProperty(idName).GetInt32(), e => e.GetProperty("ListID").GetString()!);

        /// <summary>
        /// Passing the whole answer as the assertion message puts the export's error in the test
        /// output when success is false.
        /// </summary>
        static JsonElement Succeeded(object response)
        {
            JsonElement read = Page.Read(response);
            Assert.True(read.GetProperty("success").GetBoolean(), read.ToString());
            // Returns the result object so callers can read its lists directly with Ids.
            return read.GetProperty("result");
        }

        /// <summary>What QuickBooks holds under a ListID or TxnID, transactions with their lines.</summary>
        static XElement Held(string type, string id)
        {
            // Transactions are looked up by TxnID and list records by ListID. Only transactions
            // ask for IncludeLineItems, so their …LineRet children come back for the line checks.
            bool txn = type is "Invoice" or "ReceivePayment" or "Estimate" or "PurchaseOrder" or "Bill" or "ItemReceipt";
            // The extra query element is passed as an object with field and value members. Here it
            // adds IncludeLineItems = true.
            dynamic lines = new ExpandoObject();
            lines.field = "IncludeLineItems";
            lines.value = "true";
            var request = QuickBooksService.GetQuickBooksQueryXmlString(type + "QueryRq", txn ? "TxnID" : "ListID", id, txn ? new List<object> { lines } : null);
            // Single fails the test when QuickBooks returns no record, or more than one, for the
            // ID.
            return XDocument.Parse(QuickBooksService.GetQuickBooksResponseString(request)).Descendants(type + "Ret").Single();
        }

        /// <summary>
        /// Reads the ListID inside a reference element such as CustomerRef. A missing reference
        /// throws a NullReferenceException and so fails the test.
        /// </summary>
        static string Ref(XElement record, string reference) => record.Element(reference)!.Element("ListID")!.Value;

        /// <summary>
        /// The parent and child hierarchy ends with the child, so the invoice must be billed to the
        /// child, and both customers, items, class and type must come back with new ListIDs.
        /// </summary>
        [Fact]
        public void Invoice_IsCreatedForTheLastCustomerOfItsHierarchy_AndItsNewIdsComeBack()
        {
            // A null ClassQbdlistID and TypeQbdlistID mean neither exists yet, so the export must
            // create them and return their ListIDs under "classes" and "customertypes".
            var classRecord = new { ClassID = NewId(), Class = Unique("Class"), ClassQbdlistID = (string?)null };
            var customerType = new { TypeID = NewId(), Type = Unique("Type"), TypeQbdlistID = (string?)null };
            var (parent, child) = (Customer(), Customer(classRecord: classRecord, customerType: customerType));
            var (service, stock) = (Item(), Item("Inventory"));
            var invoice = Invoice(child);

            // The lines are passed out of Sort order (stock with Sort 2 first), and the hierarchy
            // runs parent first, child last.
            JsonElement result = Succeeded(pribenixApp.ProcessInvoiceData(Page.Record(invoice), Page.List(InvoiceLine(invoice, stock, 2), InvoiceLine(invoice, service, 1)),
                Page.List(parent, child), "Exporting Invoice to QuickBooks (1 of 1)"));

            var customers = Ids(result, "customers", "CustomerID");
            var items = Ids(result, "items", "ItemID");
            // The parent must exist before the child can name it as ParentRef, so the customers
            // list comes back parent first.
            Assert.Equal([(int)parent.CustomerID, (int)child.CustomerID], customers.Keys);
            // Items come back in the order the lines were passed (stock, then service), not in
            // Sort order.
            Assert.Equal([(int)stock.ItemID, (int)service.ItemID], items.Keys);
            Assert.Empty(result.GetProperty("tax").EnumerateArray());
            // The new item has no stock, so the invoice's 2 take it below nothing, as QuickBooks allows.
            var balance = result.GetProperty("itemBalances")[0];
            // A new inventory item starts with 0 on hand, so invoicing 2 leaves 0 − 2 = −2.
            Assert.Equal(((int)stock.ItemID, -2m), (balance.GetProperty("ItemID").GetInt32(), balance.GetProperty("BalanceOnHand").GetDecimal()));

            // The "invoices" list maps the cloud InvoiceID to the new TxnID, which Held then
            // queries.
            var held = Held("Invoice", Ids(result, "invoices", "InvoiceID")[(int)invoice.InvoiceID]);
            Assert.Equal((customers[(int)child.CustomerID], (string)invoice.InvoiceNumber), (Ref(held, "CustomerRef"), held.Element("RefNumber")!.Value));
            // QuickBooks holds the lines in Sort order: service (Sort 1), then stock (Sort 2).
            Assert.Equal([items[(int)service.ItemID], items[(int)stock.ItemID]], held.Elements("InvoiceLineRet").Select(line => Ref(line, "ItemRef")));
            var customer = Held("Customer", customers[(int)child.CustomerID]);
            // The class and type belong to the child customer record, not to the invoice.
            Assert.Equal(customers[(int)parent.CustomerID], Ref(customer, "ParentRef"));
            Assert.Equal(Ids(result, "classes", "ClassID")[(int)classRecord.ClassID], Ref(customer, "ClassRef"));
            Assert.Equal(Ids(result, "customertypes", "TypeID")[(int)customerType.TypeID], Ref(customer, "CustomerTypeRef"));
        }

        /// <summary>
        /// Under de-DE, formatting 2.5 with the current culture gives "2,5". The export must still
        /// send QuickBooks dot-decimal text and parse its replies the same way.
        /// </summary>
        [Fact]
        public void Invoice_UnderACultureWithADecimalComma_SendsAndReadsAmountsAsQuickBooksWritesThem()
        {
            var culture = CultureInfo.CurrentCulture;
            // Changes only the current thread's culture; the finally block restores it.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                var (customer, stock) = (Customer(), Item("Inventory"));
                var invoice = Invoice(customer);

                // A quantity of 2.5 is a fractional value whose separator shows up in the text.
                JsonElement result = Succeeded(pribenixApp.ProcessInvoiceData(Page.Record(invoice), Page.List(InvoiceLine(invoice, stock, quantity: 2.5)), Page.List(customer), null));

                var line = Held("Invoice", Ids(result, "invoices", "InvoiceID")[(int)invoice.InvoiceID]).Element("InvoiceLineRet")!;
                // QuickBooks stores the values with a dot and two decimals: quantity 2.5 becomes
                // "2.50" and rate 12.5 becomes "12.50".
                Assert.Equal(("2.50", "12.50"), (line.Element("Quantity")!.Value, line.Element("Rate")!.Value));
                // The balance 0 − 2.5 = −2.5 must come back as a number, showing the reply was
                // parsed with the dot separator too.
                Assert.Equal(-2.5m, result.GetProperty("itemBalances")[0].GetProperty("BalanceOnHand").GetDecimal());
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving later tests on this
                // thread in German number formatting.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void InvoiceBatch_CreatesEachInvoice_AndTheirSharedCustomerAndItemOnce()
        {
            var (customer, item) = (Customer(), Item());
            var invoices = new[] { Invoice(customer), Invoice(customer) };

            // Each batch entry carries invoice, items and hierarchy, the names the page's batch
            // payload uses.
            JsonElement result = Succeeded(pribenixApp.ProcessBatchInvoiceData(
                Page.List(invoices.Select(invoice => new { invoice, items = new[] { InvoiceLine(invoice, item) }, hierarchy = new[] { customer } }).ToArray()), "Exporting 2 Invoices to QuickBooks"));

            // Assert.Single shows the shared customer and item were created once and returned
            // once, even though two invoices use them.
            var customerListId = Assert.Single(Ids(result, "customers", "CustomerID")).Value;
            var itemListId = Assert.Single(Ids(result, "items", "ItemID")).Value;
            var created = Ids(result, "invoices", "InvoiceID");
            // Both invoices are returned, keyed by their cloud IDs in the order they were sent.
            Assert.Equal(invoices.Select(invoice => (int)invoice.InvoiceID), created.Keys);
            // Each invoice must point at the one customer ListID and the one item ListID created
            // for the batch.
            Assert.All(created.Values.Select(txnId => Held("Invoice", txnId)), held =>
                Assert.Equal((customerListId, itemListId), (Ref(held, "CustomerRef"), Ref(held.Element("InvoiceLineRet")!, "ItemRef"))));
        }

        /// <summary>Exports a one-line invoice for a new customer; the records come back as the cloud holds them after the write-back.</summary>
        (dynamic Customer, dynamic Invoice) ExportedInvoice()
        {
            var (customer, item) = (Customer(), Item());
            var invoice = Invoice(customer);
            // The line's item is new, so the export creates it along with the customer and the
            // invoice.
            JsonElement result = Succeeded(pribenixApp.ProcessInvoiceData(Page.Record(invoice), Page.List(InvoiceLine(invoice, item)), Page.List(customer), null));
            // Page.Record gives records whose members can be assigned, so the new ListIDs can be
            // written back onto them.
            dynamic customerRecord = Page.Record(customer), invoiceRecord = Page.Record(invoice);
            // Writes back the ListIDs the page would write back, so later exports see this
            // customer and invoice as already in QuickBooks.
            customerRecord.CustomerQbdlistID = Ids(result, "customers", "CustomerID")[(int)customer.CustomerID];
            invoiceRecord.InvoiceQbdlistID = Ids(result, "invoices", "InvoiceID")[(int)invoice.InvoiceID];
            return (customerRecord, invoiceRecord);
        }

        /// <summary>A Payments record with the Customer and Invoice records ExportPaymentData joins to it.</summary>
        static dynamic Payment(dynamic customer, dynamic invoice, string? listId = null)
        {
            // PaymentQbdlistID comes from listId, so a caller can build a payment that is already
            // marked as exported.
            var payment = Page.Record(new
            {
                PaymentID = NewId(), customer.CustomerID, invoice.InvoiceID, Date = DateTime.Today, PaymentMethod = "Paper Check", TotalAmount = 25.0,
                RefNumber = NewId().ToString(), Memo = (string?)null, IsSplit = false, MerchantResponse = (string?)null, PaymentQbdlistID = listId,
            });
            // The Customer and Invoice records are attached after the conversion, in the shape
            // ExportPaymentData joins onto a payment.
            payment.Customer = customer;
            payment.Invoice = invoice;
            return payment;
        }

        /// <summary>
        /// The cloud method names map to QuickBooks payment methods: "Paper Check" becomes "Check",
        /// and "Credit Card" keeps its name. The card case has no reference number.
        /// </summary>
        [Theory]
        [InlineData("Paper Check", "1001", "Check")]
        [InlineData("Credit Card", null, "Credit Card")]
        public void Payment_IsAppliedToItsInvoice_AndItsListIdComesBack(string method, string? refNumber, string quickBooksMethod)
        {
            // The payment needs an invoice and customer that already hold ListIDs, or there is
            // nothing in QuickBooks to apply it to.
            var (customer, invoice) = ExportedInvoice();
            var payment = Payment(customer, invoice);
            (payment.PaymentMethod, payment.RefNumber) = (method, refNumber);

            JsonElement result = Succeeded(pribenixApp.ProcessPaymentData(new List<dynamic> { payment }));

            var held = Held("ReceivePayment", Ids(result, "payments", "PaymentID")[(int)payment.PaymentID]);
            Assert.Equal((string)customer.CustomerQbdlistID, Ref(held, "CustomerRef"));
            // The payment is applied to exactly the invoice transaction that was written back.
            Assert.Equal((string)invoice.InvoiceQbdlistID, held.Element("AppliedToTxnRet")!.Element("TxnID")!.Value);
            // TotalAmount 25.0 is read back from QuickBooks text as 25.
            Assert.Equal(25m, decimal.Parse(held.Element("TotalAmount")!.Value));
            Assert.Equal(quickBooksMethod, held.Element("PaymentMethodRef")!.Element("FullName")!.Value);
        }

        [Fact]
        public void Quote_IsCreatedAsAnEstimateWithItsClass_AndItsNewIdsComeBack()
        {
            var classRecord = new { ClassID = NewId(), Class = Unique("Class"), ClassQbdlistID = (string?)null };
            var (customer, item) = (Customer(), Item());
            var quote = Quote(customer, classRecord);

            JsonElement result = Succeeded(pribenixApp.ProcessQuoteData(Page.Record(quote), Page.List(QuoteLine(quote, item)), Page.List(customer)));

            // No tax lists were passed, so no tax records are created.
            Assert.Empty(result.GetProperty("tax").EnumerateArray());
            var held = Held("Estimate", Ids(result, "quotes", "QuoteID")[(int)quote.QuoteID]);
            Assert.Equal(Ids(result, "customers", "CustomerID")[(int)customer.CustomerID], Ref(held, "CustomerRef"));
            Assert.Equal(Ids(result, "classes", "ClassID")[(int)classRecord.ClassID], Ref(held, "ClassRef"));
            Assert.Equal(Ids(result, "items", "ItemID")[(int)item.ItemID], Ref(held.Element("EstimateLineRet")!, "ItemRef"));

            // The next quote of that class, before its ListID is written back, finds it by name.
            dynamic written = Page.Record(customer);
            // Only the customer's ListID is written back. classRecord still has ClassQbdlistID
            // null, so the second export must find the class already created in QuickBooks by its
            // name.
            written.CustomerQbdlistID = Ids(result, "customers", "CustomerID")[(int)customer.CustomerID];
            var next = Quote(customer, classRecord);
            // A fresh item is used, so only the class and customer are shared with the first
            // quote.
            result = Succeeded(pribenixApp.ProcessQuoteData(Page.Record(next), Page.List(QuoteLine(next, Item())), new List<dynamic> { written }));
            // The class is matched by name rather than created again, so both estimates share one
            // ClassRef.
            Assert.Equal(Ref(held, "ClassRef"), Ref(Held("Estimate", Ids(result, "quotes", "QuoteID")[(int)next.QuoteID]), "ClassRef"));
        }

        [Fact]
        public void ACustomersClassExportedBefore_TakesItsNewNameInQuickBooks()
        {
            // Creates the class directly in QuickBooks under one name and keeps its ListID.
            var listId = ClassService.Create(new MelreTor.Data.Classes.Class { ClassName = Unique("Class") });
            // The cloud record holds that ListID but a different name, so the export has to rename
            // the class it finds.
            var classRecord = new { ClassID = NewId(), Class = Unique("Renamed"), ClassQbdlistID = listId };
            var (customer, item) = (Customer(classRecord: classRecord), Item());
            var invoice = Invoice(customer);

            Succeeded(pribenixApp.ProcessInvoiceData(Page.Record(invoice), Page.List(InvoiceLine(invoice, item)), Page.List(customer), null));

            // After the export, QuickBooks shows the cloud's new name under the same ListID.
            Assert.Equal(classRecord.Class, Held("Class", listId).Element("Name")!.Value);
        }

        [Fact]
        public void PurchaseOrder_IsCreatedWithItsNewVendor_AndItsLineIdsComeBack()
        {
            // Only the labour line carries a work-order customer. The part line has none, so it
            // has no CustomerRef.
            var (customer, vendor, part, labour) = (Customer(), Vendor(), Item("Non-Inventory"), Item());
            var purchaseOrder = PurchaseOrder(vendor);

            JsonElement result = Succeeded(pribenixApp.ProcessPurchaseOrderData(Page.Record(purchaseOrder),
                Page.List(PurchaseOrderLine(purchaseOrder, part), PurchaseOrderLine(purchaseOrder, labour, customer)), Hierarchies(customer)));

            // The "purchaseOrders" list maps the cloud PurchaseOrderID to the new TxnID.
            var txnId = Ids(result, "purchaseOrders", "PurchaseOrderID")[(int)purchaseOrder.PurchaseOrderID];
            var held = Held("PurchaseOrder", txnId);
            Assert.Equal(Ids(result, "vendors", "VendorID")[(int)vendor.VendorID], Ref(held, "VendorRef"));
            var lines = held.Elements("PurchaseOrderLineRet").ToList();
            // One purchaseOrderItems entry comes back for each line, in line order, each pairing
            // the order's TxnID with that line's TxnLineID.
            Assert.Equal(lines.Select(line => (txnId, line.Element("TxnLineID")!.Value)),
                result.GetProperty("purchaseOrderItems").EnumerateArray().Select(line => (line.GetProperty("TxnID").GetString()!, line.GetProperty("TxnLineID").GetString()!)));
            // The customer from the hierarchy ends up on the second line, the work-order line.
            Assert.Equal(Ids(result, "customers", "CustomerID")[(int)customer.CustomerID], Ref(lines[1], "CustomerRef"));
            Assert.Equal(Ids(result, "items", "ItemID")[(int)part.ItemID], Ref(lines[0], "ItemRef"));
        }

        [Fact]
        public void PurchaseOrderBatch_CreatesEachOrder_AndTheirSharedVendorOnce()
        {
            var (vendor, item) = (Vendor(), Item("Non-Inventory"));
            var orders = new[] { PurchaseOrder(vendor), PurchaseOrder(vendor) };

            // No line has a work order, so each order's hierarchies list is empty.
            JsonElement result = Succeeded(pribenixApp.ProcessBatchPurchaseOrderData(
                Page.List(orders.Select(purchaseOrder => new { purchaseOrder, items = new[] { PurchaseOrderLine(purchaseOrder, item) }, hierarchies = new object[0] }).ToArray()),
                "Exporting 2 Purchase Orders to QuickBooks"));

            var vendorListId = Assert.Single(Ids(result, "vendors", "VendorID")).Value;
            var created = Ids(result, "purchaseOrders", "PurchaseOrderID");
            Assert.Equal(orders.Select(order => (int)order.PurchaseOrderID), created.Keys);
            Assert.All(created.Values, txnId => Assert.Equal(vendorListId, Ref(Held("PurchaseOrder", txnId), "VendorRef")));
            // One line per order gives two line entries in total.
            Assert.Equal(2, result.GetProperty("purchaseOrderItems").GetArrayLength());
        }

        [Fact]
        public void Bill_IsCreatedWithItsNewVendor_AndItsIdsAndStockComeBack()
        {
            var (vendor, stock) = (Vendor(), Item("Inventory"));
            var bill = Bill(vendor, received: true);

            // No line has a work-order customer, so no hierarchies are passed (null).
            JsonElement result = Succeeded(pribenixApp.ProcessBillData(Page.Record(bill), Page.List(BillLine(bill, stock)), null));

            var txnId = Ids(result, "bills", "BillID")[(int)bill.BillID];
            var held = Held("Bill", txnId);
            Assert.Equal(Ids(result, "vendors", "VendorID")[(int)vendor.VendorID], Ref(held, "VendorRef"));
            var line = held.Element("ItemLineRet")!;
            Assert.Equal(Ids(result, "items", "ItemID")[(int)stock.ItemID], Ref(line, "ItemRef"));
            var billItem = result.GetProperty("billItems")[0];
            Assert.Equal((txnId, line.Element("TxnLineID")!.Value), (billItem.GetProperty("TxnID").GetString(), billItem.GetProperty("TxnLineID").GetString()));
            var balance = result.GetProperty("itemBalances")[0];
            // The bill is received, so the 5 units billed raise the new item's stock from 0 to 5.
            Assert.Equal(((int)stock.ItemID, 5m), (balance.GetProperty("ItemID").GetInt32(), balance.GetProperty("BalanceOnHand").GetDecimal()));
        }

        [Fact]
        public void BillBatch_OfUnreceivedBills_CreatesItemReceipts()
        {
            var (vendor, item) = (Vendor(), Item("Non-Inventory"));
            var bills = new[] { Bill(vendor, received: false), Bill(vendor, received: false) };

            JsonElement result = Succeeded(pribenixApp.ProcessBatchBillData(
                Page.List(bills.Select(bill => new { bill, items = new[] { BillLine(bill, item) }, hierarchies = new object[0] }).ToArray()), "Exporting 2 Bills to QuickBooks"));

            var vendorListId = Assert.Single(Ids(result, "vendors", "VendorID")).Value;
            var created = Ids(result, "bills", "BillID");
            Assert.Equal(bills.Select(bill => (int)bill.BillID), created.Keys);
            // Unreceived bills are stored as item receipts, so Held looks them up by TxnID as
            // ItemReceipt.
            Assert.All(created.Values, txnId => Assert.Equal(vendorListId, Ref(Held("ItemReceipt", txnId), "VendorRef")));
        }

        [Fact]
        public void Payment_AlreadyInQuickBooks_IsRefused()
        {
            var (customer, invoice) = ExportedInvoice();
            var exported = Payment(customer, invoice);
            // Exports one payment normally to get a real ListID for it.
            var listId = Ids(Succeeded(pribenixApp.ProcessPaymentData(new List<dynamic> { exported })), "payments", "PaymentID")[(int)exported.PaymentID];
            // A second payment record carrying that ListID counts as already exported.
            var again = Payment(customer, invoice, listId);

            // The refusal is the expected outcome, so the answer is read with Page.Read rather
            // than Succeeded.
            JsonElement read = Page.Read(pribenixApp.ProcessPaymentData(new List<dynamic> { again }));

            Assert.False(read.GetProperty("success").GetBoolean());
            // The message names the payment's cloud ID and its invoice's number.
            Assert.Equal($"Payment (ID {again.PaymentID}) for invoice '{invoice.InvoiceNumber}' already exists in QuickBooks", read.GetProperty("error").GetString());
            // No payment ID is returned, so the page writes nothing back to the cloud.
            Assert.Empty(read.GetProperty("result").GetProperty("payments").EnumerateArray());
        }

        [Theory]
        [InlineData("invoices")]
        [InlineData("quotes")]
        [InlineData("purchaseOrders")]
        [InlineData("bills")]
        public void ACustomerExportedBefore_ButMissingFromQuickBooks_StopsTheExportWithItsMessage(string created)
        {
            // The customer carries a ListID that QuickBooks cannot find, so each export stops at
            // the customer step.
            var (customer, item, vendor) = (Customer(MissingListId), Item(), Vendor());
            // Records for all four kinds are built, but only the one picked below is sent.
            // Purchase orders and bills reach the customer through a work-order line.
            var (invoice, quote, purchaseOrder, bill) = (Invoice(customer), Quote(customer, new { ClassID = NewId(), Class = Unique("Class") }), PurchaseOrder(vendor), Bill(vendor, true));

            object response = created switch
            {
                "invoices" => pribenixApp.ProcessInvoiceData(Page.Record(invoice), Page.List(InvoiceLine(invoice, item)), Page.List(customer), null),
                "quotes" => pribenixApp.ProcessQuoteData(Page.Record(quote), Page.List(QuoteLine(quote, item)), Page.List(customer)),
                "purchaseOrders" => pribenixApp.ProcessPurchaseOrderData(Page.Record(purchaseOrder), Page.List(PurchaseOrderLine(purchaseOrder, item, customer)), Hierarchies(customer)),
                _ => pribenixApp.ProcessBillData(Page.Record(bill), Page.List(BillLine(bill, item, customer)), Hierarchies(customer)),
            };

            JsonElement read = Page.Read(response);
            Assert.False(read.GetProperty("success").GetBoolean());
            Assert.StartsWith($"The specified customer ({customer.FullName}) has been previously exported", read.GetProperty("error").GetString());
            // The export stops before it creates the record or any items, so both lists come back
            // empty.
            Assert.Empty(read.GetProperty("result").GetProperty(created).EnumerateArray());
            Assert.Empty(read.GetProperty("result").GetProperty("items").EnumerateArray());
        }

        [Theory]
        [InlineData("invoices")]
        [InlineData("quotes")]
        public void AClassExportedBefore_ButMissingFromQuickBooks_StopsTheExport_AndHidesItsProgress(string created)
        {
            var classRecord = new { ClassID = NewId(), Class = Unique("Class"), ClassQbdlistID = MissingListId };
            var (customer, item) = (Customer(), Item());
            // The invoice is converted up front so a ClassObject can be added to it, which the
            // Invoice builder does not set.
            var (invoice, quote) = (Page.Record(Invoice(customer)), Quote(customer, classRecord));
            invoice.ClassObject = Page.Record(classRecord);
            // Counts OnHideModal events to prove the progress modal is hidden once when the export
            // fails.
            int hidden = 0;
            Action hide = () => hidden++;
            ModalService.Instance.OnHideModal += hide;
            try
            {
                JsonElement read = Page.Read(created == "invoices"
                    ? pribenixApp.ProcessInvoiceData(invoice, Page.List(InvoiceLine(invoice, item)), Page.List(customer), null)
                    : pribenixApp.ProcessQuoteData(Page.Record(quote), Page.List(QuoteLine(quote, item)), Page.List(customer)));

                Assert.False(read.GetProperty("success").GetBoolean());
                Assert.Contains(classRecord.Class, read.GetProperty("error").GetString());
                Assert.Empty(read.GetProperty("result").GetProperty(created).EnumerateArray());
                // Exactly one hide: the failure hides the progress modal and no second hide
                // follows.
                Assert.Equal(1, hidden);
            }
            finally
            {
                // The handler is on the shared ModalService instance, so it must be removed even
                // when an assertion fails.
                ModalService.Instance.OnHideModal -= hide;
            }
        }

        [Theory]
        [InlineData("invoice")]
        [InlineData("purchase order")]
        [InlineData("bill")]
        public void ABatch_StopsAtTheFailingRecord_AndReportsHowManyWentThrough(string kind)
        {
            // Only the second record of each batch uses the customer with the unknown ListID.
            var (customer, missing, item, vendor) = (Customer(), Customer(MissingListId), Item(), Vendor());
            // Invoices reach the customer directly; purchase orders and bills reach it through
            // their work-order line and hierarchy.
            var (invoices, orders, bills) = (new[] { Invoice(customer), Invoice(missing) }, new[] { PurchaseOrder(vendor), PurchaseOrder(vendor) }, new[] { Bill(vendor, true), Bill(vendor, true) });
            var customers = new[] { customer, missing };

            object response = kind switch
            {
                "invoice" => pribenixApp.ProcessBatchInvoiceData(Page.List(Enumerable.Range(0, 2).Select(i => new
                    { invoice = invoices[i], items = new[] { InvoiceLine(invoices[i], item) }, hierarchy = new[] { customers[i] } }).ToArray()), null),
                "purchase order" => pribenixApp.ProcessBatchPurchaseOrderData(Page.List(Enumerable.Range(0, 2).Select(i => new
                    { purchaseOrder = orders[i], items = new[] { PurchaseOrderLine(orders[i], item, customers[i]) }, hierarchies = new[] { new[] { customers[i] } } }).ToArray()), null),
                _ => pribenixApp.ProcessBatchBillData(Page.List(Enumerable.Range(0, 2).Select(i => new
                    { bill = bills[i], items = new[] { BillLine(bills[i], item, customers[i]) }, hierarchies = new[] { new[] { customers[i] } } }).ToArray()), null),
            };

            JsonElement read = Page.Read(response);
            Assert.False(read.GetProperty("success").GetBoolean());
            // The first record went through before the second failed, so processedCount is 1.
            Assert.Equal(1, read.GetProperty("processedCount").GetInt32());
            // The batch prefixes the underlying error with the kind and position, e.g. "Failed on
            // bill 2 of 2: " and then the customer message.
            Assert.StartsWith($"Failed on {kind} 2 of 2: The specified customer ({missing.FullName})", read.GetProperty("error").GetString());
            var (list, idName, first) = kind switch
            {
                "invoice" => ("invoices", "InvoiceID", (int)invoices[0].InvoiceID),
                "purchase order" => ("purchaseOrders", "PurchaseOrderID", (int)orders[0].PurchaseOrderID),
                _ => ("bills", "BillID", (int)bills[0].BillID),
            };
            // Only the first record's ID comes back, so the page can still write back what was
            // created.
            Assert.Equal([first], Ids(read.GetProperty("result"), list, idName).Keys);
        }
    }
}
