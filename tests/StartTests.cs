/*
 * Checks what starting and disposing the plug-in does to the till. Start should register the
 * cheque-task processor and the menu and payment-screen buttons and create the store file, and
 * Dispose should remove the registrations. Further tests cover the error path when start fails and
 * the culture that new threads get after the till changes culture.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Resto.Front.Api.JoFotaraPlugin;
using Xunit;

namespace Tests
{
    public class StartTests : TillTest
    {
        [Fact]
        public void StartRegistersTheProcessorAndButtonsAndOpensTheStore_DisposeRemovesThem()
        {
            Assert.IsType<Resto.Front.Api.JoFotaraPlugin.Processor.JoFotaraChequeTaskProcessor>(Assert.Single(Till.ChequeTaskProcessors));
            Assert.Equal(new[] { "JoFotara tasks" }, Till.PluginsMenuButtons.Keys);
            Assert.Equal("GI", Assert.Single(Till.PaymentScreenButtons).Caption);
            Assert.True(File.Exists(Path.Combine(Till.GetDataStorageDirectoryPath(), "jofotara_001.sdf")));

            Plugin.Dispose();

            Assert.Empty(Till.ChequeTaskProcessors);
            Assert.Empty(Till.PluginsMenuButtons);
            Assert.Empty(Till.PaymentScreenButtons);
        }

        [Fact]
        public void StartFailureIsShownAndShutsThePluginDown()
        {
            // The base class has already started a plug-in, so it is disposed first. The one built
            // with a bad BaseUrl then starts alone, and storing it in Plugin lets the base Dispose
            // still dispose it.
            Plugin.Dispose();
            WithSetting("BaseUrl", "not an address", () => Plugin = new JoFotaraPlugin());

            Assert.Contains("[error] JoFatora: ", Shown);
            Assert.True(Till.IsShutDown);
            Assert.Empty(Till.ChequeTaskProcessors);
        }

        [Fact]
        public void ThreadsFollowTheTillCulture()
        {
            try
            {
                Till.ChangeCulture(new CultureInfo("ar-JO"), new CultureInfo("fr-FR"));

                string seen = null;
                var thread = new Thread(() => seen = CultureInfo.CurrentCulture.Name + " " + CultureInfo.CurrentUICulture.Name);
                thread.Start();
                thread.Join();
                Assert.Equal("ar-JO fr-FR", seen);
            }
            finally
            {
                // Restores both cultures and clears the process-wide defaults that new threads
                // take their culture from, so later tests do not run under ar-JO.
                Till.ChangeCulture(CultureInfo.InvariantCulture, CultureInfo.InvariantCulture);
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
            }
        }
    }
}
