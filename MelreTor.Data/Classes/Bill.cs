/*
 * Holds one bill's fields and builds a Bill from a dynamic object by copying each property that
 * object carries. Properties it lacks keep their defaults (0, null, DateTime.MinValue, false). A
 * nested vendor is built the same way through Vendor.FromDynamicObject.
 */
using System;
using System.Collections.Generic;

namespace MelreTor.Data.Classes;

public class Bill
{
    public int BillID { get; set; }
    public string? BillNumber { get; set; }
    public DateTime BillDate { get; set; }
    public bool BillReceived { get; set; }
    public int VendorID { get; set; }
    public string? BillQbdlistID { get; set; }
    public string? Notes { get; set; }

    public Vendor? Vendor { get; set; }
    public List<BillItem> Items { get; set; }

    /// <summary>Parses a dynamic object to a Bill instance</summary>
    public static Bill FromDynamicObject(dynamic obj)
    {
        // Items is created here so it is never null, even though no items are read from obj.
        Bill res = new Bill(){ Items = new List<BillItem>() };

        if (Utils.ObjHasProperty(obj, "BillID"))
            res.BillID = (int)obj.BillID;

        if (Utils.ObjHasProperty(obj, "BillNumber"))
            res.BillNumber = (string?)obj.BillNumber;

        if (Utils.ObjHasProperty(obj, "BillDate"))
            res.BillDate = (DateTime)obj.BillDate;

        // Convert.ToBoolean accepts numeric or text flags, so 1 becomes true and 0 becomes false.
        if (Utils.ObjHasProperty(obj, "BillReceived"))
            res.BillReceived = Convert.ToBoolean(obj.BillReceived);

        if (Utils.ObjHasProperty(obj, "VendorID"))
            res.VendorID = (int)obj.VendorID;

        // VendorID and Vendor are read separately, so nothing here keeps them in agreement.
        if (Utils.ObjHasProperty(obj, "Vendor"))
            res.Vendor = Vendor.FromDynamicObject(obj.Vendor);

        if (Utils.ObjHasProperty(obj, "BillQbdlistID"))
            res.BillQbdlistID = (string?)obj.BillQbdlistID;

        if (Utils.ObjHasProperty(obj, "Notes"))
            res.Notes = (string?)obj.Notes;

        return res;
    }
}
