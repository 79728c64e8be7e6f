// Stand-in for the till's plug-in API (Resto.Front.Api): the data the till hands a plug-in (receipts,
// orders, print documents, users) and the contracts a cheque processor implements.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Data.Common
{
    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool hidden)
        {
            Value = value;
            Hidden = hidden;
        }

        public string Value { get; }
        public bool Hidden { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>
    /// This stub exposes only ResultSum; the API's IOrder also carries the order's Id and number.
    /// </summary>
    public interface IOrder
    {
        decimal ResultSum { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class BeforeDoChequeActionResult
    {
        /// <summary>Documents the till prints after the receipt.</summary>
        public List<Data.Print.Document> AfterCheque { get; set; }
    }

    public class PostResult
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    /// <summary>A bill of one order.</summary>
    public class BillTask
    {
        public Guid OrderId { get; set; }
    }

    /// <summary>A receipt the till is about to print; its JSON form is what a plug-in may store.</summary>
    public class ChequeTask : BillTask
    {
        public ChequeTask(decimal cashPayment, string settlementAddress, string settlementPlace, string customerDetailsInfo,
            bool isRefund, bool isCancellation, string cancellingSaleId, int? cancellingSaleNumber, decimal? discountPercent,
            decimal? increasePercent, decimal resultSum, decimal? discountSum, decimal? increaseSum, decimal? prepaymentSum,
            string tableNumberLocalized, Guid orderId, int orderNumber, int tableNumber, bool printVat, bool printArticle,
            string textAfterCheque, string textBeforeCheque, bool isBuy, Guid id, string cashierName, Guid? cashierId,
            string cashierTaxpayerId)
        {
            CashPayment = cashPayment;
            SettlementAddress = settlementAddress;
            SettlementPlace = settlementPlace;
            CustomerDetailsInfo = customerDetailsInfo;
            IsRefund = isRefund;
            IsCancellation = isCancellation;
            CancellingSaleId = cancellingSaleId;
            CancellingSaleNumber = cancellingSaleNumber;
            DiscountPercent = discountPercent;
            IncreasePercent = increasePercent;
            ResultSum = resultSum;
            DiscountSum = discountSum;
            IncreaseSum = increaseSum;
            PrepaymentSum = prepaymentSum;
            TableNumberLocalized = tableNumberLocalized;
            OrderId = orderId;
            OrderNumber = orderNumber;
            TableNumber = tableNumber;
            PrintVat = printVat;
            PrintArticle = printArticle;
            TextAfterCheque = textAfterCheque;
            TextBeforeCheque = textBeforeCheque;
            IsBuy = isBuy;
            Id = id;
            CashierName = cashierName;
            CashierId = cashierId;
            CashierTaxpayerId = cashierTaxpayerId;
        }

        public decimal CashPayment { get; set; }
        public string SettlementAddress { get; set; }
        public string SettlementPlace { get; set; }
        public string CustomerDetailsInfo { get; set; }
        public bool IsRefund { get; set; }
        public bool IsCancellation { get; set; }
        public string CancellingSaleId { get; set; }
        public int? CancellingSaleNumber { get; set; }
        public decimal? DiscountPercent { get; set; }
        public decimal? IncreasePercent { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public decimal? PrepaymentSum { get; set; }
        public string TableNumberLocalized { get; set; }
        public int OrderNumber { get; set; }
        public int TableNumber { get; set; }
        public bool PrintVat { get; set; }
        public bool PrintArticle { get; set; }
        public string TextAfterCheque { get; set; }
        public string TextBeforeCheque { get; set; }
        public bool IsBuy { get; set; }
        public Guid Id { get; set; }
        public string CashierName { get; set; }
        public Guid? CashierId { get; set; }
        public string CashierTaxpayerId { get; set; }
        public List<decimal> CashPayments { get; set; }
        public List<decimal> CardPayments { get; set; }
        public decimal? CreditSum { get; set; }
        public decimal? ConsiderationSum { get; set; }
        public decimal? RoundSum { get; set; }
        public int? BillNumber { get; set; }
        public DateTime? OperationTime { get; set; }
        public DateTime? OpenTime { get; set; }
        public bool IsOfdElectronicChequeOnly { get; set; }
        public string OfdPhoneNumber { get; set; }
        public string OfdEmail { get; set; }
        public string TaxationSystem { get; set; }
        public List<Guid> PrepaymentIds { get; set; }
        public bool IsProductRefund { get; set; }
        public string AdditionalChequeAttribute { get; set; }
        public bool IsPaymentTypeFastReplacement { get; set; }
        public string EInvoiceType { get; set; }
        public List<ChequeSale> Sales { get; set; }
    }

    /// <summary>One receipt line: Vat is a percentage, Sum is the line total after discount and surcharge.</summary>
    public class ChequeSale
    {
        public ChequeSale(string name, string code, decimal? price, decimal? amount, string guestName, string section,
            decimal? vat, decimal? discountSum, decimal? increaseSum, decimal? sum, int? taxId, string transferType)
        {
            Name = name;
            Code = code;
            Price = price;
            Amount = amount;
            GuestName = guestName;
            Section = section;
            Vat = vat;
            DiscountSum = discountSum;
            IncreaseSum = increaseSum;
            Sum = sum;
            TaxId = taxId;
            TransferType = transferType;
        }

        public string Name { get; set; }
        public string Code { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public string GuestName { get; set; }
        public string Section { get; set; }
        public decimal? Vat { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public decimal? Sum { get; set; }
        public int? TaxId { get; set; }
        public string TransferType { get; set; }
        public bool IsTaxable { get; set; }
        public string Comment { get; set; }
        public string CommodityCode { get; set; }
        public string CommodityMark { get; set; }
        public decimal? Discount { get; set; }
        public decimal? Increase { get; set; }
        public string ItemCategory { get; set; }
        public string Contractor { get; set; }
        public string GtinCode { get; set; }
        public Guid? ProductId { get; set; }
        public string TaricCode { get; set; }
        public bool IsCalculated { get; set; }
        public bool IsSplitVat { get; set; }
    }

    public class Ffd11CorrectionTask
    {
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Devices
{
    public interface IReceiptPrinter
    {
    }

    /// <summary>A plug-in's hook into printing: the till calls it around each receipt.</summary>
    public interface IChequeTaskProcessor
    {
        BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);

        void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
            IOperationService operationService, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>True for the first button, false for the second, null for the third.</summary>
        bool? ShowYesNoCancelPopup(string title, string message, string yesButtonText, string noButtonText, string cancelButtonText);

        void ShowOkPopup(string title, string message, string okButtonText);
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>Thrown by a cheque processor to stop the payment; the till shows the message.</summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry) : base(message)
        {
        }
    }

    public class CannotCreateEntityException : Exception
    {
        public CannotCreateEntityException(string message) : base(message)
        {
        }
    }
}
