/*
 * Hooks into cheque printing so each cheque is turned into a JoFotara e-invoice request before it
 * is printed, and resends unfinished ones in the background. BeforeDoCheckAction rebuilds the
 * cheque's sale lines and records the task through JofotaraContext. It then sends the invoice
 * through Uploader and, on an accepted status, returns a QR code document to print after the
 * cheque. A System.Threading.Timer drives BackgroundService, which reads the orders the database
 * reports as not finished and resends them one at a time in Id order. The timer is stopped while a
 * live cheque is sent or the queue window opens, and started again afterwards; StopTimer and each
 * background pass share _activeTasksLock, so a stop waits for a running pass.
 */
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.JoFotaraPlugin;
using Resto.Front.Api.JoFotaraPlugin.Dto;
using Resto.Front.Api.JoFotaraPlugin.Messages;
using Resto.Front.Api.JoFotaraPlugin.PluginWindows;
using Resto.Front.Api.JoFotaraPlugin.Properties;
using Resto.Front.Api.JoFotaraPlugin.Sql;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Xml.Linq;

#nullable disable
namespace Resto.Front.Api.JoFotaraPlugin
{
    /// <summary>
    /// A non-primary cheque task processor that owns the timer, the database context and the
    /// plugins-menu subscription; Dispose releases the timer and the subscription.
    /// </summary>
    public class JoFotaraChequeTaskProcessor : IChequeTaskProcessor, IDisposable
    {
        #region Constructor

        /// <summary>
        /// One instance serves the live cheque path, the background pass and the queue window,
        /// which all send through it.
        /// </summary>
        private readonly Uploader uploader;
        /// <summary>
        /// Made once by CreateDB in the constructor and shared with the queue window and the
        /// background pass; it stores tasks before sending and updates them after an accepted
        /// response.
        /// </summary>
        private JofotaraContext jofotaraContext;
        /// <summary>
        /// Set true while a background pass holds the lock and false in its finally block; volatile
        /// so a write made on a pool thread is seen by other threads.
        /// </summary>
        private volatile bool InAction;
        /// <summary>
        /// Null whenever the timer is stopped: StartTimer creates a timer only when this is null,
        /// and StopTimer disposes and clears it under the lock.
        /// </summary>
        private System.Threading.Timer _timer;

        public JoFotaraChequeTaskProcessor()
        {
            // The context must exist before StartTimer, because the first background pass, due 20
            // seconds later, reads unfinished orders from it.
            JofotaraContext.CreateDB(uploadToConsentment: true, conn: out jofotaraContext);
            uploader = new Uploader();
            StartTimer();
            PluginContext.Log.Info("JoFotaraChequeTaskProcessor started");
            // _subscribtions already exists here because field initializers run before the
            // constructor body; keeping the button registration in it lets Dispose remove the
            // button.
            _subscribtions.Add(
                PluginContext.Operations.AddButtonToPluginsMenu(
                    "JoFotara tasks",
                    ButtonTasks
                    )
                );
        }

        /// <summary>
        /// Opens the task queue window with the shared uploader and context. StopTimer runs first
        /// and waits for a background pass that holds the lock, so no pass is sending while the
        /// window opens; the timer is started again once ShowWindow returns.
        /// </summary>
        private void ButtonTasks((IViewManager viewManager, IReceiptPrinter receiptPrinter) obj)
        {
            StopTimer();
            IikoWindows.Helpers.ShowWindow<QueueView, QueueMvcProperties, object>(
                new QueueMvcProperties
                {
                    Debug = true,
                    HeaderText = "JoFotara TaskList",
                    Uploader = this.uploader,
                    Context = jofotaraContext
                }
            );
            StartTimer();
        }

        /// <summary>
        /// Stops and disposes the timer first, which waits for a running pass, then releases the
        /// menu button subscription.
        /// </summary>
        public void Dispose()
        {
            StopTimer();
            _subscribtions?.Dispose();
        }

        #endregion


        #region Tasks

        public bool IsPrimary => false;

