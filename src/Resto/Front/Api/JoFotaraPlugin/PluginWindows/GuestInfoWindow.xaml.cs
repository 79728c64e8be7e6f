using System;
using System.Linq;
using System.Windows;
using Resto.Front.Api.JoFotaraPlugin.Dto;
using Resto.Front.Api.JoFotaraPlugin.PluginWindows.Models;
using Resto.Front.Api.JoFotaraPlugin.Services;

namespace Resto.Front.Api.JoFotaraPlugin.PluginWindows;

/// <summary>
/// Interaction logic for GuestInfoWindow.xaml: the guest's details for the invoice, edited as a
/// JoFotaraGuestInfo and handed back as CustomerData.
/// </summary>
public partial class GuestInfoWindow : Window
{
    public GuestInfoWindow()
    {
        InitializeComponent();
        IdTypes.ItemsSource = new[] { CustomerType.NIN, CustomerType.PN, CustomerType.TN }
            .Select(x => new IdentificationType(x.ToString(), x)).ToList();
        Governorates.ItemsSource = SettingsService.Governorates.Select(x => new Governorate(x)).ToList();
    }

    /// <summary>
    /// Set by OK; Cancel or closing the window leaves it null.
    /// </summary>
    public CustomerData Result { get; private set; }

    /// <summary>
    /// Shows the order's stored guest info, or empty fields when there is none.
    /// </summary>
    public void AddExternalProperties(CustomerData args)
    {
        DataContext = new JoFotaraGuestInfo
        {
            IdType = args == null || args.CustomerType == CustomerType.None ? null : args.CustomerType.ToString(),
            IdNumber = args?.CustomerId,
            PostalCode = args?.PostalCode,
            Governorate = args?.CustomerCity?.Id,
            RegistrationName = args?.Name,
            Country = "JO",
            PhoneNumber = args?.PhoneNo
        };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var guestInfo = (JoFotaraGuestInfo)DataContext;
        Result = new CustomerData
        {
            CustomerType = Enum.TryParse(guestInfo.IdType, out CustomerType customerType) ? customerType : CustomerType.None,
            CustomerId = guestInfo.IdNumber,
            PostalCode = guestInfo.PostalCode,
            CustomerCity = SettingsService.Governorates.FirstOrDefault(x => x.Id == guestInfo.Governorate),
            Name = guestInfo.RegistrationName,
            PhoneNo = guestInfo.PhoneNumber
        };
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
