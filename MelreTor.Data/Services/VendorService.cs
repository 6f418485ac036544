/*
 * Queries, creates and updates QuickBooks vendors through qbXML strings sent with
 * GetQuickBooksResponseString. The two lookups require the first element from ProcessQBDResponse
 * to be "0", then read one field from the first child of VendorQueryRs. Create and Update handle
 * replies the same way: a reply prefixed "Error:" throws, and a reply starting with '<' is checked
 * for an "Error" status and otherwise yields a ListID. Any other reply returns null. The add and
 * mod builders emit the same optional field layout; they differ in the request element names and
 * in the ListID and EditSequence that lead the mod.
 */
using MelreTor.Data.Classes;
using System;
using System.Xml;
using static MelreTor.Data.Services.QuickBooksService;

namespace MelreTor.Data.Services
{
    public static class VendorService
    {
        public static string GetFirstVendorListId()
        {
            // Limits the query to active vendors. The result is the ListID of the first vendor in
            // the reply, or null when the first parsed element is anything other than "0".
            string responseString = GetQuickBooksResponseString(GetQuickBooksQueryXmlString("VendorQueryRq", "ActiveStatus", "ActiveOnly"));
            string[] parsed = ProcessQBDResponse(responseString, "VendorQueryRs");
            if (!parsed[0].Equals("0"))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(responseString);
            // The raw string is parsed again because ProcessQBDResponse returns only a string
            // array, not a document.
            return GetNodeText(doc.GetElementsByTagName("VendorQueryRs")[0].FirstChild, "ListID");
        }

        public static string Create(Vendor vendor)
        {
            string response;
            string rqXML = BuildVendorAddRqXML(vendor);
            response = GetQuickBooksResponseString(rqXML);

            // The "Error:" prefix is checked first and thrown with the raw reply, so that text
            // never reaches LoadXml.
            if (response.StartsWith("Error:"))
            {
                throw new Exception("Error creating Vendor: " + response);
            }
            else
            {
                if (response.StartsWith('<'))
                {
                    string[] parseResults = ProcessQBDResponse(response, "VendorAddRs");
                    // Index 1 of the parsed array carries the status, and index 2 carries the
                    // message appended to the exception.
                    if (parseResults[1].Equals("Error"))
                    {
                        throw new Exception("Error creating Vendor: " + parseResults[2]);
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(response);
                        // The new vendor's ListID is read from the first child of the first
                        // VendorAddRs element in the reply.
                        return GetNodeText(doc.GetElementsByTagName("VendorAddRs")[0].FirstChild, "ListID");
                    }
                }
            }
            // Reached only when the reply starts with neither "Error:" nor '<', for example an
            // empty string.
            return null;
        }//Create

        public static string GetEditSequenceByListID(string listID)
        {
            // A null ListID returns null without sending any request.
            if (listID == null)
                return null;
            string responseString = GetQuickBooksResponseString(GetQuickBooksQueryXmlString("VendorQueryRq", "ListID", listID));
            // A null parse result throws with a message asking for QuickBooks to be running, while
            // a first element other than "0" returns null instead.
            string[] parsed = ProcessQBDResponse(responseString, "VendorQueryRs") ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
            if (!parsed[0].Equals("0"))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(responseString);
            // Returns the EditSequence text of the first child of VendorQueryRs; Update takes this
            // kind of string as editSequence and writes it into VendorMod.
            return GetNodeText(doc.GetElementsByTagName("VendorQueryRs")[0].FirstChild, "EditSequence");
        }

        /// <summary>
        /// Sends a VendorMod built from the vendor and the given editSequence. vendor.ListID
        /// identifies the record and is also named in both error messages.
        /// </summary>
        public static string Update(Vendor vendor, string editSequence)
        {
            string response;
            string rqXML = BuildVendorModRqXML(vendor, editSequence);
            response = GetQuickBooksResponseString(rqXML);

            if (response.StartsWith("Error:"))
            {
                // The vendor's ListID goes into the message so the failing record is named.
                throw new Exception("Error updating VendorID " + vendor.ListID + ": " + response);
            }
            else
            {
                if (response.StartsWith('<'))
                {
                    string[] parseResults = ProcessQBDResponse(response, "VendorModRs");
                    // Index 2 of the parsed array is appended after the ListID in the message.
                    if (parseResults[1].Equals("Error"))
                    {
                        throw new Exception("Error updating VendorID " + vendor.ListID + ": " + parseResults[2]);
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(response);
                        // Returns the ListID read from the reply's first VendorModRs child rather
                        // than vendor.ListID.
                        return GetNodeText(doc.GetElementsByTagName("VendorModRs")[0].FirstChild, "ListID");
                    }
                }
            }
            // As in Create, a reply starting with neither "Error:" nor '<' returns null.
            return null;
        }//Update

