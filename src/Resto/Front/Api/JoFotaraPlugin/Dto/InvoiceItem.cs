/*
 * Holds one line's amounts. WriteXml writes Qty through Round3 and the money fields through
 * Round9, and writes tax fields only for types that are not income.
 */
namespace Resto.Front.Api.JoFotaraPlugin.Dto;

public class InvoiceItem
{
    public string Number { get; set; }

    public decimal Qty { get; set; }

    public decimal LineExtensionAmount { get; set; }

    public decimal TaxAmount { get; set; }

    public decimal RoundingAmount { get; set; }

    public decimal TaxRate { get; set; }

    public string Name { get; set; }

    public decimal Price { get; set; }

    public decimal Discount { get; set; }
    public decimal TaxExclusiveAmountItem { get; set; }
}
