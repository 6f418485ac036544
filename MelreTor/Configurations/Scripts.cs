/*
 * Carries, as one C# string constant, the browser-side JavaScript that builds window.DataHandler.
 * DataHandler reads records through $app.execute, enriches them with related rows and hands them
 * to host functions on pribenixApp for sending to QuickBooks. Every Export entry point first
 * awaits CanExportRecord, which refuses while the view is in Edit or the user lacks the QuickBooks
 * role. Most entry points then fill the shared lookup maps through populateCommonValues before
 * gathering data. After the host returns, the identifiers it sends back are written to the cloud
 * records with batched Update commands. Evaluating the script assigns a fresh DataHandler, so its
 * item and customer caches and its populated flag last only until the next evaluation.
 */
namespace MelreTor.Configurations;

/// <summary>
/// Static holder for script text. Callers pass its constants to the embedded browser, as
/// RunRecordValidationForAddressAsync does with MainWindowActions before it runs the script for the
/// current address.
/// </summary>
public static class Scripts
{
    /// <summary>
    /// Written as a verbatim string, so each doubled quote becomes a single quote in the script.
    /// Lookups dedupe their IDs and query them in chunks of 100, awaited in turn: 250 IDs give
    /// chunks of 100, 100 and 50, so three requests per controller. fetchBatch pairs each result
    /// with a controller by position, so the batch order must match. GetCustomerHierarchy walks
    /// ParentCustomerID upward, cuts FullName to 41 characters, throws on a missing customer or a
    /// repeated parent, and returns the chain root first. GetItemsByIds reads active and
    /// gridInactive items plus BundleItems, recurses for missing bundle children, and throws if a
    /// child is still absent.
    /// </summary>
    public const string MainWindowActions = @"/*
* IMPORTANT: After modifying JavaScript files, you must save the Scripts.tt file in order to
* propagate the scripts to be retrieved by the application. If you don't do this, your changes
* to these files won't take effect!
*
* Data Export Flow:
* - MainWindow injects this script and calls appropriate function
* - This script gathers all data related to the exported record(s) and passes it to MainWindowHelper
* - MainWindowHelper saves the data to QuickBooks, returning an array of paired IDs and ListIDs to update Cloud records
*
*/

/*
--Insert records:
$app.execute({
    controller: 'controller name',
    command: 'Insert',
    values: [
        { name: 'fieldname1', newValue: fieldValue1},                
        { name: 'fieldname2', newValue: fieldValue2},
    ],
    done: function(result) {
        // Check result.errors & result.errors.length > 0 to see if any database level errors happen here
    },
    fail: function(err) {
        // non-database level errors are caught here. You can get a message with err.message
    }
})
--Batching:
Pass a 'batch' value in the execute object, each with its own controller, command, and values
$app.execute({
	batch: [
		{
			controller: 'controller name',
			command: 'Insert',
			values: [
				{ name: 'Record1FieldName1', newValue: r1fieldValue1},                
				{ name: 'Record1FieldName2', newValue: r1fieldValue2},
			],
		},
		{
			controller: 'controller name',
			command: 'Insert',
			values: [
				{ name: 'Record2FieldName1', newValue: r2fieldValue1},                
				{ name: 'Record2FieldName2', newValue: r2fieldValue2},
			],
		}
	],
   
    done: function(result) {
        // Check result.errors & result.errors.length > 0 to see if any database level errors happen here
    },
    fail: function(err) {
        // non-database level errors are caught here. You can get a message with err.message
    }
})


*/
(function () {
	if (window.Datahandler) {
		delete window.DataHandler;
	}
	

	window.DataHandler = {
		CommonValuesPopulated: false,
		Companies: new Map(),
		ServiceAddresses: new Map(),
		BillingAddresses: new Map(),
		Classes: new Map(),
		BundleItems: [],
		CustomerTypes: new Map(),
		SalesTax: new Map(),
		PaymentTerms: new Map(),
		PricingOptions: new Map(),
		
		// Additional caches
		itemCache: new Map(),
		customerCache: new Map(),

		// Helper function to extract readable error messages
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

		/**
		 * Current on-screen record from the active Touch UI data view.
		 * Prefers $app.touch.dataView(); if focus is on a child grid, falls back to the page view.
		 */
		currentViewData: function (controller) {
			const candidates = []
			const active = $app.touch?.dataView?.()
			if (active) candidates.push(active)
			const pageView = $app.touch?.pageInfo?.()?.dataView
			if (pageView && pageView !== active) candidates.push(pageView)

			for (let i = 0; i < candidates.length; i++) {
				const dv = candidates[i]
				if (controller && dv._controller !== controller) continue
				if (typeof dv.data !== ""function"") continue
				const data = dv.data()
				if (data) return data
			}
			return null
		},

		logTiming: function (category, label, startTime) {
			const elapsedMs = Date.now() - startTime
			const message = `${label} took ${(elapsedMs / 1000).toFixed(2)}s (${elapsedMs}ms)`
			console.log(`[${category}] ${message}`)
			if (pribenixApp?.logMessageWithCategory) {
				pribenixApp.logMessageWithCategory(category, message)
			}
			return elapsedMs
		},

		hasQuickbooksPermissions: async function () {
			const userId = parseInt($app.userId())
			const employeeRoles = await this.fetch('EmployeeRoles', [{ field: 'EmployeeID', operation: '=', value: userId }])
			return employeeRoles.some(x => x.EmployeeID === userId && x.RoleName === 'QuickBooks')
		},

		populateCommonValues: async function () {
			if (this.CommonValuesPopulated) return
			try {
				const controllerDefinitions = [
					{ controller: 'Companies', indexField: 'CompanyID' },
					{ controller: 'Classes', indexField: 'ClassID' },
					{ controller: 'CustomerTypes', indexField: 'TypeID' },
					{ controller: 'SalesTax', indexField: 'SalesTaxID' },
					{ controller: 'PaymentTerms', indexField: 'TermsID' },
					{ controller: 'PricingOptions', indexField: 'PricingOptionID' }
				]

				const batchOperations = controllerDefinitions.map(def => ({
					controller: def.controller,
					command: 'Select',
					filter: [],
					pageSize: def.pageSize || 1000
				}))

				const batchResult = await this.fetchBatch(batchOperations)

				const mapsByController = {}
				for (const def of controllerDefinitions) {
					const records = batchResult[def.controller] || []
					const resultMap = new Map()
					for (const record of records) {
						if (record[def.indexField] != null) {
							resultMap.set(record[def.indexField], record)
						}
					}
					console.log(`Fetched ${resultMap.size} ${def.controller} records into Map (batch)`)
					mapsByController[def.controller] = resultMap
				}

				this.Companies = mapsByController.Companies || new Map()
				this.Classes = mapsByController.Classes || new Map()
				this.BillingAddresses = new Map()
				this.ServiceAddresses = new Map()
				this.CustomerTypes = mapsByController.CustomerTypes || new Map()
				this.SalesTax = mapsByController.SalesTax || new Map()
				this.PaymentTerms = mapsByController.PaymentTerms || new Map()
				this.PricingOptions = mapsByController.PricingOptions || new Map()

				//this.BundleItems = await this.fetchBundleItems() || []
				
				console.log(""Common values populated as Maps:"", {
					Companies: this.Companies.size,
					Classes: this.Classes.size,
					BillingAddresses: this.BillingAddresses.size,
					ServiceAddresses: this.ServiceAddresses.size,
					CustomerTypes: this.CustomerTypes.size,
					SalesTax: this.SalesTax.size,
					PaymentTerms: this.PaymentTerms.size,
					PricingOptions: this.PricingOptions.size
				})
				this.CommonValuesPopulated = true
			} catch (error) {
				console.error(""Error populating common values:"", error)
				// Initialize empty Maps on error to prevent crashes
				this.Companies = this.Companies || new Map()
				this.Classes = this.Classes || new Map()
				this.BillingAddresses = this.BillingAddresses || new Map()
				this.ServiceAddresses = this.ServiceAddresses || new Map()
				this.CustomerTypes = this.CustomerTypes || new Map()
				this.SalesTax = this.SalesTax || new Map()
				this.PaymentTerms = this.PaymentTerms || new Map()
				this.PricingOptions = this.PricingOptions || new Map()
				throw error
			}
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

		fetchMap: function (controller, indexField) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller,
					filter: [],
					pageSize: 10000,
					success: function (data) {
						const resultMap = new Map()
						const records = data[this.controller] || []
						for (let record of records) {
							if (record[indexField] != null) {
								resultMap.set(record[indexField], record)
							}
						}
						console.log(`Fetched ${resultMap.size} ${controller} records into Map`)
						resolve(resultMap)
					},
					error: function (error) {
						console.error(`fetchMap error for ${controller}:`, error.get_message())
						reject(error.get_message())
					}
				})
			})
		},

		fetchBatch: function (batch) {
			return new Promise((resolve, reject) => {
				$app.execute({
					batch,
					pageSize: 10000,
					success: function (data) {
						const controllerNames = batch.map(x => x.controller)
						let returnData = []
						for (let i = 0; i < data.length; i++) {
							returnData[controllerNames[i]] = data[i][controllerNames[i]]
						}
						resolve(returnData)
					},
					error: function (error) {
						reject(error.get_message())
					}
				})
			})
		},

		// TODO: Batch the options, optionitems, and item records, if we decide
		// to do this in the future
		fetchPricingOptions: async function () {
			const batch = [
				{
					controller: 'PricingOptions',
					command: 'Select'
				},
				{
					controller: 'PricingOptionItems',
					command: 'Select'
				}
			]
			const results = await this.fetchBatch(batch)
			const hasPerItem = results.PricingOptions?.some(x => x.PricingOptionType === 2)
			if (hasPerItem) {
				const itemIds = new Set([])
				for (let option of results.PricingOptions) {
					
					if (option.PricingOptionType === 2) {
						const relatedItems = results.PricingOptionItems.filter(x => x.PricingOptionID === option.PricingOptionID)
						option.PricingOptionItems = relatedItems;
					}
				}

				for (let item of results.PricingOptionItems) {
					if(!itemIds.has(item.ItemID)) itemIds.add(item.ItemID)
				}

				// TODO: fetch Item records for each unique PricingOptionItem to include
				// ListID with results
				
			}

			return results;
		},
	

		// ----- Get Data Functions

		GetBillingAndServiceAddressMapsByIds: async function (billingAddressIds, serviceAddressIds) {
			const batchSize = 100
			const billingIds = [...new Set((billingAddressIds || []).filter(id => id != null && id !== ''))]
			const serviceIds = [...new Set((serviceAddressIds || []).filter(id => id != null && id !== ''))]
			const BillingAddresses = new Map()
			const ServiceAddresses = new Map()

			const fetchChunks = async (ids, controller, idField, rowsKey, targetMap) => {
				for (let i = 0; i < ids.length; i += batchSize) {
					const chunk = ids.slice(i, i + batchSize)
					await new Promise((resolve, reject) => {
						$app.execute({
							controller,
							command: 'Select',
							filter: { [idField]: chunk },
							pageSize: 10000,
							success: function (data) {
								const rows = data[rowsKey] || []
								for (const row of rows) {
									if (row[idField] != null) targetMap.set(row[idField], row)
								}
								resolve()
							},
							error: function (error) {
								reject(error.get_message ? error.get_message() : error)
							}
						})
					})
				}
			}

			await Promise.all([
				billingIds.length ? fetchChunks(billingIds, 'BillingAddresses', 'BillingAddressID', 'BillingAddresses', BillingAddresses) : Promise.resolve(),
				serviceIds.length ? fetchChunks(serviceIds, 'ServiceAddresses', 'ServiceAddressID', 'ServiceAddresses', ServiceAddresses) : Promise.resolve()
			])

			console.log(`(GetBillingAndServiceAddressMapsByIds) Billing: ${BillingAddresses.size}, Service: ${ServiceAddresses.size}`)
			return { BillingAddresses, ServiceAddresses }
		},

		GetCustomerHierarchy: async function (id) {
			console.log(""(GetCustomerHierarchy) Beginning fetch"", id)
			let recordList = []
			while (id != null) {
				let record = await DataHandler.GetCustomerById(id)
				if (record == null) throw new Error(`Customer (ID ${id}) could not be found. Please check the record and try again`)

				if (record?.ClassID) record.ClassRecord = this.Classes.get(record.ClassID)
				if (record?.Type) record.CustomerType = this.CustomerTypes.get(record.TypeID)

				if (record?.CompanyID) {
					let company = this.Companies.get(record.CompanyID)
					if (company?.QbocustomerNamePrefix) record = { ...record, FullName: `${company.QbocustomerNamePrefix}${record.FullName}` }
				}

				if (record?.SalesTaxID) record.SalesTaxRecord = this.SalesTax.get(record.SalesTaxID)
				if (record?.TermsID) record.TermsRecord = this.PaymentTerms.get(record.TermsID)
				if (record?.PricingOptionID) record.PricingOptionRecord = this.PricingOptions.get(record.PricingOptionID)
				
				record.FullName = record.FullName.substring(0, 41)

				recordList.push(record)

				if (recordList.some(r => r.CustomerID === record.ParentCustomerID)) {
					throw new Error(`Customer '${record.FullName} (ID ${id}) has circular ParentCustomerID. Please check the record and try again'`)
				}
				id = record.ParentCustomerID
			}

			const hierarchy = recordList.reverse()
			const billingIds = hierarchy.map(r => r.BillingAddressID).filter(x => x != null && x !== '')
			const serviceIds = hierarchy.map(r => r.ServiceAddressID).filter(x => x != null && x !== '')
			const { BillingAddresses: billingMap, ServiceAddresses: serviceMap } = await DataHandler.GetBillingAndServiceAddressMapsByIds(billingIds, serviceIds)
			for (const record of hierarchy) {
				if (record?.BillingAddressID) record.BillingAddress = billingMap.get(record.BillingAddressID)
				if (record?.ServiceAddressID) record.ServiceAddress = serviceMap.get(record.ServiceAddressID)
			}
			return hierarchy
		},
		GetInvoicesByIds: function (ids) {
			if (ids.length == 0) return []

			const invoiceIds = [...new Set(ids)]
			console.log(`(GetInvoicesByIds) Attempting to fetch ${invoiceIds.length} invoices using array filter in batches of 100...`)
			
			return new Promise(async (resolve, reject) => {
				try {
					const startTime = new Date()
					const batchSize = 100
					const chunks = []
					
					// Split into chunks of 100
					for (let i = 0; i < invoiceIds.length; i += batchSize) {
						chunks.push(invoiceIds.slice(i, i + batchSize))
					}
					
					console.log(`Processing ${chunks.length} batches of up to ${batchSize} invoices each`)
					
					const allInvoices = []
					
					// Process each chunk
					for (let chunkIndex = 0; chunkIndex < chunks.length; chunkIndex++) {
						const chunk = chunks[chunkIndex]
						console.log(`Fetching batch ${chunkIndex + 1}/${chunks.length} (${chunk.length} invoices)`)
						
						const chunkData = await new Promise((chunkResolve, chunkReject) => {
							$app.execute({
								controller: 'Invoices',
								command: 'Select',
								filter: { InvoiceID: chunk },
								success: function (data) {
									const invoices = data.Invoices || []
									console.log(`Batch ${chunkIndex + 1}: Fetched ${invoices.length} invoices`)
									chunkResolve(invoices)
								},
								error: function (error) {
									chunkReject(error)
								}
							})
						})
						
						allInvoices.push(...chunkData)
						pribenixApp.updateDialog(""Exporting Invoice to QuickBooks"", `Gathering invoice data (${allInvoices.length}/${ids.length})`)
					}
					
					const endTime = new Date()
					const totalTimeMs = endTime - startTime
					const avgTimePerBatch = totalTimeMs / chunks.length
					
					console.log(`(GetInvoicesByIds) Successfully fetched ${allInvoices.length} invoices`)
					console.log(`Total time: ${(totalTimeMs / 1000).toFixed(2)} seconds (${totalTimeMs}ms)`)
					console.log(`Average time per batch: ${avgTimePerBatch.toFixed(0)}ms`)
					console.log(`Throughput: ${(allInvoices.length / (totalTimeMs / 1000)).toFixed(1)} invoices/second`)
					console.log(`API calls made: ${chunks.length} total (1 per batch)`)
					
					resolve(allInvoices)
					
				} catch (error) {
					console.error(""GetInvoicesByIds"", error.get_message ? error.get_message() : error)
					reject(error)
				}
			})

		},

		GetInvoicesWithItemsByIds: function (ids) {
			if (ids.length == 0) return []

			const invoiceIds = [...new Set(ids)]
			console.log(`(GetInvoicesWithItemsByIds) Attempting to fetch ${invoiceIds.length} invoices with items using array filter in batches of 100...`)
			
			return new Promise(async (resolve, reject) => {
				try {
					const startTime = new Date()
					const batchSize = 100
					const chunks = []
					
					// Split into chunks of 100
					for (let i = 0; i < invoiceIds.length; i += batchSize) {
						chunks.push(invoiceIds.slice(i, i + batchSize))
					}
					
					console.log(`Processing ${chunks.length} batches of up to ${batchSize} invoices each`)
					
					let allInvoices = []
					let allInvoiceItems = []
					
					// Process each chunk
					for (let chunkIndex = 0; chunkIndex < chunks.length; chunkIndex++) {
						const chunk = chunks[chunkIndex]
						console.log(`Fetching batch ${chunkIndex + 1}/${chunks.length} (${chunk.length} invoices)`)
						
						
						
						// Use array filter for this chunk
						const batchOperations = [
							{
								controller: 'Invoices',
								command: 'Select',
								filter: { InvoiceID: chunk }
							},
							{
								controller: 'InvoiceItems',
								command: 'Select',
								filter: { InvoiceID: chunk }
							}
						]
						
						const chunkData = await new Promise((chunkResolve, chunkReject) => {
							$app.execute({
								batch: batchOperations,
								success: function (data) {
									try {
										// data[0] = invoices for this chunk, data[1] = invoice items for this chunk
										const chunkInvoices = data[0].Invoices || []
										const chunkInvoiceItems = data[1].InvoiceItems || []
										
										console.log(`Batch ${chunkIndex + 1}: Fetched ${chunkInvoices.length} invoices and ${chunkInvoiceItems.length} invoice items`)
										
										chunkResolve({
											invoices: chunkInvoices,
											invoiceItems: chunkInvoiceItems
										})
									} catch (error) {
										chunkReject(error)
									}
								},
								error: function (error) {
									chunkReject(error)
								}
							})
						})
						
						// Accumulate results
						allInvoices.push(...chunkData.invoices)
						allInvoiceItems.push(...chunkData.invoiceItems)

						pribenixApp.updateDialog(""Exporting Invoice to QuickBooks"", `Gathering invoice data (${allInvoices.length}/${ids.length})`)
					}
					
					console.log(`Total: ${allInvoices.length} invoices and ${allInvoiceItems.length} invoice items`)
					
					// Get all unique item IDs from all invoice items
					const allItemIds = [...new Set(allInvoiceItems.map(x => x.ItemID))]
					console.log(`Pre-fetching ${allItemIds.length} unique base items...`)
					
					// Pre-populate item cache with one call (this handles its own batching)
					await DataHandler.GetItemsByIds(allItemIds)
					
					// Group invoice items by InvoiceID
					const itemsByInvoiceId = new Map()
					for (const invoiceItem of allInvoiceItems) {
						if (!itemsByInvoiceId.has(invoiceItem.InvoiceID)) {
							itemsByInvoiceId.set(invoiceItem.InvoiceID, [])
						}
						
						// Map with base item from cache
						const matchedItem = DataHandler.itemCache.get(invoiceItem.ItemID)
						const enrichedItem = { ...invoiceItem, QbItem: matchedItem }
						itemsByInvoiceId.get(invoiceItem.InvoiceID).push(enrichedItem)
					}
					
					// Combine invoices with their items
					const results = allInvoices.map(invoice => ({
						invoice,
						items: itemsByInvoiceId.get(invoice.InvoiceID) || []
					}))
					
					const endTime = new Date()
					const totalTimeMs = endTime - startTime
					
					console.log(`(GetInvoicesWithItemsByIds) Successfully fetched ${results.length} invoices with items`)
					console.log(`Total time: ${(totalTimeMs / 1000).toFixed(2)} seconds (${totalTimeMs}ms)`)
					console.log(`Throughput: ${(results.length / (totalTimeMs / 1000)).toFixed(1)} invoices/second`)
					console.log(`API calls made: ${chunks.length * 2 + 1} total (${chunks.length} invoice batches + ${chunks.length} invoice item batches + 1 base items call)`)
					
					resolve(results)
					
				} catch (error) {
					console.error(""GetInvoicesWithItemsByIds"", error.get_message ? error.get_message() : error)
					reject(error)
				}
			})
		},

		GetBillsWithItemsByIds: function (ids) {
			if (ids.length == 0) return []

			const billIds = [...new Set(ids)]
			console.log(`(GetBillsWithItemsByIds) Attempting to fetch ${billIds.length} bills with items using array filter in batches of 100...`)

			return new Promise(async (resolve, reject) => {
				try {
					const startTime = new Date()
					const batchSize = 100
					const chunks = []

					for (let i = 0; i < billIds.length; i += batchSize) {
						chunks.push(billIds.slice(i, i + batchSize))
					}

					console.log(`Processing ${chunks.length} batches of up to ${batchSize} bills each`)

					let allBills = []
					let allBillItems = []

					for (let chunkIndex = 0; chunkIndex < chunks.length; chunkIndex++) {
						const chunk = chunks[chunkIndex]
						console.log(`Fetching batch ${chunkIndex + 1}/${chunks.length} (${chunk.length} bills)`)

						const batchOperations = [
							{
								controller: 'Bills',
								command: 'Select',
								filter: { BillID: chunk }
							},
							{
								controller: 'BillItems',
								command: 'Select',
								filter: { BillID: chunk }
							}
						]

						const chunkData = await new Promise((chunkResolve, chunkReject) => {
							$app.execute({
								batch: batchOperations,
								success: function (data) {
									try {
										const chunkBills = data[0].Bills || []
										const chunkBillItems = data[1].BillItems || []

										console.log(`Batch ${chunkIndex + 1}: Fetched ${chunkBills.length} bills and ${chunkBillItems.length} bill items`)

										chunkResolve({
											bills: chunkBills,
											billItems: chunkBillItems
										})
									} catch (error) {
										chunkReject(error)
									}
								},
								error: function (error) {
									chunkReject(error)
								}
							})
						})

						allBills.push(...chunkData.bills)
						allBillItems.push(...chunkData.billItems)

						pribenixApp.updateDialog(""Exporting Bill to QuickBooks"", `Gathering bill data (${allBills.length}/${ids.length})`)
					}

					console.log(`Total: ${allBills.length} bills and ${allBillItems.length} bill items`)

					const allItemIds = [...new Set(allBillItems.map(x => x.ItemID))]
					console.log(`Pre-fetching ${allItemIds.length} unique base items...`)

					await DataHandler.GetItemsByIds(allItemIds)

					const itemsByBillId = new Map()
					for (const billItem of allBillItems) {
						if (!itemsByBillId.has(billItem.BillID)) {
							itemsByBillId.set(billItem.BillID, [])
						}

						const matchedItem = DataHandler.itemCache.get(billItem.ItemID)
						const enrichedItem = { ...billItem, QbItem: matchedItem }
						itemsByBillId.get(billItem.BillID).push(enrichedItem)
					}

					const results = allBills.map(bill => ({
						bill,
						items: itemsByBillId.get(bill.BillID) || []
					}))

					const endTime = new Date()
					const totalTimeMs = endTime - startTime

					console.log(`(GetBillsWithItemsByIds) Successfully fetched ${results.length} bills with items`)
					console.log(`Total time: ${(totalTimeMs / 1000).toFixed(2)} seconds (${totalTimeMs}ms)`)

					resolve(results)

				} catch (error) {
					console.error(""GetBillsWithItemsByIds"", error.get_message ? error.get_message() : error)
					reject(error)
				}
			})
		},

		GetPurchaseOrdersWithItemsByIds: function (ids) {
			if (ids.length == 0) return []

			const purchaseOrderIds = [...new Set(ids)]
			console.log(`(GetPurchaseOrdersWithItemsByIds) Attempting to fetch ${purchaseOrderIds.length} purchase orders with items using array filter in batches of 100...`)

			return new Promise(async (resolve, reject) => {
				try {
					const startTime = new Date()
					const batchSize = 100
					const chunks = []

					for (let i = 0; i < purchaseOrderIds.length; i += batchSize) {
						chunks.push(purchaseOrderIds.slice(i, i + batchSize))
					}

					console.log(`Processing ${chunks.length} batches of up to ${batchSize} purchase orders each`)

					let allPurchaseOrders = []
					let allPOItems = []

					for (let chunkIndex = 0; chunkIndex < chunks.length; chunkIndex++) {
						const chunk = chunks[chunkIndex]
						console.log(`Fetching batch ${chunkIndex + 1}/${chunks.length} (${chunk.length} purchase orders)`)

						const batchOperations = [
							{
								controller: 'PurchaseOrders',
								command: 'Select',
								filter: { PurchaseOrderID: chunk }
							},
							{
								controller: 'PurchaseOrderItems',
								command: 'Select',
								filter: { PurchaseOrderID: chunk }
							}
						]

						const chunkData = await new Promise((chunkResolve, chunkReject) => {
							$app.execute({
								batch: batchOperations,
								success: function (data) {
									try {
										const chunkPurchaseOrders = data[0].PurchaseOrders || []
										const chunkPOItems = data[1].PurchaseOrderItems || []

										console.log(`Batch ${chunkIndex + 1}: Fetched ${chunkPurchaseOrders.length} purchase orders and ${chunkPOItems.length} PO items`)

										chunkResolve({
											purchaseOrders: chunkPurchaseOrders,
											poItems: chunkPOItems
										})
									} catch (error) {
										chunkReject(error)
									}
								},
								error: function (error) {
									chunkReject(error)
								}
							})
						})

						allPurchaseOrders.push(...chunkData.purchaseOrders)
						allPOItems.push(...chunkData.poItems)

						pribenixApp.updateDialog(""Exporting Purchase Order to QuickBooks"", `Gathering purchase order data (${allPurchaseOrders.length}/${ids.length})`)
					}

					console.log(`Total: ${allPurchaseOrders.length} purchase orders and ${allPOItems.length} PO items`)

					const allItemIds = [...new Set(allPOItems.map(x => x.ItemID))]
					console.log(`Pre-fetching ${allItemIds.length} unique base items...`)

					await DataHandler.GetItemsByIds(allItemIds)

					const itemsByPurchaseOrderId = new Map()
					for (const poItem of allPOItems) {
						if (!itemsByPurchaseOrderId.has(poItem.PurchaseOrderID)) {
							itemsByPurchaseOrderId.set(poItem.PurchaseOrderID, [])
						}

						const matchedItem = DataHandler.itemCache.get(poItem.ItemID)
						const enrichedItem = { ...poItem, QbItem: matchedItem }
						itemsByPurchaseOrderId.get(poItem.PurchaseOrderID).push(enrichedItem)
					}

					const results = allPurchaseOrders.map(purchaseOrder => ({
						purchaseOrder,
						items: itemsByPurchaseOrderId.get(purchaseOrder.PurchaseOrderID) || []
					}))

					const endTime = new Date()
					const totalTimeMs = endTime - startTime

					console.log(`(GetPurchaseOrdersWithItemsByIds) Successfully fetched ${results.length} purchase orders with items`)
					console.log(`Total time: ${(totalTimeMs / 1000).toFixed(2)} seconds (${totalTimeMs}ms)`)

					resolve(results)

				} catch (error) {
					console.error(""GetPurchaseOrdersWithItemsByIds"", error.get_message ? error.get_message() : error)
					reject(error)
				}
			})
		},

		GetVendorsByIds: function (ids) {
			if (!ids || ids.length == 0) return Promise.resolve([])

			const vendorIds = [...new Set(ids.filter(id => id != null))]
			if (vendorIds.length == 0) return Promise.resolve([])

			console.log(`(GetVendorsByIds) Attempting to fetch ${vendorIds.length} vendors using array filter in batches of 100...`)

			return new Promise(async (resolve, reject) => {
				try {
					const batchSize = 100
					const allVendors = []

					for (let i = 0; i < vendorIds.length; i += batchSize) {
						const chunk = vendorIds.slice(i, i + batchSize)
						const vendors = await new Promise((chunkResolve, chunkReject) => {
							$app.execute({
								controller: 'Vendors',
								command: 'Select',
								filter: { VendorID: chunk },
								success: function (data) {
									chunkResolve(data['Vendors'] || [])
								},
								error: function (error) {
									chunkReject(error)
								}
							})
						})
						allVendors.push(...vendors)
					}

					console.log(`(GetVendorsByIds) Successfully fetched ${allVendors.length} vendors`)
					resolve(allVendors)
				} catch (error) {
					console.error(""GetVendorsByIds"", error.get_message ? error.get_message() : error)
					reject(error)
				}
			})
		},

		GetShippingAddressMapsByIds: async function (shippingAddressIds) {
			const batchSize = 100
			const shippingIds = [...new Set((shippingAddressIds || []).filter(id => id != null && id !== ''))]
			const ShippingAddresses = new Map()

			for (let i = 0; i < shippingIds.length; i += batchSize) {
				const chunk = shippingIds.slice(i, i + batchSize)
				await new Promise((resolve, reject) => {
					$app.execute({
						controller: 'ShippingAddresses',
						command: 'Select',
						filter: { ShippingAddressID: chunk },
						pageSize: 10000,
						success: function (data) {
							const rows = data['ShippingAddresses'] || []
							for (const row of rows) {
								if (row.ShippingAddressID != null) ShippingAddresses.set(row.ShippingAddressID, row)
							}
							resolve()
						},
						error: function (error) {
							reject(error.get_message ? error.get_message() : error)
						}
					})
				})
			}

			console.log(`(GetShippingAddressMapsByIds) Shipping: ${ShippingAddresses.size}`)
			return ShippingAddresses
		},

		GetInvoiceById: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'Invoices',
					command: 'Select',
					filter: [{ field: 'InvoiceID', operation: '=', value: id }],
					success: async function (data) {
						let invoice = data['Invoices'][0]
						resolve(invoice)
					},
					error: function (error) {
						console.error(""GetInvoiceById"", error.get_message())
						reject(error)
					}
				})

			})
		},
		
		GetClassById: function (id) {
			if (!id) return null

			const cachedClass = this.Classes.get(id)
			if (cachedClass) {			
				return Promise.resolve(cachedClass)
			}
			
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'Classes',
					command: 'Select',
					filter: [{ field: 'ClassID', operation: '=', value: id }],
					success: async function (data) {
						let classItem = data['Classes'][0]
						if (classItem) {
							DataHandler.Classes.set(classItem.ClassID, classItem)
						}
						resolve(classItem)
					},
					error: function (error) {
						console.error(""GetClassById"", error.get_message())
						reject(error)
					}
				})

			})
		},

		GetQuoteById: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'Quotes',
					command: 'Select',
					filter: [{ field: 'QuoteID', operation: '=', value: id }],
					success: async function (data) {
						let quote = data['Quotes'][0]
						resolve(quote)
					},
					error: function (error) {
						console.error(""GetQuoteById"", error.get_message())
						reject(error)
					}
				})

			})
		},

		GetPurchaseOrderById: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'PurchaseOrders',
					command: 'Select',
					filter: [{ field: 'PurchaseOrderID', operation: '=', value: id }],
					success: async function (data) {
						let purchaseOrder = data['PurchaseOrders'][0]
						resolve(purchaseOrder)
					},
					error: function (error) {
						console.error(""GetPurchaseOrderById"", error.get_message())
						reject(error)
					}
				})

			})
		},

		GetVendorById: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'Vendors',
					command: 'Select',
					filter: [{ field: 'VendorID', operation: '=', value: id }],
					success: async function (data) {
						let purchaseOrder = data['Vendors'][0]
						resolve(purchaseOrder)
					},
					error: function (error) {
						console.error(""GetVendorById"", error.get_message())
						reject(error)
					}
				})

			})
		},

		/**
		 * Resolves Items.VendorID -> Vendors.VendorQbdlistID onto PrefVendorListId for QBD item create/update.
		 */
		EnrichItemsWithPrefVendorListId: async function (items) {
			if (!items || items.length === 0) return items || []

			const vendorIds = [...new Set(
				items
					.filter(item => item && item.VendorID && !item.PrefVendorListId)
					.map(item => item.VendorID)
			)]

			if (vendorIds.length === 0) return items

			const vendorsById = new Map()
			const batchSize = 100
			for (let i = 0; i < vendorIds.length; i += batchSize) {
				const chunk = vendorIds.slice(i, i + batchSize)
				const vendors = await new Promise((resolve, reject) => {
					$app.execute({
						controller: 'Vendors',
						command: 'Select',
						filter: { VendorID: chunk },
						success: function (data) {
							resolve(data['Vendors'] || [])
						},
						error: function (error) {
							console.error(""EnrichItemsWithPrefVendorListId"", error.get_message ? error.get_message() : error)
							reject(error)
						}
					})
				})
				for (const vendor of vendors) {
					vendorsById.set(vendor.VendorID, vendor)
				}
			}

			for (const item of items) {
				if (!item || !item.VendorID || item.PrefVendorListId) continue
				const vendor = vendorsById.get(item.VendorID)
				if (vendor && vendor.VendorQbdlistID) {
					item.PrefVendorListId = vendor.VendorQbdlistID
					if (item.ItemID != null) {
						DataHandler.itemCache.set(item.ItemID, item)
					}
				}
			}

			return items
		},

		GetSalesTaxById: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'SalesTax',
					command: 'Select',
					filter: [{ field: 'SalesTaxID', operation: '=', value: id }],
					success: function (data) {
						//console.log(""Data"", data[controllerName])
						resolve(data['SalesTax'][0])
					},
					error: function (error) {
						console.error(""GetSalesTaxById"", error.get_message())
						reject(error)
					}
				});
			})
		},

		GetInvoiceItemsByInvoiceId: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'InvoiceItems',
					command: 'Select',
					filter: [{ field: 'InvoiceID', operation: '=', value: id }],
					success: async function (data) {
						let invoiceItems = data['InvoiceItems']
						const itemIds = invoiceItems.map(x => x.ItemID)
						const items = await DataHandler.GetItemsByIds(itemIds)
						
						invoiceItems = invoiceItems.map(x => {
							const matchedItem = items.find(item => x.ItemID == item.ItemID)
							return { ...x, QbItem: matchedItem }
						})
						resolve(invoiceItems)
					},
					error: function (error) {
						console.error(""GetInvoiceItemsByInvoiceId"", error.get_message())
						reject(error)
					}
				});

			})
		},

		GetPOItemsByPurchaseOrderId: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'PurchaseOrderItems',
					command: 'Select',
					filter: [{ field: 'PurchaseOrderID', operation: '=', value: id }],
					success: async function (data) {
						let poItems = data['PurchaseOrderItems']
						const itemIds = poItems.map(x => x.ItemID)
						const items = await DataHandler.GetItemsByIds(itemIds)
						poItems = poItems.map(x => {
							const matchedItem = items.find(item => x.ItemID == item.ItemID)
							return { ...x, QbItem: matchedItem }
						})
						resolve(poItems)
					},
					error: function (error) {
						console.error(""GetPOItemsByPurchaseOrderId"", error.get_message())
						reject(error)
					}
				});

			})
		},

		GetBillById: function (id) {
			console.log(""GetBillById"", `Fetching bill ID ${id}`)
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'Bills',
					command: 'Select',
					filter: [{ field: 'BillID', operation: '=', value: id }],
					success: async function (data) {
						resolve(data['Bills'][0])
					},
					error: function (error) {
						console.error(""GetBillById"", error.get_message())
						reject(error)
					}
				})
			})
		},

		GetBillItemsByBillId: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'BillItems',
					command: 'Select',
					filter: [{ field: 'BillID', operation: '=', value: id }],
					success: async function (data) {
						let billItems = data['BillItems']
						const itemIds = billItems.map(x => x.ItemID)
						const items = await DataHandler.GetItemsByIds(itemIds)
						billItems = billItems.map(x => {
							const matchedItem = items.find(item => x.ItemID == item.ItemID)
							return { ...x, QbItem: matchedItem }
						})
						resolve(billItems)
					},
					error: function (error) {
						console.error(""GetBillItemsByBillId"", error.get_message())
						reject(error)
					}
				})
			})
		},

		GetWorkOrdersByIds: function (ids) {
			if (!ids || ids.length == 0) return []

			const workOrderIds = Array.from(new Set(ids.filter(id => id != null)))
			if (workOrderIds.length == 0) return []

			console.log(`(GetWorkOrdersByIds) Fetching ${workOrderIds.length} work orders in batches of 100...`)

			return new Promise(async (resolve, reject) => {
				try {
					const batchSize = 100
					const allWorkOrders = []

					for (let i = 0; i < workOrderIds.length; i += batchSize) {
						const chunk = workOrderIds.slice(i, i + batchSize)
						const chunkData = await new Promise((chunkResolve, chunkReject) => {
							$app.execute({
								controller: 'WorkOrders',
								command: 'Select',
								filter: { WorkOrderID: chunk },
								success: function (data) {
									chunkResolve(data['WorkOrders'] || [])
								},
								error: function (error) {
									chunkReject(error)
								}
							})
						})
						allWorkOrders.push(...chunkData)
					}

					resolve(allWorkOrders)
				} catch (error) {
					console.error(""GetWorkOrdersByIds"", error.get_message ? error.get_message() : error)
					reject(error)
				}
			})
		},

		GetQuoteItemsByQuoteId: function (id) {
			return new Promise((resolve, reject) => {
				$app.execute({
					controller: 'QuoteItems',
					command: 'Select',
					filter: [{ field: 'QuoteID', operation: '=', value: id }],
					success: async function (data) {
						let quoteItems = data['QuoteItems']
						const itemIds = quoteItems.map(x => x.ItemID)
						const items = await DataHandler.GetItemsByIds(itemIds)

						quoteItems = quoteItems.map(x => {
							const matchedItem = items.find(item => x.ItemID == item.ItemID)
							return { ...x, QbItem: matchedItem }
						})
						
						resolve(quoteItems)
					},
					error: function (error) {
						console.error(""GetQuoteItemsByQuoteId"", error.get_message())
						reject(error)
					}
				});

			})
		},
		

		GetItemsByIds: function (ids) {
			if (ids.length == 0) return []

			const itemIds = Array.from(new Set(ids))
			console.log(`(GetItemsByIds) Attempting to fetch ${itemIds.length} items using array filter in batches of 100...`)
			
			// Check cache for items and separate cached vs uncached IDs
			const cachedItems = []
			const uncachedIds = []
			
			for (const id of itemIds) {
				if (this.itemCache.has(id)) {
					cachedItems.push(this.itemCache.get(id))
				} else {
					uncachedIds.push(id)
				}
			}
			
			// If all items are cached, return them immediately (still resolve preferred vendors if needed)
			if (uncachedIds.length === 0) {
				console.log(`All ${itemIds.length} items found in cache`)
				return DataHandler.EnrichItemsWithPrefVendorListId(cachedItems)
			}
			
			console.log(`Cache hits: ${cachedItems.length}, Cache misses: ${uncachedIds.length}`)
			
			return new Promise(async (resolve, reject) => {
				try {
					const startTime = new Date()
					const batchSize = 100
					const chunks = []
					
					for (let i = 0; i < uncachedIds.length; i += batchSize) {
						chunks.push(uncachedIds.slice(i, i + batchSize))
					}
					
					console.log(`Processing ${chunks.length} batches of up to ${batchSize} items each`)
					
					const allFetchedItems = []
					const allBundleItems = []
					const missingChildItemIds = new Set()
					
					// Phase 1: Fetch Items + BundleItems, collect missing child ItemIDs
					for (let chunkIndex = 0; chunkIndex < chunks.length; chunkIndex++) {
						const chunk = chunks[chunkIndex]
						console.log(`Fetching batch ${chunkIndex + 1}/${chunks.length} (${chunk.length} items)`)
						
						const batchOperations = [
							{
								controller: 'Items',
								command: 'Select',
								filter: { ItemID: chunk }
							},
							{
								controller: 'Items',
								view: 'gridInactive',
								command: 'Select',
								filter: { ItemID: chunk }
							},
							{
								controller: 'BundleItems',
								command: 'Select',
								filter: { BundleId: chunk }
							}
						]
						
						const chunkData = await new Promise((chunkResolve, chunkReject) => {
							$app.execute({
								batch: batchOperations,
								success: function (data) {
									try {
										const fetchedItems = []
										const bundleItems = []
										
										for (let result of data) {
											if (result.Items && result.Items.length > 0) {
												for (let item of result.Items) {
													// Check if we already have this item to avoid duplicates, if not, add to cache
													const existingItem = fetchedItems.find(existing => existing.ItemID === item.ItemID)
													if (!existingItem) {
														fetchedItems.push(item)
														DataHandler.itemCache.set(item.ItemID, item)
														console.log(""Caching ID"", item.ItemID)
													} else {
														console.log(`Skipping duplicate ItemID: ${item.ItemID}`)
													}
												}
											}
											if (result.BundleItems && result.BundleItems.length > 0) {
												bundleItems.push(...result.BundleItems)
											}
										}
										
										console.log(`Batch ${chunkIndex + 1}: Fetched ${fetchedItems.length} items and ${bundleItems.length} bundle items`)
										chunkResolve({ items: fetchedItems, bundleItems })
									} catch (error) {
										chunkReject(error)
									}
								},
								error: function (error) {
									chunkReject(error)
								}
							})
						})
						
						allFetchedItems.push(...chunkData.items)
						allBundleItems.push(...chunkData.bundleItems)
						
						
						// Collect child ItemIDs that we need to fetch
						for (let bundleItem of chunkData.bundleItems) {
							if (!DataHandler.itemCache.has(bundleItem.ItemID) && 
								!allFetchedItems.find(item => item.ItemID === bundleItem.ItemID)) {
								missingChildItemIds.add(bundleItem.ItemID)
							}
						}
					}
					
					// Phase 2: Fetch missing child items in bulk
					let childItemsFetched = 0
					if (missingChildItemIds.size > 0) {
						console.log(`Fetching ${missingChildItemIds.size} missing child items for bundle items...`)
						const childItems = await DataHandler.GetItemsByIds([...missingChildItemIds])
						childItemsFetched = childItems.length
						console.log(`Successfully fetched ${childItemsFetched} child items`)
					}
					
					// Phase 3: Populate BundleItems arrays with ItemQbdlistID from cached Item records
					for (let item of allFetchedItems) {
						const itemBundleItems = allBundleItems.filter(bundleItem => bundleItem.BundleID === item.ItemID)
						if (itemBundleItems.length > 0) {
							const enhancedBundleItems = []
							for (let bundleItem of itemBundleItems) {
								const childItem = DataHandler.itemCache.get(bundleItem.ItemID)
								if (childItem) {
									// Add ItemQbdlistID to the BundleItem record
									const enhancedBundleItem = { ...bundleItem, ItemQbdlistID: childItem.ItemQbdlistID }
									enhancedBundleItems.push(enhancedBundleItem)
								} else {
									console.warn(`Could not find child item ${bundleItem.ItemID} for bundle ${item.ItemID}`)
									throw new Error(`Could not find child item ${bundleItem.ItemID} for bundle ${item.ItemID}`)
								}
							}
							if (enhancedBundleItems.length > 0) {
								item.BundleItems = enhancedBundleItems
								console.log(`Attached ${enhancedBundleItems.length} bundle items to ${item.ItemID}`)
							}
						}
					}
					
					// Combine cached and fetched items
					const allItems = [...cachedItems, ...allFetchedItems]
					const enrichedItems = await DataHandler.EnrichItemsWithPrefVendorListId(allItems)
					
					const endTime = new Date()
					const totalTimeMs = endTime - startTime
					
					console.log(`(GetItemsByIds) Successfully fetched ${enrichedItems.length} items total`)
					console.log(`Cache hits: ${cachedItems.length}, Fetched: ${allFetchedItems.length}, Child items: ${childItemsFetched}`)
					console.log(`Total time: ${(totalTimeMs / 1000).toFixed(2)} seconds (${totalTimeMs}ms)`)
					console.log(`Throughput: ${(allFetchedItems.length / (totalTimeMs / 1000)).toFixed(1)} items/second`)
					console.log(`API calls made: ${chunks.length * 3} total (${chunks.length} active + ${chunks.length} inactive + ${chunks.length} bundle items batches) + child item calls`)
					
					resolve(enrichedItems)
					
				} catch (error) {
					console.error(""GetItemsByIds"", error.get_message ? error.get_message() : error)
					reject(error)
				}
			})
		},

		GetPaymentsByIds: function (ids) {
			if (ids.length == 0) return []

			const paymentIds = [...new Set(ids)]
			console.log(`(GetPaymentsByIds) Attempting to fetch ${paymentIds.length} payments using array filter in batches of 100...`)
			
			return new Promise(async (resolve, reject) => {
				try {
					const startTime = new Date()
					const batchSize = 100
					const chunks = []
					
					// Split into desired batch size
					for (let i = 0; i < paymentIds.length; i += batchSize) {
						chunks.push(paymentIds.slice(i, i + batchSize))
					}
					
					console.log(`Processing ${chunks.length} batches of up to ${batchSize} payments each`)
					
					const allPayments = []
					
					for (let chunkIndex = 0; chunkIndex < chunks.length; chunkIndex++) {
						const chunk = chunks[chunkIndex]
						console.log(`Fetching batch ${chunkIndex + 1}/${chunks.length} (${chunk.length} payments)`)
						
						const chunkData = await new Promise((chunkResolve, chunkReject) => {
							$app.execute({
								controller: 'Payments',
								command: 'Select',
								filter: { PaymentID: chunk },
								success: function (data) {
									const payments = data.Payments || []
									console.log(`Batch ${chunkIndex + 1}: Fetched ${payments.length} payments`)
									chunkResolve(payments)
								},
								error: function (error) {
									chunkReject(error)
								}
							})
						})
						
						allPayments.push(...chunkData)
					}
					
					const endTime = new Date()
					const totalTimeMs = endTime - startTime
					const avgTimePerBatch = totalTimeMs / chunks.length
					
					console.log(`(GetPaymentsByIds) Successfully fetched ${allPayments.length} payments`)
					console.log(`Total time: ${(totalTimeMs / 1000).toFixed(2)} seconds (${totalTimeMs}ms)`)
					console.log(`Average time per batch: ${avgTimePerBatch.toFixed(0)}ms`)
					console.log(`Throughput: ${(allPayments.length / (totalTimeMs / 1000)).toFixed(1)} payments/second`)
					console.log(`API calls made: ${chunks.length} total (1 per batch)`)
					
					resolve(allPayments)
					
				} catch (error) {
					console.error(""GetPaymentsByIds"", error.get_message ? error.get_message() : error)
					reject(error)
				}
			})

		},

		GetPaymentById: async function (id) {
			const payments = await DataHandler.GetPaymentsByIds([id])
			return payments[0]
		},

		GetCustomersByIds: function (ids) {
			if (ids.length == 0) return []

			const customerIds = Array.from(new Set(ids))
			console.log(`(GetCustomersByIds) Attempting to fetch ${customerIds.length} customers using array filter in batches of 100...`)
			
			const cachedCustomers = []
			const uncachedIds = []
			
			for (const id of customerIds) {
				if (this.customerCache.has(id)) {
					cachedCustomers.push(this.customerCache.get(id))
				} else {
					uncachedIds.push(id)
				}
			}
			
			if (uncachedIds.length === 0) {
				console.log(`All ${customerIds.length} customers found in cache`)
				return Promise.resolve(cachedCustomers)
			}
			
			console.log(`Cache hits: ${cachedCustomers.length}, Cache misses: ${uncachedIds.length}`)
			
			return new Promise(async (resolve, reject) => {
				try {
					const startTime = new Date()
					const batchSize = 100
					const chunks = []
					
					for (let i = 0; i < uncachedIds.length; i += batchSize) {
						chunks.push(uncachedIds.slice(i, i + batchSize))
					}
					
					console.log(`Processing ${chunks.length} batches of up to ${batchSize} customers each`)
					
					const allFetchedCustomers = []
					
					for (let chunkIndex = 0; chunkIndex < chunks.length; chunkIndex++) {
						const chunk = chunks[chunkIndex]
						console.log(`Fetching batch ${chunkIndex + 1}/${chunks.length} (${chunk.length} customers)`)
						
						const batchOperations = [
							{
								controller: 'Customers',
								command: 'Select',
								filter: { CustomerID: chunk }
							},
							{
								controller: 'Customers',
								view: 'gridInactive',
								command: 'Select',
								filter: { CustomerID: chunk }
							}
						]
						
						const chunkData = await new Promise((chunkResolve, chunkReject) => {
							$app.execute({
								batch: batchOperations,
								success: function (data) {
									try {
										const customers = []
										
										for (let result of data) {
											if (result.Customers && result.Customers.length > 0) {
												for (let customer of result.Customers) {
													const existingCustomer = customers.find(existing => existing.CustomerID === customer.CustomerID)
													if (!existingCustomer) {
														customers.push(customer)
														DataHandler.customerCache.set(customer.CustomerID, customer)
													}
												}
											}
										}
										
										console.log(`Batch ${chunkIndex + 1}: Fetched ${customers.length} customers`)
										chunkResolve(customers)
									} catch (error) {
										chunkReject(error)
									}
								},
								error: function (error) {
									chunkReject(error)
								}
							})
						})
						
						allFetchedCustomers.push(...chunkData)
					}
					
					const allCustomers = [...cachedCustomers, ...allFetchedCustomers]
					
					const endTime = new Date()
					const totalTimeMs = endTime - startTime
					
					console.log(`(GetCustomersByIds) Successfully fetched ${allCustomers.length} customers total`)
					console.log(`Cache hits: ${cachedCustomers.length}, Fetched: ${allFetchedCustomers.length}`)
					console.log(`Total time: ${(totalTimeMs / 1000).toFixed(2)} seconds (${totalTimeMs}ms)`)
					console.log(`Throughput: ${(allFetchedCustomers.length / (totalTimeMs / 1000)).toFixed(1)} customers/second`)
					console.log(`API calls made: ${chunks.length * 2} total (${chunks.length} active + ${chunks.length} inactive batches)`)
					
					resolve(allCustomers)
					
				} catch (error) {
					console.error(""GetCustomersByIds"", error.get_message ? error.get_message() : error)
					reject(error)
				}
			})

		},

		GetCustomerById: async function (id) {
			console.log(""(GetCustomerById) Beginning fetch"", id)
			if (id == null) return null

			const customers = await DataHandler.GetCustomersByIds([id])
			return customers[0] ?? null
		},

		GetAddressesByBatch: async function (billingId, serviceId, shippingId = null) {
			const batchOperations = []
			if (billingId) {
				batchOperations.push({
					controller: 'BillingAddresses',
					filter: [{ field: 'BillingAddressID', operation: '=', value: billingId }],

				})
			}
			if (serviceId) {
				batchOperations.push({
					controller: 'ServiceAddresses',
					filter: [{ field: 'ServiceAddressID', operation: '=', value: serviceId }],
				})
			}

			if (shippingId) {
				batchOperations.push({
					controller: 'ShippingAddresses',
					filter: [{ field: 'ShippingAddressID', operation: '=', value: shippingId }],
				})
			}

			if (!billingId && !serviceId && !shippingId) return { billingAddress: null, serviceAddress: null, shippingAddress: null }
			return new Promise((resolve, reject) => {
				$app.execute({
					command: 'Select',
					batch: batchOperations,
					success: function (data) {
						let billingAddress = null;
						let serviceAddress = null;
						let shippingAddress = null;

						for (let result of data) {

							if (result?.BillingAddresses != null && result.BillingAddresses.length > 0) {
								billingAddress = result.BillingAddresses[0]
							} else if (result?.ServiceAddresses != null && result.ServiceAddresses.length > 0) {
								serviceAddress = result.ServiceAddresses[0]
							} else if (result?.ShippingAddresses != null && result.ShippingAddresses.length > 0) {
								shippingAddress = result.ShippingAddresses[0]
							}
						}

						resolve({ billingAddress, serviceAddress, shippingAddress })
					},
					error: function (error) {
						console.error(""GetAddressesByBatch"", error.get_message())
						reject(error)
					}
				});
			})

		},


		// ----- Update Cloud-data Functions

		UpdateNewCustomerRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new QB customers...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'Customers',
					command: 'Update',
					values: [
						{ name: 'CustomerID', value: x.CustomerID },
						{ name: 'CustomerQBDListID', newValue: x.ListID }
					]
				}))

				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Customer update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating Customer '${relatedRecord.FullName}' (${relatedRecord?.CustomerID})`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewCustomerRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewItemRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new QB items...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'Items',
					command: 'Update',
					values: [
						{ name: 'ItemID', value: x.ItemID },
						{ name: 'ItemQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""ItemUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Item update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating ItemID ${relatedRecord?.ItemID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewItemRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewInvoiceRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new invoices...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'Invoices',
					command: 'Update',
					values: [
						{ name: 'InvoiceID', value: x.InvoiceID },
						{ name: 'InvoiceQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""InvoiceUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Invoice update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating InvoiceID ${relatedRecord?.InvoiceID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewInvoiceRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewQuoteRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new quotes...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'Quotes',
					command: 'Update',
					values: [
						{ name: 'QuoteID', value: x.QuoteID },
						{ name: 'EstimateQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""QuoteUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Quote update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating QuoteID ${relatedRecord?.QuoteID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewQuoteRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewPaymentRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new payments...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'Payments',
					command: 'Update',
					values: [
						{ name: 'PaymentID', value: x.PaymentID },
						{ name: 'PaymentQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""PaymentUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Payment update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating PaymentID ${relatedRecord?.PaymentID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewPaymentRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewSalesTaxRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new sales tax items...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'SalesTax',
					command: 'Update',
					values: [
						{ name: 'SalesTaxID', value: x.SalesTaxID },
						{ name: 'SalesTaxQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""SalesTaxUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Sales tax update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating SalesTaxID ${relatedRecord?.SalesTaxID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewSalesTaxRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewPurchaseOrderRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new purchase orders...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'PurchaseOrders',
					command: 'Update',
					values: [
						{ name: 'PurchaseOrderID', value: x.PurchaseOrderID },
						{ name: 'PurchaseOrderQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""PurchaseOrderUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Purchase order update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating PurchaseOrderID ${relatedRecord?.PurchaseOrderID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewPurchaseOrderRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewPurchaseOrderItemRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new purchase order items...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'PurchaseOrderItems',
					command: 'Update',
					values: [
						{ name: 'PurchaseOrderItemID', value: x.PurchaseOrderItemID },
						{ name: 'TxnID', newValue: x.TxnID },
						{ name: 'TxnLineID', newValue: x.TxnLineID }
					]
				}))
				console.log(""PurchaseOrderItemUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Purchase order item update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating PurchaseOrderItemID ${relatedRecord?.PurchaseOrderItemID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewPurchaseOrderItemRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewBillRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new bills...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'Bills',
					command: 'Update',
					values: [
						{ name: 'BillID', value: x.BillID },
						{ name: 'BillQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""BillUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Bill update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating BillID ${relatedRecord?.BillID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewBillRecords"", error.get_message())
						reject(error)
					}
				})
			})
		},

		UpdateNewBillItemRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new bill items...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'BillItems',
					command: 'Update',
					values: [
						{ name: 'BillItemID', value: x.BillItemID },
						{ name: 'TxnID', newValue: x.TxnID },
						{ name: 'TxnLineID', newValue: x.TxnLineID }
					]
				}))
				console.log(""BillItemUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Bill item update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating BillItemID ${relatedRecord?.BillItemID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewBillItemRecords"", error.get_message())
						reject(error)
					}
				})
			})
		},

		DedupeItemBalances: function (itemBalances) {
			const byItemId = new Map()
			for (const balance of itemBalances) {
				byItemId.set(balance.ItemID, balance)
			}
			return Array.from(byItemId.values())
		},

		UpdateItemBalanceOnHandRecords: async function (itemBalances) {
			console.log(`Updating BalanceOnHand for ${itemBalances.length} items...`)

			return new Promise((resolve, reject) => {
				const batchData = itemBalances.map(x => ({
					controller: 'Items',
					command: 'Update',
					values: [
						{ name: 'ItemID', value: x.ItemID },
						{ name: 'BalanceOnHand', newValue: x.BalanceOnHand }
					]
				}))
				console.log(""ItemBalanceOnHand Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Item BalanceOnHand update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = itemBalances[i]
							if (result.errors.length > 0) {
								console.error(`Error updating BalanceOnHand for ItemID ${relatedRecord?.ItemID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateItemBalanceOnHandRecords"", error.get_message())
						reject(error)
					}
				})
			})
		},

		UpdateBillItemBillableStatusRecords: async function (billItems) {
			console.log(`Updating BillableStatus to 2 for ${billItems.length} bill items...`)

			return new Promise((resolve, reject) => {
				const batchData = billItems.map(x => ({
					controller: 'BillItems',
					command: 'Update',
					values: [
						{ name: 'BillItemID', value: x.BillItemID },
						{ name: 'BillableStatus', newValue: 2 }
					]
				}))
				console.log(""BillItemBillableStatus Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Bill item BillableStatus update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = billItems[i]
							if (result.errors.length > 0) {
								console.error(`Error updating BillableStatus for BillItemID ${relatedRecord?.BillItemID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateBillItemBillableStatusRecords"", error.get_message())
						reject(error)
					}
				})
			})
		},

		/**
		 * Batch-add bill lines to work orders via Cloud custom BR.
		 * Parameters_ID ← WorkOrderID, Parameters_ItemID ← ItemID, Parameters_ItemQty ← Quantity.
		 * Resolves with the subset of billItems that succeeded (no per-item errors).
		 */
		AddBillItemsToWorkOrders: function (billItems) {
			console.log(`Adding ${billItems.length} bill items to work orders (batch)...`)

			return new Promise((resolve, reject) => {
				const batchData = billItems.map(x => ({
					controller: 'WorkOrderItems',
					command: 'Custom',
					argument: 'newPriceBookNavigatorItem',
					values: [
						{ field: 'Parameters_ID', newValue: x.WorkOrderID },
						{ field: 'Parameters_ItemID', newValue: x.ItemID },
						{ field: 'Parameters_ItemQty', newValue: x.Quantity }
					]
				}))
				console.log(""WorkOrderItem Custom Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""WorkOrderItem custom batch complete"", data)
						const succeeded = []
						for (let i = 0; i < billItems.length; i++) {
							const result = Array.isArray(data) ? data[i] : data
							const billItem = billItems[i]
							if (result?.errors?.length > 0) {
								console.error(`Failed to add BillItemID ${billItem.BillItemID} to WorkOrderID ${billItem.WorkOrderID}`, result.errors)
								pribenixApp.logMessageWithCategory(""ExportBillData"", `Failed to add BillItemID ${billItem.BillItemID} to WorkOrderID ${billItem.WorkOrderID}`)
							} else {
								succeeded.push(billItem)
							}
						}
						resolve(succeeded)
					},
					error: function (error) {
						const msg = error.get_message ? error.get_message() : error
						console.error(""AddBillItemsToWorkOrders"", msg)
						pribenixApp.logMessageWithCategory(""ExportBillData"", `Failed to add bill items to work orders: ${msg}`)
						reject(error)
					}
				})
			})
		},

		/**
		 * After successful Bill export: for lines with BillableStatus 0 + WorkOrderID,
		 * batch-call newPriceBookNavigatorItem, then set BillableStatus to 2 only on success.
		 */
		AddEligibleBillItemsToWorkOrders: async function (billItems) {
			const candidates = (billItems || []).filter(x =>
				x.BillableStatus === 0 && x.WorkOrderID != null
			)

			if (candidates.length === 0) {
				console.log(""No eligible bill items to add to work orders"")
				return
			}

			let succeeded = []
			try {
				succeeded = await DataHandler.AddBillItemsToWorkOrders(candidates)
			} catch (err) {
				const msg = DataHandler.extractErrorMessage(err)
				console.error(""AddEligibleBillItemsToWorkOrders"", msg)
				return
			}

			if (succeeded.length > 0) {
				await DataHandler.UpdateBillItemBillableStatusRecords(succeeded)
			}
		},

		UpdateNewVendorRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new vendors...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'Vendors',
					command: 'Update',
					values: [
						{ name: 'VendorID', value: x.VendorID },
						{ name: 'VendorQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""VendorUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Vendor update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating VendorID ${relatedRecord?.VendorID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewVendorRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewClassRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new classes...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'Classes',
					command: 'Update',
					values: [
						{ name: 'ClassID', value: x.ClassID },
						{ name: 'ClassQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""ClassUpdate Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Class update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating ClassID ${relatedRecord?.ClassID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewClassRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},

		UpdateNewCustomerTypeRecords: async function (addedRecords) {
			console.log(`Updating ${addedRecords.length} new customer types...`)

			return new Promise((resolve, reject) => {
				const batchData = addedRecords.map(x => ({
					controller: 'CustomerTypes',
					command: 'Update',
					values: [
						{ name: 'TypeID', value: x.TypeID },
						{ name: 'TypeQbdlistID', newValue: x.ListID }
					]
				}))
				console.log(""CustomerType Batch Data"", batchData)
				$app.execute({
					batch: batchData,
					success: function (data) {
						console.log(""Customer type update complete"", data)
						for (let i = 0; i < data.length; i++) {
							const result = data[i]
							const relatedRecord = addedRecords[i]
							if (result.errors.length > 0) {
								console.error(`Error updating TypeID ${relatedRecord?.TypeID}`, result.errors)
							}
						}
						resolve()
					},
					error: function (error) {
						console.error(""UpdateNewCustomerTypeRecords"", error.get_message())
						reject(error)
					}
				})

			})
		},


		// ----- Data Request Functions

		RequestInvoiceData: async function (currentInvoiceId) {
			const requestStartTime = Date.now()
			let stepStartTime = Date.now()
			await this.populateCommonValues();
			this.logTiming(""RequestInvoiceData"", ""populateCommonValues"", stepStartTime)

			console.log(""(RequestInvoiceData) Retrieving invoice data from ID"", currentInvoiceId)
			
			const batchOperations = [
				{
					controller: 'Invoices',
					command: 'Select',
					filter: { InvoiceID: [currentInvoiceId] }
				},
				{
					controller: 'InvoiceItems',
					command: 'Select',
					filter: { InvoiceID: [currentInvoiceId] }
				}
			]
			
			stepStartTime = Date.now()
			const data = await new Promise((resolve, reject) => {
				$app.execute({
					batch: batchOperations,
					success: async function (data) {
						try {
							// data[0] = invoice, data[1] = invoice items
							const invoices = data[0].Invoices || []
							const invoiceItems = data[1].InvoiceItems || []
							
							if (invoices.length === 0) {
								throw new Error(`Invoice ${currentInvoiceId} not found`)
							}
							
							const invoice = invoices[0]
							
							// Get unique item IDs and fetch base items
							const itemIds = invoiceItems.map(x => x.ItemID)
							const items = await DataHandler.GetItemsByIds(itemIds)
							
							// Map invoice items with their base items
							const enrichedItems = invoiceItems.map(x => {
								const matchedItem = items.find(item => x.ItemID == item.ItemID)
								return { ...x, QbItem: matchedItem }
							})
							
							resolve({ invoice, items: enrichedItems })
						} catch (error) {
							reject(error)
						}
					},
					error: function (error) {
						reject(error)
					}
				})
			})
			this.logTiming(""RequestInvoiceData"", ""Invoice + InvoiceItems batch fetch (including item enrichment)"", stepStartTime)
			
			const { invoice, items } = data
			console.log(""(RequestInvoiceData) Raw data"", data)
			console.log(""(RequestInvoiceData) Split data"", invoice, items)
			
			if (invoice?.CompanyID) {
				let company = this.Companies.get(invoice.CompanyID)

				if (company?.QboinvoiceNumberPrefix) {
					invoice.InvoiceNumber = `${company.QboinvoiceNumberPrefix}${invoice.InvoiceNumber}`
				}

				if (!invoice.ClassID && company?.QboinvoiceDefaultClass) {
					let companyClass = Array.from(this.Classes.values()).find(x => x.Class === company.QboinvoiceDefaultClass)
					if (companyClass) {
						invoice.Class = companyClass.Class
						invoice.ClassID = companyClass.ClassID
					}
				}
			}

			if (invoice.SalesTaxID) {
				stepStartTime = Date.now()
				invoice.SalesTaxObject = await DataHandler.GetSalesTaxById(invoice.SalesTaxID)
				this.logTiming(""RequestInvoiceData"", ""GetSalesTaxById"", stepStartTime)
			}

			stepStartTime = Date.now()
			const invoiceAddrMaps = await DataHandler.GetBillingAndServiceAddressMapsByIds(
				invoice.BillingAddressID ? [invoice.BillingAddressID] : [],
				invoice.ServiceAddressID ? [invoice.ServiceAddressID] : []
			)
			this.logTiming(""RequestInvoiceData"", ""GetBillingAndServiceAddressMapsByIds (invoice)"", stepStartTime)
			if (invoice.BillingAddressID) invoice.BillingAddress = invoiceAddrMaps.BillingAddresses.get(invoice.BillingAddressID)
			if (invoice.ServiceAddressID) invoice.ServiceAddress = invoiceAddrMaps.ServiceAddresses.get(invoice.ServiceAddressID)

			const itemsContainClass = items.some(x => x.ClassID != null)
			if (itemsContainClass || invoice.ClassID) {
				
				if (itemsContainClass) {
					items.forEach(item => {
						const obj = this.Classes.get(item.ClassID)
						if (obj) item.ClassObject = obj
					})
				}

				if (invoice.ClassID) {
					invoice.ClassObject = this.Classes.get(invoice.ClassID)
				}
			}
			
			stepStartTime = Date.now()
			const hierarchy = await DataHandler.GetCustomerHierarchy(invoice.CustomerID)
			this.logTiming(""RequestInvoiceData"", ""GetCustomerHierarchy"", stepStartTime)

			console.log(""Invoice"", invoice)
			console.log(""Items"", items)
			console.log(""Hierarchy"", hierarchy)
			this.logTiming(""RequestInvoiceData"", ""Total RequestInvoiceData"", requestStartTime)

			return { invoice, items, hierarchy }
		},

		RequestBatchInvoiceData: async function (invoiceIds) {
			await this.populateCommonValues();

			console.log(""Retrieving batch invoice data for IDs"", invoiceIds)
			
			// Get invoices and their items in one efficient operation
			const invoicesWithItems = await DataHandler.GetInvoicesWithItemsByIds(invoiceIds)
			
			// Extract invoices and items from combined results
			const invoices = invoicesWithItems.map(result => result.invoice)
			const allItems = invoicesWithItems.map(result => result.items)

			const uniqueBillingAddrIds = [...new Set(invoices.map(inv => inv.BillingAddressID).filter(x => x != null && x !== ''))]
			const uniqueServiceAddrIds = [...new Set(invoices.map(inv => inv.ServiceAddressID).filter(x => x != null && x !== ''))]
			const batchAddrMaps = await DataHandler.GetBillingAndServiceAddressMapsByIds(uniqueBillingAddrIds, uniqueServiceAddrIds)
			
			// Get unique customer IDs to minimize hierarchy requests
			const customerIds = [...new Set(invoices.map(inv => inv.CustomerID))]
			const hierarchyCache = new Map()
			
			// Fetch hierarchies for unique customers only
			for (const customerId of customerIds) {
				console.log(""Getting hierarchy for customerId"", customerId)
				const hierarchy = await DataHandler.GetCustomerHierarchy(customerId)
				hierarchyCache.set(customerId, hierarchy)
			}

			console.log(""Fetching sales tax data..."")
			// Get unique sales tax IDs 
			const salesTaxIds = [...new Set(invoices.filter(inv => inv.SalesTaxID).map(inv => inv.SalesTaxID))]
			const salesTaxCache = new Map()
			
			for (const taxId of salesTaxIds) {
				const tax = await DataHandler.GetSalesTaxById(taxId)
				salesTaxCache.set(taxId, tax)
			}

			console.log(""Processing batch data..."")
			// Process each invoice with cached data, and
			// apply company prefixes and defaults
			const batchData = invoices.map((invoice, index) => {
				if (invoice?.CompanyID) {
					let company = this.Companies.get(invoice.CompanyID)

					if (company?.QboinvoiceNumberPrefix) {
						invoice.InvoiceNumber = `${company.QboinvoiceNumberPrefix}${invoice.InvoiceNumber}`
					}

					if (!invoice.ClassID && company?.QboinvoiceDefaultClass) {
						// Note: This lookup by name needs special handling since we're using ClassID as Map key
						let companyClass = Array.from(this.Classes.values()).find(x => x.Class === company.QboinvoiceDefaultClass)
						if (companyClass) {
							invoice.Class = companyClass.Class
							invoice.ClassID = companyClass.ClassID
						}
					}
				}

				if (invoice.SalesTaxID) {
					invoice.SalesTaxObject = salesTaxCache.get(invoice.SalesTaxID)
				}
				if (invoice.BillingAddressID) invoice.BillingAddress = batchAddrMaps.BillingAddresses.get(invoice.BillingAddressID)
				if (invoice.ServiceAddressID) invoice.ServiceAddress = batchAddrMaps.ServiceAddresses.get(invoice.ServiceAddressID)

				// Process items with class objects
				let items = allItems[index] || []
				const itemsContainClass = items.some(x => x.ClassID != null)
				if (itemsContainClass || invoice.ClassID) {
					
					if (itemsContainClass) {
						items = items.map(item => {
							const obj = this.Classes.get(item.ClassID)
							if (obj) return { ...item, ClassObject: obj }
							else return item
						})
					}

					if (invoice.ClassID) {
						invoice.ClassObject = this.Classes.get(invoice.ClassID)
					}
				}

				const hierarchy = hierarchyCache.get(invoice.CustomerID)

				return { invoice, items, hierarchy }
			})

			console.log(""Batch Invoice Data"", batchData)
			return batchData
		},

		RequestBatchBillData: async function (billIds) {
			await this.populateCommonValues();

			console.log(""Retrieving batch bill data for IDs"", billIds)

			const billsWithItems = await DataHandler.GetBillsWithItemsByIds(billIds)
			const bills = billsWithItems.map(result => result.bill)
			const allItems = billsWithItems.map(result => result.items)

			const vendorIds = [...new Set(bills.map(b => b.VendorID).filter(id => id != null))]
			const vendors = await DataHandler.GetVendorsByIds(vendorIds)
			const vendorMap = new Map(vendors.map(v => [v.VendorID, v]))

			const uniqueBillingAddrIds = [...new Set(vendors.map(v => v.BillingAddressID).filter(x => x != null && x !== ''))]
			const uniqueServiceAddrIds = [...new Set(vendors.map(v => v.ServiceAddressID).filter(x => x != null && x !== ''))]
			const addrMaps = await DataHandler.GetBillingAndServiceAddressMapsByIds(uniqueBillingAddrIds, uniqueServiceAddrIds)

			for (const vendor of vendors) {
				if (vendor.BillingAddressID) vendor.BillingAddress = addrMaps.BillingAddresses.get(vendor.BillingAddressID)
				if (vendor.ServiceAddressID) vendor.ServiceAddress = addrMaps.ServiceAddresses.get(vendor.ServiceAddressID)
			}

			const hierarchyCache = new Map()
			const batchData = []
			for (let index = 0; index < bills.length; index++) {
				const bill = bills[index]
				if (bill.VendorID != null) bill.Vendor = vendorMap.get(bill.VendorID) || null

				let items = allItems[index] || []
				items = await DataHandler.attachCustomerListIdsFromWorkOrders(items)

				const customerIds = [...new Set(items.filter(x => x.CustomerID != null).map(x => x.CustomerID))]
				for (const customerId of customerIds) {
					if (!hierarchyCache.has(customerId)) {
						console.log(""Getting hierarchy for Bill work-order customerId"", customerId)
						const hierarchy = await DataHandler.GetCustomerHierarchy(customerId)
						hierarchyCache.set(customerId, hierarchy)
					}
				}
				const hierarchies = customerIds.map(id => hierarchyCache.get(id)).filter(h => h != null)

				batchData.push({ bill, items, hierarchies })
			}

			console.log(""Batch Bill Data"", batchData)
			return batchData
		},

		RequestBatchPurchaseOrderData: async function (purchaseOrderIds) {
			await this.populateCommonValues();

			console.log(""Retrieving batch purchase order data for IDs"", purchaseOrderIds)

			const posWithItems = await DataHandler.GetPurchaseOrdersWithItemsByIds(purchaseOrderIds)
			const purchaseOrders = posWithItems.map(result => result.purchaseOrder)
			const allItems = posWithItems.map(result => result.items)

			const vendorIds = [...new Set(purchaseOrders.map(po => po.VendorID).filter(id => id != null))]
			const vendors = await DataHandler.GetVendorsByIds(vendorIds)
			const vendorMap = new Map(vendors.map(v => [v.VendorID, v]))

			const uniqueVendorBillingIds = [...new Set(vendors.map(v => v.BillingAddressID).filter(x => x != null && x !== ''))]
			const uniqueVendorServiceIds = [...new Set(vendors.map(v => v.ServiceAddressID).filter(x => x != null && x !== ''))]
			const vendorAddrMaps = await DataHandler.GetBillingAndServiceAddressMapsByIds(uniqueVendorBillingIds, uniqueVendorServiceIds)

			for (const vendor of vendors) {
				if (vendor.BillingAddressID) vendor.BillingAddress = vendorAddrMaps.BillingAddresses.get(vendor.BillingAddressID)
				if (vendor.ServiceAddressID) vendor.ServiceAddress = vendorAddrMaps.ServiceAddresses.get(vendor.ServiceAddressID)
			}

			const uniqueShipBillingIds = [...new Set(purchaseOrders.map(po => po.ShipToBillingAddressID).filter(x => x != null && x !== ''))]
			const uniqueShipServiceIds = [...new Set(purchaseOrders.map(po => po.ShipToServiceAddressID).filter(x => x != null && x !== ''))]
			const uniqueShippingIds = [...new Set(purchaseOrders.map(po => po.ShippingAddressID).filter(x => x != null && x !== ''))]
			const shipAddrMaps = await DataHandler.GetBillingAndServiceAddressMapsByIds(uniqueShipBillingIds, uniqueShipServiceIds)
			const shippingAddrMap = await DataHandler.GetShippingAddressMapsByIds(uniqueShippingIds)

			const hierarchyCache = new Map()
			const batchData = []

			for (let index = 0; index < purchaseOrders.length; index++) {
				const purchaseOrder = purchaseOrders[index]
				if (purchaseOrder.VendorID != null) purchaseOrder.Vendor = vendorMap.get(purchaseOrder.VendorID) || null

				let items = allItems[index] || []
				const itemsContainClass = items.some(x => x.ClassID != null)
				if (itemsContainClass) {
					items = items.map(item => {
						const obj = this.Classes.get(item.ClassID)
						if (obj) return { ...item, ClassObject: obj }
						else return item
					})
				}

				items = await DataHandler.attachCustomerListIdsFromWorkOrders(items)

				const customerIds = [...new Set(items.filter(x => x.CustomerID != null).map(x => x.CustomerID))]
				for (const customerId of customerIds) {
					if (!hierarchyCache.has(customerId)) {
						console.log(""Getting hierarchy for PO work-order customerId"", customerId)
						const hierarchy = await DataHandler.GetCustomerHierarchy(customerId)
						hierarchyCache.set(customerId, hierarchy)
					}
				}
				const hierarchies = customerIds.map(id => hierarchyCache.get(id)).filter(h => h != null)

				const billingAddress = purchaseOrder.ShipToBillingAddressID
					? shipAddrMaps.BillingAddresses.get(purchaseOrder.ShipToBillingAddressID)
					: null
				const serviceAddress = purchaseOrder.ShipToServiceAddressID
					? shipAddrMaps.ServiceAddresses.get(purchaseOrder.ShipToServiceAddressID)
					: null
				const shippingAddress = purchaseOrder.ShippingAddressID
					? shippingAddrMap.get(purchaseOrder.ShippingAddressID)
					: null

				if (shippingAddress != null) purchaseOrder.ShipToAddress = shippingAddress
				else if (serviceAddress != null) purchaseOrder.ShipToAddress = serviceAddress
				else if (billingAddress != null) purchaseOrder.ShipToAddress = billingAddress

				batchData.push({ purchaseOrder, items, hierarchies })
			}

			console.log(""Batch Purchase Order Data"", batchData)
			return batchData
		},

		
		RequestQuoteData: async function () {
			await this.populateCommonValues();

			const currentQuoteId = this.currentViewData(""Quotes"")?.QuoteID
			if (currentQuoteId == null) throw new Error(""No quote is currently selected."")
			console.log(""Retrieving quote data from ID"", currentQuoteId)
			const quote = await DataHandler.GetQuoteById(currentQuoteId)
			const quoteAddrMaps = await DataHandler.GetBillingAndServiceAddressMapsByIds(
				quote.BillingAddressID ? [quote.BillingAddressID] : [],
				quote.ServiceAddressID ? [quote.ServiceAddressID] : []
			)
			if (quote.SalesTaxID) quote.SalesTaxObject = await DataHandler.GetSalesTaxById(quote.SalesTaxID)
			if (quote.ClassID) quote.ClassObject = await DataHandler.GetClassById(quote.ClassID)
			let items = await DataHandler.GetQuoteItemsByQuoteId(currentQuoteId)

			const itemsContainClass = items.some(x => x.ClassID != null)
			if (itemsContainClass || quote.ClassID) {

				if (itemsContainClass) {
					items = items.map(item => {
						const obj = this.Classes.get(item.ClassID)
						if (obj) return { ...item, ClassObject: obj }
						else return item
					})
				}

				if (quote.ClassID) {
					quote.ClassObject = this.Classes.get(quote.ClassID)
				}
			}

			if (quote.BillingAddressID) quote.BillingAddress = quoteAddrMaps.BillingAddresses.get(quote.BillingAddressID)
			if (quote.ServiceAddressID) quote.ServiceAddress = quoteAddrMaps.ServiceAddresses.get(quote.ServiceAddressID)

			const hierarchy = await DataHandler.GetCustomerHierarchy(quote.CustomerID)

			console.log(""Quote"", quote)
			console.log(""Items"", items)
			console.log(""Hierarchy"", hierarchy)

			return { quote, items, hierarchy }
		},

		RequestPaymentData: async function () {
			const paymentData = this.currentViewData(""Payments"")
			if (!paymentData) return []

			const paymentView = $app.touch.dataView()
			const selected = (paymentView?._controller === ""Payments"" && paymentView._selectedKeyList) ? paymentView._selectedKeyList : []

			let idsToFetch = []
			if (selected.length > 0) idsToFetch = selected.map(x => parseInt(x))
			else if (paymentData.PaymentID != null) idsToFetch.push(paymentData.PaymentID)

			console.log(""[Payment] Fetching IDs"", idsToFetch)

			const payments = await DataHandler.GetPaymentsByIds(idsToFetch)

			return payments
			
		},

		/**
		 * Batched WO → customer ListID attach for PO/Bill line CustomerRef.
		 * Prefer WorkOrders.QbdsubCustomerListID; else Customers.CustomerQbdlistID.
		 * Always attaches WorkOrder.CustomerID when present.
		 * Omits CustomerQbdlistID when WO/customer ListID is missing.
		 */
		attachCustomerListIdsFromWorkOrders: async function (items) {
			if (!items || items.length === 0) return items

			const workOrderIds = [...new Set(items.filter(x => x.WorkOrderID != null).map(x => x.WorkOrderID))]
			if (workOrderIds.length === 0) return items

			const workOrders = await DataHandler.GetWorkOrdersByIds(workOrderIds)
			const workOrderMap = new Map(workOrders.map(wo => [wo.WorkOrderID, wo]))

			const customerIds = [...new Set(
				workOrders
					.filter(wo => !wo.QbdsubCustomerListID && wo.CustomerID != null)
					.map(wo => wo.CustomerID)
			)]
			let customerMap = new Map()
			if (customerIds.length > 0) {
				const customers = await DataHandler.GetCustomersByIds(customerIds)
				customerMap = new Map(customers.map(c => [c.CustomerID, c]))
			}

			return items.map(item => {
				if (item.WorkOrderID == null) return item

				const workOrder = workOrderMap.get(item.WorkOrderID)
				if (!workOrder) return item

				const withCustomerId = workOrder.CustomerID != null
					? { ...item, CustomerID: workOrder.CustomerID }
					: item

				if (workOrder.QbdsubCustomerListID) {
					return { ...withCustomerId, CustomerQbdlistID: workOrder.QbdsubCustomerListID }
				}

				const customer = customerMap.get(workOrder.CustomerID)
				if (customer?.CustomerQbdlistID) {
					return { ...withCustomerId, CustomerQbdlistID: customer.CustomerQbdlistID }
				}

				return withCustomerId
			})
		},

		RequestPurchaseOrderData: async function () {
			await this.populateCommonValues();

			const currentPurchaseOrderId = this.currentViewData(""PurchaseOrders"")?.PurchaseOrderID
			if (currentPurchaseOrderId == null) throw new Error(""No purchase order is currently selected."")
			
			const purchaseOrder = await DataHandler.GetPurchaseOrderById(currentPurchaseOrderId)
			
			if (purchaseOrder.VendorID !== null) purchaseOrder.Vendor = await DataHandler.GetVendorById(purchaseOrder.VendorID)

			if (purchaseOrder.Vendor !== null) {
				const addresses = await DataHandler.GetAddressesByBatch(purchaseOrder.Vendor?.BillingAddressID, purchaseOrder.Vendor?.ServiceAddressID)

				if (addresses.billingAddress != null) {
					purchaseOrder.Vendor.BillingAddress = addresses.billingAddress
				}

				if (addresses.serviceAddress != null) {
					purchaseOrder.Vendor.ServiceAddress = addresses.serviceAddress
				}
			}
			
			let items = await DataHandler.GetPOItemsByPurchaseOrderId(currentPurchaseOrderId)
			const itemsContainClass = items.some(x => x.ClassID != null)
			if (itemsContainClass) {
				items = items.map(item => {
					const obj = this.Classes.get(item.ClassID)
					if (obj) return { ...item, ClassObject: obj }
					else return item
				})
			}

			items = await DataHandler.attachCustomerListIdsFromWorkOrders(items)

			const customerIds = [...new Set(items.filter(x => x.CustomerID != null).map(x => x.CustomerID))]
			const hierarchyCache = new Map()
			for (const customerId of customerIds) {
				console.log(""Getting hierarchy for PO work-order customerId"", customerId)
				const hierarchy = await DataHandler.GetCustomerHierarchy(customerId)
				hierarchyCache.set(customerId, hierarchy)
			}
			const hierarchies = Array.from(hierarchyCache.values())

			const billingAddressId = purchaseOrder.ShipToBillingAddressID ?? null
			const serviceAddressId = purchaseOrder.ShipToServiceAddressID ?? null
			const shippingAddressId = purchaseOrder.ShippingAddressID ?? null
			
			const addresses = await DataHandler.GetAddressesByBatch(billingAddressId, serviceAddressId, shippingAddressId)
			

			if (addresses.shippingAddress != null) purchaseOrder.ShipToAddress = addresses.shippingAddress
			else if (addresses.serviceAddress != null) purchaseOrder.ShipToAddress = addresses.serviceAddress
			else if (addresses.billingAddress != null) purchaseOrder.ShipToAddress = addresses.billingAddress

			
			console.log(""Purchase Order"", purchaseOrder)
			console.log(""Items"", items)
			console.log(""Hierarchies"", hierarchies)
			
			return { purchaseOrder, items, hierarchies }

		},

		RequestBillData: async function () {
			await this.populateCommonValues();

			const currentBillId = this.currentViewData(""Bills"")?.BillID
			if (currentBillId == null) throw new Error(""No bill is currently selected."")

			const bill = await DataHandler.GetBillById(currentBillId)

			if (bill.VendorID !== null) bill.Vendor = await DataHandler.GetVendorById(bill.VendorID)

			if (bill.Vendor !== null) {
				const addresses = await DataHandler.GetAddressesByBatch(bill.Vendor?.BillingAddressID, bill.Vendor?.ServiceAddressID)

				if (addresses.billingAddress != null) {
					bill.Vendor.BillingAddress = addresses.billingAddress
				}

				if (addresses.serviceAddress != null) {
					bill.Vendor.ServiceAddress = addresses.serviceAddress
				}
			}

			let items = await DataHandler.GetBillItemsByBillId(currentBillId)
			items = await DataHandler.attachCustomerListIdsFromWorkOrders(items)

			const customerIds = [...new Set(items.filter(x => x.CustomerID != null).map(x => x.CustomerID))]
			const hierarchyCache = new Map()
			for (const customerId of customerIds) {
				console.log(""Getting hierarchy for Bill work-order customerId"", customerId)
				const hierarchy = await DataHandler.GetCustomerHierarchy(customerId)
				hierarchyCache.set(customerId, hierarchy)
			}
			const hierarchies = Array.from(hierarchyCache.values())

			console.log(""Bill"", bill)
			console.log(""Bill Items"", items)
			console.log(""Hierarchies"", hierarchies)

			return { bill, items, hierarchies }
		},

		// ----- Export Functions

		ExportQuoteData: async function () {
			const exportError = await this.CanExportRecord()
			if (exportError != null) {
				pribenixApp.displayDialog(""Export Error"", exportError)
				return
			}

			try {
				const startTime = new Date()
				await this.populateCommonValues();

				const data = await DataHandler.RequestQuoteData()
				if (!data.items || data.items.length == 0) {
					pribenixApp.displayDialog(""Error Exporting Quote"", `Please add one or more items to Quote #${data.quote.QuoteNumber} before exporting to QuickBooks.`)
					return
				}
				console.log(""[Quote] Processing Quote Data"", data)
				const addedRecordsResponse = await pribenixApp.processQuoteData(data.quote, data.items, data.hierarchy)
				let addedRecords = null
				if (addedRecordsResponse.success) {
					addedRecords = addedRecordsResponse.result
				} else {
					// Process any successful records even on failure
					addedRecords = addedRecordsResponse.result || { customers: [], items: [], quotes: [], tax: [], classes: [], customertypes: [] }
					console.warn(""[Quote] Partial failure occurred, but processing successful records:"", addedRecords)
				}
				

				console.log(""[Quote] Newly Added Records"", addedRecords)

				if (addedRecords.customers.length > 0) await DataHandler.UpdateNewCustomerRecords(addedRecords.customers)
				if (addedRecords.items.length > 0) await DataHandler.UpdateNewItemRecords(addedRecords.items)
				if (addedRecords.quotes.length > 0) await DataHandler.UpdateNewQuoteRecords(addedRecords.quotes)
				if (addedRecords.tax.length > 0) await DataHandler.UpdateNewSalesTaxRecords(addedRecords.tax)
				if (addedRecords.classes.length > 0) await DataHandler.UpdateNewClassRecords(addedRecords.classes)
				if (addedRecords.customertypes.length > 0) await DataHandler.UpdateNewCustomerTypeRecords(addedRecords.customertypes)

				const endTime = new Date()
				const processTimeMs = endTime - startTime
				console.log(`[Quote] Export completed in ${(processTimeMs / 1000).toFixed(2)} seconds (${processTimeMs}ms).`)
				
				// Check if there was a partial failure after updating successful records
				if (!addedRecordsResponse.success) {
					throw new Error(addedRecordsResponse.error)
				}
				
				DataHandler.ValidateQuote(""Export complete!"", ""Quote Export"")
			} catch (err) {
				const msg = this.extractErrorMessage(err)
				console.error(""ExportQuoteData"", msg)
				pribenixApp.displayDialog(""Error Exporting Quote"", msg)
			}


		},

		// TODO: Cache things like items by ID to reuse later, so we don't have to look
		// them up multiple times during a mass export
		ExportInvoiceData: async function () {
			const exportError = await this.CanExportRecord()
			if (exportError != null) {
				pribenixApp.displayDialog(""Export Error"", exportError)
				return
			}

			try {
				const startTime = new Date()
				let stepStartTime = Date.now()
				await this.populateCommonValues();
				this.logTiming(""ExportInvoiceData"", ""populateCommonValues"", stepStartTime)

				const invoiceView = $app.touch.dataView()
				const selectedInvoiceIds = (invoiceView?._controller === ""Invoices"" && invoiceView._selectedKeyList)
					? invoiceView._selectedKeyList.slice()
					: []
				const currentInvoiceId = this.currentViewData(""Invoices"")?.InvoiceID

				if (selectedInvoiceIds.length == 0 && currentInvoiceId != null) selectedInvoiceIds.push(currentInvoiceId)

				if (selectedInvoiceIds.length == 0) {
					pribenixApp.displayDialog(`Error Exporting Invoice`, ""Please select one or more invoices to export to QuickBooks."")
					return
				}

				// Use batch processing for multiple invoices to optimize performance
				if (selectedInvoiceIds.length > 1) {
					const batchData = await DataHandler.RequestBatchInvoiceData(selectedInvoiceIds)
					const addedRecordsResponse = await pribenixApp.processBatchInvoiceData(batchData, `Exporting ${selectedInvoiceIds.length} Invoices to QuickBooks`);
					
					// Always try to save successful records, even on failure
					if (addedRecordsResponse.result) {
						const addedRecords = addedRecordsResponse.result;
						
						console.log(""[Batch Invoice] Saving successful records..."", addedRecords);
						
						if (addedRecords.customers.length > 0) await DataHandler.UpdateNewCustomerRecords(addedRecords.customers)
						if (addedRecords.items.length > 0) await DataHandler.UpdateNewItemRecords(addedRecords.items)
						if (addedRecords.invoices.length > 0) await DataHandler.UpdateNewInvoiceRecords(addedRecords.invoices)
						if (addedRecords.tax.length > 0) await DataHandler.UpdateNewSalesTaxRecords(addedRecords.tax)
						if (addedRecords.classes.length > 0) await DataHandler.UpdateNewClassRecords(addedRecords.classes)
						if (addedRecords.customertypes.length > 0) await DataHandler.UpdateNewCustomerTypeRecords(addedRecords.customertypes)
						if (addedRecords.itemBalances?.length > 0) await DataHandler.UpdateItemBalanceOnHandRecords(DataHandler.DedupeItemBalances(addedRecords.itemBalances))
					}
					
					
					if (!addedRecordsResponse.success) {
						const processedCount = addedRecordsResponse.processedCount || 0;
						const totalCount = selectedInvoiceIds.length;
						
						if (processedCount > 0) {
							pribenixApp.displayDialog(
								""Partial Export Success"", 
								`Successfully exported ${processedCount} of ${totalCount} invoices before encountering an error.\n\nError: ${addedRecordsResponse.error}`
							);
							pribenixApp.logMessageWithCategory(""ExportInvoiceData"", `Partial export ${processedCount}/${totalCount}: ${addedRecordsResponse.error}`)
						} else {
							throw new Error(addedRecordsResponse.error);
						}
					} else {
						pribenixApp.displayDialog(""Exporting invoice to QuickBooks"", ""Export complete!"")
					}
				} else {
					
					for (let i = 0; i < selectedInvoiceIds.length; i++) {
						const invoiceId = selectedInvoiceIds[i]
						stepStartTime = Date.now()
						const data = await DataHandler.RequestInvoiceData(invoiceId)
						this.logTiming(""ExportInvoiceData"", `RequestInvoiceData (invoiceId: ${invoiceId})`, stepStartTime)
						if (!data.items || data.items.length == 0) {
							pribenixApp.displayDialog(""Error Exporting Invoice"", `Please add one or more items to Invoice #${data.invoice.InvoiceNumber} before exporting to QuickBooks.`)
							return
						}
						stepStartTime = Date.now()
						const addedRecordsResponse = await pribenixApp.processInvoiceData(data.invoice, data.items, data.hierarchy, `Exporting Invoice to QuickBooks (${i + 1} of ${selectedInvoiceIds.length})`);
						this.logTiming(""ExportInvoiceData"", `processInvoiceData (invoiceId: ${invoiceId})`, stepStartTime)
						let addedRecords = null
						if (addedRecordsResponse.success) {
							addedRecords = addedRecordsResponse.result
						} else {
							// Process any successful records even on failure
							addedRecords = addedRecordsResponse.result || { customers: [], items: [], invoices: [], tax: [], classes: [], customertypes: [], itemBalances: [] }
							console.warn(""[Invoice] Partial failure occurred, but processing successful records:"", addedRecords)
						}

						console.log(""[Invoice] Newly Added Records"", addedRecords)

						if (addedRecords.customers.length > 0) {
							stepStartTime = Date.now()
							await DataHandler.UpdateNewCustomerRecords(addedRecords.customers)
							this.logTiming(""ExportInvoiceData"", ""UpdateNewCustomerRecords"", stepStartTime)
						}
						if (addedRecords.items.length > 0) {
							stepStartTime = Date.now()
							await DataHandler.UpdateNewItemRecords(addedRecords.items)
							this.logTiming(""ExportInvoiceData"", ""UpdateNewItemRecords"", stepStartTime)
						}
						if (addedRecords.invoices.length > 0) {
							stepStartTime = Date.now()
							await DataHandler.UpdateNewInvoiceRecords(addedRecords.invoices)
							this.logTiming(""ExportInvoiceData"", ""UpdateNewInvoiceRecords"", stepStartTime)
						}
						if (addedRecords.tax.length > 0) {
							stepStartTime = Date.now()
							await DataHandler.UpdateNewSalesTaxRecords(addedRecords.tax)
							this.logTiming(""ExportInvoiceData"", ""UpdateNewSalesTaxRecords"", stepStartTime)
						}
						if (addedRecords.classes.length > 0) {
							stepStartTime = Date.now()
							await DataHandler.UpdateNewClassRecords(addedRecords.classes)
							this.logTiming(""ExportInvoiceData"", ""UpdateNewClassRecords"", stepStartTime)
						}
						if (addedRecords.customertypes.length > 0) {
							stepStartTime = Date.now()
							await DataHandler.UpdateNewCustomerTypeRecords(addedRecords.customertypes)
							this.logTiming(""ExportInvoiceData"", ""UpdateNewCustomerTypeRecords"", stepStartTime)
						}
						if (addedRecords.itemBalances?.length > 0) {
							stepStartTime = Date.now()
							await DataHandler.UpdateItemBalanceOnHandRecords(addedRecords.itemBalances)
							this.logTiming(""ExportInvoiceData"", ""UpdateItemBalanceOnHandRecords"", stepStartTime)
						}
						
						// Check if there was a partial failure after updating successful records
						if (!addedRecordsResponse.success) {
							throw new Error(addedRecordsResponse.error)
						}
					}
				}

				const endTime = new Date()
				const processTimeMs = endTime - startTime

				const logMsg = `[${selectedInvoiceIds.length} Invoices] Export completed in ${(processTimeMs / 1000).toFixed(2)} seconds (${processTimeMs}ms).`
				console.log(logMsg)
				pribenixApp.logMessage(logMsg)

				if (selectedInvoiceIds.length == 1) {
					DataHandler.ValidateInvoice(""Export complete!"", ""Invoice Export"")
				}

				// 4/18/25: Make sure we refresh in case they're on the Pending for QB controller
				if (location.href.endsWith('/invoices')) location.reload()


			} catch (err) {
				
				const msg = this.extractErrorMessage(err)
				console.error(""ExportInvoiceData"", msg, err)
				pribenixApp.logMessageWithCategory(""ExportInvoiceData"", msg)
				pribenixApp.displayDialog(""Error Exporting Invoice"", msg)
			}
		},

		ExportPaymentData: async function () {
			const exportError = await this.CanExportRecord()
			if (exportError != null) {
				pribenixApp.displayDialog(""Export Error"", exportError)
				return
			}

			try {
				const data = await DataHandler.RequestPaymentData()
				console.log(""Payments Data"", data)

				const customerIds = [...data.filter(x => x.CustomerID != null).map(x => x.CustomerID)]
				console.log(""Customer Ids"", customerIds)
				const customerData = await DataHandler.GetCustomersByIds(customerIds)
				console.log(""Customer Data"", customerData)

				const invoiceIds = [...data.filter(x => x.InvoiceID != null).map(x => x.InvoiceID )]
				console.log(""Invoice Ids"", invoiceIds)
				const invoiceData = await DataHandler.GetInvoicesByIds(invoiceIds)
				console.log(""Invoice Data"", invoiceData)

				// Convert arrays to Maps for faster lookups
				const customerMap = new Map(customerData.map(c => [c.CustomerID, c]))
				const invoiceMap = new Map(invoiceData.map(i => [i.InvoiceID, i]))
				
				const parsedData = data.map(p => {
					return {...p, Customer: customerMap.get(p.CustomerID), Invoice: invoiceMap.get(p.InvoiceID)}
				})
				console.log(""Parsed Data"", parsedData)

				const addedRecordsResponse = await pribenixApp.processPaymentData(parsedData);
				let addedRecords = null
				if (addedRecordsResponse.success) {
					addedRecords = addedRecordsResponse.result
				} else {
					addedRecords = addedRecordsResponse.result || { payments: [] }
					console.warn(""[Payment] Partial failure occurred, but processing successful records:"", addedRecords)
				}

				if (addedRecords.payments.length > 0) await DataHandler.UpdateNewPaymentRecords(addedRecords.payments)

				if (!addedRecordsResponse.success) {
					const processedCount = addedRecords.payments.length
					const totalCount = parsedData.length
					if (processedCount > 0) {
						const paymentIdSet = new Set(addedRecords.payments.map(x => x.PaymentID))
						const splitPaymentExported = parsedData.some(x => x.IsSplit && paymentIdSet.has(x.PaymentID))
						let partialMsg = `Successfully exported ${processedCount} of ${totalCount} payments before encountering an error.\n\nError: ${addedRecordsResponse.error}`
						if (splitPaymentExported) {
							partialMsg += ""\n\nExported records contained split payment. Please review the data within QuickBooks to ensure they are applied to the proper invoices.""
						}
						pribenixApp.displayDialog(""Partial Export Success"", partialMsg)
						pribenixApp.logMessageWithCategory(""ExportPaymentData"", `Partial export ${processedCount}/${totalCount}: ${addedRecordsResponse.error}`)
						if (location.href.endsWith('/payments')) location.reload()
						return
					} else {
						throw new Error(addedRecordsResponse.error)
					}
					
				}

				const paymentIdSet = new Set(addedRecords.payments.map(x => x.PaymentID))
				const splitPaymentExported = parsedData.some(x => x.IsSplit && paymentIdSet.has(x.PaymentID))

				console.log(""ID set"", paymentIdSet)
				console.log(""containsSplit"", splitPaymentExported)

				let completeMessage = ""Export complete!""

				if(splitPaymentExported) {
					completeMessage = ""Export complete!\n\nExported records contained split payment. Please review the data within QuickBooks to ensure they are applied to the proper invoices.""
				}

				console.log(""COMPLETE MESSAGE"", completeMessage)

				if (parsedData.length > 1) {
					pribenixApp.displayDialog(""Exporting payments to QuickBooks"", completeMessage)
				} else {
					DataHandler.ValidatePayment(completeMessage, ""Payment Export"")
				}

				

				if (location.href.endsWith('/payments')) location.reload()

			} catch (err) {
				const msg = this.extractErrorMessage(err)
				console.error(""ExportPaymentData"", msg)
				pribenixApp.logMessageWithCategory(""ExportPaymentData"", msg)
				pribenixApp.displayDialog(""Error Exporting Payment"", msg)
			}
		},

		ExportPurchaseOrderData: async function () {
			const exportError = await this.CanExportRecord()
			if (exportError != null) {
				pribenixApp.displayDialog(""Export Error"", exportError)
				return
			}

			try {
				const startTime = new Date()
				await this.populateCommonValues();

				const poView = $app.touch.dataView()
				const selectedPurchaseOrderIds = (poView?._controller === ""PurchaseOrders"" && poView._selectedKeyList)
					? poView._selectedKeyList.slice()
					: []
				const currentPurchaseOrderId = this.currentViewData(""PurchaseOrders"")?.PurchaseOrderID

				if (selectedPurchaseOrderIds.length == 0 && currentPurchaseOrderId != null) selectedPurchaseOrderIds.push(currentPurchaseOrderId)

				if (selectedPurchaseOrderIds.length == 0) {
					pribenixApp.displayDialog(`Error Exporting Purchase Order`, ""Please select one or more purchase orders to export to QuickBooks."")
					return
				}

				if (selectedPurchaseOrderIds.length > 1) {
					const batchData = await DataHandler.RequestBatchPurchaseOrderData(selectedPurchaseOrderIds)
					const addedRecordsResponse = await pribenixApp.processBatchPurchaseOrderData(batchData, `Exporting ${selectedPurchaseOrderIds.length} Purchase Orders to QuickBooks`);

					if (addedRecordsResponse.result) {
						const addedRecords = addedRecordsResponse.result;

						console.log(""[Batch Purchase Order] Saving successful records..."", addedRecords);

						if (addedRecords.customers?.length > 0) await DataHandler.UpdateNewCustomerRecords(addedRecords.customers)
						if (addedRecords.classes?.length > 0) await DataHandler.UpdateNewClassRecords(addedRecords.classes)
						if (addedRecords.customertypes?.length > 0) await DataHandler.UpdateNewCustomerTypeRecords(addedRecords.customertypes)
						if (addedRecords.items?.length > 0) await DataHandler.UpdateNewItemRecords(addedRecords.items)
						if (addedRecords.vendors?.length > 0) await DataHandler.UpdateNewVendorRecords(addedRecords.vendors)
						if (addedRecords.purchaseOrders?.length > 0) await DataHandler.UpdateNewPurchaseOrderRecords(addedRecords.purchaseOrders)
						if (addedRecords.purchaseOrderItems?.length > 0) await DataHandler.UpdateNewPurchaseOrderItemRecords(addedRecords.purchaseOrderItems)
					}

					if (!addedRecordsResponse.success) {
						const processedCount = addedRecordsResponse.processedCount || 0;
						const totalCount = selectedPurchaseOrderIds.length;

						if (processedCount > 0) {
							pribenixApp.displayDialog(
								""Partial Export Success"",
								`Successfully exported ${processedCount} of ${totalCount} purchase orders before encountering an error.\n\nError: ${addedRecordsResponse.error}`
							);
							pribenixApp.logMessageWithCategory(""ExportPurchaseOrderData"", `Partial export ${processedCount}/${totalCount}: ${addedRecordsResponse.error}`)
						} else {
							throw new Error(addedRecordsResponse.error);
						}
					} else {
						pribenixApp.displayDialog(""Exporting purchase order to QuickBooks"", ""Export complete!"")
					}
				} else {
					const data = await DataHandler.RequestPurchaseOrderData()
					console.log(""Purchase Order Data"", data)

					const addedRecordsResponse = await pribenixApp.processPurchaseOrderData(data.purchaseOrder, data.items, data.hierarchies)
					let addedRecords = null
					if (addedRecordsResponse.success) addedRecords = addedRecordsResponse.result
					else {
						addedRecords = addedRecordsResponse.result || { customers: [], items: [], vendors: [], purchaseOrders: [], purchaseOrderItems: [], classes: [], customertypes: [] }
						if (addedRecords.customers?.length > 0) await DataHandler.UpdateNewCustomerRecords(addedRecords.customers)
						if (addedRecords.classes?.length > 0) await DataHandler.UpdateNewClassRecords(addedRecords.classes)
						if (addedRecords.customertypes?.length > 0) await DataHandler.UpdateNewCustomerTypeRecords(addedRecords.customertypes)
						if (addedRecords.items?.length > 0) await DataHandler.UpdateNewItemRecords(addedRecords.items)
						if (addedRecords.vendors?.length > 0) await DataHandler.UpdateNewVendorRecords(addedRecords.vendors)
						throw new Error(addedRecordsResponse.error)
					}
					console.log(""Added Records"", addedRecords)

					if (addedRecords.customers?.length > 0) await DataHandler.UpdateNewCustomerRecords(addedRecords.customers)
					if (addedRecords.classes?.length > 0) await DataHandler.UpdateNewClassRecords(addedRecords.classes)
					if (addedRecords.customertypes?.length > 0) await DataHandler.UpdateNewCustomerTypeRecords(addedRecords.customertypes)
					if (addedRecords.items.length > 0) await DataHandler.UpdateNewItemRecords(addedRecords.items)
					if (addedRecords.vendors.length > 0) await DataHandler.UpdateNewVendorRecords(addedRecords.vendors)
					if (addedRecords.purchaseOrders.length > 0) await DataHandler.UpdateNewPurchaseOrderRecords(addedRecords.purchaseOrders)
					if (addedRecords.purchaseOrderItems?.length > 0) await DataHandler.UpdateNewPurchaseOrderItemRecords(addedRecords.purchaseOrderItems)

					await DataHandler.ValidatePurchaseOrder(""Export complete!"", ""Purchase Order Export"")

					// Detail-page export (#purchaseorders, not the list). Return to the grid and reselect the exported PO.
					if (location.href.endsWith(""#purchaseorders"")) {
						const exportedPurchaseOrderId = data.purchaseOrder.PurchaseOrderID
						$app.touch.goBack()
						$app.touch.show({
							controller: 'PurchaseOrders',
							view: 'grid1',
							startCommand: 'Select',
							startArgument: 'editForm1',
							filter: { PurchaseOrderID: exportedPurchaseOrderId }
						})
					}
				}

				const endTime = new Date()
				const processTimeMs = endTime - startTime
				const logMsg = `[${selectedPurchaseOrderIds.length} Purchase Orders] Export completed in ${(processTimeMs / 1000).toFixed(2)} seconds (${processTimeMs}ms).`
				console.log(logMsg)
				pribenixApp.logMessage(logMsg)

			} catch (err) {
				const msg = this.extractErrorMessage(err)
				console.error(""ExportPurchaseOrderData"", msg)
				pribenixApp.logMessageWithCategory(""ExportPurchaseOrderData"", msg)
				pribenixApp.displayDialog(""Error Exporting Purchase Order"", msg)
			}
		},

		ExportBillData: async function () {
			const exportError = await this.CanExportRecord()
			if (exportError != null) {
				pribenixApp.displayDialog(""Export Error"", exportError)
				return
			}

			try {
				const startTime = new Date()
				await this.populateCommonValues();

				const billView = $app.touch.dataView()
				const selectedBillIds = (billView?._controller === ""Bills"" && billView._selectedKeyList)
					? billView._selectedKeyList.slice()
					: []
				const currentBillId = this.currentViewData(""Bills"")?.BillID

				if (selectedBillIds.length == 0 && currentBillId != null) selectedBillIds.push(currentBillId)

				if (selectedBillIds.length == 0) {
					pribenixApp.displayDialog(`Error Exporting Bill`, ""Please select one or more bills to export to QuickBooks."")
					return
				}

				if (selectedBillIds.length > 1) {
					const batchData = await DataHandler.RequestBatchBillData(selectedBillIds)

					const emptyBill = batchData.find(entry => !entry.items || entry.items.length == 0)
					if (emptyBill) {
						pribenixApp.displayDialog(""Error Exporting Bill"", `Please add one or more items to Bill #${emptyBill.bill.BillNumber} before exporting to QuickBooks.`)
						return
					}

					const addedRecordsResponse = await pribenixApp.processBatchBillData(batchData, `Exporting ${selectedBillIds.length} Bills to QuickBooks`);

					if (addedRecordsResponse.result) {
						const addedRecords = addedRecordsResponse.result;

						console.log(""[Batch Bill] Saving successful records..."", addedRecords);

						if (addedRecords.customers?.length > 0) await DataHandler.UpdateNewCustomerRecords(addedRecords.customers)
						if (addedRecords.classes?.length > 0) await DataHandler.UpdateNewClassRecords(addedRecords.classes)
						if (addedRecords.customertypes?.length > 0) await DataHandler.UpdateNewCustomerTypeRecords(addedRecords.customertypes)
						if (addedRecords.items?.length > 0) await DataHandler.UpdateNewItemRecords(addedRecords.items)
						if (addedRecords.vendors?.length > 0) await DataHandler.UpdateNewVendorRecords(addedRecords.vendors)
						if (addedRecords.bills?.length > 0) await DataHandler.UpdateNewBillRecords(addedRecords.bills)
						if (addedRecords.billItems?.length > 0) await DataHandler.UpdateNewBillItemRecords(addedRecords.billItems)
						if (addedRecords.itemBalances?.length > 0) await DataHandler.UpdateItemBalanceOnHandRecords(DataHandler.DedupeItemBalances(addedRecords.itemBalances))
					}

					const processedCount = addedRecordsResponse.success
						? batchData.length
						: (addedRecordsResponse.processedCount || 0)

					if (processedCount > 0) {
						const exportedItems = []
						for (let i = 0; i < processedCount; i++) {
							exportedItems.push(...(batchData[i].items || []))
						}
						await DataHandler.AddEligibleBillItemsToWorkOrders(exportedItems)
					}

					if (!addedRecordsResponse.success) {
						const totalCount = selectedBillIds.length;

						if (processedCount > 0) {
							pribenixApp.displayDialog(
								""Partial Export Success"",
								`Successfully exported ${processedCount} of ${totalCount} bills before encountering an error.\n\nError: ${addedRecordsResponse.error}`
							);
							pribenixApp.logMessageWithCategory(""ExportBillData"", `Partial export ${processedCount}/${totalCount}: ${addedRecordsResponse.error}`)
						} else {
							throw new Error(addedRecordsResponse.error);
						}
					} else {
						pribenixApp.displayDialog(""Exporting bill to QuickBooks"", ""Export complete!"")
					}
				} else {
					const data = await DataHandler.RequestBillData()
					console.log(""Bill Data"", data)

					if (!data.items || data.items.length == 0) {
						pribenixApp.displayDialog(""Error Exporting Bill"", `Please add one or more items to Bill #${data.bill.BillNumber} before exporting to QuickBooks.`)
						return
					}

					const addedRecordsResponse = await pribenixApp.processBillData(data.bill, data.items, data.hierarchies)
					let addedRecords = null
					if (addedRecordsResponse.success) addedRecords = addedRecordsResponse.result
					else {
						addedRecords = addedRecordsResponse.result || { customers: [], items: [], vendors: [], bills: [], billItems: [], classes: [], customertypes: [], itemBalances: [] }
						if (addedRecords.customers?.length > 0) await DataHandler.UpdateNewCustomerRecords(addedRecords.customers)
						if (addedRecords.classes?.length > 0) await DataHandler.UpdateNewClassRecords(addedRecords.classes)
						if (addedRecords.customertypes?.length > 0) await DataHandler.UpdateNewCustomerTypeRecords(addedRecords.customertypes)
						if (addedRecords.items?.length > 0) await DataHandler.UpdateNewItemRecords(addedRecords.items)
						if (addedRecords.vendors?.length > 0) await DataHandler.UpdateNewVendorRecords(addedRecords.vendors)
						throw new Error(addedRecordsResponse.error)
					}
					console.log(""Added Records"", addedRecords)

					if (addedRecords.customers?.length > 0) await DataHandler.UpdateNewCustomerRecords(addedRecords.customers)
					if (addedRecords.classes?.length > 0) await DataHandler.UpdateNewClassRecords(addedRecords.classes)
					if (addedRecords.customertypes?.length > 0) await DataHandler.UpdateNewCustomerTypeRecords(addedRecords.customertypes)
					if (addedRecords.items.length > 0) await DataHandler.UpdateNewItemRecords(addedRecords.items)
					if (addedRecords.vendors.length > 0) await DataHandler.UpdateNewVendorRecords(addedRecords.vendors)
					if (addedRecords.bills.length > 0) await DataHandler.UpdateNewBillRecords(addedRecords.bills)
					if (addedRecords.billItems?.length > 0) await DataHandler.UpdateNewBillItemRecords(addedRecords.billItems)
					if (addedRecords.itemBalances?.length > 0) await DataHandler.UpdateItemBalanceOnHandRecords(addedRecords.itemBalances)

					await DataHandler.AddEligibleBillItemsToWorkOrders(data.items)

					DataHandler.ValidateBill(""Export complete!"", ""Bill Export"")
				}

				const endTime = new Date()
				const processTimeMs = endTime - startTime
				const logMsg = `[${selectedBillIds.length} Bills] Export completed in ${(processTimeMs / 1000).toFixed(2)} seconds (${processTimeMs}ms).`
				console.log(logMsg)
				pribenixApp.logMessage(logMsg)

				if (location.href.endsWith('/bills')) location.reload()

			} catch (err) {
				const msg = this.extractErrorMessage(err)
				console.error(""ExportBillData"", msg)
				pribenixApp.logMessageWithCategory(""ExportBillData"", msg)
				pribenixApp.displayDialog(""Error Exporting Bill"", msg)
			}
		},

		// -- Data Checking Functions

		ValidateInvoice: async function (successText, title) {
			if(!title) title = ""Invoice Validation""
			if (!successText) successText = ""This invoice exists in QuickBooks""
			try {
				const currentInvoiceId = this.currentViewData(""Invoices"")?.InvoiceID
				if (currentInvoiceId == null) return
				const invoice = await DataHandler.GetInvoiceById(currentInvoiceId)
				var hasBeenExported = invoice.InvoiceQbdlistID != null && invoice.InvoiceQbdlistID.length > 0
				if (hasBeenExported) {
					var existsInQuickbooks = await pribenixApp.validateInvoiceByListId(invoice.InvoiceQbdlistID)
					if (existsInQuickbooks) {
						pribenixApp.displayToast(title, successText, ""success"", ""Invoice"", invoice.InvoiceQbdlistID)
					} else {
						pribenixApp.displayToast(title, ""This invoice has been exported to QuickBooks but cannot be found in your company file.\n\nYou may need to re-export this record or ensure QuickBooks is running."", ""error"")
					}
				} else {
					pribenixApp.displayToast(title, ""This invoice has not been exported to QuickBooks."")
				}
			} catch (err) {
				let msg = err
				if (err.get_message) msg = err.get_message()
				console.error(""ValidateInvoice"", msg)
			}
		},

		ValidateQuote: async function (successText, title) {
			if (!title) title = ""Quote Validation""
			if (!successText) successText = ""This quote exists in QuickBooks""
			try {
				const currentQuoteId = this.currentViewData(""Quotes"")?.QuoteID
				if (currentQuoteId == null) return
				const quote = await DataHandler.GetQuoteById(currentQuoteId)
				var hasBeenExported = quote.EstimateQbdlistID != null && quote.EstimateQbdlistID.length > 0
				if (hasBeenExported) {
					var existsInQuickbooks = await pribenixApp.validateQuoteByListId(quote.EstimateQbdlistID)
					if (existsInQuickbooks) {
						pribenixApp.displayToast(title, successText, ""success"", ""Estimate"", quote.EstimateQbdlistID)
					} else {
						pribenixApp.displayToast(title, ""This quote has been exported to QuickBooks but cannot be found in your company file.\n\nYou may need to re-export this record or ensure QuickBooks is running."", ""error"")
					}
				} else {
					pribenixApp.displayToast(title, ""This quote has not been exported to QuickBooks."")
				}
			} catch (err) {
				let msg = err
				if (err.get_message) msg = err.get_message()
				console.error(""ValidateQuote"", msg)
			}
		},

		ValidatePurchaseOrder: async function (successText, title) {
			if (!title) title = ""Purchase Order Validation""
			if (!successText) successText = ""This purchase order exists in QuickBooks""
			try {
				const currentPurchaseOrderId = this.currentViewData(""PurchaseOrders"")?.PurchaseOrderID
				if (currentPurchaseOrderId == null) return
				const purchaseOrder = await DataHandler.GetPurchaseOrderById(currentPurchaseOrderId)
				var hasBeenExported = purchaseOrder.PurchaseOrderQbdlistID != null && purchaseOrder.PurchaseOrderQbdlistID.length > 0
				if (hasBeenExported) {
					var existsInQuickbooks = await pribenixApp.validatePurchaseOrderByListId(purchaseOrder.PurchaseOrderQbdlistID)
					if (existsInQuickbooks) {
						pribenixApp.displayToast(title, successText, ""success"", ""PurchaseOrder"", purchaseOrder.PurchaseOrderQbdlistID)
					} else {
						pribenixApp.displayToast(title, ""This purchase order has been exported to QuickBooks but cannot be found in your company file.\n\nYou may need to re-export this record or ensure QuickBooks is running."", ""error"")
					}
				} else {
					pribenixApp.displayToast(title, ""This purchase order has not been exported to QuickBooks."")
				}
			} catch (err) {
				let msg = err
				if (err.get_message) msg = err.get_message()
				console.error(""ValidatePurchaseOrder"", msg)
			}
		},

		ValidateBill: async function (successText, title) {
			if (!title) title = ""Bill Validation""
			if (!successText) successText = ""This bill exists in QuickBooks""
			try {
				const currentBillId = this.currentViewData(""Bills"")?.BillID
				if (currentBillId == null) return
				const bill = await DataHandler.GetBillById(currentBillId)
				var hasBeenExported = bill.BillQbdlistID != null && bill.BillQbdlistID.length > 0
				if (hasBeenExported) {
					var existsInQuickbooks = await pribenixApp.validateBillByListId(bill.BillQbdlistID)
					if (existsInQuickbooks) {
						const qbTxnType = bill.BillReceived ? ""Bill"" : ""ItemReceipt""
						pribenixApp.displayToast(title, successText, ""success"", qbTxnType, bill.BillQbdlistID)
					} else {
						pribenixApp.displayToast(title, ""This bill has been exported to QuickBooks but cannot be found in your company file.\n\nYou may need to re-export this record or ensure QuickBooks is running."", ""error"")
					}
				} else {
					pribenixApp.displayToast(title, ""This bill has not been exported to QuickBooks."")
				}
			} catch (err) {
				let msg = err
				if (err.get_message) msg = err.get_message()
				console.error(""ValidateBill"", msg)
			}
		},

		ValidatePayment: async function (successText, title) {
			if (!title) title = ""Payment Validation""
			if (!successText) successText = ""This payment exists in Quickbooks""
			try {
				const currentPaymentId = this.currentViewData(""Payments"")?.PaymentID
				if (currentPaymentId == null) return
				const payment = await DataHandler.GetPaymentById(currentPaymentId)
				var hasBeenExported = payment.PaymentQbdlistID != null && payment.PaymentQbdlistID.length > 0
				if (hasBeenExported) {
					var existsInQuickbooks = await pribenixApp.validatePaymentByListId(payment.PaymentQbdlistID)
					if (existsInQuickbooks) {
						pribenixApp.displayToast(title, successText, ""success"", ""ReceivePayment"", payment.PaymentQbdlistID)
					} else {
						pribenixApp.displayToast(title, ""This payment has been exported to QuickBooks but cannot be found in your company file.\n\nYou may need to re-export this record or ensure QuickBooks is running."", ""error"")
					}
				} else {
					pribenixApp.displayToast(title, ""This payment has not been exported to QuickBooks."")
				}
			} catch (err) {
				let msg = err
				if(err.get_message) msg = err.get_message()
				console.error(""ValidatePayment"", msg)
			}
		},

		CanExportRecord: async function () {
			if ($app.touch?.dataView()?._lastCommandName === ""Edit"") {
				return ""Please save your current record before attemping to export.""
			}
			const permission = await this.hasQuickbooksPermissions();
			if (!permission) {
				return ""Your employee profile does not have permission to export data to QuickBooks.""
			}

			return null
		}


	}

})()


";
}
