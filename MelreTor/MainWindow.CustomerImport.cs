/*
 * Imports customer-related lists from QuickBooks into the cloud database by running JavaScript
 * inside the embedded browser page. StartCustomerImportAsync shows a modal and logs the kind of
 * run. It then injects a script that rebuilds window.DataImporter and calls that object's
 * BeginImportProcess with 'customers'. In the page, each entry of DataImportList is read from the
 * host as JSON through pribenixApp.getDataSetJson. Each record is matched to existing cloud rows
 * by list ID, or by name where MatchOnName is set, and written with an Insert or Update through
 * $app.execute. Written rows collect in ProcessedRecordSets, so later sets can link to rows
 * written by earlier ones.
 */
using CefSharp;
using MelreTor.Services;
using MelreTor.Core.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using System.Collections.Generic;

namespace MelreTor
{
    public partial class MainWindow : Window
    {
		// --------------- Import Routines ---------------
		private async Task StartCustomerImportAsync(string fromModifiedDate)
		{
			// The modal is raised before the script is injected, so the user sees feedback while
			// the first evaluation is awaited. After that, the injected script reports progress
			// itself through pribenixApp.updateDialog, setProgressBarMaximum and
			// setProgressBarValue. A run ends with a displayDialog that says either "Import
			// complete!" or names the data set that failed. BeginImportProcess also ends with a
			// displayDialog, and returns before any data is read, when the current user has no
			// EmployeeRoles row with a matching EmployeeID and the RoleName 'QuickBooks'.
			ModalService.Instance.ShowModal("Importing customer data from QuickBooks", "Gathering data...");
			// Only null selects a full import. Any other value, an empty string included, is
			// logged as a modified-since run and takes the modified-only call below. In the page,
			// though, an empty fromModifiedDate is falsy, so BeginImportProcess leaves
			// importCustomersModifiedOnly false and every customer is still requested.
			LogService.Log(fromModifiedDate == null
				? "-------- Beginning Import Process (QB to Cloud, Customers - All)"
				: $"-------- Beginning Import Process (QB to Cloud, Customers - Modified since {fromModifiedDate})");

			// Loads the DataImporter script into the window
			var script = @"/**
* IMPORTANT: After modifying JavaScript files, you must save the Scripts.tt file in order to
* propagate the scripts to be retrieved by the application. If you don't do this, your changes
* to these files won't take effect!
*
* Data Import Flow:
* - MainWindow injects this script and calls appropriate request
* - This script calls related functions from MainWindowHelper to gather QB data
* - This script parses and inserts/updates data based on the model list below
* 
* Configuration for data imports from QuickBooks Desktop:
*
* The GetRecordIdentifier function is only used for scenarios where complex functions are needed
* rather than using the provided IdFieldName.
*
* @type {Array<{
	*   Name: string,                                 		// Display name of the import
	*   IdFieldName: string,                          		// Primary key field name in the database
	*   ListIdFieldName: string,                      		// Field name that stores the QuickBooks List ID
															// This should match the property name for the C# class
	
	*   ExistingIdsControllerName: string,            		// Controller name for fetching existing records
	*	MatchOnName : boolean,								// When importing, if no match for QBListId exists,
															// use the NameFieldName to match on name.
	*	NameFieldName: string,
	*   Models: Array<{                               		// Array of models to process for this import
	*     ControllerName: string,                     		// Controller name for database operations
	*     GetRecordValues: (record) => Array<{        		// Function to transform QB data to SSCloud database fields
															// 'record' is the serialized class object from .NET
	*       name: string,                             		// Database field name
	*       newValue: any                             		// Value to be stored
	*     }>,
	*     GetRecordIdentifier: (existingRecord) => Array<{  // Function to determine what value an existing record should be identified by
	*       name: string,                             		// Database field name
	*       value: any                                		// Value to be equal to
	*     }>,
	*	  CleanUp: ()										// Called after the record set has been processed
	*   }>,
	*	ProcessNestedRecords: (QBRecord, existingId)		// Used when you need to make records from a QB record
															// that belong to a table other than this Cloud recordset
															
															// Example: ItemGroup records, which contain both the parent
															// record (ItemGroup) and the sub-items (ItemGroupItems) in 
															// one QB record
	* }>}
	*
	* RecordSets contains an array of of arrays. The key is the Name of a corresponding 
	* data import list entry, while the value is the raw array of objects returned from
	* QuickBooks and parsed by the C# data classes.
	*
	* ProcessedRecordSets contains an array of arrays. The key to the array is the name of a
	* particular table's Controller, with the value being an array of records that have already
	* been successfully inserted into Cloud, thus giving us values such as the ID from the Cloud
	* database's record
	*
	* Note: CodeOnTime API controllers seem to not honor the case of the field value name.
	* Example: Database column named ClassQBDListID will be returned as ClassQbdlistID.
	* Because of this, I'll do my best to ensure class variables match the lowercase version.
	*/

function StringIsEmpty(str) {
	return (!str || 0 === str.length);
}

(function () {
	if (window.DataImporter) {
		delete window.DataImporter;
	}

	window.DataImporter = {
		Companies: [],
		Vendors: [],
		RecordSets: [],
		ProcessedRecordSets: [],
		SubCustomerIds: [],
		currentImportIndex: 0,
		addressMaps: {
			billing: new Map(),
			service: new Map()
		},
		existingRecordMaps: new Map(),

		DialogTitle: `Importing data from QuickBooks`,

		DataImportList: [
			{
				Name: `Classes`, 
				IdFieldName: 'ClassID',
				ListIdFieldName: 'ClassQbdlistID', 
				ExistingIdsControllerName: 'Classes',
				MatchOnName: true,
				NameFieldName: 'Class',
				Models: [{
					ControllerName: 'Classes',
					GetRecordValues: function (record) {
						return [
							{ name: 'Class', newValue: record.ClassName},
							{ name: 'ClassQBDListID', newValue: record.ClassQbdlistID}
						]
					}
				}]
			},

			{
				Name: `Sales Tax`,
				IdFieldName: 'SalesTaxID',
				ListIdFieldName: 'SalesTaxQbdlistID',
				ExistingIdsControllerName: 'SalesTax',
				Models: [{
					ControllerName: 'SalesTax',
					GetRecordValues: function (record) {
						return [
							{ name: 'SalesTaxQbdlistID', newValue: record.SalesTaxQbdlistID},
							{ name: 'SalesTax', newValue: record.Name },
							{ name: 'SalesTaxRate', newValue: record.Rate },
							{ name: 'SalesTaxCombinedRate', newValue: 0 }
						]
					}
				}]

			},
			{
				Name: `Sales Tax Groups`,
				IdFieldName: 'SalesTaxID',
				ListIdFieldName: 'SalesTaxQbdlistID',
				ExistingIdsControllerName: 'SalesTax',
				Models: [{
					ControllerName: 'SalesTax',
					GetRecordValues: function (record) {
						return [
							{ name: 'SalesTaxQbdlistID', newValue: record.SalesTaxQbdlistID},
							{ name: 'SalesTax', newValue: record.Name },
							{ name: 'SalesTaxCombinedRate', newValue: 1 }
						]
					}
				}],
				ProcessNestedRecords: async function (groupRecord, existingGroupId) {
					if (!groupRecord.taxItemIds || !Array.isArray(groupRecord.taxItemIds)) {
						console.log(""No child tax IDs found in tax group"", groupRecord)
						return
					}

					console.log(`Processing ${groupRecord.taxItemIds.length} items for tax group ${groupRecord.Name}`, groupRecord.taxItemIds)

					try {
						await window.DataImporter.DeleteTaxGroupItems(existingGroupId);
						console.log(`Deleted existing items for group tax ID ${existingGroupId}`);
					} catch (err) {
						console.error(`Failed to delete existing items for tax group ${groupRecord.Name}`, err);
					}

					console.log(""Searching Tax"", window.DataImporter.ProcessedRecordSets['SalesTax'])

					const parentRecord = window.DataImporter.ProcessedRecordSets['SalesTax']?.find(x => x.SalesTaxQbdlistID === groupRecord.SalesTaxQbdlistID)
					if (!parentRecord) {
						console.log(""Could not match groupRecord to processed tax record"", groupRecord)
						return
					}
					let parentRate = 0.0
					for (let childTaxId of groupRecord.taxItemIds) {

						const itemRecord = window.DataImporter.ProcessedRecordSets['SalesTax']?.find(x => x.SalesTaxQbdlistID === childTaxId)
						if (!itemRecord) {
							console.log(`Tax record with ListID ${childTaxId} not found for group tax ${groupRecord.Name}`)
							continue;
						}

						const newRecord = [
							{ name: 'SalesTaxID', newValue: parentRecord.SalesTaxID},
							{ name: 'CombinationSalesTax', newValue: itemRecord.SalesTax},
							{ name: 'CombinationSalesTaxRate', newValue: itemRecord.SalesTaxRate},
						]

						parentRate += itemRecord.SalesTaxRate

						try {
							await window.DataImporter.DataProcessPromise('SalesTaxCombinations', newRecord, 'Insert')

						} catch (err) {
							console.error(`Failed to add combination ${itemRecord.Name} to tax group ${groupRecord.Name}`, err)
						}
					}

					try {
						console.log(`Updating parent Tax Group ${groupRecord.Name} to combined rate`, parentRate)
						const updateParent = [
							{ name: 'SalesTaxID', value: parentRecord.SalesTaxID },
							{ name: 'SalesTaxRate', newValue: parentRate },
						]


						await window.DataImporter.DataProcessPromise('SalesTax', updateParent, 'Update')

					} catch (err) {
						console.error(`Failed to update combined rate for ${groupRecord.Name}`, err)
					}

				},
			},

			{
				Name: `Customer Types`,
				IdFieldName: 'TypeID',
				ListIdFieldName: 'TypeQbdlistID',
				ExistingIdsControllerName: 'CustomerTypes',
				Models: [{
					ControllerName: 'CustomerTypes',
					GetRecordValues: function (record) {
						return [
							{ name: 'Type', newValue: record.Type },
							{ name: 'TypeQbdlistID', newValue: record.TypeQbdlistID },

						]
					}
				}]
			},

			{
				Name: `Job Types`,
				IdFieldName: 'WorkOrderTypeID',
				ListIdFieldName: 'WorkOrderTypeQbdlistID',
				ExistingIdsControllerName: 'WorkOrderTypes',
				Models: [{
					ControllerName: 'WorkOrderTypes',
					GetRecordValues: function (record) {
						return [
							{ name: 'WorkOrderType', newValue: record.Name },
							{ name: 'WorkOrderTypeQbdlistID', newValue: record.WorkOrderTypeQbdlistID }

						]
					}
				}]
			},
			{
				Name: `AR Accounts`,
				IdFieldName: 'AraccountID',
				ListIdFieldName: 'AraccountQbdlistID',
				ExistingIdsControllerName: 'ARAccounts',
				Models: [{
					ControllerName: 'ARAccounts',
					GetRecordValues: function (record) {
						return [
							{ name: 'Araccount', newValue: record.Araccount },
							{ name: 'AraccountQbdlistID', newValue: record.AraccountQbdlistID }

						]
					}
				}]
			},

			{
				Name: `Employees`,
				IdFieldName: 'EmployeeID',
				ListIdFieldName: 'EmployeeQbdlistID',
				ExistingIdsControllerName: 'Employees',
				Models: [{
					ControllerName: 'Employees',
					GetRecordValues: function (record, isUpdate) {
						let vals = [
							{ name: 'EmployeeQbdlistID', newValue: record.EmployeeQbdlistID },
							{ name: 'FullName', newValue: record.Name },
							{ name: 'FirstName', newValue: record.FirstName },
							{ name: 'LastName', newValue: record.LastName },
							{ name: 'Line1', newValue: record.AddressLine1 },
							{ name: 'Line2', newValue: record.AddressLine2 },
							{ name: 'City', newValue: record.AddressCity },
							{ name: 'State', newValue: record.AddressState },
							{ name: 'ZipCode', newValue: record.AddressPostalCode },
							{ name: 'HomePhone', newValue: record.Phone },
							{ name: 'PhoneMobile', newValue: record.Mobile },
							{ name: 'Email', newValue: record.Email },
							{ name: 'SendWelcomeText', newValue: false },
							{ name: 'UserName', newValue: record.Name.replace(/\./g, '').replace(/ /g, '.')?.toLowerCase() },
						]
						if (!isUpdate) {
							vals.push({ name: 'Active', newValue: false })
						}
						return vals
					}
				}]
			},
			{
				Name: `Terms`,
				IdFieldName: 'TermsID',
				ListIdFieldName: 'TermsQbdlistID',
				ExistingIdsControllerName: 'PaymentTerms',
				Models: [{
					ControllerName: 'PaymentTerms',
					GetRecordValues: function (record) {
						return [
							{ name: 'Terms', newValue: record.Name },
							{ name: 'TermsDayOfMonthDue', newValue: record.TermsDayOfMonthDue },
							{ name: 'TermsDueDays', newValue: record.TermsDueDays },
							{ name: 'TermsQbdlistID', newValue: record.TermsQbdlistID },
							{ name: 'TermsType', newValue: record.TermsType }
						]
					},
					CleanUp: async function () {
						const processedTerms = window.DataImporter.ProcessedRecordSets['PaymentTerms']
						if (!processedTerms || processedTerms.length == 0) return

						const allTerms = await DataImporter.GetPaymentTerms()
						const deleteIds = allTerms.filter(x => x.TermsQbdlistID == null).map(x => x.TermsID)
						await DataImporter.DeletePaymentTermsByIds(deleteIds)

					}
				}]
			},
			{
				Name: `Vendors`,
				IdFieldName: 'VendorID',
				ListIdFieldName: 'VendorQbdlistID',
				ExistingIdsControllerName: 'Vendors',
				Models: [
					{
						ControllerName: 'BillingAddresses',
						GetRecordValues: function (record) {
							const address = DataImporter.GetAddressLines([
								record.AddressLine1,
								record.AddressLine2,
								record.AddressLine3,
								record.AddressLine4,
							], true)
							return [

								{ name: 'Line1', newValue: address.addressLines[0] },
								{ name: 'Line2', newValue: address.addressLines[1] },

								{ name: 'PrefixLine1', newValue: address.prefixLines[0] },
								{ name: 'PrefixLine2', newValue: address.prefixLines[1] },
								{ name: 'City', newValue: record.AddressCity },
								{ name: 'State', newValue: record.AddressState },
								{ name: 'ZipCode', newValue: record.AddressPostalCode },
								{ name: 'FullAddress', newValue: window.DataImporter.buildAddress(record.AddressLine1, record.AddressLine2, record.AddressCity, record.AddressState, record.AddressPostalCode) },
							]
						},
						GetRecordIdentifier: function (existingRecord) {
							if (existingRecord && existingRecord.BillingAddressID) return { name: 'BillingAddressID', value: existingRecord.BillingAddressID }
							return null
						}
					},

					{
						ControllerName: 'Vendors',
						GetRecordValues: function (record) {
							const processedTerms = window.DataImporter.ProcessedRecordSets['PaymentTerms'] ?? []
							const termsRecord = processedTerms.find(x => x.TermsQbdlistID === record.TermsRef)

							let vendorRecord = [
								{ name: 'Active', newValue: true },
								{ name: 'VendorQbdlistID', newValue: record.ListID },
								{ name: 'Company', newValue: record.CompanyName },
								{ name: 'FullName', newValue: record.Name },
								{ name: 'FirstName', newValue: record.FirstName },
								{ name: 'MiddleName', newValue: record.MiddleName },
								{ name: 'LastName', newValue: record.LastName },
								{ name: 'PrimaryPhone', newValue: record.Phone },
								{ name: 'AlternatePhone', newValue: record.AltPhone },
								{ name: 'Mobile', newValue: record.MobilePhone },
								{ name: 'Website', newValue: record.Website },
								{ name: 'Fax', newValue: record.Fax },
								{ name: 'PrimaryEmail', newValue: record.Email },
								{ name: 'BillingAddressID', newValue: record.BillingAddressID }

							]

							if (termsRecord) vendorRecord.push({ name: 'TermsID', newValue: termsRecord.TermsID })

							return vendorRecord
						}
					}
				]
			},
			{
				Name: `Items`,
				IdFieldName: 'ItemID',
				ListIdFieldName: 'ItemQbdlistID',
				ExistingIdsControllerName: 'Items',
				MatchOnName: true,
				NameFieldName: 'Item',
				Models: [{
					ControllerName: 'Items',
					GetRecordValues: function (record, isUpdate) {
						// Important: Setting UoM reference depends on Units of Measure being imported first
						let uomid = 2
						if (record.UnitOfMeasureSetRef && record.UnitOfMeasureSetRef.length > 0) {
							const matchingUom = window.DataImporter.RecordSets['Unit of Measure']?.find(x => x.UomqbdlistID === record.UnitOfMeasureSetRef)
							if (matchingUom) uomid = matchingUom.UomID
						}

						let newRecord = [
							{ name: 'ItemQBDListID', newValue: record.ItemQbdlistID },
							{ name: 'Item', newValue: record.Item },
							{ name: 'Quantity', newValue: record.Quantity ?? 0 },
							{ name: 'UnitCost', newValue: record.UnitCost },
							{ name: 'Rate', newValue: record.Rate },
							{ name: 'Taxable', newValue: record?.SalesTaxCodeName?.toLowerCase() === 'tax' },
							{ name: 'Description', newValue: record.Description },
							{ name: 'Uomid', newValue: uomid },
							{ name: 'Active', newValue: true },
							{ name: 'BalanceOnHand', newValue: record.BalanceOnHand ?? 0 }
						]

						if (record.PrefVendorListId && record.PrefVendorListId.length > 0) {
							console.log(`${record.Item} has vendor`, record.PrefVendorListId)
							console.log(window.DataImporter.ProcessedRecordSets['Vendors'])
							const matchingVendor = window.DataImporter.ProcessedRecordSets['Vendors']?.find(x => x.VendorQbdlistID === record.PrefVendorListId)
							console.log(""Matched Vendor"", matchingVendor)
							if (matchingVendor) newRecord.push({ name: ""VendorID"", newValue: matchingVendor.VendorID })
							
						}

						// We don't want to include these values unless it's a first time import
						if (!isUpdate) {
							newRecord.push({ name: 'Category', newValue: record.Category })
						}

						return newRecord

					}
				}]
			},
			{
				Name: `Pricing Options`,
				IdFieldName: 'PricingOptionID',
				ListIdFieldName: 'PricingOptionQbdlistID',
				ExistingIdsControllerName: 'PricingOptions',
				Models: [{
					ControllerName: 'PricingOptions',
					GetRecordValues: function (record) {
						return [
							{ name: 'PricingOptionQbdlistID', newValue: record.PricingOptionQbdlistID },
							{ name: 'PricingOptionName', newValue: record.PricingOptionName },
							{ name: 'PricingOptionType', newValue: record.PricingOptionType },
							{ name: 'PricingOptionActive', newValue: true },
							{ name: 'PricingOptionPercentage', newValue: record.PricingOptionPercentage },

						]
					}
				}],
				ProcessNestedRecords: async function (record, existingRecordId) {
					if (!record.Items || !Array.isArray(record.Items)) {
						console.log(""No items array found in record"", record)
						return
					}

					console.log(`Processing ${record.Items.length} items for record ${record.PricingOptionName}`)

					try {
						await window.DataImporter.DeletePricingOptionItems(existingRecordId);
						console.log(`Deleted existing items for pricing option ID ${existingRecordId}`);
					} catch (err) {
						console.error(`Failed to delete existing items for pricing option ${record.PricingOptionName}`, err);
					}

					console.log(""Searching Items"", window.DataImporter.ProcessedRecordSets['Items'])
					for (let item of record.Items) {

						const itemRecord = window.DataImporter.ProcessedRecordSets['Items']?.find(x => x.ItemQbdlistID === item.ItemListId)
						if (!itemRecord) {
							console.log(`Item with ListID ${item.ItemListId} not found for record ${record.PricingOptionName}`)
							continue;
						}

						const newRecord = [
							{ name: 'PricingOptionID', newValue: existingRecordId},
							{ name: 'ItemID', newValue: itemRecord.ItemID},
							{ name: 'PricingOptionType', newValue: item.PricingOptionType},
							{ name: 'PricingOptionPerItemCustomPrice', newValue: item.PricingOptionPerItemCustomPrice }

						]

						try {
							await window.DataImporter.DataProcessPromise('PricingOptionItems', newRecord, 'Insert')
						} catch (err) {
							console.error(`Failed to add item ${itemRecord.Name} to pricing option ${record.PricingOptionName}`, err)
						}
					}
				}
			},
			{
				Name: `Bundles`,
				IdFieldName: 'ItemID',
				ListIdFieldName: 'ItemQbdlistID',
				ExistingIdsControllerName: 'Items',
				MatchOnName: true,
				NameFieldName: 'Item',
				Models: [{
					ControllerName: 'Items',
					GetRecordValues: function (record) {
						return [
							{ name: 'ItemQbdlistID', newValue: record.QbdlistID },
							{ name: 'Item', newValue: record.Name },
							{ name: 'Description', newValue: record.Description || '' },
							{ name: 'Category', newValue: 'Bundle' },
							{ name: 'BundlePrintInGroup', newValue: record.PrintItemInGroup || false },
							{ name: 'Quantity', newValue: 1 },
							{ name: 'Taxable', newValue: false },
							{ name: 'Uomid', newValue: 2 },
							{ name: 'UnitCost', newValue: 0 },
							{ name: 'Rate', newValue: 0 },
							{ name: 'Active', newValue: true }
						]
					}
				}],
				ProcessNestedRecords: async function (bundleRecord, existingBundleId) {
					if (!bundleRecord.Items || !Array.isArray(bundleRecord.Items)) {
						console.log(""No items array found in group"", bundleRecord)
						return
					}

					console.log(`Processing ${bundleRecord.Items.length} items for group ${bundleRecord.Name}`)

					// First, delete any existing BundleItems for this group -- this is because
					// we don't have sufficient data to match and update existing records. Best to
					// just flush what we had.
					try {
						await window.DataImporter.DeleteBundleItems(existingBundleId);
						console.log(`Deleted existing items for bundle ID ${existingBundleId}`);
					} catch (err) {
						console.error(`Failed to delete existing items for group ${bundleRecord.Name}`, err);
					}

					console.log(""Searching Items"", window.DataImporter.ProcessedRecordSets['Items'])
					let bundleSort = 10
					for (let item of bundleRecord.Items) {

						const itemRecord = window.DataImporter.ProcessedRecordSets['Items']?.find(x => x.ItemQbdlistID === item.ListID)
						if (!itemRecord) {
							console.log(`Item with ListID ${item.ListID} not found for bundle ${bundleRecord.Name}`)
							continue;
						}

						const newRecord = [
							{ name: 'BundleID', newValue: existingBundleId},
							{ name: 'ItemID', newValue: itemRecord.ItemID},
							{ name: 'BundleQuantity', newValue: item.GroupQuantity || 0 },
							{ name: 'Sort', newValue: bundleSort}
						]
						bundleSort += 10


						try {
							await window.DataImporter.DataProcessPromise('BundleItems', newRecord, 'Insert')
						} catch (err) {
							console.error(`Failed to add item ${itemRecord.Name} to group ${bundleRecord.Name}`, err)
						}
					}
				},
			},
			{
				Name: `Customers`,
				IdFieldName: 'CustomerID',
				ListIdFieldName: 'CustomerQbdlistID',
				ExistingIdsControllerName: 'Customers',

				// Order of operations is important here. First, process the addresses so that the new records
				// can be created. Then process the customers and link the new address records to the customer
				// via their ID fields.
				Models: [
					{
						ControllerName: 'BillingAddresses',
						GetRecordValues: function (record) {
							const address = DataImporter.GetAddressLines([
								record.BillAddr1,
								record.BillAddr2,
								record.BillAddr3,
								record.BillAddr4
							], true)
							return [

								{ name: 'Line1', newValue: address.addressLines[0] },
								{ name: 'Line2', newValue: address.addressLines[1] },

								{ name: 'PrefixLine1', newValue: address.prefixLines[0] },
								{ name: 'PrefixLine2', newValue: address.prefixLines[1] },

								{ name: 'City', newValue: record.BillCity },
								{ name: 'State', newValue: record.BillState },
								{ name: 'ZipCode', newValue: record.BillPostalCode },
								{ name: 'FullAddress', newValue: window.DataImporter.buildAddress(record.BillAddr1, record.BillAddr2, record.BillCity, record.BillState, record.BillPostalCode) },
							]
						},
						GetRecordIdentifier: function (existingRecord) {
							if (existingRecord && existingRecord.BillingAddressID) return { name: 'BillingAddressID', value: existingRecord.BillingAddressID }
							return null
						}
					},
					{
						ControllerName: 'ServiceAddresses',
						GetRecordValues: function (record) {

							const address = DataImporter.GetAddressLines([
								record.ShipAddr1,
								record.ShipAddr2,
								record.ShipAddr3,
								record.ShipAddr4
							])

							return [
								{ name: 'Line1', newValue: address.addressLines[0] },
								{ name: 'Line2', newValue: address.addressLines[1] },

								{ name: 'PrefixLine1', newValue: address.prefixLines[0] },
								{ name: 'PrefixLine2', newValue: address.prefixLines[1] },

								{ name: 'City', newValue: record.ShipCity },
								{ name: 'State', newValue: record.ShipState },
								{ name: 'ZipCode', newValue: record.ShipPostalCode },
								{ name: 'FullAddress', newValue: window.DataImporter.buildAddress(record.ShipAddr1, record.ShipAddr2, record.ShipCity, record.ShipState, record.ShipPostalCode) },

							]
						},
						GetRecordIdentifier: function (existingRecord) {
							if (existingRecord && existingRecord.ServiceAddressID) return { name: 'ServiceAddressID', value: existingRecord.ServiceAddressID }
							return null
						}
					},
					{
						ControllerName: 'Customers',
						GetRecordValues: function (record, isUpdate) {
							console.log(""RecordValues Customer"", record)
							let returnRecord = []
							let customerName = record.Name // Use record name instead of QBD FullName
							if (window.DataImporter.Companies && Array.isArray(window.DataImporter.Companies)) {
								for (const company of window.DataImporter.Companies) {
									if (!company.QbocustomerNamePrefix) continue

									if (customerName.startsWith(company.QbocustomerNamePrefix)) {
										customerName = customerName.substring(company.QbocustomerNamePrefix.length).trim();
										break;
									}
								}
							}

							// We don't want to interact with any records that have been
							// imported from SSD as sub customers.
							if (record.ParentRef != null) {
								if (window.DataImporter.SubCustomerIds.includes(record.CustomerQbdlistID)) {
									console.log(""Record is sub-customer, SKIPPING"")
									return [];
								}
							}

							if (!isUpdate) {
								const processedClasses = window.DataImporter.ProcessedRecordSets['Classes'] ?? []
								const processedPricing = window.DataImporter.ProcessedRecordSets['PricingOptions'] ?? []
								const processedTerms = window.DataImporter.ProcessedRecordSets['PaymentTerms'] ?? []
								const processedTax = window.DataImporter.ProcessedRecordSets['SalesTax'] ?? []
								const processedTypes = window.DataImporter.ProcessedRecordSets['CustomerTypes'] ?? []

								const classRecord = processedClasses.find(x => x.ClassQbdlistID === record.ClassListId)
								const pricingRecord = processedPricing.find(x => x.PricingOptionQbdlistID === record.PriceLevelListId)
								const companyRecord = window.DataImporter.Companies.length > 0 ? window.DataImporter.Companies[0] : null
								const termsRecord = processedTerms.find(x => x.TermsQbdlistID === record.TermsListId)
								const taxRecord = processedTax.find(x => x.SalesTaxQbdlistID === record.SalesTaxListId)
								const typeRecord = processedTypes.find(x => x.TypeQbdlistID === record.TypeListId)
								console.log(""TYPES"", processedTypes)
								console.log(""RECORD"", typeRecord)


								returnRecord = [
									{ name: 'Active', newValue: true},
									{ name: 'CustomerQbdlistID', newValue: record.CustomerQbdlistID},
									{ name: 'FullName', newValue: customerName},
									{ name: 'Company', newValue: record.CompanyName},
									{ name: 'FirstName', newValue: record.FirstName},
									{ name: 'MiddleInitials', newValue: record.MiddleName},
									{ name: 'LastName', newValue: record.LastName},
									{ name: 'PrimaryPhone', newValue: record.Phone},
									{ name: 'AlternatePhone', newValue: record.AltPhone},
									{ name: 'Fax', newValue: record.Fax},
									{ name: 'Mobile', newValue: record.MobilePhone},
									{ name: 'PrimaryEmail', newValue: record.Email},
									{ name: 'PrimaryContactDetails', newValue: record.Contact},
									{ name: 'BillingAddressID', newValue: record.BillingAddressID},
									{ name: 'ServiceAddressID', newValue: record.ServiceAddressID},
									{ name: 'Notes', newValue: record.Notes },
									{ name: 'Website', newValue: record.Website }
								]

								var parentRecord = window.DataImporter.ProcessedRecordSets['Customers']?.find(x => x.CustomerQbdlistID === record.ParentRef)
								if (parentRecord) {
									console.log(`${record.Name} has parent`, parentRecord)
									returnRecord.push(...[
										{ name: 'ParentCustomerID', newValue: parentRecord.CustomerID },
										{ name: 'ParentCustomersFullName', newValue: parentRecord.FullName}]
									)
								}

								if (classRecord) {
									returnRecord.push(...[
										{ name: 'Class', newValue: classRecord.Class},
										{ name: 'ClassID', newValue: classRecord.ClassID},
									])
								}

								if (pricingRecord) returnRecord.push({ name: 'PricingOptionID', newValue: pricingRecord.PricingOptionID})
								if (companyRecord) returnRecord.push({ name: ""CompanyID"", newValue: companyRecord.CompanyID})
								if (termsRecord) returnRecord.push({ name: 'TermsID', newValue: termsRecord.TermsID})
								if (taxRecord) returnRecord.push({ name: 'SalesTaxID', newValue: taxRecord.SalesTaxID })
								if (typeRecord) returnRecord.push(...[
									{ name: 'TypeID', newValue: typeRecord.TypeID },
									{ name: 'Type', newValue: typeRecord.Type }
								])
							} else {

								returnRecord = [
									{ name: 'CustomerQbdlistID', newValue: record.CustomerQbdlistID},
									{ name: 'FullName', newValue: customerName},
								]

								var parentRecord = window.DataImporter.ProcessedRecordSets['Customers']?.find(x => x.CustomerQbdlistID === record.ParentRef)
								if (parentRecord) {
									console.log(`${record.Name} has parent`, parentRecord)
									returnRecord.push(...[
										{ name: 'ParentCustomerID', newValue: parentRecord.CustomerID },
										{ name: 'ParentCustomersFullName', newValue: parentRecord.FullName}]
									)
								}
							}
							return returnRecord;
						}
					},

					
				]
			},

		],

		extractErrorMessage: function (error) {
			if (error.get_message) {
				return error.get_message()
			} else if (typeof error === 'string') {
				return error
			} else if (error.message) {
				return error.message
			} else {
				return String(error)
			}
		},

		customerFromModifiedDate: null,
		importCustomersModifiedOnly: false,
		currentImportType: null,
		systemSettingsRecord: null,

		fetchSystemSettings: function () {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'SystemSettings',
					pageSize: 1,
					success: function (data) {
						const settings = data.SystemSettings?.[0] ?? null
						resolve(settings)
					},
					error: function (error) {
						reject(error.get_message ? error.get_message() : error)
					}
				})
			})
		},

