extern alias app;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using app::GardeVio;
using Windows.Services.Store;
using Xunit;

namespace GardeVio.Tests
{
    public class AccountStoreWebcamTests
    {
        internal static void Run(string file, string args, string input = null)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true };
            using (var p = Process.Start(psi))
            {
                if (input != null) p.StandardInput.WriteLine(input);
                p.StandardInput.Close();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + " exited " + p.ExitCode);
            }
        }

        [Fact]
        public async Task Store_PluginAddOnOnlyWhenOwned()
        {
            const string addOn = "TEST_PLUGIN_ADDON";
            Assert.False(await LicenseManager.IsPluginEntitledAsync("testplugin", addOn));
            Assert.False(await LicenseManager.RequestPluginPurchaseAsync(addOn));
            StoreStandIn.GrantAddOn(addOn);
            try
            {
                Assert.True(await LicenseManager.IsPluginEntitledAsync("testplugin", addOn));
            }
            finally
            {
                StoreStandIn.Reset();
            }
        }

        [Fact]
        public void WebcamCapture_UnsetIndexTakesAJpegFromTheFirstCamera()
        {
            byte[] photo = new WebcamCapture().CapturePhoto(-1);
            Assert.NotNull(photo);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { photo[0], photo[1] });
        }
    }
}
