/*
 * Gives the window's page-facing callers a set of operations: status-bar and progress updates,
 * logging, modals and toasts, QuickBooks Desktop lists as JSON, and checks that a transaction
 * still exists. GetDataSetJson normalizes a type name and sends it to one fetcher. Most fetchers
 * send a query request through QuickBooksService, stop on an error response, parse each child of
 * the named response element into a model object and serialize the list. UI changes are marshalled
 * through the application dispatcher so any thread can call them. Most failures are shown to the
 * user and returned as null or false, but the customers fetch rethrows and the debug lookups and
 * AR accounts have no handler.
 */
namespace MelreTor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Text.Json;
    using System.Diagnostics;
    using System.Windows;
    using MelreTor.Data.Services;
    using MelreTor.Data.Classes;

    public partial class MainWindowHelper
    {
        /// <summary>
        /// Reads the file version from the executing assembly's version resource; if the file has
        /// no version info, FileVersion is null.
        /// </summary>
        public string GetDesktopSoftwareVersion() => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

        public void ReceiveMessage(string msg)
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread and blocks the
            // caller until it is done. WPF controls throw if they are touched from another thread,
            // so every UI method in this class goes through it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.rightStatusBarTextBlock.Text = msg;
            });
        }

        public void SetProgressBarVisibility(bool visible)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.rightStatusBarProgressBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                // Hiding the bar also resets the status text to "Ready", so calling this with
                // false ends a run started by either this method or SetProgressBarMaximum.
                this.rightStatusBarTextBlock.Text = visible ? "Processing..." : "Ready";
            });
        }

        public void SetProgressBarMaximum(int maximumValue)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Value is reset before Maximum is set, so a new run starts from an empty bar
                // instead of showing the previous run's position. Showing the bar here means
                // callers need not call SetProgressBarVisibility(true) first. The expected order
                // is this method, then SetProgressBarValue for each step, then
                // SetProgressBarVisibility(false).
                this.rightStatusBarProgressBar.Value = 0;
                this.rightStatusBarProgressBar.Maximum = maximumValue;
                this.rightStatusBarProgressBar.Visibility = Visibility.Visible;
                this.rightStatusBarTextBlock.Text = "Processing...";
            });
        }

        public void SetProgressBarValue(int value)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // ProgressBar coerces Value into the Minimum to Maximum range, so with a maximum
                // of 10, passing 12 shows a full bar instead of failing.
                this.rightStatusBarProgressBar.Value = value;
            });
        }

        public void logMessage(string message)
        {
            // Forwards to the shared LogService with false as the last argument; the category
            // overload below passes the same flag.
            MelreTor.Core.Services.LogService.Log(message, false);
        }

        public void logMessageWithCategory(string category, string message)
        {
            MelreTor.Core.Services.LogService.Log(category, message, false);
        }

        public static void ReceiveCustomerData(dynamic info)
        {
            // Static, so it works without a window instance. Input whose Name comes back null is
            // silently ignored.
            Customer customer = Customer.FromDynamicObject(info);
            if (customer.Name != null)
            {
                // The ListID is cleared and the name is suffixed before creation, e.g. "Acme" is
                // created as "Acme - Test Import".
                customer.CustomerQbdlistID = null;
                customer.Name = string.Format("{0} - Test Import", customer.Name);
                CustomerService.Create(customer);
            }
        }

        public string GetDataSetJson(string dataType, string fromModifiedDate = null)
        {
            // Lowercases and removes all whitespace so callers may use spaced or mixed-case names,
            // e.g. "Sales Tax Groups" becomes "salestaxgroups". A null dataType throws here.
            dataType = new string(dataType.ToLower().ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
            switch (dataType.ToLower())
            {
                // An unknown type returns "[]", while a fetcher that fails usually returns null,
                // so callers must handle both an empty array and null. Some keys differ from the
                // fetcher names: "bundles" maps to item groups, and "unitofmeasure" maps to
                // unit-of-measure sets.
                case "salestax":
                    return this.QuickBooksDesktopSalesTaxJson();
                case "salestaxgroups":
                    return this.QuickBooksDesktopSalesTaxGroupsJson();
                case "terms":
                    return this.QuickBooksDesktopTermsJson();
                case "unitofmeasure":
                    return this.QuickBooksDesktopUnitOfMeasureSetsJson();
                case "customers":
                    // A blank or whitespace-only date is passed as null rather than as an empty
                    // string.
                    return this.QuickBooksDesktopCustomersJson(string.IsNullOrWhiteSpace(fromModifiedDate) ? null : fromModifiedDate);
                case "employees":
                    return this.QuickBooksDesktopEmployeesJson();
                case "items":
                    return this.QuickBooksDesktopItemsJson();
                case "classes":
                    return this.QuickBooksDesktopClassesJson();
                case "bundles":
                    return this.QuickBooksDesktopItemGroupJson();
                case "pricingoptions":
                    return this.QuickBooksDesktopPricingOptionsJson();
                case "vendors":
                    return this.QuickBooksDesktopVendorsJson();
                case "customertypes":
                    return this.QuickBooksDesktopCustomerTypesJson();
                case "jobtypes":
                    return this.QuickBooksDesktopJobTypesJson();
                case "araccounts":
                    return this.QuickBooksDesktopARAccountsJson();
                default:
                    return "[]";
            }
        }

        public string QuickBooksDesktopARAccountsJson()
        {
            // Has no error handling; any exception from AccountService reaches the caller.
            return JsonSerializer.Serialize(AccountService.GetARAccounts());
        }

        public string QuickBooksDesktopPricingOptionsJson()
        {
            // Builds the query from the request name alone and passes null as the second argument.
            // An error response is shown to the user and null is returned instead of JSON.
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("PriceLevelQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                // An empty response also yields null rather than "[]".
                if (string.IsNullOrEmpty(quickbooksResponseString))
                    return null;
                List<PricingOption> pricingOptionList = new List<PricingOption>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                // Assumes the response contains a PriceLevelQueryRs element; Item(0) is null
                // otherwise and the loop throws. Children that ParseNode turns into null are
                // skipped, so a response with three child nodes of which one is rejected
                // serializes a two-element array.
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("PriceLevelQueryRs").Item(0).ChildNodes)
                {
                    PricingOption pricingOption = PricingOption.ParseNode(childNode);
                    if (pricingOption != null)
                        pricingOptionList.Add(pricingOption);
                }
                return JsonSerializer.Serialize(pricingOptionList);
            }
        }

        public string QuickBooksDesktopClassesJson()
        {
            // Same pattern as pricing options: query, error check, empty check, then parse each
            // ClassQueryRs child into a QbClass.
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("ClassQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                if (string.IsNullOrEmpty(quickbooksResponseString))
                    return null;
                List<QbClass> qbClassList = new List<QbClass>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("ClassQueryRs").Item(0).ChildNodes)
                {
                    QbClass qbClass = QbClass.ParseNode(childNode);
                    if (qbClass != null)
                        qbClassList.Add(qbClass);
                }
                return JsonSerializer.Serialize(qbClassList);
            }
        }

        public string QuickBooksDesktopSalesTaxJson()
        {
            // Same pattern, parsing each ItemSalesTaxQueryRs child into a SalesTax.
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("ItemSalesTaxQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                if (string.IsNullOrEmpty(quickbooksResponseString))
                    return null;
                List<SalesTax> salesTaxList = new List<SalesTax>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("ItemSalesTaxQueryRs").Item(0).ChildNodes)
                {
                    SalesTax salesTax = SalesTax.ParseNode(childNode);
                    if (salesTax != null)
                        salesTaxList.Add(salesTax);
                }
                return JsonSerializer.Serialize(salesTaxList);
            }
        }

        public string QuickBooksDesktopSalesTaxGroupsJson()
        {
            // Same pattern, parsing each ItemSalesTaxGroupQueryRs child into a SalesTaxGroup.
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("ItemSalesTaxGroupQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                if (string.IsNullOrEmpty(quickbooksResponseString))
                    return null;
                List<SalesTaxGroup> salesTaxGroupList = new List<SalesTaxGroup>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("ItemSalesTaxGroupQueryRs").Item(0).ChildNodes)
                {
                    SalesTaxGroup salesTaxGroup = SalesTaxGroup.ParseNode(childNode);
                    if (salesTaxGroup != null)
                        salesTaxGroupList.Add(salesTaxGroup);
                }
                return JsonSerializer.Serialize(salesTaxGroupList);
            }
        }

        public string QuickBooksDesktopTermsJson()
        {
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("TermsQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                // There is no empty-response check before LoadXml in this fetcher, so an empty
                // string raises an XmlException here instead of returning null.
                List<Terms> termsList = new List<Terms>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("TermsQueryRs").Item(0).ChildNodes)
                {
                    Terms terms = Terms.ParseNode(childNode);
                    if (terms != null)
                        termsList.Add(terms);
                }
                return JsonSerializer.Serialize(termsList);
            }
        }

        public string QuickBooksDesktopUnitOfMeasureSetsJson()
        {
            // Same parse loop over UnitOfMeasureSetQueryRs children, also without an
            // empty-response check.
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("UnitOfMeasureSetQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                List<UnitOfMeasureSet> measureSetList = new List<UnitOfMeasureSet>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("UnitOfMeasureSetQueryRs").Item(0).ChildNodes)
                {
                    UnitOfMeasureSet measureSet = UnitOfMeasureSet.ParseNode(childNode);
                    if (measureSet != null)
                        measureSetList.Add(measureSet);
                }
                return JsonSerializer.Serialize(measureSetList);
            }
        }

        public string QuickBooksDesktopPaymentMethodsJson()
        {
            // Same parse loop over PaymentMethodQueryRs children. GetDataSetJson has no key for
            // this fetcher, so it is reached only by calling it directly.
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("PaymentMethodQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                List<PaymentMethod> paymentMethodList = new List<PaymentMethod>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("PaymentMethodQueryRs").Item(0).ChildNodes)
                {
                    PaymentMethod paymentMethod = PaymentMethod.ParseNode(childNode);
                    if (paymentMethod != null)
                        paymentMethodList.Add(paymentMethod);
                }
                return JsonSerializer.Serialize(paymentMethodList);
            }
        }

        public string QuickBooksDesktopVendorsJson()
        {
            // Same parse loop over VendorQueryRs children.
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("VendorQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                List<Vendor> vendorList = new List<Vendor>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("VendorQueryRs").Item(0).ChildNodes)
                {
                    Vendor vendor = Vendor.ParseNode(childNode);
                    if (vendor != null)
                        vendorList.Add(vendor);
                }
                return JsonSerializer.Serialize(vendorList);
            }
        }

        public string QuickBooksDesktopEmployeesJson()
        {
            // Same parse loop over EmployeeQueryRs children.
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("EmployeeQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                List<Employee> employeeList = new List<Employee>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("EmployeeQueryRs").Item(0).ChildNodes)
                {
                    Employee employee = Employee.ParseNode(childNode);
                    if (employee != null)
                        employeeList.Add(employee);
                }
                return JsonSerializer.Serialize(employeeList);
            }
        }

        public string QuickBooksDesktopItemsJson()
        {
            try
            {
               // Item retrieval goes through ItemService's iterator method with an argument of
               // 5000, not through a single query. Any exception is shown, and the method then
               // falls through to return null.
               return JsonSerializer.Serialize(ItemService.GetItemsWithIterator(5000));

            }
            catch (Exception ex)
            {
                ShowResponseError(ex.Message);
            }

            return null;
        }

        public string QuickBooksDesktopCustomersJson(string fromModifiedDate = null)
        {
            try
            {
               // Customers use the iterator method with 500 and the optional modified-date filter.
               return JsonSerializer.Serialize(CustomerService.GetCustomersWithIterator(500, fromModifiedDate));
            }
            catch (Exception ex)
            {
                ShowResponseError(ex.Message);
                // Unlike the other fetchers, the error is shown and then rethrown, so callers of
                // GetDataSetJson("customers") must handle an exception. Using "throw;" keeps the
                // original stack trace.
                throw;
            }
        }
        
        public string QuickBooksDesktopCustomerTypesJson()
        {
            try
            {
               // Customer and job types come from TypeService; on failure the error is shown and
               // null is returned.
               return JsonSerializer.Serialize(TypeService.GetCustomerTypes());
            }
            catch (Exception ex)
            {
                ShowResponseError(ex.Message);
            }
            return null;
        }
        
        public string QuickBooksDesktopJobTypesJson()
        {
            try
            {
               return JsonSerializer.Serialize(TypeService.GetJobTypes());
            }
            catch (Exception ex)
            {
                ShowResponseError(ex.Message);
            }
            return null;
        }

        public string QuickBooksDesktopItemGroupJson()
        {
            // Item groups use the same query-and-parse loop over ItemGroupQueryRs children.
            string quickbooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("ItemGroupQueryRq"), null);
            if (this.IsResponseError(quickbooksResponseString))
            {
                this.ShowResponseError(quickbooksResponseString);
                return null;
            }
            else
            {
                List<ItemGroup> itemGroupList = new List<ItemGroup>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(quickbooksResponseString);
                foreach (XmlNode childNode in xmlDocument.GetElementsByTagName("ItemGroupQueryRs").Item(0).ChildNodes)
                {
                    ItemGroup itemGroup = ItemGroup.ParseNode(childNode);
                    if (itemGroup != null)
                        itemGroupList.Add(itemGroup);
                }
                return JsonSerializer.Serialize(itemGroupList);
            }
        }

        /// <summary>
        /// ModalService takes the button text before the message, so this wrapper reorders the
        /// arguments; the button defaults to "Okay".
        /// </summary>
        public void DisplayDialog(string title, string message, string button = "Okay") =>
            MelreTor.Services.ModalService.Instance.ShowDismissibleModal(title,button,message);

        public void ShowModal(string title, string message) =>
            MelreTor.Services.ModalService.Instance.ShowModal(title,message);

        /// <summary>
        /// Replaces the title and message of the modal through ModalService, using the same title
        /// and message arguments as ShowModal.
        /// </summary>
        public void UpdateDialog(string title, string message) =>
            MelreTor.Services.ModalService.Instance.UpdateModal(title,message);

        public void DisplayToast(string title, string message, string type = "info", string qbType = null, string qbId = null)
        {
            // Matching ignores case, and any unrecognized value falls back to Info, e.g. "Danger"
            // shows an info toast. A null type throws. qbType and qbId are passed on unchanged and
            // may be null.
            var toastType = type.ToLower() switch
            {
                "success" => MelreTor.Services.ToastType.Success,
                "warning" => MelreTor.Services.ToastType.Warning,
                "error" => MelreTor.Services.ToastType.Error,
                _ => MelreTor.Services.ToastType.Info
            };

            MelreTor.Services.ToastService.Instance.ShowToastWithTransaction(title, message, toastType, qbType, qbId);
        }

        public bool ValidateInvoiceByListId(string listId)
        {
            try
            {
                // Returns true only when an edit sequence is found for the ID. Any exception,
                // including a failed QuickBooks call, also returns false, so false does not tell a
                // missing record apart from an unreachable one.
                return InvoiceService.GetEditSequenceByListID(listId) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ValidateQuoteByListId(string listId)
        {
            try
            {
                // Same existence check against estimates.
                return EstimateService.GetEditSequenceByListID(listId) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ValidatePurchaseOrderByListId(string listId)
        {
            try
            {
                // Same existence check against purchase orders.
                var result = PurchaseOrderService.GetEditSequenceByListID(listId);
                return result != null;
            }
            catch (Exception) { return false; }
        }

        public bool ValidateBillByListId(string listId)
        {
            try
            {
                // The ID is checked against bills first, then against item receipts. An ID that
                // exists only as an item receipt gets null from the bill lookup and non-null from
                // the second lookup, so the result is true. If the bill lookup throws, the item
                // receipt lookup is never tried and the result is false.
                var billEditSequence = BillService.GetEditSequenceByListID(listId);

                if (billEditSequence != null)
                {
                    return true;
                }

                return ItemReceiptService.GetEditSequenceByListID(listId) != null;
            }
            catch (Exception) { return false; }
        }

        public bool ValidatePaymentByListId(string listId)
        {
            try
            {
                // Same existence check against payments.
                var result = PaymentService.GetEditSequenceByListID(listId);
                return result != null;
            }
            catch (Exception) { return false; }
        }

        public string? Debug_CustomerByListId(string ListId)
        {
            // Has no exception handling. A customer that is not found serializes to the JSON text
            // "null", not to a null string.
            return JsonSerializer.Serialize(CustomerService.GetCustomerByListId(ListId));
        }

        public string? Debug_CustomerByName(string Name)
        {
            // Same as the ListID lookup, but searches by name.
            return JsonSerializer.Serialize(CustomerService.GetCustomerByName(Name));
        }
    }
}
