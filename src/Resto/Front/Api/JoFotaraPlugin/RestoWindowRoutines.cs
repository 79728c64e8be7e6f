using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Resto.Front.Api.JoFotaraPlugin
{
    /// <summary>
    /// The plug-in's windows run on one UI thread of its own, with its own dispatcher, so the till's
    /// threads never own a plug-in window.
    /// </summary>
    internal static class RestoWindowRoutines
    {
        private static Dispatcher _uiDispatcher;

        /// <summary>
        /// Starts the UI thread and waits until its dispatcher is ready.
        /// </summary>
        public static void InitializeUiDispatcher()
        {
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                _uiDispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                // A frame of its own rather than Dispatcher.Run(), whose one shared frame can't be
                // run again by a later UI thread on Mono.
                Dispatcher.PushFrame(new DispatcherFrame());
            })
            {
                IsBackground = true,
                Name = "JoFotara UI"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }

        public static void ShutdownUiDispatcher()
        {
            _uiDispatcher?.InvokeShutdown();
            _uiDispatcher = null;
        }

        /// <summary>
        /// Shows the window modally on the UI thread and blocks until it closes. The window gets its
        /// argument through its AddExternalProperties method and hands back its Result property;
        /// a window without one gives the default of TResult.
        /// </summary>
        public static TResult ShowWindow<TWindow, TArgs, TResult>(TArgs args) where TWindow : Window, new()
        {
            var result = default(TResult);
            _uiDispatcher.Invoke(new Action(() =>
            {
                var window = new TWindow();
                typeof(TWindow).GetMethod("AddExternalProperties")?.Invoke(window, new object[] { args });
                window.ShowDialog();
                if (typeof(TWindow).GetProperty("Result")?.GetValue(window) is TResult windowResult)
                {
                    result = windowResult;
                }
            }));
            return result;
        }
    }
}
