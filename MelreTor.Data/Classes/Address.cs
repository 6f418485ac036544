/*
 * Holds a postal address and can compact its first four street lines so that the non-blank lines
 * sit at the top in their original order.
 */
using System.Linq;

namespace MelreTor.Data.Classes
{
    public class Address
    {
        public string? Addr1 { get; set; }

        public string? Addr2 { get; set; }

        public string? Addr3 { get; set; }

        public string? Addr4 { get; set; }

        public string? Addr5 { get; set; }

        public string? City { get; set; }

        public string? State { get; set; }

        public string? PostalCode { get; set; }

        public void ShiftAddressLines()
        {
            // Null, empty and whitespace lines are dropped. For example, null, "Suite 5", "  ",
            // "Main St" becomes "Suite 5", "Main St", null, null. Addr5, City, State and
            // PostalCode are untouched.
            var addresses = new[] { Addr1, Addr2, Addr3, Addr4 }.Where(addr => !string.IsNullOrWhiteSpace(addr)).ToArray();

            Addr1 = null;
            Addr2 = null;
            Addr3 = null;
            Addr4 = null;

            if (addresses.Length > 0)
                Addr1 = addresses[0];
            if (addresses.Length > 1)
                Addr2 = addresses[1];
            if (addresses.Length > 2)
                Addr3 = addresses[2];
            if (addresses.Length > 3)
                Addr4 = addresses[3];
        }
    }
}
