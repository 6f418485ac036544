/*
 * Queries QuickBooks Desktop for accounts by type and maps the replies into small records.
 * GetAccountsByTypes builds a full qbXML AccountQueryRq, sends it through QuickBooksService,
 * checks the status code from ProcessQBDResponse, and reads every AccountRet. GetARAccounts and
 * GetAssetAccounts are thin wrappers over it. GetFirstIncomeAccountId uses the one-filter query
 * helper instead and reads only the first result. A missing reply or a non-zero status yields null
 * or an empty list rather than an exception.
 */
using System.Xml;
using MelreTor.Data.Classes;

namespace MelreTor.Data.Services;

public static class AccountService
{
    /// <summary>
    /// Holds the four AccountRet child values that GetAccountsByTypes copies out; Type carries the
    /// AccountType text.
    /// </summary>
    public class Account
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Type { get; set; }
        public string ListID { get; set; }
    }

    /// <summary>
    /// Returns null when there is no response or its status is not "0"; otherwise the ListID of the first returned
    /// account, so the pick depends on QuickBooks' result order.
    /// </summary>
    public static string GetFirstIncomeAccountId()
    {
        string? quickBooksResponseString = QuickBooksService.GetQuickBooksResponseString(QuickBooksService.GetQuickBooksQueryXmlString("AccountQueryRq", "AccountType", "Income"));

        // A null parse result makes the whole expression null, which also fails the "0" test, so a
        // missing reply and an error status both return null.
        if (QuickBooksService.ProcessQBDResponse(quickBooksResponseString, "AccountQueryRs")?[0] != "0")
        {
            return null;
        }

        XmlDocument xmlDoc = new();
        xmlDoc.LoadXml(quickBooksResponseString);

        return QuickBooksService.GetNodeText(xmlDoc.GetElementsByTagName("AccountQueryRs")[0].FirstChild, "ListID");
    }

    /// <summary>
    /// Maps each AccountsReceivable account to an ARAccount, with FullName going to Araccount and
    /// ListID to AraccountQbdlistID; a failed query gives an empty list rather than null.
    /// </summary>
    public static List<ARAccount>? GetARAccounts()
    {
        var accountTypes = new List<string> { "AccountsReceivable" };
        var accounts = GetAccountsByTypes(accountTypes);
        var result = new List<ARAccount>();
        foreach (var item in accounts)
        {
            result.Add(new ARAccount
            {
                Araccount = item.FullName,
                AraccountQbdlistID = item.ListID
            });
        }

        return result;
    }

    public static List<Account> GetAccountsByTypes(List<string> accountTypes)
    {
        var doc = new XmlDocument();
        var qbxml = QuickBooksService.BuildRequestEnvelope(doc, Constants.QBXML_VERSION);
        // stopOnError makes QuickBooks halt the request set at the first failing request.
        qbxml.SetAttribute("onError", "stopOnError");
        var accountQueryRq = doc.CreateElement("AccountQueryRq");
        qbxml.AppendChild(accountQueryRq);
        // Each type is appended as its own AccountType element, in list order; an empty list adds
        // none.
        foreach (var accountType in accountTypes)
        {
            accountQueryRq.AppendChild(QuickBooksService.MakeSimpleElem(doc, "AccountType", accountType));
        }

        accountQueryRq.SetAttribute("requestID", "1");

        var response = QuickBooksService.GetQuickBooksResponseString(doc.OuterXml);
        // Index 0 of the array from ProcessQBDResponse is the status code, and "0" marks success.
        var STATUS_INDEX = 0;
        var accountResponse = QuickBooksService.ProcessQBDResponse(response, "AccountQueryRs");
        // A null parse (no reply) and a non-zero status both yield an empty list.
        if (accountResponse == null || !accountResponse[STATUS_INDEX].Equals("0"))
        {
            return new List<Account>();
        }

        var results = new List<Account>();
        var respDoc = new XmlDocument();
        respDoc.LoadXml(response);
        // GetElementsByTagName searches the whole reply, so every AccountRet is read in document
        // order.
        foreach (XmlNode node in respDoc.GetElementsByTagName("AccountRet"))
        {
            results.Add(new Account
            {
                ListID = QuickBooksService.GetNodeText(node, "ListID"),
                Name = QuickBooksService.GetNodeText(node, "Name"),
                FullName = QuickBooksService.GetNodeText(node, "FullName"),
                Type = QuickBooksService.GetNodeText(node, "AccountType")
            });
        }

        return results;
    }

    /// <summary>
    /// Requests both asset types in one query; a failed query gives an empty list.
    /// </summary>
    public static List<Account>? GetAssetAccounts()
    {
        var accountTypes = new List<string> { "OtherCurrentAsset", "OtherAsset" };
        return GetAccountsByTypes(accountTypes);
    }
}