		formatQbdSyncDateTime: function (date) {
			const pad = (n) => String(n).padStart(2, '0')
			return `${date.getFullYear()}-${pad(date.getMonth() + 1)}-${pad(date.getDate())}T${pad(date.getHours())}:${pad(date.getMinutes())}:${pad(date.getSeconds())}`
		},

		normalizeQbdSyncDateTime: function (value) {
			if (value == null) return null
			if (value instanceof Date) {
				return this.formatQbdSyncDateTime(value)
			}
			const trimmed = String(value).trim()
			if (trimmed === '') return null
			const parsed = new Date(trimmed)
			if (!isNaN(parsed.getTime())) {
				return this.formatQbdSyncDateTime(parsed)
			}
			return trimmed
		},

		getQbdCustomerListLastSynced: async function () {
			const settings = await this.fetchSystemSettings()
			this.systemSettingsRecord = settings
			return this.normalizeQbdSyncDateTime(settings?.QbdcustomerListLastSynced)
		},

		updateQbdCustomerListLastSynced: async function () {
			const syncDate = this.formatQbdSyncDateTime(new Date())
			await this.DataProcessPromise('SystemSettings', [
				{ name: 'SystemID', value: 1 },
				{ name: 'QbdcustomerListLastSynced', newValue: syncDate }
			], 'Update')

			if (this.systemSettingsRecord) {
				this.systemSettingsRecord.QbdcustomerListLastSynced = syncDate
			}
			pribenixApp.logMessageWithCategory(""CustomerImport"", `Updated QbdcustomerListLastSynced to ${syncDate}`)
			return syncDate
		},

