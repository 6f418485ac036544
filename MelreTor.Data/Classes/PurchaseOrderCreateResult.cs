/*
 * Holds a nullable transaction ID and a line ID list that starts empty.
 */
using System.Collections.Generic;

namespace MelreTor.Data.Classes
{
    public class PurchaseOrderCreateResult
    {
        public string? TxnID { get; set; }
        public List<string> LineTxnLineIDs { get; set; } = new List<string>();
    }
}
