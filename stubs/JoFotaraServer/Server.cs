// Replacement for JoFotara, Jordan's national e-invoicing service, which can't be reached from here:
// a small server on 127.0.0.1 that answers POST /core/invoices/ the way the plug-in's Uploader and
// Dto/JoFotaraResponse.cs expect. It checks the credentials and the UBL invoice it receives, and
// computes every answer from them; the invoices it accepts are kept in memory while it runs. It
// prints one line per request.
//   mono JoFotaraServer.exe PORT CLIENT-ID SECRET-KEY
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace JoFotaraServer
{
    public sealed class Server : IDisposable
    {
        private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _clientId;
        private readonly string _secretKey;

        /// <summary>The answer given to each accepted invoice, by its UUID.</summary>
        private readonly Dictionary<string, JObject> _accepted = new Dictionary<string, JObject>();

        /// <summary>Every invoice that reached the checks, in order.</summary>
        public List<XElement> Received { get; } = new List<XElement>();

        public Server(int port, string clientId, string secretKey)
        {
            _clientId = clientId;
            _secretKey = secretKey;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            using var server = new Server(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine($"JoFotara replacement listening on http://127.0.0.1:{args[0]}/core/invoices/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                var request = context.Request;
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                JObject answer = request.HttpMethod == "POST" && request.Url.AbsolutePath == "/core/invoices/"
                    ? Answer(request.Headers["Client-Id"], request.Headers["Secret-Key"], body)
                    : new JObject { ["error"] = "Not found" };

                var bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = answer["error"] != null ? 400 : answer.Value<string>("EINV_STATUS") == "NOT_SUBMITTED" ? 406 : 200;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(string clientId, string secretKey, string body)
        {
            if (clientId != _clientId || secretKey != _secretKey)
                return Refuse("Invalid Client-Id or Secret-Key");

            XElement invoice;
            try
            {
                string xml = Encoding.UTF8.GetString(Convert.FromBase64String(JObject.Parse(body).Value<string>("invoice")));
                invoice = XDocument.Parse(xml).Root;
            }
            catch (Exception e)
            {
                return Refuse("Invalid invoice: " + e.Message);
            }

            string uuid = invoice.Element(Cbc + "UUID")?.Value;
            lock (_accepted)
            {
                Received.Add(invoice);
                if (uuid != null && _accepted.TryGetValue(uuid, out var accepted))
                    return Print(uuid, new JObject(accepted) { ["EINV_STATUS"] = "ALREADY_SUBMITTED" });

                var errors = Check(invoice);
                if (errors.Any())
                {
                    return Print(uuid, new JObject
                    {
                        ["EINV_STATUS"] = "NOT_SUBMITTED",
                        ["EINV_RESULTS"] = new JObject
                        {
                            ["status"] = "ERROR",
                            ["INFO"] = new JArray(),
                            ["WARNINGS"] = new JArray(),
                            ["ERRORS"] = new JArray(errors.Select(x => new JObject
                            {
                                ["type"] = "ERROR",
                                ["status"] = "ERROR",
                                ["EINV_CODE"] = x.Code,
                                ["EINV_CATEGORY"] = "INVOICE",
                                ["EINV_MESSAGE"] = x.Message
                            }))
                        }
                    });
                }

                var answer = new JObject
                {
                    ["EINV_STATUS"] = "SUBMITTED",
                    ["EINV_INV_UUID"] = Guid.NewGuid().ToString(),
                    ["EINV_NUM"] = $"EINV-{_accepted.Count + 1:D6}",
                    ["EINV_QR"] = QrCode(invoice),
                    ["EINV_RESULTS"] = new JObject { ["status"] = "PASS", ["INFO"] = new JArray(), ["WARNINGS"] = new JArray(), ["ERRORS"] = new JArray() }
                };
                _accepted.Add(uuid, answer);
                return Print(uuid, answer);
            }
        }

        private static JObject Refuse(string error) => Print("-", new JObject { ["error"] = error });

        private static JObject Print(string uuid, JObject answer)
        {
            Console.WriteLine($"{uuid} {answer.Value<string>("EINV_STATUS") ?? "error: " + answer.Value<string>("error")}");
            return answer;
        }

        private List<(string Code, string Message)> Check(XElement invoice)
        {
            var errors = new List<(string Code, string Message)>();
            foreach (var name in new[] { "ID", "UUID", "IssueDate", "InvoiceTypeCode" })
            {
                if (string.IsNullOrWhiteSpace(invoice.Element(Cbc + name)?.Value))
                    errors.Add((name, $"Invoice {name} is missing"));
            }

            var seller = invoice.Element(Cac + "AccountingSupplierParty")?.Element(Cac + "Party");
            if (string.IsNullOrWhiteSpace(seller?.Element(Cac + "PartyTaxScheme")?.Element(Cbc + "CompanyID")?.Value))
                errors.Add(("CompanyID", "Seller tax number (CompanyID) is missing"));
            if (string.IsNullOrWhiteSpace(seller?.Element(Cac + "PartyLegalEntity")?.Element(Cbc + "RegistrationName")?.Value))
                errors.Add(("RegistrationName", "Seller name (RegistrationName) is missing"));

            var lines = invoice.Elements(Cac + "InvoiceLine").ToList();
            if (!lines.Any())
                errors.Add(("InvoiceLine", "Invoice has no lines"));

            var taxTotal = invoice.Element(Cac + "TaxTotal")?.Element(Cbc + "TaxAmount");
            if (taxTotal != null)
            {
                decimal linesTax = lines.Sum(x => Amount(x.Element(Cac + "TaxTotal")?.Element(Cbc + "TaxAmount")));
                if (Math.Abs(Amount(taxTotal) - linesTax) > 0.001m)
                    errors.Add(("TaxAmount", $"Invoice TaxAmount {taxTotal.Value} is not the sum of the lines' TaxAmount {linesTax.ToString(CultureInfo.InvariantCulture)}"));
            }

            if (invoice.Element(Cbc + "InvoiceTypeCode")?.Value == "381")
            {
                string original = invoice.Element(Cac + "BillingReference")?.Element(Cac + "InvoiceDocumentReference")?.Element(Cbc + "UUID")?.Value;
                if (original == null || !_accepted.ContainsKey(original))
                    errors.Add(("BillingReference", $"Return refers to an invoice that was not submitted: {original}"));
            }

            return errors;
        }

        /// <summary>An amount that isn't a number counts as 0, which the totals check then catches.</summary>
        private static decimal Amount(XElement element) =>
            decimal.TryParse(element?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0m;

        /// <summary>
        /// The QR payload: tag-length-value fields (seller tax number, invoice ID, issue date, total,
        /// tax) in Base64.
        /// </summary>
        private static string QrCode(XElement invoice)
        {
            var fields = new[]
            {
                invoice.Element(Cac + "AccountingSupplierParty").Element(Cac + "Party").Element(Cac + "PartyTaxScheme").Element(Cbc + "CompanyID").Value,
                invoice.Element(Cbc + "ID").Value,
                invoice.Element(Cbc + "IssueDate").Value,
                invoice.Element(Cac + "LegalMonetaryTotal")?.Element(Cbc + "PayableAmount")?.Value ?? "0",
                invoice.Element(Cac + "TaxTotal")?.Element(Cbc + "TaxAmount")?.Value ?? "0"
            };
            var bytes = new List<byte>();
            for (var tag = 1; tag <= fields.Length; tag++)
            {
                var value = Encoding.UTF8.GetBytes(fields[tag - 1]);
                bytes.Add((byte)tag);
                bytes.Add((byte)value.Length);
                bytes.AddRange(value);
            }

            return Convert.ToBase64String(bytes.ToArray());
        }
    }
}
