/*
 * Holds one set of payment terms and builds it either from a dynamic object or from a QuickBooks
 * XML list node. Each factory starts from a new instance and fills only what its source supplies,
 * so anything absent stays null or zero. ParseNode chooses STANDARD or DATE_DRIVEN from the
 * element's name and returns null for inactive nodes.
 */
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    public class Terms
    {
        public string TermsQbdlistID { get; set; }
        public string Name { get; set; }
        public string TermsType { get; set; }
        public int TermsDueDays { get; set; }
        public int TermsDayOfMonthDue { get; set; }
        public int TermsDueNextMonthDays { get; set; }
        public decimal TermsDiscountPercent { get; set; }
        public int TermsDiscountDays { get; set; }
        public int TermsDiscountDayOfMonth { get; set; }
        public int TermsID { get; set; }

        /// <summary>
        /// Copies only the properties the object actually has, so missing ones keep their defaults.
        /// The name comes from a property called Terms, and no discount fields are read here, so
        /// they stay zero.
        /// </summary>
        public static Terms FromDynamicObject(dynamic obj)
        {
            Terms terms = new Terms();

            if (Utils.ObjHasProperty(obj, "Terms")) terms.Name = (string)obj.Terms;
            if (Utils.ObjHasProperty(obj, "TermsQbdlistID")) terms.TermsQbdlistID = (string)obj.TermsQbdlistID;
            if (Utils.ObjHasProperty(obj, "TermsID")) terms.TermsID = (int)obj.TermsID;
            if (Utils.ObjHasProperty(obj, "TermsDayOfMonthDue")) terms.TermsDayOfMonthDue = (int)obj.TermsDayOfMonthDue;
            if (Utils.ObjHasProperty(obj, "TermsDueDays")) terms.TermsDueDays = (int)obj.TermsDueDays;
            if (Utils.ObjHasProperty(obj, "TermsDueNextMonthDays")) terms.TermsDueNextMonthDays = (int)obj.TermsDueNextMonthDays;
            if (Utils.ObjHasProperty(obj, "TermsType")) terms.TermsType = (string)obj.TermsType;

            return terms;
        }
        public static Terms ParseNode(XmlNode node)
        {
            if (QuickBooksService.NodeIsActive(node))
            {
                Terms output = new Terms
                {
                    TermsQbdlistID = QuickBooksService.GetNodeText(node, "ListID"),
                    Name = QuickBooksService.GetNodeText(node, "Name"),
                    TermsDiscountPercent = QuickBooksService.GetNodeDecimal(node, "DiscountPct")
                };

                // Only these two element names set TermsType. For any other name it stays null and
                // the variant-specific fields stay zero.
                if (node.Name == "StandardTermsRet")
                {
                    output.TermsType = "STANDARD";
                    output.TermsDueDays = QuickBooksService.GetNodeInteger(node, "StdDueDays");
                    output.TermsDiscountDays = QuickBooksService.GetNodeInteger(node, "StdDiscountDays");

                }
                if (node.Name == "DateDrivenTermsRet")
                {
                    output.TermsType = "DATE_DRIVEN";
                    output.TermsDayOfMonthDue = QuickBooksService.GetNodeInteger(node, "DayOfMonthDue");
                    output.TermsDueNextMonthDays = QuickBooksService.GetNodeInteger(node, "DueNextMonthDays");
                    output.TermsDiscountDayOfMonth = QuickBooksService.GetNodeInteger(node, "DiscountDayOfMonth");

                }
                return output;
            }
            // Inactive nodes yield null, so callers must check the result before using it.
            return null;
        }
    }
}
