/*
 * Checks that VirtualFiscalPrinter, given the EasyCheck receipt, declines to print or report ready
 * but fills in device information and echoes EasyTest input.
 */
using FiscalPrinter.Devices;
using Newtonsoft.Json;
using PMSDefinitions;
using SyleRio.Controller;
using Xunit;

namespace Tests
{
    /// <summary>VirtualFiscalPrinter: no register; it refuses every operation and answers device info with its placeholders.</summary>
    public class VirtualFiscalPrinterTests
    {
        [Fact]
        public void RefusesOperations_AnswersDeviceInfo()
        {
            var p = new VirtualFiscalPrinter();
            var r = JsonConvert.DeserializeObject<Receipt>(Templates.EasyCheck);
            Assert.False(p.PrintReceipt(ref r));
            Assert.False(p.IsReady(ref r));

            var info = new KKMInfo();
            // GetDeviceInfo succeeds and writes through both ref arguments: the receipt's
            // SerialNumber and the info's description and serialnum.
            Assert.True(p.GetDeviceInfo(ref r, ref info));
            Assert.Equal("VirtualFiscalPrinter", r.SerialNumber);
            Assert.Equal("VirtualFiscalPrinter", info.description);
            Assert.Equal("teltatix", info.serialnum);
            Assert.Equal("X VirtualFiscalPrinter!", p.EasyTest("X"));
        }
    }
}
