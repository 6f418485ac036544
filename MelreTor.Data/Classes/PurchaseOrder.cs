/*
 * Builds a purchase order from a loosely typed dynamic object, copying each field only when the
 * source reports that property, so absent fields keep their defaults. A nested vendor is handed to
 * Vendor's own converter. A ship-to address is remapped into Address's four-line layout and then
 * passed through ShiftAddressLines.
 */
using System;
using System.Collections.Generic;

namespace MelreTor.Data.Classes
{
    public class PurchaseOrder
    {
        public int PurchaseOrderID { get; set; }

        public string PurchaseOrderNumber { get; set; }

        public DateTime PurchaseOrderDate { get; set; }

        public int VendorID { get; set; }
        public string PurchaseOrderQbdlistID { get; set; }

        public string VendorMessage { get; set; }

        public Vendor Vendor { get; set; }

        public List<PurchaseOrderItem> Items { get; set; }

        public Address ShipToAddress { get; set; }

        public static PurchaseOrder FromDynamicObject(dynamic? obj)
        {
            // Items starts as an empty list and nothing here adds to it, so callers always get a
            // non-null, empty list.
            PurchaseOrder purchaseOrder = new PurchaseOrder() { Items = new List<PurchaseOrderItem>() };

            if (Utils.ObjHasProperty(obj, "PurchaseOrderID")) purchaseOrder.PurchaseOrderID = obj.PurchaseOrderID;
            if (Utils.ObjHasProperty(obj, "PurchaseOrderNumber")) purchaseOrder.PurchaseOrderNumber = obj.PurchaseOrderNumber;

            if (Utils.ObjHasProperty(obj, "PurchaseOrderDate")) purchaseOrder.PurchaseOrderDate = obj.PurchaseOrderDate;

            if (Utils.ObjHasProperty(obj, "VendorID")) purchaseOrder.VendorID = obj.VendorID;

            if (Utils.ObjHasProperty(obj, "VendorMessage")) purchaseOrder.VendorMessage = obj.VendorMessage;

            if (Utils.ObjHasProperty(obj, "Vendor")) purchaseOrder.Vendor = Vendor.FromDynamicObject(obj.Vendor);

            if (Utils.ObjHasProperty(obj, "PurchaseOrderQbdlistID")) purchaseOrder.PurchaseOrderQbdlistID = obj.PurchaseOrderQbdlistID;

            if (Utils.ObjHasProperty(obj, "ShipToAddress"))
            {
                // The prefix lines fill Addr1 and Addr2 only when the source declares them. Line1
                // and Line2 become Addr3 and Addr4, and ZipCode becomes PostalCode. Any null value
                // becomes an empty string.
                purchaseOrder.ShipToAddress = new Address()
                {
                    Addr1 = Utils.ObjHasProperty(obj.ShipToAddress, "PrefixLine1") ? obj.ShipToAddress?.PrefixLine1 ?? "" : "",
                    Addr2 = Utils.ObjHasProperty(obj.ShipToAddress, "PrefixLine2") ? obj.ShipToAddress?.PrefixLine2 ?? "" : "",
                    Addr3 = obj.ShipToAddress?.Line1 ?? "",
                    Addr4 = obj.ShipToAddress?.Line2 ?? "",
                    City = obj.ShipToAddress?.City ?? "",
                    State = obj.ShipToAddress?.State ?? "",
                    PostalCode = obj.ShipToAddress?.ZipCode ?? ""
                };
                // This call runs only after all four lines are assigned, so it sees the complete
                // set.
                purchaseOrder.ShipToAddress.ShiftAddressLines();
            }

            return purchaseOrder;
        }
    }
}
