using MelreTor.Data.Services;
using System.Collections.Generic;
namespace MelreTor
{
    public partial class MainWindowHelper
    {
        /// <summary>
        /// Overload that supplies its own connection context and a fixed status message, then
        /// delegates to the fuller ProcessBillData overload.
        /// </summary>
        public dynamic ProcessBillData(dynamic bill, List<dynamic> items, List<dynamic> hierarchies = null)
        {
            // The using block disposes the context once the delegated call returns or throws.
            using (var context = new QBConnectionContext())
            {
                return ProcessBillData(bill, items, hierarchies, "Exporting Bill to QuickBooks", null, context);
            }
        }
    }
}
