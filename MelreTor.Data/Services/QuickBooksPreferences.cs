/*
 * Holds a snapshot of QuickBooks Desktop company preferences as plain data objects, one per
 * preference group, plus a timestamp on the root. The classes have no behaviour and nothing here
 * fills them, so whatever code populates them decides every value. Fields use plain bool or int
 * where a missing value should read as false or 0, and Nullable<bool>, decimal? or DateTime? where
 * "not set" must stay distinct from false, zero or a default date.
 */
using System;

namespace MelreTor.Data.Services
{
    /// <summary>
    /// Class that represents Quickbooks desktop preferences
    /// </summary>
    public class QuickBooksPreferences
    {
        /// <summary>
        /// Each group property is a reference that stays null until assigned, so readers must
        /// null-check a group before reading its fields.
        /// </summary>
        public AccountingPreferences AccountingPreferences { get; set; }
        public FinanceChargePreferences FinanceChargePreferences { get; set; }
        public JobsAndEstimatesPreferences JobsAndEstimatesPreferences { get; set; }
        public MultiCurrencyPreferences MultiCurrencyPreferences { get; set; }
        public MultiLocationInventoryPreferences MultiLocationInventoryPreferences { get; set; }
        public PurchasesAndVendorsPreferences PurchasesAndVendorsPreferences { get; set; }
        public ReportsPreferences ReportsPreferences { get; set; }
        public SalesAndCustomersPreferences SalesAndCustomersPreferences { get; set; }
        public SalesTaxPreferences SalesTaxPreferences { get; set; }
        public TimeTrackingPreferences TimeTrackingPreferences { get; set; }
        public CurrentAppAccessRights CurrentAppAccessRights { get; set; }

        public ItemsAndInventoryPreferences ItemsAndInventoryPreferences { get; set; }
        /// <summary>
        /// LastUpdated is a non-nullable DateTime, so an object never stamped holds
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// Class that represents accounting preferences in Quickbooks Desktop
    /// </summary>
    public class AccountingPreferences
    {
        public bool IsUsingAccountNumbers { get; set; }
        public bool IsRequiringAccounts { get; set; }
        public bool IsUsingClassTracking { get; set; }
        public string AssignClassesTo { get; set; }
        public bool IsUsingAuditTrail { get; set; }
        public bool IsAssigningJournalEntryNumbers { get; set; }
        /// <summary>
        /// Nullable so a company with no closing date reads as null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? ClosingDate { get; set; }
    }

    /// <summary>
    /// Represents Finance Charge Preferences in Quickbooks
    /// </summary>
    public class FinanceChargePreferences
    {
        /// <summary>
        /// Both amounts are nullable, so an absent rate or minimum stays null rather than
        /// collapsing to 0 as GracePeriod does.
        /// </summary>
        public decimal? AnnualInterestRate { get; set; }
        public decimal? MinFinanceCharge { get; set; }
        /// <summary>
        /// A plain int, so a missing grace period and a grace period of 0 are indistinguishable.
        /// </summary>
        public int GracePeriod { get; set; }
        public string FinanceChargeAccountListID { get; set; }
        public string FinanceChargeAccountFullName { get; set; }
        public bool IsAssessingForOverdueCharges { get; set; }
        public string CalculateChargesFrom { get; set; }
        public bool IsMarkedToBePrinted { get; set; }
    }

    public class JobsAndEstimatesPreferences
    {
        public bool IsUsingEstimates { get; set; }
        public bool IsUsingProgressInvoicing { get; set; }
        public bool IsPrintingItemsWithZeroAmounts { get; set; }
    }

    public class MultiCurrencyPreferences
    {
        /// <summary>
        /// Three states: true, false, or null when no value was set; code testing this must handle
        /// null, not only true and false.
        /// </summary>
        public Nullable<bool> IsMultiCurrencyOn { get; set; }
        public string HomeCurrencyListID { get; set; }
        public string HomeCurrencyFullName { get; set; }
    }

