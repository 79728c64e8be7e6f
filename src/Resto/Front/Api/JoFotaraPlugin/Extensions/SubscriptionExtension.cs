/*
 * Wires the plugin into the host and collects every resulting subscription in one
 * CompositeDisposable, so a single Dispose tears all of it down. Subscribe registers the DI
 * container, a handler that reapplies culture changes, and the cheque task processor resolved from
 * the container. The two service fields are read from PluginContext when the class is first used,
 * so PluginContext must be ready before then.
 */
using System;
using System.Reactive.Disposables;
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api.Devices;

namespace Resto.Front.Api.JoFotaraPlugin.Extensions;

internal static class SubscriptionExtension
{
    private static readonly IOperationService operationService = PluginContext.Operations;

    private static readonly INotificationService notificationService = PluginContext.Notifications;

    internal static void Subscribe(this CompositeDisposable subscriptions)
    {
        subscriptions.Add(DIContainer.Instance);

        // The event delivers the culture and UI culture as a pair, which are forwarded as Item1
        // and Item2.
        subscriptions.Add(notificationService
            .CurrentCultureChanged
            .Subscribe(cultures => ReinitializeCultureSubscribe(cultures.Item1, cultures.Item2)));

        // The container must already be started here, because the processor is resolved from its
        // host's services.
        var serviceProvider = DIContainer.Instance.ServiceHost.Services;

        subscriptions.Add(
            operationService.RegisterChequeTaskProcessor(serviceProvider.GetService<IChequeTaskProcessor>())
        );
    }

    private static void ReinitializeCultureSubscribe(System.Globalization.CultureInfo? culture = null,
        System.Globalization.CultureInfo? uiCulture = null)
    {
        // Only when both cultures are null are the host terminal's settings used; a single null
        // value is applied as null.
        if (culture == null && uiCulture == null)
        {
            var settings = operationService.GetHostTerminalSettings();
            culture = settings.Culture;
            uiCulture = settings.UICulture;
        }

        // Setting the default thread cultures as well makes threads created later use the same
        // cultures as the current thread.
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = uiCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
    }

    internal static void Unsubscribe(this CompositeDisposable subscriptions) => subscriptions.Dispose();
}
