/*
 * Creates or updates a chain of customer records in QuickBooks. The list runs from the top-level
 * parent down to the deepest child, and each customer's resulting list ID becomes the ParentRef of
 * the next one. A dictionary called entityCache uses keys prefixed "customer_", "class_" and
 * "customertype_" to mark entities already handled, so work is skipped when the caller passes the
 * same dictionary again. Classes and customer types are created on demand. Sales tax, price level
 * and terms records must already exist in QuickBooks. The first failing record stops the loop, and
 * the outcome is reported through CustomerHierarchyResult.
 */
using System;
using System.Collections.Generic;
using MelreTor.Core.Services;
using MelreTor.Data;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;

namespace MelreTor
{
    public partial class MainWindowHelper
    {
        /// <summary>
        /// Processes the customer hierarchy starting from the parent.
        /// </summary>
        /// <param name="hierarchy">The hierarchy list, starting the from parent.</param>
        public CustomerHierarchyResult ProcessCustomerHierarchy(List<dynamic> hierarchy, QBConnectionContext? qbContext = null, Dictionary<string, object>? entityCache = null)
        {
            // Success starts true and only the two catch blocks clear it, so an empty hierarchy
            // returns success with every result list empty.
            var result = new CustomerHierarchyResult { Success = true };
            // Without a caller-supplied dictionary, caching lasts only for this call. A dictionary
            // passed in carries the handled IDs to later calls.
            entityCache ??= new Dictionary<string, dynamic?>();

            // parentName grows into the colon-separated path of the current record. Starting it
            // empty keeps a leading colon off the first name.
            String? parentName = "";
            // Null for the first record, so the top-level customer gets no ParentRef. After each
            // record it holds that record's list ID.
            String? parentReference = null;

            try
            {
                foreach (var customerRec in hierarchy)
                {
                    // An empty list ID is treated the same as a missing one. Null and empty then
                    // go through the same "new customer" checks below.
                    dynamic existingListId = string.IsNullOrEmpty(customerRec.CustomerQbdlistID) ? null : customerRec.CustomerQbdlistID;
                    string cacheKeyCustomer = $"customer_{existingListId}";

                    // A customer already cached is not sent to QuickBooks again. Its children
                    // still need it as their parent, so only the parent values are advanced.
                    if (!string.IsNullOrEmpty(existingListId) && entityCache.ContainsKey(cacheKeyCustomer))
                    {
                        // Already handled, only carry the parent information down the hierarchy
                        parentReference = existingListId;
                        // Keeps the name path in step with the records. For example, skipping
                        // "Acme" and then processing "Site 1" yields the path "Acme:Site 1".
                        parentName = parentName + (parentName.Length > 0 ? ":" : "") + (string)customerRec.FullName;
                        continue;
                    }

                    try
                    {
                        // ParentRef is the list ID of the previous record in the list, whether
                        // that record was processed or skipped, so the order of the input defines
                        // the nesting.
                        Customer customer = new Customer
                        {
                            CustomerQbdlistID = existingListId,
                            Name = customerRec.FullName,
                            CompanyName = customerRec.Company,
                            FirstName = customerRec.FirstName,
                            MiddleName = customerRec.MiddleInitials,
                            LastName = customerRec.LastName,
                            Phone = customerRec.PrimaryPhone,
                            AltPhone = customerRec.AlternatePhone,
                            Fax = customerRec.Fax,
                            Email = customerRec.PrimaryEmail,
                            ParentRef = parentReference
                        };

                        // Missing sub-fields fall back to "" rather than null. The lines are
                        // shifted only after all seven billing fields are set.
                        if (Utils.ObjHasProperty(customerRec, "BillingAddress"))
                        {
                            customer.BillAddr1 = customerRec?.BillingAddress?.PrefixLine1 ?? "";
                            customer.BillAddr2 = customerRec?.BillingAddress?.PrefixLine2 ?? "";
                            customer.BillAddr3 = customerRec?.BillingAddress?.Line1 ?? "";
                            customer.BillAddr4 = customerRec?.BillingAddress?.Line2 ?? "";
                            customer.BillCity = customerRec?.BillingAddress?.City ?? "";
                            customer.BillState = customerRec?.BillingAddress?.State ?? "";
                            customer.BillPostalCode = customerRec?.BillingAddress?.ZipCode ?? "";
                            customer.ShiftBillingAddressLines();
                        }

                        // Same mapping as billing, applied to the ship fields from the service
                        // address.
                        if (Utils.ObjHasProperty(customerRec, "ServiceAddress"))
                        {
                            customer.ShipAddr1 = customerRec?.ServiceAddress?.PrefixLine1 ?? "";
                            customer.ShipAddr2 = customerRec?.ServiceAddress?.PrefixLine2 ?? "";
                            customer.ShipAddr3 = customerRec?.ServiceAddress?.Line1 ?? "";
                            customer.ShipAddr4 = customerRec?.ServiceAddress?.Line2 ?? "";
                            customer.ShipCity = customerRec?.ServiceAddress?.City ?? "";
                            customer.ShipState = customerRec?.ServiceAddress?.State ?? "";
                            customer.ShipPostalCode = customerRec?.ServiceAddress?.ZipCode ?? "";
                            customer.ShiftShippingAddressLines();
                        }

                        // Check if class exists and update if it does, otherwise create the class
                        if (Utils.ObjHasProperty(customerRec, "ClassRecord"))
                        {
                            Class? classrec = Class.FromDynamicObject(customerRec.ClassRecord);
                            // The key is built even when the class has no list ID. The null check
                            // below keeps such a key from matching.
                            string cacheKeyClass = "class_" + classrec.ClassQbdlistID;

                            // A cache hit assigns the list ID without any QuickBooks call.
                            if (classrec.ClassQbdlistID != null && entityCache.ContainsKey(cacheKeyClass))
                            {
                                // Use cached value instead of making a QuickBooks query
                                customer.ClassListId = classrec.ClassQbdlistID;
                            }
                            else
                            {
                                // A non-empty list ID is treated as an existing class and updated.
                                // A null or empty ID falls to the create branch.
                                if (classrec.ClassQbdlistID != null && classrec.ClassQbdlistID.Length > 0)
                                {
                                    LogService.Log(nameof(ProcessCustomerHierarchy), $"Class {classrec.ClassName} exists, updating");
                                    ClassService.GetEditSequenceByListID(classrec.ClassQbdlistID, qbContext);
                                    // The ID returned by Update replaces the stored one, so it can
                                    // change here and what gets cached is the returned value.
                                    classrec.ClassQbdlistID = ClassService.Update(classrec, qbContext);
                                }
                                else
                                {
                                    LogService.Log(nameof(ProcessCustomerHierarchy), $"Class {classrec.ClassName} doesn't exist, creating");
                                    classrec.ClassQbdlistID = ClassService.Create(classrec, qbContext);
                                    // Pairs the local ClassID with the new list ID so the caller
                                    // can record the link.
                                    result.NewClasses.Add(new { ClassID = classrec.ClassID, ListID = classrec.ClassQbdlistID });
                                }

                                customer.ClassListId = classrec.ClassQbdlistID;

                                // Add to cache
                                if (classrec.ClassQbdlistID != null)
                                {
                                    // Only non-null IDs are cached, so a failed create is retried
                                    // on the next record that carries the same class.
                                    entityCache[cacheKeyClass] = true;
                                }
                            }
                        }

                        // Check if customer type exists and use it, otherwise create the customer type
                        if (Utils.ObjHasProperty(customerRec, "CustomerType"))
                        {
                            CustomerType? customertype = CustomerType.FromDynamicObject(customerRec.CustomerType);
                            string cacheKeyType = "customertype_" + customertype.TypeQbdlistID;

                            // A cache hit reuses the list ID with no QuickBooks call.
                            if (customertype.TypeQbdlistID != null && entityCache.ContainsKey(cacheKeyType))
                            {
                                // Use cached value instead of making a QuickBooks query
                                customer.TypeListId = customertype.TypeQbdlistID;
                            }
                            else
                            {
                                // Unlike classes, an existing customer type is used as is, with
                                // neither a lookup nor an update.
                                if (customertype.TypeQbdlistID != null && customertype.TypeQbdlistID.Length > 0)
                                {
                                    customer.TypeListId = customertype.TypeQbdlistID;
                                }
                                else
                                {
                                    LogService.Log(nameof(ProcessCustomerHierarchy), $"CustomerType {customertype.Type} doesn't exist, creating");
                                    customertype.TypeQbdlistID = TypeService.CreateCustomerType(customertype);
                                    // Pairs the local TypeID with the new list ID for the caller.
                                    result.NewCustomerTypes.Add(new { TypeID = customertype.TypeID, ListID = customertype.TypeQbdlistID });
                                    customer.TypeListId = customertype.TypeQbdlistID;
                                }

                                // Add to cache
                                if (customertype.TypeQbdlistID != null)
                                {
                                    entityCache[cacheKeyType] = true;
                                }
                            }
                        }


                        // Check if the sales tax exists and assign to record if needed
                        if (Utils.ObjHasProperty(customerRec, "SalesTaxRecord"))
                        {
                            SalesTax? salesTaxRec = SalesTax.FromDynamicObject(customerRec.SalesTaxRecord);

                            // Sales tax is only looked up, never created. A non-null edit sequence
                            // is the proof that the record exists.
                            string? salesTaxEditSequence = SalesTaxService.GetEditSequenceByListID(salesTaxRec.SalesTaxQbdlistID, qbContext);
                            if (salesTaxRec.SalesTaxCombinedRate == true)
                            {
                                // Combined-rate taxes are checked as sales tax groups instead, and
                                // this result replaces the single-item lookup above.
                                salesTaxEditSequence = SalesTaxGroupService.GetEditSequenceByListID(salesTaxRec.SalesTaxQbdlistID, qbContext);
                            }

                            if (salesTaxEditSequence != null)
                            {
                                customer.SalesTaxListId = salesTaxRec.SalesTaxQbdlistID;
                            }
                            else
                            {
                                LogService.Log($"(ProcessCustomerHierarchy) Could not locate sales tax {salesTaxRec.Name} (ID {salesTaxRec.SalesTaxQbdlistID}) in QuickBooks while associating with ${customer.Name}");
                                // Caught by the per-record catch below, which stops the whole
                                // hierarchy rather than saving the customer without its tax.
                                throw new Exception($"Sales tax '{salesTaxRec.Name}' assigned to customer '{customer.Name}' is not present in QuickBooks");
                            }
                        }


                        // Check if the PricingOptionRecord exists and assign to record if needed
                        if (Utils.ObjHasProperty(customerRec, "PricingOptionRecord"))
                        {
                            PricingOption? priceRec = PricingOption.FromDynamicObject(customerRec.PricingOptionRecord);

                            // Verify the Price Level exists in QB
                            if (PriceLevelService.GetEditSequenceByListID(priceRec.PricingOptionQbdlistID, qbContext) != null)
                            {
                                customer.PriceLevelListId = priceRec.PricingOptionQbdlistID;
                            }
                            else
                            {
                                LogService.Log($"(ProcessCustomerHierarchy) Could not locate price level {priceRec.PricingOptionName} (ID {priceRec.PricingOptionQbdlistID}) in QuickBooks while associating with ${customer.Name}");
                                throw new Exception($"Price level record '{priceRec.PricingOptionName}' assigned to customer '{customer.Name}' is not present in QuickBooks.");
                            }
                        }


                        // Check if the TermsRecord exists and assign to record if needed
                        if (Utils.ObjHasProperty(customerRec, "TermsRecord"))
                        {
                            Terms? termsRec = Terms.FromDynamicObject(customerRec.TermsRecord);

                            // Verify the Terms record exists in QB
                            if (TermsService.GetEditSequenceByListID(termsRec.TermsQbdlistID, qbContext) != null)
                            {
                                customer.TermsListId = termsRec.TermsQbdlistID;
                            }
                            else
                            {
                                LogService.Log($"(ProcessCustomerHierarchy) Could not locate terms {termsRec.Name} (ID {termsRec.TermsQbdlistID}) in QuickBooks while associating with ${customer.Name}");
                                throw new Exception($"Terms record '{termsRec.Name}' assigned to customer '{customer.Name}' is not present in QuickBooks.");
                            }
                        }

                        // The path now includes this record. For example, "Acme" plus "Site 1"
                        // gives "Acme:Site 1", which is the name looked up below.
                        parentName = parentName + (parentName.Length > 0 ? ":" : "") + customer.Name;

                        string? editSequence = null;
                        // Defaults to the incoming ID. Only the update or create calls below
                        // replace it.
                        string? customerListId = customer.CustomerQbdlistID;
                        // A known list ID leads to an edit sequence lookup. Without one, a record
                        // already found under the full path name is a duplicate, and creating the
                        // customer is refused.
                        if (customer.CustomerQbdlistID != null)
                        {
                            // Try to get by ListID
                            editSequence = CustomerService.GetEditSequenceByListID(customer.CustomerQbdlistID, qbContext);
                        }
                        else if (CustomerService.FindListIDByName(parentName, qbContext) != null)
                        {
                            throw new Exception(String.Format("A record with the name {0} already exists", customer.Name));
                        }

                        // Non-null only when the record was given a list ID and QuickBooks still
                        // knows it.
                        if (editSequence != null)
                        {
                            LogService.Log(nameof(ProcessCustomerHierarchy), $"Customer {customer.Name} exists, updating ({customer.CustomerQbdlistID} Seq: {editSequence}");
                            customerListId = CustomerService.UpdateWithRetries(customer, editSequence, qbContext);
                        }
                        else
                        {
                            // A list ID that QuickBooks cannot find is reported as an error rather
                            // than silently creating a second customer.
                            if (customer.CustomerQbdlistID != null)
                            {
                                throw new Exception("The specified customer (" + customer.Name + ") has been previously exported from to Smart Service Cloud but cannot be found in QuickBooks.\n" +
                                    "Please ensure the correct QuickBooks company file is loaded.");
                            }
                            LogService.Log(nameof(ProcessCustomerHierarchy), "Customer " + customer.Name + " doesn't exist, creating");
                            customerListId = CustomerService.Create(customer, qbContext);
                            // Pairs the local CustomerID with the new list ID so the caller can
                            // store it.
                            result.NewCustomers.Add(new { CustomerID = customerRec.CustomerID, ListID = customerListId });
                        }

                        customer.CustomerQbdlistID = customerListId;
                        // Becomes the ParentRef of the next, deeper record.
                        parentReference = customerListId;
                        result.ProcessedCustomers.Add(customer);

                        // Cache the customer if newly created or updated
                        if (customerListId != null)
                        {
                            // Keyed by the returned ID, so a later call with the same cache skips
                            // this customer.
                            entityCache["customer_" + customerListId] = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Records after the failure are not attempted. Customers written before it
                        // stay in QuickBooks and remain in ProcessedCustomers.
                        LogService.Log(nameof(ProcessCustomerHierarchy), string.Format("Failed to process customer {0}: {1}", customerRec?.FullName, ex.Message));
                        result.Success = false;
                        result.ErrorMessage = ex.Message;
                        break; // Stop processing on error
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches errors outside the per-record try, such as those raised while reading a
                // skipped record's name.
                LogService.Log(nameof(ProcessCustomerHierarchy), "Unexpected error in ProcessCustomerHierarchy: " + ex.Message);
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            // When Success is false, ErrorMessage holds the message of the exception that stopped
            // processing.
            return result;
        }
    }
}
