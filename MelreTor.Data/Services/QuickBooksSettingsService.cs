using System;
using System.Globalization;
using System.Xml;
using static MelreTor.Data.Services.QuickBooksService;

namespace MelreTor.Data.Services
{
    /// <summary>
    /// Service for accessing QuickBooks application settings and preferences
    /// </summary>
    public class QuickBooksSettingsService
    {
        // Singleton instance
        private static readonly Lazy<QuickBooksSettingsService> _instance = new Lazy<QuickBooksSettingsService>(() => new QuickBooksSettingsService());
        /// <summary>
        /// Lazy&lt;T&gt; builds the single instance on first use and is thread-safe by default, so
        /// every caller shares one cache.
        /// </summary>
        public static QuickBooksSettingsService Instance => _instance.Value;

        // Cached preferences for quicker access to commonly used settings
        private QuickBooksPreferences _cachedPreferences;
        /// <summary>
        /// Preferences older than this are fetched again on the next read. Each convenience check
        /// below may therefore query QuickBooks once a minute.
        /// </summary>
        private readonly TimeSpan _cacheExpiry = TimeSpan.FromMinutes(1); // Short cache expiry to ensure fresh data

        // Private constructor for singleton pattern
        private QuickBooksSettingsService()
        {
        }

        /// <summary>
        /// Gets the current QuickBooks preferences
        /// </summary>
        /// <param name="forceRefresh">Force a refresh from QuickBooks instead of using cached data</param>
        /// <returns>QuickBooks preferences</returns>
        public QuickBooksPreferences GetPreferences(bool forceRefresh = false)
        {
            // Any failure in the fetch reaches the caller unchanged. When a fetch fails, the old
            // cache entry stays in place.
            try
            {
                // Use cached preferences if available and not forced to refresh
                if (!forceRefresh &&
                    _cachedPreferences != null &&
                    DateTime.Now - _cachedPreferences.LastUpdated < _cacheExpiry)
                {
                    // The age is measured against local DateTime.Now, both here and where
                    // LastUpdated is set. For example, an entry stamped 10:00:30 is served until
                    // just before 10:01:30.
                    return _cachedPreferences;
                }

                // Fetch preferences from QuickBooks
                _cachedPreferences = FetchPreferencesFromQuickBooks();
                // There is no lock, so two threads whose caches have expired can both fetch. The
                // last one to finish writes the cache.
                return _cachedPreferences;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Clear the cached preferences
        /// </summary>
        public void ClearCache()
        {
            // After this, the next GetPreferences call always goes to QuickBooks, even without
            // forceRefresh.
            _cachedPreferences = null;
        }

        /// <summary>
        /// Convenience method to check if class tracking is enabled
        /// </summary>
        /// <returns>True if class tracking is enabled, false otherwise</returns>
        public bool IsUsingClassTracking()
        {
            // This returns false both when class tracking is off and when the section or value is
            // missing.
            return GetPreferences()?.AccountingPreferences?.IsUsingClassTracking == true;
        }

        /// <summary>
        /// Convenience method to check if estimates are enabled
        /// </summary>
        /// <returns>True if estimates are enabled, false otherwise</returns>
        public bool IsUsingEstimates()
        {
            // A missing JobsAndEstimatesPreferences section reads as false, the same as disabled.
            return GetPreferences()?.JobsAndEstimatesPreferences?.IsUsingEstimates == true;
        }

        /// <summary>
        /// Convenience method to check if inventory is enabled
        /// </summary>
        /// <returns>True if inventory is enabled, false otherwise</returns>
        public bool IsUsingInventory()
        {
            // A missing PurchasesAndVendorsPreferences section reads as false, the same as
            // disabled.
            return GetPreferences()?.PurchasesAndVendorsPreferences?.IsUsingInventory == true;
        }

        /// <summary>
        /// Convenience method to get the default sales tax list ID
        /// </summary>
        /// <returns>Default sales tax list ID or null if not set</returns>
        public string GetDefaultSalesTaxListID()
        {
            // This returns null when the sales tax section or its DefaultItemSalesTaxRef is
            // absent. Callers must handle null.
            return GetPreferences()?.SalesTaxPreferences?.DefaultItemSalesTaxListID;
        }

        /// <summary>
        /// Convenience method to get the summary report basis
        /// </summary>
        /// <returns>Summary report basis (Accrual or Cash) or null if not set</returns>
        public string GetSummaryReportBasis()
        {
            // The value is the raw text from the response. It is not checked against Accrual or
            // Cash.
            return GetPreferences()?.ReportsPreferences?.SummaryReportBasis;
        }

        /// <summary>
        /// Convenience method to check if multicurrency is enabled
        /// </summary>
        /// <returns>True if multicurrency is enabled, false otherwise</returns>
        public bool IsMultiCurrencyEnabled()
        {
            // IsMultiCurrencyOn is a bool? filled by ParseOptionalBool. Null, meaning the tag is
            // absent, counts as off.
            return GetPreferences()?.MultiCurrencyPreferences?.IsMultiCurrencyOn == true;
        }

        /// <summary>
        /// Fetch preferences from QuickBooks
        /// </summary>
        /// <returns>QuickBooks preferences</returns>
        private QuickBooksPreferences FetchPreferencesFromQuickBooks()
        {
            // Each failure below is raised as a plain Exception. GetPreferences passes it on
            // without caching anything.
            try
            {
                // Build XML for preferences query
                string requestXML = BuildPreferencesQueryXML();
                // The request goes through the default connection, since no QBConnectionContext is
                // passed here.
                string responseStr = QuickBooksService.GetQuickBooksResponseString(requestXML);

                // Transport-level failures come back as a string starting with "Error:" rather
                // than as an exception, so they must be caught before any XML parsing.
                if (responseStr.StartsWith("Error:"))
                {
                    throw new Exception($"(FetchPreferencesFromQuickBooks): {responseStr}");
                }

                // Anything that does not look like XML is rejected here, so LoadXml later is not
                // handed arbitrary text.
                if (!responseStr.StartsWith("<"))
                {
                    throw new Exception("Invalid response format from QuickBooks");
                }

                // Process the response to check for QuickBooks errors
                string[] responseData = QuickBooksService.ProcessQBDResponse(responseStr, "PreferencesQueryRs");

                // A null result is treated as QuickBooks not running.
                if (responseData == null)
                {
                    throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
                }

                // Element 0 is the status code, and only "0" counts as success. Element 2 supplies
                // the message for the exception.
                if (!responseData[0].Equals("0"))
                {
                    // Non-zero status code means QuickBooks returned an error
                    throw new Exception($"(FetchPreferencesFromQuickBooks): {responseData[2]}");
                }

                // Parse preferences from the response
                return ParsePreferencesResponse(responseStr);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Build XML for preferences query
        /// </summary>
        /// <returns>XML string for preferences query</returns>
        private string BuildPreferencesQueryXML()
        {
            // The query is built with no filters, so QuickBooks returns the whole PreferencesRet
            // block.
            return QuickBooksService.GetQuickBooksQueryXmlString("PreferencesQueryRq");
        }

        /// <summary>
        /// Parse preferences response from QuickBooks
        /// </summary>
        /// <param name="xmlResponse">XML response from QuickBooks</param>
        /// <returns>QuickBooks preferences</returns>
        private QuickBooksPreferences ParsePreferencesResponse(string xmlResponse)
        {
            // Load XML document
            XmlDocument xmlDoc = new XmlDocument();
            // LoadXml throws XmlException on malformed text. That exception propagates to the
            // caller.
            xmlDoc.LoadXml(xmlResponse);

            // Get PreferencesRet node
            XmlNode preferencesNode = xmlDoc.GetElementsByTagName("PreferencesRet")?[0];
            // XmlNodeList's indexer returns null for an index out of range, so an empty result
            // ends up here instead of throwing.
            if (preferencesNode == null)
            {
                // This exception is thrown only when the response contains no PreferencesRet
                // element at all.
                throw new Exception("Invalid preferences response - no PreferencesRet node found");
            }

            // Create preferences object
            var preferences = new QuickBooksPreferences
            {
                LastUpdated = DateTime.Now,

                // Parse each preference section
                AccountingPreferences = ParseAccountingPreferences(preferencesNode),
                FinanceChargePreferences = ParseFinanceChargePreferences(preferencesNode),
                JobsAndEstimatesPreferences = ParseJobsAndEstimatesPreferences(preferencesNode),
                MultiCurrencyPreferences = ParseMultiCurrencyPreferences(preferencesNode),
                MultiLocationInventoryPreferences = ParseMultiLocationInventoryPreferences(preferencesNode),
                PurchasesAndVendorsPreferences = ParsePurchasesAndVendorsPreferences(preferencesNode),
                ReportsPreferences = ParseReportsPreferences(preferencesNode),
                SalesAndCustomersPreferences = ParseSalesAndCustomersPreferences(preferencesNode),
                SalesTaxPreferences = ParseSalesTaxPreferences(preferencesNode),
                TimeTrackingPreferences = ParseTimeTrackingPreferences(preferencesNode),
                CurrentAppAccessRights = ParseCurrentAppAccessRights(preferencesNode),
                ItemsAndInventoryPreferences = ParseItemsAndInventoryPreferences(preferencesNode)
            };

            // Each section that is absent in the response is left null, so readers must null-check
            // every section.
            return preferences;
        }

        /// <summary>
        /// Parse accounting preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Accounting preferences</returns>
        private AccountingPreferences ParseAccountingPreferences(XmlNode preferencesNode)
        {
            // SelectSingleNode with a bare name matches direct children only, and it is
            // case-sensitive. Every section method below follows this pattern.
            XmlNode accountingNode = preferencesNode.SelectSingleNode("AccountingPreferences");
            // A missing section yields null rather than an object full of default values.
            if (accountingNode == null) return null;

            return new AccountingPreferences
            {
                IsUsingAccountNumbers = GetNodeBool(accountingNode, "IsUsingAccountNumbers"),
                IsRequiringAccounts = GetNodeBool(accountingNode, "IsRequiringAccounts"),
                IsUsingClassTracking = GetNodeBool(accountingNode, "IsUsingClassTracking"),
                AssignClassesTo = GetNodeText(accountingNode, "AssignClassesTo"),
                IsUsingAuditTrail = GetNodeBool(accountingNode, "IsUsingAuditTrail"),
                IsAssigningJournalEntryNumbers = GetNodeBool(accountingNode, "IsAssigningJournalEntryNumbers"),
                ClosingDate = ParseOptionalDate(GetNodeText(accountingNode, "ClosingDate"))
            };
        }

        /// <summary>
        /// Parse finance charge preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Finance charge preferences</returns>
        private FinanceChargePreferences ParseFinanceChargePreferences(XmlNode preferencesNode)
        {
            // The finance charge section is optional in the response. When it is absent, the whole
            // object is null.
            XmlNode financeChargeNode = preferencesNode.SelectSingleNode("FinanceChargePreferences");
            if (financeChargeNode == null) return null;

            // The rate and minimum charge stay null when they are missing or unparsable, rather
            // than becoming 0.
            return new FinanceChargePreferences
            {
                AnnualInterestRate = ParseOptionalDecimal(GetNodeText(financeChargeNode, "AnnualInterestRate")),
                MinFinanceCharge = ParseOptionalDecimal(GetNodeText(financeChargeNode, "MinFinanceCharge")),
                GracePeriod = GetNodeInteger(financeChargeNode, "GracePeriod"),
                FinanceChargeAccountListID = GetNodeText(financeChargeNode, "FinanceChargeAccountRef", "ListID"),
                FinanceChargeAccountFullName = GetNodeText(financeChargeNode, "FinanceChargeAccountRef", "FullName"),
                IsAssessingForOverdueCharges = GetNodeBool(financeChargeNode, "IsAssessingForOverdueCharges"),
                CalculateChargesFrom = GetNodeText(financeChargeNode, "CalculateChargesFrom"),
                IsMarkedToBePrinted = GetNodeBool(financeChargeNode, "IsMarkedToBePrinted")
            };
        }

        /// <summary>
        /// Parse jobs and estimates preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Jobs and estimates preferences</returns>
        private JobsAndEstimatesPreferences ParseJobsAndEstimatesPreferences(XmlNode preferencesNode)
        {
            // The jobs and estimates section may be absent from the response. In that case
            // IsUsingEstimates reports false.
            XmlNode jobsEstimatesNode = preferencesNode.SelectSingleNode("JobsAndEstimatesPreferences");
            if (jobsEstimatesNode == null) return null;

            return new JobsAndEstimatesPreferences
            {
                IsUsingEstimates = GetNodeBool(jobsEstimatesNode, "IsUsingEstimates"),
                IsUsingProgressInvoicing = GetNodeBool(jobsEstimatesNode, "IsUsingProgressInvoicing"),
                IsPrintingItemsWithZeroAmounts = GetNodeBool(jobsEstimatesNode, "IsPrintingItemsWithZeroAmounts")
            };
        }

        /// <summary>
        /// Parse multicurrency preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Multicurrency preferences</returns>
        private MultiCurrencyPreferences ParseMultiCurrencyPreferences(XmlNode preferencesNode)
        {
            // The multicurrency section may be absent from the response. In that case
            // IsMultiCurrencyEnabled reports false.
            XmlNode multiCurrencyNode = preferencesNode.SelectSingleNode("MultiCurrencyPreferences");
            if (multiCurrencyNode == null) return null;

            return new MultiCurrencyPreferences
            {
                IsMultiCurrencyOn = ParseOptionalBool(GetNodeText(multiCurrencyNode, "IsMultiCurrencyOn")),
                HomeCurrencyListID = GetNodeText(multiCurrencyNode, "HomeCurrencyRef", "ListID"),
                HomeCurrencyFullName = GetNodeText(multiCurrencyNode, "HomeCurrencyRef", "FullName")
            };
        }

        /// <summary>
        /// Parse multi-location inventory preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Multi-location inventory preferences</returns>
        private MultiLocationInventoryPreferences ParseMultiLocationInventoryPreferences(XmlNode preferencesNode)
        {
            // The multi-location section may be absent from the response. When it is, the whole
            // object is null.
            XmlNode multiLocationNode = preferencesNode.SelectSingleNode("MultiLocationInventoryPreferences");
            if (multiLocationNode == null) return null;

            return new MultiLocationInventoryPreferences
            {
                IsMultiLocationInventoryAvailable = ParseOptionalBool(GetNodeText(multiLocationNode, "IsMultiLocationInventoryAvailable")),
                IsMultiLocationInventoryEnabled = ParseOptionalBool(GetNodeText(multiLocationNode, "IsMultiLocationInventoryEnabled"))
            };
        }

        /// <summary>
        /// Parse purchases and vendors preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Purchases and vendors preferences</returns>
        private PurchasesAndVendorsPreferences ParsePurchasesAndVendorsPreferences(XmlNode preferencesNode)
        {
            // The purchases section may be absent from the response. In that case IsUsingInventory
            // reports false.
            XmlNode purchasesVendorsNode = preferencesNode.SelectSingleNode("PurchasesAndVendorsPreferences");
            if (purchasesVendorsNode == null) return null;

            return new PurchasesAndVendorsPreferences
            {
                IsUsingInventory = GetNodeBool(purchasesVendorsNode, "IsUsingInventory"),
                DaysBillsAreDue = GetNodeInteger(purchasesVendorsNode, "DaysBillsAreDue"),
                IsAutomaticallyUsingDiscounts = GetNodeBool(purchasesVendorsNode, "IsAutomaticallyUsingDiscounts"),
                DefaultDiscountAccountListID = GetNodeText(purchasesVendorsNode, "DefaultDiscountAccountRef", "ListID"),
                DefaultDiscountAccountFullName = GetNodeText(purchasesVendorsNode, "DefaultDiscountAccountRef", "FullName")
            };
        }

        /// <summary>
        /// Parse reports preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Reports preferences</returns>
        private ReportsPreferences ParseReportsPreferences(XmlNode preferencesNode)
        {
            // The reports section may be absent from the response. In that case
            // GetSummaryReportBasis returns null.
            XmlNode reportsNode = preferencesNode.SelectSingleNode("ReportsPreferences");
            if (reportsNode == null) return null;

            return new ReportsPreferences
            {
                AgingReportBasis = GetNodeText(reportsNode, "AgingReportBasis"),
                SummaryReportBasis = GetNodeText(reportsNode, "SummaryReportBasis")
            };
        }

        /// <summary>
        /// Parse sales and customers preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Sales and customers preferences</returns>
        private SalesAndCustomersPreferences ParseSalesAndCustomersPreferences(XmlNode preferencesNode)
        {
            // The sales and customers section is optional in the response. When it is absent, the
            // whole object is null.
            XmlNode salesCustomersNode = preferencesNode.SelectSingleNode("SalesAndCustomersPreferences");
            if (salesCustomersNode == null) return null;

            // Parse price levels preferences
            XmlNode priceLevelsNode = salesCustomersNode.SelectSingleNode("PriceLevels");
            // PriceLevels stays null when the PriceLevels node is absent. That lets callers tell
            // "absent" apart from "off".
            PriceLevelsPreferences priceLevels = null;

            // PriceLevels is nested inside SalesAndCustomersPreferences, so it is searched from
            // salesCustomersNode rather than from the root.
            if (priceLevelsNode != null)
            {
                priceLevels = new PriceLevelsPreferences
                {
                    IsUsingPriceLevels = GetNodeBool(priceLevelsNode, "IsUsingPriceLevels"),
                    IsRoundingSalesPriceUp = ParseOptionalBool(GetNodeText(priceLevelsNode, "IsRoundingSalesPriceUp"))
                };
            }

            // DefaultMarkup goes through ParseOptionalDecimal, so a missing or unparsable value is
            // null.
            return new SalesAndCustomersPreferences
            {
                DefaultShipMethodListID = GetNodeText(salesCustomersNode, "DefaultShipMethodRef", "ListID"),
                DefaultShipMethodFullName = GetNodeText(salesCustomersNode, "DefaultShipMethodRef", "FullName"),
                DefaultFOB = GetNodeText(salesCustomersNode, "DefaultFOB"),
                DefaultMarkup = ParseOptionalDecimal(GetNodeText(salesCustomersNode, "DefaultMarkup")),
                IsTrackingReimbursedExpensesAsIncome = GetNodeBool(salesCustomersNode, "IsTrackingReimbursedExpensesAsIncome"),
                IsAutoApplyingPayments = GetNodeBool(salesCustomersNode, "IsAutoApplyingPayments"),
                PriceLevels = priceLevels
            };
        }

        /// <summary>
        /// Parse sales tax preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Sales tax preferences</returns>
        private SalesTaxPreferences ParseSalesTaxPreferences(XmlNode preferencesNode)
        {
            // The sales tax section is optional in the response. When it is absent,
            // GetDefaultSalesTaxListID returns null.
            XmlNode salesTaxNode = preferencesNode.SelectSingleNode("SalesTaxPreferences");
            if (salesTaxNode == null) return null;

            // The ListID and FullName of each Ref are read from the same child element as separate
            // fields.
            return new SalesTaxPreferences
            {
                DefaultItemSalesTaxListID = GetNodeText(salesTaxNode, "DefaultItemSalesTaxRef", "ListID"),
                DefaultItemSalesTaxFullName = GetNodeText(salesTaxNode, "DefaultItemSalesTaxRef", "FullName"),
                PaySalesTax = GetNodeText(salesTaxNode, "PaySalesTax"),
                DefaultTaxableSalesTaxCodeListID = GetNodeText(salesTaxNode, "DefaultTaxableSalesTaxCodeRef", "ListID"),
                DefaultTaxableSalesTaxCodeFullName = GetNodeText(salesTaxNode, "DefaultTaxableSalesTaxCodeRef", "FullName"),
                DefaultNonTaxableSalesTaxCodeListID = GetNodeText(salesTaxNode, "DefaultNonTaxableSalesTaxCodeRef", "ListID"),
                DefaultNonTaxableSalesTaxCodeFullName = GetNodeText(salesTaxNode, "DefaultNonTaxableSalesTaxCodeRef", "FullName"),
                IsUsingVendorTaxCode = ParseOptionalBool(GetNodeText(salesTaxNode, "IsUsingVendorTaxCode")),
                IsUsingCustomerTaxCode = ParseOptionalBool(GetNodeText(salesTaxNode, "IsUsingCustomerTaxCode")),
                IsUsingAmountsIncludeTax = ParseOptionalBool(GetNodeText(salesTaxNode, "IsUsingAmountsIncludeTax"))
            };
        }

        /// <summary>
        /// Parse time tracking preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Time tracking preferences</returns>
        private TimeTrackingPreferences ParseTimeTrackingPreferences(XmlNode preferencesNode)
        {
            // The time tracking section is optional in the response. When it is absent, the whole
            // object is null.
            XmlNode timeTrackingNode = preferencesNode.SelectSingleNode("TimeTrackingPreferences");
            if (timeTrackingNode == null) return null;

            // FirstDayOfWeek is kept as the raw text from the response. It is not converted to
            // DayOfWeek.
            return new TimeTrackingPreferences
            {
                FirstDayOfWeek = GetNodeText(timeTrackingNode, "FirstDayOfWeek")
            };
        }

        /// <summary>
        /// Parse current application access rights from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Current application access rights</returns>
        private CurrentAppAccessRights ParseCurrentAppAccessRights(XmlNode preferencesNode)
        {
            // The access rights section is optional in the response. When it is absent, the whole
            // object is null.
            XmlNode appAccessNode = preferencesNode.SelectSingleNode("CurrentAppAccessRights");
            if (appAccessNode == null) return null;

            return new CurrentAppAccessRights
            {
                IsAutomaticLoginAllowed = GetNodeBool(appAccessNode, "IsAutomaticLoginAllowed"),
                AutomaticLoginUserName = GetNodeText(appAccessNode, "AutomaticLoginUserName"),
                IsPersonalDataAccessAllowed = GetNodeBool(appAccessNode, "IsPersonalDataAccessAllowed")
            };
        }

        /// <summary>
        /// Parse items and inventory preferences from XML
        /// </summary>
        /// <param name="preferencesNode">XML node for preferences</param>
        /// <returns>Items and inventory preferences</returns>
        private ItemsAndInventoryPreferences ParseItemsAndInventoryPreferences(XmlNode preferencesNode)
        {
            // The items and inventory section is optional in the response. When it is absent, the
            // whole object is null.
            XmlNode itemsInventoryNode = preferencesNode.SelectSingleNode("ItemsAndInventoryPreferences");
            if (itemsInventoryNode == null) return null;

            // Tag lookups are case-sensitive, so each name here must match the response exactly,
            // including the lower-case "isTracking" names. IsTrackingSerialOrLotNumber is kept as
            // text, not parsed as a bool.
            return new ItemsAndInventoryPreferences
            {
                EnhancedInventoryReceivingEnabled = ParseOptionalBool(GetNodeText(itemsInventoryNode, "EnhancedInventoryReceivingEnabled")),
                IsTrackingSerialOrLotNumber = GetNodeText(itemsInventoryNode, "IsTrackingSerialOrLotNumber"),
                IsTrackingOnSalesTransactionsEnabled = ParseOptionalBool(GetNodeText(itemsInventoryNode, "isTrackingOnSalesTransactionsEnabled")),
                IsTrackingOnPurchaseTransactionsEnabled = ParseOptionalBool(GetNodeText(itemsInventoryNode, "isTrackingOnPurchaseTransactionsEnabled")),
                IsTrackingOnInventoryAdjustmentEnabled = ParseOptionalBool(GetNodeText(itemsInventoryNode, "isTrackingOnInventoryAdjustmentEnabled")),
                IsTrackingOnBuildAssemblyEnabled = ParseOptionalBool(GetNodeText(itemsInventoryNode, "isTrackingOnBuildAssemblyEnabled")),
                FIFOEnabled = ParseOptionalBool(GetNodeText(itemsInventoryNode, "FIFOEnabled")),
                FIFOEffectiveDate = ParseOptionalDate(GetNodeText(itemsInventoryNode, "FIFOEffectiveDate")),
                IsRSBEnabled = ParseOptionalBool(GetNodeText(itemsInventoryNode, "IsRSBEnabled")),
                IsBarcodeEnabled = ParseOptionalBool(GetNodeText(itemsInventoryNode, "IsBarcodeEnabled"))
            };
        }

        /// <summary>
        /// Helper to parse a nullable boolean from a string
        /// </summary>
        private bool? ParseOptionalBool(string value)
        {
            // Null or empty text gives null, which keeps "not reported" apart from false.
            if (string.IsNullOrEmpty(value)) return null;
            // Only "true", in any letter case, gives true. Every other non-empty text, including
            // "1", gives false.
            return value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Helper to parse a nullable decimal from a string
        /// </summary>
        private decimal? ParseOptionalDecimal(string value)
        {
            // Null or empty text gives null instead of 0.
            if (string.IsNullOrEmpty(value)) return null;
            // QuickBooks writes numbers with a dot, so they are read in the invariant culture. Text
            // it cannot parse becomes null instead of throwing.
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result)) return result;
            return null;
        }

        /// <summary>
        /// Helper to parse a nullable DateTime from a string
        /// </summary>
        private DateTime? ParseOptionalDate(string value)
        {
            // Null or empty text gives null.
            if (string.IsNullOrEmpty(value)) return null;
            // TryParse uses the current culture, so a date like "2024-03-01" parses, while text it
            // cannot read becomes null.
            if (DateTime.TryParse(value, out DateTime result)) return result;
            return null;
        }
    }
}
