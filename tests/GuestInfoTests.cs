/*
 * Tests the "GI" guest-info button on the in-process till's payment screen and how the guest info
 * stored on an order decides whether a receipt goes out. The first test checks that the button's
 * mark follows whether the order holds data under the "GuestInfo" key. It also checks that a click
 * on a marked button only unmarks it, and that a click on an unmarked one opens the guest-info
 * window, replaced here by a delegate so both Cancel (null) and OK (a CustomerData) can be played
 * through. The second test checks that above a sum a receipt needs marked guest info, and that the
 * marked guest becomes the invoice's AccountingCustomerParty.
 */
using System;
using System.Linq;
using InProcessTill;
using Newtonsoft.Json;
using Resto.Front.Api.JoFotaraPlugin;
using Resto.Front.Api.JoFotaraPlugin.Dto;
using Resto.Front.Api.JoFotaraPlugin.Services.GuestInfo;
using Xunit;

namespace Tests
{
    public class GuestInfoTests : TillTest
    {
        /// <summary>
        /// Guest info in the JSON form the plug-in stores on an order; the second test finds these
        /// same values in the invoice's customer party.
        /// </summary>
        private const string GuestInfo = "{\"CustomerType\":\"NIN\",\"CustomerId\":\"9871234567\",\"PostalCode\":\"11183\"," +
                                         "\"CustomerCity\":{\"Id\":\"JO-AM\",\"Name\":\"Amman\"},\"Name\":\"Omar Haddad\",\"PhoneNo\":\"+962791234567\"}";

        /// <summary>
        /// Looked up on every use so each assert reads the button's current state; Single throws if
        /// no button, or more than one, has the caption "GI".
        /// </summary>
        private static PaymentScreenButton Button => Till.PaymentScreenButtons.Single(x => x.Caption == "GI");

        [Fact]
        public void MarkFollowsTheStoredGuestInfo_ClickClearsItOrOpensTheWindow()
        {
            var withInfo = OpenOrder(Guid.NewGuid(), 10, GuestInfo);
            var without = OpenOrder(Guid.NewGuid(), 10, null);
            // Entering the payment screen sets the mark from the order's stored data: off for the
            // order without guest info, on for the one with it.
            Till.EnterPaymentScreen(without);
            Assert.False(Button.IsChecked);
            Till.EnterPaymentScreen(withInfo);
            Assert.True(Button.IsChecked);

            // A click on a marked button unmarks it but leaves the stored JSON as it was.
            Till.ClickPaymentScreenButton("GI", withInfo);
            Assert.False(Button.IsChecked);
            Assert.Equal(GuestInfo, withInfo.ExternalData["GuestInfo"].Value);

            // The window: Cancel keeps what is stored, OK stores what was entered.
            var guestInfoButton = (GuestInfoButton)DIContainer.Instance.GetHostedService<IGuestInfoButton>();
            // Reset to null on every window call, so the later Assert.Null proves the window was
            // opened with no data rather than not opened.
            CustomerData shownInWindow = null;
            guestInfoButton.ShowGuestInfoWindow = guestInfo =>
            {
                shownInWindow = guestInfo;
                return null;
            };
            // The button is unmarked now, so this click opens the window filled with the stored
            // guest; Cancel keeps that data, so the mark comes back on.
            Till.ClickPaymentScreenButton("GI", withInfo);
            Assert.Equal("Omar Haddad", shownInWindow.Name);
            Assert.True(Button.IsChecked);

            Till.EnterPaymentScreen(without);
            Till.ClickPaymentScreenButton("GI", without);
            Assert.Null(shownInWindow);
            Assert.False(Button.IsChecked);
            Assert.Empty(without.ExternalData);

            // OK: the returned customer is stored as hidden external data, and the enum value TN
            // serializes so that it reads back as "TN".
            guestInfoButton.ShowGuestInfoWindow = _ => new CustomerData { CustomerType = CustomerType.TN, CustomerId = "1234", Name = "Petra Foods" };
            Till.ClickPaymentScreenButton("GI", without);
            Assert.True(Button.IsChecked);
            Assert.True(without.ExternalData["GuestInfo"].Hidden);
            var stored = JsonConvert.DeserializeObject<CustomerData>(without.ExternalData["GuestInfo"].Value);
            Assert.Equal("TN 1234 Petra Foods", $"{stored.CustomerType} {stored.CustomerId} {stored.Name}");
        }

        [Fact]
        public void AboveTheSumGuestInfoNeedsTheMark_TheMarkedGuestIsTheCustomer()
        {
            // The order gets this cheque's sum and guest info, but the click that follows unmarks
            // the button, so this receipt is sent with guest info present but unmarked.
            var chequeTask = Cheque(Guid.NewGuid(), false, Sale("Mixed grill", 29m, 2, 16));
            var order = OpenOrder(chequeTask.OrderId, chequeTask.ResultSum, GuestInfo);
            Till.EnterPaymentScreen(order);
            Till.ClickPaymentScreenButton("GI", order);

            // A refused receipt stores nothing and sends nothing to the server.
            Assert.Null(PrintAgain(chequeTask));
            Assert.Contains($"Receipt {chequeTask.OrderNumber} not printed: Organization info required", Shown);
            Assert.Empty(Stored(chequeTask.OrderId));
            Assert.Empty(Server.Received);

            Assert.Single(Print(chequeTask, GuestInfo));
            // The last invoice sent is the one for this receipt; the customer type NIN becomes the
            // schemeID of the party's ID.
            var party = Server.Received.Last().Element(Cac + "AccountingCustomerParty").Element(Cac + "Party");
            Assert.Equal("NIN", (string)party.Element(Cac + "PartyIdentification").Element(Cbc + "ID").Attribute("schemeID"));
            // Each element's Value joins the text of all its children, so the postal address reads
            // as postal code, city id and "JO" run together.
            Assert.Equal(new[] { "9871234567", "11183JO-AMJO", "Omar Haddad", "+962791234567" },
                new[] { "PartyIdentification", "PostalAddress", "PartyLegalEntity", "AccountingContact" }.Select(x => party.Element(Cac + x).Value));

            // Below the sum, unmarked or with no guest info, the receipt goes out without a
            // customer; above it, no guest info is refused too.
            var belowTheSum = Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16));
            order = OpenOrder(belowTheSum.OrderId, belowTheSum.ResultSum, GuestInfo);
            Till.EnterPaymentScreen(order);
            Till.ClickPaymentScreenButton("GI", order);
            Assert.Single(PrintAgain(belowTheSum));
            Assert.Single(Print(Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16))));
            // Skip(1) passes over the invoice with the customer party; the two below-the-sum
            // invoices after it carry an empty AccountingCustomerParty.
            Assert.All(Server.Received.Skip(1), x => Assert.True(x.Element(Cac + "AccountingCustomerParty").IsEmpty));

            var withoutInfo = Cheque(Guid.NewGuid(), false, Sale("Mixed grill", 29m, 2, 16));
            Assert.Null(Print(withoutInfo));
            Assert.Contains($"Receipt {withoutInfo.OrderNumber} not printed: Organization info required", Shown);
            // The refused receipt adds no invoice, so the count stays at the three sent before.
            Assert.Equal(3, Server.Received.Count);
        }
    }
}
