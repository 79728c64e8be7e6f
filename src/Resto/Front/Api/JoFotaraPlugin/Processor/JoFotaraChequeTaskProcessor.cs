/*
 * Sends each bill cheque to the JoFotara service before it is printed and adds the returned QR
 * code to the print. BeforeDoChequeAction rebuilds the cheque's sales lines, stores the request in
 * the local context, uploads it and, once it is accepted, marks it and attaches the QR document.
 * The rebuild fixes the tax rate, moves surcharges into one position per surcharge name and
 * spreads discounts per unit. A System.Threading.Timer runs BackgroundService, which resends
 * orders the context still lists as unfinished. The timer is stopped during a cheque action and
 * while the task window is open, and restarted afterwards; StopTimer and BackgroundService share
 * _activeTasksLock, so stopping waits for a running pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.JoFotaraPlugin.Dto;
using Resto.Front.Api.JoFotaraPlugin.Extensions;
using Resto.Front.Api.JoFotaraPlugin.PluginWindows;
using Resto.Front.Api.JoFotaraPlugin.Services;
using Resto.Front.Api.JoFotaraPlugin.Services.GuestInfo;
using Resto.Front.Api.JoFotaraPlugin.Services.Uploader;
using Resto.Front.Api.JoFotaraPlugin.Sql;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.JoFotaraPlugin.Processor
{
    public class JoFotaraChequeTaskProcessor : IChequeTaskProcessor, IDisposable
    {
        private readonly IUploader _uploader;
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Holds the registration returned by AddButtonToPluginsMenu and is disposed in Dispose.
        /// </summary>
        private readonly CompositeDisposable _subscribtions = new CompositeDisposable();
        private readonly IGuestInfoButton _guestInfoButton;
        private readonly JofotaraContext jofotaraContext;
        /// <summary>
        /// BackgroundService holds this lock for its whole pass, taken with TryEnter. StopTimer
        /// holds it while disposing the timer, so the two never overlap.
        /// </summary>
        private readonly object _activeTasksLock = new object();
        private volatile bool InAction;

        /// <summary>
        /// Replaced in each StartTimer because StopTimer cancels it. Its token is the timer's
        /// state, so each timer sees only the token it was created with.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Null while stopped; StartTimer creates a timer only when this is null.
        /// </summary>
        private Timer _timer;
        public bool IsPrimary => false;

        public JoFotaraChequeTaskProcessor(IUploader uploader, SettingsService settingsService)
        {
            // This single context is shared by the cheque path, the background sender and the task
            // window.
            JofotaraContext.CreateDB(null, true, out jofotaraContext);

            _uploader = uploader;
            _settingsService = settingsService;

            // Read by CheckOrganizationInfo for both the guest data and the button's checked
            // state.
            _guestInfoButton = DIContainer.Instance.GetHostedService<IGuestInfoButton>();

            // Started here, so stored orders are retried from the first tick on, 20 seconds after
            // construction.
            StartTimer();
            PluginContext.Log.Info("JoFotaraChequeTaskProcessor started");
            _subscribtions.Add(PluginContext.Operations.AddButtonToPluginsMenu("JoFotara tasks", ButtonTasks));
        }

        /// <summary>
        /// Returns null when the button is unchecked and the sum is at or below the threshold. When
        /// the button is checked, it returns whatever GetGuestInfo gave, which may be null if the
        /// sum is within the threshold. Example: with OrganizationDetailsSum 100, an unchecked
        /// order of 150 throws, and an unchecked order of 80 is sent without customer data.
        /// </summary>
        private CustomerData CheckOrganizationInfo(IOrder order)
        {
            CustomerData organizationInfo = _guestInfoButton.GetGuestInfo(order);
            decimal targetSum = order.ResultSum;
            // Above OrganizationDetailsSum the receipt needs guest info marked with the guest info
            // button. Below it an unchecked button means the receipt is sent without customer data.
            if ((organizationInfo == null || !_guestInfoButton.IsChecked) && targetSum > _settingsService.OrganizationDetailsSum)
            {
                throw new PaymentActionFailedException("Organization info required", false);
            }

            if (!_guestInfoButton.IsChecked)
            {
                return null;
            }

            return organizationInfo;
        }

        /// <summary>
        /// chequeTask must be a BillTask, or the cast throws. The cast, order lookup, StopTimer and
        /// CheckOrganizationInfo run before the try, so their exceptions reach the caller without
        /// the error popup.
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // Always 1 here; it is the Amount of the unit split off a discounted line.
            int negativeMultiplayer = 1;

            IOrder order = PluginContext.Operations.GetOrderById(((BillTask)chequeTask).OrderId);
            PluginContext.Log.Info("BeforeDoCheckAction :: started");

            // Stopped so the background sender does not upload stored orders while this cheque is
            // being sent; AfterDoChequeAction restarts it.
            StopTimer();
            
            CustomerData customerInfo = CheckOrganizationInfo(order);

            BeforeDoChequeActionResult result = new BeforeDoChequeActionResult();
            PluginContext.Log.Info($"BeforeDoCheckAction ::\n{chequeTask.ToJson()}");
            try
            {
                // Rebuilt lines are added to this copy's Sales. The original chequeTask is what
                // UpdateRequest receives later.
                ChequeTask orgTask = chequeTask.Copy();
                // Collects one position per surcharge name; these are appended after all regular
                // lines.
                List<ChequeSale> surcharges = new List<ChequeSale>();
                foreach (ChequeSale originalSale in chequeTask.Sales)
                {
                    // A line keeps its own VAT only when that value is in
                    // PluginHelpers.DefaultTaxes. Otherwise, including when Vat is null, the
                    // configured DefaultTax is used.
                    decimal tax = _settingsService.DefaultTax;
                    if (originalSale.Vat.HasValue && PluginHelpers.DefaultTaxes.Contains(originalSale.Vat.Value))
                    {
                        tax = originalSale.Vat.Value;
                    }
                    ChequeSale orgSale = new ChequeSale(originalSale.Name, originalSale.Code, originalSale.Price, originalSale.Amount,
                        originalSale.GuestName, originalSale.Section, tax, originalSale.DiscountSum, originalSale.IncreaseSum, originalSale.Sum,
                        originalSale.TaxId, originalSale.TransferType)
                    {
                        IsTaxable = originalSale.IsTaxable,
                        Comment = originalSale.Comment,
                        CommodityCode = originalSale.CommodityCode,
                        CommodityMark = originalSale.CommodityMark,
                        Discount = originalSale.Discount,
                        Increase = originalSale.Increase,
                        ItemCategory = originalSale.ItemCategory,
                        Contractor = originalSale.Contractor,
                        GtinCode = originalSale.GtinCode,
                        ProductId = originalSale.ProductId,
                        TaricCode = originalSale.TaricCode,
                        IsCalculated = originalSale.IsCalculated,
                        IsSplitVat = originalSale.IsSplitVat
                    };
                    decimal sum;
                    // This is checked before the discount branch, so a line with both a surcharge
                    // and a discount is sent at Amount × Price less its discount, with the increase
                    // zeroed. The surcharge itself moves to a separate position.
                    if (orgSale.IncreaseSum.GetValueOrDefault(0) > 0)
                    {
                        // Example: Price 10, Amount 2, DiscountSum 3 and IncreaseSum 4 give a line
                        // with Sum 17 and a surcharge of 4.
                        sum = orgSale.Amount.GetValueOrDefault(0) * orgSale.Price.GetValueOrDefault(0) - orgSale.DiscountSum.GetValueOrDefault(0);
                        decimal surchargeSum = orgSale.IncreaseSum.GetValueOrDefault(0);

                        orgTask.Sales.Add(new ChequeSale(orgSale.Name, orgSale.Code, orgSale.Price, orgSale.Amount,
                            orgSale.GuestName, orgSale.Section, orgSale.Vat, orgSale.DiscountSum, 0, sum,
                            orgSale.TaxId, orgSale.TransferType)
                        {
                            IsTaxable = orgSale.IsTaxable,
                            Comment = orgSale.Comment,
                            CommodityCode = orgSale.CommodityCode,
                            CommodityMark = orgSale.CommodityMark,
                            Discount = orgSale.Discount,
                            Increase = 0,
                            ItemCategory = orgSale.ItemCategory,
                            Contractor = orgSale.Contractor,
                            GtinCode = orgSale.GtinCode,
                            ProductId = orgSale.ProductId,
                            TaricCode = orgSale.TaricCode,
                            IsCalculated = orgSale.IsCalculated,
                            IsSplitVat = orgSale.IsSplitVat
                        });
                        
                        // Surcharges are grouped by the name derived from the line's VAT, so lines
                        // sharing that name add into one position with Amount 1 and code "0000".
                        // Two lines with surcharges 2 and 3 give one position with Price and Sum
                        // 5.
                        string saleVat = PluginHelpers.GetSurchargeName(orgSale.Vat.GetValueOrDefault(tax));
                        ChequeSale vatSale = surcharges.FirstOrDefault(x => x.Name.Equals(saleVat));
                        if (vatSale == null)
                        {
                            PluginContext.Log.Info($"BeforeDoCheckAction :: Create surcharge position '{saleVat}'.");
                            surcharges.Add(new ChequeSale(saleVat, "0000", surchargeSum, decimal.One,
                                orgSale.GuestName, orgSale.Section, orgSale.Vat, 0, 0, surchargeSum,
                                orgSale.TaxId, orgSale.TransferType)
                            {
                                IsTaxable = orgSale.IsTaxable,
                                Comment = orgSale.Comment,
                                CommodityCode = orgSale.CommodityCode,
                                CommodityMark = orgSale.CommodityMark,
                                Discount = 0,
                                Increase = 0,
                                ItemCategory = orgSale.ItemCategory,
                                Contractor = orgSale.Contractor,
                                GtinCode = orgSale.GtinCode,
                                ProductId = orgSale.ProductId,
                                TaricCode = orgSale.TaricCode,
                                IsCalculated = orgSale.IsCalculated,
                                IsSplitVat = orgSale.IsSplitVat
                            });
                        }
                        else
                        {
                            vatSale.Price += surchargeSum;
                            vatSale.Sum += surchargeSum;
                        }
                    }
                    else if (orgSale.DiscountSum.GetValueOrDefault(0) > 0)
                    {
                        // A null or zero Amount becomes 0 here, and the division on the next line
                        // then throws DivideByZeroException, which the catch below handles.
                        decimal amount = orgSale.Amount.GetValueOrDefault();
                        decimal sumLine = orgSale.DiscountSum.GetValueOrDefault() / amount;
                        decimal sumCheck = sumLine * amount;
                        decimal remain = sumCheck - orgSale.DiscountSum.GetValueOrDefault();

                        // When the even share does not add up over more than one unit, one unit is
                        // split off to carry the correction; a weighed line below one unit stays
                        // whole. Example: Price 20, Amount 3, DiscountSum 10 gives sumLine
                        // 3.3333333333333333333333333333 and remain
                        // -0.0000000000000000000000000001. The single unit gets discount
                        // 3.3333333333333333333333333334 and the other two get
                        // 6.6666666666666666666666666666, which together make exactly 10.
                        if (remain != decimal.Zero && amount > decimal.One)
                        {
                            amount = amount - decimal.One;
                            decimal salesum = sumLine - remain;

                            // The split-off unit has Amount 1, discount sumLine - remain, and Sum
                            // Price less that discount. In the example above its Sum is
                            // 16.6666666666666666666666666666.
                            orgTask.Sales.Add(new ChequeSale(orgSale.Name, orgSale.Code, orgSale.Price, negativeMultiplayer,
                                orgSale.GuestName, orgSale.Section, orgSale.Vat, salesum, orgSale.IncreaseSum, orgSale.Price - salesum,
                                orgSale.TaxId, orgSale.TransferType)
                            {
                                IsTaxable = orgSale.IsTaxable,
                                Comment = orgSale.Comment,
                                CommodityCode = orgSale.CommodityCode,
                                CommodityMark = orgSale.CommodityMark,
                                Discount = orgSale.Discount,
                                Increase = orgSale.Increase,
                                ItemCategory = orgSale.ItemCategory,
                                Contractor = orgSale.Contractor,
                                GtinCode = orgSale.GtinCode,
                                ProductId = orgSale.ProductId,
                                TaricCode = orgSale.TaricCode,
                                IsCalculated = orgSale.IsCalculated,
                                IsSplitVat = orgSale.IsSplitVat
                            });
                            PluginContext.Log.Warn($"BeforeDoCheckAction :: {orgSale.Name} ({orgSale.Code}) splitted. Discount issue...");
                        }

                        // returnPrice is passed as the discount sum and returnSum as the Sum of
                        // the remaining units. In the example they are
                        // 6.6666666666666666666666666666 and 33.3333333333333333333333333334.
                        // Without a split, returnPrice is sumLine × amount, which may differ from
                        // DiscountSum by remain.
                        decimal returnPrice = sumLine * amount;
                        decimal returnSum = orgSale.Price.GetValueOrDefault() * amount - sumLine * amount;

                        orgTask.Sales.Add(new ChequeSale(orgSale.Name, orgSale.Code, orgSale.Price, amount,
                            orgSale.GuestName, orgSale.Section, orgSale.Vat, returnPrice, orgSale.IncreaseSum,
                            returnSum, orgSale.TaxId, orgSale.TransferType)
                        {
                            IsTaxable = orgSale.IsTaxable,
                            Comment = orgSale.Comment,
                            CommodityCode = orgSale.CommodityCode,
                            CommodityMark = orgSale.CommodityMark,
                            Discount = orgSale.Discount,
                            Increase = orgSale.Increase,
                            ItemCategory = orgSale.ItemCategory,
                            Contractor = orgSale.Contractor,
                            GtinCode = orgSale.GtinCode,
                            ProductId = orgSale.ProductId,
                            TaricCode = orgSale.TaricCode,
                            IsCalculated = orgSale.IsCalculated,
                            IsSplitVat = orgSale.IsSplitVat
                        });
                    }
                    else
                    {
                        // A line with neither a positive increase nor a positive discount goes
                        // through unchanged apart from its tax rate.
                        orgTask.Sales.Add(orgSale);
                    }
                }

                if (surcharges.Any())
                {
                    orgTask.Sales.AddRange(surcharges);
                }

                // Stored before the upload. UpdateRequest and the QR document below follow only if
                // the upload and CheckAccepted return without throwing.
                jofotaraContext.AddRequestBeforeSend(orgTask);
                JoFotaraInvoice request = PluginHelpers.CreateXmlRequest(orgTask, customerInfo);
                JoFotaraResponse response = _uploader.DirectRequest<JoFotaraInvoice, JoFotaraResponse>(request);
                
                response.CheckAccepted();

                jofotaraContext.UpdateRequest(chequeTask);

                // The service's QR payload is printed after the cheque as a qrcode element whose
                // size and correction come from settings.
                Document document = new Document()
                {
                    Markup = new System.Xml.Linq.XElement("qrcode", 
                        new System.Xml.Linq.XAttribute("size", _settingsService.QRSize), 
                        new System.Xml.Linq.XAttribute("correction", _settingsService.QRCorrection), 
                        response.EinvQr)
                };
                result.AfterCheque = new List<Document> { document };
            }
            catch (Exception e)
            {
                // Any failure inside the try ends up here. Unless the popup returns null, the
                // method still returns a result, but one without an AfterCheque document.
                PluginContext.Log.Error("BeforeDoCheckAction (Exception):: failed. " + e.Message, e);

                bool? response = viewManager.ShowYesNoCancelPopup(PluginHelpers.FrontName + " error", "Something wrong\nShow detailed information", 
                    "No", "Show", "Cancel");
                // A null answer rethrows as OperationCanceledException, and false shows the
                // exception message first. True goes straight on.
                if (response != null)
                {
                    if (!response.Value)
                    {
                        viewManager.ShowOkPopup(PluginHelpers.FrontName + " detailed error", e.Message, "Continue");
                    }
                }
                else
                {
                    throw new OperationCanceledException(e.Message);
                }
            }

            PluginContext.Log.Info("BeforeDoCheckAction :: finished");

            return result;
        }


        /// <summary>
        /// Restarts the timer stopped in BeforeDoChequeAction; AfterDoChequeAction calls it.
        /// </summary>
        public void AfterDoCheckAction()
        {
            StartTimer();
        }

        /// <summary>
        /// Stops the background sender while ShowWindow runs and restarts it once ShowWindow
        /// returns.
        /// </summary>
        private void ButtonTasks((IViewManager viewManager, IReceiptPrinter printer) obj)
        {
            StopTimer();
            RestoWindowRoutines.ShowWindow<QueueView, PluginWindows.QueueMvcProperties, object>(new PluginWindows.QueueMvcProperties
            {
                Context = jofotaraContext,
                Debug = true,
                HeaderText = "JoFotara TaskList",
                Uploader = _uploader
            });
            StartTimer();
        }

        public void Dispose()
        {
            StopTimer();
            _subscribtions?.Dispose();
        }

        /// <summary>
        /// Does nothing to an existing timer. With TimerInterval 5, the first tick comes after 20
        /// seconds with a 5-minute period. BackgroundService then re-arms the timer for 5 minutes
        /// after the end of each pass.
        /// </summary>
        private void StartTimer()
        {
            if (_timer == null)
            {
                _cts = new CancellationTokenSource();
                _timer = new Timer(BackgroundService, _cts.Token, TimeSpan.FromSeconds(20),
                    TimeSpan.FromMinutes(_settingsService.TimerInterval));
            }

            PluginContext.Log.Info("StartTimer :: executed");
        }

        /// <summary>
        /// Cancelling the token makes a running BackgroundService stop after the order it is
        /// currently sending, and StopTimer waits for that. The timer is nulled so the next
        /// StartTimer builds a fresh one.
        /// </summary>
        private void StopTimer()
        {
            PluginContext.Log.Info("StopTimer :: started");
            // Halts further ticks first, so none are scheduled while StopTimer waits for the lock.
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _cts?.Cancel();
            // Blocks until a running BackgroundService releases the lock. That pass's finally
            // re-arms the timer, and the timer is then disposed here.
            lock (_activeTasksLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
            PluginContext.Log.Info("StopTimer :: finished");
        }

        private void BackgroundService(object state)
        {
            // The token of the CancellationTokenSource that was current when this timer was
            // created.
            CancellationToken ct = (CancellationToken)state;
            GC.KeepAlive(_timer);
            // If another pass or StopTimer already holds the lock, this tick is skipped without
            // waiting.
            if (Monitor.TryEnter(_activeTasksLock))
            {
                PluginContext.Log.Info("BackgroundService :: started.");
                InAction = true;
                // Suspends ticks for the whole pass so that passes do not queue behind one
                // another; the finally re-arms the timer.
                _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                try
                {
                    List<Orders> unfinishedSale = jofotaraContext.GetNotFinishedOrders();

                    if (!unfinishedSale.Any())
                    {
                        PluginContext.Log.Info("BackgroundService :: Unfinished operation doesn't exist.");
                        // This return still runs the finally, which re-arms the timer.
                        return;
                    }

                    PluginContext.Log.Info(
                        $"BackgroundSender  :: Found not sending SALE and Refund orders {unfinishedSale.Count}/{unfinishedSale.Count(x => !x.IsRefund)}/{unfinishedSale.Count(x => x.IsRefund)}.");

                    // Orders are sent in ascending Id order. A failing order is logged and the
                    // loop moves on to the next one.
                    foreach (Orders ordersSale in unfinishedSale.OrderBy(x => x.Id))
                    {
                        try
                        {
                            PluginHelpers.SendStoredOrder(ordersSale, _uploader, jofotaraContext);
                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Error("BackgroundSender :: " + e.Message);
                        }

                        if (ct.IsCancellationRequested)
                        {
                            PluginContext.Log.Info("BackgroundService :: operation canceled.");
                            return;
                        }
                    }

                    PluginContext.Log.Info("BackgroundSender :: finished.");
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("BackgroundService :: " + e.Message, e);
                }
                finally
                {
                    // Re-enters the lock already held since TryEnter. Monitor.Exit undoes that
                    // TryEnter, and leaving this block releases the lock, so re-arming and
                    // clearing InAction still happen under the lock.
                    lock (_activeTasksLock)
                    {
                        Monitor.Exit(_activeTasksLock);
                        _timer?.Change(TimeSpan.FromMinutes(_settingsService.TimerInterval), TimeSpan.FromMinutes(_settingsService.TimerInterval));

                        InAction = false;
                        PluginContext.Log.Info("BackgroundService :: completed.");
                    }
                }
            }
        }

        /// <summary>
        /// This hook and the other report, pay-in, pay-out and session hooks below do nothing.
        /// </summary>
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession,
            IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Correction tasks are not sent; an empty result is returned.
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask,
            ICashRegisterInfo device, IViewManager viewManager)
        {
            return new BeforeDoChequeActionResult();
        }

        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
            IOperationService operationService, IViewManager viewManager)
        {
            // Runs after every cheque action, whatever its result, and restarts the background
            // timer.
            AfterDoCheckAction();
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result,
            ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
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
    }
}