		BeginImportProcess: async function (importType, options = {}) {
			const permission = await this.hasQuickbooksPermissions();
			if (!permission) {
				pribenixApp.displayDialog(`Insufficient Permissions`, ""Your employee profile does not have permission to import data from QuickBooks."")
				return
			}

			this.customerFromModifiedDate = null
			this.importCustomersModifiedOnly = false
			this.currentImportType = importType
			if (importType === 'customers' && options.importModifiedOnly === true && options.fromModifiedDate) {
				this.importCustomersModifiedOnly = true
				this.customerFromModifiedDate = this.normalizeQbdSyncDateTime(options.fromModifiedDate)
			}

			this.currentImportIndex = 0
			this.RecordSets = {}
			this.Companies = await this.fetchCompanies()
			this.SubCustomerIds = await this.fetchSubCustomerIds()
			this.Companies = this.Companies.sort((a, b) => (b.QbocustomerNamePrefix?.length ?? 0) - (a.QbocustomerNamePrefix?.length ?? 0))

			// Initialize address maps for optimization
			await this.buildAddressMaps()

			if (importType === 'customers') {
				const customerImportTypes = ['Classes', 'Sales Tax', 'Sales Tax Groups', 'Pricing Options', 'Terms', 'Customer Types', 'Customers']
				this.DataImportList = this.DataImportList.filter(x => customerImportTypes.includes(x.Name))
			} else if (importType === 'lists') {
				this.DataImportList = this.DataImportList.filter(x => x.Name !== 'Customers')
			}


			this.ImportCurrentDataSet()
		},

