/*
 * A Windows Forms dialog that edits the connection settings for a local module: URL, user name,
 * password and token, kept in local_module_crpt.json next to the executable. On open, the form
 * reads that file into _loadedSettings, makes _settings the same object and fills the text boxes
 * from it. Save writes the boxes back through _settings to the file, then reads the file again.
 * The Init and Status buttons read only from _loadedSettings, call the module over HTTP and show
 * the result in a message box. Each HTTP outcome is also appended to local_module_crpt.log in the
 * same folder.
 */
using System;
using System.Windows.Forms;

namespace LocalModuleCRPTSettings
{
    public class LocalModuleCRPTSettingsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set once in the constructor to the executable folder. Load, Save and the open-folder
        /// button all use this path.
        /// </summary>
        private readonly string _configPath;
        /// <summary>
        /// Holds the values last read from disk. Init and Status read from here, so text typed in
        /// the boxes has no effect on them until Save reloads it. If loading throws, LoadSettings
        /// puts a fresh default object here instead.
        /// </summary>
        private LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings _loadedSettings;
        private const string OPERATION_CHECK_STATUS = "Check Status";
        private const string OPERATION_INITIALIZE = "Initialize";

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btn_LMHZ_Save;
        private System.Windows.Forms.Button btn_LMHZ_Load;
        private System.Windows.Forms.Button btn_LMHZ_OpenFolder;
        private System.Windows.Forms.Label lbl_Tag;
        private System.Windows.Forms.TextBox textBox_LMHZ_Token;
        private System.Windows.Forms.TextBox textBox_LMHZ_Username;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBox_LMHZ__Password;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lbl_Token;
        private System.Windows.Forms.Label lbl_Psw;
        private System.Windows.Forms.TextBox textBox_LocalModuleUrl;
        private System.Windows.Forms.Label lbl_LocalModuleUrl;
        private System.Windows.Forms.Button btn_Init;
        private System.Windows.Forms.Button btn_Status;

        /// <summary>
        /// This starting instance is replaced during construction, because LoadSettingsToUi assigns
        /// _loadedSettings to it.
        /// </summary>
        private LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings _settings = new LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings();


        public LocalModuleCRPTSettingsForm()
        {
            // Must run before LoadSettingsToUi, which writes into the text boxes and labels
            // created here.
            InitializeComponent();
            _configPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local_module_crpt.json");
            // LoadSettings must come first: LoadSettingsToUi copies _loadedSettings, which is only
            // set by LoadSettings.
            LoadSettings();
            LoadSettingsToUi();
        }

        // Метод для получения настроек локального модуля ЧЗ
        public LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings GetLoacalModuleCRPTSettings()
        {
            // Returns the instance bound to the UI. Unsaved edits in the text boxes are not in it.
            return _settings;
        }

        private void LoadSettings()
        {
            try
            {
                // Any read or parse failure is shown as a warning and replaced by default
                // settings, so the form still opens.
                _loadedSettings = LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings.Load(_configPath);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Ошибка при загрузке настроек: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _loadedSettings = new LocalModuleCRPTSettings.Models.LocalModuleCRPTSettings();
            }
        }

