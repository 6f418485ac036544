/*
 * Drives MainWindowHelper, the object the page calls, against the QuickBooks session. Transactions
 * added by raw qbXML must validate by TxnID, and an unknown id must not. Dialog and toast calls
 * must raise the ModalService and ToastService events with the page's arguments. Customer look-ups
 * must return JSON, or JSON null when nothing is found. Tests attach handlers to the shared
 * singletons and remove them in finally blocks, so later tests see no leftover handlers.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Xml;
using MelreTor.Data;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;
using MelreTor.Services;
using Xunit;

namespace MelreTor.Tests
{
    /// <summary>
    /// The pribenixApp calls behind record validation, dialogs, toasts, Open in QuickBooks and the
    /// customer look-ups, played from the page's side against the QuickBooks stand-in.
    /// </summary>
    // Exports and the dialog tests both raise and count the one ModalService's events, so they
    // take turns.
    [Collection("ModalService events")]
    public class DesktopTests
    {
        /// <summary>
        /// An id the tests expect QuickBooks not to hold, used for both transactions and customers.
        /// </summary>
        const string UnknownTxnId = "0-0";

        /// <summary>Adds a bare transaction of the type to QuickBooks and returns its TxnID.</summary>
        static string AddTxn(string type)
        {
            // A minimal Add that sets only a memo. The memo holds a new GUID, so each added
            // transaction differs.
            var request = $"<?xml version=\"1.0\"?><?qbxml {Constants.QBXML_VERSION_STRING}?><QBXML><QBXMLMsgsRq onError=\"stopOnError\">"
                + $"<{type}AddRq><{type}Add><Memo>{Guid.NewGuid():N}</Memo></{type}Add></{type}AddRq></QBXMLMsgsRq></QBXML>";
            var doc = new XmlDocument();
            doc.LoadXml(QuickBooksService.GetQuickBooksResponseString(request));
            // Reads the TxnID from the Ret element anywhere in the response. If no Ret came back,
            // the null node makes this line throw and fails the test.
            return doc.SelectSingleNode($"//{type}Ret/TxnID")!.InnerText;
        }

        [Fact]
        public void ValidateByListId_IsTrueForATransactionQuickBooksHolds_AndFalseForAnIdItDoesNot()
        {
            var app = new MainWindowHelper();
            // A bill exported before it was received is an item receipt in QuickBooks, so the
            // bill check must find both.
            var checks = new (string Type, Func<string, bool> Validate)[]
            {
                ("Invoice", app.ValidateInvoiceByListId), ("Estimate", app.ValidateQuoteByListId),
                ("PurchaseOrder", app.ValidatePurchaseOrderByListId), ("Bill", app.ValidateBillByListId),
                ("ItemReceipt", app.ValidateBillByListId), ("ReceivePayment", app.ValidatePaymentByListId),
            };

            // Each type is checked twice: once against a TxnID just added for it, and once against
            // the unknown id. The type name is the assertion message.
            foreach (var (type, validate) in checks)
            {
                Assert.True(validate(AddTxn(type)), type);
                Assert.False(validate(UnknownTxnId), type);
            }
        }

        [Fact]
        public void DialogCalls_RaiseTheirModalEvents_WithThePagesTextInTheHandlersOrder()
        {
            var app = new MainWindowHelper();
            var raised = new List<string>();
            // All three handlers append to one list, so the assertion checks both the arguments
            // and the order in which the events were raised.
            Action<string, string, string> dismissible = (main, sub, button) => raised.Add($"dismissible {main}|{sub}|{button}");
            Action<string, string> show = (main, sub) => raised.Add($"show {main}|{sub}");
            Action<string, string> update = (main, sub) => raised.Add($"update {main}|{sub}");
            ModalService.Instance.OnShowDismissibleModal += dismissible;
            ModalService.Instance.OnShowModal += show;
            ModalService.Instance.OnUpdateModal += update;
            try
            {
                app.DisplayDialog("Export Error", "No items.", "Got it");
                app.ShowModal("Exporting", "Gathering data...");
                // ShowModal must leave the modal showing; the finally block hides it again so
                // other tests start with it closed.
                Assert.True(ModalService.Instance.IsShowing);
                app.UpdateDialog("Exporting", "Gathering data (1/2)");

                Assert.Equal(["dismissible Export Error|No items.|Got it", "show Exporting|Gathering data...", "update Exporting|Gathering data (1/2)"], raised);
            }
            finally
            {
                ModalService.Instance.OnShowDismissibleModal -= dismissible;
                ModalService.Instance.OnShowModal -= show;
                ModalService.Instance.OnUpdateModal -= update;
                // Detaches the handlers and closes the modal even when an assertion fails.
                ModalService.Instance.HideModal();
            }
        }

        /// <summary>Shows a toast through the page's call and returns what the toast handler got.</summary>
        static (string Title, string Message, ToastType Type, string Button, ToastAction Action) Toast(params string[] args)
        {
            var app = new MainWindowHelper();
            (string, string, ToastType, string, ToastAction) shown = default;
            // The handler keeps the arguments of the last event; if none fires, the default tuple
            // is returned.
            Action<string, string, ToastType, string, ToastAction> handler = (title, message, type, button, action) => shown = (title, message, type, button, action);
            ToastService.Instance.OnShowToast += handler;
            try
            {
                // Two arguments use the plain overload; otherwise five are passed: title, message,
                // type text, record type and id.
                if (args.Length == 2) app.DisplayToast(args[0], args[1]);
                else app.DisplayToast(args[0], args[1], args[2], args[3], args[4]);
            }
            finally
            {
                ToastService.Instance.OnShowToast -= handler;
            }
            return shown;
        }

        [Fact]
        public void DisplayToast_RaisesTheToastEvent_WithAnOpenActionOnlyForAQuickBooksRecord()
        {
            // The type text SUCCESS must map to ToastType.Success, and a record type with an id
            // must yield an Open button and an action.
            var record = Toast("Invoice Validation", "This invoice exists in QuickBooks", "SUCCESS", "Invoice", AddTxn("Invoice"));
            Assert.Equal(("Invoice Validation", "This invoice exists in QuickBooks", ToastType.Success, "Open"), (record.Title, record.Message, record.Type, record.Button));
            Assert.NotNull(record.Action);

            // Without a record, the toast must be Info with no button and no action.
            var plain = Toast("Invoice Validation", "This invoice has not been exported to QuickBooks.");
            Assert.Equal((ToastType.Info, null, null), (plain.Type, plain.Button, plain.Action));
        }

        [Fact]
        public void ToastOpenAction_AsksQuickBooksToShowTheTransaction_WhichItFindsOnlyWhenItHoldsIt()
        {
            // Each type is the one the page passes with the record's id.
            foreach (var type in new[] { "Invoice", "Estimate", "PurchaseOrder", "Bill", "ItemReceipt", "ReceivePayment" })
            {
                // Pairs an id QuickBooks holds with status "0", and the unknown id with status
                // "3000", as the statuses each should produce.
                foreach (var (id, status) in new[] { (AddTxn(type), "0"), (UnknownTxnId, "3000") })
                {
                    var toast = Toast("Validation", "Found", "success", type, id);
                    // The action must run without throwing, for the unknown id as well.
                    toast.Action!();
                    // The action drops QuickBooks' answer, so the same request is read back here.
                    var answer = QuickBooksService.OpenQuickbooksTransaction(type, id);
                    // ProcessQBDResponse returns the TxnDisplayModRs results, and its first
                    // element is compared with the expected status; a null result fails the
                    // assertion.
                    Assert.Equal(status, QuickBooksService.ProcessQBDResponse(answer, "TxnDisplayModRs")?[0]);
                }
            }
        }

        [Fact]
        public void CustomerLookups_ReturnTheCustomerAsJson_OrNullWhenQuickBooksHasNone()
        {
            var app = new MainWindowHelper();
            // Created straight through CustomerService with a unique name, so the look-up by name
            // finds this customer alone.
            var customer = new Customer { Name = "Desk " + Guid.NewGuid().ToString("N")[..8], BillCity = "Springfield" };
            customer.CustomerQbdlistID = CustomerService.Create(customer);

            // Both look-ups must return the same customer. Its FullName equals its Name because it
            // has no parent.
            foreach (var json in new[] { app.Debug_CustomerByListId(customer.CustomerQbdlistID!), app.Debug_CustomerByName(customer.Name) })
            {
                var read = JsonDocument.Parse(json!).RootElement;
                Assert.Equal((customer.CustomerQbdlistID, customer.Name, "Springfield"),
                    (read.GetProperty("CustomerQbdlistID").GetString(), read.GetProperty("FullName").GetString(), read.GetProperty("BillCity").GetString()));
            }

            // For an unknown id or name, the helper must return the JSON text null, not a null
            // string, which JsonDocument.Parse would reject.
            Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(app.Debug_CustomerByListId(UnknownTxnId)!).RootElement.ValueKind);
            Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(app.Debug_CustomerByName(customer.Name + " none")!).RootElement.ValueKind);
        }
    }
}
