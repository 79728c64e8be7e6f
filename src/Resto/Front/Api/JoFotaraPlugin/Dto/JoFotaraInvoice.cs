/*
 * Writes an invoice as UBL Invoice-2 XML through IXmlSerializable, so XmlSerializer opens the
 * Invoice root and WriteXml fills in its children. The invoice type selects one row of codes from
 * a static map. That row sets the type code, the suffix added to the ID, UUID and counter, and,
 * for returns, the reference back to the original invoice. WriteXml checks the date, the invoice
 * type and the seller before it writes anything. It checks the customer and the items just before
 * the parts that use them, and throws a plain Exception at the first missing value. Income types
 * leave out every tax element, and special sales types mark line tax as OTH instead of VAT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Resto.Front.Api.JoFotaraPlugin.Extensions;

namespace Resto.Front.Api.JoFotaraPlugin.Dto;

[XmlRoot(ElementName = "Invoice",
    Namespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")]
public class JoFotaraInvoice : IXmlSerializable
{
    public JoFotaraInvoice()
    {
    }

    /// <summary>
    /// This constructor starts Items as an empty list. The parameterless one leaves Items null, and
    /// WriteXml rejects both cases.
    /// </summary>
    public JoFotaraInvoice(string invoiceNo, Guid invoiceUuid, DateTime? date, EnumInvoiceType invoiceType,
        string note, string orderCounter)
    {
        InvoiceNo = invoiceNo;
        InvoiceUuid = invoiceUuid;
        Date = date;
        InvoiceType = invoiceType;
        Note = note;
        OrderCounter = orderCounter;
        Items = new List<InvoiceItem>();
    }

    /// <summary>
    /// Combined with the type suffix, so 105 as a new cash income invoice is written as ID 105_CNC.
    /// </summary>
    public string InvoiceNo { get; set; }

    /// <summary>
    /// Written with the same suffix as the ID. Returns also reuse it for the original invoice's
    /// UUID in BillingReference.
    /// </summary>
    public Guid InvoiceUuid { get; set; }

    /// <summary>
    /// Required: WriteXml throws if this is null. Only the date part is written, as yyyy-MM-dd, and
    /// the time of day is dropped.
    /// </summary>
    public DateTime? Date { get; set; }

    public EnumInvoiceType InvoiceType { get; set; }

    /// <summary>
    /// Written only for return types, and placed directly after InvoiceTypeCode.
    /// </summary>
    public string Note { get; set; }

    /// <summary>
    /// Becomes the ICV reference with the type suffix, so counter 17 on a cash income invoice gives
    /// 17_CNC.
    /// </summary>
    public string OrderCounter { get; set; }

    /// <summary>
    /// Required: WriteXml throws on null and also when TaxId, Name or IncomingSource is empty.
    /// </summary>
    public SellerData SellerData { get; set; }

    /// <summary>
    /// Optional: when null, an empty AccountingCustomerParty element is still written. When set,
    /// every field must be filled or WriteXml throws partway through writing.
    /// </summary>
    public CustomerData CustomerData { get; set; }

    /// <summary>
    /// Written twice: as the document-level AllowanceCharge amount and as AllowanceTotalAmount.
    /// </summary>
    public decimal TotalDiscount { get; set; }

    /// <summary>
    /// Subtracted from TotalSum to give TaxExclusiveAmount. It is written on its own as TaxTotal
    /// only for types that are not income.
    /// </summary>
    public decimal TotalTax { get; set; }

    public decimal TotalSumWoDiscount { get; set; }

    /// <summary>
    /// Written as both TaxInclusiveAmount and PayableAmount.
    /// </summary>
    public decimal TotalSum { get; set; }

    /// <summary>
    /// Must hold at least one item, or WriteXml throws after the totals are already written. Line
    /// IDs follow list order, starting at 1.
    /// </summary>
    public List<InvoiceItem> Items { get; set; }

    /// <summary>
    /// Each entry holds the InvoiceTypeCode name attribute, the InvoiceTypeCode value, the suffix
    /// added to the ID, UUID and counter, and the suffix of the original invoice that a return
    /// points back to. Only the returns, the types IsReturn lists, have a fourth value.
    /// </summary>
    private static readonly Dictionary<EnumInvoiceType, (string NameInvoiceType, string ValueInvoiceType, string InvoiceLetter, string ReturnInvoiceLetter)> _invoiceTypeMap
        = new()
        {
            { EnumInvoiceType.CreateNewCashIncomeInvoice, ("011", "388", "CNC", string.Empty) },
            { EnumInvoiceType.CreateNewReceivableIncomeInvoice, ("021", "388", "CNR", string.Empty) },
            { EnumInvoiceType.CreateReturnCashIncomeInvoice, ("011", "381", "CRC", "CNC") },
            { EnumInvoiceType.CreateReturnReceivableIncomeInvoice, ("021", "381", "CRR", "CNC") },
            { EnumInvoiceType.CreateNewCashGeneralSalesInvoice, ("012", "388", "CNCGS", string.Empty) },
            { EnumInvoiceType.CreateNewReceivableGeneralSalesInvoice, ("022", "388", "CNRGS", string.Empty) },
            { EnumInvoiceType.CreateReturnCashGeneralSalesInvoice, ("012", "381", "CRCGS", "CNCGS") },
            { EnumInvoiceType.CreateReturnReceivableGeneralSalesInvoice, ("022", "381", "CRRGS", "CNCGS") },
            { EnumInvoiceType.CreateNewCashSpecialSalesInvoice, ("013", "388", "CNCSS", string.Empty) },
            { EnumInvoiceType.CreateNewReceivableSpecialSalesInvoice, ("023", "388", "CNRSS", string.Empty) },
            { EnumInvoiceType.CreateReturnCashSpecialSalesInvoice, ("013", "381", "CRCSS", "CNCSS") },
            { EnumInvoiceType.CreateReturnReceivableSpecialSalesInvoice, ("023", "381", "CRRSS", "CNCSS") }
        };

    /// <summary>
    /// IXmlSerializable expects null here when no schema is supplied.
    /// </summary>
    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(System.Xml.XmlReader reader)
    {
    }

    /// <summary>
    /// XmlSerializer has already opened the Invoice root, so this method adds namespace attributes
    /// and children only. Every WriteStartElement must meet a matching WriteEndElement before the
    /// method returns, or the root will close at the wrong depth. The order of the blocks below is
    /// the order they appear in the output.
    /// </summary>
    public void WriteXml(System.Xml.XmlWriter writer)
    {
        // This check runs before anything is written, so a missing date leaves the writer
        // untouched.
        if (!Date.HasValue)
        {
            throw new Exception("Set order date.");
        }

        // The type is resolved before any output, so a value not in the map throws while the
        // writer is still empty.
        GetInvoiceType(out var nameInvoiceType, out var valueInvoiceType, out var invoiceLetter, out var returnInvoiceLetter);
        if (SellerData == null)
        {
            throw new Exception("Seller data is null.");
        }

        // The seller fields are checked up front because each one is written later, outside any
        // other check.
        if (string.IsNullOrEmpty(SellerData.TaxId)
            || string.IsNullOrEmpty(SellerData.Name)
            || string.IsNullOrEmpty(SellerData.IncomingSource))
        {
            throw new Exception("Set Seller data.");
        }

        // Declares the cac, cbc and ext prefixes on the root element, so the prefixed elements
        // below use these declarations and do not repeat them.
        writer.WriteAttributeString("xmlns", "cac", null, "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
        writer.WriteAttributeString("xmlns", "cbc", null, "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
        writer.WriteAttributeString("xmlns", "ext", null, "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
        writer.WriteElementString("cbc", "ProfileID", null, "reporting:1.0");

        writer.WriteElementString("cbc", "ID", null, InvoiceNo + "_" + invoiceLetter);
        // The Guid uses its default hyphenated text, followed by an underscore and the type
        // suffix.
        writer.WriteElementString("cbc", "UUID", null, $"{InvoiceUuid}_{invoiceLetter}");

        var dateString = Date.Value.ToString("yyyy-MM-dd");
        writer.WriteElementString("cbc", "IssueDate", null, dateString);

        // The name attribute takes the first map value, such as 011, and the element text takes
        // the second: 388 for new invoices and 381 for returns.
        writer.WriteStartElement("cbc", "InvoiceTypeCode", null);
        writer.WriteAttributeString("name", null, nameInvoiceType);
        writer.WriteValue(valueInvoiceType);
        writer.WriteEndElement();
        if (IsReturn())
        {
            writer.WriteElementString("cbc", "Note", null, Note);
        }

        writer.WriteElementString("cbc", "DocumentCurrencyCode", null, "JOD");
        writer.WriteElementString("cbc", "TaxCurrencyCode", null, "JOD");

        // Returns point to the original invoice by reusing this InvoiceNo and Guid with the fourth
        // map value. For example, return 105 of a cash income invoice references 105_CNC, while
        // its own ID is 105_CRC.
        if (IsReturn())
        {
            writer.WriteStartElement("cac", "BillingReference", null);
            writer.WriteStartElement("cac", "InvoiceDocumentReference", null);
            writer.WriteElementString("cbc", "ID", null, InvoiceNo + "_" + returnInvoiceLetter);
            writer.WriteElementString("cbc", "UUID", null, $"{InvoiceUuid}_{returnInvoiceLetter}");
            writer.WriteElementString("cbc", "DocumentDescription", null, "0");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        // The counter reference is written for every type, not only for returns.
        writer.WriteStartElement("cac", "AdditionalDocumentReference", null);
        writer.WriteElementString("cbc", "ID", null, "ICV");
        writer.WriteElementString("cbc", "UUID", null, OrderCounter + "_" + invoiceLetter);
        writer.WriteEndElement();
        // The supplier party takes its country, tax id and registered name from SellerData, which
        // was checked above.
        writer.WriteStartElement("cac", "AccountingSupplierParty", null);
        writer.WriteStartElement("cac", "Party", null);
        writer.WriteStartElement("cac", "PostalAddress", null);
        writer.WriteStartElement("cac", "Country", null);
        writer.WriteElementString("cbc", "IdentificationCode", null, "JO");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("cac", "PartyTaxScheme", null);
        writer.WriteElementString("cbc", "CompanyID", null, SellerData.TaxId);
        writer.WriteStartElement("cac", "TaxScheme", null);
        writer.WriteElementString("cbc", "ID", null, "VAT");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("cac", "PartyLegalEntity", null);
        writer.WriteElementString("cbc", "RegistrationName", null, SellerData.Name);
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        // The customer wrapper is always opened here and closed after the if block, so it stays
        // empty when CustomerData is null.
        writer.WriteStartElement("cac", "AccountingCustomerParty", null);
        // The fields are checked in a fixed order and the first missing one throws. By then the
        // seller party has already gone to the writer, so the output is left partial.
        if (CustomerData != null)
        {
            if (CustomerData.CustomerType == CustomerType.None)
            {
                throw new Exception("Set Customer type");
            }

            if (string.IsNullOrEmpty(CustomerData.CustomerId))
            {
                throw new Exception("Set Customer Id");
            }

            if (string.IsNullOrEmpty(CustomerData.Name))
            {
                throw new Exception("Set Customer name");
            }

            if (string.IsNullOrEmpty(CustomerData.PhoneNo))
            {
                throw new Exception("Set Customer phone no.");
            }

            if (string.IsNullOrEmpty(CustomerData.PostalCode))
            {
                throw new Exception("Set Customer postal code");
            }

            if (CustomerData.CustomerCity is null)
            {
                throw new Exception("Set Customer city");
            }

            writer.WriteStartElement("cac", "Party", null);
            writer.WriteStartElement("cac", "PartyIdentification", null);
            writer.WriteStartElement("cbc", "ID", null);
            // ToString on the enum writes the member name, not its number, as schemeID.
            writer.WriteAttributeString("", "schemeID", null, CustomerData.CustomerType.ToString());
            writer.WriteValue(CustomerData.CustomerId);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("cac", "PostalAddress", null);
            writer.WriteElementString("cbc", "PostalZone", null, CustomerData.PostalCode);
            // City.ToString returns the Id, so the city's Name is never written.
            writer.WriteElementString("cbc", "CountrySubentityCode", null,
                CustomerData.CustomerCity.ToString());

            writer.WriteStartElement("cac", "Country", null);
            writer.WriteElementString("cbc", "IdentificationCode", null, "JO");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("cac", "PartyTaxScheme", null);
            writer.WriteElementString("cbc", "CompanyID", null, "1");
            writer.WriteStartElement("cac", "TaxScheme", null);
            writer.WriteElementString("cbc", "ID", null, "VAT");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("cac", "PartyLegalEntity", null);
            writer.WriteElementString("cbc", "RegistrationName", null, CustomerData.Name);
            writer.WriteEndElement();
            writer.WriteStartElement("cac", "AccountingContact", null);
            writer.WriteElementString("cbc", "Telephone", null, CustomerData.PhoneNo);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        // IncomingSource is written as the seller supplier party's identifier, and it was checked
        // as non-empty above.
        writer.WriteStartElement("cac", "SellerSupplierParty", null);
        writer.WriteStartElement("cac", "Party", null);
        writer.WriteStartElement("cac", "PartyIdentification", null);
        writer.WriteElementString("cbc", "ID", null, SellerData.IncomingSource);
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();

        // Only return types get a PaymentMeans block, with the instruction note Return.
        if (IsReturn())
        {
            writer.WriteStartElement("cac", "PaymentMeans", null);
            writer.WriteStartElement("cbc", "PaymentMeansCode", null);
            writer.WriteAttributeString("", "listID", null, "UN/ECE 4461");
            writer.WriteValue("10");
            writer.WriteEndElement();
            writer.WriteElementString("cbc", "InstructionNote", null, "Return");
            writer.WriteEndElement();
        }

        // This discount block is written for every type, and is still present when TotalDiscount
        // is zero.
        writer.WriteStartElement("cac", "AllowanceCharge", null);
        writer.WriteElementString("cbc", "ChargeIndicator", null, "false");
        writer.WriteElementString("cbc", "AllowanceChargeReason", null, "discount");
        writer.WriteStartElement("cbc", "Amount", null);
        writer.WriteAttributeString("", "currencyID", null, "JO");
        writer.WriteValue(TotalDiscount.Round9());
        writer.WriteEndElement();
        writer.WriteEndElement();
        // Income types skip the document TaxTotal. The same check removes each line's tax block
        // further down.
        if (!IsIncomeInvoiceType())
        {
            writer.WriteStartElement("cac", "TaxTotal", null);
            writer.WriteStartElement("cbc", "TaxAmount", null);
            writer.WriteAttributeString("", "currencyID", null, "JO");
            writer.WriteValue(TotalTax.Round9());
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        writer.WriteStartElement("cac", "LegalMonetaryTotal", null);

        // TotalSum passes through StupidRound(9) here and through Round9 again when written.
        // PayableAmount below uses Round9 alone.
        var taxInclusiveAmount = TotalSum.StupidRound(9);
        // The tax-exclusive amount is worked out here, not stored: a TotalSum of 11.6 minus a
        // TotalTax of 1.6 gives 10.0 before rounding.
        var taxExclusiveAmount = (TotalSum - TotalTax).StupidRound(9);
        writer.WriteStartElement("cbc", "TaxExclusiveAmount", null);
        writer.WriteAttributeString("", "currencyID", null, "JO");
        writer.WriteValue(taxExclusiveAmount.Round9());
        writer.WriteEndElement();

        writer.WriteStartElement("cbc", "TaxInclusiveAmount", null);
        writer.WriteAttributeString("", "currencyID", null, "JO");
        writer.WriteValue(taxInclusiveAmount.Round9());
        writer.WriteEndElement();

        writer.WriteStartElement("cbc", "AllowanceTotalAmount", null);
        writer.WriteAttributeString("", "currencyID", null, "JO");
        writer.WriteValue(TotalDiscount.Round9());
        writer.WriteEndElement();

        writer.WriteStartElement("cbc", "PayableAmount", null);
        writer.WriteAttributeString("", "currencyID", null, "JO");
        writer.WriteValue(TotalSum.Round9());
        writer.WriteEndElement();
        writer.WriteEndElement();
        // The items are checked only after LegalMonetaryTotal is closed. An empty or null list
        // therefore throws with everything up to the totals already written.
        if (Items == null || !Items.Any())
        {
            throw new Exception("Items not exist");
        }

        // Line IDs are one-based and follow the order of Items, so three items get IDs 1, 2 and 3.
        var counter = 1;
        foreach (var invoiceItem in Items)
        {
            writer.WriteStartElement("cac", "InvoiceLine", null);
            writer.WriteElementString("cbc", "ID", null, $"{counter}");
            writer.WriteStartElement("cbc", "InvoicedQuantity", null);
            // Every line uses the same unit code, and its quantity goes through Round3, not the
            // Round9 used for money.
            writer.WriteAttributeString("", "unitCode", null, "PCE");
            writer.WriteValue(invoiceItem.Qty.Round3());
            writer.WriteEndElement();
            writer.WriteStartElement("cbc", "LineExtensionAmount", null);
            writer.WriteAttributeString("", "currencyID", null, "JO");
            writer.WriteValue(invoiceItem.LineExtensionAmount.Round9());
            writer.WriteEndElement();
            // The line tax block holds TaxAmount twice: once as the line total and once inside
            // TaxSubtotal. RoundingAmount sits between them.
            if (!IsIncomeInvoiceType())
            {
                writer.WriteStartElement("cac", "TaxTotal", null);
                writer.WriteStartElement("cbc", "TaxAmount", null);
                writer.WriteAttributeString("", "currencyID", null, "JO");
                writer.WriteValue(invoiceItem.TaxAmount.Round9());
                writer.WriteEndElement();
                writer.WriteStartElement("cbc", "RoundingAmount", null);
                writer.WriteAttributeString("", "currencyID", null, "JO");
                writer.WriteValue(invoiceItem.RoundingAmount.Round9());
                writer.WriteEndElement();
                writer.WriteStartElement("cac", "TaxSubtotal", null);
                writer.WriteStartElement("cbc", "TaxAmount", null);
                writer.WriteAttributeString("", "currencyID", null, "JO");
                writer.WriteValue(invoiceItem.TaxAmount.Round9());
                writer.WriteEndElement();
                writer.WriteStartElement("cac", "TaxCategory", null);
                writer.WriteStartElement("cbc", "ID", null);
                writer.WriteAttributeString("", "schemeAgencyID", null, "6");
                writer.WriteAttributeString("", "schemeID", null, "UN/ECE 5305");
                // A rate of exactly zero gives category O, and any other rate, including a
                // negative one, gives S.
                if (invoiceItem.TaxRate == 0)
                {
                    writer.WriteValue("O");
                }
                else
                {
                    writer.WriteValue("S");
                }

                writer.WriteEndElement();
                // Casting to int drops the fraction, so a rate of 16.5 is written as 16. The
                // category above uses the full decimal value.
                writer.WriteElementString("cbc", "Percent", null, $"{(int)invoiceItem.TaxRate}");
                writer.WriteStartElement("cac", "TaxScheme", null);
                writer.WriteStartElement("cbc", "ID", null);
                writer.WriteAttributeString("", "schemeAgencyID", null, "6");
                writer.WriteAttributeString("", "schemeID", null, "UN/ECE 5153");
                // Only the four special sales types use OTH; general sales types use VAT.
                writer.WriteValue(IsSpecialSalesInvoiceType() ? "OTH" : "VAT");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            // Each line closes with the item name, its unit price and a line-level discount, which
            // is written even when the discount is zero.
            writer.WriteStartElement("cac", "Item", null);
            writer.WriteElementString("cbc", "Name", null, invoiceItem.Name);
            writer.WriteEndElement();
            writer.WriteStartElement("cac", "Price", null);
            writer.WriteStartElement("cbc", "PriceAmount", null);
            writer.WriteAttributeString("", "currencyID", null, "JO");
            writer.WriteValue(invoiceItem.Price.Round9());
            writer.WriteEndElement();
            writer.WriteStartElement("cac", "AllowanceCharge", null);
            writer.WriteElementString("cbc", "ChargeIndicator", null, "false");
            writer.WriteElementString("cbc", "AllowanceChargeReason", null, "DISCOUNT");
            writer.WriteStartElement("cbc", "Amount", null);
            writer.WriteAttributeString("", "currencyID", null, "JO");
            writer.WriteValue(invoiceItem.Discount.Round9());
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            counter++;
        }
    }

    /// <summary>
    /// Unpacks the map row for InvoiceType into the four outputs. A type missing from the map
    /// throws, which stops WriteXml before it writes anything.
    /// </summary>
    private void GetInvoiceType(out string nameInvoiceType, out string valueInvoiceType, out string invoiceLetter,
        out string returnInvoiceLetter)
    {
        if (!_invoiceTypeMap.TryGetValue(InvoiceType, out var invoiceTypeTuple))
        {
            throw new Exception("Set InvoiceType in order.");
        }

        (nameInvoiceType, valueInvoiceType, invoiceLetter, returnInvoiceLetter) = invoiceTypeTuple;
    }

    /// <summary>
    /// True for all four special sales types, cash and receivable, new and return.
    /// </summary>
    private bool IsSpecialSalesInvoiceType() => InvoiceType is EnumInvoiceType.CreateNewCashSpecialSalesInvoice or EnumInvoiceType.CreateReturnCashSpecialSalesInvoice or EnumInvoiceType.CreateReturnReceivableSpecialSalesInvoice or EnumInvoiceType.CreateNewReceivableSpecialSalesInvoice;

    /// <summary>
    /// True for all four income types. WriteXml uses it to leave out every TaxTotal, at document
    /// level and on each line.
    /// </summary>
    private bool IsIncomeInvoiceType() => InvoiceType is EnumInvoiceType.CreateNewCashIncomeInvoice or EnumInvoiceType.CreateNewReceivableIncomeInvoice or EnumInvoiceType.CreateReturnReceivableIncomeInvoice or EnumInvoiceType.CreateReturnCashIncomeInvoice;

    /// <summary>
    /// Lists the same six types whose map rows have a fourth value, so every return has a suffix
    /// for its BillingReference.
    /// </summary>
    private bool IsReturn() => InvoiceType is EnumInvoiceType.CreateReturnCashIncomeInvoice or EnumInvoiceType.CreateReturnReceivableIncomeInvoice or EnumInvoiceType.CreateReturnCashSpecialSalesInvoice or EnumInvoiceType.CreateReturnCashGeneralSalesInvoice or EnumInvoiceType.CreateReturnReceivableGeneralSalesInvoice or EnumInvoiceType.CreateReturnReceivableSpecialSalesInvoice;
}