        /// <summary>
        /// Runs before the cheque is printed. It stops the timer, rebuilds the sale lines into a
        /// new ChequeTask, then stores and sends it as an e-invoice, and returns a QR code to print
        /// after the cheque. Every failure is caught: the user can view the details and go on
        /// without the QR code, or cancel, which throws OperationCanceledException.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            PluginContext.Log.Info("BeforeDoCheckAction :: started");
            // The timer stays stopped until AfterDoCheckAction or the menu window starts it again.
            StopTimer();
            BeforeDoCheckActionResult result = new BeforeDoCheckActionResult();
            PluginContext.Log.Info($"BeforeDoCheckAction ::\n{PluginHelpers.ToJson(chequeTask)}");
            try
            {
                // Every header field is copied into a new task. Sales gets a fresh list on the
                // copy, so the caller's task and its sale list are only read.
                ChequeTask newTask = new ChequeTask(
                    cashPayment: chequeTask.CashPayment,
                    settlementAddress: chequeTask.SettlementAddress,
                    settlementPlace: chequeTask.SettlementPlace,
                    customerDetailsInfo: chequeTask.CustomerDetailsInfo,
                    isRefund: chequeTask.IsRefund,
                    isCancellation: chequeTask.IsCancellation,
                    cancellingSaleNumber: chequeTask.CancellingSaleNumber,
                    discountPercent: chequeTask.DiscountPercent,
                    increasePercent: chequeTask.IncreasePercent,
                    resultSum: chequeTask.ResultSum,
                    discountSum: chequeTask.DiscountSum,
                    increaseSum: chequeTask.IncreaseSum,
                    prepaymentSum: chequeTask.PrepaymentSum,
                    tableNumberLocalized: chequeTask.TableNumberLocalized,
                    orderId: chequeTask.OrderId,
                    orderNumber: chequeTask.OrderNumber,
                    tableNumber: chequeTask.TableNumber,
                    printVat: chequeTask.PrintVat,
                    printArticle: chequeTask.PrintArticle,
                    textAfterCheque: chequeTask.TextAfterCheque,
                    textBeforeCheque: chequeTask.TextBeforeCheque,
                    id: chequeTask.Id,
                    cashier: chequeTask.CashierName,
                    cashierId: chequeTask.CashierId,
                    cashierTaxpayerId: chequeTask.CashierTaxpayerId)
                {
                    CashPayments = chequeTask.CashPayments,
                    CardPayments = chequeTask.CardPayments,
                    CreditSum = chequeTask.CreditSum,
                    ConsiderationSum = chequeTask.ConsiderationSum,
                    RoundSum = chequeTask.RoundSum,
                    BillNumber = chequeTask.BillNumber,
                    OperationTime = chequeTask.OperationTime,
                    OpenTime = chequeTask.OpenTime,
                    IsOfdElectronicChequeOnly = chequeTask.IsOfdElectronicChequeOnly,
                    OfdPhoneNumber = chequeTask.OfdPhoneNumber,
                    OfdEmail = chequeTask.OfdEmail,
                    TaxationSystem = chequeTask.TaxationSystem,
                    PrepaymentIds = chequeTask.PrepaymentIds,
                    IsProductRefund = chequeTask.IsProductRefund,
                    AdditionalChequeAttribute = chequeTask.AdditionalChequeAttribute,
                    IsPaymentTypeFastReplacement = chequeTask.IsPaymentTypeFastReplacement,
                    EInvoiceType = chequeTask.EInvoiceType
                };
                // The copy starts with no sales; the loop below adds every line back, either
                // unchanged, split in two, or with its increase moved out.
                newTask.Sales = new List<ChequeSale>();
                // Holds at most one surcharge line per surcharge name; these lines are appended
                // after all regular lines.
                List<ChequeSale> surcharge = new List<ChequeSale>();

                foreach (ChequeSale item in chequeTask.Sales)
                {
                    // A line's VAT is kept only if it is one of PluginHelpers.DefaultTaxes; a null
                    // or unlisted rate is replaced by Settings.Default.DefaultTax.
                    decimal vatRate = Settings.Default.DefaultTax;
                    if (item.Vat != null && PluginHelpers.DefaultTaxes.Contains((decimal)item.Vat))
                    {
                        vatRate = (decimal)item.Vat;
                    }

                    // Копия текущей позиции с учётом дефолтной ставки НДС
                    ChequeSale _chequeSale = new ChequeSale(
                        name: item.Name,
                        code: item.Code,
                        price: item.Price,
                        amount: item.Amount,
                        guestName: item.GuestName,
                        section: item.Section,
                        vat: vatRate,
                        discountSum: item.DiscountSum,
                        increaseSum: item.IncreaseSum,
                        sum: item.Sum,
                        taxId: item.TaxId,
                        transferType: item.TransferType
                        )
                    {
                        IsTaxable = item.IsTaxable,
                        Comment = item.Comment,
                        CommodityCode = item.CommodityCode,
                        CommodityMark = item.CommodityMark,
                        Discount = item.Discount,
                        Increase = item.Increase,
                        ItemCategory = item.ItemCategory,
                        Contractor = item.Contractor,
                        GtinCode = item.GtinCode,
                        ProductId = item.ProductId,
                        TaricCode = item.TaricCode,
                        IsCalculated = item.IsCalculated,
                        IsSplitVat = item.IsSplitVat
                    };

                    // Переносим НДС с надбавки в отдельную позицию
                    if (_chequeSale.IncreaseSum > 0)
                    {
                        // The base line for a surcharged item is Amount * Price less its discount,
                        // with the increase cleared. For example, 2 x 5.00 with a discount of 1.00
                        // gives a base Sum of 9.00.
                        decimal increasePrice = (_chequeSale.Amount ?? 0M) * (_chequeSale.Price ?? 0M) - (_chequeSale.DiscountSum ?? 0M);
                        // The comparison IncreaseSum > 0 is false when IncreaseSum is null, so
                        // such lines fall through to the discount or plain branch. A line with
                        // both an increase and a discount goes only through this branch: its
                        // discount stays on the base line and is not split, and the whole increase
                        // moves to a surcharge line.
                        decimal increaseVat = (decimal)_chequeSale.IncreaseSum;

                        // Создаём копию позиции без НДС НП для надбавки
                        newTask.Sales.Add(
                            new ChequeSale(
                                name: _chequeSale.Name,
                                code: _chequeSale.Code,
                                price: _chequeSale.Price,
                                amount: _chequeSale.Amount,
                                guestName: _chequeSale.GuestName,
                                section: _chequeSale.Section,
                                vat: _chequeSale.Vat,
                                discountSum: _chequeSale.DiscountSum,
                                increaseSum: 0M,
                                sum: increasePrice,
                                taxId: _chequeSale.TaxId,
                                transferType: _chequeSale.TransferType
                                )
                            {
                                IsTaxable = _chequeSale.IsTaxable,
                                Comment = _chequeSale.Comment,
                                CommodityCode = _chequeSale.CommodityCode,
                                CommodityMark = _chequeSale.CommodityMark,
                                Discount = _chequeSale.Discount,
                                Increase = 0,
                                ItemCategory = _chequeSale.ItemCategory,
                                Contractor = _chequeSale.Contractor,
                                GtinCode = _chequeSale.GtinCode,
                                ProductId = _chequeSale.ProductId,
                                TaricCode = _chequeSale.TaricCode,
                                IsCalculated = _chequeSale.IsCalculated,
                                IsSplitVat = _chequeSale.IsSplitVat
                            }
                            );

                        // Если у нас есть налог -> надбавка, добавляем его как отдельную позицию
                        string saleVat = PluginHelpers.GetSurchargeName(_chequeSale.Vat ?? vatRate);
                        // Surcharge lines are matched by the name GetSurchargeName returns for the
                        // VAT rate, so increases are pooled per name. For example, increases of
                        // 1.50 and 0.50 on two lines that map to the same name give one line with
                        // Amount 1, Price 2.00 and Sum 2.00.
                        ChequeSale temp = surcharge.FirstOrDefault(x => x.Name.Equals(saleVat));
                        if (temp == null)
                        {
                            // Надбавка только с НДС
                            PluginContext.Log.Info($"BeforeDoCheckAction :: Create surcharge position '{saleVat}'.");
                            // The first line for a name gets code "0000", Amount 1 and a Price
                            // equal to its Sum. It copies guest, section, VAT and the other
                            // attributes from the line that created it; later lines with the same
                            // name only add money to it.
                            surcharge.Add(
                                new ChequeSale(
                                    name: saleVat,
                                    code: "0000",
                                    price: increaseVat,
                                    amount: 1M,
                                    guestName: _chequeSale.GuestName,
                                    section: _chequeSale.Section,
                                    vat: _chequeSale.Vat,
                                    discountSum: 0M,
                                    increaseSum: 0M,
                                    sum: increaseVat,
                                    taxId: _chequeSale.TaxId,
                                    transferType: _chequeSale.TransferType
                                    )
                                {
                                    IsTaxable = _chequeSale.IsTaxable,
                                    Comment = _chequeSale.Comment,
                                    CommodityCode = _chequeSale.CommodityCode,
                                    CommodityMark = _chequeSale.CommodityMark,
                                    Discount = 0,
                                    Increase = 0,
                                    ItemCategory = _chequeSale.ItemCategory,
                                    Contractor = _chequeSale.Contractor,
                                    GtinCode = _chequeSale.GtinCode,
                                    ProductId = _chequeSale.ProductId,
                                    TaricCode = _chequeSale.TaricCode,
                                    IsCalculated = _chequeSale.IsCalculated,
                                    IsSplitVat = _chequeSale.IsSplitVat
                                }
                                );
                        }
                        else
                        {
                            // Price and Sum rise together, so Amount 1 times Price still equals
                            // Sum.
                            temp.Price += increaseVat;
                            temp.Sum += increaseVat;
                        }
                    }
                    // Первый этап - проверяем есть ли разбиение скидки на количество
                    else if (_chequeSale.DiscountSum > 0)
                    {
                        // A null Amount counts as 0. Decimal division by 0 throws
                        // DivideByZeroException, which the outer catch turns into the error popup.
                        decimal _countPos = _chequeSale.Amount ?? 0M;
                        decimal _oneDiscount = (decimal)_chequeSale.DiscountSum / _countPos;
                        decimal _amountDiscount = _oneDiscount * _countPos;
                        // This is the remainder lost in the division. For example,
                        // 3.3333333333333333333333333333 * 3 - 10 gives
                        // -0.0000000000000000000000000001. Whenever it is not zero over more than
                        // one unit, one unit is split off to absorb it; a weighed line below one
                        // unit stays whole.
                        decimal _checkDiscount = _amountDiscount - (decimal)_chequeSale.DiscountSum;
                        // Добавляем позицию со скидкой, в которой нет скидки в 1 копейку
                        if (_checkDiscount != 0 && _countPos > 1)
                        {
                            // One unit is split off and carries the per-unit discount plus the
                            // lost remainder. For 10 off 3 units, _discountCount is
                            // 3.3333333333333333333333333334 on 1 unit. The other 2 units below
                            // get 6.6666666666666666666666666666, and the two add back to exactly
                            // 10.
                            _countPos -= 1;
                            decimal _discountCount = _oneDiscount - _checkDiscount;
                            newTask.Sales.Add(new ChequeSale(
                                name: _chequeSale.Name,
                                code: _chequeSale.Code,
                                price: _chequeSale.Price,
                                amount: 1M,
                                guestName: _chequeSale.GuestName,
                                section: _chequeSale.Section,
                                vat: _chequeSale.Vat,
                                discountSum: _discountCount,
                                increaseSum: _chequeSale.IncreaseSum,
                                sum: _chequeSale.Price - _discountCount,
                                taxId: _chequeSale.TaxId,
                                transferType: _chequeSale.TransferType
                                )
                            {
                                IsTaxable = _chequeSale.IsTaxable,
                                Comment = _chequeSale.Comment,
                                CommodityCode = _chequeSale.CommodityCode,
                                CommodityMark = _chequeSale.CommodityMark,
                                Discount = _chequeSale.Discount,
                                Increase = _chequeSale.Increase,
                                ItemCategory = _chequeSale.ItemCategory,
                                Contractor = _chequeSale.Contractor,
                                GtinCode = _chequeSale.GtinCode,
                                ProductId = _chequeSale.ProductId,
                                TaricCode = _chequeSale.TaricCode,
                                IsCalculated = _chequeSale.IsCalculated,
                                IsSplitVat = _chequeSale.IsSplitVat
                            });
                            PluginContext.Log.Warn($"BeforeDoCheckAction :: {_chequeSale.Name} ({_chequeSale.Code}) splitted. Discount issue...");
                        }
                        // The remaining units carry _oneDiscount each; with no split this covers
                        // the whole Amount. Sum is Price times units less that discount: with
                        // Price 5 and 2 units left in the example above, it is 10 -
                        // 6.6666666666666666666666666666 = 3.3333333333333333333333333334.
                        decimal _discountTransfer = _oneDiscount * _countPos;
                        decimal _priceTransfer = (_chequeSale.Price ?? 0M) * _countPos - _oneDiscount * _countPos;
                        newTask.Sales.Add(new ChequeSale(
                            name: _chequeSale.Name,
                            code: _chequeSale.Code,
                            price: _chequeSale.Price,
                            amount: _countPos,
                            guestName: _chequeSale.GuestName,
                            section: _chequeSale.Section,
                            vat: _chequeSale.Vat,
                            discountSum: _discountTransfer,
                            increaseSum: _chequeSale.IncreaseSum,
                            sum: _priceTransfer,
                            taxId: _chequeSale.TaxId,
                            transferType: _chequeSale.TransferType
                            )
                        {
                            IsTaxable = _chequeSale.IsTaxable,
                            Comment = _chequeSale.Comment,
                            CommodityCode = _chequeSale.CommodityCode,
                            CommodityMark = _chequeSale.CommodityMark,
                            Discount = _chequeSale.Discount,
                            Increase = _chequeSale.Increase,
                            ItemCategory = _chequeSale.ItemCategory,
                            Contractor = _chequeSale.Contractor,
                            GtinCode = _chequeSale.GtinCode,
                            ProductId = _chequeSale.ProductId,
                            TaricCode = _chequeSale.TaricCode,
                            IsCalculated = _chequeSale.IsCalculated,
                            IsSplitVat = _chequeSale.IsSplitVat
                        });
                    }
                    else
                    {
                        // Обработка обычных позиций
                        newTask.Sales.Add(_chequeSale);
                    }
                }

                // Если мы на выходе имеем надбавку, добавляем позиции с надбавкой
                if (surcharge.Any())
                {
                    // Surcharge lines follow every regular line, in the order their names first
                    // appeared.
                    newTask.Sales.AddRange(surcharge);
                }

                // The rebuilt task is stored before anything is sent. UpdateRequest below runs
                // only after an accepted status, so a failed send leaves the stored record without
                // that update.
                jofotaraContext.AddRequestBeforeSend(newTask);
                // The invoice is built from the rebuilt lines, so split lines and surcharge lines
                // appear in it as separate items.
                JoFotaraInvoice jofotaraInvoice = PluginHelpers.CreateXmlRequest(newTask);
                // The call returns the response directly, so the cheque waits for the service's
                // answer.
                JoFotaraResponse requestResult = uploader.DirectRequest<JoFotaraInvoice, JoFotaraResponse>(jofotaraInvoice);
                // The checks run in order: no response, then an Error text, then an empty status,
                // then a status other than the two accepted ones. Each throws to the catch below.
                if (requestResult == null)
                {
                    throw new Exception("Invalid response message");
                }
                if (!String.IsNullOrEmpty(requestResult.Error))
                {
                    throw new Exception(requestResult.Error);
                }
                if (!String.IsNullOrEmpty(requestResult.EinvStatus))
                {
                    // Only SUBMITTED and ALREADY_SUBMITTED pass; string.Equals here is an exact,
                    // case-sensitive comparison.
                    if (!requestResult.EinvStatus.Equals("SUBMITTED") && !requestResult.EinvStatus.Equals("ALREADY_SUBMITTED"))
                    {
                        List<string> requestMessages = new List<string>()
                        {
                            $"Response status is : {requestResult.EinvStatus}"
                        };
                        // Only NOT_SUBMITTED adds the service's messages; any other rejected
                        // status reports just its status line. The sections come in the order
                        // INFO, WARNINGS, ERRORS, each left out when its list is null or empty,
                        // with the messages of each list joined by commas.
                        if (
                            requestResult.EinvStatus.Equals("NOT_SUBMITTED")
                            )
                        {
                            // Описание ошибки
                            if (
                            requestResult.EinvResults.Info != null && requestResult.EinvResults.Info.Any()
                            )
                            {
                                requestMessages.Add("\nINFO:");
                                List<string> messages = new List<string>();
                                requestResult.EinvResults.Info.ForEach(msg =>
                                {
                                    messages.Add(msg.EinvMessage);
                                });
                                requestMessages.Add(String.Join(", ", messages));
                            }
                            if (
                            requestResult.EinvResults.Warnings != null && requestResult.EinvResults.Warnings.Any()
                            )
                            {
                                requestMessages.Add("\nWARNINGS:");
                                List<string> messages = new List<string>();
                                requestResult.EinvResults.Warnings.ForEach(msg =>
                                {
                                    messages.Add(msg.EinvMessage);
                                });
                                requestMessages.Add(String.Join(", ", messages));
                            }
                            if (
                            requestResult.EinvResults.Errors != null && requestResult.EinvResults.Errors.Any()
                            )
                            {
                                requestMessages.Add("\nERRORS:");
                                List<string> messages = new List<string>();
                                requestResult.EinvResults.Errors.ForEach(msg =>
                                {
                                    messages.Add(msg.EinvMessage);
                                });
                                requestMessages.Add(String.Join(", ", messages));
                            }
                        }
                        // The parts are joined with newlines, and each heading already starts with
                        // one, so the sections are separated by a blank line in the popup.
                        throw new Exception(string.Join("\n", requestMessages));
                    }
                }
                else
                {
                    // An empty status string is handled the same as a missing one.
                    throw new Exception("EinvStatus is null");
                }

                // This is given the original task as received, not the rebuilt copy that was
                // stored before sending.
                jofotaraContext.UpdateRequest(chequeTask);

                // Only an accepted send reaches this point, so the QR code document is returned
                // only on success.
                result.AfterCheque = new List<Document>
                {
                    new Document()
                    {
                        // The QR element's size and correction attributes come from PluginHelpers,
                        // and its text is the EinvQr value from the response.
                        Markup = new XElement("qrcode", new XAttribute("size", PluginHelpers.GetQRSize()), new XAttribute("correction", PluginHelpers.GetQRCorrection()), requestResult.EinvQr)
                    }
                };
            }
            catch (Exception ex)
            {
                // Every failure above ends here, including the exceptions thrown for rejected
                // responses; the message is logged together with the exception.
                PluginContext.Log.Error($"BeforeDoCheckAction (Exception):: failed. {ex.Message}", ex);
                // The popup's answer has three values: false shows ex.Message in a second popup,
                // true continues at once, and null, the cancel choice, aborts.
                bool? show = viewManager.ShowYesNoCancelPopup(
                     $"{PluginHelpers.FrontName} error",
                     "Something wrong\nShow detailed information",
                     "No",
                     "Show",
                     "Cancel"
                   );
                // In both non-null cases the method returns a result with no AfterCheque, so the
                // cheque goes on without the QR code.
                if (show != null)
                {
                    if (!(bool)show)
                    {
                        viewManager.ShowOkPopup(
                           $"{PluginHelpers.FrontName} detailed error",
                           ex.Message,
                           "Continue"
                         );
                    }
                }
                else
                {
                    // Throwing OperationCanceledException is how the cancel choice leaves this
                    // hook; the timer is still stopped when it does.
                    throw new OperationCanceledException(ex.Message);
                }
            }
            PluginContext.Log.Info("BeforeDoCheckAction :: finished");
            return result;
        }

