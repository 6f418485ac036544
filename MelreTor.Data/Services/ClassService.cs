/*
 * Creates and modifies QuickBooks Desktop classes and looks them up by ListID or full name. Create
 * and Update each build a qbXML request and send it through the given connection context, or else
 * through QuickBooksService. They turn an error reply into an exception and return the ListID from
 * the reply. Update needs the class's current EditSequence first, so it calls the lookup methods
 * before it builds ClassMod. Each lookup sends a ClassQueryRq with one filter and reads one field
 * from the first result.
 */
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services;

public class ClassService
{
    public static string? Create(Class classObj)
    {
        // With no context, the request goes through QuickBooksService's default path.
        return Create(classObj, null);
    }

    public static string? Create(Class classObj, QBConnectionContext context)
    {
        string requestXml = BuildClassAddRqXML(classObj);
        // With no context, or when the context returns null, the request goes through
        // QuickBooksService instead.
        string responseString = context?.ProcessRequest(requestXml)
            ?? QuickBooksService.GetQuickBooksResponseString(requestXml);

        // An "Error:" reply is thrown whole before parsing; a reply starting with '<' is parsed;
        // any other text returns null.
        if (responseString.StartsWith("Error:"))
        {
            throw new Exception("Error creating class: " + responseString);
        }

        if (responseString.StartsWith('<'))
        {
            string[] values = QuickBooksService.ProcessQBDResponse(responseString, "ClassAddRs");
            // A second field of "Error" throws with only the third field as the message, unlike
            // the "Error:" case above.
            if (values[1].Equals("Error"))
            {
                throw new Exception(values[2]);
            }

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseString);
            // The new class's ListID is read from the first child of ClassAddRs.
            return QuickBooksService.GetNodeText(xmlDoc.GetElementsByTagName("ClassAddRs")[0].FirstChild, "ListID");
        }
        return null;
    }

    public static string? Update(Class classObj)
    {
        return Update(classObj, null);
    }

    /// <summary>
    /// Needs a ListID or a Name. The EditSequence is looked up by ListID first and by FullName only
    /// when that gives null, so a stale ListID still finds the class by name; the class then takes
    /// the ListID QuickBooks holds under that name, as ClassMod names the class by ListID.
    /// </summary>
    public static string? Update(Class classObj, QBConnectionContext context)
    {
        // The check looks at ClassName, not ClassFullName, so a class known only by its full name
        // is rejected here.
        if (string.IsNullOrEmpty(classObj.ClassQbdlistID) && string.IsNullOrEmpty(classObj.ClassName))
        {
            throw new Exception("Cannot update class without ListID or Name");
        }

        string? editSequence;
        // A null ListID skips the query and returns null, which sends the lookup straight to the
        // name.
        editSequence = GetEditSequenceByListID(classObj.ClassQbdlistID, context);
        if (editSequence == null)
        {
            // ClassFullName is tried before ClassName when both are set.
            editSequence = GetEditSequenceByName(classObj.ClassFullName ?? classObj.ClassName, context);
            // A second query fetches the ListID under the same name; if it finds none, the old
            // ListID stays.
            classObj.ClassQbdlistID = FindListIDByName(classObj.ClassFullName ?? classObj.ClassName, context) ?? classObj.ClassQbdlistID;
        }
        // An empty value counts as not found just as null does, so the call fails before any
        // ClassMod is sent.
        if (string.IsNullOrEmpty(editSequence))
        {
            throw new Exception($"Could not retrieve EditSequence for class: {classObj.ClassQbdlistID} / {classObj.ClassName} ");
        }

        string requestXml = BuildClassModRqXML(classObj, editSequence);
        // Routed the same way as in Create: through the context first, then through
        // QuickBooksService if that gives null.
        string responseString = context?.ProcessRequest(requestXml)
            ?? QuickBooksService.GetQuickBooksResponseString(requestXml);

        if (responseString.StartsWith("Error:"))
        {
            throw new Exception("Error updating class: " + responseString);
        }

        if (responseString.StartsWith('<'))
        {
            string[] values = QuickBooksService.ProcessQBDResponse(responseString, "ClassModRs");
            if (values[1].Equals("Error"))
            {
                throw new Exception(values[2]);
            }

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(responseString);
            // Returns the ListID of the modified class from the first child of ClassModRs.
            return QuickBooksService.GetNodeText(xmlDoc.GetElementsByTagName("ClassModRs")[0].FirstChild, "ListID");
        }
        return null;
    }

    /// <summary>
    /// A null ID returns null without a query, and an unreachable QuickBooks throws. A non-zero
    /// status returns null, which Update takes as its cue to try the name.
    /// </summary>
    public static string? GetEditSequenceByListID(string listID, QBConnectionContext? context = null)
    {
        if (listID == null)
        {
            return null;
        }

        // Here the context goes to QuickBooksService, not to ProcessRequest as in Create and
        // Update.
        string responseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("ClassQueryRq", "ListID", listID), context);
        string[] values = QuickBooksService.ProcessQBDResponse(responseString, "ClassQueryRs")
            ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
        if (!values[0].Equals("0"))
        {
            return null;
        }

        var xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(responseString);
        return QuickBooksService.GetNodeText(xmlDoc.GetElementsByTagName("ClassQueryRs")[0].FirstChild, "EditSequence");
    }
    /// <summary>
    /// Works like the ListID lookup but filters on FullName, so the name must match the class's
    /// FullName.
    /// </summary>
    public static string? GetEditSequenceByName(string name, QBConnectionContext? context = null)
    {
        if (name == null)
        {
            return null;
        }

        string responseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("ClassQueryRq", "FullName", name), context);
        string[] values = QuickBooksService.ProcessQBDResponse(responseString, "ClassQueryRs")
            ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
        if (!values[0].Equals("0"))
        {
            return null;
        }

        var xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(responseString);
        return QuickBooksService.GetNodeText(xmlDoc.GetElementsByTagName("ClassQueryRs")[0].FirstChild, "EditSequence");
    }

    /// <summary>
    /// Queries by FullName for the ListID; a null name returns null without a query.
    /// </summary>
    public static string? FindListIDByName(string name, QBConnectionContext? context = null)
    {
        if (name == null)
        {
            return null;
        }

        string responseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("ClassQueryRq", "FullName", name), context);
        // Throws when there is no reply; a non-zero status returns null.
        string[] values = QuickBooksService.ProcessQBDResponse(responseString, "ClassQueryRs")
            ?? throw new Exception("No response from QuickBooks. Please ensure QuickBooks is running.");
        if (!values[0].Equals("0"))
        {
            return null;
        }

        var xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(responseString);
        return QuickBooksService.GetNodeText(xmlDoc.GetElementsByTagName("ClassQueryRs")[0].FirstChild, "ListID");
    }

    /// <summary>
    /// Builds a ClassAddRq that carries only the Name; an empty ClassName leaves ClassAdd without
    /// one.
    /// </summary>
    private static string BuildClassAddRqXML(Class classObj)
    {
        var doc = new XmlDocument();
        var qbxml = QuickBooksService.BuildRequestEnvelope(doc, Constants.QBXML_VERSION);
        qbxml.SetAttribute("onError", "stopOnError");
        var classAddRq = doc.CreateElement("ClassAddRq");
        qbxml.AppendChild(classAddRq);
        var classAdd = doc.CreateElement("ClassAdd");
        classAddRq.AppendChild(classAdd);
        if (!string.IsNullOrEmpty(classObj.ClassName))
        {
            classAdd.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Name", classObj.ClassName));
        }

        classAddRq.SetAttribute("requestID", "99");
        return doc.OuterXml;
    }

    private static string BuildClassModRqXML(Class classObj, string editSequence)
    {
        var doc = new XmlDocument();
        var qbxml = QuickBooksService.BuildRequestEnvelope(doc, Constants.QBXML_VERSION);
        qbxml.SetAttribute("onError", "stopOnError");
        var classModRq = doc.CreateElement("ClassModRq");
        qbxml.AppendChild(classModRq);
        var classMod = doc.CreateElement("ClassMod");
        classModRq.AppendChild(classMod);
        // ListID is left out only when it is null; an empty string is still sent.
        if (classObj.ClassQbdlistID != null)
        {
            classMod.AppendChild(QuickBooksService.MakeSimpleElem(doc, "ListID", classObj.ClassQbdlistID));
        }

        // EditSequence must be the value QuickBooks last returned for the class, or QuickBooks
        // rejects the modify.
        classMod.AppendChild(QuickBooksService.MakeSimpleElem(doc, "EditSequence", editSequence));
        // As in ClassAdd, an empty name leaves Name out, so the class keeps its own.
        if (!string.IsNullOrEmpty(classObj.ClassName))
        {
            classMod.AppendChild(QuickBooksService.MakeSimpleElem(doc, "Name", classObj.ClassName));
        }

        // Uses requestID "99", the same as ClassAdd.
        classModRq.SetAttribute("requestID", "99");
        return doc.OuterXml;
    }
}
