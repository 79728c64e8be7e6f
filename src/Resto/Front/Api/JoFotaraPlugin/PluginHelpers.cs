/*
 * Turns a front cheque into a JoFotara invoice, choosing the invoice type from settings and
 * computing line and header amounts. Also holds the serialization helpers the uploader and
 * stored-order path depend on: JSON to and from strings and binary blobs, XML, and Base64.
 * SendStoredOrder chains them in order: stored JSON is decoded to a cheque, rebuilt into an
 * invoice, uploaded, then marked done in the context. Rounding and formatting helpers use the
 * ar-JO culture and fixed digit counts.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.JoFotaraPlugin.Dto;
using Resto.Front.Api.JoFotaraPlugin.Extensions;
using Resto.Front.Api.JoFotaraPlugin.Properties;
using Resto.Front.Api.JoFotaraPlugin.Services.Uploader;
using Resto.Front.Api.JoFotaraPlugin.Sql;

namespace Resto.Front.Api.JoFotaraPlugin
{
    static class PluginHelpers
    {
        public const string VersionDB = "001";

        /// <summary>
        /// Embeds the rate as given, e.g. 16 gives "Surcharge (VAT 16 %)".
        /// </summary>
        public static string GetSurchargeName(decimal tax)
        {
            return string.Format("Surcharge (VAT {0} %)", tax);
        }

        public static CultureInfo Culture => CultureInfo.GetCultureInfo("ar-JO");

        /// <summary>
        /// A new list is built on each access, so callers may change it without affecting later
        /// reads.
        /// </summary>
        public static List<decimal> DefaultTaxes => new List<decimal> { 0, 1, 2, 3, 4, 5, 7, 8, 10, 16 };

        /// <summary>
        /// Builds the invoice for one cheque. Refunds and cancellations are both treated as returns
        /// in the invoice type and subtype. Line figures and header totals come only from sales
        /// with non-zero amount and sum. customerData, when given, is the invoice's customer.
        /// </summary>
        public static JoFotaraInvoice CreateXmlRequest(ChequeTask chequeTask, CustomerData customerData)
        {
            var invType = EnumInvoiceType.Unknown;
            // Setting 1 goes through GetInvoiceByTypeOne, which yields the same general-sales
            // types as the default branch. Setting 2 yields cash income for sales and receivable
            // income for returns. Any other value falls to general sales.
            switch (Settings.Default.InvoiceType)
            {
                case 1:
                    invType = GetInvoiceByTypeOne(chequeTask);
                    break;
                case 2:
                    invType = chequeTask.IsRefund || chequeTask.IsCancellation
                        ? EnumInvoiceType.CreateReturnReceivableIncomeInvoice
                        : EnumInvoiceType.CreateNewCashIncomeInvoice;
                    break;
                default:
                    invType = chequeTask.IsRefund || chequeTask.IsCancellation
                        ? EnumInvoiceType.CreateReturnCashGeneralSalesInvoice
                        : EnumInvoiceType.CreateNewCashGeneralSalesInvoice;
                    break;
            }

            // The subtype follows the same refund-or-cancellation test as the type, so the two
            // always agree on new versus return.
            var invSubType = chequeTask.IsRefund || chequeTask.IsCancellation ? "return" : "new";
            var invoice = new JoFotaraInvoice(
                $"{chequeTask.OrderNumber}",
                chequeTask.OrderId,
                chequeTask.OpenTime,
                invType,
                invSubType,
                $"{chequeTask.OrderNumber}");
            invoice.SellerData = new SellerData
            {
                Name = Settings.Default.SellerName,
                TaxId = Settings.Default.SellerTaxId,
                IncomingSource = Settings.Default.IncomingSequenceNumber
            };
            invoice.CustomerData = customerData;
            foreach (var sale in chequeTask.Sales)
            {
                // Lines with zero quantity or zero sum add nothing to the invoice or its totals.
                if ((sale.Amount != 0) && (sale.Sum != 0))
                {
                    // Vat holds a percentage, so 16 becomes 0.16 here, and TaxRate turns it back
                    // into 16.
                    var tax = sale.Vat.Value / 100;
                    // For income invoices, price and sum are passed as they stand. TaxAmount and
                    // TaxExclusiveAmountItem are left unset, so these lines add only whatever
                    // those properties default to in TotalTax and TotalSumWoDiscount.
                    if ((invType == EnumInvoiceType.CreateNewCashIncomeInvoice) ||
                        (invType == EnumInvoiceType.CreateNewReceivableIncomeInvoice) ||
                        (invType == EnumInvoiceType.CreateReturnCashIncomeInvoice) ||
                        (invType == EnumInvoiceType.CreateReturnReceivableIncomeInvoice))
                    {
                        invoice.Items.Add(new InvoiceItem
                        {
                            Number = sale.Code,
                            Qty = sale.Amount ?? 0,
                            LineExtensionAmount = (sale.Price ?? 0) * (sale.Amount ?? 0) - (sale.DiscountSum ?? 0),
                            RoundingAmount = sale.Sum ?? 0,
                            TaxRate = tax * 100,
                            Name = sale.Name,
                            Price = sale.Price ?? 0,
                            Discount = sale.DiscountSum ?? 0
                        });

                    }
                    else
                    {
                        // Price and discount are treated as tax-inclusive and stripped of tax.
                        // Example with tax 0.16, price 11.6, discount 1.16 and amount 2: price 10,
                        // discount 1, lineExt 19, taxItem 3.04, rounding 22.04, exclusive 20.
                        var price = ((sale.Price ?? 0) / (1 + tax)).StupidRound(9);
                        var discount = ((sale.DiscountSum ?? 0) / (1 + tax)).StupidRound(9);
                        var lineExt = ((price * (sale.Amount ?? 0)) - discount).StupidRound(9);
                        var taxItem = (lineExt * tax).StupidRound(9);
                        var rounding = lineExt + taxItem;
                        var exclusive = (price * (sale.Amount ?? 0)).StupidRound(9);
                        invoice.Items.Add(new InvoiceItem
                        {
                            Number = sale.Code,
                            Qty = sale.Amount ?? 0,
                            LineExtensionAmount = lineExt,
                            TaxAmount = taxItem,
                            RoundingAmount = rounding,
                            TaxRate = tax * 100,
                            Name = sale.Name,
                            Price = price.StupidRound(9),
                            Discount = discount.StupidRound(9),
                            TaxExclusiveAmountItem = exclusive
                        });
                    }
                }
            }
            // Header totals are sums over the added lines only, so an invoice with no qualifying
            // sales has all totals equal to zero.
            invoice.TotalDiscount = invoice.Items.Sum(x => x.Discount);
            invoice.TotalTax = invoice.Items.Sum(x => x.TaxAmount);
            invoice.TotalSumWoDiscount = invoice.Items.Sum(x => x.TaxExclusiveAmountItem);
            invoice.TotalSum = invoice.Items.Sum(x => x.RoundingAmount);
            PluginContext.Log.Info(invoice.ToJson());
            return invoice;
        }

        /// <summary>
        /// Sends a stored order again, without customer data, and marks it done once JoFotara
        /// accepts it. Any failure throws, and the order stays unfinished.
        /// </summary>
        internal static void SendStoredOrder(Orders order, IUploader uploader, JofotaraContext context)
        {
            // If the stored blob is null or not valid JSON, FromJsonBinary logs and returns null
            // rather than throwing.
            ChequeTask chequeTask = order.ChequeTask.FromJsonBinary<ChequeTask>();
            JoFotaraInvoice request = CreateXmlRequest(chequeTask, null);
            uploader.DirectRequest<JoFotaraInvoice, JoFotaraResponse>(request).CheckAccepted();
            // The order is updated only after CheckAccepted returns, so a rejected or failed
            // upload leaves the stored order as it was.
            context.UpdateRequest(chequeTask);
        }

        private static EnumInvoiceType GetInvoiceByTypeOne(ChequeTask chequeTask)
        {
            return (chequeTask.IsRefund || chequeTask.IsCancellation)
                ? EnumInvoiceType.CreateReturnCashGeneralSalesInvoice
                : EnumInvoiceType.CreateNewCashGeneralSalesInvoice;
        }

        /// <summary>
        /// Setting 3, and any value not listed, maps to "normal".
        /// </summary>
        public static string GetQRSize()
        {
            var qrsize = string.Empty;
            switch (Settings.Default.SizeQR)
            {
                case 1: qrsize = "tiny"; break;
                case 2: qrsize = "small"; break;
                case 4: qrsize = "large"; break;
                case 5: qrsize = "extralarge"; break;
                default:
                    qrsize = "normal";
                    break;
            }
            return qrsize;
        }

        /// <summary>
        /// Setting 2, and any value not listed, maps to "medium".
        /// </summary>
        public static string GetQRCorrection()
        {
            var correction = string.Empty;
            switch (Settings.Default.CorrectionQR)
            {
                case 1: correction = "low"; break;
                case 3: correction = "high"; break;
                case 4: correction = "ultra"; break;
                default:
                    correction = "medium";
                    break;
            }
            return correction;
        }

        /// <summary>
        /// Null data gives null. Decoding or parse errors are logged and also give null, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        internal static T FromJsonBinary<T>(this Binary data) where T : class
        {
            T result = null;
            try
            {
                if (data != null)
                {
                    result = Encoding.UTF8.GetString(data.ToArray()).FromJson<T>();
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("FromJsonBinary :: " + e.Message, e);
            }
            return result;
        }

        /// <summary>
        /// Counterpart of FromJsonBinary: UTF-8 bytes of the same JSON produced by ToJson.
        /// </summary>
        internal static byte[] ToJsonBinary(this object obj)
        {
            return Encoding.UTF8.GetBytes(obj.ToJson());
        }

        /// <summary>
        /// Ignore skips a property that points back to an object already being serialized, instead
        /// of throwing on the loop.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        public static string ToJson<T>(this T cls) where T : class
        {
            return JsonConvert.SerializeObject(cls, jsonSerializerSettings);
        }

        /// <summary>
        /// Unlike FromJsonBinary, parse errors propagate to the caller.
        /// </summary>
        public static T FromJson<T>(this string str) where T : class
        {
            T outObject = null;
            try
            {
                outObject = JsonConvert.DeserializeObject<T>(str);
            }
            catch (Exception)
            {
                throw;
            }
            return outObject;
        }

        /// <summary>
        /// Returns the indented UTF-8 XML with its declaration. Any serialization error is logged
        /// and gives null.
        /// </summary>
        public static string ToXml<TClass>(this TClass cls) where TClass : class
        {
            string outString = null;
            try
            {
                using (var ms = new MemoryStream())
                {
                    // CloseOutput false keeps the memory stream open after the writer is disposed,
                    // so it can be rewound and read back below.
                    var xr = new XmlWriterSettings
                    {
                        CloseOutput = false,
                        Encoding = Encoding.UTF8,
                        OmitXmlDeclaration = false,
                        Indent = true,
                        NamespaceHandling = NamespaceHandling.OmitDuplicates
                    };
                    using (var writer = XmlWriter.Create(ms, xr))
                    {
                        var xs = new XmlSerializer(typeof(TClass));
                        xs.Serialize(writer, cls);
                    }
                    // The writer's using block has ended, so its output is flushed before the
                    // stream is rewound to the start.
                    ms.Position = 0;
                    using (var sr = new StreamReader(ms))
                    {
                        outString = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
            }
            return outString;
        }

        /// <summary>
        /// Despite the name, this rounds to nine decimal places, not two, and formats the result
        /// with the ar-JO culture.
        /// </summary>
        public static string Round2(this decimal sum) => sum.StupidRound(9).ToString(PluginHelpers.Culture);
        /// <summary>
        /// Midpoints round away from zero, e.g. 2.0005 becomes 2.001. Trailing zeros are not added.
        /// </summary>
        public static string Round3(this decimal sum) => decimal.Round(sum, 3, MidpointRounding.AwayFromZero).ToString(PluginHelpers.Culture);
        /// <summary>
        /// Always shows three decimals, e.g. 2 becomes "2.000".
        /// </summary>
        public static string Round3s(this decimal sum) => decimal.Round(sum, 3, MidpointRounding.AwayFromZero).ToString("0.000", PluginHelpers.Culture);

        /// <summary>
        /// Math.Round on a decimal rounds midpoints to even, e.g. 0.5 at zero digits becomes 0,
        /// unlike Round3.
        /// </summary>
        public static decimal StupidRound(this decimal value, int digitsAfterComma) => Math.Round(value, digitsAfterComma);

        public static string Base64Encode(this string text)
        {
            // Null or empty text gives an empty string rather than a Base64 value.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var bytes = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Used as the message source when startup errors are shown.
        /// </summary>
        public static string FrontName => "JoFatora";
    }
}
