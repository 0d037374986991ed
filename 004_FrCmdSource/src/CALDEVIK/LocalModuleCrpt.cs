using System;
using System.Collections.Generic;
using LocalModuleCRPTSettings.Config;
using Newtonsoft.Json.Linq;
using Serilog;

namespace FrCmdSource.CALDEVIK
{
    /// <summary>
    /// Проверка кодов маркировки в локальном модуле ЧЗ (тот же клиент и те же настройки
    /// local_module_crpt.json, что и у разрешительного режима).
    /// </summary>
    public class LocalModuleCrpt
    {
        private readonly ILogger _log;

        public LocalModuleCrpt(ILogger log)
        {
            _log = log;
        }

        private static LocalModuleCrptClient NewClient()
        {
            var settings = global::LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings.Load(LocalModuleCrptClient.DefaultSettingsPath);
            return LocalModuleCrptClient.FromSettings(settings, TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// True, когда ЛМ ЧЗ готов к работе и в активном режиме.
        /// </summary>
        public bool LocalModuleStatus()
        {
            try
            {
                using (var client = NewClient())
                {
                    bool ok = client.IsReadyAndActiveAsync().GetAwaiter().GetResult();
                    _log.Information("Статус ЛМ ЧЗ: {Status}", ok ? "готов к работе" : "не готов к работе");
                    return ok;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "ЛМ ЧЗ недоступен");
                return false;
            }
        }

        /// <summary>
        /// Ответ ЛМ ЧЗ на проверку кодов: {"results":[{"reqId","description","code","codes":[...]}]};
        /// null, если модуль не дал ответа.
        /// </summary>
        public JObject CheckCisCodes(List<string> cisCodes)
        {
            try
            {
                using (var client = NewClient())
                {
                    JObject result = client.CheckCodesJsonAsync(cisCodes).GetAwaiter().GetResult();
                    _log.Debug("Ответ ЛМ ЧЗ на проверку кодов маркировки: {Result}", result.ToString());
                    return result;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Сбой проверки кодов маркировки в ЛМ ЧЗ");
                return null;
            }
        }
    }
}
