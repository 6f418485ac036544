namespace MelreTor.Data.Classes
{
    public class InvoiceItem : BaseItem
    {
        public string ItemName { get; set; }

        public static InvoiceItem FromDynamicObject(dynamic obj)
        {
            var ret = new InvoiceItem();

            // Shared fields are copied first, as for quote lines.
            ret.SetValuesFromDynamicObject(obj);

            // The line record calls the item's name Item, as quote, bill and purchase order lines
            // do.
            if (Utils.ObjHasProperty(obj, "Item")) ret.ItemName = obj.Item;

            return ret;
        }
    }
}
