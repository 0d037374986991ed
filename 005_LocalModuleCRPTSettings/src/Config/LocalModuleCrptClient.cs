using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LocalModuleCRPTSettings.Config
{
    /// <summary>
    /// Обмен с локальным модулем ЧЗ по HTTP: статус, инициализация, проверка кодов маркировки.
    /// The settings form, VerificationMarkingCodeMode and FrCmdSource's LocalModuleCrpt all talk to
    /// the module through this class. One instance holds one HttpClient with the given timeout.
    /// </summary>
    public class LocalModuleCrptClient : IDisposable
    {
        /// <summary>
        /// local_module_crpt.json beside the program, the file the settings form writes.
        /// </summary>
        public static string DefaultSettingsPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local_module_crpt.json");

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string _username;
        private readonly string _password;

        public LocalModuleCrptClient(string localModuleUrl, string username, string password, TimeSpan timeout)
        {
            // TrimEnd keeps a URL ending in '/' from producing a double slash before "api".
            _baseUrl = (localModuleUrl ?? "").TrimEnd('/');
            _username = username;
            _password = password;
            _httpClient = new HttpClient { Timeout = timeout };
        }

        public static LocalModuleCrptClient FromSettings(Models.LocalModuleCRPTSettings settings, TimeSpan timeout)
        {
            return new LocalModuleCrptClient(settings.LocalModuleUrl, settings.UserName, settings.GetPassword(), timeout);
        }

        /// <summary>
        /// GET /api/v1/status, sent without the Basic header.
        /// </summary>
        public Task<HttpResponseMessage> GetStatusAsync()
        {
            return _httpClient.GetAsync($"{_baseUrl}/api/v1/status");
        }

        /// <summary>
        /// POST /api/v1/init with the token in a JSON body, {"token": "..."}.
        /// </summary>
        public Task<HttpResponseMessage> InitAsync(string token)
        {
            var requestBody = new
            {
                token = token
            };
            return _httpClient.SendAsync(NewPost("/api/v1/init", requestBody));
        }

        /// <summary>
        /// POST /api/v1/codes/check with {"codes": [...]}. The module answers
        /// {"results":[{"reqId","description","code","codes":[{"cis","found","sold","isBlocked","gtin"}]}]}.
        /// </summary>
        public Task<HttpResponseMessage> CheckCodesAsync(IEnumerable<string> codes)
        {
            var requestBody = new
            {
                codes = codes.ToList()
            };
            return _httpClient.SendAsync(NewPost("/api/v1/codes/check", requestBody));
        }

        /// <summary>
        /// The module's answer to the check; throws HttpRequestException on a non-2xx answer.
        /// </summary>
        public async Task<JObject> CheckCodesJsonAsync(IEnumerable<string> codes)
        {
            using (var response = await CheckCodesAsync(codes).ConfigureAwait(false))
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"ЛМ ЧЗ: {response.StatusCode} ({(int)response.StatusCode}) - {content}");
                return JObject.Parse(content);
            }
        }

        /// <summary>
        /// The form's rule: ready only when "status" is exactly "ready" and "operationMode" is
        /// exactly "active".
        /// </summary>
        public static bool IsReadyAndActive(JObject status)
        {
            var state = status["status"]?.ToString();
            var operationMode = status["operationMode"]?.ToString();
            return !string.IsNullOrEmpty(state) && state.Equals("ready")
                && !string.IsNullOrEmpty(operationMode) && operationMode.Equals("active");
        }

        /// <summary>
        /// Asks the status; false on a non-2xx answer. Connection errors are thrown.
        /// </summary>
        public async Task<bool> IsReadyAndActiveAsync()
        {
            using (var response = await GetStatusAsync().ConfigureAwait(false))
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return response.IsSuccessStatusCode && IsReadyAndActive(JObject.Parse(content));
            }
        }

        private HttpRequestMessage NewPost(string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
            // Basic Auth
            var authBytes = System.Text.Encoding.UTF8.GetBytes($"{_username}:{_password}");
            // Encodes "user:password" as UTF-8, then Base64. A null name or password
            // interpolates as empty, giving ":password" or "user:".
            var authHeader = Convert.ToBase64String(authBytes);
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authHeader);
            request.Content = new StringContent(
                JsonConvert.SerializeObject(body),
                System.Text.Encoding.UTF8,
                "application/json"
            );
            return request;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