        /// <summary>
        /// Starts the background timer again after a cheque; the PostResult is not checked.
        /// StartTimer creates a new timer, so the next pass is due 20 seconds later.
        /// </summary>
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
            StartTimer();
        }

        #endregion

        /// <summary>
        /// Holds the plugins-menu button registration until Dispose.
        /// </summary>
        private CompositeDisposable _subscribtions = new CompositeDisposable();
        /// <summary>
        /// Allows one background pass at a time. A pass takes the lock with TryEnter and skips its
        /// run if the lock is held, and StopTimer takes it to wait for a running pass before
        /// disposing the timer.
        /// </summary>
        private readonly object _activeTasksLock = new object();
        /// <summary>
        /// Replaced each time StartTimer creates a timer, and its token becomes that timer's state.
        /// Each timer's passes therefore see only the cancel from the StopTimer that follows them.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();


        /// <summary>
        /// The session, report and cash in/out hooks do nothing; only the cheque hooks and the
        /// timer do work.
        /// </summary>
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Creates a timer only when none exists, so repeated calls never stack timers. The first
        /// pass is due after 20 seconds, later ones every Settings.Default.TimerInterval minutes,
        /// and each pass re-arms the timer from its own end.
        /// </summary>
        private void StartTimer()
        {
            if (_timer == null)
            {
                _cts = new CancellationTokenSource();
                _timer = new Timer(BackgroundService, _cts.Token, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(Settings.Default.TimerInterval));
            }
            PluginContext.Log.Info($"StartTimer :: executed");
        }

        private void StopTimer()
        {
            PluginContext.Log.Info($"StopTimer :: started");
            // Pausing the timer first stops new callbacks from firing while the stop waits on the
            // lock.
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // A pass already running is not stopped at once. It checks the token only after
            // finishing the current order, and the lock waits for that.
            _cts?.Cancel();
            // The timer is disposed and cleared under the lock, so a later StartTimer builds a new
            // timer with a new token.
            lock (_activeTasksLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
            PluginContext.Log.Info($"StopTimer :: finished");
        }

        /// <summary>
        /// Timer callback that hands the work to a pool task and returns. The token is the one from
        /// the CancellationTokenSource that was current when this timer was created.
        /// </summary>
        private void BackgroundService(object state)
        {
            CancellationToken ct = (CancellationToken)state;
            System.Threading.Tasks.Task.Run(() =>
            {
                GC.KeepAlive(_timer);
                // TryEnter does not wait: if another pass or StopTimer holds the lock, this run
                // does nothing.
                if (Monitor.TryEnter(_activeTasksLock))
                {
                    PluginContext.Log.Info("BackgroundService :: started.");
                    InAction = true;
                    // The timer is paused for the whole pass so callbacks don't pile up behind it;
                    // the finally block re-arms it.
                    _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    try
                    {
                        // GetNotFinishedOrders decides which stored orders are retried.
                        List<Orders> ordersList = jofotaraContext.GetNotFinishedOrders();
                        if (!ordersList.Any())
                        {
                            PluginContext.Log.Info("BackgroundService :: Unfinished operation doesn't exist.");
                            // Returning here still runs the finally block, which releases the lock
                            // and re-arms the timer.
                            return;
                        }
                        // Logs the total, sale and refund counts, separated by slashes.
                        PluginContext.Log.Info($"BackgroundSender  :: Found not sending SALE and Refund orders {ordersList?.Count()}/{ordersList?.Where(x => x.IsRefund == false).Count()}/{ordersList?.Where(x => x.IsRefund == true).Count()}.");

                        // Делаем операции
                        foreach (Orders item in ordersList.OrderBy(x => x.Id))
                        {
                            // With this try around each order, a failing order is logged and the
                            // loop moves to the next one. The failed order does not reach
                            // UpdateRequest.
                            try
                            {
                                // The order's ChequeTask is restored from its stored binary JSON
                                // and sent as stored; this path does no line rebuilding of its
                                // own.
                                ChequeTask cheque = PluginHelpers.FromJsonBinary<ChequeTask>(item.ChequeTask);
                                JoFotaraInvoice jofotaraInvoice = PluginHelpers.CreateXmlRequest(cheque);
                                JoFotaraResponse requestResult = this.uploader.DirectRequest<JoFotaraInvoice, JoFotaraResponse>(jofotaraInvoice);
                                if (requestResult == null)
                                {
                                    throw new Exception("Invalid response message");
                                }
                                if (!String.IsNullOrEmpty(requestResult.Error))
                                {
                                    throw new Exception(requestResult.Error);
                                }
                                if (!String.IsNullOrEmpty(requestResult.EinvStatus))
                                {
                                    if (!requestResult.EinvStatus.Equals("SUBMITTED") && !requestResult.EinvStatus.Equals("ALREADY_SUBMITTED"))
                                    {
                                        List<string> requestMessages = new List<string>()
                                        {
                                            $"Response status is : {requestResult.EinvStatus}"
                                        };
                                        if (
                                            requestResult.EinvStatus.Equals("NOT_SUBMITTED")
                                            )
                                        {
                                            // Описание ошибки
                                            if (
                                            requestResult.EinvResults.Info != null && requestResult.EinvResults.Info.Any()
                                            )
                                            {
                                                requestMessages.Add("\nINFO:");
                                                List<string> messages = new List<string>();
                                                requestResult.EinvResults.Info.ForEach(msg =>
                                                {
                                                    messages.Add(msg.EinvMessage);
                                                });
                                                requestMessages.Add(String.Join(", ", messages));
                                            }
                                            if (
                                            requestResult.EinvResults.Warnings != null && requestResult.EinvResults.Warnings.Any()
                                            )
                                            {
                                                requestMessages.Add("\nWARNINGS:");
                                                List<string> messages = new List<string>();
                                                requestResult.EinvResults.Warnings.ForEach(msg =>
                                                {
                                                    messages.Add(msg.EinvMessage);
                                                });
                                                requestMessages.Add(String.Join(", ", messages));
                                            }
                                            if (
                                            requestResult.EinvResults.Errors != null && requestResult.EinvResults.Errors.Any()
                                            )
                                            {
                                                requestMessages.Add("\nERRORS:");
                                                List<string> messages = new List<string>();
                                                requestResult.EinvResults.Errors.ForEach(msg =>
                                                {
                                                    messages.Add(msg.EinvMessage);
                                                });
                                                requestMessages.Add(String.Join(", ", messages));
                                            }
                                        }
                                        throw new Exception(string.Join("\n", requestMessages));
                                    }
                                }
                                else
                                {
                                    throw new Exception("EinvStatus is null");
                                }

                                // Runs only after an accepted status, as on the live cheque path.
                                jofotaraContext.UpdateRequest(cheque);
                            }
                            catch (Exception ex)
                            {
                                // Only the message is logged here, not the exception.
                                PluginContext.Log.Error($"BackgroundSender :: {ex.Message}");
                            }

                            // A cancel from StopTimer ends the loop after the current order; the
                            // orders left over wait for a later pass.
                            if (ct.IsCancellationRequested)
                            {
                                PluginContext.Log.Info("BackgroundService :: operation canceled.");
                                return;
                            }
                        }
                        PluginContext.Log.Info("BackgroundSender :: finished.");
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the per-order handling, such as reading the
                        // order list.
                        PluginContext.Log.Error($"BackgroundService :: {ex.Message}", ex);
                    }
                    finally
                    {
                        // The thread already holds the lock from TryEnter, so this lock enters it
                        // a second time. Monitor.Exit drops the TryEnter hold and the end of the
                        // lock block releases it fully. The re-arm therefore happens before a
                        // waiting StopTimer gets the lock, and StopTimer then disposes the timer.
                        lock (_activeTasksLock)
                        {
                            Monitor.Exit(_activeTasksLock);
                            // The due time and the period are both TimerInterval minutes, so the
                            // next pass starts a full interval after this one ends.
                            _timer?.Change(TimeSpan.FromMinutes(Settings.Default.TimerInterval), TimeSpan.FromMinutes(Settings.Default.TimerInterval));
                            InAction = false;
                            PluginContext.Log.Info("BackgroundService :: completed.");
                        }
                    }
                }
            });
        }
    }
}
