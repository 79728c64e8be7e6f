namespace Resto.Front.Api.JoFotaraPlugin.Dto;

/// <summary>
/// Unknown has no entry in the invoice type map, so WriteXml refuses it.
/// </summary>
public enum EnumInvoiceType
{
    Unknown,
    CreateNewCashIncomeInvoice,
    CreateNewReceivableIncomeInvoice,
    CreateReturnCashIncomeInvoice,
    CreateReturnReceivableIncomeInvoice,
    CreateNewCashGeneralSalesInvoice,
    CreateNewReceivableGeneralSalesInvoice,
    CreateReturnCashGeneralSalesInvoice,
    CreateReturnReceivableGeneralSalesInvoice,
    CreateNewCashSpecialSalesInvoice,
    CreateNewReceivableSpecialSalesInvoice,
    CreateReturnCashSpecialSalesInvoice,
    CreateReturnReceivableSpecialSalesInvoice
}