		ImportCurrentDataSet: function () {
			const nextImport = this.DataImportList[this.currentImportIndex]
			console.log(
				`%c 📊 DATASET: ${nextImport.Name} [${this.currentImportIndex}] 📊 `,
				'background: linear-gradient(to right, #4834d4, #686de0); color: white; font-size: 16px; font-weight: bold; padding: 10px 15px; border-radius: 5px; margin: 10px 0; text-align: center; width: 100%; box-shadow: 0 3px 5px rgba(0,0,0,0.2);'
			);
			this.ImportDataSet(nextImport)
		},

		ImportNextDataSet: async function () {
			if (this.currentImportIndex < this.DataImportList.length - 1) {
				this.currentImportIndex++
				this.ImportCurrentDataSet()
			} else {
				if (this.currentImportType === 'customers') {
					try {
						await this.updateQbdCustomerListLastSynced()
					} catch (err) {
						const message = err?.message ?? String(err)
						pribenixApp.logMessageWithCategory(""CustomerImport"", `Import finished but failed to update last sync date: ${message}`)
					}
				}

				pribenixApp.displayDialog(this.DialogTitle, ""Import complete!"")
				pribenixApp.logMessage(""-------- Import process complete"")
				this.RecordSets = []
				this.currentImportIndex = 0
				this.currentImportType = null
				this.customerFromModifiedDate = null
				this.importCustomersModifiedOnly = false
			}
		},

