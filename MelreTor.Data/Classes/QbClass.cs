using MelreTor.Data.Services;
using System.Xml;

namespace MelreTor.Data.Classes;

public class QbClass
{
    public string ClassQbdlistID { get; set; }
    public string ClassName { get; set; }

    public static QbClass ParseNode(XmlNode node)
    {
        if (QuickBooksService.NodeIsActive(node))
        {
            var name = QuickBooksService.GetNodeText(node, "FullName");
            var qbdId = QuickBooksService.GetNodeText(node, "ListID");

            return new QbClass
            {
                ClassName = name,
                ClassQbdlistID = qbdId
            };
        }

        return null;
    }
}
