/*
 * Exposes whether the guest info button is marked and the guest data an order holds.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.JoFotaraPlugin.Dto;

namespace Resto.Front.Api.JoFotaraPlugin.Services.GuestInfo
{
    public interface IGuestInfoButton
    {
        bool IsChecked { get; }

        CustomerData GetGuestInfo(IOrder order);
    }
}
