// Stand-in for the till, the host program that loads the plug-in (it is not rebuilt here): a plain
// in-process till that implements the services the plug-in calls. It keeps the registered cheque
// processors, the plug-ins-menu and payment-screen buttons, the orders with their external data, the
// data storage folder, whether cafe sessions are open and the terminal culture. Messages and popups
// go to standard output (a popup takes the cashier's choice from standard input), the log to
// till.log in the data storage folder. A receipt prints the way the till prints one: each
// processor's BeforeDoChequeAction, the receipt with the documents they add, then AfterDoChequeAction.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace InProcessTill
{
    public sealed class Order : IOrder
    {
        public Guid Id { get; set; }
        public decimal ResultSum { get; set; }
        public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
    }

    public sealed class PaymentScreenButton
    {
        public Guid Id { get; set; }
        public string Caption { get; set; }
        public bool IsChecked { get; set; }
        public bool IsVisible { get; set; }

        public Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> Callback { get; set; }
    }

    public sealed class Till : IOperationService, INotificationService, IIntegrationService, IViewManager, ILog
    {
        private readonly Subject<(CultureInfo, CultureInfo)> _cultureChanged = new Subject<(CultureInfo, CultureInfo)>();
        private readonly Subject<(IOrder, IViewManager)> _navigatingToPaymentScreen = new Subject<(IOrder, IViewManager)>();
        private readonly string _dataStorageDirectory;
        private readonly string _logPath;

        /// <summary>Opens the till and hands its services to the plug-in API.</summary>
        public Till(string dataStorageDirectory)
        {
            _dataStorageDirectory = Path.GetFullPath(dataStorageDirectory);
            Directory.CreateDirectory(_dataStorageDirectory);
            _logPath = Path.Combine(_dataStorageDirectory, "till.log");
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.ShutdownHandler = () =>
            {
                IsShutDown = true;
                Say("The plug-in asked to be shut down.");
            };
        }

        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();
        public Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> PluginsMenuButtons { get; } = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
        public List<PaymentScreenButton> PaymentScreenButtons { get; } = new List<PaymentScreenButton>();
        public Dictionary<Guid, Order> Orders { get; } = new Dictionary<Guid, Order>();
        public bool CafeSessionsOpen { get; set; }
        public bool IsShutDown { get; private set; }
        public CultureInfo Culture { get; private set; } = CultureInfo.CurrentCulture;
        public CultureInfo UICulture { get; private set; } = CultureInfo.CurrentUICulture;

        /// <summary>Every message, popup and receipt line the till has shown, in order.</summary>
        public List<string> Shown { get; } = new List<string>();

        public Order OpenOrder(Guid id, decimal resultSum)
        {
            var order = new Order { Id = id, ResultSum = resultSum };
            Orders[id] = order;
            return order;
        }

        public void EnterPaymentScreen(Order order) => _navigatingToPaymentScreen.OnNext((order, this));

        public void ClickPaymentScreenButton(string caption, Order order)
        {
            var button = PaymentScreenButtons.Single(x => x.Caption == caption);
            Say($"Button '{caption}' clicked.");
            button.Callback((order, this, this, (button.Id, button.Caption, button.IsChecked, button.Caption)));
        }

        public void ChangeCulture(CultureInfo culture, CultureInfo uiCulture)
        {
            Culture = culture;
            UICulture = uiCulture;
            _cultureChanged.OnNext((culture, uiCulture));
        }

        /// <summary>
        /// Prints the receipt and returns the documents printed after it, or null when a processor
        /// stopped the print.
        /// </summary>
        public List<Document> PrintReceipt(ChequeTask chequeTask)
        {
            var documents = new List<Document>();
            try
            {
                foreach (var processor in ChequeTaskProcessors.ToList())
                {
                    var result = processor.BeforeDoChequeAction(chequeTask, null, new CashRegisterChequeExtensions(), this);
                    documents.AddRange(result?.AfterCheque ?? new List<Document>());
                }
            }
            catch (Exception e) when (e is PaymentActionFailedException || e is OperationCanceledException)
            {
                Say($"Receipt {chequeTask.OrderNumber} not printed: {e.Message}");
                return null;
            }

            Say($"----- receipt {chequeTask.OrderNumber}{(chequeTask.IsRefund ? " (refund)" : "")} -----");
            foreach (var sale in chequeTask.Sales)
                Say($"{sale.Name}  {sale.Amount} x {sale.Price} = {sale.Sum}  (VAT {sale.Vat} %)");
            Say($"Total {chequeTask.ResultSum}");
            foreach (var document in documents)
                Say(document.Markup.ToString());
            Say("-----");

            foreach (var processor in ChequeTaskProcessors.ToList())
                processor.AfterDoChequeAction(chequeTask, new PostResult(), null, this, this);
            return documents;
        }

        private void Say(string text)
        {
            lock (Shown)
                Shown.Add(text);
            Console.WriteLine(text);
        }

        private void WriteLog(string level, string message)
        {
            lock (_logPath)
                File.AppendAllText(_logPath, $"{DateTime.Now:HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }

        public void Info(string message) => WriteLog("INFO", message);
        public void Warn(string message) => WriteLog("WARN", message);
        public void Error(string message) => WriteLog("ERROR", message);
        public void Error(string message, Exception exception) => WriteLog("ERROR", $"{message}{Environment.NewLine}{exception}");

        public string GetDataStorageDirectoryPath() => _dataStorageDirectory;

        public IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged => _cultureChanged;
        public IObservable<(IOrder order, IViewManager viewManager)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor)
        {
            ChequeTaskProcessors.Add(chequeTaskProcessor);
            return Disposable.Create(() => ChequeTaskProcessors.Remove(chequeTaskProcessor));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            PluginsMenuButtons.Add(caption, callback);
            return Disposable.Create(() => PluginsMenuButtons.Remove(caption));
        }

        public (Guid buttonId, IDisposable registration) AddButtonToPaymentScreen(string caption, bool isChecked, bool isVisible,
            Action<(IOrder order, IOperationService operationService, IViewManager viewManager, (Guid instanceId, string caption, bool isChecked, string staticName) button)> callback,
            string imagePath = null)
        {
            var button = new PaymentScreenButton { Id = Guid.NewGuid(), Caption = caption, IsChecked = isChecked, IsVisible = isVisible, Callback = x => callback(x) };
            PaymentScreenButtons.Add(button);
            return (button.Id, Disposable.Create(() => PaymentScreenButtons.Remove(button)));
        }

        public void UpdatePaymentScreenButtonState(Guid buttonId, string caption, bool? isChecked, bool? isVisible = null, string imagePath = null)
        {
            var button = PaymentScreenButtons.Single(x => x.Id == buttonId);
            button.Caption = caption ?? button.Caption;
            button.IsChecked = isChecked ?? button.IsChecked;
            button.IsVisible = isVisible ?? button.IsVisible;
            Say($"Button '{button.Caption}' is {(button.IsChecked ? "marked" : "not marked")}.");
        }

        public void AddErrorMessage(string message, string title) => Say($"[error] {title}: {message}");
        public void AddWarningMessage(string message, string title, TimeSpan duration) => Say($"[warning] {title}: {message}");
        public void AddNotificationMessage(string message, string title, TimeSpan duration) => Say($"[notification] {title}: {message}");

        public bool IsAllCafeSessionsClosed() => !CafeSessionsOpen;

        public IOrder GetOrderById(Guid orderId) => Orders[orderId];

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            Orders[((Order)order).Id].ExternalData.TryGetValue(key, out var item) ? item.Value : null;

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials)
        {
            if (credentials == null)
                throw new UnauthorizedAccessException("Changing an order needs credentials.");
            Orders[((Order)order).Id].ExternalData[key] = item;
        }

        public HostTerminalSettings GetHostTerminalSettings() => new HostTerminalSettings { Culture = Culture, UICulture = UICulture };

        /// <summary>Shows the popup and reads the cashier's choice (a button's text or number); the end of input picks the first button.</summary>
        public bool? ShowYesNoCancelPopup(string title, string message, string yesButtonText, string noButtonText, string cancelButtonText)
        {
            var buttons = new[] { yesButtonText, noButtonText, cancelButtonText };
            Say($"[popup] {title}: {message}");
            while (true)
            {
                Say($"  choose 1 {yesButtonText} / 2 {noButtonText} / 3 {cancelButtonText}:");
                var answer = Console.ReadLine()?.Trim();
                var index = answer == null ? 0
                    : int.TryParse(answer, out var number) ? number - 1
                    : Array.FindIndex(buttons, x => x.Equals(answer, StringComparison.OrdinalIgnoreCase));
                if (index < 0 || index >= buttons.Length)
                    continue;
                Say($"  -> {buttons[index]}");
                return index == 0 ? true : index == 1 ? false : (bool?)null;
            }
        }

        public void ShowOkPopup(string title, string message, string okButtonText) => Say($"[popup] {title}: {message}{Environment.NewLine}  [{okButtonText}]");
    }
}
