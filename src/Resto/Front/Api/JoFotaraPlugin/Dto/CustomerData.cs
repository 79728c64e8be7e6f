/*
 * Holds the buyer details that JoFotaraInvoice checks and writes into the customer party. City
 * converts to its Id when turned into a string, so the Id lands in the XML.
 */
namespace Resto.Front.Api.JoFotaraPlugin.Dto;

public class CustomerData
{
    public CustomerType CustomerType { get; set; }

    public string CustomerId { get; set; }

    public string PostalCode { get; set; }

    public City CustomerCity { get; set; }

    public string Name { get; set; }

    public string PhoneNo { get; set; }
}

public class City
{
    public string Id { get; set; }

    public string Name { get; set; }

    public City()
    {
    }

    public City(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public override string ToString() => Id;
}
