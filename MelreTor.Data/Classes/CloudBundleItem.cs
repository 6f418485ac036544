namespace MelreTor.Data.Classes
{
    /// <summary>
    /// Encapsulates one or more Bundle or BundleGroup items in our system
    /// </summary>
    public class CloudBundleItem
    {
        /// <summary>
        /// the cloud ID for the Bundle or BundleGroup in our cloud database
        /// </summary>
        public int BundleID { get; set; }
        /// <summary>
        /// a text description of the Bundle or Group
        /// </summary>
        public string BundleItem { get; set; }
        /// <summary>
        /// if this is a bundle pointing to an Item, this is the cloud ID for the item.
        /// </summary>
        public int BundleItemID { get; set; }
        /// <summary>
        /// if this is a bundle pointing to an Item, this is the quantity of the item in the bundle.
        /// </summary>
        public decimal BundleQuantity { get; set; }
        /// <summary>
        /// if it is a bundle pointing to an Item, this is the item name.
        /// </summary>
        public string Item { get; set; }
        public string ItemCategory { get; set; } // for items in the bundle

        public int ItemID { get; set; }
        /// <summary>
        /// if it is a bundle pointing to an item, this links to our Item/QBD link.
        /// </summary>
        public string ItemQbdlistID { get; set; }

        /// <summary>
        /// Sort order of this entry among its siblings.
        /// </summary>
        public int Sort { get; set; }

        /// <summary>
        /// Fields missing from the source keep their defaults, 0 or null.
        /// </summary>
        public static CloudBundleItem FromDynamicObject(dynamic obj)
        {
            var bundleItem = new CloudBundleItem();
            bundleItem.SetValuesFromDynamicObject(obj);
            return bundleItem;
        }
        public void SetValuesFromDynamicObject(dynamic obj)
        {
            // Each field is copied only when the source has it. Absent fields keep their current
            // values, so calling this on an existing instance updates it in part. Assignments from
            // dynamic are bound at run time, and a value whose type cannot convert throws there.
            if (Utils.ObjHasProperty(obj, "BundleID")) BundleID = obj.BundleID;
            if (Utils.ObjHasProperty(obj, "BundleItem")) BundleItem = obj.BundleItem;
            if (Utils.ObjHasProperty(obj, "BundleItemID")) BundleItemID = obj.BundleItemID;
            // The explicit cast converts the dynamic value to decimal at run time, so a numeric
            // value of another type, such as a double, is accepted here.
            if (Utils.ObjHasProperty(obj, "BundleQuantity")) BundleQuantity = (decimal)obj.BundleQuantity;
            if (Utils.ObjHasProperty(obj, "Item")) Item = obj.Item;
            if (Utils.ObjHasProperty(obj, "ItemCategory")) ItemCategory = obj.ItemCategory;
            if (Utils.ObjHasProperty(obj, "ItemID")) ItemID = obj.ItemID;
            if (Utils.ObjHasProperty(obj, "ItemQbdlistID")) ItemQbdlistID = obj.ItemQbdlistID;
            if (Utils.ObjHasProperty(obj, "Sort")) Sort = obj.Sort;
        }
    }
}
