/*
 * Pairs a CustomerType with the display name passed in, which is used as its label.
 */
using Resto.Front.Api.JoFotaraPlugin.Dto;

namespace Resto.Front.Api.JoFotaraPlugin.PluginWindows.Models;

class IdentificationType
{
    public IdentificationType()
    {
    }

    public IdentificationType(string name, CustomerType value)
    {
        Label = name;
        Value = value;
    }

    public string Label { get; set; }
    public CustomerType Value { get; set; }
}
