/*
 * Sends a batch of payment records to QuickBooks Desktop while a progress modal is shown, and
 * reports the outcome. Each dynamic payment is converted, checked against QuickBooks through its
 * stored ListID, then created, and its new ListID is collected. The first failure stops the batch,
 * and payments created before it still appear in the returned result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelreTor.Data.Classes;
using MelreTor.Data.Services;
using MelreTor.Services;
using MelreTor.Core.Services;


namespace MelreTor
{
    public partial class MainWindowHelper
    {
        public TextBlock rightStatusBarTextBlock;
        public ProgressBar rightStatusBarProgressBar;

        [ThreadStatic]
        private static Dictionary<string, object>? _batchProcessingCache = null;

        private bool IsResponseError(string response)
        {
            // The prefix test is case-sensitive, so an empty response or one starting with
            // "error:" counts as success.
            if (response.StartsWith("Error:"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private void ShowResponseError(string response)
        {
            MessageBox.Show("There was a problem attempting to communicate with your QuickBooks Desktop software:\r\n\r\n" + response + "\r\n\r\nPlease make sure your QuickBooks Desktop software is running on this computer and opened to your company data file.", "QuickBooks Desktop");
        }
        /// <summary>
        /// Returns an object with success, an optional error, and result holding PaymentID and
        /// ListID pairs.
        /// </summary>
        public dynamic ProcessPaymentData(List<dynamic> payments)
        {
            ModalService.Instance.UpdateModal(mainMessage: "Exporting Payment to QuickBooks", subMessage: "Processing data...");
            var result = new { payments = new List<dynamic>() };

            try {
                foreach(dynamic p in payments){
                    Payment payment = Payment.FromDynamicObject(p);
                    // A payment with no stored ListID skips the existence check. One whose ListID
                    // still returns an edit sequence aborts the whole batch.
                    if(payment.PaymentQbdlistID != null && PaymentService.GetEditSequenceByListID(payment.PaymentQbdlistID, null) != null)
                    {
                        throw new Exception($"Payment (ID {payment.PaymentID}) for invoice '{payment.Invoice.InvoiceNumber}' already exists in QuickBooks");
                    }

                    // The returned ListID is written back onto the payment so the pair added to
                    // the result reflects QuickBooks.
                    payment.PaymentQbdlistID = PaymentService.Create(payment);

                    result.payments.Add(new { PaymentID=payment.PaymentID, ListID=payment.PaymentQbdlistID });
                }

                ModalService.Instance.HideModal();
            }
            catch(Exception ex)
            {
                LogService.Log("ProcessPaymentData", ex.Message, false);
                // The modal is hidden on the failure path too, so the window is not left blocked.
                ModalService.Instance.HideModal();
                return new { success = false, error = ex.Message, result };
            }

            return new { success = true, result };
        }
    }
}
