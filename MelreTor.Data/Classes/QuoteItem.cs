/*
 * Builds a QuoteItem from a dynamic object: the base-class fill runs first, then the
 * quote-specific ID, parent quote ID and Item text are copied over when the source passes the
 * property check.
 */
namespace MelreTor.Data.Classes
{
    public class QuoteItem : BaseItem
    {
        public int QuoteItemID { get; set; }

        public int QuoteID { get; set; }

        public string Item { get; set; }

        public static QuoteItem FromDynamicObject(dynamic obj)
        {
            var ret = new QuoteItem();

            ret.SetValuesFromDynamicObject(obj);

            // Custom or extra fields for QuoteItem
            if (Utils.ObjHasProperty(obj, "QuoteItemID")) ret.QuoteItemID = obj.QuoteItemID;
            if (Utils.ObjHasProperty(obj, "QuoteID")) ret.QuoteID = obj.QuoteID;
            if (Utils.ObjHasProperty(obj, "Item")) ret.Item = obj.Item;

            return ret;
        }
    }
}