        // Метод для записи логов операций с локальным модулем ЧЗ
        private void LogLocalModuleStatus(string operation, string url, System.Net.HttpStatusCode? statusCode, string responseContent, string description)
        {
            try
            {
                // Each call appends one block: a local timestamp header, operation and URL, then
                // optional status, body and description lines, then a 50-dash separator and a
                // blank line.
                var logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local_module_crpt.log");
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var logBuilder = new System.Text.StringBuilder();
            
                logBuilder.AppendLine($"=== {timestamp} ===");
                logBuilder.AppendLine($"Operation: {operation}");
                logBuilder.AppendLine($"URL: {url}");
            
                if (statusCode.HasValue)
                {
                    // Writes both the enum name and its number, for example "NotFound (404)".
                    logBuilder.AppendLine($"HTTP Status Code: {statusCode.Value} ({(int)statusCode.Value})");
                }
            
                if (!string.IsNullOrEmpty(responseContent))
                {
                    logBuilder.AppendLine($"Response Content: {responseContent}");
                }

                if (!string.IsNullOrEmpty(description))
                {
                    logBuilder.AppendLine($"Description: {description}");
                }
            
                logBuilder.AppendLine(new string('-', 50));
                logBuilder.AppendLine();
            
                // Exceptions from the file write are swallowed below, so a failed log write never
                // changes what the caller returns.
                System.IO.File.AppendAllText(logPath, logBuilder.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
                // Игнорируем ошибки логирования, чтобы не нарушать основную логику
            }
        }

        private void LoadSettingsToUi()
        {
            // From here on both fields point to one object, so SaveUiToSettings also changes what
            // _loadedSettings holds until LoadSettings reassigns it.
            _settings = _loadedSettings;

            // The token and password are read through getter methods, not plain properties. Their
            // text boxes mask the input, so the labels below are the only visible hint of the
            // stored values.
            var token = _settings.GetToken();
            var password = _settings.GetPassword();
            textBox_LocalModuleUrl.Text = _settings.LocalModuleUrl;
            textBox_LMHZ_Token.Text = token;
            textBox_LMHZ_Username.Text = _settings.UserName;
            textBox_LMHZ__Password.Text = password;
            // Shows only the first and last character, so "secret" becomes "s - t". If the
            // password has 2 characters or fewer, the label is cleared.
            if (!string.IsNullOrEmpty(password) && password.Length > 2)
            {
                lbl_Psw.Text = password.Substring(0, 1) + " - " + password.Substring(password.Length - 1, 1);
            }
            else
            {
                lbl_Psw.Text = "";
            }

            // Shows 8 leading and 12 trailing characters, 20 in all. The length must be over 21 so
            // at least 2 characters stay hidden. A 30-character token shows characters 1–8 and
            // 19–30. A shorter token clears the label.
            if (!string.IsNullOrEmpty(token) && token.Length > 21)
            {
                lbl_Token.Text = token.Substring(0, 8) + " -...- " + token.Substring(token.Length - 12, 12);
            }
            else
            {
                lbl_Token.Text = "";
            }
        }

        private void SaveUiToSettings()
        {
            // The URL and user name are trimmed. The token and password are passed to their
            // setters exactly as typed, spaces included.
            _settings.LocalModuleUrl = textBox_LocalModuleUrl.Text.Trim();
            _settings.UserName = textBox_LMHZ_Username.Text.Trim();
           
            _settings.SetToken(textBox_LMHZ_Token.Text);
            _settings.SetPassword(textBox_LMHZ__Password.Text);

            // Save may throw. The caller btn_LMHZ_Save_Click catches it and shows an error box.
            _settings.Save(_configPath);
        }

        private void btn_LMHZ_Save_Click(object sender, EventArgs e)
        {
            try
            {
                // The reload after saving puts the new values into _loadedSettings, which Init and
                // Status read. The partial-value labels are not refreshed here; they change only
                // on a Load click.
                SaveUiToSettings();
                LoadSettings();
                System.Windows.Forms.MessageBox.Show("Настройки сохранены", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);

            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Ошибка при сохранении: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btn_LMHZ_OpenFolder_Click(object sender, EventArgs e)
        {
            try
            {
                // The ?? fallback covers a null directory name. With UseShellExecute and the
                // "open" verb, the shell opens the folder in the default file browser.
                var folder = System.IO.Path.GetDirectoryName(_configPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Не удалось открыть папку: {ex.Message}", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btn_LMHZ_Load_Click(object sender, EventArgs e)
        {
            // Throws away unsaved edits and shows the file's contents again.
            LoadSettings();
            LoadSettingsToUi();
        }

        /// <summary>
        /// async void handler: nothing awaits it, so its own try block is the only place that
        /// catches errors after the await. Only the URL and token must be non-empty; an empty user
        /// name or password is passed on as is.
        /// </summary>
        private async void btn_Init_Click(object sender, EventArgs e)
        {
            try
            {
                string localModuleUrl = _loadedSettings.LocalModuleUrl;
                string username = _loadedSettings.UserName;
                string password = _loadedSettings.GetPassword();
                string token = _loadedSettings.GetToken();
                
                
                if (string.IsNullOrEmpty(localModuleUrl))
                {
                    System.Windows.Forms.MessageBox.Show("URL локального модуля не настроен!", "Ошибка", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                
                if (string.IsNullOrEmpty(token))
                {
                    System.Windows.Forms.MessageBox.Show("Токен не настроен!", "Ошибка", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // InitLocalModule catches its own exceptions and reports them through the tuple.
                // The outer catch covers failures before this call, such as a throwing getter.
                var (initSuccess, initError) = await InitLocalModule(localModuleUrl, username, password, token);
                
                if (initSuccess)
                {
                    System.Windows.Forms.MessageBox.Show("Локальный модуль ЧЗ успешно инициализирован!", "Успех", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show($"{initError}", "Ошибка", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Ошибка при инициализации: {ex.Message}", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only the URL is checked here, since the status call sends no credentials.
        /// </summary>
        private async void btn_Status_Click(object sender, EventArgs e)
        {
            try
            {
                string localModuleUrl = _loadedSettings.LocalModuleUrl;
                
                if (string.IsNullOrEmpty(localModuleUrl))
                {
                    System.Windows.Forms.MessageBox.Show("URL локального модуля не настроен!", "Ошибка", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                
                var (statusSuccess, statusMessage) = await CheckLocalModuleStatus(localModuleUrl);
                
                if (statusSuccess)
                {
                    System.Windows.Forms.MessageBox.Show(statusMessage, "Статус", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(statusMessage, "Статус", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Ошибка при проверке статуса: {ex.Message} {ex.InnerException?.Message}", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Success needs three things: a success HTTP code, a JSON "status" exactly equal to
        /// "ready", and an "operationMode" exactly equal to "active". The comparisons are ordinal
        /// and case-sensitive. The client has no credentials and a 10-second timeout, and is
        /// disposed after the call. Each path logs one block before it returns.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool success, string message)> CheckLocalModuleStatus(string localModuleUrl)
        {
            try
            {
                using (var httpClient = new LocalModuleCRPTSettings.Config.LocalModuleCrptClient(localModuleUrl, null, null, TimeSpan.FromSeconds(10)))
                {
                    var response = await httpClient.GetStatusAsync();
                    var content = await response.Content.ReadAsStringAsync();
                    
                    if (response.IsSuccessStatusCode)
                    {
                        // A body that is not a JSON object makes Parse throw, which ends in the
                        // catch below with false.
                        var json = Newtonsoft.Json.Linq.JObject.Parse(content);
                        var status = json["status"]?.ToString();
                        var version = json["version"]?.ToString();
                        var operationMode = json["operationMode"]?.ToString();
                        
                    
                        // Example: {"status":"ready","operationMode":"standby"} goes to the "not
                        // in active mode" branch and returns false. A missing "status" gives null,
                        // so the last branch runs with an empty status text.
                        if (!string.IsNullOrEmpty(status) && status.Equals("ready"))
                        {
                            if(!string.IsNullOrEmpty(operationMode) && operationMode.Equals("active")) {
                            
                                LogLocalModuleStatus("Check Status", localModuleUrl, response.StatusCode, content, 
                                    $"ЛМ ЧЗ готов к работе. Статус: {status}, Режим: {operationMode}");
                            
                                return (true, $"ЛМ ЧЗ готов к работе. Статус: {status}, Версия: {version}");
                            }
                            else{
                                LogLocalModuleStatus("Check Status", localModuleUrl, response.StatusCode, content, 
                                    $"ЛМ ЧЗ не в активном режиме. Статус: {status}, Режим: {operationMode}");
                            
                                return (false, $"ЛМ ЧЗ не в активном режиме. Статус: {status}, Режим: {operationMode}");
                            }
                        }
                        else
                        {
                            LogLocalModuleStatus("Check Status", localModuleUrl, response.StatusCode, content, 
                                $"ЛМ ЧЗ не готов к работе. Статус: {status}");
                        
                            return (false, $"ЛМ ЧЗ не готов к работе. Статус: {status}");
                        }
                    }
                    else
                    {
                        LogLocalModuleStatus("Check Status", localModuleUrl, response.StatusCode, content, 
                            $"HTTP ошибка: {response.StatusCode}");
                    
                        // A non-success code returns the status name together with the raw
                        // response body.
                        return (false, $"ЛМ ЧЗ недоступен: {response.StatusCode} - {content}");
                    }
                }
            }
            catch (Exception ex)
            {
                // No status code or body exists here, so only the description is logged. The inner
                // exception text is empty when there is no inner exception.
                LogLocalModuleStatus("Check Status", localModuleUrl, null, null, 
                    $"Ошибка при проверке статуса: {ex.Message} {ex.InnerException?.Message}");
                
                return (false, $"Ошибка при проверке статуса: {ex.Message} {ex.InnerException?.Message}");
            }
        }
        
        /// <summary>
        /// The client gets the user name, the password and a 30-second timeout, and InitAsync sends
        /// the token. Any success HTTP code counts as success, whatever the response body says.
        /// </summary>
        private async System.Threading.Tasks.Task<(bool success, string message)> InitLocalModule(string localModuleUrl, string username, string password, string token)
        {
            try
            {
                using (var httpClient = new LocalModuleCRPTSettings.Config.LocalModuleCrptClient(localModuleUrl, username, password, TimeSpan.FromSeconds(30)))
                {
                    var response = await httpClient.InitAsync(token);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    if (response.IsSuccessStatusCode)
                    {
                        LogLocalModuleStatus("Initialize", localModuleUrl, response.StatusCode, responseContent, 
                            "Инициализация выполнена успешно");
                        
                        return (true, "Инициализация выполнена успешно");
                    }
                    else{
                        LogLocalModuleStatus("Initialize", localModuleUrl, response.StatusCode, responseContent, 
                            "Ошибка инициализации ЛМ ЧЗ: " + response.StatusCode );
                    
                        // The error text includes a newline and a folder hint so the user knows
                        // where to look next.
                        return (false, $"HTTP ошибка: {response.StatusCode} - {responseContent}. \n Проверить: C:\\Program Files или (x86)\\Regime\\var\\log");
                    }
                }
            }
            catch (Exception ex)
            {
                LogLocalModuleStatus("Initialize", localModuleUrl, null, null, 
                    $"Ошибка при инициализации: {ex.Message} {ex.InnerException?.Message}");
            
                return (false, $"Ошибка при инициализации: {ex.Message} {ex.InnerException?.Message}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout runs top to bottom: URL, token, user name, password, then the Init/Status row
        /// and the Save/Load/Open folder row. lbl_Token and lbl_Psw start empty and are filled by
        /// LoadSettingsToUi.
        /// </summary>
        private void InitializeComponent()
        {
            this.btn_LMHZ_Save = new System.Windows.Forms.Button();
            this.btn_LMHZ_Load = new System.Windows.Forms.Button();
            this.btn_LMHZ_OpenFolder = new System.Windows.Forms.Button();
            this.lbl_Tag = new System.Windows.Forms.Label();
            this.textBox_LMHZ_Token = new System.Windows.Forms.TextBox();
            this.textBox_LMHZ_Username = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textBox_LMHZ__Password = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.lbl_Token = new System.Windows.Forms.Label();
            this.lbl_Psw = new System.Windows.Forms.Label();
            this.textBox_LocalModuleUrl = new System.Windows.Forms.TextBox();
            this.lbl_LocalModuleUrl = new System.Windows.Forms.Label();
            this.btn_Init = new System.Windows.Forms.Button();
            this.btn_Status = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btn_LMHZ_Save
            // 
            this.btn_LMHZ_Save.Location = new System.Drawing.Point(12, 328);
            this.btn_LMHZ_Save.Name = "btn_LMHZ_Save";
            this.btn_LMHZ_Save.Size = new System.Drawing.Size(138, 23);
            this.btn_LMHZ_Save.TabIndex = 0;
            this.btn_LMHZ_Save.Text = "Сохранить";
            this.btn_LMHZ_Save.UseVisualStyleBackColor = true;
            this.btn_LMHZ_Save.Click += new System.EventHandler(this.btn_LMHZ_Save_Click);
            // 
            // btn_LMHZ_Load
            // 
            this.btn_LMHZ_Load.Location = new System.Drawing.Point(196, 328);
            this.btn_LMHZ_Load.Name = "btn_LMHZ_Load";
            this.btn_LMHZ_Load.Size = new System.Drawing.Size(138, 23);
            this.btn_LMHZ_Load.TabIndex = 1;
            this.btn_LMHZ_Load.Text = "Загрузить";
            this.btn_LMHZ_Load.UseVisualStyleBackColor = true;
            this.btn_LMHZ_Load.Click += new System.EventHandler(this.btn_LMHZ_Load_Click);
            // 
            // btn_LMHZ_OpenFolder
            // 
            this.btn_LMHZ_OpenFolder.Location = new System.Drawing.Point(380, 328);
            this.btn_LMHZ_OpenFolder.Name = "btn_LMHZ_OpenFolder";
            this.btn_LMHZ_OpenFolder.Size = new System.Drawing.Size(138, 23);
            this.btn_LMHZ_OpenFolder.TabIndex = 2;
            this.btn_LMHZ_OpenFolder.Text = "Открыть папку";
            this.btn_LMHZ_OpenFolder.UseVisualStyleBackColor = true;
            this.btn_LMHZ_OpenFolder.Click += new System.EventHandler(this.btn_LMHZ_OpenFolder_Click);
            // 
            // lbl_Tag
            // 
            this.lbl_Tag.AutoSize = true;
            this.lbl_Tag.Location = new System.Drawing.Point(12, 72);
            this.lbl_Tag.Name = "lbl_Tag";
            this.lbl_Tag.Size = new System.Drawing.Size(84, 13);
            this.lbl_Tag.TabIndex = 13;
            this.lbl_Tag.Text = "Токен ГИС МТ:";
            // 
            // textBox_LMHZ_Token
            // 
            this.textBox_LMHZ_Token.Location = new System.Drawing.Point(12, 96);
            this.textBox_LMHZ_Token.Name = "textBox_LMHZ_Token";
            this.textBox_LMHZ_Token.Size = new System.Drawing.Size(506, 20);
            this.textBox_LMHZ_Token.TabIndex = 26;
            this.textBox_LMHZ_Token.UseSystemPasswordChar = true;
            // 
            // textBox_LMHZ_Username
            // 
            this.textBox_LMHZ_Username.Location = new System.Drawing.Point(12, 162);
            this.textBox_LMHZ_Username.Name = "textBox_LMHZ_Username";
            this.textBox_LMHZ_Username.Size = new System.Drawing.Size(322, 20);
            this.textBox_LMHZ_Username.TabIndex = 28;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 138);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(83, 13);
            this.label1.TabIndex = 27;
            this.label1.Text = "Пользователь:";
            // 
            // textBox_LMHZ__Password
            // 
            this.textBox_LMHZ__Password.Location = new System.Drawing.Point(12, 230);
            this.textBox_LMHZ__Password.Name = "textBox_LMHZ__Password";
            this.textBox_LMHZ__Password.Size = new System.Drawing.Size(322, 20);
            this.textBox_LMHZ__Password.TabIndex = 30;
            this.textBox_LMHZ__Password.UseSystemPasswordChar = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 206);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(48, 13);
            this.label2.TabIndex = 29;
            this.label2.Text = "Пароль:";
            // 
            // lbl_Token
            // 
            this.lbl_Token.AutoSize = true;
            this.lbl_Token.Location = new System.Drawing.Point(12, 119);
            this.lbl_Token.Name = "lbl_Token";
            this.lbl_Token.Size = new System.Drawing.Size(0, 13);
            this.lbl_Token.TabIndex = 31;
            // 
            // lbl_Psw
            // 
            this.lbl_Psw.AutoSize = true;
            this.lbl_Psw.Location = new System.Drawing.Point(12, 253);
            this.lbl_Psw.Name = "lbl_Psw";
            this.lbl_Psw.Size = new System.Drawing.Size(0, 13);
            this.lbl_Psw.TabIndex = 32;
            // 
            // textBox_LocalModuleUrl
            // 
            this.textBox_LocalModuleUrl.Location = new System.Drawing.Point(12, 33);
            this.textBox_LocalModuleUrl.Name = "textBox_LocalModuleUrl";
            this.textBox_LocalModuleUrl.Size = new System.Drawing.Size(506, 20);
            this.textBox_LocalModuleUrl.TabIndex = 36;
            // 
            // lbl_LocalModuleUrl
            // 
            this.lbl_LocalModuleUrl.AutoSize = true;
            this.lbl_LocalModuleUrl.Location = new System.Drawing.Point(12, 9);
            this.lbl_LocalModuleUrl.Name = "lbl_LocalModuleUrl";
            this.lbl_LocalModuleUrl.Size = new System.Drawing.Size(163, 13);
            this.lbl_LocalModuleUrl.TabIndex = 35;
            this.lbl_LocalModuleUrl.Text = "Адрес Локального модуля ЧЗ:";
            // 
            // btn_Init
            // 
            this.btn_Init.Location = new System.Drawing.Point(12, 282);
            this.btn_Init.Name = "btn_Init";
            this.btn_Init.Size = new System.Drawing.Size(138, 23);
            this.btn_Init.TabIndex = 37;
            this.btn_Init.Text = "Инициализация ЛМ ЧЗ";
            this.btn_Init.UseVisualStyleBackColor = true;
            this.btn_Init.Click += new System.EventHandler(this.btn_Init_Click);
            // 
            // btn_Status
            // 
            this.btn_Status.Location = new System.Drawing.Point(196, 282);
            this.btn_Status.Name = "btn_Status";
            this.btn_Status.Size = new System.Drawing.Size(138, 23);
            this.btn_Status.TabIndex = 38;
            this.btn_Status.Text = "Статус ЛМ ЧЗ";
            this.btn_Status.UseVisualStyleBackColor = true;
            this.btn_Status.Click += new System.EventHandler(this.btn_Status_Click);
            // 
            // LocalModuleCRPTSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(545, 367);
            this.Controls.Add(this.btn_Status);
            this.Controls.Add(this.btn_Init);
            this.Controls.Add(this.textBox_LocalModuleUrl);
            this.Controls.Add(this.lbl_LocalModuleUrl);
            this.Controls.Add(this.lbl_Psw);
            this.Controls.Add(this.lbl_Token);
            this.Controls.Add(this.textBox_LMHZ__Password);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBox_LMHZ_Username);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBox_LMHZ_Token);
            this.Controls.Add(this.lbl_Tag);
            this.Controls.Add(this.btn_LMHZ_OpenFolder);
            this.Controls.Add(this.btn_LMHZ_Load);
            this.Controls.Add(this.btn_LMHZ_Save);
            this.Name = "LocalModuleCRPTSettingsForm";
            this.Text = "Настройки локального модуля ЧЗ";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
