/*
 * Integration tests for the WellaDor tray program. Each test writes an app config into a fresh
 * temp directory, starts MainForm in a separate AppDomain through a WellaDorHost proxy, and drives
 * it by HTTP sales, reflected menu clicks and status ticks. It then checks the daily log, the
 * printer journal files and /proc. The constructor points three journal environment variables into
 * the temp directory and picks a loopback port; Dispose stops the host, unloads the domain,
 * restores the variables and deletes the directory. Start must come first in each test, because
 * Sale, Log and every host call rely on the program it launches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FrCmdSource.CALDEVIK;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// WellaDor's MainForm, run in its own AppDomain so that LoadConfig reads the config file the
    /// test writes (as WellaDor.exe.config beside the program). Menu items are clicked with PerformClick.
    /// </summary>
    public class WellaDorHost : MarshalByRefObject
    {
        /// <summary>
        /// Set only by Start; Click, ShowStatus, Closed and Stop all dereference it, so Start must
        /// run before any of them.
        /// </summary>
        WellaDor.MainForm form;

        public void Start()
        {
            form = new WellaDor.MainForm();
            form.Show();
        }

        /// <summary>
        /// The menu item is a private field found by name; an unknown name makes GetField return
        /// null and the cast throw.
        /// </summary>
        public void Click(string item)
        {
            ((ToolStripMenuItem)typeof(WellaDor.MainForm).GetField(item, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).PerformClick();
        }

        /// <summary>One tick of the status timer; the marker it keeps changes only when a balloon was shown.</summary>
        public string ShowStatus()
        {
            typeof(WellaDor.MainForm).GetMethod("ShowStatusInfo", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
            // The marker is read right after the tick; as a string it comes back to the test
            // domain as a copy.
            return (string)typeof(WellaDor.MainForm).GetField("LastTm", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// True once the exit menu item has closed and disposed the form.
        /// </summary>
        public bool Closed => form.IsDisposed;

        /// <summary>Exits as the tray menu does, then takes the icon off (Mono's NotifyIcon ignores the form's container).</summary>
        public void Stop()
        {
            // Skips the click when a test already exited; the icon is disposed either way.
            if (!form.IsDisposed)
                Click("toolExitMenuItem");
            ((NotifyIcon)typeof(WellaDor.MainForm).GetField("notifyIcon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Dispose();
        }
    }

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own directory, port,
    /// domain and host.
    /// </summary>
    public class WellaDorTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "wellador-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Test output folder, used as the new domain's ApplicationBase and as the base for the
        /// plugin and schema paths.
        /// </summary>
        readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly string[] journals = { "ATOL8_JOURNAL", "ATOL10_JOURNAL", "SHTRIH_JOURNAL" };
        /// <summary>
        /// Values from before the test, put back in Dispose; a null entry removes the variable
        /// again.
        /// </summary>
        readonly string[] journalsBefore;
        readonly int port;
        AppDomain domain;
        WellaDorHost host;

        public WellaDorTests()
        {
            Directory.CreateDirectory(dir);
            // Captured before the loop below overwrites the variables.
            journalsBefore = journals.Select(Environment.GetEnvironmentVariable).ToArray();
            foreach (var j in journals)
                Environment.SetEnvironmentVariable(j, Path.Combine(dir, j + ".txt"));
            // Port 0 lets the OS choose a free port; the listener is stopped so the program can
            // bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
        }

        public void Dispose()
        {
            if (host != null)
                host.Stop(); // not host?.Stop(): that call would not cross into the domain
            if (domain != null)
                AppDomain.Unload(domain);
            for (int i = 0; i < journals.Length; i++)
                Environment.SetEnvironmentVariable(journals[i], journalsBefore[i]);
            // Recursive, so the config, logs, journals and database all go with the directory.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Written into the config as JalrevexWebSrvUri and used by Sale as the base of its POST.
        /// </summary>
        string Uri => "http://127.0.0.1:" + port + "/";

        /// <summary>Writes the config, starts MainForm in a domain that reads it.</summary>
        WellaDorHost Start(string frType, string cmdSource, string extra = "", string connectionString = null)
        {
            var config = Path.Combine(dir, "WellaDor.exe.config");
            // The CmdSource key is left out when cmdSource is null, and connectionStrings is left
            // out when no connection string is given; extra is pasted raw into appSettings.
            File.WriteAllText(config, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
    <add key=""FileLogDir"" value=""{dir}/"" />
    {(cmdSource == null ? "" : $@"<add key=""CmdSource"" value=""{cmdSource}"" />")}
    <add key=""FRType"" value=""{frType}"" />
    <add key=""JalrevexWebSrvUri"" value=""{Uri}"" />
    <add key=""PluginPathDir"" value=""{Path.Combine(bin, "SBPPlugIn")}/"" />
    {extra}
  </appSettings>
  {(connectionString == null ? "" : $@"<connectionStrings><add name=""GaltedorConnStr"" connectionString=""{connectionString}"" /></connectionStrings>")}
</configuration>");
            // ConfigurationFile makes configuration reads inside the new domain use the file just
            // written.
            domain = AppDomain.CreateDomain("WellaDor", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = config });
            // WellaDorHost derives from MarshalByRefObject, so this is a proxy and every call on
            // it runs inside the new domain.
            host = (WellaDorHost)domain.CreateInstanceAndUnwrap(typeof(WellaDorHost).Assembly.FullName, typeof(WellaDorHost).FullName);
            host.Start();
            return host;
        }

        string Log(string frType)
        {
            // Same name the program writes: "i", the printer type, "-", today's yyyyMMdd and
            // ".log".
            var path = Path.Combine(dir, "i" + frType + "-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // FileShare.ReadWrite allows reading while the running program still has the log open
            // for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        JObject Sale()
        {
            // The token is signed from this timestamp, so both travel together.
            string tm = DateTime.Now.ToString("ddMMyyHHmmssfff");
            var sale = new JObject
            {
                ["tm"] = tm,
                ["token"] = WebTransportAdapter.GenerateSign(tm),
                ["TotalSum"] = 75.00m,
                ["Na"] = "30",
                ["Nu"] = "1",
                ["CashierFio"] = "Кассир",
                ["ConsumerAddress"] = "",
                ["TypeClosePayment"] = 1,
                ["Items"] = new JArray(new JObject { ["Item"] = "Вода питьевая", ["Quantity"] = 1, ["Price"] = 75.00m, ["PriceWithoutDiscount"] = 75.00m, ["TotalSum"] = 75.00m, ["TotalSumBySno"] = 75.00m, ["NDSPrint"] = 20, ["TaxSystemNum"] = 0, ["PaymentObject"] = "service" }),
                ["Payments"] = new JArray(new JObject { ["type"] = "cash", ["sum"] = 75.00m }),
            };
            // Blocks on .Result; when nothing listens on the port the call throws, which the exit
            // test relies on.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                return JObject.Parse(http.PostAsync(Uri + "fr/api/1/payment", new StringContent(sale.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Each case pairs a printer type with the journal variable it writes to and the FFD
        /// version it is started with.
        /// </summary>
        [Theory]
        [InlineData("FPrint", "ATOL8_JOURNAL", "1.0")]
        [InlineData("ShtrihM", "SHTRIH_JOURNAL", "1.0")]
        [InlineData("AtolXFptr", "ATOL10_JOURNAL", "1.2")]
        public void StartsWithEachPrinterASignedSalePrintsAndItsStatusShowsAsABalloon(string frType, string journal, string ffd)
        {
            var host = Start(frType, "JalrevexWebClient", $@"<add key=""FFD"" value=""{ffd}"" />");

            // The first status tick must already leave a non-empty marker.
            Assert.False(string.IsNullOrEmpty(host.ShowStatus()));
            JObject sold = Sale();
            Assert.True(200 == (int)sold["code"], sold.ToString());
            // The journal path comes from the variable the constructor set.
            Assert.Contains("Вода питьевая", File.ReadAllText(Path.Combine(dir, journal + ".txt")));
            Assert.Contains("Модуль 1 успешно запущен!", Log(frType));
        }

        [Fact]
        public void VirtualPrinterStartsAndAnswersTheSaleItCannotPrint()
        {
            Start("VirtualFiscalPrinter", "JalrevexWebClient");

            // The virtual printer cannot print, so the sale answers 404 instead of 200.
            Assert.Equal(404, (int)Sale()["code"]);
            Assert.Contains("Используется ФР:  VirtualFiscalPrinter", Log("VirtualFiscalPrinter"));
        }

        [Theory]
        [InlineData("update CfgDict set IntVal=3 where Title='VatDefault'; update CfgDict set IntVal=2 where Title='SnoDefault'", 3, 2)]
        [InlineData("delete from CfgDict where Title<>'UseSNO'", -1, -1)]
        public void DefaultSourceNamesTheHotelAndTakesVatAndSnoDefaultsFromCfgDict(string sql, int vat, int sno)
        {
            // Database file and the schema script kept beside the test output folder.
            var db = Path.Combine(dir, "Galtedor32");
            var schema = Path.Combine(bin, "..", "004_FrCmdSource", "db", "schema.sql");
            // Runs the schema, then the case's SQL: the first case sets VatDefault 3 and
            // SnoDefault 2; the second keeps only the UseSNO row, and the log then shows -1 for
            // both.
            var sqlite = Process.Start(new ProcessStartInfo("sqlite3", $"\"{db}\" \".read '{schema}'\" \"{sql}\"") { UseShellExecute = false });
            sqlite.WaitForExit();

            // No CmdSource key is written, and the log is expected to show the GaltedorSybase
            // source starting.
            Start("FPrint", null, "", $"Data Source={db};POOLING=FALSE");

            string log = Log("FPrint");
            Assert.Contains("<www.hotel.example> [Information]", log);
            Assert.Contains($"\"VatDefault\": {vat},", log);
            Assert.Contains($"\"SnoDefault\": {sno},", log);
            Assert.Contains("Источник GaltedorSybase запущен!", log);
        }

        [Fact]
        public void StatusTicksKeepOneMappedView()
        {
            var host = Start("VirtualFiscalPrinter", "UdpClient");
            // Counts shared writable mappings (" rw-s ") of this process on Linux.
            Func<int> views = () => File.ReadAllLines("/proc/self/maps").Count(l => l.Contains(" rw-s "));
            host.ShowStatus();
            int before = views();
            for (int i = 0; i < 50; i++)
                host.ShowStatus();
            // After 50 ticks the count may drift by at most 5 either way.
            Assert.InRange(views() - before, -5, 5);
        }

        [Fact]
        public void SbpPluginIsLoadedAnswersEasyTestAndStarts()
        {
            Start("VirtualFiscalPrinter", "UdpClient", @"<add key=""SBPType"" value=""SbpStub"" />");

            string log = Log("VirtualFiscalPrinter");
            Assert.Contains("Результат тестового запроса плагина СБП [SbpStub]: [SbpStub]  СБП ", log);
            Assert.Contains("Плагин СБП \"SbpStub\" запущен", log);
        }

        [Fact]
        public void ShowLogStartsTheViewerOnTheRealLogFile()
        {
            var viewer = Path.Combine(dir, "viewer.sh");
            File.WriteAllText(viewer, $"#!/bin/sh\necho \"$1\" > '{dir}/viewed'\n");
            Process.Start("chmod", $"+x \"{viewer}\"").WaitForExit();
            var host = Start("ShtrihM", "UdpClient", $@"<add key=""ViewerFileName"" value=""{viewer}"" />");

            host.Click("toolShowLofMenuItem");

            var viewed = Path.Combine(dir, "viewed");
            // Polls up to 50 times at 100 ms, about 5 seconds.
            for (int i = 0; i < 50 && !File.Exists(viewed); i++)
                System.Threading.Thread.Sleep(100);
            // The viewer must receive the same path that Log opens for ShtrihM.
            Assert.Equal(Path.Combine(dir, "iShtrihM-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), File.ReadAllText(viewed).Trim());
        }

        [Fact]
        public void LocalModuleSettingsItemStartsTheSettingsProgramWithTheLogOnCode()
        {
            // A random code, so finding it in a command line identifies this very launch.
            string code = Guid.NewGuid().ToString("N");
            var host = Start("VirtualFiscalPrinter", "UdpClient", $@"<add key=""LogOnCode"" value=""{code}"" />");

            host.Click("toolLMHZSettings");

            Process started = null;
            for (int i = 0; i < 50 && started == null; i++)
            {
                System.Threading.Thread.Sleep(100);
                // Scans numeric /proc entries, turning the NUL separators of cmdline into spaces;
                // entries that vanish or cannot be read count as no match.
                started = Directory.GetDirectories("/proc").Select(p => Path.GetFileName(p)).Where(p => p.All(char.IsDigit))
                    .Where(p => { try { return File.ReadAllText("/proc/" + p + "/cmdline").Replace('\0', ' ').Contains("LocalModuleCRPTSettings.exe " + code); } catch { return false; } })
                    .Select(p => Process.GetProcessById(int.Parse(p))).FirstOrDefault();
            }
            Assert.NotNull(started);
            // Stops the settings program so it outlives neither the test nor its domain.
            started.Kill();
        }

        [Fact]
        public void ExitStopsTheSourceAndThePluginAndClosesTheProgram()
        {
            var host = Start("VirtualFiscalPrinter", "JalrevexWebClient", @"<add key=""SBPType"" value=""SbpStub"" />");
            // A first answer proves the web source is listening before exit.
            Assert.Equal(404, (int)Sale()["code"]);

            host.Click("toolExitMenuItem");

            Assert.True(host.Closed);
            // After exit nothing answers on the port, so the sale request throws.
            Assert.ThrowsAny<Exception>(() => Sale());
            string log = Log("VirtualFiscalPrinter");
            Assert.Contains("Источник JalrevexWebClient остановлен!", log);
            Assert.Contains("Плагин СБП \"SbpStub\" остановлен", log);
        }
    }
}
