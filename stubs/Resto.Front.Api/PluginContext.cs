// Stand-in for the till's plug-in API (Resto.Front.Api): the entry points a plug-in reaches the till
// through. The till that loads the plug-in (here the in-process till) sets them.
using System;
using System.Globalization;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }

        /// <summary>What the till does when the plug-in asks to be unloaded.</summary>
        public static Action ShutdownHandler { get; set; }

        public static void Shutdown() => ShutdownHandler?.Invoke();
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
        IObservable<(IOrder order, IViewManager viewManager)> NavigatingToPaymentScreen { get; }
    }

    public class HostTerminalSettings
    {
        public CultureInfo Culture { get; set; }
        public CultureInfo UICulture { get; set; }
    }

    public interface IOperationService
    {
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);

        (Guid buttonId, IDisposable registration) AddButtonToPaymentScreen(string caption, bool isChecked, bool isVisible,
            Action<(IOrder order, IOperationService operationService, IViewManager viewManager, (Guid instanceId, string caption, bool isChecked, string staticName) button)> callback,
            string imagePath = null);

        void UpdatePaymentScreenButtonState(Guid buttonId, string caption, bool? isChecked, bool? isVisible = null, string imagePath = null);
        void AddErrorMessage(string message, string title);
        void AddWarningMessage(string message, string title, TimeSpan duration);
        void AddNotificationMessage(string message, string title, TimeSpan duration);
        bool IsAllCafeSessionsClosed();
        IOrder GetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials);
        HostTerminalSettings GetHostTerminalSettings();
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The till's licence module the plug-in runs under.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PublicAPIAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>Changes a plug-in makes on its own are signed in with the till's default user.</summary>
        public static ICredentials GetDefaultCredentials(this IOperationService operationService) => DefaultCredentials.Instance;

        private sealed class DefaultCredentials : ICredentials
        {
            public static readonly DefaultCredentials Instance = new DefaultCredentials();
        }
    }
}
