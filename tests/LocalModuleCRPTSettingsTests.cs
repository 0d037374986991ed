/*
 * Tests LocalModuleCRPTSettingsForm and VerificationMarkingCodeMode against a StubServer started
 * on a free loopback port and seeded with three marking codes. The constructor keeps the bytes of
 * any existing settings and log files at LocalModuleCrptClient.DefaultSettingsPath, then writes
 * settings that point at the server. Dispose stops the server and writes those files back, or
 * deletes them if they did not exist. Field and Call reach the form's non-public members by
 * reflection, and Run waits for async form methods. InitModule authorises the server directly,
 * which moves it from not ready to ready in the status and verification tests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using LocalModuleCRPTSettings;
using LocalModuleCRPTSettings.Config;
using LocalModuleCrptStub;
using Serilog;
using Xunit;
using Settings = LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings;

namespace Tests
{
    // Each test runs the local module stand-in in-process on a free port. The program's
    // local_module_crpt.json (and .log) beside the test assembly point at it and are put back after.
    public class LocalModuleCRPTSettingsTests : IDisposable
    {
        const string Unsold = "0104600000000018215UNSOLD000001\u001d93ABCD";
        const string Sold = "0104600000000018215SOLD00000001\u001d93ABCD";
        const string Blocked = "0104600000000025215BLOCKED00001\u001d93ABCD";

        /// <summary>
        /// Index 0 is the settings file and index 1 the log beside it. _saved uses the same
        /// indexes.
        /// </summary>
        readonly string[] _files = { LocalModuleCrptClient.DefaultSettingsPath, Path.ChangeExtension(LocalModuleCrptClient.DefaultSettingsPath, ".log") };
        /// <summary>
        /// A null entry records a file that did not exist, so Dispose deletes it instead of writing
        /// it back.
        /// </summary>
        readonly byte[][] _saved = new byte[2][];
        readonly string _dir = Path.Combine(Path.GetTempPath(), "lmcz-" + Guid.NewGuid().ToString("N"));
        readonly StubServer _server;

        public LocalModuleCRPTSettingsTests()
        {
            for (int i = 0; i < 2; i++)
                _saved[i] = File.Exists(_files[i]) ? File.ReadAllBytes(_files[i]) : null;
            Directory.CreateDirectory(_dir);
            var codes = Path.Combine(_dir, "codes.json");
            File.WriteAllText(codes, Newtonsoft.Json.JsonConvert.SerializeObject(new[] {
                new { cis = Unsold, sold = false, isBlocked = false },
                new { cis = Sold, sold = true, isBlocked = false },
                new { cis = Blocked, sold = false, isBlocked = true } }));
            // Port 0 makes the operating system choose a free port. The listener is stopped at
            // once so the server can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The same user name and password are written into the form's settings below and sent
            // by InitModule. Tests that send other credentials expect a refusal.
            _server = new StubServer(new StubSettings { Port = port, UserName = "admin", Password = "secret", CodesFile = codes });
            _server.Start();

            // Saved to the path that the form reads when it is constructed, so every new form
            // starts out pointed at this server.
            var s = new Settings { LocalModuleUrl = _server.Url, UserName = "admin" };
            s.SetPassword("secret");
            s.SetToken("token-1234567890-abcdefghij");
            s.Save(_files[0]);
        }

        public void Dispose()
        {
            // The server is stopped before the files are restored.
            _server.Stop();
            for (int i = 0; i < 2; i++)
            {
                if (_saved[i] != null) File.WriteAllBytes(_files[i], _saved[i]);
                else File.Delete(_files[i]);
            }
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Reads a non-public instance field of the form by name. If the control is renamed,
        /// GetField returns null and this line throws.
        /// </summary>
        static T Field<T>(object form, string name) =>
            (T)typeof(LocalModuleCRPTSettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Invokes an instance method by name, public or not. For event handlers, the sender and
        /// EventArgs are passed in args.
        /// </summary>
        static object Call(object form, string name, params object[] args) =>
            typeof(LocalModuleCRPTSettingsForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(form, args);

        // The form's awaits run off the test thread, so no message loop is needed.
        static (bool, string) Run(Func<Task<(bool, string)>> call) => Task.Run(call).GetAwaiter().GetResult();

        /// <summary>
        /// Authorises the server with the seeded credentials and a 5-second timeout.
        /// EnsureSuccessStatusCode throws on a non-success reply, so a setup problem fails the test
        /// at once, and .Result blocks until the call ends.
        /// </summary>
        void InitModule()
        {
            using (var client = new LocalModuleCrptClient(_server.Url, "admin", "secret", TimeSpan.FromSeconds(5)))
                client.InitAsync("t").Result.EnsureSuccessStatusCode();
        }

        [Fact]
        public void FormSavesAndLoadsSettings()
        {
            // The first form writes its text boxes to the settings file through SaveUiToSettings,
            // and the second form reads them back.
            using (var form = new LocalModuleCRPTSettingsForm())
            {
                Assert.Equal(_server.Url, Field<TextBox>(form, "textBox_LocalModuleUrl").Text);
                // The spaces around the user name must be trimmed on save, while the space inside
                // the password is kept.
                Field<TextBox>(form, "textBox_LMHZ_Username").Text = " cashier ";
                Field<TextBox>(form, "textBox_LMHZ__Password").Text = "pass 1";
                Call(form, "SaveUiToSettings");
            }
            using (var form = new LocalModuleCRPTSettingsForm())
            {
                Field<TextBox>(form, "textBox_LMHZ_Username").Text = "unsaved";
                // The load handler rereads the file and replaces the unsaved text typed just
                // before.
                Call(form, "btn_LMHZ_Load_Click", null, EventArgs.Empty);
                Assert.Equal("cashier", Field<TextBox>(form, "textBox_LMHZ_Username").Text);
                Assert.Equal("pass 1", Field<TextBox>(form, "textBox_LMHZ__Password").Text);
                // The label shows text derived from the password, and its exact value for this
                // input is pinned.
                Assert.Equal("p - 1", Field<Label>(form, "lbl_Psw").Text);
            }
        }

        [Fact]
        public void StatusShowsModuleState()
        {
            using (var form = new LocalModuleCRPTSettingsForm())
            {
                // Before InitModule the server reports that it is not ready, so the check returns
                // false and names that state in its message.
                var (ok, message) = Run(() => form.CheckLocalModuleStatus(_server.Url));
                Assert.False(ok);
                Assert.Contains("не готов к работе", message);

                InitModule();
                (ok, message) = Run(() => form.CheckLocalModuleStatus(_server.Url));
                Assert.True(ok, message);
                Assert.Contains("Статус: ready", message);
            }
        }

        [Fact]
        public void InitRefusedForWrongPasswordThenInitialises()
        {
            using (var form = new LocalModuleCRPTSettingsForm())
            {
                // InitLocalModule is reached through Call, which returns its Task for Run to wait
                // on. The wrong password comes first, then the right one, on the same form.
                var (ok, message) = Run(() => (Task<(bool, string)>)Call(form, "InitLocalModule", _server.Url, "admin", "wrong", "t"));
                Assert.False(ok);
                Assert.Contains("Неверное имя пользователя или пароль", message);

                (ok, message) = Run(() => (Task<(bool, string)>)Call(form, "InitLocalModule", _server.Url, "admin", "secret", "t"));
                Assert.True(ok, message);
                // Item1 is the ok flag of the returned pair.
                Assert.True(Run(() => form.CheckLocalModuleStatus(_server.Url)).Item1);
            }
        }

        [Fact]
        public void VerificationAllowsOnlyKnownUnsoldCode()
        {
            ILogger log = new LoggerConfiguration().CreateLogger();
            // The mode is given no URL, so the test relies on the settings file written in the
            // constructor to reach the server.
            var mode = new VerificationMarkingCodeMode(ref log);
            // IsInitOk follows the server's state: false before InitModule and true after it.
            Assert.False(mode.IsInitOk());
            InitModule();
            Assert.True(mode.IsInitOk());

            // The first argument stays the same for all four checks, and only the marking code
            // changes.
            var allowed = mode.VerificationMarkingCode("00106700000001", Unsold).Result;
            Assert.True(allowed.Allowed, allowed.Description);
            // An allowed code also comes back with a non-empty UUID.
            Assert.False(string.IsNullOrEmpty(allowed.UUID));
            // A sold code, a blocked code and a code missing from codes.json must all be refused,
            // and each failure names the code.
            foreach (var code in new[] { Sold, Blocked, "0104600000000099215UNKNOWN00001\u001d93ABCD" })
                Assert.False(mode.VerificationMarkingCode("00106700000001", code).Result.Allowed, code);
        }
    }
}
