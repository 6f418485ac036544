/*
 * Builds a class record from a dynamic object, copying each field only when the source has a
 * matching property, so missing ones keep their defaults of 0 or null. The single "Class" value
 * supplies both names.
 */
using System.Linq;

namespace MelreTor.Data.Classes
{
    public class Class
    {
        public int ClassID { get; set; }
        public string ClassQbdlistID { get; set; }
        public string ClassQBOID { get; set; }
        public string ClassName { get; set; }
        public string ClassFullName { get; set; }

        public static Class FromDynamicObject(dynamic obj)
        {
            var classItem = new Class();
            
            if (Utils.ObjHasProperty(obj, "ClassID"))
                classItem.ClassID = obj.ClassID;

            if (Utils.ObjHasProperty(obj, "ClassQbdlistID"))
                classItem.ClassQbdlistID = obj.ClassQbdlistID;

            if (Utils.ObjHasProperty(obj, "Class"))
            {
                // The name is the last colon-separated segment: "Parent:Child:Leaf" gives "Leaf",
                // while a value with no colon is kept whole.
                classItem.ClassName = ((string)obj.Class).Split(":").Last();
                classItem.ClassFullName = (string)obj.Class;
            }

            if (Utils.ObjHasProperty(obj, "ClassQBOID"))
                classItem.ClassQBOID = obj.ClassQBOID;

            return classItem;
        }
    }
}
