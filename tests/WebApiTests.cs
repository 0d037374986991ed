/*
 * Runs the JalrevexWebClient HTTP API on a loopback port against an AtolXFptr printer and a local
 * module server, and exercises its routes over real HTTP. WebApiFixture starts everything once for
 * all WebApiTests, sends the ATOL10 journal to a temporary file and overwrites the default local
 * module settings file; Dispose restores both. Each test signs a fresh timestamp with
 * WebTransportAdapter.GenerateSign and sends through Send, which also asserts the CORS headers on
 * every response. Some tests change the shared Config while the server runs, and the answers
 * follow those changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FiscalPrinter;
using FrCmdSource.CALDEVIK;
using LocalModuleCRPTSettings.Config;
using LocalModuleCrptStub;
using Newtonsoft.Json.Linq;
using PMSDefinitions;
using QrDisplayStub;
using Serilog;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The JalrevexWebClient web API as Worker creates it (AtolXFptr on its stand-in driver), with
    /// the local module ЧЗ stand-in, on 127.0.0.1.
    /// </summary>
    public class WebApiFixture : IDisposable
    {
        public readonly string BaseUrl;
        /// <summary>
        /// GetTempFileName creates an empty file at once, so the journal exists before the printer
        /// writes to it.
        /// </summary>
        public readonly string Journal = Path.GetTempFileName();
        /// <summary>
        /// The same object the web client holds; tests change HmaUri, QRDispPortNumber and
        /// QRDispTimeOut on it while the server runs.
        /// </summary>
        public readonly JalrevexWebServerConfiguration Config;
        /// <summary>
        /// Shared by all tests; the 60-second timeout bounds each blocking call made through Send.
        /// </summary>
        public readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        readonly JalrevexWebClient _client;
        readonly StubServer _localModule;
        readonly string _settingsPath = LocalModuleCrptClient.DefaultSettingsPath;
        readonly string _savedSettings;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value before
        /// the constructor replaces it, and Dispose puts it back.
        /// </summary>
        readonly string _savedJournal = Environment.GetEnvironmentVariable("ATOL10_JOURNAL");

        public WebApiFixture()
        {
            // Set before the printer is created and left in place until Dispose.
            Environment.SetEnvironmentVariable("ATOL10_JOURNAL", Journal);

            // The codes file is read from the test output directory.
            _localModule = new StubServer(new StubSettings
            {
                Port = FreePort(),
                CodesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local_module_crpt_codes.json")
            });
            _localModule.Start();
            // The init call must succeed with these credentials; otherwise it throws and the
            // fixture fails to start.
            using (var lm = new LocalModuleCrptClient(_localModule.Url, "admin", "admin", TimeSpan.FromSeconds(10)))
                lm.InitAsync("token").Result.EnsureSuccessStatusCode();
            // The existing settings text is kept so Dispose can restore it, or delete the file
            // written here if there was none.
            _savedSettings = File.Exists(_settingsPath) ? File.ReadAllText(_settingsPath) : null;
            var settings = new LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings { LocalModuleUrl = _localModule.Url, UserName = "admin" };
            settings.SetPassword("admin");
            settings.Save(_settingsPath);

            ILogger log = new LoggerConfiguration().CreateLogger();
            var atolConfig = new Atol10XConfiguration { AppModuleId = 1, DeviceNumber = 1, CmdSource = "JalrevexWebClient", FFD = "1.2" };
            // Device number 1 here matches DevNums and CurrDevNum in the server configuration
            // below.
            IFiscalPrinter printer = new FiscalPrinter.Devices.AtolXFptr(ref log, ref atolConfig);
            // A second free port is taken for the API; the trailing slash lets tests append route
            // paths directly.
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            // QRDispPortNumber and QRDispTimeOut start at 0, and the QR display test raises them
            // on this shared object.
            Config = new JalrevexWebServerConfiguration
            {
                Uri = BaseUrl,
                DevNums = new[] { 1 },
                LogOnCode = "",
                CurrDevNum = 1,
                DeviceTitle = "AtolXFptr",
                QRDispPortNumber = 0,
                QRDispTimeOut = 0,
                VerificationMarkingCodeMode = true,
            };
            _client = new JalrevexWebClient(ref printer, ref log, ref Config);
            // Started once here and serving every test in the class.
            _client.Start();
        }

        /// <summary>
        /// Binds to port 0 so the system picks an unused port, then releases it and returns the
        /// number.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The web client is stopped before the module server it calls.
            _client.Stop();
            _localModule.Stop();
            // Restoring a null saved value removes the variable.
            Environment.SetEnvironmentVariable("ATOL10_JOURNAL", _savedJournal);
            File.Delete(Journal);
            if (_savedSettings != null)
                File.WriteAllText(_settingsPath, _savedSettings);
            else
                File.Delete(_settingsPath);
        }
    }

    /// <summary>
    /// All tests share one WebApiFixture, so they use the same server, journal and Config.
    /// </summary>
    public class WebApiTests : IClassFixture<WebApiFixture>
    {
        /// <summary>
        /// The tests expect a sale or verification with SoldCode to be refused as sold, and a sale
        /// with UnsoldCode to be printed.
        /// </summary>
        const string SoldCode = "0104600000000018215SOLD00000001\u001d93ABCD";
        const string UnsoldCode = "0104600000000018215UNSOLD000001\u001d93ABCD";
        readonly WebApiFixture _f;

        public WebApiTests(WebApiFixture fixture)
        {
            _f = fixture;
        }

        static string Tm()
        {
            // Fifteen digits: day, month, two-digit year, hour, minute, second and millisecond in
            // local time. A timestamp an hour old is rejected even with a valid signature, so each
            // test takes a fresh one.
            return DateTime.Now.ToString("ddMMyyHHmmssfff");
        }

        HttpResponseMessage Send(HttpMethod method, string path, string body = null)
        {
            var request = new HttpRequestMessage(method, _f.BaseUrl + path);
            // A body is attached only when given, so GET requests carry no content.
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            HttpResponseMessage response = _f.Http.SendAsync(request).Result;
            // Every response, 404 included, must carry these headers exactly once; GetValues
            // throws if a header is absent, and Single throws if it repeats.
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("POST,GET", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            return response;
        }

        JObject Json(HttpMethod method, string path, string body = null)
        {
            // A body that is not a JSON object makes the parse throw and fails the test.
            return JObject.Parse(Send(method, path, body).Content.ReadAsStringAsync().Result);
        }

        static string Sale(string tm, string token, string item, string markingCode)
        {
            // Item and payment each total 75.00, so the sale balances; a null marking code makes
            // the item a service with code type 0, otherwise a marked commodity with type 1.
            var sale = new JObject
            {
                ["tm"] = tm,
                ["token"] = token,
                ["TotalSum"] = 75.00m,
                ["Na"] = "30",
                ["Nu"] = "1",
                ["CashierFio"] = "Кассир",
                ["Items"] = new JArray(new JObject
                {
                    ["Item"] = item,
                    ["Quantity"] = 1,
                    ["Price"] = 75.00m,
                    ["PriceWithoutDiscount"] = 75.00m,
                    ["TotalSum"] = 75.00m,
                    ["TotalSumBySno"] = 75.00m,
                    ["NDSPrint"] = 20,
                    ["TaxSystemNum"] = 0,
                    ["PaymentObject"] = markingCode == null ? "service" : "commodityWithMarking",
                    ["MarkingCode"] = markingCode,
                    ["MarkingCodeType"] = markingCode == null ? 0 : 1,
                }),
                ["Payments"] = new JArray(new JObject { ["type"] = "cash", ["sum"] = 75.00m }),
            };
            return sale.ToString();
        }

        [Fact]
        public void AliveAndShowPropertiesRoutes()
        {
            // The root and fr/ routes answer with plain text, not JSON.
            Assert.Equal("WebTransportAdapter is running!", Send(HttpMethod.Get, "orvi").Content.ReadAsStringAsync().Result);
            Assert.Equal("WebTransportAdapter FR is running!", Send(HttpMethod.Get, "fr/").Content.ReadAsStringAsync().Result);
            // Called without tm or token, it reports device number 1 from the configuration.
            JObject shown = Json(HttpMethod.Get, "00106900000001/showproperties");
            Assert.Equal("Ok", (string)shown["message"]);
            Assert.Equal(1, (int)shown["fr_num"]);
            // A route with too many segments answers 404, still carrying the headers Send checks.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "fr/api/1/2/3").StatusCode);
        }

        [Theory]
        [InlineData(200, 200)]
        [InlineData(500, 404)]
        public void TestHmaPostsTheBodyToTheConfiguredAddressAndAnswersByItsStatus(int status, int code)
        {
            // Acts as the HMA receiver: a listener on its own free port that reads one request
            // body and answers with the given status.
            string hmaUri = "http://127.0.0.1:" + WebApiFixture.FreePort() + "/";
            var hma = new HttpListener();
            hma.Prefixes.Add(hmaUri);
            hma.Start();
            // Only the first request is handled; the continuation returns its body so the tm field
            // can be checked afterwards.
            var posted = hma.GetContextAsync().ContinueWith(t =>
            {
                string body = new StreamReader(t.Result.Request.InputStream).ReadToEnd();
                t.Result.Response.StatusCode = status;
                t.Result.Response.Close();
                return body;
            });
            // Set on the shared Config while the server runs, and reset to null below so later
            // tests do not post to it.
            _f.Config.HmaUri = hmaUri;
            string tm = Tm();

            JObject answer = Json(HttpMethod.Post, "fr/api/1/testhma", new JObject { ["tm"] = tm, ["token"] = WebTransportAdapter.GenerateSign(tm) }.ToString());
            hma.Close();

            // The route leaves the configured address unchanged; a receiver answering 200 yields
            // code 200, and one answering 500 yields 404.
            Assert.Equal(hmaUri, _f.Config.HmaUri);
            _f.Config.HmaUri = null;
            Assert.Equal(tm, (string)JObject.Parse(posted.Result)["tm"]);
            Assert.Equal(code, (int)answer["code"]);
        }

        [Fact]
        public void GetCommandsAreSignedAndReachThePrinter()
        {
            string tm = Tm();
            // A wrong token is refused with a format error, even on a route without a device
            // number.
            JObject bad = Json(HttpMethod.Get, "fr/api/printXreport?tm=" + tm + "&token=bad");
            Assert.Equal("Ошибочный формат данных", (string)bad["desc"]);
            // A correctly signed timestamp that is one hour old gets the same error.
            string old = DateTime.Now.AddHours(-1).ToString("ddMMyyHHmmssfff");
            Assert.Equal("Ошибочный формат данных", (string)Json(HttpMethod.Get, "fr/api/1/deviceinfo?tm=" + old + "&token=" + WebTransportAdapter.GenerateSign(old))["desc"]);

            // An extra HotelId parameter does not break the signature check; devnum echoes DevNums
            // from Config.
            JObject info = Json(HttpMethod.Get, "fr/api/1/deviceinfo?HotelId=7&tm=" + tm + "&token=" + WebTransportAdapter.GenerateSign(tm));
            Assert.Equal(200, (int)info["code"]);
            Assert.Equal(new[] { 1 }, info["devnum"].ToObject<int[]>());
            Assert.NotNull(info["curkkminfo"]);
        }

        [Fact]
        public void SignedSalePrintsAReceiptAndReturnsItsFiscalData()
        {
            string tm = Tm();
            JObject sold = Json(HttpMethod.Post, "fr/api/1/payment", Sale(tm, WebTransportAdapter.GenerateSign(tm), "Вода питьевая", UnsoldCode));

            // The whole answer is the failure message, so an unexpected code shows what the server
            // said.
            Assert.True(200 == (int)sold["code"], sold.ToString());
            Assert.True((int)sold["fd"] > 0);
            Assert.False(string.IsNullOrEmpty((string)sold["fpd"]));
            Assert.False(string.IsNullOrEmpty((string)sold["fdt"]));
            // The item name in the ATOL10 journal shows the receipt reached the printer.
            Assert.Contains("Вода питьевая", File.ReadAllText(_f.Journal));
        }

        [Fact]
        public void SaleWithABadTokenOrASoldMarkingCodeIsRefused()
        {
            string tm = Tm();
            // Same timestamp and body shape as a valid sale; only the token differs.
            JObject badToken = Json(HttpMethod.Post, "fr/api/payment", Sale(tm, "bad", "Сок яблочный", null));
            Assert.Equal("Ошибочный формат данных", (string)badToken["desc"]);

            // This sale is correctly signed, so the 404 comes from the marking check on SoldCode.
            JObject soldCode = Json(HttpMethod.Post, "fr/api/1/payment", Sale(tm, WebTransportAdapter.GenerateSign(tm), "Молоко маркированное", SoldCode));
            Assert.Equal(404, (int)soldCode["code"]);
            Assert.Contains("Продажа запрещена", (string)soldCode["desc"]);

            // The journal is read only if it exists, and neither refused item may appear in it;
            // these item names appear in no other test, so the shared journal cannot mislead the
            // check.
            string journal = File.Exists(_f.Journal) ? File.ReadAllText(_f.Journal) : "";
            Assert.DoesNotContain("Сок яблочный", journal);
            Assert.DoesNotContain("Молоко маркированное", journal);
        }

        [Fact]
        public void VerificationMarkAsksTheLocalModule()
        {
            string tm = Tm();
            JObject answer = Json(HttpMethod.Post, "fr/api/1/verificationMark", Sale(tm, WebTransportAdapter.GenerateSign(tm), "Молоко", SoldCode));

            Assert.False((bool)answer["allowed"]);
            Assert.Contains("продан", (string)answer["description"]);
            // Even a refused check returns a non-empty uuid.
            Assert.False(string.IsNullOrEmpty((string)answer["uuid"]));
        }

        [Fact]
        public void QrDisplayRoutesDriveTheDisplay()
        {
            // Nothing listens on this port yet, so the first two calls answer 502 Bad Gateway.
            _f.Config.QRDispPortNumber = 91;
            JObject noDisplay = JObject.Parse(Send(HttpMethod.Post, "qrdisp/api/generate", "{\"ref\":\"https://pay.example/qr/1\"}").EnsureStatus(HttpStatusCode.BadGateway));
            Assert.Contains("Не удалось открыть порт", (string)noDisplay["desc"]);
            Assert.Contains("Не удалось открыть порт", Send(HttpMethod.Get, "qrdisp/api?action=clear").EnsureStatus(HttpStatusCode.BadGateway));

            // The display answers in two pieces, as a slow one does.
            using (var display = new QrDisplay(91, Directory.GetCurrentDirectory(), null) { AnswerPause = 50 })
            {
                // Once the display has started, the same routes answer 200 and Shown reflects what
                // was sent.
                display.Start();
                Send(HttpMethod.Post, "qrdisp/api/generate", "{\"ref\":\"https://pay.example/qr/1\"}").EnsureStatus(HttpStatusCode.OK);
                Assert.Equal("https://pay.example/qr/1", display.Shown);

                Send(HttpMethod.Get, "qrdisp/api?action=clear").EnsureStatus(HttpStatusCode.OK);
                Assert.Equal("", display.Shown);

                // An empty ref is refused with 502 even though the display is listening.
                Send(HttpMethod.Post, "qrdisp/api/generate", "{\"ref\":\"\"}").EnsureStatus(HttpStatusCode.BadGateway);

                // Each action clears the screen QRDispTimeOut seconds later; a new action cancels the earlier timer.
                _f.Config.QRDispTimeOut = 2;
                Send(HttpMethod.Get, "qrdisp/api?action=success").EnsureStatus(HttpStatusCode.OK);
                Assert.Equal("success", display.Shown);
                Thread.Sleep(1000);
                Send(HttpMethod.Get, "qrdisp/api?action=welcome").EnsureStatus(HttpStatusCode.OK);
                // Traced with a 2-second timeout: success at 0 s; welcome at about 1 s cancels
                // success's clear due at 2 s, so welcome is still shown at about 2.5 s; welcome's
                // own clear fires at about 3 s, so the screen is empty by about 4 s.
                Thread.Sleep(1500);
                Assert.Equal("welcome", display.Shown);
                Thread.Sleep(1500);
                Assert.Equal("", display.Shown);
                _f.Config.QRDispTimeOut = 0;
            }
        }
    }

    static class HttpResponseExtensions
    {
        public static string EnsureStatus(this HttpResponseMessage response, HttpStatusCode status)
        {
            // The body is read before the status assertion, so a mismatch reports both code and
            // body; it is returned for callers to parse.
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(status == response.StatusCode, (int)response.StatusCode + " " + body);
            return body;
        }
    }
}
