using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Devices;
using Resto.Front.Api.JoFotaraPlugin.Services;
using Resto.Front.Api.JoFotaraPlugin.Services.GuestInfo;
using Resto.Front.Api.JoFotaraPlugin.Services.Uploader;

namespace Resto.Front.Api.JoFotaraPlugin
{
    /// <summary>
    /// The plug-in's services in one host, built and started on first use. Dispose stops the host
    /// and disposes the services it created; the next use builds a new one.
    /// </summary>
    internal sealed class DIContainer : IDisposable
    {
        private static readonly object _lock = new object();
        private static DIContainer _instance;

        internal static DIContainer Instance
        {
            get
            {
                lock (_lock)
                {
                    return _instance ??= new DIContainer();
                }
            }
        }

        internal IHost ServiceHost { get; }

        private DIContainer()
        {
            // GuestInfoButton is one instance, started with the host and handed out as IGuestInfoButton.
            ServiceHost = new HostBuilder()
                .ConfigureServices(services => services
                    .AddSingleton<SettingsService>()
                    .AddSingleton<IUploader, Services.Uploader.Uploader>()
                    .AddSingleton<GuestInfoButton>()
                    .AddSingleton<IGuestInfoButton>(provider => provider.GetRequiredService<GuestInfoButton>())
                    .AddSingleton<IHostedService>(provider => provider.GetRequiredService<GuestInfoButton>())
                    .AddSingleton<IChequeTaskProcessor, Processor.JoFotaraChequeTaskProcessor>())
                .Build();
            ServiceHost.Start();
        }

        internal T GetHostedService<T>() => ServiceHost.Services.GetServices<IHostedService>().OfType<T>().Single();

        public void Dispose()
        {
            lock (_lock)
            {
                ServiceHost.StopAsync().GetAwaiter().GetResult();
                ServiceHost.Dispose();
                _instance = null;
            }
        }
    }
}
