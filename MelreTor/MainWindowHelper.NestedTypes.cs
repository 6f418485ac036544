/*
 * Groups two nested data holders for MainWindowHelper: a record bundling five account references,
 * and a mutable result object reporting whether a customer hierarchy step succeeded, with lists of
 * created and processed items.
 */
using System.Collections.Generic;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;

namespace MelreTor
{
    public partial class MainWindowHelper
    {
        /// <summary>
        /// Positional record, so two instances compare equal when all five accounts are equal.
        /// </summary>
        public record AccountReferences(
            AccountService.Account IncomeAccount,
            AccountService.Account InventoryAssetAccount,
            AccountService.Account AssetAccount,
            AccountService.Account CogsAccount,
            AccountService.Account ExpenseAccount
        );

        public class CustomerHierarchyResult
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public List<object> NewCustomers { get; set; }
            public List<Customer> ProcessedCustomers { get; set; }
            public List<object> NewClasses { get; set; }
            public List<object> NewCustomerTypes { get; set; }
            public List<object> NewSalesTax { get; set; }
            public List<object> NewTerms { get; set; }
            public List<object> NewPricingOptions { get; set; }

            /// <summary>
            /// Every list starts empty so callers can add or enumerate without null checks;
            /// ErrorMessage stays null and Success false until set.
            /// </summary>
            public CustomerHierarchyResult()
            {
                NewCustomers = new List<object>();
                ProcessedCustomers = new List<Customer>();
                NewClasses = new List<object>();
                NewCustomerTypes = new List<object>();
                NewSalesTax = new List<object>();
                NewTerms = new List<object>();
                NewPricingOptions = new List<object>();
            }
        }
    }
}
