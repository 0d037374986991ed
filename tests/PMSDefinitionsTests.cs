/*
 * Pins how the shared JSON templates deserialise into Receipt, how OrbitaConfiguration fills MMF
 * when seen through LockSystemConfiguration, and the output format of PmsMD5Hash.GetMd5Hash.
 */
using Newtonsoft.Json;
using PMSDefinitions;
using SyleRio.Controller;
using Xunit;

namespace Tests
{
    public class PMSDefinitionsTests
    {
        [Fact]
        public void TemplatesReadIntoReceipt()
        {
            // EasyCheck is the template the other test classes build their sales from. The single
            // item at 75.00 checked here is the figure behind their journal assertions.
            var sale = JsonConvert.DeserializeObject<Receipt>(Templates.EasyCheck);
            Assert.Equal(4, sale.OperationCode);
            var item = Assert.Single(sale.Items);
            Assert.Equal(1d, item.Quantity);
            Assert.Equal(75.00m, item.Price);
            Assert.Equal(1, item.NDSPrintPos);
            Assert.Equal("460", item.InvoiceNumber);

            var correction = JsonConvert.DeserializeObject<Receipt>(Templates.Correction);
            Assert.Equal(16, correction.OperationCode);
            Assert.Equal("vat18", correction.Items[0].Taxes.type);
            Assert.Equal(90.00m, correction.Items[0].Taxes.sum);
            var pay = Assert.Single(correction.Payments);
            Assert.Equal("cash", pay.type);
            Assert.Equal(500.00m, pay.sum);
        }

        [Fact]
        public void OrbitaConfigurationReadThroughTheBaseTypeNamesItsOwnAssembly()
        {
            // The JSON carries only AuthCode. MMF is read through the base type, so its value must
            // come from OrbitaConfiguration itself, not from the input.
            LockSystemConfiguration cfg = JsonConvert.DeserializeObject<OrbitaConfiguration>("{\"AuthCode\":\"1\"}");
            Assert.Equal("OrbitaStatusInfo", cfg.MMF);
        }

        [Fact]
        public void Md5HashIsLowercaseHex()
        {
            // The expected result is 32 lowercase hex characters with no separators.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", PmsMD5Hash.GetMd5Hash("abc"));
        }
    }
}
