/*
 * Asks the local ЧЗ module whether it is ready and whether one marking code may be sold. Each
 * public call loads the settings file, builds a client with a 10-second timeout, makes one request
 * and disposes the client before it reads the answer. IsInitOk blocks on the readiness check and
 * turns any exception into false. VerificationMarkingCode sends a single code and maps the first
 * result in the JSON answer to a VerificationMCResult.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;

namespace LocalModuleCRPTSettings.Config
{
    /// <summary>
    /// Разрешительный режим: проверка кода маркировки в локальном модуле ЧЗ перед продажей.
    /// The module is the one named in local_module_crpt.json beside the program.
    /// </summary>
    public class VerificationMarkingCodeMode
    {
        private readonly ILogger _log;
        private readonly string _settingsPath;

        /// <summary>
        /// The logger is only read through the ref and is kept, so this object and the caller share
        /// the same logger.
        /// </summary>
        public VerificationMarkingCodeMode(ref ILogger log)
        {
            _log = log;
            // The path is fixed here. Only the file's contents are read again on each call.
            _settingsPath = LocalModuleCrptClient.DefaultSettingsPath;
        }

        // The settings are read on each call, so what the form saved applies without a restart.
        private LocalModuleCrptClient NewClient(int timeoutSeconds)
        {
            var settings = Models.LocalModuleCRPTSettings.Load(_settingsPath);
            return LocalModuleCrptClient.FromSettings(settings, TimeSpan.FromSeconds(timeoutSeconds));
        }

        /// <summary>
        /// True when the module answers that it is ready and active.
        /// </summary>
        public bool IsInitOk()
        {
            try
            {
                using (var client = NewClient(10))
                {
                    // GetAwaiter().GetResult() blocks the caller for up to the timeout and
                    // rethrows the original exception rather than an AggregateException, so the
                    // catch below logs the real cause.
                    bool ok = client.IsReadyAndActiveAsync().GetAwaiter().GetResult();
                    if (ok)
                        _log.Information("ЛМ ЧЗ готов к работе, разрешительный режим включен");
                    else
                        _log.Warning("ЛМ ЧЗ не готов к работе или не в активном режиме, разрешительный режим не включен");
                    return ok;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "ЛМ ЧЗ недоступен, разрешительный режим не включен");
                return false;
            }
        }

        /// <summary>
        /// Allowed only for a code the module knows that is neither sold nor blocked.
        /// </summary>
        public async Task<VerificationMCResult> VerificationMarkingCode(string kktSerial, string markingCode)
        {
            // The result starts out denied, so the early return and the catch both give Allowed
            // false.
            var res = new VerificationMCResult { Allowed = false };
            try
            {
                _log.Debug("Проверка кода маркировки в ЛМ ЧЗ, ККТ № {KktSerial}", kktSerial);
                JObject answer;
                using (var client = NewClient(10))
                {
                    answer = await client.CheckCodesJsonAsync(new[] { markingCode }).ConfigureAwait(false);
                }

                // Only the first entry of "results" is used. A missing "results" field or an empty
                // array ends here.
                var result = answer["results"]?.FirstOrDefault();
                if (result == null)
                {
                    res.Description = "ЛМ ЧЗ не вернул результат проверки";
                    return res;
                }

                res.UUID = result["reqId"]?.ToString();
                var codeInfo = result["codes"]?.FirstOrDefault();
                // The checks run in order: module error, not found, sold, blocked. A missing
                // "code" casts to null, and null != 0, so it is treated as an error. Example:
                // found true, sold false, isBlocked true gives "Код маркировки заблокирован".
                if ((int?)result["code"] != 0)
                    res.Description = result["description"]?.ToString();
                else if (codeInfo == null || codeInfo["found"]?.Value<bool>() != true)
                    res.Description = "Код маркировки не найден";
                else if (codeInfo["sold"]?.Value<bool>() == true)
                    res.Description = "Товар с этим кодом маркировки уже выведен из оборота (продан)";
                else if (codeInfo["isBlocked"]?.Value<bool>() == true)
                    res.Description = "Код маркировки заблокирован";
                else
                {
                    res.Allowed = true;
                    res.Description = "Реализация разрешена";
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Сбой проверки кода маркировки в ЛМ ЧЗ");
                // Allowed stays false. UUID keeps whatever value was set before the exception.
                res.Description = ex.Message;
            }
            return res;
        }
    }

    /// <summary>
    /// Allowed is true only on the branch where the code is found, not sold and not blocked.
    /// </summary>
    public class VerificationMCResult
    {
        public bool Allowed { get; set; }

        // Идентификатор запроса в ЛМ ЧЗ
        public string UUID { get; set; }

        public string Description { get; set; }
    }
}
