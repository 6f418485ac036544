// Stand-in for QuickBooks Desktop itself: the one open company of this process, shared by every
// connection and session of the request processor. It starts from DefaultCompany.xml, keeps what
// is added to it in memory and answers each qbXML request from what it holds.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Interop.QBXMLRP2Lib
{
    internal static class Company
    {
        private static readonly string[] ListTypes =
        {
            "Account", "Class", "Customer", "CustomerType", "DateDrivenTerms", "Employee", "ItemDiscount", "ItemGroup",
            "ItemInventory", "ItemNonInventory", "ItemOtherCharge", "ItemSalesTax",
            "ItemSalesTaxGroup", "ItemService", "JobType", "PaymentMethod", "PriceLevel", "StandardTerms",
            "UnitOfMeasureSet", "Vendor",
        };
        private static readonly string[] TxnTypes = { "Bill", "Estimate", "Invoice", "ItemReceipt", "PurchaseOrder", "ReceivePayment" };
        private const string NoMatch = "A query request did not find a matching object in QuickBooks";

        private static readonly object Sync = new();
        // Every list and transaction record, each an XxxRet element, in the order they were added.
        private static readonly List<XElement> Records = new();
        // The records an iterator has still to hand out, by iteratorID.
        private static readonly Dictionary<string, List<XElement>> Iterators = new();
        private static readonly long Start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private static long _counter = Start;
        private static readonly XElement Preferences;

        static Company()
        {
            using var stream = typeof(Company).Assembly.GetManifestResourceStream("DefaultCompany.xml")!;
            var file = XElement.Load(stream);
            Preferences = file.Element("PreferencesRet")!;
            foreach (var ret in file.Elements().Where(e => e != Preferences))
            {
                Add(ret.Name.LocalName[..^3], ret);
            }
        }

        /// <summary>
        /// Answers a QBXML/QBXMLMsgsRq with one XxxRs per XxxRq; with onError="stopOnError" the
        /// requests after the first that fails are not answered. A request that is not qbXML throws.
        /// </summary>
        public static string Process(string request)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Parse(request);
            }
            catch (Exception ex)
            {
                throw new COMException("The request is not well-formed XML: " + ex.Message);
            }

            var version = doc.Nodes().OfType<XProcessingInstruction>().FirstOrDefault(p => p.Target == "qbxml")?.Data
                ?? throw new COMException("The request has no qbxml processing instruction giving its version.");
            var msgs = doc.Root?.Name == "QBXML" ? doc.Root.Element("QBXMLMsgsRq") : null;
            if (msgs == null) throw new COMException("The request has no QBXML/QBXMLMsgsRq element.");
            bool stopOnError = (string?)msgs.Attribute("onError") == "stopOnError";

            var answers = new XElement("QBXMLMsgsRs");
            lock (Sync)
            {
                foreach (var rq in msgs.Elements())
                {
                    var rs = Answer(rq);
                    answers.Add(rs);
                    if (stopOnError && (string?)rs.Attribute("statusSeverity") == "Error") break;
                }
            }

            return "<?xml version=\"1.0\" ?><?qbxml " + version + "?>" + new XElement("QBXML", answers).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Answer(XElement rq)
        {
            string name = rq.Name.LocalName;
            var rs = new XElement(name.EndsWith("Rq") ? name[..^2] + "Rs" : name + "Rs", rq.Attribute("requestID"));
            string code = "0", severity = "Info", message = "Status OK";
            try
            {
                if (name == "PreferencesQueryRq") rs.Add(new XElement(Preferences));
                else if (name == "TxnDelRq") Delete(rq, rs);
                else if (name == "TxnDisplayModRq") FindTxn(rq, "TxnDisplayModType");
                else if (name.EndsWith("QueryRq") && (name[..^7] is "Item" or "Terms" || IsKnown(name[..^7]))) Query(name[..^7], rq, rs);
                else if (name.EndsWith("AddRq") && IsKnown(name[..^5])) rs.Add(new XElement(Add(name[..^5], Payload(rq))));
                else if (name.EndsWith("ModRq") && IsKnown(name[..^5])) rs.Add(new XElement(Mod(name[..^5], Payload(rq))));
                else throw new QbError("3000", $"The request {name} is not handled by this QuickBooks stand-in.");
            }
            catch (QbError e)
            {
                (code, severity, message) = (e.Code, e.Code == "1" ? "Info" : "Error", e.Message);
            }

            rs.Add(new XAttribute("statusCode", code), new XAttribute("statusSeverity", severity), new XAttribute("statusMessage", message));
            return rs;
        }

        private static XElement Payload(XElement rq)
        {
            string name = rq.Name.LocalName[..^2];
            return rq.Element(name) ?? throw new QbError("3000", $"{rq.Name} has no {name} element.");
        }

        private static bool IsKnown(string type) => ListTypes.Contains(type) || TxnTypes.Contains(type);

        // Item queries cover every Item* list, and terms queries both kinds of terms; names are
        // unique across such a family too.
        private static string Family(string type) => type.StartsWith("Item") ? "Item" : type.EndsWith("Terms") ? "Terms" : type;

        private static bool InFamily(XElement record, string family) => family switch
        {
            "Item" => record.Name.LocalName.StartsWith("Item") && record.Element("ListID") != null,
            "Terms" => record.Name.LocalName is "StandardTermsRet" or "DateDrivenTermsRet",
            _ => record.Name.LocalName == family + "Ret",
        };

        private static string NewId() => $"{++_counter:X}-{Start}";

        private static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

        /// <summary>Keeps the children of an XxxAdd as a new XxxRet and returns it.</summary>
        private static XElement Add(string type, XElement add)
        {
            bool isTxn = TxnTypes.Contains(type);
            string now = Now();
            var ret = new XElement(type + "Ret",
                new XElement(isTxn ? "TxnID" : "ListID", NewId()),
                new XElement("TimeCreated", now),
                new XElement("TimeModified", now),
                new XElement("EditSequence", ++_counter),
                add.Elements().Select(Convert));
            if (!isTxn) Name(ret, type);
            if (type == "PriceLevel")
            {
                // A price level is kept with its type, and its per-item prices as their Ret.
                foreach (var line in ret.Elements("PriceLevelPerItem")) line.Name = "PriceLevelPerItemRet";
                ret.Add(new XElement("PriceLevelType", ret.Element("PriceLevelFixedPercentage") != null ? "FixedPercentage" : "PerItem"));
            }

            // An invoice's lines take their inventory items' stock on hand; a bill's or item
            // receipt's item lines bring it in.
            int sign = type == "Invoice" ? -1 : type is "Bill" or "ItemReceipt" ? 1 : 0;
            foreach (var line in sign == 0 ? [] : ret.Descendants(type == "Invoice" ? "InvoiceLineRet" : "ItemLineRet"))
            {
                var item = line.Element("ItemRef") is { } itemRef ? Find(itemRef, "Item") : null;
                if (item?.Name.LocalName != "ItemInventoryRet" || line.Element("Quantity") == null) continue;
                item.SetElementValue("QuantityOnHand", ((decimal?)item.Element("QuantityOnHand") ?? 0) + sign * (decimal)line.Element("Quantity")!);
            }

            Records.Add(ret);
            return ret;
        }

        /// <summary>
        /// Turns a sent element into the one kept: XxxAdd children become XxxRet (lines get a new
        /// TxnLineID), IsActive becomes "true"/"false" and references get their missing ListID or
        /// FullName.
        /// </summary>
        private static XElement Convert(XElement sent)
        {
            string name = sent.Name.LocalName;
            var kept = new XElement(name.EndsWith("Add") ? name[..^3] + "Ret" : name);
            if (name.EndsWith("LineAdd") || name.EndsWith("LineGroupAdd")) kept.Add(new XElement("TxnLineID", NewId()));
            kept.Add(sent.HasElements ? sent.Elements().Select(Convert) : (object)sent.Value);
            if (name == "IsActive") kept.Value = sent.Value is "1" || sent.Value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "true" : "false";
            if (name.EndsWith("Ref") && name != "ParentRef")
            {
                var family = name.EndsWith("AccountRef") ? "Account" : name.EndsWith("VendorRef") ? "Vendor" : name.StartsWith("Item") ? "Item" : name[..^3];
                Complete(kept, Find(kept, family));
            }

            return kept;
        }

        // A reference names its record by ListID, or else by FullName.
        private static XElement? Find(XElement reference, string family)
        {
            var listId = (string?)reference.Element("ListID");
            var fullName = (string?)reference.Element("FullName");
            return Records.FirstOrDefault(r => InFamily(r, family) && (listId != null
                ? (string?)r.Element("ListID") == listId
                : fullName != null && string.Equals((string?)r.Element("FullName"), fullName, StringComparison.OrdinalIgnoreCase)));
        }

        private static void Complete(XElement reference, XElement? record)
        {
            if (record == null) return;
            if (reference.Element("ListID") == null) reference.AddFirst(new XElement("ListID", (string?)record.Element("ListID")));
            if (reference.Element("FullName") == null) reference.Add(new XElement("FullName", (string?)record.Element("FullName")));
        }

        /// <summary>
        /// Gives a list record its FullName (the parent's FullName + ":" + Name under a ParentRef)
        /// and Sublevel, and IsActive "true" when none was sent. A FullName another record of the
        /// same list has answers 3100.
        /// </summary>
        private static void Name(XElement record, string type)
        {
            var name = (string?)record.Element("Name");
            if (string.IsNullOrEmpty(name)) throw new QbError("3000", $"The {type} has no Name.");
            var parentRef = record.Element("ParentRef");
            XElement? parent = null;
            if (parentRef != null)
            {
                parent = Find(parentRef, Family(type)) ?? throw new QbError("3000", $"The ParentRef of {type} \"{name}\" names no record.");
                Complete(parentRef, parent);
            }

            string fullName = parent == null ? name : parent.Element("FullName")!.Value + ":" + name;
            var listId = (string?)record.Element("ListID");
            if (Records.Any(r => InFamily(r, Family(type)) && (string?)r.Element("ListID") != listId
                && string.Equals((string?)r.Element("FullName"), fullName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new QbError("3100", $"The name \"{fullName}\" of the list element is already in use.");
            }

            record.Elements("FullName").Remove();
            record.Elements("Sublevel").Remove();
            record.Element("Name")!.AddAfterSelf(new XElement("FullName", fullName),
                new XElement("Sublevel", parent == null ? 0 : (int)parent.Element("Sublevel")! + 1));
            if (record.Element("IsActive") == null) record.Element("Sublevel")!.AddAfterSelf(new XElement("IsActive", "true"));
        }

        /// <summary>
        /// Applies an XxxMod to the record its ListID or TxnID names, if its EditSequence is the
        /// current one (else 3200); the record is changed only when the whole mod succeeds.
        /// </summary>
        private static XElement Mod(string type, XElement mod)
        {
            bool isTxn = TxnTypes.Contains(type);
            string idName = isTxn ? "TxnID" : "ListID";
            var id = (string?)mod.Element(idName);
            int index = Records.FindIndex(r => r.Name.LocalName == type + "Ret" && (string?)r.Element(idName) == id);
            if (index < 0) throw new QbError("3000", $"There is no {type} with {idName} \"{id}\".");

            var record = new XElement(Records[index]);
            var editSequence = (string?)mod.Element("EditSequence");
            if (editSequence != (string?)record.Element("EditSequence"))
            {
                throw new QbError("3200", $"This {(isTxn ? "transaction" : "list")} has been modified by another user: the EditSequence \"{editSequence}\" is out of date.");
            }

            Apply(record, mod);
            if (!isTxn) Name(record, type);
            record.SetElementValue("TimeModified", Now());
            record.SetElementValue("EditSequence", ++_counter);
            Records[index] = record;
            return record;
        }

        /// <summary>
        /// Line mods (…LineMod, …LineGroupMod) change the line their TxnLineID names, or add one
        /// for "-1"; other …Mod aggregates change the element of that name without "Mod"; any other
        /// element replaces the elements of its name.
        /// </summary>
        private static void Apply(XElement target, XElement mod)
        {
            foreach (var sent in mod.Elements().GroupBy(e => e.Name.LocalName))
            {
                string name = sent.Key;
                if (name is "ListID" or "TxnID" or "EditSequence" or "TxnLineID") continue;
                if (name.EndsWith("LineMod") || name.EndsWith("LineGroupMod"))
                {
                    string lineName = name[..^3] + "Ret";
                    foreach (var lineMod in sent)
                    {
                        var lineId = (string?)lineMod.Element("TxnLineID");
                        var line = target.Elements(lineName).FirstOrDefault(l => (string?)l.Element("TxnLineID") == lineId);
                        if (line == null && lineId != "-1") throw new QbError("3000", $"There is no {lineName} with TxnLineID \"{lineId}\".");
                        if (line == null) target.Add(line = new XElement(lineName, new XElement("TxnLineID", NewId())));
                        Apply(line, lineMod);
                    }
                }
                else if (name.EndsWith("Mod"))
                {
                    foreach (var aggregateMod in sent)
                    {
                        var aggregate = target.Element(name[..^3]);
                        if (aggregate == null) target.Add(aggregate = new XElement(name[..^3]));
                        Apply(aggregate, aggregateMod);
                    }
                }
                else
                {
                    var old = target.Elements(name).ToList();
                    var kept = sent.Select(Convert).ToList();
                    if (old.Count == 0) target.Add(kept);
                    else old[0].AddBeforeSelf(kept);
                    old.Remove();
                }
            }
        }

        /// <summary>
        /// Answers the records of the type that pass every filter sent. With iterator="Start" the
        /// rest beyond MaxReturned is kept for the iterator="Continue" requests that name its
        /// iteratorID. Transaction lines come only with IncludeLineItems, and only the elements
        /// named by IncludeRetElement when any are.
        /// </summary>
        private static void Query(string type, XElement rq, XElement rs)
        {
            var iterator = (string?)rq.Attribute("iterator");
            var iteratorId = iterator == "Continue" ? (string?)rq.Attribute("iteratorID") ?? "" : "{" + Guid.NewGuid() + "}";
            List<XElement>? found;
            if (iterator != "Continue") found = Records.Where(r => InFamily(r, type)).ToList();
            else if (!Iterators.TryGetValue(iteratorId, out found)) throw new QbError("3000", $"The iteratorID \"{iteratorId}\" names no open iterator.");

            foreach (var filter in rq.Elements().GroupBy(e => e.Name.LocalName))
            {
                var values = filter.Select(e => e.Value).ToList();
                switch (filter.Key)
                {
                    case "ListID":
                    case "TxnID":
                    case "AccountType":
                    case "PaymentMethodType":
                        found = found.Where(r => r.Element(filter.Key) is { } value && values.Contains(value.Value)).ToList();
                        break;
                    case "FullName":
                        found = found.Where(r => values.Contains((string?)r.Element("FullName"), StringComparer.OrdinalIgnoreCase)).ToList();
                        break;
                    case "ActiveStatus":
                        if (values[0] != "All") found = found.Where(r => ((string?)r.Element("IsActive") != "false") == (values[0] == "ActiveOnly")).ToList();
                        break;
                    case "FromModifiedDate":
                        if (!DateTime.TryParse(values[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var from))
                        {
                            throw new QbError("3000", $"FromModifiedDate \"{values[0]}\" is not a date.");
                        }

                        found = found.Where(r => DateTime.Parse(r.Element("TimeModified")!.Value, CultureInfo.InvariantCulture) >= from).ToList();
                        break;
                    case "MaxReturned":
                    case "IncludeLineItems":
                    case "IncludeRetElement":
                        break;
                    default:
                        throw new QbError("3000", $"The filter {filter.Key} of {rq.Name} is not handled by this QuickBooks stand-in.");
                }
            }

            // A list query that names no record and no ActiveStatus answers the active records only.
            if (ListTypes.Contains(type) || type is "Item" or "Terms")
            {
                if (!rq.Elements().Any(e => e.Name.LocalName is "ListID" or "FullName" or "ActiveStatus"))
                {
                    found = found.Where(r => (string?)r.Element("IsActive") != "false").ToList();
                }
            }

            var page = found.Take(int.TryParse((string?)rq.Element("MaxReturned"), out var max) ? max : int.MaxValue).ToList();
            if (iterator != null)
            {
                var rest = found.Skip(page.Count).ToList();
                if (rest.Count > 0) Iterators[iteratorId] = rest;
                else Iterators.Remove(iteratorId);
                rs.Add(new XAttribute("iteratorRemainingCount", rest.Count), new XAttribute("iteratorID", iteratorId));
            }

            if (page.Count == 0) throw new QbError("1", NoMatch);
            bool lines = (string?)rq.Element("IncludeLineItems") is "true" or "1";
            var only = rq.Elements("IncludeRetElement").Select(e => e.Value).ToList();
            foreach (var record in page)
            {
                var copy = new XElement(record);
                if (!lines) copy.Elements().Where(e => e.Name.LocalName.EndsWith("LineRet") || e.Name.LocalName.EndsWith("LineGroupRet")).Remove();
                if (only.Count > 0) copy.Elements().Where(e => !only.Contains(e.Name.LocalName)).Remove();
                rs.Add(copy);
            }
        }

        private static XElement FindTxn(XElement rq, string typeElement)
        {
            var type = (string?)rq.Element(typeElement);
            var txnId = (string?)rq.Element("TxnID");
            return Records.FirstOrDefault(r => r.Name.LocalName == type + "Ret" && (string?)r.Element("TxnID") == txnId)
                ?? throw new QbError("3000", $"There is no {type} with TxnID \"{txnId}\".");
        }

        private static void Delete(XElement rq, XElement rs)
        {
            Records.Remove(FindTxn(rq, "TxnDelType"));
            rs.Add(rq.Element("TxnDelType"), rq.Element("TxnID"), new XElement("TimeDeleted", Now()));
        }

        /// <summary>A request that fails: its statusCode and statusMessage.</summary>
        private sealed class QbError(string code, string message) : Exception(message)
        {
            public string Code { get; } = code;
        }
    }
}
