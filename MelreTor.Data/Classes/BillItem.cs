/*
 * Builds a bill line item from a loosely typed dynamic object and reports two states of it.
 * FromDynamicObject first calls the inherited SetValuesFromDynamicObject, then copies each
 * property the source actually has, as tested by Utils.ObjHasProperty, so absent ones keep their
 * defaults. HasWorkOrder and HasLinkToTxn only read the fields filled this way.
 */
using System;
using System.Dynamic;

namespace MelreTor.Data.Classes
{
    public class BillItem : BaseItem
    {
        public int BillItemID { get; set; }
        public int BillID { get; set; }
        public string Item { get; set; }
        public int? WorkOrderID { get; set; }
        public int? CustomerID { get; set; }
        public string LinkToTxnID { get; set; }
        public string LinkToTxnLineID { get; set; }
        public string CustomerQbdlistID { get; set; }
        public string TxnID { get; set; }
        public string TxnLineID { get; set; }

        /// <summary>
        /// True only for a positive ID; null, zero or negative all mean no work order.
        /// </summary>
        public bool HasWorkOrder
        {
            get
            {
                return WorkOrderID.HasValue && WorkOrderID.Value > 0;
            }
        }

        /// <summary>
        /// Both link IDs must be non-empty; one alone gives false.
        /// </summary>
        public bool HasLinkToTxn
        {
            get
            {
                return !string.IsNullOrEmpty(LinkToTxnID) && !string.IsNullOrEmpty(LinkToTxnLineID);
            }
        }

        public static BillItem FromDynamicObject(dynamic obj)
        {
            BillItem item = new BillItem();

            item.SetValuesFromDynamicObject(obj);

            if (Utils.ObjHasProperty(obj, nameof(Item))) item.Item = obj.Item;

            // Assigned through dynamic binding with no conversion, so the source value must
            // convert implicitly to int.
            if (Utils.ObjHasProperty(obj, nameof(BillItemID))) item.BillItemID = obj.BillItemID;
            if (Utils.ObjHasProperty(obj, nameof(BillID))) item.BillID = obj.BillID;
            if (Utils.ObjHasProperty(obj, nameof(WorkOrderID)))
            {
                // Convert.ToInt32 also accepts strings and other numeric types, so "15" gives 15;
                // zero or below leaves the ID null.
                int workorderId = Convert.ToInt32(obj.WorkOrderID);
                if (workorderId > 0)
                {
                    item.WorkOrderID = workorderId;
                }
            }

            if (Utils.ObjHasProperty(obj, nameof(CustomerID)))
            {
                // Same rule as the work order: only a positive result is stored.
                int customerId = Convert.ToInt32(obj.CustomerID);
                if (customerId > 0)
                {
                    item.CustomerID = customerId;
                }
            }

            if (Utils.ObjHasProperty(obj, nameof(LinkToTxnID))) item.LinkToTxnID = obj.LinkToTxnID;
            if (Utils.ObjHasProperty(obj, nameof(LinkToTxnLineID))) item.LinkToTxnLineID = obj.LinkToTxnLineID;

            if (Utils.ObjHasProperty(obj, nameof(CustomerQbdlistID))) item.CustomerQbdlistID = obj.CustomerQbdlistID;

            if (Utils.ObjHasProperty(obj, nameof(TxnID))) item.TxnID = obj.TxnID;
            if (Utils.ObjHasProperty(obj, nameof(TxnLineID))) item.TxnLineID = obj.TxnLineID;

            // The nested object goes through QbItem's own factory rather than being assigned
            // directly.
            if (Utils.ObjHasProperty(obj, nameof(QbItem)))
            {
                item.QbItem = QbItem.FromDynamicObject(obj.QbItem);
            }

            return item;
        }
    }
}
