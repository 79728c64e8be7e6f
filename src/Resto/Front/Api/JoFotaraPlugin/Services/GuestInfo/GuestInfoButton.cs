/*
 * Adds a payment-screen button that lets the cashier attach guest details to an order, and uses
 * the button's checked state to show whether such details are stored. StartAsync registers the
 * button and subscribes to payment-screen navigation. Both are owned by one CompositeDisposable,
 * which Dispose releases. A click either clears the checked flag, or opens the entry window, saves
 * its result as hidden JSON order data under a fixed key and re-reads that data to set the flag.
 * GetGuestInfo reads the same key back for other callers.
 */
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.JoFotaraPlugin.Dto;
using Resto.Front.Api.JoFotaraPlugin.Extensions;
using Resto.Front.Api.JoFotaraPlugin.PluginWindows;
using Resto.Front.Api.UI;
using Resto.Front.Api.Extensions;
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.JoFotaraPlugin.Services.GuestInfo
{
    internal class GuestInfoButton : IGuestInfoButton, IHostedService, IDisposable
    {
        /// <summary>
        /// Holds the button registration and the navigation subscription so that Dispose removes
        /// both together; StopAsync releases nothing.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public bool IsChecked { get; private set; }

        private const string GuestInfoKey = "GuestInfo";

        private Guid _buttonId;
        private IDisposable _buttonRegistration;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            (Guid buttonId, IDisposable registration) =
                PluginContext.Operations.AddButtonToPaymentScreen(
                    "GI", false, true, OnButtonClick, imagePath: null);

            _buttonId = buttonId;
            _buttonRegistration = registration;

            _subscriptions.Add(_buttonRegistration);

            // Each time the payment screen opens, the checked state is recomputed from the order's
            // stored data, so a button unchecked earlier shows checked again if the data is still
            // there.
            _subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(args =>
            {
                OnNavigateToPaymentScreen(args.Item1);
            }));

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public CustomerData GetGuestInfo(IOrder order)
        {
            var guestInfoJson =
                PluginContext.Operations.TryGetOrderExternalDataByKey(order, GuestInfoKey);

            return guestInfoJson == null
                ? null
                : guestInfoJson.TryDeserialize<CustomerData>();
        }

        private void OnButtonClick(
            (IOrder order,
            IOperationService operationService,
            IViewManager viewManager,
            (Guid instanceId, string name, bool isChecked, string staticName) button) args)
        {
            // A checked button is only unchecked here; the guest data stored on the order stays in
            // place.
            if (IsChecked)
            {
                IsChecked = false;
                UpdateButonState(false);
                return;
            }


            // The window opens prefilled with whatever is already stored for this order, or with
            // null when nothing is stored.
            var result = ShowGuestInfoWindow(GetGuestInfo(args.order));

            // A null result, from Cancel, leaves any stored data untouched.
            if (result != null)
            {
                var extData = new ExternalDataItem(JsonConvert.SerializeObject(result), hidden: true);

                args.operationService.AddOrderExternalData(GuestInfoKey, extData, args.order, args.operationService.GetDefaultCredentials());
            }

            // The state comes from reading the order data back rather than from result, so after a
            // Cancel the button still shows checked when earlier data exists.
            UpdateButonState(InfoExists(args.order));
        }

        /// <summary>
        /// Opens GuestInfoWindow and returns what the cashier entered, or null on Cancel. It stands
        /// apart from OnButtonClick, so the button works where the window's WPF types can't load.
        /// </summary>
        internal Func<CustomerData, CustomerData> ShowGuestInfoWindow { get; set; } = guestInfo =>
            RestoWindowRoutines.ShowWindow<GuestInfoWindow, CustomerData, CustomerData>(guestInfo);

        private bool InfoExists(IOrder order)
        {
            return GetGuestInfo(order) != null;
        }

        private void OnNavigateToPaymentScreen(IOrder order)
        {
            UpdateButonState(InfoExists(order));
        }

        private void UpdateButonState(bool isChecked)
        {
            IsChecked = isChecked;

            // The local flag and the button's shown state are changed together here, so IsChecked
            // matches what the cashier sees.
            PluginContext.Operations.UpdatePaymentScreenButtonState(_buttonId, null, isChecked, isVisible: null, imagePath: null);
        }

        public void Dispose()
        {
            _subscriptions.Dispose();
        }
    }
}
