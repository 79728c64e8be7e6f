/*
 * Supplier details for WriteXml, which throws if any of the three fields is empty.
 */
namespace Resto.Front.Api.JoFotaraPlugin.Dto;

public class SellerData
{
    public string TaxId { get; set; }

    public string Name { get; set; }

    public string IncomingSource { get; set; }
}
