using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    public class PaymentMethod
    {
        public string ListID { get; set; }
        public string Name { get; set; }

        public static PaymentMethod ParseNode(XmlNode node)
        {
            // Inactive records yield null rather than an object, so callers building a list must
            // skip null results.
            if (QuickBooksService.NodeIsActive(node))
            {
                var listId = QuickBooksService.GetNodeText(node, "ListID");
                var name = QuickBooksService.GetNodeText(node, "Name");

                return new PaymentMethod
                {
                    ListID = listId,
                    Name = name
                };
            }
            // Null here means the record was inactive, not that parsing failed.
            return null;
        }
    }
}
