/*
 * Turns one XML employee node into an Employee by reading its list ID, name parts, address and
 * contact fields through QuickBooksService text lookups. The node must first pass
 * QuickBooksService.NodeIsActive. Otherwise no object is built and null comes back, so callers
 * must handle a null result for each node.
 */
using System.Xml;
using MelreTor.Data.Services;

namespace MelreTor.Data.Classes
{
    public class Employee
    {
        public string EmployeeQbdlistID {get; set;}
        public string Name {get; set;}
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string AddressLine1 {get; set;}
        public string AddressLine2 {get; set;}
        public string AddressCity {get; set;}
        public string AddressState {get; set;}
        public string AddressPostalCode {get; set;}
        public string Phone {get; set;}
        public string Mobile { get; set; }
        public string Email {get; set;}

        /// <summary>
        /// Each field is read on its own, so one missing element does not stop the others from
        /// being filled. What that field then holds depends on GetNodeText.
        /// </summary>
        public static Employee? ParseNode(XmlNode node)
        {
            if (QuickBooksService.NodeIsActive(node))
            {
                var id = QuickBooksService.GetNodeText(node, "ListID");
                var name = QuickBooksService.GetNodeText(node, "Name");
                var firstName = QuickBooksService.GetNodeText(node, "FirstName");
                var middleName = QuickBooksService.GetNodeText(node, "MiddleName");
                var lastName = QuickBooksService.GetNodeText(node, "LastName");
                // Address parts sit under a nested EmployeeAddress element. These lookups
                // therefore pass that element name and then the child name, unlike the top-level
                // name and contact reads.
                var addrL1 = QuickBooksService.GetNodeText(node, "EmployeeAddress", "Addr1");
                var addrL2 = QuickBooksService.GetNodeText(node, "EmployeeAddress", "Addr2");
                var addrCity = QuickBooksService.GetNodeText(node, "EmployeeAddress", "City");
                var addrState = QuickBooksService.GetNodeText(node, "EmployeeAddress", "State");
                var addrPostalCode = QuickBooksService.GetNodeText(node, "EmployeeAddress", "PostalCode");
                var phone = QuickBooksService.GetNodeText(node, "Phone");
                var mobile = QuickBooksService.GetNodeText(node, "Mobile");
                var email = QuickBooksService.GetNodeText(node, "Email");

                return new Employee
                {
                    EmployeeQbdlistID = id,
                    Name = name,
                    FirstName = firstName,
                    MiddleName = middleName,
                    LastName = lastName,
                    AddressLine1 = addrL1,
                    AddressLine2 = addrL2,
                    AddressCity = addrCity,
                    AddressState = addrState,
                    AddressPostalCode = addrPostalCode,
                    Phone = phone,
                    Mobile = mobile,
                    Email = email,
                };
            }

            // Reached for nodes that fail the active check. No partially filled Employee is ever
            // returned.
            return null;
        }
    }
}
