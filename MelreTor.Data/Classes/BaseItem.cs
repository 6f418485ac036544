/*
 * Line-item data holder with a routine that fills an item from a dynamic source object. Each
 * property is set only when the source has a member of that name, so missing members keep the
 * item's current values, and nested QbItem and ClassObject values are built by their own types'
 * FromDynamicObject.
 */
namespace MelreTor.Data.Classes
{
    public class BaseItem
    {
        public decimal Quantity { get; set; }
        public string Category { get; set; }
        public decimal Rate { get; set; }
        public decimal Amount { get; set; }
        public decimal Total { get; set; }
        public int ItemID { get; set; }
        public string Description { get; set; }
        public decimal TotalCost { get; set; }
        public decimal UnitCost { get; set; }
        public int Sort { get; set; }
        public int ClassID { get; set; }
        public Class ClassObject { get; set; }
        public int BundleSeries { get; set; }
        public bool BundleHeader { get; set; }
        public bool BundlePrintInGroup { get; set; }
        public decimal BundleTotal { get; set; }
        public QbItem QbItem { get; set; }

        /// <summary>
        /// Conversions run through the dynamic binder, so a source value that can't convert to the
        /// target type throws at that assignment, with earlier properties already set.
        /// </summary>
        public void SetValuesFromDynamicObject(dynamic obj)
        {

            if (Utils.ObjHasProperty(obj, "Quantity"))
                Quantity = (decimal)obj.Quantity;

            if (Utils.ObjHasProperty(obj, "Rate"))
                Rate = (decimal)obj.Rate;

            if (Utils.ObjHasProperty(obj, "Amount"))
                Amount = (decimal)obj.Amount;

            if (Utils.ObjHasProperty(obj, "Total"))
                Total = (decimal)obj.Total;

            if (Utils.ObjHasProperty(obj, "ItemID"))
                ItemID = obj.ItemID;

            if (Utils.ObjHasProperty(obj, "Description"))
                Description = obj.Description;

            // The source member is named ItemCategory, not Category.
            if (Utils.ObjHasProperty(obj, "ItemCategory"))
                Category = obj.ItemCategory;

            if (Utils.ObjHasProperty(obj, "Sort"))
                Sort = obj.Sort;

            if (Utils.ObjHasProperty(obj, "ClassID"))
                ClassID = obj.ClassID;
            if (Utils.ObjHasProperty(obj, "QbItem"))
                QbItem = global::MelreTor.Data.Classes.QbItem.FromDynamicObject(obj.QbItem);
            if (Utils.ObjHasProperty(obj, "ClassObject"))
                ClassObject = Class.FromDynamicObject(obj.ClassObject);
            if (Utils.ObjHasProperty(obj, "TotalCost"))
                TotalCost = (decimal)obj.TotalCost;
            if (Utils.ObjHasProperty(obj, "UnitCost"))
                UnitCost = (decimal)obj.UnitCost;

            if (Utils.ObjHasProperty(obj, "BundleSeries"))
                BundleSeries = obj.BundleSeries;
            if (Utils.ObjHasProperty(obj, "BundleHeader"))
                BundleHeader = obj.BundleHeader;
            if (Utils.ObjHasProperty(obj, "BundlePrintInGroup"))
                BundlePrintInGroup = obj.BundlePrintInGroup;
            if (Utils.ObjHasProperty(obj, "BundleTotal"))
                BundleTotal = (decimal)obj.BundleTotal;

        }
    }
}
