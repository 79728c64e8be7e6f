using System;
using System.Reactive.Disposables;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;

namespace Resto.Front.Api.JoFotaraPlugin
{
    // ReSharper disable once UnusedMember.Global
    [PublicAPI]
    [PluginLicenseModuleId(21016318)]
    public class JoFotaraPlugin : IFrontPlugin
    {
        private CompositeDisposable _subscribtions = new CompositeDisposable();

        /// <summary>
        /// Startup failures are logged, shown at the till and end in plugin shutdown, so the plugin
        /// never stays half-initialised.
        /// </summary>
        public JoFotaraPlugin()
        {
            try
            {
                // The UI dispatcher and the SQL Compact runtime must be ready before the cheque
                // processor is registered and starts receiving cheques.
                IikoWindows.Helpers.InitializeUiDispatcher();

                SQLCompact.SQL40.Initialize();

                var chequeTaskProcessor = new JoFotaraChequeTaskProcessor();
                _subscribtions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(chequeTaskProcessor));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
                PluginContext.Operations.AddErrorMessage(e.Message, PluginHelpers.FrontName);
                // Shutting down instead of rethrowing keeps a startup fault out of the till
                // itself.
                PluginContext.Shutdown();
            }
        }

        public void Dispose()
        {
            // Dispose reverses startup: the UI dispatcher stops, then the processor registration
            // is released.
            IikoWindows.Helpers.ShutdownUiDispatcher();
            _subscribtions?.Dispose();
        }
    }
}
