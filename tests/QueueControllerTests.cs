/*
 * Tests the task-list controller behind the JoFotara tasks button against the fake JoFotara
 * server. Each test prints receipts while the server is down, which leaves them unfinished in the
 * store. It then restarts the server, builds a controller over that store and runs its upload
 * command. Finally it checks the listed orders, the busy flag, the reported counts and the close
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api.JoFotaraPlugin;
using Resto.Front.Api.JoFotaraPlugin.PluginWindows;
using Resto.Front.Api.JoFotaraPlugin.Services.Uploader;
using Xunit;
using QueueMvcProperties = Resto.Front.Api.JoFotaraPlugin.PluginWindows.QueueMvcProperties;

namespace Tests
{
    public class QueueControllerTests : TillTest
    {
        /// <summary>The view model as the "JoFotara tasks" button gives it to QueueView.</summary>
        private QueueController Controller() => new QueueController(new QueueMvcProperties
        {
            Context = Store,
            Debug = true,
            HeaderText = "JoFotara TaskList",
            Uploader = DIContainer.Instance.ServiceHost.Services.GetRequiredService<IUploader>()
        });

        /// <summary>
        /// Joins the three status texts in the order the expected strings use, so one assertion
        /// checks the sent, accepted and rejected counts.
        /// </summary>
        private static string Report(QueueController controller) => $"{controller.Message}, {controller.AcceptMessage}, {controller.RejectMessage}";

        [Fact]
        public async Task UploadSendsTheListedOrdersAndReportsThem()
        {
            Server.Dispose();
            var first = Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16));
            var second = Cheque(Guid.NewGuid(), true, Sale("Tea", 1.16m, 2, 16));
            Print(first);
            Print(second);
            Server = StartServer();
            // This sale is printed under the refund's order id while the server is up, so it is
            // sent at once and not listed. The refund queued earlier now refers to a submitted
            // invoice, so it is accepted on upload.
            Print(Cheque(second.OrderId, false, Sale("Tea", 1.16m, 2, 16)));

            var controller = Controller();
            Assert.Equal("JoFotara TaskList", controller.Header);
            Assert.Equal(new[] { $"{first.OrderId} 388 Not sent", $"{second.OrderId} 381 Not sent" },
                controller.ElementsToAccept.Select(x => $"{x.Uuid} {x.InvoiceTypeCode} {x.State}"));

            var processing = new List<bool>();
            controller.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(QueueController.ProcessingBlock))
                    processing.Add(controller.ProcessingBlock);
            };
            await controller.StartUploadCommand.ExecuteAsync(null);

            // The busy flag must switch on for the upload and off when the upload ends, with no
            // other change in between.
            Assert.Equal(new[] { true, false }, processing);
            Assert.Empty(controller.ElementsToAccept);
            Assert.Empty(Store.GetNotFinishedOrders());
            Assert.Equal("Sent: 2, Accepted: 2, Rejected: 0", Report(controller));

            var closed = false;
            controller.CloseRequest += (sender, e) => closed = true;
            controller.CancelCommand.Execute(null);
            Assert.True(closed);
        }

        [Fact]
        public async Task RefusedOrderIsCountedAndStaysListed()
        {
            Server.Dispose();
            var sale = Cheque(Guid.NewGuid(), false, Sale("Tea", 1.16m, 2, 16));
            // No sale with this order id is ever sent, so the server refuses this return; it is
            // counted as rejected and stays in the list.
            var unsoldRefund = Cheque(Guid.NewGuid(), true, Sale("Tea", 1.16m, 2, 16));
            Print(sale);
            Print(unsoldRefund);
            Server = StartServer();

            var controller = Controller();
            await controller.StartUploadCommand.ExecuteAsync(null);

            Assert.Equal(unsoldRefund.OrderId, Assert.Single(controller.ElementsToAccept).Uuid);
            Assert.Equal("Sent: 2, Accepted: 1, Rejected: 1", Report(controller));
        }
    }
}
