/*
 * Pairs a City with a display label of the form "Id - Name", for example "5 - Irbid".
 */
using Resto.Front.Api.JoFotaraPlugin.Dto;

namespace Resto.Front.Api.JoFotaraPlugin.PluginWindows.Models;

class Governorate
{
    public Governorate()
    {
    }

    public Governorate(City value)
    {
        Label = $"{value.Id} - {value.Name}";
        Value = value;
    }

    public string Label { get; set; }
    public City Value { get; set; }
}
