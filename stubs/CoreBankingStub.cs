// Stand-in for the bank's core banking SOAP service (the ATMBridge codeunit that
// src/ATMWebReference/Reference.cs calls). It is not the bank's service: it keeps cards,
// accounts, postings and charges from a data file in memory while it runs, and serves the ten
// operations the bridge calls as SOAP 1.1 document/literal on HttpListener.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Stubs
{
    public class CoreBankingStub
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Ns = "urn:microsoft-dynamics-schemas/codeunit/ATMBridge";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        class Card { public string Account, Name, Status, MayWithdraw; }
        class Account { public decimal Balance, Uncleared; }
        class Entry { public string Account, Trace, ReversalTrace, Reversed, Description; public decimal Amount; public DateTime Posted; }

        readonly Dictionary<string, Card> cards = new Dictionary<string, Card>();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, decimal> charges = new Dictionary<string, decimal>();
        readonly List<Entry> entries = new List<Entry>();
        HttpListener listener;

        // Data file lines: "card|number|account|holder name|Active or Blocked|Yes or No (may withdraw)|book balance|uncleared effects",
        // "posting|account|trace id|description|amount|posting date and time" (already in the balance)
        // and "charge|transaction type|amount"; amounts in whole units.
        public CoreBankingStub(string dataFile)
        {
            foreach (string line in File.ReadAllLines(dataFile))
            {
                string[] f = line.Split('|');
                if (f[0] == "card")
                {
                    cards[f[1]] = new Card { Account = f[2], Name = f[3], Status = f[4], MayWithdraw = f[5] };
                    if (!accounts.ContainsKey(f[2]))
                        accounts[f[2]] = new Account { Balance = decimal.Parse(f[6], Inv), Uncleared = decimal.Parse(f[7], Inv) };
                }
                else if (f[0] == "posting")
                    entries.Add(new Entry { Account = f[1], Trace = f[2], ReversalTrace = "", Reversed = "0", Description = f[3], Amount = decimal.Parse(f[4], Inv), Posted = DateTime.Parse(f[5], Inv) });
                else if (f[0] == "charge")
                    charges[f[1]] = decimal.Parse(f[2], Inv);
            }
        }

        public void Start(string address, int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://{0}:{1}/", address, port));
            listener.Start();
            Console.WriteLine("core banking stand-in listening on http://{0}:{1}/", address, port);
            Thread serving = new Thread(Serve);
            serving.IsBackground = true;
            serving.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string reply;
                try
                {
                    XElement call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                    reply = Envelope(Answer(call));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("fault: " + ex.Message);
                    context.Response.StatusCode = 500;
                    reply = Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message)));
                }
                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string Envelope(XElement content)
        {
            return new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", content))).ToString();
        }

        // The reply holds return_value (where the operation has one), then the ref parameters as
        // the request sent them, with the values the operation set in p.
        XElement Answer(XElement call)
        {
            string op = call.Name.LocalName;
            Dictionary<string, string> p = call.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            List<string> refs = p.Keys.ToList();
            Console.WriteLine("{0}({1})", op, string.Join(", ", p.Values));
            object returnValue = null;
            switch (op)
            {
                case "GetLinkedCardInfo":
                    Card card = CardOf(p["cardNumber"]);
                    p["linkedAccountNumber"] = card == null ? "" : card.Account;
                    p["accountCanWithdraw"] = card == null ? "No" : card.MayWithdraw;
                    p["cardHolderName"] = card == null ? "" : card.Name;
                    p["status"] = card != null && card.Status == "Active" ? "1" : "0";
                    returnValue = card == null ? 0 : 1;
                    refs.RemoveAt(0);
                    break;
                case "GetBookBalance":
                    Account account = AccountOf(p["cardNumber"]);
                    p["status"] = account == null ? "0" : "1";
                    p["statusDescription"] = account == null ? "" : (-account.Balance * 100).ToString("0", Inv);
                    refs.RemoveAt(0);
                    break;
                case "GetUnclearedEffects":
                    account = AccountOf(p["cardAccountNumber"]);
                    p["responseMessage"] = account == null ? "0" : (account.Uncleared * 100).ToString("0", Inv);
                    refs.RemoveAt(0);
                    break;
                case "ChargesTotalAmount":
                    decimal charge;
                    returnValue = charges.TryGetValue(p["transactionType"], out charge) ? charge : 0m;
                    refs.Clear();
                    break;
                case "TraceIdExists":
                    returnValue = entries.Any(e => e.Trace == p["traceIdx"] && e.Account == p["cardAccountNumber"]);
                    break;
                case "ReversalTraceIdExists":
                    returnValue = entries.Any(e => e.ReversalTrace == p["reversalTraceIdx"] && e.Reversed == "1" && e.Account == p["cardAccountNumber"]);
                    refs.Clear();
                    break;
                case "Withdraw":
                case "WithdrawMpesa":
                    Post(p);
                    break;
                case "LogAtmRequest": // printed above, like every call
                    break;
                case "GetAccountMinistatement":
                    card = CardOf(p["cardNumber"]);
                    var latest = entries.Where(e => e.Account == (card == null ? p["cardNumber"] : card.Account)).Reverse().Take(5).Reverse();
                    p["status"] = "1";
                    p["statusDescription"] = JsonConvert.SerializeObject(new
                    {
                        Transactions = latest.Select(e => new { transactionID = e.Trace, postingDate = e.Posted.ToString("yyyy-MM-dd"), postingTime = e.Posted.ToString("HH:mm:ss"), amount = (int)-e.Amount })
                    });
                    refs.RemoveAt(0);
                    break;
                default:
                    throw new InvalidOperationException("No operation " + op);
            }
            XElement result = new XElement(Ns + (op + "_Result"));
            if (returnValue != null)
                result.Add(new XElement(Ns + "return_value", returnValue is bool ? ((bool)returnValue ? "true" : "false") : Convert.ToString(returnValue, Inv)));
            foreach (string name in refs)
                result.Add(new XElement(Ns + name, p[name]));
            return result;
        }

        // A posting debits its amount (a negative amount credits it) to the account it names; like
        // a journal line, it needs a document number, here the trace id.
        void Post(Dictionary<string, string> p)
        {
            Account account = accounts[p["cardAccountNumber"]];
            if (p["trace"].Trim() == "")
                throw new InvalidOperationException("Document No. must have a value.");
            string reversalTrace;
            Entry entry = new Entry
            {
                Account = p["cardAccountNumber"],
                Trace = p["trace"],
                ReversalTrace = p.TryGetValue("reversalTraceID", out reversalTrace) ? reversalTrace : "",
                Reversed = p["reversed"],
                Description = p["transactionDescription"],
                Amount = decimal.Parse(p["amount"], Inv),
                Posted = DateTime.Now
            };
            account.Balance -= entry.Amount;
            entries.Add(entry);
            Console.WriteLine("posted {0} {1} on {2} ({3}), balance {4}", entry.Description, entry.Amount, entry.Account, entry.Trace, account.Balance);
        }

        Card CardOf(string cardNumber)
        {
            Card card;
            return cards.TryGetValue(cardNumber, out card) ? card : null;
        }

        // The bridge asks by card number in some calls and by account number in others.
        Account AccountOf(string cardOrAccount)
        {
            Card card = CardOf(cardOrAccount);
            Account account;
            return accounts.TryGetValue(card == null ? cardOrAccount : card.Account, out account) ? account : null;
        }
    }
}
