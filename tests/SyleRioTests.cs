/*
 * Drives the SyleRio controllers and the main form's button handlers in order, then checks the
 * text and color they leave in a status box. The constructor points the three journal environment
 * variables at files in a temporary directory for each test and replaces the form's static logger.
 * Dispose removes the variables and the directory. Cfg edits a configuration template before each
 * controller call, and Green asserts an exact message in dark green. Form-level tests reach
 * private fields and click handlers by name through reflection in Get, Set and Click, so they
 * depend on those member names.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using LocalModuleCRPTSettings.Config;
using LocalModuleCrptStub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using SyleRio;
using SyleRio.Controller;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SyleRio's controllers as its buttons call them: the receipt templates and the configuration
    /// boxes' text in, the status box out, on the stand-in registers (fresh journals per test).
    /// </summary>
    public class SyleRioTests : IDisposable
    {
        const string Sale = "0104600000000018215UNSOLD000001\u001d93ABCD";
        /// <summary>
        /// xUnit builds a new instance for each test and the Guid makes each directory unique, so
        /// journals never carry over between tests.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "sylerio-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Controllers built with this box write their messages to it; it is never placed on a
        /// form.
        /// </summary>
        readonly RichTextBox status = new RichTextBox();

        public SyleRioTests()
        {
            // Only the directory is created here; the journal paths point at files that do not
            // exist yet.
            Directory.CreateDirectory(dir);
            foreach (var v in new[] { "ATOL8_JOURNAL", "ATOL10_JOURNAL", "SHTRIH_JOURNAL" })
                Environment.SetEnvironmentVariable(v, Path.Combine(dir, v + ".txt"));
            // A logger built with no sinks, so anything logged through this static field is
            // discarded; it is set before any controller is created.
            MainToolForm._logger = new LoggerConfiguration().CreateLogger();
        }

        public void Dispose()
        {
            // Setting a variable to null removes it from the process, so later tests in other
            // classes do not inherit these paths.
            foreach (var v in new[] { "ATOL8_JOURNAL", "ATOL10_JOURNAL", "SHTRIH_JOURNAL" })
                Environment.SetEnvironmentVariable(v, null);
            status.Dispose();
            // Errors such as a file still held open are swallowed, so cleanup never fails the
            // test.
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>A configuration box's text, edited as on the configuration tab.</summary>
        static string Cfg(string template, string cmdSource = "GaltedorSybase") =>
            template.Replace("\"Freeze\":5000", "\"Freeze\":0").Replace("\"GaltedorSybase\"", "\"" + cmdSource + "\"");

        /// <summary>
        /// Hex("AB") gives "41-42" from BitConverter, then "4142" once the dashes are removed;
        /// characters outside ASCII become '?' (3F) before conversion.
        /// </summary>
        static string Hex(string s) => BitConverter.ToString(System.Text.Encoding.ASCII.GetBytes(s)).Replace("-", "");

        /// <summary>
        /// Passes only if the whole status text matches exactly and the box color is DarkGreen;
        /// failures are checked with Equal or StartsWith alone.
        /// </summary>
        void Green(string text)
        {
            Assert.Equal(text, status.Text);
            Assert.Equal(Color.DarkGreen, status.ForeColor);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FPrintButtonsRunOnBothDrivers(bool dto8)
        {
            // The static flag picks the driver path for the calls below and is shared across the
            // process, so each test that depends on it sets it first.
            MainToolForm.IsDto8 = dto8;
            var fp = new FPrintController(status);
            // Cfg switches the command source to JalrevexWebClient and sets Freeze to 0.
            string cfg = Cfg(Templates.FPrintCfg, "JalrevexWebClient");

            // The calls form one session on one register, so their order matters: the shift opened
            // here is ended by the Z report near the end.
            fp.ShiftOpen(cfg, Templates.EasyCheck);
            Green("Смена успешно открыта!");
            fp.Payment(cfg, Templates.EasyCheck);
            Green("Чек оплаты успешно сформирован!");
            fp.Refund(cfg, Templates.EasyCheck);
            Green("Чек возврата успешно сформирован!");
            fp.PrintReceipt(cfg, Templates.EasyCheck);
            Green("Печать чека успешно выполнена!");
            fp.FinalSettlement(cfg, Templates.EasyCheck);
            Green("Чек оплаты успешно сформирован!");
            fp.PrintXReport(cfg, Templates.XReports);
            Green("X-Отчет успешно распечатан!");
            fp.Correction(cfg, Templates.Correction);
            // Correction is the one step whose outcome depends on the driver: the DTO 8 path
            // refuses it with a reason, and the other path succeeds.
            if (dto8)
                Assert.Equal("Не удалось сформировать чек коррекции! Причина: В ДТО 8.х не используется!", status.Text);
            else
                Green("Чек коррекции успешно сформирован!");
            fp.ReadAttribute(cfg, "1013");
            // Reading attribute 1013 succeeds only on the DTO 8 path, and only the start of the
            // text is compared.
            Assert.StartsWith(dto8 ? "Реквизит успешно прочитан! Результат: Реквизит: 1013" : "Не удалось прочитать реквизит!", status.Text);
            fp.PrintZReport(cfg, Templates.ZReports);
            Green("Z-Отчет успешно распечатан!");
            // The Z report has already closed the shift, so closing it again is expected to fail
            // with a reason.
            fp.ShiftClose(cfg, Templates.ZReports);
            Assert.StartsWith("Не удалось закрыть смену! Причина:", status.Text);
            // With the shift closed, validation stops at code 0 with a closed-shift explanation.
            fp.ValidateMarkingCode(cfg, Sale);
            Assert.Equal("0: Дальнейшая проверка кода маркировки невозможна, так как: Смена закрыта.", status.Text);
            // Lab writes its argument followed by the device name into the status box.
            fp.Lab(cfg, "MarkingCode");
            Assert.Equal("MarkingCode AtolXFprt!", status.Text);
        }

        [Fact]
        public void EmptyReceiptBoxIsRefusedByTheController()
        {
            MainToolForm.IsDto8 = true;
            new FPrintController(status).PrintReceipt(Cfg(Templates.FPrintCfg), "");
            // Both controllers give the same refusal for an empty receipt box.
            Assert.Equal("Тело чека не может отсутствовать или быть пустое!!!", status.Text);
            new ShtrihMController(status).Payment(Cfg(Templates.ShtrihCfg), "");
            Assert.Equal("Тело чека не может отсутствовать или быть пустое!!!", status.Text);
        }

        [Fact]
        public void ShtrihButtonsRunOnTheStandIn()
        {
            var sh = new ShtrihMController(status);
            string cfg = Cfg(Templates.ShtrihCfg, "JalrevexWebClient");
            // "Оплатить" and "Возврат" close the receipt by TypeClosePayment (1 = cash), set in the receipt box.
            var cash = JObject.Parse(Templates.EasyCheck);
            cash["TypeClosePayment"] = 1;

            // This sequence closes a shift before it opens one, so the later commands run inside a
            // newly opened shift.
            sh.IsReady(cfg, Templates.EasyCheck);
            Green("Проверка связи - успешно!");
            sh.ShiftClose(cfg, Templates.ZReports);
            Green("Смена успешно закрыта!");
            sh.ShiftOpen(cfg, Templates.EasyCheck);
            Green("Смена успешно открыта!");
            // Payment and refund get the cash-closing variant; the other receipt commands use the
            // template unchanged.
            sh.Payment(cfg, cash.ToString());
            Green("Чек оплаты успешно сформирован!");
            sh.Refund(cfg, cash.ToString());
            Green("Чек возврата успешно сформирован!");
            sh.PrintReceipt(cfg, Templates.EasyCheck);
            Green("Чек оплаты успешно сформирован!");
            sh.FinalSettlement(cfg, Templates.EasyCheck);
            Green("Чек Полного расчета Аванса(Предоплаты 100%) успешно сформирован!");
            sh.Correction(cfg, Templates.Correction);
            Green("Чек коррекции успешно сформирован!");
            sh.ReadAttribute(cfg, "1021");
            // Attribute 1021 comes back with its description.
            Green("Тег успешно считан! Результат: Реквизит: 1021 Описание: КАССИР");
            sh.ReadTlvStructure(cfg, "2");
            Assert.StartsWith("TLV успешно считана!", status.Text);
            // Here Lab returns its answer, and only a non-empty result is checked.
            Assert.NotEqual("", sh.Lab(cfg, "MarkingCode"));
            sh.PrintXReport(cfg, Templates.XReports);
            Green("X-Отчет успешно распечатан");
            sh.PrintZReport(cfg, Templates.ZReports);
            Green("Z-Отчет успешно распечатан");
        }

        [Theory]
        [InlineData("buyer@mail.example")]
        [InlineData("\"Гость\" <buyer@mail.example>")]
        public void ShtrihAuthCheckButtonSendsTheAddressFromTheReceiptBox(string address)
        {
            // Building the form creates its controls, which Get then reads by field name.
            var form = new MainToolForm();
            // The form's Shtrih controller is replaced by one bound to this test's status box,
            // which is why Green can check the result.
            Set(form, "shtrih", new ShtrihMController(status));
            Get<RichTextBox>(form, "richTextBox_SM_Configuration").Text = Cfg(Templates.ShtrihCfg);
            // The receipt box holds only the address, either bare or with a quoted display name.
            Get<RichTextBox>(form, "richTextBox_Receipts").Text = address;

            // Invokes the private handler with a null sender and empty event arguments, as a
            // button click would.
            Click(form, "btn_SM_PrintAuthCheck_Click");

            Green("Авторизационный чек успешно распечатан");
            // The journal path comes from the environment variable set in the constructor, so the
            // address must have reached that file.
            Assert.Contains(address, File.ReadAllText(Environment.GetEnvironmentVariable("SHTRIH_JOURNAL")));
        }

        [Fact]
        public void ShtrihValidateButtonShowsTheControllersAnswer()
        {
            var form = new MainToolForm();
            var sh = new ShtrihMController(status);
            Set(form, "shtrih", sh);
            string cfg = Cfg(Templates.ShtrihCfg);
            Get<RichTextBox>(form, "richTextBox_SM_Configuration").Text = cfg;
            // The lab box takes the marking code as hexadecimal text.
            Get<TextBox>(form, "textBox_Shtrih_Lab").Text = Hex(Sale);
            sh.ShiftOpen(cfg, Templates.EasyCheck);
            var box = Get<RichTextBox>(form, "richTextBox_Status");

            Click(form, "btn_Shtrih_ValidateMarkingCode_Click");

            // The handler writes to the form's own status box, not to this test's box.
            string answer = box.Text.Trim();
            Assert.NotEqual("", answer);
            // A direct call with the same configuration and code must give the answer the button
            // displayed.
            Assert.Equal(sh.ValidateMarkingCode(cfg, Hex(Sale)), answer);
        }

        [Fact]
        public void LocalModuleButtonShowsTheModulesAnswer()
        {
            // Written to the codes file below as sold and not blocked, so the module's answer
            // should say exactly that.
            const string sold = "0104600000000018215SOLD00000001\u001d93ABCD";
            string path = LocalModuleCrptClient.DefaultSettingsPath;
            // The default settings file lives outside the test directory, so its bytes are kept
            // and restored in finally, or the file is deleted if there was none.
            byte[] saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
            string codes = Path.Combine(dir, "codes.json");
            File.WriteAllText(codes, JsonConvert.SerializeObject(new[] { new { cis = sold, sold = true, isBlocked = false } }));
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so the module server can take that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new StubServer(new StubSettings { Port = port, UserName = "admin", Password = "secret", CodesFile = codes });
            server.Start();
            try
            {
                // The settings point at this server with the user name and password the server was
                // started with.
                var lm = new LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings { LocalModuleUrl = server.Url, UserName = "admin" };
                lm.SetPassword("secret");
                lm.SetToken("token");
                lm.Save(path);
                using (var client = new LocalModuleCrptClient(server.Url, "admin", "secret", TimeSpan.FromSeconds(5)))
                    client.InitAsync("token").Result.EnsureSuccessStatusCode();
                var form = new MainToolForm();
                Get<TextBox>(form, "textBox_FPrint_Lab").Text = sold;

                // The handler reads the code from the FPrint lab text box and shows the module's
                // answer in the form's status box.
                Click(form, "btn_CheckCIS_LM_CRPT_Click");

                Assert.Contains("Код маркировки: " + sold + ", Продан: True, Заблокирован: False", Get<RichTextBox>(form, "richTextBox_Status").Text);
            }
            finally
            {
                // Runs even after a failed assertion, before the settings file is put back.
                server.Stop();
                if (saved != null) File.WriteAllBytes(path, saved); else File.Delete(path);
            }
        }

        /// <summary>
        /// Reads a private instance field by name; an unknown name makes GetField return null, and
        /// the call throws NullReferenceException.
        /// </summary>
        static T Get<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Replaces a private instance field by name, failing the same way as Get on an unknown
        /// name.
        /// </summary>
        static void Set(object o, string name, object value) =>
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

        /// <summary>
        /// Calls a private handler with a null sender and EventArgs.Empty; any exception it throws
        /// arrives wrapped in TargetInvocationException.
        /// </summary>
        static void Click(object o, string handler) =>
            o.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { null, EventArgs.Empty });
    }
}
