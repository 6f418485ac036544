/*
 * Checks the import reads: records are put into the in-memory QuickBooks company through the Data
 * services or a raw qbXML Add request, then read back as JSON through
 * MainWindowHelper.GetDataSetJson. Set parses a named set into its records, and Record picks out
 * the one record whose field matches a ListID. Texts then reads several string fields at once for
 * comparison. CreateItem, CreateTerms and CreateSalesTax create records and store the returned
 * ListIDs on them, so later assertions and dependent records can refer to them. The customer test
 * also checks reads that span more than one iterator page and a modified-since filter.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using MelreTor.Data;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;
using Xunit;

namespace MelreTor.Tests
{
    /// <summary>
    /// The import jobs' reads: the page's pribenixApp.getDataSetJson against the QuickBooks
    /// stand-in, each set checked under the names the injected importer's models read off the
    /// records. Every test shares the one in-memory company, so each names its records uniquely.
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// Static, so every test in the class reads through one helper.
        /// </summary>
        static readonly MainWindowHelper App = new();

        /// <summary>
        /// Adds the first 8 hex characters of a new GUID, so each name is distinct within the
        /// shared company.
        /// </summary>
        static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..8];

        /// <summary>A set as the importer's JSON.parse sees it.</summary>
        static JsonElement[] Set(string name, string fromModifiedDate = null) => Parse(App.GetDataSetJson(name, fromModifiedDate));

        /// <summary>
        /// ToArray copies the elements out, so callers can search the set more than once.
        /// </summary>
        static JsonElement[] Parse(string json) => JsonDocument.Parse(json).RootElement.EnumerateArray().ToArray();

        /// <summary>
        /// Assert.Single fails on zero matches and also on duplicates, so a record read twice is
        /// caught as well as a missing one.
        /// </summary>
        static JsonElement Record(JsonElement[] set, string field, string value) => Assert.Single(set, r => r.GetProperty(field).GetString() == value);

        /// <summary>
        /// Returns the values in the order the fields are named, matching the expected array the
        /// caller builds.
        /// </summary>
        static string[] Texts(JsonElement record, params string[] fields) => fields.Select(f => record.GetProperty(f).GetString()).ToArray();

        /// <summary>Sends a plain qbXML XxxAddRq and returns the ListID of the record added.</summary>
        static string Add(string type, params object[] fields)
        {
            // Builds the XML declaration, the qbxml processing instruction with the configured
            // version, and QBXML/QBXMLMsgsRq (onError stopOnError) wrapping XxxAddRq/XxxAdd with
            // the given child elements. For example, Add("Account", …) sends
            // AccountAddRq/AccountAdd.
            var request = "<?xml version=\"1.0\"?><?qbxml " + Constants.QBXML_VERSION_STRING + "?>" + new XElement("QBXML",
                new XElement("QBXMLMsgsRq", new XAttribute("onError", "stopOnError"), new XElement(type + "AddRq", new XElement(type + "Add", fields))));
            // The new record's ListID is read from the one XxxRet in the response.
            return XDocument.Parse(QuickBooksService.GetQuickBooksResponseString(request)).Descendants(type + "Ret").Single().Element("ListID")!.Value;
        }

        static QbItem CreateItem(string category, string unitOfMeasureSet = null, string vendor = null, params QbItem[] bundleParts)
        {
            // Takes the first account of each type that AccountService returns, so items have
            // income, cost-of-goods and asset accounts to point at.
            string Account(string type) => AccountService.GetAccountsByTypes([type]).First().ListID;
            // Only Non-Inventory items get a UnitCost (4); others get 0. Each bundle part is added
            // with quantity 2, and parts must already be created so their ItemQbdlistID is set.
            var item = new QbItem
            {
                Item = Unique(category), Category = category, Description = category + " item", Rate = 12.5m,
                UnitCost = category == "Non-Inventory" ? 4m : 0m, UomUnitOfMeasure = unitOfMeasureSet, PrefVendorListId = vendor, BundlePrintInGroup = true,
                AccountRef = Account("Income"), CogsAccountRef = Account("CostOfGoodsSold"), AssetAccountRef = Account("OtherCurrentAsset"),
                BundleItems = bundleParts.Select(part => new CloudBundleItem { ItemQbdlistID = part.ItemQbdlistID, BundleQuantity = 2 }).ToList(),
            };
            // Stores the ListID so tests can find the item in the read set and use it as a bundle
            // part.
            item.ItemQbdlistID = ItemService.Create(item);
            return item;
        }

        static Terms CreateTerms(string type, int dueDays, int dayOfMonthDue)
        {
            var terms = new Terms { Name = Unique("Terms"), TermsType = type, TermsDueDays = dueDays, TermsDayOfMonthDue = dayOfMonthDue };
            // The returned ListID is stored on the record, which is the ID the read set is
            // searched by.
            terms.TermsQbdlistID = TermsService.Create(terms);
            return terms;
        }

        static SalesTax CreateSalesTax(decimal rate)
        {
            // A sales tax item needs a tax agency, so a new vendor is created first and referenced
            // by its ListID.
            var tax = new SalesTax { Name = Unique("Tax"), Rate = rate, TaxVendorListId = VendorService.Create(new Vendor { Name = Unique("Tax Agency") }) };
            tax.SalesTaxQbdlistID = SalesTaxService.Create(tax);
            return tax;
        }

        [Fact]
        public void Classes_AreReadUnderTheImportersNames()
        {
            var name = Unique("Class");
            var listId = ClassService.Create(new Class { ClassName = name });

            // The class is found by its ListID, and its name must come back under ClassName.
            Assert.Equal(name, Record(Set("Classes"), "ClassQbdlistID", listId).GetProperty("ClassName").GetString());
        }

        [Fact]
        public void ItemsOfEachKind_AndBundles_AreReadUnderTheImportersNames()
        {
            var vendor = VendorService.Create(new Vendor { Name = Unique("Vendor") });
            // Only the Non-Inventory item gets a preferred vendor; the others pass null.
            var items = new[] { "Service", "Other", "Non-Inventory", "Inventory", "Discount" }.Select(category => CreateItem(category, vendor: category == "Non-Inventory" ? vendor : null)).ToList();
            // The bundle groups the Service and Other items, 2 of each.
            var bundle = CreateItem("Bundle", null, null, items[0], items[1]);

            var read = Set("Items");
            foreach (var item in items.Append(bundle))
                Assert.Equal([item.Item, item.Category, item.Description], Texts(Record(read, "ItemQbdlistID", item.ItemQbdlistID), "Item", "Category", "Description"));
            // The bundle is left out here; only the five plain items are checked for Rate 12.5.
            Assert.All(items, item => Assert.Equal(12.5m, Record(read, "ItemQbdlistID", item.ItemQbdlistID).GetProperty("Rate").GetDecimal()));
            var nonInventory = Record(read, "ItemQbdlistID", items[2].ItemQbdlistID);
            // The Non-Inventory item's cost 4 and its vendor's ListID come back under UnitCost and
            // PrefVendorListId.
            Assert.Equal((4m, vendor), (nonInventory.GetProperty("UnitCost").GetDecimal(), nonInventory.GetProperty("PrefVendorListId").GetString()));

            // The bundle also appears in the "Bundles" set, keyed there by QbdlistID rather than
            // ItemQbdlistID.
            var group = Record(Set("Bundles"), "QbdlistID", bundle.ItemQbdlistID);
            Assert.Equal([bundle.Item, bundle.Description], Texts(group, "Name", "Description"));
            Assert.True(group.GetProperty("PrintItemInGroup").GetBoolean());
            // Each part comes back as its ListID and a GroupQuantity of 2, in the order the parts
            // were added.
            Assert.Equal([(items[0].ItemQbdlistID, 2m), (items[1].ItemQbdlistID, 2m)],
                group.GetProperty("Items").EnumerateArray().Select(line => (line.GetProperty("ListID").GetString(), line.GetProperty("GroupQuantity").GetDecimal())));
        }

        [Fact]
        public void SalesTaxes_AndSalesTaxGroups_AreReadUnderTheImportersNames()
        {
            var taxes = new[] { CreateSalesTax(0.0725m), CreateSalesTax(0.01m) };
            var groupName = Unique("Tax Group");
            // The group refers to both tax items by ListID, in the order of the taxes array.
            var groupId = Add("ItemSalesTaxGroup", new XElement("Name", groupName),
                taxes.Select(tax => new XElement("ItemSalesTaxRef", new XElement("ListID", tax.SalesTaxQbdlistID))));

            var read = Set("Sales Tax");
            foreach (var tax in taxes)
            {
                var record = Record(read, "SalesTaxQbdlistID", tax.SalesTaxQbdlistID);
                // Rates come back as given, e.g. 0.0725 stays 0.0725.
                Assert.Equal((tax.Name, tax.Rate), (record.GetProperty("Name").GetString(), record.GetProperty("Rate").GetDecimal()));
            }
            var group = Record(Set("Sales Tax Groups"), "SalesTaxQbdlistID", groupId);
            Assert.Equal(groupName, group.GetProperty("Name").GetString());
            // taxItemIds lists the grouped tax items' ListIDs in the same order.
            Assert.Equal(taxes.Select(tax => tax.SalesTaxQbdlistID), group.GetProperty("taxItemIds").EnumerateArray().Select(id => id.GetString()));
        }

        [Fact]
        public void StandardAndDateDrivenTerms_AreReadUnderTheImportersNames()
        {
            // STANDARD terms use due days (30, day of month 0), and DATE_DRIVEN terms use a day of
            // month (due days 0, day 15).
            var created = new[] { CreateTerms("STANDARD", 30, 0), CreateTerms("DATE_DRIVEN", 0, 15) };

            var read = Set("Terms");
            foreach (var terms in created)
            {
                var record = Record(read, "TermsQbdlistID", terms.TermsQbdlistID);
                Assert.Equal([terms.Name, terms.TermsType], Texts(record, "Name", "TermsType"));
                Assert.Equal((terms.TermsDueDays, terms.TermsDayOfMonthDue), (record.GetProperty("TermsDueDays").GetInt32(), record.GetProperty("TermsDayOfMonthDue").GetInt32()));
            }
        }

        [Fact]
        public void CustomerTypes_AndJobTypes_AreReadUnderTheImportersNames()
        {
            // Each Create call returns a ListID, which is stored on the record so the read sets
            // can be searched by it.
            var customerType = new CustomerType { Type = Unique("Type") };
            customerType.TypeQbdlistID = TypeService.CreateCustomerType(customerType);
            var jobType = new JobType { Name = Unique("Job") };
            jobType.WorkOrderTypeQbdlistID = TypeService.CreateJobType(jobType);

            Assert.Equal(customerType.Type, Record(Set("Customer Types"), "TypeQbdlistID", customerType.TypeQbdlistID).GetProperty("Type").GetString());
            Assert.Equal(jobType.Name, Record(Set("Job Types"), "WorkOrderTypeQbdlistID", jobType.WorkOrderTypeQbdlistID).GetProperty("Name").GetString());
        }

        [Fact]
        public void Vendors_AreReadUnderTheImportersNames_WithTheirTermsListId()
        {
            // The vendor refers to these terms by name, but the read must return the terms' ListID
            // under TermsRef.
            var terms = CreateTerms("STANDARD", 10, 0);
            var vendor = new Vendor
            {
                Name = Unique("Vendor"), CompanyName = "Acme Supply", FirstName = "Ann", MiddleName = "B", LastName = "Lee",
                AddressLine1 = "5 Mill Rd", AddressLine2 = "Unit 2", AddressCity = "Riverton", AddressState = "WI", AddressPostalCode = "53000",
                Phone = "555-0101", Fax = "555-0103", Email = "ann@example.com", TermsRef = terms.Name,
            };
            var listId = VendorService.Create(vendor);

            // Vendors are keyed by ListID in the read set, not by a …QbdlistID field.
            var record = Record(Set("Vendors"), "ListID", listId);
            Assert.Equal(
                [vendor.Name, vendor.CompanyName, vendor.FirstName, vendor.MiddleName, vendor.LastName, vendor.AddressLine1, vendor.AddressLine2, vendor.AddressCity, vendor.AddressState, vendor.AddressPostalCode, vendor.Phone, vendor.Fax, vendor.Email, terms.TermsQbdlistID],
                Texts(record, "Name", "CompanyName", "FirstName", "MiddleName", "LastName", "AddressLine1", "AddressLine2", "AddressCity", "AddressState", "AddressPostalCode", "Phone", "Fax", "Email", "TermsRef"));
        }

        [Fact]
        public void Employees_AreReadUnderTheImportersNames()
        {
            var name = Unique("Employee");
            var listId = Add("Employee", new XElement("Name", name), new XElement("FirstName", "Pat"), new XElement("LastName", "Kim"),
                new XElement("EmployeeAddress", new XElement("Addr1", "7 Oak St"), new XElement("Addr2", "Apt 3"), new XElement("City", "Lakeside"), new XElement("State", "MN"), new XElement("PostalCode", "55000")),
                new XElement("Phone", "555-0201"), new XElement("Mobile", "555-0202"), new XElement("Email", "pat@example.com"));

            // The EmployeeAddress parts come back flattened into the AddressLine1… fields.
            Assert.Equal([name, "Pat", "Kim", "7 Oak St", "Apt 3", "Lakeside", "MN", "55000", "555-0201", "555-0202", "pat@example.com"],
                Texts(Record(Set("Employees"), "EmployeeQbdlistID", listId), "Name", "FirstName", "LastName", "AddressLine1", "AddressLine2", "AddressCity", "AddressState", "AddressPostalCode", "Phone", "Mobile", "Email"));
        }

        [Fact]
        public void ARAccounts_AreReadUnderTheImportersNames_WithoutAccountsOfOtherTypes()
        {
            var (receivable, income) = (Unique("Receivable"), Unique("Income"));
            var listId = Add("Account", new XElement("Name", receivable), new XElement("AccountType", "AccountsReceivable"));
            // An Income account is added as well, to show the AR set leaves out other account
            // types.
            Add("Account", new XElement("Name", income), new XElement("AccountType", "Income"));

            var read = Set("AR Accounts");
            Assert.Equal(receivable, Record(read, "AraccountQbdlistID", listId).GetProperty("Araccount").GetString());
            // The filter is checked by name, since the income account's ListID was not kept.
            Assert.DoesNotContain(read, r => r.GetProperty("Araccount").GetString() == income);
        }

        [Fact]
        public void PricingOptions_OfFixedPercentageAndPerItem_AreReadUnderTheImportersNames()
        {
            var item = CreateItem("Service");
            var (fixedName, perItemName) = (Unique("Fixed"), Unique("Per Item"));
            // A fixed-percentage price level of −10.
            var fixedId = Add("PriceLevel", new XElement("Name", fixedName), new XElement("PriceLevelFixedPercentage", "-10"));
            // A per-item price level giving the service item a custom price of 9.5.
            var perItemId = Add("PriceLevel", new XElement("Name", perItemName),
                new XElement("PriceLevelPerItem", new XElement("ItemRef", new XElement("ListID", item.ItemQbdlistID)), new XElement("CustomPrice", "9.5")));

            var read = Set("Pricing Options");
            var percentage = Record(read, "PricingOptionQbdlistID", fixedId);
            // The fixed level reads back as PricingOptionType 1 with a percentage of −10 / 100 =
            // −0.1.
            Assert.Equal((fixedName, 1, -0.1m), (percentage.GetProperty("PricingOptionName").GetString(), percentage.GetProperty("PricingOptionType").GetInt32(), percentage.GetProperty("PricingOptionPercentage").GetDecimal()));
            var perItem = Record(read, "PricingOptionQbdlistID", perItemId);
            // The per-item level reads back as type 2. Its single line names the item, the custom
            // price 9.5 and type 2 again.
            Assert.Equal((perItemName, 2), (perItem.GetProperty("PricingOptionName").GetString(), perItem.GetProperty("PricingOptionType").GetInt32()));
            var line = Assert.Single(perItem.GetProperty("Items").EnumerateArray());
            Assert.Equal((item.ItemQbdlistID, 9.5m, 2), (line.GetProperty("ItemListId").GetString(), line.GetProperty("PricingOptionPerItemCustomPrice").GetDecimal(), line.GetProperty("PricingOptionType").GetInt32()));
        }

        [Fact]
        public void UnitsOfMeasure_AreAnEmptyListUntilOneIsAdded_AsIsAnUnknownSet()
        {
            // No other test adds an active unit-of-measure set, so this set starts with nothing in
            // QuickBooks.
            Assert.Empty(Set("Unit of Measure"));
            // A set name the reader does not know gives an empty list rather than an error.
            Assert.Empty(Set("No Such Set"));

            var name = Unique("Count");
            // The set's base unit is named Each, with the abbreviation ea.
            var listId = Add("UnitOfMeasureSet", new XElement("Name", name), new XElement("UnitOfMeasureType", "Count"),
                new XElement("BaseUnit", new XElement("Name", "Each"), new XElement("Abbreviation", "ea")));
            // The item is created with the unit set's name as UomUnitOfMeasure.
            var item = CreateItem("Service", name);

            Assert.Equal([name, "ea"], Texts(Record(Set("Unit of Measure"), "UomqbdlistID", listId), "Name", "Abbreviation"));
            // The item's read record refers to the set by ListID under UnitOfMeasureSetRef.
            Assert.Equal(listId, Record(Set("Items"), "ItemQbdlistID", item.ItemQbdlistID).GetProperty("UnitOfMeasureSetRef").GetString());
        }

        [Fact]
        public void PaymentMethods_AreReadByTheirOwnCall()
        {
            var name = Unique("Method");
            var listId = Add("PaymentMethod", new XElement("Name", name), new XElement("PaymentMethodType", "ECheck"));

            // Payment methods come from their own JSON call rather than from GetDataSetJson.
            Assert.Equal(name, Record(Parse(App.QuickBooksDesktopPaymentMethodsJson()), "ListID", listId).GetProperty("Name").GetString());
        }

        [Fact]
        public void Customers_AllAndModifiedSinceADate_AreReadAcrossIteratorPages_UnderTheImportersNames()
        {
            // The parent is created first, and its ListID becomes the customer's ParentRef.
            var parent = CustomerService.Create(new Customer { Name = Unique("Parent") });
            var (type, terms, tax) = (new CustomerType { Type = Unique("Type") }, CreateTerms("STANDARD", 30, 0), CreateSalesTax(0.05m));
            // Every field the customer read returns is filled, and each reference points at a
            // record created just above.
            var customer = new Customer
            {
                Name = Unique("Customer"), ParentRef = parent, CompanyName = "Lee Farms", FirstName = "Jo", MiddleName = "Q", LastName = "Lee",
                BillAddr1 = "1 Main St", BillAddr2 = "Suite 4", BillCity = "Springfield", BillState = "IL", BillPostalCode = "62701",
                ShipAddr1 = "2 Side Rd", ShipCity = "Shelbyville", ShipState = "IL", ShipPostalCode = "62565",
                Phone = "555-0301", AltPhone = "555-0302", Fax = "555-0303", Email = "jo@example.com",
                ClassListId = ClassService.Create(new Class { ClassName = Unique("Class") }), TypeListId = TypeService.CreateCustomerType(type),
                TermsListId = terms.TermsQbdlistID, SalesTaxListId = tax.SalesTaxQbdlistID,
                PriceLevelListId = Add("PriceLevel", new XElement("Name", Unique("Level")), new XElement("PriceLevelFixedPercentage", "5")),
            };
            customer.CustomerQbdlistID = CustomerService.Create(customer);
            // The date goes to QuickBooks in whole seconds, so it must fall a second after the
            // earlier customers; it has the form the page's normalizeQbdSyncDateTime gives it.
            Thread.Sleep(1100);
            // Formatted to whole seconds with no time zone, e.g. 2024-05-01T13:45:07 style.
            var from = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            // The page's call reads 500 customers to an iterator page, so these fill more than one.
            var after = Enumerable.Range(0, 501).Select(_ => CustomerService.Create(new Customer { Name = Unique("Cust") })).ToList();

            // The full read has to walk every iterator page.
            var all = Set("Customers");
            // The modified-since read keeps only the ListIDs for the comparison.
            var since = Set("Customers", from).Select(c => c.GetProperty("CustomerQbdlistID").GetString()).ToList();

            var ids = all.Select(c => c.GetProperty("CustomerQbdlistID").GetString()).ToList();
            // No customer appears twice across iterator pages.
            Assert.Equal(ids.Count, ids.Distinct().Count());
            Assert.Subset(ids.ToHashSet(), after.Append(parent).Append(customer.CustomerQbdlistID).ToHashSet());
            // The parent and the fully filled customer were created before the cut-off, so the
            // modified-since read returns exactly the 501 created after it.
            Assert.Equal(after.ToHashSet(), since.ToHashSet());
            // The fully filled customer must come back with every field under the names the
            // importer reads.
            var record = Record(all, "CustomerQbdlistID", customer.CustomerQbdlistID);
            Assert.Equal(
                [customer.Name, parent, customer.CompanyName, customer.FirstName, customer.MiddleName, customer.LastName,
                    customer.BillAddr1, customer.BillAddr2, customer.BillCity, customer.BillState, customer.BillPostalCode,
                    customer.ShipAddr1, customer.ShipCity, customer.ShipState, customer.ShipPostalCode, customer.Phone, customer.AltPhone, customer.Fax, customer.Email,
                    customer.ClassListId, customer.TypeListId, customer.TermsListId, customer.SalesTaxListId, customer.PriceLevelListId],
                Texts(record, "Name", "ParentRef", "CompanyName", "FirstName", "MiddleName", "LastName",
                    "BillAddr1", "BillAddr2", "BillCity", "BillState", "BillPostalCode",
                    "ShipAddr1", "ShipCity", "ShipState", "ShipPostalCode", "Phone", "AltPhone", "Fax", "Email",
                    "ClassListId", "TypeListId", "TermsListId", "SalesTaxListId", "PriceLevelListId"));
        }
    }
}
