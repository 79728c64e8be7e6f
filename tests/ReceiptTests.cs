/*
 * Drives receipts through the till into the fake JoFotara server, then checks the UBL invoices it
 * receives, the QR document returned for printing and the rows left in the store. The popup
 * answers given to Print decide what happens after a failed send. "No" and "Show" let the receipt
 * print without a QR code, while "Cancel" stops the print. Other tests cover timer resends, server
 * refusals, returns, how sale lines are reshaped, tax by invoice type and missing seller settings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.JoFotaraPlugin;
using Xunit;

namespace Tests
{
    public class ReceiptTests : TillTest
    {
        /// <summary>
        /// Reads one amount from the legal monetary total of the newest invoice the server
        /// received.
        /// </summary>
        private string Total(string element) => Server.Received.Last().Element(Cac + "LegalMonetaryTotal").Element(Cbc + element).Value;

        [Fact]
        public void ReceiptIsSubmittedAndPrintsTheQrCode()
        {
            var chequeTask = JObject.Parse(File.ReadAllText("sale.json")).ToObject<ChequeTask>();

            var qrCode = Assert.Single(Print(chequeTask)).Markup;

            Assert.Equal($"{chequeTask.OrderId}_CNCGS", Assert.Single(Server.Received).Element(Cbc + "UUID").Value);
            Assert.Equal("qrcode", qrCode.Name);
            Assert.Equal("normal", (string)qrCode.Attribute("size"));
            Assert.Equal("medium", (string)qrCode.Attribute("correction"));
            Assert.Contains("1045_CNCGS", Encoding.UTF8.GetString(Convert.FromBase64String(qrCode.Value)));
            // The stored row counts as completed only after the server accepts the invoice; the
            // failure tests below expect false.
            Assert.True(Assert.Single(Stored(chequeTask.OrderId)).Completed1);
        }

        [Fact]
        public void ResendSendsTheStoredOrdersOldestFirstOnTheTimer()
        {
            Server.Dispose();
            var first = Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16));
            var second = Cheque(Guid.NewGuid(), false, Sale("Coffee", 2.32m, 1, 16));
            // With the server down and the cashier answering No, the receipt prints without a QR
            // document and the order stays unfinished in the store.
            Assert.Empty(Print(first, null, "No"));
            Assert.Empty(Print(second, null, "No"));
            Assert.Equal(2, Store.GetNotFinishedOrders().Count);

            Server = StartServer();
            // Polls every 500 ms for up to 120 rounds, about a minute, while the plug-in's own
            // timer resends both orders; the test itself triggers no send.
            for (var wait = 0; wait < 120 && Store.GetNotFinishedOrders().Any(); wait++)
                Thread.Sleep(500);

            Assert.Empty(Store.GetNotFinishedOrders());
            Assert.Equal(new[] { $"{first.OrderId}_CNCGS", $"{second.OrderId}_CNCGS" }, Server.Received.Select(x => x.Element(Cbc + "UUID").Value));
        }

        [Fact]
        public void FailedSendAsksTheCashier_ShowGivesTheDetails_CancelStopsThePrint()
        {
            Server.Dispose();
            var shown = Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16));
            var cancelled = Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16));

            // Show raises the short error popup and then the detailed one, and the receipt still
            // prints without a QR code.
            Assert.Empty(Print(shown, null, "Show"));
            Assert.Contains("[popup] JoFatora error: Something wrong\nShow detailed information", Shown);
            Assert.Contains("[popup] JoFatora detailed error: Operation faulted.", Shown);

            // Cancel makes the print return null instead of a list, and the order is stored but
            // left uncompleted.
            Assert.Null(Print(cancelled, null, "Cancel"));
            Assert.Contains($"Receipt {cancelled.OrderNumber} not printed: Operation faulted.", Shown);
            Assert.False(Assert.Single(Stored(cancelled.OrderId)).Completed1);
        }

        [Fact]
        public void AlreadySubmittedIsAccepted_RefusalsReachTheDetailedError()
        {
            var sale = Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16));
            Assert.Single(Print(sale));
            // Sending the same sale again still counts as success, so a QR document prints again
            // and every stored row is completed.
            Assert.Single(PrintAgain(sale));
            Assert.All(Stored(sale.OrderId), x => Assert.True(x.Completed1));

            var unsold = Cheque(Guid.NewGuid(), true, Sale("Tea", 1.16m, 2, 16));
            // The server refuses a return whose sale was never sent, and its status and error list
            // appear in the detailed popup.
            Assert.Empty(Print(unsold, null, "Show"));
            Assert.Contains($"detailed error: Response status is : NOT_SUBMITTED\n\nERRORS:\nReturn refers to an invoice that was not submitted: {unsold.OrderId}_CNCGS", Shown);

            Server.Dispose();
            Server = StartServer("another-secret");
            Assert.Empty(Print(Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16)), null, "Show"));
            Assert.Contains("detailed error: Invalid Client-Id or Secret-Key", Shown);
        }

        [Fact]
        public void RefundsAndCancellationsAreSentAsReturnsOfTheSale()
        {
            // The test runs once as a refund and once as a cancellation. In the cancellation pass
            // IsRefund is false, so only IsCancellation marks it as a return.
            foreach (var cancellation in new[] { false, true })
            {
                var sale = Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16));
                var refund = Cheque(sale.OrderId, !cancellation, Sale("Tea", 1.16m, 2, 16));
                refund.IsCancellation = cancellation;
                // The sent invoice takes its ID from the sale's order number and refers to the
                // sale by its UUID.
                refund.OrderNumber = sale.OrderNumber;
                Print(sale);

                Assert.Single(Print(refund));

                var invoice = Server.Received.Last();
                Assert.Equal($"{sale.OrderNumber}_CRCGS", invoice.Element(Cbc + "ID").Value);
                Assert.Equal("381", invoice.Element(Cbc + "InvoiceTypeCode").Value);
                Assert.Equal($"{sale.OrderId}_CNCGS", invoice.Element(Cac + "BillingReference").Element(Cac + "InvoiceDocumentReference").Element(Cbc + "UUID").Value);
                // Stored filters by this pass's sale id, so it sees just the sale and its return.
                // Both rows are completed, and the return is stored as a refund even for a
                // cancellation.
                Assert.Equal(new[] { "False True", "True True" }, Stored(sale.OrderId).Select(x => $"{x.IsRefund} {x.Completed1}"));
            }
        }

        [Fact]
        public void VatFallsBackToTheDefault_SurchargesAndUndividedDiscountsAreSplit()
        {
            // Expected: Mansaf's VAT of 15 and Water's null VAT are stored as 16. The increases
            // 1.5 + 2 + 0.5 leave their lines and form one 16 % surcharge line of 4. Falafel and
            // Juice keep their discount of 1 on a single line.
            var chequeTask = Cheque(Guid.NewGuid(), false,
                Sale("Mansaf", 10m, 1, 15, increase: 1.5m),
                Sale("Kunafa", 4m, 2, 16, increase: 2m),
                Sale("Falafel", 3m, 2, 16, discount: 1m, increase: 0.5m),
                Sale("Water", 0.5m, 2, null),
                Sale("Lemonade", 2m, 3, 4, discount: 1m),
                Sale("Juice", 5m, 2, 4, discount: 1m),
                Sale("Saffron", 30m, 0.3m, 16, discount: 7m));

            Assert.Single(Print(chequeTask));

            var stored = Assert.Single(Stored(chequeTask.OrderId)).ChequeTask.FromJsonBinary<ChequeTask>();
            // Lemonade's 3 units become lines of 1 and 2, with the discount of 1 shared 1/3 and
            // 2/3. Saffron's 0.3 x 30 = 9 less 7 stores 6.999…9 and 2.000…1. G29 prints decimal's
            // full digits without trailing zeros.
            Assert.Equal(new[]
            {
                "Mansaf 1 x 10 - 0 = 10 VAT 16",
                "Kunafa 2 x 4 - 0 = 8 VAT 16",
                "Falafel 2 x 3 - 1 = 5 VAT 16",
                "Water 2 x 0.5 - 0 = 1 VAT 16",
                "Lemonade 1 x 2 - 0.3333333333333333333333333334 = 1.6666666666666666666666666666 VAT 4",
                "Lemonade 2 x 2 - 0.6666666666666666666666666666 = 3.3333333333333333333333333334 VAT 4",
                "Juice 2 x 5 - 1 = 9 VAT 4",
                "Saffron 0.3 x 30 - 6.9999999999999999999999999999 = 2.0000000000000000000000000001 VAT 16",
                "Surcharge (VAT 16 %) 1 x 4 - 0 = 4 VAT 16"
            }, stored.Sales.Select(x => string.Format(CultureInfo.InvariantCulture, "{0} {1:G29} x {2:G29} - {3:G29} = {4:G29} VAT {5:G29}",
                x.Name, x.Amount, x.Price, x.DiscountSum, x.Sum, x.Vat)));
        }

        [Fact]
        public void SalesInvoicesSplitOffTheTax_IncomeInvoicesSendTillPrices()
        {
            // A till price of 11.6 at 16 % is sent as a net price of 10. Two units then give a
            // line of 20, tax of 3.2 and 23.2 payable, each written with nine decimals.
            var sale = Cheque(Guid.NewGuid(), false, Sale("Tea", 11.6m, 2, 16));
            Assert.Single(Print(sale));
            var line = Server.Received.Last().Element(Cac + "InvoiceLine");
            Assert.Equal("012", (string)Server.Received.Last().Element(Cbc + "InvoiceTypeCode").Attribute("name"));
            Assert.Equal("3.200000000", Server.Received.Last().Element(Cac + "TaxTotal").Element(Cbc + "TaxAmount").Value);
            Assert.Equal("20.000000000 23.200000000", Total("TaxExclusiveAmount") + " " + Total("PayableAmount"));
            Assert.Equal("10.000000000 20.000000000", line.Element(Cac + "Price").Element(Cbc + "PriceAmount").Value + " " + line.Element(Cbc + "LineExtensionAmount").Value);

            // InvoiceType 2 sends the till price unchanged, with no tax total and a different type
            // name. Its refund refers to the sale by a UUID ending _CNC instead of _CNCGS.
            WithSetting("InvoiceType", 2, () =>
            {
                var income = Cheque(Guid.NewGuid(), false, Sale("Tea", 11.6m, 2, 16));
                Assert.Single(Print(income));
                line = Server.Received.Last().Element(Cac + "InvoiceLine");
                Assert.Equal("011", (string)Server.Received.Last().Element(Cbc + "InvoiceTypeCode").Attribute("name"));
                Assert.Null(Server.Received.Last().Element(Cac + "TaxTotal"));
                Assert.Equal("23.200000000", Total("PayableAmount"));
                Assert.Equal("11.600000000 23.200000000", line.Element(Cac + "Price").Element(Cbc + "PriceAmount").Value + " " + line.Element(Cbc + "LineExtensionAmount").Value);

                var refund = Cheque(income.OrderId, true, Sale("Tea", 11.6m, 2, 16));
                refund.OrderNumber = income.OrderNumber;
                Assert.Single(Print(refund));
                Assert.Equal("021", (string)Server.Received.Last().Element(Cbc + "InvoiceTypeCode").Attribute("name"));
                Assert.Equal($"{income.OrderId}_CNC", Server.Received.Last().Element(Cac + "BillingReference").Element(Cac + "InvoiceDocumentReference").Element(Cbc + "UUID").Value);
            });
        }

        [Fact]
        public void MissingSellerDataKeepsTheInvoiceFromJoFotara()
        {
            var chequeTask = Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16));

            // An empty seller name stops the invoice before sending; the No answer lets the
            // receipt print without a QR code.
            WithSetting("SellerName", "", () => Assert.Empty(Print(chequeTask, null, "No")));

            Assert.Empty(Server.Received);
            Assert.Contains("Set Seller data.", File.ReadAllText(Path.Combine(Till.GetDataStorageDirectoryPath(), "till.log")));
            Assert.False(Assert.Single(Stored(chequeTask.OrderId)).Completed1);
        }
    }
}
