/*
 * Builds a fresh ChequeTask from an existing one, passing its values through the constructor and
 * the settable properties. Two things differ from the source: the seventh constructor argument is
 * always null, and Sales starts as a new empty list.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Device.Tasks;

namespace Resto.Front.Api.JoFotaraPlugin.Extensions;

internal static class ChequeTaskExtension
{
    /// <summary>
    /// Because Sales is always a new empty list, a caller that needs line items must add its own
    /// ChequeSale entries to the result. The constructor arguments are positional, so inserting or
    /// reordering one here silently shifts every value after it.
    /// </summary>
    public static ChequeTask Copy(this ChequeTask chequeTask) =>
        new(chequeTask.CashPayment,
            chequeTask.SettlementAddress,
            chequeTask.SettlementPlace,
            chequeTask.CustomerDetailsInfo,
            chequeTask.IsRefund,
            chequeTask.IsCancellation,
            null,
            chequeTask.CancellingSaleNumber,
            chequeTask.DiscountPercent,
            chequeTask.IncreasePercent,
            chequeTask.ResultSum,
            chequeTask.DiscountSum,
            chequeTask.IncreaseSum,
            chequeTask.PrepaymentSum,
            chequeTask.TableNumberLocalized,
            chequeTask.OrderId,
            chequeTask.OrderNumber,
            chequeTask.TableNumber,
            chequeTask.PrintVat,
            chequeTask.PrintArticle,
            chequeTask.TextAfterCheque,
            chequeTask.TextBeforeCheque,
            chequeTask.IsBuy,
            chequeTask.Id,
            chequeTask.CashierName,
            chequeTask.CashierId,
            chequeTask.CashierTaxpayerId)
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
            EInvoiceType = chequeTask.EInvoiceType,
            Sales = new List<ChequeSale>()
        };
}
