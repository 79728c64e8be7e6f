/*
 * Plugin entry point. The constructor captures the creating thread's synchronization context,
 * starts the UI dispatcher, initializes SQL Compact, then calls Subscribe on the disposable
 * container that Dispose later releases. Any startup exception is logged, shown to the user as an
 * error message, and followed by a shutdown request.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.JoFotaraPlugin.Extensions;

namespace Resto.Front.Api.JoFotaraPlugin
{
    // ReSharper disable once UnusedMember.Global
    [PublicAPI]
    [PluginLicenseModuleId(21016318)]
    public class JoFotaraPlugin : IFrontPlugin
    {
        private CompositeDisposable _subscribtions = new CompositeDisposable();

        internal static SynchronizationContext MainSynchronizationContext { get; private set; }

        public JoFotaraPlugin()
        {
            // Captured first so other plugin code can post work back to the constructing thread.
            // SynchronizationContext.Current can be null when that thread has none.
            MainSynchronizationContext = SynchronizationContext.Current;
            try
            {
                RestoWindowRoutines.InitializeUiDispatcher();

                SQLCompact.SQL40.Initialize();

                _subscribtions.Subscribe();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
                PluginContext.Operations.AddErrorMessage(e.Message, PluginHelpers.FrontName);
                // The exception is swallowed here, so the constructor returns normally after
                // asking the host to shut the plugin down.
                PluginContext.Shutdown();
            }
        }

        public void Dispose()
        {
            // Dispose reverses startup: the processor registration is released, then the UI
            // dispatcher stops.
            _subscribtions?.Dispose();
            RestoWindowRoutines.ShutdownUiDispatcher();
        }
    }
}
