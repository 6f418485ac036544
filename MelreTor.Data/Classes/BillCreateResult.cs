/*
 * Pairs one transaction identifier with its line identifiers.
 */
using System.Collections.Generic;

namespace MelreTor.Data.Classes
{
    public class BillCreateResult
    {
        public string TxnID { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<string> LineTxnLineIDs { get; set; }=new List<string>();
    }
}
