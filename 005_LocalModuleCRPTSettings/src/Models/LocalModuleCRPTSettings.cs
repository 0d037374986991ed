using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace LocalModuleCRPTSettings.Models
{
    /// <summary>
    /// Настройки локального модуля ЧЗ, файл local_module_crpt.json рядом с программой.
    /// The form, VerificationMarkingCodeMode and FrCmdSource read the same file.
    /// </summary>
    public class LocalModuleCRPTSettings
    {
        // Адрес ЛМ ЧЗ на этой машине
        public string LocalModuleUrl { get; set; } = "http://127.0.0.1:5080";

        public string UserName { get; set; } = "";

        // Токен ГИС МТ
        [JsonProperty("Token")]
        private string _token = "";

        [JsonProperty("Password")]
        private string _password = "";

        public string GetToken()
        {
            return _token;
        }

        public void SetToken(string token)
        {
            _token = token;
        }

        public string GetPassword()
        {
            return _password;
        }

        public void SetPassword(string password)
        {
            _password = password;
        }

        /// <summary>
        /// Returns the defaults when the file is missing.
        /// </summary>
        public static LocalModuleCRPTSettings Load(string path)
        {
            if (!File.Exists(path))
                return new LocalModuleCRPTSettings();

            return JsonConvert.DeserializeObject<LocalModuleCRPTSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new LocalModuleCRPTSettings();
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented), new UTF8Encoding(false));
        }
    }
}