        private static string BuildVendorAddRqXML(Vendor vendor)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement el_outer;

            el_outer = BuildRequestEnvelope(doc, Constants.QBXML_VERSION);
            el_outer.SetAttribute("onError", "stopOnError");

            // Name is the only field appended without an emptiness check. Each later field is
            // skipped when null or empty, and the append order fixes the element order in the
            // request.
            XmlElement el_addRq = (XmlElement)el_outer.AppendChild(doc.CreateElement("VendorAddRq"));
            XmlElement el_add = (XmlElement)el_addRq.AppendChild(doc.CreateElement("VendorAdd"));

            // Build the Add
            el_add.AppendChild(MakeSimpleElem(doc, "Name", vendor.Name));

            if (!String.IsNullOrEmpty(vendor.CompanyName))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "CompanyName", vendor.CompanyName));
            }

            if (!String.IsNullOrEmpty(vendor.Salutation))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "Salutation", vendor.Salutation));
            }

            if (!String.IsNullOrEmpty(vendor.FirstName))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "FirstName", vendor.FirstName));
            }

            if (!String.IsNullOrEmpty(vendor.MiddleName))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "MiddleName", vendor.MiddleName));
            }

            if (!String.IsNullOrEmpty(vendor.LastName))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "LastName", vendor.LastName));
            }

            // VendorAddress is emitted only when Addr1 or City is non-empty. For example, a vendor
            // with only AddressState and AddressPostalCode set sends no address at all.
            if (!String.IsNullOrEmpty(vendor.AddressLine1) ||
                !String.IsNullOrEmpty(vendor.AddressCity))
            {
                XmlElement el_address = doc.CreateElement("VendorAddress");
                el_add.AppendChild(el_address);

                // Inside the block each line is still checked on its own, so City alone yields a
                // VendorAddress that holds only City.
                if (!String.IsNullOrEmpty(vendor.AddressLine1))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr1", vendor.AddressLine1));
                }

                if (!String.IsNullOrEmpty(vendor.AddressLine2))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr2", vendor.AddressLine2));
                }

                if (!String.IsNullOrEmpty(vendor.AddressLine3))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr3", vendor.AddressLine3));
                }

                if (!String.IsNullOrEmpty(vendor.AddressLine4))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr4", vendor.AddressLine4));
                }

                if (!String.IsNullOrEmpty(vendor.AddressLine5))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr5", vendor.AddressLine5));
                }

                if (!String.IsNullOrEmpty(vendor.AddressCity))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "City", vendor.AddressCity));
                }

                if (!String.IsNullOrEmpty(vendor.AddressState))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "State", vendor.AddressState));
                }

                if (!String.IsNullOrEmpty(vendor.AddressPostalCode))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "PostalCode", vendor.AddressPostalCode));
                }
            }

            if (!String.IsNullOrEmpty(vendor.Phone))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "Phone", vendor.Phone));
            }

            if (!String.IsNullOrEmpty(vendor.Fax))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "Fax", vendor.Fax));
            }

            if (!String.IsNullOrEmpty(vendor.Email))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "Email", vendor.Email));
            }

            if (!String.IsNullOrEmpty(vendor.Contact))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "Contact", vendor.Contact));
            }

            // TermsRef is sent as a nested element with the text in a FullName child, not as plain
            // text.
            if (!String.IsNullOrEmpty(vendor.TermsRef))
            {
                XmlElement el_terms = doc.CreateElement("TermsRef");
                el_add.AppendChild(el_terms);
                el_terms.AppendChild(MakeSimpleElem(doc, "FullName", vendor.TermsRef));
            }

            // requestID is set after the children are built; when an attribute is set does not
            // change OuterXml.
            el_addRq.SetAttribute("requestID", "99");

            return doc.OuterXml;
        }//BuildVendorAddRqXML


        /// <summary>
        /// Builds a VendorMod with ListID, EditSequence and Name added without checks, followed by
        /// the same optional layout as the add builder.
        /// </summary>
        private static string BuildVendorModRqXML(Vendor vendor, string editSequence)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement el_outer;

            el_outer = BuildRequestEnvelope(doc, Constants.QBXML_VERSION);
            el_outer.SetAttribute("onError", "stopOnError");

            XmlElement el_modRq = (XmlElement)el_outer.AppendChild(doc.CreateElement("VendorModRq"));
            XmlElement el_mod = (XmlElement)el_modRq.AppendChild(doc.CreateElement("VendorMod"));

            // Build the Mod

            el_mod.AppendChild(MakeSimpleElem(doc, "ListID", vendor.ListID));
            // These three are appended first and unconditionally, so they lead the VendorMod in
            // the serialized request.
            el_mod.AppendChild(MakeSimpleElem(doc, "EditSequence", editSequence));
            el_mod.AppendChild(MakeSimpleElem(doc, "Name", vendor.Name));

            // As in the add builder, null or empty fields are left out of the request entirely
            // rather than sent as empty elements.
            if (!String.IsNullOrEmpty(vendor.CompanyName))
            {
                el_mod.AppendChild(MakeSimpleElem(doc, "CompanyName", vendor.CompanyName));
            }

            if (!String.IsNullOrEmpty(vendor.Salutation))
            {
                el_mod.AppendChild(MakeSimpleElem(doc, "Salutation", vendor.Salutation));
            }

            if (!String.IsNullOrEmpty(vendor.FirstName))
            {
                el_mod.AppendChild(MakeSimpleElem(doc, "FirstName", vendor.FirstName));
            }

            if (!String.IsNullOrEmpty(vendor.MiddleName))
            {
                el_mod.AppendChild(MakeSimpleElem(doc, "MiddleName", vendor.MiddleName));
            }

            if (!String.IsNullOrEmpty(vendor.LastName))
            {
                el_mod.AppendChild(MakeSimpleElem(doc, "LastName", vendor.LastName));
            }

            // Same VendorAddress gate as the add builder: only a non-empty Addr1 or City causes
            // the address block to be sent.
            if (!String.IsNullOrEmpty(vendor.AddressLine1) ||
                !String.IsNullOrEmpty(vendor.AddressCity))
            {
                XmlElement el_address = doc.CreateElement("VendorAddress");
                el_mod.AppendChild(el_address);

                if (!String.IsNullOrEmpty(vendor.AddressLine1))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr1", vendor.AddressLine1));
                }

                if (!String.IsNullOrEmpty(vendor.AddressLine2))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr2", vendor.AddressLine2));
                }

                if (!String.IsNullOrEmpty(vendor.AddressLine3))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr3", vendor.AddressLine3));
                }

                if (!String.IsNullOrEmpty(vendor.AddressLine4))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr4", vendor.AddressLine4));
                }

                if (!String.IsNullOrEmpty(vendor.AddressLine5))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "Addr5", vendor.AddressLine5));
                }

                if (!String.IsNullOrEmpty(vendor.AddressCity))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "City", vendor.AddressCity));
                }

                if (!String.IsNullOrEmpty(vendor.AddressState))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "State", vendor.AddressState));
                }

                if (!String.IsNullOrEmpty(vendor.AddressPostalCode))
                {
                    el_address.AppendChild(MakeSimpleElem(doc, "PostalCode", vendor.AddressPostalCode));
                }
            }

            // The contact fields follow the address in the same order as in the add builder.
            if (!String.IsNullOrEmpty(vendor.Phone))
            {
                el_mod.AppendChild(MakeSimpleElem(doc, "Phone", vendor.Phone));
            }

            if (!String.IsNullOrEmpty(vendor.Fax))
            {
                el_mod.AppendChild(MakeSimpleElem(doc, "Fax", vendor.Fax));
            }

            if (!String.IsNullOrEmpty(vendor.Email))
            {
                el_mod.AppendChild(MakeSimpleElem(doc, "Email", vendor.Email));
            }

            if (!String.IsNullOrEmpty(vendor.Contact))
            {
                el_mod.AppendChild(MakeSimpleElem(doc, "Contact", vendor.Contact));
            }

            // TermsRef again nests its text under FullName.
            if (!String.IsNullOrEmpty(vendor.TermsRef))
            {
                XmlElement el_terms = doc.CreateElement("TermsRef");
                el_mod.AppendChild(el_terms);
                el_terms.AppendChild(MakeSimpleElem(doc, "FullName", vendor.TermsRef));
            }

            // Set on VendorModRq, matching its placement in the add builder.
            el_modRq.SetAttribute("requestID", "99");

            return doc.OuterXml;
        }//BuildVendorModRqXML

    }
}
