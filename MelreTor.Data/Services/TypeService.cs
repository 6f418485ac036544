/*
 * Reads and creates QuickBooks customer types and job types by building qbXML request strings,
 * sending them through GetQuickBooksResponseString and parsing the replies with XmlDocument. The
 * two query methods walk the children of the matching QueryRs element and keep whatever ParseNode
 * returns that is non-null. The two create methods pair with private builders, which wrap a single
 * AddRq in the envelope from BuildRequestEnvelope. They then read the new ListID from the first
 * child of the AddRs element in the reply. No state is shared between calls; each method builds
 * its own document.
 */
using MelreTor.Data.Classes;
using System;
using System.Collections.Generic;
using System.Xml;
using static MelreTor.Data.Services.QuickBooksService;

namespace MelreTor.Data.Services
{
    public class TypeService
    {
        //Search QB for CustomerTypes and put in list
        public static List<CustomerType> GetCustomerTypes()
        {
            List<CustomerType> CustomerTypes = new List<CustomerType>();
            String responseString = GetQuickBooksResponseString(GetQuickBooksQueryXmlString("CustomerTypeQueryRq"));
            // A reply starting with "Error:" becomes an exception before any XML parsing, and an
            // empty reply returns null rather than an empty list.
            if (responseString.StartsWith("Error:"))
            {
                throw new Exception("Error getting customer types");
            }
            if (String.IsNullOrEmpty(responseString))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(responseString);
            // Only the first CustomerTypeQueryRs element is read, and each of its children is
            // offered to CustomerType.ParseNode.
            XmlNodeList nodes = doc.GetElementsByTagName("CustomerTypeQueryRs").Item(0).ChildNodes;
            foreach (XmlNode node in nodes)
            {
                CustomerType cType = CustomerType.ParseNode(node);
                // Null results are skipped, so the list holds only parsed types and may be empty.
                if (cType == null)
                {
                    continue;
                }
                CustomerTypes.Add(cType);
            }
            return CustomerTypes;
        }

        //Search QB for JobTypes and put in list
        public static List<JobType> GetJobTypes()
        {
            List<JobType> JobTypes = new List<JobType>();
            String responseString = GetQuickBooksResponseString(GetQuickBooksQueryXmlString("JobTypeQueryRq"));
            if (responseString.StartsWith("Error:"))
            {
                throw new Exception("Error getting job types");
            }
            if (String.IsNullOrEmpty(responseString))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(responseString);
            // Same flow as GetCustomerTypes, reading the children of the first JobTypeQueryRs
            // element.
            XmlNodeList nodes = doc.GetElementsByTagName("JobTypeQueryRs").Item(0).ChildNodes;
            foreach (XmlNode node in nodes)
            {
                JobType jobType = JobType.ParseNode(node);
                if (jobType == null)
                {
                    continue;
                }
                JobTypes.Add(jobType);
            }
            return JobTypes;
        }

        //Adding new customertype
        public static string CreateCustomerType(CustomerType customerTypeObj)
        {
            string response;
            string rqXML = BuildCustomerTypeAddRqXML(customerTypeObj);
            response = GetQuickBooksResponseString(rqXML);

            // The checks run in order: an "Error:" prefix throws with the raw reply, a reply
            // starting with '<' is parsed, and anything else falls through to return null.
            if (response.StartsWith("Error:"))
            {
                throw new Exception("Error creating customer type: " + response);
            }
            else
            {
                if (response.StartsWith('<'))
                {
                    string[] parseResults = ProcessQBDResponse(response, "CustomerTypeAddRs");
                    // The result of ProcessQBDResponse is read by position: index 1 equal to
                    // "Error" throws, with index 2 as the whole exception message.
                    if (parseResults[1].Equals("Error"))
                    {
                        throw new Exception(parseResults[2]);
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(response);
                        // The new ListID is read from the first child node of the first
                        // CustomerTypeAddRs element in the reply.
                        return GetNodeText(doc.GetElementsByTagName("CustomerTypeAddRs")[0].FirstChild, "ListID");
                    }
                }
            }

            return null;
        }//CreateCustomerType

        private static string BuildCustomerTypeAddRqXML(CustomerType customerTypeObj)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement el_outer;
            XmlElement el_add;

            el_outer = BuildRequestEnvelope(doc, Constants.QBXML_VERSION);
            // stopOnError is set on the envelope element from BuildRequestEnvelope before the add
            // request is appended beneath it.
            el_outer.SetAttribute("onError", "stopOnError");

            // Build the Add
            XmlElement el_addRq = (XmlElement)el_outer.AppendChild(doc.CreateElement("CustomerTypeAddRq"));
            el_add = (XmlElement)el_addRq.AppendChild(doc.CreateElement("CustomerTypeAdd"));

            // A null or empty Type produces a CustomerTypeAdd with no Name child.
            if (!String.IsNullOrEmpty(customerTypeObj.Type))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "Name", customerTypeObj.Type));
            }

            // The requestID is a fixed literal, the same in every request builder in this file and
            // in VendorService.
            el_addRq.SetAttribute("requestID", "99");

            return doc.OuterXml;
        }

        //Adding new jobtype
        public static string CreateJobType(JobType jobTypeObj)
        {
            string response;
            string rqXML = BuildJobTypeAddRqXML(jobTypeObj);
            response = GetQuickBooksResponseString(rqXML);

            if (response.StartsWith("Error:"))
            {
                throw new Exception("Error creating job type: " + response);
            }
            else
            {
                // Mirrors CreateCustomerType using JobTypeAddRs. A reply that starts with neither
                // "Error:" nor '<' returns null.
                if (response.StartsWith('<'))
                {
                    string[] parseResults = ProcessQBDResponse(response, "JobTypeAddRs");
                    if (parseResults[1].Equals("Error"))
                    {
                        throw new Exception(parseResults[2]);
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(response);
                        return GetNodeText(doc.GetElementsByTagName("JobTypeAddRs")[0].FirstChild, "ListID");
                    }
                }
            }

            return null;
        }//CreateJobType

        private static string BuildJobTypeAddRqXML(JobType jobTypeObj)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement el_outer;
            XmlElement el_add;

            el_outer = BuildRequestEnvelope(doc, Constants.QBXML_VERSION);
            el_outer.SetAttribute("onError", "stopOnError");

            // Build the Add
            XmlElement el_addRq = (XmlElement)el_outer.AppendChild(doc.CreateElement("JobTypeAddRq"));
            el_add = (XmlElement)el_addRq.AppendChild(doc.CreateElement("JobTypeAdd"));

            // Uses JobType.Name where the customer builder uses CustomerType.Type; an empty name
            // leaves out the Name element.
            if (!String.IsNullOrEmpty(jobTypeObj.Name))
            {
                el_add.AppendChild(MakeSimpleElem(doc, "Name", jobTypeObj.Name));
            }

            el_addRq.SetAttribute("requestID", "99");

            return doc.OuterXml;
        }
    }
}
