// A stand-in for the local module ЧЗ (the marking-code server on the cash desk's machine), for
// running here. It answers GET /api/v1/status, POST /api/v1/init (Basic user:password from its
// settings, body {"token": ...}) and POST /api/v1/codes/check (body {"codes": [...]}) from a codes file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LocalModuleCrptStub
{
    /// <summary>
    /// The stand-in's own settings, local_module_crpt_stub.json beside the program.
    /// </summary>
    public class StubSettings
    {
        public int Port { get; set; } = 5080;
        public string UserName { get; set; } = "admin";
        public string Password { get; set; } = "admin";
        public string Version { get; set; } = "0.1-stand-in";
        // Relative paths are taken from the settings file's folder.
        public string CodesFile { get; set; } = "local_module_crpt_codes.json";

        public static StubSettings Load(string path)
        {
            var settings = File.Exists(path)
                ? JsonConvert.DeserializeObject<StubSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new StubSettings()
                : new StubSettings();
            settings.CodesFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), settings.CodesFile);
            return settings;
        }
    }

    /// <summary>
    /// One entry of the codes file: [{"cis": "...", "sold": false, "isBlocked": false}, ...].
    /// </summary>
    public class KnownCode
    {
        public string Cis { get; set; }
        public bool Sold { get; set; }
        public bool IsBlocked { get; set; }
    }

    public class StubServer : IDisposable
    {
        private readonly StubSettings _settings;
        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;
        private volatile bool _initialised;
        private string _token;

        public StubServer(StubSettings settings)
        {
            _settings = settings;
            _listener.Prefixes.Add($"http://127.0.0.1:{settings.Port}/");
        }

        public string Url => $"http://127.0.0.1:{_settings.Port}";

        // Where each request is written, one line each; null writes nothing.
        public TextWriter Log { get; set; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Listen) { IsBackground = true, Name = "LocalModuleCrptStub" };
            _thread.Start();
        }

        public void Stop()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status;
            object body;
            try
            {
                string path = req.Url.AbsolutePath.TrimEnd('/');
                if (req.HttpMethod == "GET" && path == "/api/v1/status")
                    (status, body) = Status();
                else if (req.HttpMethod == "POST" && path == "/api/v1/init")
                    (status, body) = Init(req);
                else if (req.HttpMethod == "POST" && path == "/api/v1/codes/check")
                    (status, body) = Check(req);
                else
                    (status, body) = (404, new { code = 404, description = "Нет такого метода" });
            }
            catch (Exception ex)
            {
                (status, body) = (500, new { code = 500, description = ex.Message });
            }

            Log?.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url.AbsolutePath} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private (int, object) Status()
        {
            return (200, new
            {
                status = _initialised ? "ready" : "not_initialised",
                operationMode = _initialised ? "active" : "service",
                version = _settings.Version
            });
        }

        private (int, object) Init(HttpListenerRequest req)
        {
            if (!Authorised(req))
                return (401, new { code = 401, description = "Неверное имя пользователя или пароль" });

            var json = JObject.Parse(ReadBody(req));
            string token = json["token"]?.ToString();
            if (string.IsNullOrEmpty(token))
                return (400, new { code = 400, description = "Не передан токен" });

            _token = token;
            _initialised = true;
            return (200, new { status = "ready", operationMode = "active" });
        }

        private (int, object) Check(HttpListenerRequest req)
        {
            if (!Authorised(req))
                return (401, new { code = 401, description = "Неверное имя пользователя или пароль" });
            if (!_initialised)
                return (409, new { code = 409, description = "Модуль не инициализирован" });

            var asked = JObject.Parse(ReadBody(req))["codes"]?.Select(c => c.ToString()).ToList() ?? new List<string>();
            var known = JsonConvert.DeserializeObject<List<KnownCode>>(File.ReadAllText(_settings.CodesFile, Encoding.UTF8))
                        ?? new List<KnownCode>();

            var codes = asked.Select(cis =>
            {
                var entry = known.FirstOrDefault(k => Bare(k.Cis) == Bare(cis));
                return new
                {
                    cis,
                    found = entry != null,
                    sold = entry?.Sold ?? false,
                    isBlocked = entry?.IsBlocked ?? false,
                    gtin = Gtin(cis)
                };
            }).ToList();

            return (200, new
            {
                results = new[]
                {
                    new
                    {
                        reqId = Guid.NewGuid().ToString(),
                        reqTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        code = 0,
                        description = "ok",
                        codes
                    }
                }
            });
        }

        // Codes are compared without group separators (GS, 0x1D).
        private static string Bare(string code)
        {
            return (code ?? "").Replace("\u001d", "");
        }

        // The GTIN is the 14 digits after the application identifier "01" at the start.
        private static string Gtin(string code)
        {
            var bare = Bare(code);
            return bare.StartsWith("01") && bare.Length >= 16 ? bare.Substring(2, 14) : "";
        }

        private bool Authorised(HttpListenerRequest req)
        {
            string header = req.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
                return false;
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return false;
            }
            return pair == $"{_settings.UserName}:{_settings.Password}";
        }

        private static string ReadBody(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
