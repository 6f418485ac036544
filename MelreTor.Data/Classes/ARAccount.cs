/*
 * Turns a QuickBooks account XML node into an ARAccount, reading its ListID and Name through the
 * QuickBooksService helpers imported statically.
 */
using System.Xml;
using static MelreTor.Data.Services.QuickBooksService;

namespace MelreTor.Data.Classes
{
    public class ARAccount
    {
        public string? Araccount { get; set; }

        public int AraccountID { get; set; }

        public string? AraccountQbdlistID { get; set; }

        public static ARAccount? ParseNode(XmlNode? node)
        {
            // A node that NodeIsActive rejects yields null. An accepted node gets both text
            // fields, and AraccountID stays at 0.
            if (NodeIsActive(node))
            {
                return new ARAccount()
                {
                    AraccountQbdlistID = GetNodeText(node, "ListID"),
                    Araccount = GetNodeText(node, "Name"),
                };
            }
            return null;
        }
    }
}