		ImportDataSet: async function (dataSet) {
			pribenixApp.updateDialog(this.DialogTitle, `Importing ${dataSet.Name}...`)
			try {
				const fromModifiedDate = (dataSet.Name === 'Customers' && this.importCustomersModifiedOnly && this.customerFromModifiedDate)
					? this.customerFromModifiedDate
					: null
				let qbDataResponse = await pribenixApp.getDataSetJson(dataSet.Name, fromModifiedDate)
				if (!qbDataResponse) {
					qbDataResponse = '[]'
				}
				const idResponse = await this.GetExistingIds(dataSet)
				await this.ProcessDataResponse(qbDataResponse, idResponse, dataSet)
				await this.ImportNextDataSet()
			} catch (err) {
				console.log(`Import failed for ${dataSet.Name}`, this.extractErrorMessage(err))
				pribenixApp.logMessageWithCategory(""ImportDataSet"", `Import failed for ${dataSet.Name}: ${this.extractErrorMessage(err)}`)
				pribenixApp.displayDialog(`Error Importing ${dataSet.Name}`, this.extractErrorMessage(err))
				this.currentImportType = null
				this.customerFromModifiedDate = null
				this.importCustomersModifiedOnly = false
			}
		},

		DataProcessPromise: function (controllerName, newRecord, cmd) {
			return new Promise((resolve, reject) => {

				if (controllerName === 'ServiceAddresses' || controllerName === 'BillingAddresses') {
					const fullAddress = newRecord.find(x => x.name === 'FullAddress')
					if (!fullAddress || fullAddress.newValue.length === 0) {
						resolve({ rowsAffected: 0, result: null })
						return
					}
				}

				if (newRecord.length == 0) {
					resolve({ rowsAffected: 0, result: null })
					return
				}

				console.log(`Executing ${cmd} on ${controllerName}`, newRecord)

				$app.execute({
					controller: controllerName,
					command: cmd,
					values: newRecord,
					done: function (result) {
						if (result.errors && result.errors.length > 0) {
							console.error(`Error (${controllerName} / ${cmd})`, result.errors)
							reject(result.errors)
							return
						}
						if (DataImporter.ProcessedRecordSets[controllerName] == null) DataImporter.ProcessedRecordSets[controllerName] = []
						DataImporter.ProcessedRecordSets[controllerName].push(result[controllerName])
						resolve({ rowsAffected: result.rowsAffected, result: result })

					},
					fail: function (err) {
						pribenixApp.displayDialog(`Error Processing ${controllerName}`, err.message)
						reject({ rowsAffected: 0, result: null })
					}
				});

			})
		},

		GetExistingIds: async function (dataSet) {
			console.log(`Getting existing IDs (${dataSet.Name})`, dataSet)

			let existingIdsResponse = await this.ExistingIdsPromise(dataSet)
			console.log(`Built lookup maps: ${existingIdsResponse.existingListIdMap?.size || 0} ListID entries, ${existingIdsResponse.existingNameMap?.size || 0} Name entries`)
			return existingIdsResponse
		},

