/*
 * Holds a guest's identification and contact details as plain strings, all null until set. Nothing
 * here checks their format.
 */
namespace Resto.Front.Api.JoFotaraPlugin.PluginWindows.Models;

public class JoFotaraGuestInfo
{
    public string IdType { get; set; }
    public string IdNumber { get; set; }
    public string PostalCode { get; set; }
    public string Governorate { get; set; }
    public string RegistrationName { get; set; }
    public string Country { get; set; }
    public string PhoneNumber { get; set; }
}
