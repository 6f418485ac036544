using System;
using System.Linq;

namespace MelreTor.Data.Classes
{
    /// <summary>
    /// Represents an item in a purchase order request.
    /// </summary>
    public class PurchaseOrderItem : BaseItem
    {
        /// <summary>
        /// Gets or sets the ID of the purchase order item.
        /// </summary>
        public int PurchaseOrderItemID { get; set; }

        /// <summary>
        /// Gets or sets the ID of the purchase order.
        /// </summary>
        public int PurchaseOrderID { get; set; }

        /// <summary>
        /// Gets or sets the quantity received for this line.
        /// </summary>
        public decimal QuantityReceived { get; set; }

        /// <summary>
        /// Gets or sets the item name.
        /// </summary>
        public string? Item { get; set; }

        /// <summary>
        /// Gets or sets the ID of the work order.
        /// </summary>
        public int? WorkOrderID { get; set; }

        /// <summary>
        /// Gets or sets the ID of the customer to whom this PO item is associated with. Used to map the QuickBooks Desktop customer to the local PRIBENIX customer.
        /// </summary>
        public int? CustomerID { get; set; }

        /// <summary>
        /// Gets or sets the QBD unique identifier for the customer.
        /// </summary>
        public string? CustomerQbdlistID { get; set; }


        // Additional fields for QuickBooks Desktop integration

        /// <summary>
        /// Gets or sets the transaction ID.
        /// </summary>
        public string? TxnID { get; set; }

        /// <summary>
        /// Gets or sets the transaction line ID.
        /// </summary>
        public string? TxnLineID { get; set; }

        /// <summary>
        /// Creates a new <see cref="PurchaseOrderItem"/> instance from a dynamic object.
        /// </summary>
        /// <param name="obj">The dynamic object to create the instance from.</param>
        /// <returns>A new <see cref="PurchaseOrderItem"/> instance.</returns>
        public static PurchaseOrderItem FromDynamicObject(dynamic obj)
        {
            var purchaseOrderItem = new PurchaseOrderItem();
            // Base fields are filled first so the item-specific assignments below win if the
            // record carries a field under both names.
            purchaseOrderItem.SetValuesFromDynamicObject(obj);

            // Every field is copied only when the record actually has it, so absent fields keep
            // their defaults instead of throwing a binder error.
            if (Utils.ObjHasProperty(obj, "Item"))
                purchaseOrderItem.Item = obj.Item;

            if (Utils.ObjHasProperty(obj, "PurchaseOrderItemID"))
                purchaseOrderItem.PurchaseOrderItemID = obj.PurchaseOrderItemID;

            if (Utils.ObjHasProperty(obj, "PurchaseOrderID"))
                purchaseOrderItem.PurchaseOrderID = obj.PurchaseOrderID;

            if (Utils.ObjHasProperty(obj, "QuantityReceived"))
                purchaseOrderItem.QuantityReceived = (decimal)obj.QuantityReceived;

            if (Utils.ObjHasProperty(obj, "WorkOrderID"))
            {
                // Convert.ToInt32 accepts the boxed number or numeric string the record may carry;
                // a null value converts to 0 and so leaves WorkOrderID unset. A non-numeric string
                // throws instead.
                int workOrderId = Convert.ToInt32(obj.WorkOrderID);
                // Zero or negative ids are treated as "no work order", so the property stays null
                // rather than pointing at a row that cannot exist.
                if (workOrderId > 0)
                {
                    purchaseOrderItem.WorkOrderID = workOrderId;
                }
            }

            if (Utils.ObjHasProperty(obj, "CustomerID"))
            {
                int customerId = Convert.ToInt32(obj.CustomerID);
                // Same rule as the work order: only a positive id links a customer, otherwise
                // CustomerID stays null.
                if (customerId > 0)
                {
                    purchaseOrderItem.CustomerID = customerId;
                }
            }

            if (Utils.ObjHasProperty(obj, "CustomerQbdlistID"))
                purchaseOrderItem.CustomerQbdlistID = obj.CustomerQbdlistID;

            if (Utils.ObjHasProperty(obj, "TxnID"))
                purchaseOrderItem.TxnID = obj.TxnID;

            if (Utils.ObjHasProperty(obj, "TxnLineID"))
                purchaseOrderItem.TxnLineID = obj.TxnLineID;

            if (Utils.ObjHasProperty(obj, "QbItem"))
                purchaseOrderItem.QbItem = QbItem.FromDynamicObject(obj.QbItem);

            return purchaseOrderItem;
        }
    }
}