    public class MultiLocationInventoryPreferences
    {
        public Nullable<bool> IsMultiLocationInventoryAvailable { get; set; }
        public Nullable<bool> IsMultiLocationInventoryEnabled { get; set; }
    }

    public class PurchasesAndVendorsPreferences
    {
        public bool IsUsingInventory { get; set; }
        public int DaysBillsAreDue { get; set; }
        public bool IsAutomaticallyUsingDiscounts { get; set; }
        public string DefaultDiscountAccountListID { get; set; }
        public string DefaultDiscountAccountFullName { get; set; }
    }

    public class ReportsPreferences
    {
        /// <summary>
        /// Both bases are stored as free text with no validation, so comparisons depend on the
        /// exact strings assigned.
        /// </summary>
        public string AgingReportBasis { get; set; }
        public string SummaryReportBasis { get; set; }
    }

    public class SalesAndCustomersPreferences
    {
        public string DefaultShipMethodListID { get; set; }
        public string DefaultShipMethodFullName { get; set; }
        public string DefaultFOB { get; set; }
        public decimal? DefaultMarkup { get; set; }
        public bool IsTrackingReimbursedExpensesAsIncome { get; set; }
        public bool IsAutoApplyingPayments { get; set; }
        /// <summary>
        /// A nested group that can be null even when its parent object is set.
        /// </summary>
        public PriceLevelsPreferences PriceLevels { get; set; }
    }

    public class PriceLevelsPreferences
    {
        public bool IsUsingPriceLevels { get; set; }
        public Nullable<bool> IsRoundingSalesPriceUp { get; set; }
    }

    public class SalesTaxPreferences
    {
        public string DefaultItemSalesTaxListID { get; set; }
        public string DefaultItemSalesTaxFullName { get; set; }
        /// <summary>
        /// Kept as a string rather than a flag or enum, so any value assigned is accepted as is.
        /// </summary>
        public string PaySalesTax { get; set; }
        public string DefaultTaxableSalesTaxCodeListID { get; set; }
        public string DefaultTaxableSalesTaxCodeFullName { get; set; }
        public string DefaultNonTaxableSalesTaxCodeListID { get; set; }
        public string DefaultNonTaxableSalesTaxCodeFullName { get; set; }
        public Nullable<bool> IsUsingVendorTaxCode { get; set; }
        public Nullable<bool> IsUsingCustomerTaxCode { get; set; }
        public Nullable<bool> IsUsingAmountsIncludeTax { get; set; }
    }

    public class TimeTrackingPreferences
    {
        public string FirstDayOfWeek { get; set; }
    }

    public class CurrentAppAccessRights
    {
        public bool IsAutomaticLoginAllowed { get; set; }
        /// <summary>
        /// Nothing here ties this name to IsAutomaticLoginAllowed; the name can be set while the
        /// flag is false.
        /// </summary>
        public string AutomaticLoginUserName { get; set; }
        public bool IsPersonalDataAccessAllowed { get; set; }
    }

    public class ItemsAndInventoryPreferences
    {
        public Nullable<bool> EnhancedInventoryReceivingEnabled { get; set; }
        /// <summary>
        /// Despite the Is prefix this is a string, not a bool, so it can carry more than a yes or
        /// no value.
        /// </summary>
        public string IsTrackingSerialOrLotNumber { get; set; }
        public Nullable<bool> IsTrackingOnSalesTransactionsEnabled { get; set; }
        public Nullable<bool> IsTrackingOnPurchaseTransactionsEnabled { get; set; }
        public Nullable<bool> IsTrackingOnInventoryAdjustmentEnabled { get; set; }
        public Nullable<bool> IsTrackingOnBuildAssemblyEnabled { get; set; }
        public Nullable<bool> FIFOEnabled { get; set; }
        /// <summary>
        /// Set independently of FIFOEnabled; nothing here requires a date when FIFO is on, or
        /// clears it when FIFO is off.
        /// </summary>
        public DateTime? FIFOEffectiveDate { get; set; }
        public Nullable<bool> IsRSBEnabled { get; set; }
        public Nullable<bool> IsBarcodeEnabled { get; set; }
    }
}
