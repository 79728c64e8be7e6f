namespace Resto.Front.Api.JoFotaraPlugin.Dto;

/// <summary>
/// How the customer is identified; WriteXml sends the member name as the schemeID, and None means
/// the type is not set.
/// </summary>
public enum CustomerType
{
    None,
    NIN,
    PN,
    TN
}
