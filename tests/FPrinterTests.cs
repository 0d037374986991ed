using System;
using System.IO;
using FiscalPrinter.Devices;
using Newtonsoft.Json;
using PMSDefinitions;
using Serilog;
using SyleRio.Controller;
using Xunit;

namespace Tests
{
    /// <summary>
    /// FPrinter (ATOL 8, FPrintConfiguration) on the ATOL 8 stand-in. Each test has its own
    /// journal, so each starts with a fresh device (shift closed, no documents).
    /// </summary>
    public class FPrinterTests : IDisposable
    {
        readonly string journal = Path.Combine(Path.GetTempPath(), "atol8-" + Guid.NewGuid().ToString("N") + ".txt");

        public FPrinterTests()
        {
            Environment.SetEnvironmentVariable("ATOL8_JOURNAL", journal);
        }

        public void Dispose()
        {
            File.Delete(journal);
            File.Delete(journal + ".state");
        }

        string Journal => File.Exists(journal) ? File.ReadAllText(journal) : "";

        static FPrinter Printer(Action<FPrintConfiguration> tune = null)
        {
            var cfg = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
            cfg.Freeze = 0;
            tune?.Invoke(cfg);
            ILogger log = new LoggerConfiguration().CreateLogger();
            return new FPrinter(ref log, ref cfg);
        }

        static Receipt R(string json) => JsonConvert.DeserializeObject<Receipt>(json);

        [Fact]
        public void PrintReceipt_SyleRioTemplates_SaleXAndZReports()
        {
            var fp = Printer();
            var sale = R(Templates.EasyCheck);
            Assert.True(fp.PrintReceipt(ref sale), sale.JobResult);
            Assert.True(sale.FiscalDocNumber > 0);
            Assert.Contains("75.00 x 1 = 75.00", Journal);
            Assert.Contains("ИТОГ =75.00", Journal);
            Assert.Contains("ФД № " + sale.FiscalDocNumber + " ", Journal);

            var x = R(Templates.XReports);
            Assert.True(fp.PrintReceipt(ref x), x.JobResult);
            Assert.Contains("X-ОТЧЕТ", Journal);

            var z = R(Templates.ZReports);
            Assert.True(fp.PrintReceipt(ref z), z.JobResult);
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", Journal);
        }
    }
}