		ExistingIdsPromise: async function (dataSet) {
			const emptyResult = {
				result: null,
				existingIds: [],
				existingListIdMap: new Map(),
				existingNameMap: new Map()
			}

			if (!dataSet.ExistingIdsControllerName) return emptyResult

			const gridRequiredEndpoints = ['Items', 'Employees', 'Customers']
			const controller = dataSet.ExistingIdsControllerName
			const pageSize = 2000

			try {
				let checkData = []

				if (gridRequiredEndpoints.includes(dataSet.Name)) {
					const activeRecords = await this.fetchAllRecords(controller, [], pageSize)
					const inactiveRecords = await this.fetchAllRecords(controller, [], pageSize, { view: 'gridInactive' })
					checkData = activeRecords.concat(inactiveRecords)
				} else {
					checkData = await this.fetchAllRecords(controller, [], pageSize)
				}

				console.log(`${dataSet.Name} Raw Data`, checkData)

				let existingIds = []
				let existingListIdMap = new Map()
				let existingNameMap = new Map()

				$.each(checkData, function (index, set) {

					if (!StringIsEmpty(set[dataSet.ListIdFieldName])) {
						if (dataSet.Name === 'Customers') {
							let newId = {
								ID: set[dataSet.IdFieldName],
								ServiceAddressID: set.ServiceAddressID,
								BillingAddressID: set.BillingAddressID
							}
							newId[`${dataSet.ListIdFieldName}`] = set[dataSet.ListIdFieldName]

							existingIds.push(newId)
							existingListIdMap.set(set[dataSet.ListIdFieldName], newId)
						} else if (dataSet.Name === 'Vendors') {
							let newId = {
								ID: set[dataSet.IdFieldName],
								BillingAddressID: set.BillingAddressID
							}
							newId[`${dataSet.ListIdFieldName}`] = set[dataSet.ListIdFieldName]

							existingIds.push(newId)
							existingListIdMap.set(set[dataSet.ListIdFieldName], newId)

						} else {
							let newId = { ID: set[dataSet.IdFieldName] }
							newId[`${dataSet.ListIdFieldName}`] = set[dataSet.ListIdFieldName]
							existingIds.push(newId)
							existingListIdMap.set(set[dataSet.ListIdFieldName], newId)
						}
					} else if (dataSet.MatchOnName) {
						let newId = {
							ID: set[dataSet.IdFieldName],
							name: set[dataSet.NameFieldName]
						}
						existingIds.push(newId)
						existingNameMap.set(set[dataSet.NameFieldName], newId)
					}
				});

				pribenixApp.logMessageWithCategory(""ExistingIdsPromise"", `Built existing IDs for ${dataSet.Name}: ${existingIds.length} IDs, ${existingListIdMap.size} ListID entries, ${existingNameMap.size} Name entries`)

				return {
					result: checkData,
					existingIds: existingIds,
					existingListIdMap: existingListIdMap,
					existingNameMap: existingNameMap
				}
			} catch (error) {
				const message = error?.get_message ? error.get_message() : error
				pribenixApp.logMessageWithCategory(""ExistingIdsPromise"", `Error getting existing IDs for ${dataSet.Name}: ${message}`)
				throw error
			}
		},

		buildAddress: function (Addr1, Addr2, City, State, ZipCode) {
			const addr = (!StringIsEmpty(Addr1) ? Addr1 + ', ' : '') +
				(!StringIsEmpty(Addr2) ? Addr2 + ', ' : '') +
				(!StringIsEmpty(City) ? City + ', ' : '') +
				(!StringIsEmpty(State) ? State + ', ' : '') +
				(!StringIsEmpty(ZipCode) ? ZipCode : '');
			return addr.trim();
		},

		findMatchingAddress: function (addressType, addressData) {

			if (!addressData.FullAddress || addressData.FullAddress.length === 0) {
				return null;
			}

			// First check processed records (new addresses created in this session)
			const processedAddresses = this.ProcessedRecordSets[addressType] || [];
			let match = processedAddresses.find(addr =>
			(
				addr.PrefixLine1 === addressData.PrefixLine1 &&
				addr.PrefixLine2 === addressData.PrefixLine2 &&
				addr.Line1 === addressData.Line1 &&
				addr.Line2 === addressData.Line2 &&
				addr.City === addressData.City &&
				addr.State === addressData.State &&
				addr.ZipCode === addressData.ZipCode)
			);

			if (match) {
				console.log(`Found matching ${addressType} in processed records:`, match);
				return match;
			}

			// Use optimized map lookup for existing addresses
			const addressMap = addressType === 'BillingAddresses' ? this.addressMaps.billing : this.addressMaps.service;

			// Try primary key: Full address
			match = addressMap.get(addressData.FullAddress);
			if (match) {
				console.log(`Found matching ${addressType} by FullAddress in map:`, match);
				return match;
			}

			// Try secondary key: component-based key
			const key = `${addressData.Line1 || ''}|${addressData.Line2 || ''}|${addressData.City || ''}|${addressData.State || ''}|${addressData.ZipCode || ''}`;
			match = addressMap.get(key);
			if (match) {
				console.log(`Found matching ${addressType} by component key in map:`, match);
				return match;
			}

			return null;
		},

