/*
 * Runs a tray-only Windows form that starts a background worker on load, polls a shared memory
 * region every 300 ms and shows each new status message from it as a balloon tip. The tray menu
 * opens a log viewer, launches the SBP and local module setup tools and exits. Exiting stops the
 * worker and kills any running SbpConfigTool processes. The memory region is opened on load, and
 * ShowStatusInfo uses it through a fresh view on each timer tick.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;
using WellaDor.CALDEVIK;
using System.Text;
using Microsoft.Win32;

namespace WellaDor
{
    public partial class MainForm : Form
    {
        Worker _worker;
        private static NotifyIcon infoBar;
        private MemoryMappedFile sharedMemoryShowInfo = null;
        private MemoryMappedViewAccessor readerShowInfo = null;
        /// <summary>
        /// Total bytes mapped: a 17-byte stamp, a 2-byte length, then the message text.
        /// </summary>
        private const int SizeShowInfo = 4048; //ДО 4кБ
        protected Timer ControlInfoTimer;
        protected string LastTm = "";
        /// <summary>
        /// Byte length of the stamp at offset 0, read in code page 1251 and compared with LastTm to
        /// detect new data.
        /// </summary>
        const int tmLength = 17;

        /// <summary>
        /// Relative path, so it is resolved against the current working directory rather than the
        /// executable's folder.
        /// </summary>
        string appToolPath = ".\\GaltedorSBPPlugIn\\SbpConfigTool\\SbpConfigTool.exe";
        string localModuleCrptSettings = "LocalModuleCRPTSettings.exe";

        public MainForm()
        {
            InitializeComponent();
            _worker = new Worker();
            
            // The timer is only started in MainForm_Load, after the shared memory has been opened.
            ControlInfoTimer = new Timer()
            {
                Interval = 300
            };
            ControlInfoTimer.Tick += ControlInfoTimer_Tick;
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Hiding on minimize removes the window, leaving only the tray icon.
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
            }
        }

        private void toolShowLofMenuItem_Click(object sender, EventArgs e)
        {
            var viewerName = LoadConfig.GetViewerFileName();
            //ищем исполнимый файл
            var viewExe = new FileInfo(viewerName);

            if (viewExe.Exists)
            {
                //задаем имя лог-файла
                var startInfo = new ProcessStartInfo(viewerName)
                {
                    Arguments = "\"" + LoadConfig.GetLogFileDir() + LoadConfig.GetViewLogFileName() + "\""
                };

                Process.Start(startInfo);
            }
            else
            {
                MessageBox.Show(@"Файл: " + viewerName + @" не найден!");
            }
        }

        private void toolExitMenuItem_Click(object sender, EventArgs e)
        {
            // The worker is stopped before the config tool processes are killed and the form
            // closes.
            _worker.Out();

            foreach (var proc in Process.GetProcessesByName("SbpConfigTool"))
            {
                proc.Kill();
            }

            Close();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            infoBar = notifyIcon;
            // The tray title appears in parentheses only when it is non-empty. Otherwise only the
            // device type follows the fixed text.
            infoBar.Text = LoadConfig.GetTrayTitle().Length > 0 ? (@"Фискальный регистратор OnLine (" + LoadConfig.GetTrayTitle() + @") " + LoadConfig.GetFrType()) : (@"Фискальный регистратор OnLine " + LoadConfig.GetFrType());

            try
            {
                var frType = LoadConfig.GetFrType();
                // The region name is built from the device type, so each type gets its own region.
                // CreateOrOpen works whichever side creates it first. If this fails, the timer
                // never starts, but the worker still runs.
                sharedMemoryShowInfo = MemoryMappedFile.CreateOrOpen(frType + "_FPOnlineInfo", SizeShowInfo);
                ControlInfoTimer.Start();
            }
            catch(Exception ex)
            {
                LoadConfig.Log.Error(ex, "Ошибка при доступе к MemoryMappedFile!");
            }

            _worker.Go();
        }

        private void ControlInfoTimer_Tick(object sender, EventArgs e)
        {
            ShowStatusInfo();
        }

        private void SetAutoRunValue(bool autoRun, string path)
        {
            RegistryKey reg = null;

            try
            {
                reg = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
                if (autoRun)
                {
                    reg?.SetValue("WellaDor", path);
                }
                else
                {
                    // DeleteValue throws if the value does not exist. The catch below logs that
                    // case.
                    reg?.DeleteValue("WellaDor");
                }
            }
            catch (Exception ex)
            {
                LoadConfig.Log.Error(ex, "Проблемы при установке автозагрузки приложения!");
            }
            finally
            {
                // Flush and Close run in finally, so the key is released even after an error.
                reg?.Flush();
                reg?.Close();
            }
        }

        private void ShowStatusInfo()
        {
            try
            {
                // The previous view is disposed and a new one made on each tick, so only one
                // accessor is open at a time.
                readerShowInfo?.Dispose();
                readerShowInfo = sharedMemoryShowInfo.CreateViewAccessor(0, SizeShowInfo, MemoryMappedFileAccess.ReadWrite);

                //Читаем признак новых данных
                byte[] tmBuffer = new byte[tmLength];
                readerShowInfo.ReadArray(0, tmBuffer, 0, tmBuffer.Length);
                string newTm = Encoding.GetEncoding(1251).GetString(tmBuffer);

                // Example: with a 100-byte length, bytes 19 to 118 are read. A length larger than
                // 4029 runs past the view, and the exception is logged.
                if (!newTm.Equals(LastTm))
                {
                    //Читаем длину сообщения
                    var messageLength = readerShowInfo.ReadUInt16(tmLength);
                    //Подготавливаем массив для чтения сообщения
                    var buffer = new byte[messageLength];

                    //Читаем данные из общей памяти
                    readerShowInfo.ReadArray(tmLength + 2, buffer, 0, buffer.Length);
                    //Декодируем массив байт в кодировке 1251 с учетом кириллицы
                    string info = System.Text.Encoding.GetEncoding(1251).GetString(buffer);

                    // LastTm changes only after a non-empty message is shown. A new stamp with an
                    // empty message is therefore read again on every tick.
                    if (!string.IsNullOrEmpty(info))
                    {
                        string TrayTitle = LoadConfig.GetTrayTitle().Length > 0 ? (@"Интефейс Solribex ФР Online (" + LoadConfig.GetTrayTitle() + @")") : (@"Интефейс Solribex ФР Online");
                        // A timeout of 0 leaves the balloon duration to the system.
                        infoBar.ShowBalloonTip(0, TrayTitle, info, ToolTipIcon.Info);
                        LastTm = newTm;
                    }
                }
            }
            catch (Exception exs)
            {
                LoadConfig.Log.Error(@"Ошибка при отображении сообщения статуса: " + exs.Message);
            }
        }

        private void ToolStripMenuItem_PrintAuthCheck_Click(object sender, EventArgs e)
        {

        }

        private void ToolStripMenuItem_RePrintCheckByReqNum_Click(object sender, EventArgs e)
        {

        }

        private void toolSbpSettings_Click(object sender, EventArgs e)
        {
            var file = new FileInfo(appToolPath);
            if (file.Exists)
            {
                
                ProcessStartInfo pri = new ProcessStartInfo(appToolPath);
                // Passes the device type and the SBP type as two space-separated arguments.
                pri.Arguments = LoadConfig.GetFrType() + " " + LoadConfig.GetSBPType();
                // With shell execute off, the file is started directly as an executable.
                pri.UseShellExecute = false;
                LoadConfig.Log.Debug("Попытка запуска: {X} c параметром: {P}", appToolPath, (LoadConfig.GetFrType() + " " + LoadConfig.GetSBPType()));
                Process.Start(pri);
            }
            else
                MessageBox.Show(@"Приложение настройки СБП не найдено!");
        }

        private void toolLMHZSettings_Click(object sender, EventArgs e)
        {
            // Built from the application base directory, so it works whatever the working
            // directory is.
            var cdir = AppDomain.CurrentDomain.BaseDirectory;
            var path = Path.Combine(cdir, localModuleCrptSettings);
            var file = new FileInfo(path);

            if (file.Exists)
            {
                ProcessStartInfo pri = new ProcessStartInfo(path);
                pri.Arguments = LoadConfig.GetLogOnCode();
                pri.UseShellExecute = false;
                // "***" is logged in place of the log-on code passed as the argument.
                LoadConfig.Log.Debug("Попытка запуска: {X} c параметром: {P}", file, "***");
                Process.Start(pri);
            }
            else
                MessageBox.Show(@"Приложение настройки Локального Модуля ЧЗ не найдено!");
        }

    }
}
