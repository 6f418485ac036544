/*
 * Maps an active qbXML job type node to its name and its ListID, which is kept as
 * WorkOrderTypeQbdlistID; ParseNode gives null for an inactive node.
 */
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    public class JobType
    {
        public string Name { get; set; }
        public string WorkOrderTypeQbdlistID { get; set; }

        public static JobType? ParseNode(XmlNode node)
        {
            if (QuickBooksService.NodeIsActive(node))
            {
                return new JobType
                {
                    Name = QuickBooksService.GetNodeText(node, "Name"),
                    WorkOrderTypeQbdlistID = QuickBooksService.GetNodeText(node, "ListID"),
                };
            }

            return null;
        }
    }
}
