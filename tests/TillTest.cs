using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using InProcessTill;
using JoFotaraServer;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.JoFotaraPlugin;
using Resto.Front.Api.JoFotaraPlugin.Properties;
using Resto.Front.Api.JoFotaraPlugin.Sql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One till for the whole run (the plug-in keeps the till's services and its store once it has
    /// started), and for each test a started plug-in, an empty store and a JoFotara replacement on
    /// the port the tests' App.config names.
    /// </summary>
    public abstract class TillTest : IDisposable
    {
        protected static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        protected static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        protected static readonly Till Till = new Till(Path.Combine(Path.GetTempPath(), $"jofotara-tests-{Guid.NewGuid():N}"));
        private static int _orderNumber = 1000;

        protected JoFotaraPlugin Plugin = new JoFotaraPlugin();
        protected Server Server = StartServer();
        protected readonly JofotaraContext Store = JofotaraContext.GetInstance(null);
        private readonly int _shownBefore = Till.Shown.Count;

        protected TillTest()
        {
            Console.SetIn(new StringReader(string.Empty));
            Store.Orders.DeleteAllOnSubmit(Store.Orders);
            Store.SubmitChanges();
        }

        public virtual void Dispose()
        {
            Plugin.Dispose();
            Server.Dispose();
        }

        protected static Server StartServer(string secretKey = "test-secret")
        {
            var server = new Server(18490, "test-client", secretKey);
            server.Start();
            return server;
        }

        /// <summary>Runs the body with one setting changed, then puts the setting back.</summary>
        protected static void WithSetting(string name, object value, Action body)
        {
            var old = Settings.Default[name];
            Settings.Default[name] = value;
            try
            {
                body();
            }
            finally
            {
                Settings.Default[name] = old;
            }
        }

        protected static ChequeSale Sale(string name, decimal price, decimal amount, decimal? vat, decimal discount = 0, decimal increase = 0) =>
            new ChequeSale(name, name.Length.ToString(), price, amount, null, null, vat, discount, increase, price * amount - discount + increase, null, null);

        protected static ChequeTask Cheque(Guid orderId, bool isRefund, params ChequeSale[] sales) =>
            JObject.FromObject(new
            {
                OrderId = orderId,
                OrderNumber = ++_orderNumber,
                OpenTime = new DateTime(2026, 12, 14, 12, 0, 0),
                IsRefund = isRefund,
                ResultSum = sales.Sum(x => x.Sum),
                Sales = sales
            }).ToObject<ChequeTask>();

        /// <summary>
        /// Does what the till does for a receipt: opens the order (with the guest info it holds),
        /// enters the payment screen and prints. The answers are the cashier's popup choices.
        /// </summary>
        protected static List<Document> Print(ChequeTask chequeTask, string guestInfo = null, params string[] answers)
        {
            Till.EnterPaymentScreen(OpenOrder(chequeTask.OrderId, chequeTask.ResultSum, guestInfo));
            return PrintAgain(chequeTask, answers);
        }

        protected static Order OpenOrder(Guid id, decimal resultSum, string guestInfo)
        {
            var order = Till.OpenOrder(id, resultSum);
            if (guestInfo != null)
                order.ExternalData["GuestInfo"] = new ExternalDataItem(guestInfo, true);
            return order;
        }

        protected static List<Document> PrintAgain(ChequeTask chequeTask, params string[] answers)
        {
            Console.SetIn(new StringReader(string.Join("\n", answers)));
            return Till.PrintReceipt(chequeTask);
        }

        protected List<Orders> Stored(Guid orderId) => Store.Orders.Where(x => x.OrderId == orderId).OrderBy(x => x.Id).ToList();

        /// <summary>What the till has shown during this test.</summary>
        protected string Shown => string.Join("\n", Till.Shown.Skip(_shownBefore));
    }
}