		fetchCompanies: function () {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'Companies',
					pageSize: 2000,
					success: function (data) {
						resolve(data[this.controller])
					},
					error: function (error) {
						reject(error.get_message())
					}
				})
			})

		},
		// Generic function to fetch all records from any controller with optional filtering
		fetchAllRecords: async function (controller, filters = [], pageSize = 2000, options = {}) {
			let currentPage = 0
			let allRecords = []
			let fetchedPage = []

			do {
				fetchedPage = await this.fetchRecordsPage(controller, currentPage, filters, pageSize, options)
				allRecords.push(...fetchedPage)
				currentPage++
			} while (fetchedPage.length > 0)

			return allRecords
		},

		fetchRecordsPage: function (controller, page = 0, filters = [], pageSize = 2000, options = {}) {
			return new Promise((resolve, reject) => {
				const queryParams = {
					controller: controller,
					pageSize: pageSize,
					pageIndex: page,
					success: function (data) {
						resolve(data[controller] || [])
					},
					error: function (error) {
						reject(error.get_message ? error.get_message() : error)
					}
				}

				if (options.view) {
					queryParams.view = options.view
					queryParams.command = 'Select'
				}

				if (Array.isArray(filters) && filters.length > 0) {
					queryParams.filters = filters
				}

				$app.execute(queryParams)
			})
		},

		fetchSubCustomerIds: async function () {
			const workOrders = await this.fetchAllRecords('WorkOrders')
			return workOrders
				.filter(order => order.QbdsubCustomerListID)
				.map(order => order.QbdsubCustomerListID)
		},

		hasQuickbooksPermissions: async function () {
			const userId = parseInt($app.userId())
			const employeeRoles = await this.fetch('EmployeeRoles', [{ field: 'EmployeeID', operation: '=', value: userId }])
			return employeeRoles.some(x => x.EmployeeID === userId && x.RoleName === 'QuickBooks')
		},

		fetch: function (controller, filter) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller,
					filter,
					pageSize: 10000,
					success: function (data) {
						resolve(data[this.controller])
					},
					error: function (error) {
						reject(error.get_message())
					}
				})
			})

		},

		fetchServiceAddresses: function () {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'ServiceAddresses',
					pageSize: 10000,
					success: function (data) {
						resolve(data[this.controller])
					},
					error: function (error) {
						reject(error.get_message())
					}
				})
			})

		},

		fetchBillingAddresses: function () {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'BillingAddresses',
					pageSize: 10000,
					success: function (data) {
						resolve(data[this.controller])
					},
					error: function (error) {
						reject(error.get_message())
					}
				})
			})
		},

		fetchExistingAddresses: async function () {
			const billing = await this.fetchBillingAddresses();
			const service = await this.fetchServiceAddresses();
			return { billingAddresses: billing, serviceAddresses: service }

		},

		buildAddressMaps: async function () {
			console.log(""Building address lookup maps for optimization..."");
			const addresses = await this.fetchExistingAddresses();

			// Clear existing maps
			this.addressMaps.billing.clear();
			this.addressMaps.service.clear();

			// Build billing address map
			addresses.billingAddresses.forEach(addr => {
				if (addr.FullAddress && addr.FullAddress.length > 0) {
					// Primary key: Full address
					this.addressMaps.billing.set(addr.FullAddress, addr);

					// Secondary key: Line1|Line2|City|State|ZipCode for fallback matching
					const key = `${addr.Line1 || ''}|${addr.Line2 || ''}|${addr.City || ''}|${addr.State || ''}|${addr.ZipCode || ''}`;
					if (!this.addressMaps.billing.has(key)) {
						this.addressMaps.billing.set(key, addr);
					}
				}
			});

			// Build service address map
			addresses.serviceAddresses.forEach(addr => {
				if (addr.FullAddress && addr.FullAddress.length > 0) {
					// Primary key: Full address
					this.addressMaps.service.set(addr.FullAddress, addr);

					// Secondary key: Line1|Line2|City|State|ZipCode for fallback matching
					const key = `${addr.Line1 || ''}|${addr.Line2 || ''}|${addr.City || ''}|${addr.State || ''}|${addr.ZipCode || ''}`;
					if (!this.addressMaps.service.has(key)) {
						this.addressMaps.service.set(key, addr);
					}
				}
			});

			console.log(`Built address maps: ${this.addressMaps.billing.size} billing, ${this.addressMaps.service.size} service`);
		},

		ProcessDataResponse: async function (quickbooksRecords, idResponse, dataSet) {
			console.log(`Processing data response (${dataSet.Name})`, idResponse, dataSet)
			const parsedRecords = JSON.parse(quickbooksRecords || '[]')
			if (!Array.isArray(parsedRecords)) {
				throw new Error(`Expected an array of ${dataSet.Name} records from QuickBooks.`)
			}
			let recordsProcessed = []

			// Extract data from response object
			const existingIds = idResponse.existingIds
			const existingListIdMap = idResponse.existingListIdMap
			const existingNameMap = idResponse.existingNameMap

			console.log(`${dataSet.Name} QB Records:`, parsedRecords)
			console.log(`${dataSet.Name} Existing IDs`, existingIds)

			this.RecordSets[dataSet.Name] = parsedRecords

			pribenixApp.setProgressBarMaximum(parsedRecords.length * dataSet.Models.length)
			pribenixApp.logMessageWithCategory(""ProcessDataResponse"", `Processing ${dataSet.Name} (${parsedRecords.length} records)...`)


			if (!dataSet.Models || dataSet.Models.length === 0) throw new Error(""No models found for data set "" + dataSet.Name)

			if (dataSet.Name === ""Customers"") {
				this.existingAddressCache = await this.fetchExistingAddresses()
			}

			for (let record of parsedRecords) {
				pribenixApp.updateDialog(this.DialogTitle, `Processing ${dataSet.Name} data (${(recordsProcessed.length / dataSet.Models.length) + 1} / ${parsedRecords.length})`)

				let recordListId = record[dataSet.ListIdFieldName]

				// Instances where the actual identifying field differs from what the model
				// has to be set to.
				if (dataSet.Name === 'Vendors') recordListId = record.ListID
				if (dataSet.Name === 'Bundles') recordListId = record.QbdlistID

				// Use optimized map lookup instead of linear search
				let existingRecord = existingListIdMap ? existingListIdMap.get(recordListId) : existingIds.find(x => x[dataSet.ListIdFieldName] === recordListId)



				if (dataSet.Name === ""Customers"" && existingRecord) {
					record.BillingAddressID = existingRecord.BillingAddressID
					record.ServiceAddressID = existingRecord.ServiceAddressID
				}

				if (dataSet.Name === ""Vendors"" && existingRecord) {
					record.BillingAddressID = existingRecord.BillingAddressID
				}

				for (let model of dataSet.Models) {
					console.log(""Starting model"", model)
					let cmd = 'Insert'
					let newRecord = model.GetRecordValues(record, false)
					console.log(""record"", record)
					console.log(""newRecord"", newRecord)

					// If MatchOnName is true, also try to match on NameFieldName, for instances such
					// as using SSMover.
					let matchedOnName = false
					if (!existingRecord && dataSet.MatchOnName && dataSet.NameFieldName) {
						let recordNameObj = newRecord.find(x => x.name === dataSet.NameFieldName)
						let recordName = undefined
						if (recordNameObj) recordName = recordNameObj.newValue
						console.log(`newRecord.${dataSet.NameFieldName} = ${recordName}, checking existing...`, newRecord)
						if (recordName !== undefined) {
							// Use optimized map lookup for name matching
							existingRecord = existingNameMap ? existingNameMap.get(recordName) : existingIds.find(x => x[""name""] === recordName)
							if (existingRecord) {
								console.log(`Matched on existingIds by name (${dataSet.NameFieldName}): ${recordName} = ${existingRecord.name} / ${existingRecord.ID}`)
								matchedOnName = true
							}
						}
					}

					// Address deduplication attempts
					if (dataSet.Name === ""Customers"" || dataSet.Name === ""Vendors"") {
						if (model.ControllerName === 'BillingAddresses' || model.ControllerName === 'ServiceAddresses') {

							const addressData = {};
							newRecord.forEach(field => {
								addressData[field.name] = field.newValue;
							});

							const matchingAddress = this.findMatchingAddress(model.ControllerName, addressData);

							if (matchingAddress) {

								const idField = model.ControllerName === 'BillingAddresses' ? 'BillingAddressID' : 'ServiceAddressID';
								record[idField] = matchingAddress[idField];

								recordsProcessed.push(record);
								pribenixApp.setProgressBarValue(recordsProcessed.length);
								continue;
							}
						}
					}

					if (existingRecord) {
						cmd = 'Update'
						newRecord = model.GetRecordValues(record, true)
						if (matchedOnName) {
							let target = { name: dataSet.IdFieldName, value: existingRecord.ID }
							newRecord.push(target)
						} else if (model.GetRecordIdentifier) {
							const identifier = model.GetRecordIdentifier(existingRecord)
							console.log(`Identifying ${dataSet.Name} by`, identifier)
							if (identifier) newRecord.push(identifier)
						} else {
							newRecord.push({ name: dataSet.IdFieldName, value: existingRecord.ID })
						}
					}

					const processResponse = await this.DataProcessPromise(model.ControllerName, newRecord, cmd)
					console.log(`Process response (${cmd} / ${model.ControllerName})`, processResponse)

					if (processResponse.rowsAffected === 1) {
						record[dataSet.IdFieldName] = processResponse.result[model.ControllerName][dataSet.IdFieldName]

						if (model.ControllerName === 'BillingAddresses') {
							record.BillingAddressID = processResponse.result[model.ControllerName]['BillingAddressID']
						}
						if (model.ControllerName === 'ServiceAddresses') {
							record.ServiceAddressID = processResponse.result[model.ControllerName]['ServiceAddressID']
						}
					}

					recordsProcessed.push(record)
					pribenixApp.setProgressBarValue(recordsProcessed.length)


					const NestedRecordTypes = [
						""Bundles/Items"",
						""Pricing Options/PricingOptions"",
						""Sales Tax Groups/SalesTax""
					]

					if (NestedRecordTypes.includes(`${dataSet.Name}/${model.ControllerName}`) && dataSet.ProcessNestedRecords) {
						await dataSet.ProcessNestedRecords(record, record[dataSet.IdFieldName]);
					}

					if (model.CleanUp) await model.CleanUp()
				}
			}

			console.log(`Processed records`, DataImporter.ProcessedRecordSets)


			pribenixApp.updateDialog(this.DialogTitle, 'Complete')
			pribenixApp.setProgressBarVisibility(false)
		},


		DeleteTaxGroupItems: async function (taxGroupId) {
			console.log(""Deleting SalesTaxCombination items where SalesTaxId="", taxGroupId)
			const combinationIds = await this.GetCombinationIdsById(taxGroupId)
			await this.DeleteCombinationItemsByIds(combinationIds)
		},

		GetCombinationIdsById: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'SalesTaxCombinations',
					command: 'Select',
					filter: [{ field: 'SalesTaxID', operation: '=', value: id }],
					success: function (data) {
						resolve(data[this.controller].map(x => x.CombinationID))
					},
					error: function (error) {
						reject(error.get_message())
					}
				})
			})
		},

		DeleteCombinationItemsByIds: function (ids) {
			if (ids.length == 0) return

			const itemIds = [...new Set(ids)]
			const batchOperations = itemIds.map(id => ({
				controller: 'SalesTaxCombinations',
				command: 'Delete',
				values: [{ name: 'CombinationID', value: id }]

			}))
			return new Promise((resolve, reject) => {
				$app.execute({
					batch: batchOperations,
					success: function (data) {
						console.log(""DeleteCombinationItemsByIds"", data)
						resolve(data)
					},
					error: function (error) {
						console.error(""DeleteCombinationItemsByIds"", error.get_message())
						reject(error)
					}
				});

			})

		},

		DeleteBundleItems: async function (bundleId) {
			console.log(""Deleting BundleItems where BundleID="", bundleId)
			const itemGroupItemIds = await this.GetBundleItemIdsByBundleId(bundleId)
			await this.DeleteBundleItemsByIds(itemGroupItemIds)
		},
		GetBundleItemIdsByBundleId: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'BundleItems',
					command: 'Select',
					filter: [{ field: 'BundleID', operation: '=', value: id }],
					success: function (data) {
						resolve(data[this.controller].map(x => x.BundleItemID))
					},
					error: function (error) {
						reject(error.get_message())
					}
				})
			})
		},

		DeleteBundleItemsByIds: function (ids) {
			if (ids.length == 0) return

			const itemIds = [...new Set(ids)]
			const batchOperations = itemIds.map(id => ({
				controller: 'BundleItems',
				command: 'Delete',
				values: [{ name: 'BundleItemID', value: id }]

			}))
			return new Promise((resolve, reject) => {
				$app.execute({
					batch: batchOperations,
					success: function (data) {
						console.log(""DeleteBundleItemsByIds"", data)
						resolve(data)
					},
					error: function (error) {
						console.error(""DeleteBundleItemsByIds"", error.get_message())
						reject(error)
					}
				});

			})

		},

		GetPaymentTerms: function () {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'PaymentTerms',
					pageSize: 10000,
					success: function (data) {
						resolve(data[this.controller])
					},
					error: function (error) {
						console.error(""GetPaymentTerms"", error.get_message())
						reject(error)
					}
				})
			})
		},

		DeletePaymentTermsByIds: function (ids) {
			if (ids.length == 0) return

			const itemIds = [...new Set(ids)]
			const batchOperations = itemIds.map(id => ({
				controller: 'PaymentTerms',
				command: 'Delete',
				values: [{ name: 'TermsID', value: id }]

			}))
			return new Promise((resolve, reject) => {
				$app.execute({
					batch: batchOperations,
					success: function (data) {
						console.log(""DeletePaymentTermsByIds"", data)
						resolve(data)
					},
					error: function (error) {
						console.error(""DeletePaymentTermsByIds"", error.get_message())
						reject(error)
					}
				});

			})

		},



		DeletePricingOptionItems: async function (pricingOptionId) {
			console.log(""Deleting PricingOptionItems where PricingOptionID="", pricingOptionId)
			const pricingOptionItemIds = await this.GetPricingOptionItemIdsByParent(pricingOptionId)
			await this.DeletePricingOptionItemsByIds(pricingOptionItemIds)


		},
		GetPricingOptionItemIdsByParent: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'PricingOptionItems',
					command: 'Select',
					filter: [{ field: 'PricingOptionID', operation: '=', value: id }],
					success: function (data) {
						resolve(data[this.controller].map(x => x.PricingOptionItemID))
					},
					error: function (error) {
						reject(error.get_message())
					}
				})
			})
		},
		DeletePricingOptionItemsByIds: function (ids) {
			if (ids.length == 0) return

			const itemIds = [...new Set(ids)]
			const batchOperations = itemIds.map(id => ({
				controller: 'PricingOptionItems',
				command: 'Delete',
				values: [{ name: 'PricingOptionItemID', value: id }]

			}))
			return new Promise((resolve, reject) => {
				$app.execute({
					batch: batchOperations,
					success: function (data) {
						console.log(""DeletePricingOptionItemsByIds"", data)
						resolve(data)
					},
					error: function (error) {
						console.error(""DeletePricingOptionItemsByIds"", error.get_message())
						reject(error)
					}
				});

			})

		},
		// Address Utility Functions

		

		IsNumericAddress: function (line) {
			if (line == null || line.trim().length < 1) return false
			return line.charCodeAt(0) >= 48 && line.charCodeAt(0) <= 57;
		},
		IsWaukeshaAddress: function (line) {
			if (line == null || line.trim().length < 2) return false
			const dirChars = [""n"", ""e"", ""s"", ""w""]
			const firstCharIsDirection = dirChars.some(x => x.toLowerCase() === line.charAt(0).toLowerCase())
			const secondCharIsDigit = line.charCodeAt(1) >= 48 && line.charCodeAt(1) <= 57
			return firstCharIsDirection && secondCharIsDigit
		},
		IsPoBoxAddress: function (line) {
			if (line == null || line.trim().length < 4) return false
			const lowerLine = line.toLowerCase()
			const hasBox = lowerLine.includes(""box"")
			const hasDigit = /\d/.test(line)
			return hasBox && hasDigit
		},
		GetAddressLines: function (lines, isBillingAddress = false) {
			let addressLines = []
			let prefixLines = []

			if (lines && lines.length > 0) {
				if (isBillingAddress) {

					for (let i = 0; i < lines.length - 1; i++) {
						let line1 = lines[i]
						let line2 = lines[i + 1]

						if ((this.IsPoBoxAddress(line1) && (this.IsNumericAddress(line2) || this.IsWaukeshaAddress(line2))) ||
							(this.IsPoBoxAddress(line2) && (this.IsNumericAddress(line1) || this.IsWaukeshaAddress(line1)))) {

							addressLines.push(line1)
							addressLines.push(line2)

							let beforeAddress = lines.slice(0, i)
							let afterAddress = lines.slice(i + 2)
							prefixLines = [...beforeAddress, ...afterAddress]

							break
						}
					}
				}


				if (addressLines.length === 0) {
					for (let i = 0; i < lines.length; i++) {
						let line = lines[i]
						if (this.IsNumericAddress(line) || this.IsWaukeshaAddress(line)) {

							addressLines.push(line)

							let line2 = """"
							if (i < lines.length - 1) line2 = (lines[i + 1] ?? """")
							addressLines.push(line2)

							let beforeAddress = lines.slice(0, i)

							let afterAddress = lines.slice(i + 2)

							prefixLines = [...beforeAddress, ...afterAddress]

							if (prefixLines.length === 3) {
								addressLines[1] = prefixLines.pop()
							}

							break
						}
					}
				}
			}

			if (prefixLines[0] === null || prefixLines[0]?.trim().length == 0) {
				if (prefixLines[1] !== null && prefixLines[1]?.trim().length > 0) {
					[prefixLines[0], prefixLines[1]] = [prefixLines[1], prefixLines[0]]
				}
			}

			if (addressLines.length === 0 && prefixLines.length == 0) {
				prefixLines = lines.slice(0, 1)
				addressLines = lines.slice(1)
			}

			return { addressLines, prefixLines }
		}
	}
})()";

			// This call is awaited before BeginImportProcess is called, because that call needs
			// window.DataImporter to exist. The script's closure deletes any earlier DataImporter
			// and assigns a new one, so ProcessedRecordSets, the address maps and the full
			// DataImportList start fresh on each run. BeginImportProcess narrows DataImportList by
			// assigning a filtered copy, so reusing an old object would give a later run only the
			// sets kept last time. StringIsEmpty is declared at page scope, outside the object,
			// and treats null, undefined and '' as empty.
			await webBrowser.EvaluateScriptAsync(script);
            
			// Both calls pass 'customers', which cuts DataImportList down to Classes, Sales Tax,
			// Sales Tax Groups, Customer Types, Terms, Pricing Options and Customers, in that
			// order. The order matters because a new Customers row takes its class, pricing,
			// terms, tax and type IDs from ProcessedRecordSets filled by the earlier sets. An
			// update sends only the list ID, the name and the parent link. With importModifiedOnly
			// false, customerFromModifiedDate stays null and each set is requested in full.
			// BeginImportProcess starts the chain of sets without awaiting it.
			if(fromModifiedDate == null)
            await webBrowser.EvaluateScriptAsync(@"DataImporter.BeginImportProcess('customers', { importModifiedOnly: false })");
			else
            {
                // Backslashes are doubled before quotes are escaped. In the other order, the
                // backslash added in front of each quote would itself be doubled, turning ' into
                // \\', and the quote would close the literal early. For example, the text a\b'c
                // becomes a\\b\'c, which JavaScript reads back as a\b'c.
                var modifiedLiteral = fromModifiedDate.Replace("\\", "\\\\").Replace("'", "\\'"); // Escape single quotes and backslashes for JS string literal
				// The doubled braces in this interpolated verbatim string become single braces, so
				// the page receives an object literal. In the page, normalizeQbdSyncDateTime
				// reformats the value. If new Date can parse it, it is rewritten in local time as
				// yyyy-MM-ddTHH:mm:ss with two-digit padding, so 9:05:00 becomes 09:05:00.
				// Otherwise the trimmed text is passed on unchanged. ImportDataSet hands this date
				// to getDataSetJson only for the Customers set, and the other six sets are still
				// read in full. After the last set succeeds, QbdcustomerListLastSynced on the
				// SystemSettings row with SystemID 1 is set to the current local time.
				await webBrowser.EvaluateScriptAsync($@"DataImporter.BeginImportProcess('customers', {{ importModifiedOnly: true, fromModifiedDate: '{modifiedLiteral}' }})");
            }
        }
    }
}
