/*
 * Builds CustomerType records from either a dynamic object or an XML node, carrying the type name
 * and list ID. Nodes that fail the active check yield null.
 */
using System;
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    public class CustomerType
    {
        public string Type { get; set; }
        public int TypeID { get; set; }
        public string TypeQbdlistID { get; set; }

        /// <summary>
        /// Copies only the properties the dynamic object is found to have. Any absent one keeps its
        /// default, so a missing TypeID stays 0.
        /// </summary>
        public static CustomerType FromDynamicObject(dynamic obj)
        {
            var newObj = new CustomerType();
            if (Utils.ObjHasProperty(obj, "Type")) newObj.Type = obj.Type;
            if (Utils.ObjHasProperty(obj, "TypeID")) newObj.TypeID = obj.TypeID;
            if (Utils.ObjHasProperty(obj, "TypeQbdlistID")) newObj.TypeQbdlistID = obj.TypeQbdlistID;
            return newObj;
        }

        /// <summary>
        /// TypeID is never set here, so a parsed type has TypeID 0.
        /// </summary>
        public static CustomerType? ParseNode(XmlNode node)
        {
            if (QuickBooksService.NodeIsActive(node))
            {
                var name = QuickBooksService.GetNodeText(node, "FullName");
                var id = QuickBooksService.GetNodeText(node, "ListID");

                return new CustomerType
                {
                    Type = name,
                    TypeQbdlistID = id,
                };
            }

            return null;

        }
    }
}
