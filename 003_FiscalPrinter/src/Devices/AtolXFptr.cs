/*
 * Drives a fiscal register through the Atol 10.x driver handle fptr. The constructor configures
 * the driver, opens a shared memory region for status text and connects through InitConfig, which
 * calls GetSettings to read device data such as FFDVersion. PrintReceipt is the entry for each
 * command: it registers the cashier, checks IsReady and dispatches on the operation code to shift,
 * report, cash, drawer, slip and document methods. Fiscal sales and returns pass through
 * PaymentSNO or RefundSNO, which split the items by tax system, then through Payment or Refund,
 * which pick an FFD-specific method from the configuration. That method builds a JSON check with
 * the proxy that matches CmdSource, sends it with processJson and reads the document number,
 * fiscal sign and date back from the fiscal storage. Marking codes are checked through a begin,
 * poll and accept cycle on the same handle, so one sequence of setting parameters, calling and
 * reading results must finish before the next one starts.
 */
using Atol.Drivers10.Fptr;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PMSDefinitions;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using static PMSDefinitions.FPrintConfiguration;

namespace FiscalPrinter.Devices
{
    /// <summary>
    /// Derives from IFiscalPrinter and overrides its operations on top of one IFptr handle. Inputs
    /// and outputs travel through that handle, so each operation sets its parameters, calls the
    /// driver method and reads the results before another operation reuses it. The
    /// Atol10XConfiguration passed to the constructor drives every choice here, and GetSettings
    /// writes device details back into that same object.
    /// </summary>
    public class AtolXFptr : IFiscalPrinter
    {
        /// <summary>
        /// Static, so all instances write to the logger given to the most recent constructor call;
        /// methods use it without a null check.
        /// </summary>
        public static ILogger Log = null;
        //Контроллер фискального принтера Атол - ДТО 10.x
        //Класс взаимодействия с ФР Атол на базе драйвера 10.x
        private Atol10XConfiguration Atol10XConfig;

        //Интерфейс ДТО
        public IFptr fptr;

        //Разделяемая память для записи статусов и получения команд
        private MemoryMappedFile sharedMemory;
        /// <summary>
        /// View over the whole shared region and the only writer StatusInfo uses. If the
        /// constructor fails before creating it, it stays null and StatusInfo's catch absorbs the
        /// resulting exception.
        /// </summary>
        private MemoryMappedViewAccessor writer;
        /// <summary>
        /// Requested size of the shared region. StatusInfo puts a 17-byte timestamp and a 2-byte
        /// length in front of each message, so a message must fit in what remains after those 19
        /// bytes.
        /// </summary>
        private const int SizeStatusInfo = 4048;

        /// <summary>
        /// Raw value read from the device in GetSettings. The payment and refund methods compare it
        /// with 120 and strip measurementUnit from the outgoing JSON below that value. Before
        /// GetSettings runs it is 0, so the stripping applies.
        /// </summary>
        public uint FFDVersion;
        /// <summary>
        /// Built in GetSettings as model name plus serial number and used in the connection status
        /// messages.
        /// </summary>
        public string ModelKKM;   //Модель ККМ
        private string ModelRNM;   //Модель ККМ

        //Конструктор
        public AtolXFptr(ref ILogger aLog, ref Atol10XConfiguration atol10XConfig)
        {
            // The steps run in a fixed order: create the driver, optionally set its time zone, log
            // which native library was loaded, open the shared status region, and only then
            // connect through InitConfig, so that InitConfig's StatusInfo calls have a region to
            // write to. Any exception here is logged and reported through StatusInfo rather than
            // thrown, so a constructed instance may hold no working connection.
            Log = aLog;
            Atol10XConfig = atol10XConfig;
            try
            {
                // If creating the driver object throws, fptr stays null and the catch below
                // reports that the driver could not be reached.
                fptr = new Fptr();
                //Только если разрешено атомат. переопределение часового пояса
                if (Atol10XConfig.SetTimeZone)
                {
                    // GetRussianTimeZoneNumber is inherited; its timeZone value goes to the driver
                    // as text, and applySingleSettings follows at once so the value is applied
                    // before InitConfig writes the connection settings.
                    var tz = GetRussianTimeZoneNumber();
                    var timeZoneNum = tz.timeZone.ToString();
                    Log.Debug("Назначаем номер часовой зоны = {TimeZone}  инфо: {@TimeZoneInfo}", timeZoneNum, tz);
                    fptr.setSingleSetting("TimeZone", timeZoneNum);
                    fptr.applySingleSettings();//применение настроек
                }
                else
                {
                    Log.Debug("Принудительное назначение номера часовой зоны - отключено! (SetTimeZone = false)");
                }

                //выводим в лог какая версия dll загружена и откуда
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    // Scans the modules of this process for the driver library by file name,
                    // ignoring case, and stops at the first match; when none matches, nothing is
                    // logged.
                    if (module.ModuleName.Equals("fptr10.dll", StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Information(" < ========================================================================================================== > ");

                        // The version comes from the loaded file's own version resource, so the
                        // log shows the build actually in use and the folder it was loaded from.
                        var vi = FileVersionInfo.GetVersionInfo(module.FileName);
                        string version = vi.FileVersion;
                        Log.Information("fptr10.dll загружена из: {FileName} Версия: {Version}", module.FileName, version);
                        Log.Information(" < ========================================================================================================== > ");
                        Atol10XConfig.RegServiceDescription = "fptr10.dll Версия: " + module.FileName;
                        break;
                    }
                }

                // CreateOrOpen attaches to an existing region with this name or creates it. Any
                // other process that opens the same name sees the bytes StatusInfo writes, so the
                // name must match on both sides.
                sharedMemory = MemoryMappedFile.CreateOrOpen("AtolXFptr_FPOnlineInfo", SizeStatusInfo);
                writer = sharedMemory.CreateViewAccessor();
                Log.Debug("Участок разделяемой памяти успешно [для ФР FPrint Atol 10 Driver] создан!");

                // Connecting comes after the shared region exists. InitConfig catches its own
                // exceptions, so a connection failure does not reach the catch below.
                InitConfig();//инициализация работы с драйвером
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удается подключиться к ДТО 10.х. Возможно ДТО не установлен, либо установлена версия другой разрядности!");
                // The same message goes to the log and to the shared region, so an outside reader
                // also learns that the driver could not be used.
                StatusInfo("Не удается подключиться к ДТО 10.х. Возможно ДТО не установлен, либо установлена версия другой разрядности!");
            }
        }

        //Настройка ATOL 10.x
        public void InitConfig()
        {
            // Configures the transport from Atol10XConfig.ConnectionType, applies the settings,
            // opens the device and, on success, reads its details through GetSettings. It is
            // public and may call itself again after ending other copies of the application,
            // writing all settings again from the start each time. Exceptions are logged and
            // swallowed, so callers learn the outcome only from fptr.isOpened() and the status
            // messages.
            try
            {
                fptr.setSingleSetting("Model", 500.ToString());
                // The numeric port setting selects the transport: 0 with a COM file name, 1 for
                // USB and 2 for TCP/IP. The remote server branch sets no port value.
                switch (Atol10XConfig.ConnectionType)
                {
                    case "COM":
                        fptr.setSingleSetting(Fptr.LIBFPTR_SETTING_PORT, (0).ToString());
                        // PortNumber is stored offset by 1000, so a configured 1003 becomes
                        // "COM3"; a value of 1000 or less gives "COM0" or a negative number.
                        var strNumComPort = "COM" + (Atol10XConfig.PortNumber - 1000).ToString();
                        fptr.setSingleSetting("ComFile", strNumComPort);
                        // The baud rate is fixed here and does not come from the configuration.
                        fptr.setSingleSetting("BaudRate", 115200.ToString());
                        Log.Information("Тип подключения: COM");
                        Log.Information("Номер порта: {X}", strNumComPort);
                        Log.Information("Скорость: 115200");
                        break;
                    case "USB":
                        fptr.setSingleSetting(Fptr.LIBFPTR_SETTING_PORT, (1).ToString());
                        Log.Information("Тип подключения: USB");
                        break;
                    case "REMOTE_SERVER":
                        // Address and timeout go to the driver as the configuration strings, with
                        // no checks at this point.
                        fptr.setSingleSetting("RemoteServerAddr", Atol10XConfig.RemoteServerAddr);
                        fptr.setSingleSetting("RemoteServerConnectionTimeout", Atol10XConfig.RemoteServerTimeout);
                        Log.Information("Тип подключения: REMOTE_SERVER");
                        Log.Information("Адрес сервера удалённого доступа: {X}", Atol10XConfig.RemoteServerAddr);
                        Log.Information("Таймаут подключения к серверу: {X}", Atol10XConfig.RemoteServerTimeout);
                        break;
                    case "TCPIP":
                        fptr.setSingleSetting(Fptr.LIBFPTR_SETTING_PORT, (2).ToString());
                        // This branch sets address and port but writes nothing to the log, unlike
                        // the other transports.
                        fptr.setSingleSetting("IPAddress", Atol10XConfig.IPAddr);
                        fptr.setSingleSetting(Fptr.LIBFPTR_SETTING_IPPORT, Atol10XConfig.IPPort);
                        break;
                    default:
                        // An unknown type is only reported; execution goes on to apply whatever
                        // settings exist and still tries to open the device.
                        var strError = "Задан неизвестный тип подключения к драйверу: [" + Atol10XConfig.ConnectionType + "] Проверьте параметр ConnectionType";
                        Log.Error(strError);
                        StatusInfo(strError);
                        break;
                }

                //применение настроек
                if (fptr.applySingleSettings() != 0)
                {
                    // A failure to apply the settings is logged but does not stop the open attempt
                    // below.
                    Log.Error("Ошибка применения настроек: {ErrorDescription}", fptr.errorDescription());
                }

                // Stays 0 when the device opens; only a failed open fills it, and its value
                // decides whether the process handling below runs.
                var lastErrorCode = 0;
                //подключение к ККМ
                fptr.open();
                // The return value of open() is not inspected; isOpened() is the only success
                // test.
                if (fptr.isOpened())
                {
                    // GetSettings queries the device, so it needs the open connection; it also
                    // sets FFDVersion, which the receipt methods later compare.
                    GetSettings();
                    Log.Information("ККМ " + this.ModelKKM + " успешно подключена!" + Environment.NewLine);
                    StatusInfo("ККМ " + this.ModelKKM + " успешно подключена!");
                    fptr.getParamDateTime(Fptr.LIBFPTR_PARAM_DATE_TIME);
                }
                else
                {
                    // The driver's error code is captured right after the failed open, before
                    // further calls on the handle can change it.
                    lastErrorCode = fptr.errorCode();
                    Log.Error($@"Не удалось подключиться к ККМ. Код: {lastErrorCode} Описание: {fptr.errorDescription()}" + Environment.NewLine);
                    StatusInfo("Не удалось подключиться к ККМ!");
                }

                // Only error code 3 from the failed open leads to the process handling below; any
                // other code ends the method after the log and status message.
                if (lastErrorCode == 3)
                {
                    var current = Process.GetCurrentProcess();
                    // Processes are looked up by the fixed name in this call; the list includes
                    // the current process when it runs under that name.
                    Process[] processes = Process.GetProcessesByName("WellaDor");
                    Log.Debug($"Обнаружено {processes.Length} запущенных приложений WellaDor");

                    // More than one match means at least one other copy runs besides this process,
                    // and the user decides whether to end the others.
                    if (processes.Length > 1)
                    {
                        if (MessageBox.Show("Модуль уже запущен!" + Environment.NewLine + Environment.NewLine + "Попробовать закрыть?",
                                "ВНИМАНИЕ!!!",
                                MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            // Every match except the current process id is killed; after a
                            // one-second pause InitConfig starts over, and if the open fails with
                            // the same code again, the user is asked again.
                            foreach (Process process in processes)
                            {
                                if (process.Id != current.Id)
                                {
                                    process.Kill();
                                    Log.Warning($"Приложение WellaDor с Id = {process.Id} ПРИНУДИТЕЛЬНО завершено!");
                                }
                            }

                            // The pause gives the ended processes time to exit before the port is
                            // opened again.
                            Thread.Sleep(1000);
                            InitConfig();
                        }
                    }
                    else
                    {
                        // With at most one match, the user is asked to check the port settings and
                        // restart, and each listed process, which can include this one, is then
                        // ended.
                        MessageBox.Show("Не удалось подключиться по указанному в настройках порту к ККМ." + Environment.NewLine + "Проверьте настройки и запустите снова приложение!");
                        foreach (Process process in processes)
                        {
                            process.Kill();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Сбой при инициализации работы с ATOL драйвером!");
            }
        }


        /// <summary>
        /// Получение информации о настройках ФР
        /// </summary>
        public  void GetSettings()
        {
            // Reads identity and version data from the open device and logs it. The serial number,
            // description and model number go into Atol10XConfig, and the serial number also goes
            // into IFiscalPrinter.frSn; FFDVersion and ModelKKM are set on this object. Each block
            // sets the data type (and the unit type where needed), calls queryData or fnQueryData
            // and reads its outputs only afterwards. Return codes are not checked here.
            Log.Information("Текущие настройки ККМ:");
            Log.Information(fptr.getSettings());
            // The status query supplies serial number, model number and model name in a single
            // call.
            fptr.setParam(Fptr.LIBFPTR_PARAM_DATA_TYPE, Fptr.LIBFPTR_DT_STATUS);
            fptr.queryData();
            var serialNumber = fptr.getParamString(Fptr.LIBFPTR_PARAM_SERIAL_NUMBER);
            Atol10XConfig.SerialNumber = serialNumber;
            // frSn is static on the base class, so the serial number becomes visible outside this
            // instance.
            IFiscalPrinter.frSn = serialNumber;

            var modelNum = fptr.getParamInt(Fptr.LIBFPTR_PARAM_MODEL);
            var modelName = fptr.getParamString(Fptr.LIBFPTR_PARAM_MODEL_NAME);
            var info = $@"Номер модели: {modelNum}  {modelName} S/N: {serialNumber}";
            Log.Information(info);
            Atol10XConfig.DeviceDescription = info;
            // The model number arrives as an unsigned value and is stored as int in the
            // configuration.
            Atol10XConfig.DeviceModelNum = (int)modelNum;

            //Получение версии ФФД
            fptr.setParam(Fptr.LIBFPTR_PARAM_FN_DATA_TYPE, Fptr.LIBFPTR_FNDT_FFD_VERSIONS);
            fptr.fnQueryData();
            // Read after the fiscal storage query for FFD versions, under the numeric id its
            // trailing comment names. FFDVersion keeps the raw number that the receipt methods
            // compare with 120.
            FFDVersion = fptr.getParamInt(65629); //версия ФФД
            Log.Information("Версия ФФД: {X}", FFDVersion);

            // The data type is given as a bare number here; the value read back is logged as the
            // firmware version.
            fptr.setParam(Fptr.LIBFPTR_PARAM_DATA_TYPE, 17);
            fptr.queryData();
            string unitVersion = fptr.getParamString(Fptr.LIBFPTR_PARAM_UNIT_VERSION);
            Log.Information("Версия прошивки: " + unitVersion);

            fptr.setParam(Fptr.LIBFPTR_PARAM_DATA_TYPE, Fptr.LIBFPTR_DT_UNIT_VERSION);
            // Unit types 3 and 4 select which component's version the same query returns, as the
            // trailing comments name them; the data type is set again before each queryData.
            fptr.setParam(Fptr.LIBFPTR_PARAM_UNIT_TYPE, 3); //блок управления
            fptr.queryData();
            unitVersion = fptr.getParamString(Fptr.LIBFPTR_PARAM_UNIT_VERSION);
            Log.Information("Версия блока управления: " + unitVersion);

            fptr.setParam(Fptr.LIBFPTR_PARAM_DATA_TYPE, Fptr.LIBFPTR_DT_UNIT_VERSION);
            fptr.setParam(Fptr.LIBFPTR_PARAM_UNIT_TYPE, 4); //загрузчик
            fptr.queryData();
            unitVersion = fptr.getParamString(Fptr.LIBFPTR_PARAM_UNIT_VERSION);
            Log.Information("Версия загрузчика: " + unitVersion);

            // version() reports the version of the driver library itself, not of the device.
            Log.Information("Версия установленного ДТО: " + fptr.version());

            // Example: model name "X" and serial "123" give "X S/N: 123".
            ModelKKM = modelName + " S/N: " + serialNumber;
        }


        /// <summary>
        /// Decides whether the device may run the operation in receipt and writes the verdict into
        /// receipt.JobResult. It returns false at once when the connection is closed or the device
        /// reports blocking through the parameter its comment names, otherwise it reads shift
        /// state, paper, cover and open receipt type from one status query and logs them in
        /// readable form.
        /// </summary>
        public override bool IsReady(ref Receipt receipt, bool fLogInfo = false)
        {
            if (!fptr.isOpened())
            {
                receipt.JobResult = "ККМ не подключена!";
                Log.Error("ККМ не подключена!");
                return false;
            }

            // All values read below come from this single status query, so they describe the same
            // moment.
            fptr.setParam(Fptr.LIBFPTR_PARAM_DATA_TYPE, Fptr.LIBFPTR_DT_STATUS);
            fptr.queryData();

            var shiftState = fptr.getParamInt(Fptr.LIBFPTR_PARAM_SHIFT_STATE);     //возможные состояния:LIBFPTR_SS_CLOSED;LIBFPTR_SS_OPENED;LIBFPTR_SS_EXPIRED
            var isPaperPresent = fptr.getParamBool(Fptr.LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT);
            var isCoverOpened = fptr.getParamBool(Fptr.LIBFPTR_PARAM_COVER_OPENED);
            var errBlocked = fptr.getParamBool(65708); //ККТ заблокирована из-за ошибок

            // Blocking is checked before the readable status is built, so a blocked device returns
            // without the status log.
            if (errBlocked)
            {
                Log.Error("ККТ заблокирована из-за ошибок");
                receipt.JobResult = "ККТ заблокирована из-за ошибок";
                return false;
            }

            var receiptType = fptr.getParamInt(Fptr.LIBFPTR_PARAM_RECEIPT_TYPE);

            // A shift state other than the three handled leaves the text empty; the receipt type
            // text below behaves the same way.
            var shiftState_str = "";
            if (shiftState == Fptr.LIBFPTR_SS_CLOSED)
            {
                shiftState_str = "закрыта";
            }

            if (shiftState == Fptr.LIBFPTR_SS_OPENED)
            {
                shiftState_str = "открыта";
            }

            if (shiftState == Fptr.LIBFPTR_SS_EXPIRED)
            {
                shiftState_str = "истекла";
            }

            var isPaperPresent_str = isPaperPresent ? "есть" : "закончилась";
            var isCoverOpened_str = isCoverOpened ? "открыта" : "закрыта";
            var receiptType_str = "";
            if (receiptType == Fptr.LIBFPTR_RT_CLOSED)
            {
                receiptType_str = "закрыт";
            }

            if (receiptType == Fptr.LIBFPTR_RT_SELL)
            {
                receiptType_str = "открыт чек прихода";
            }

            if (receiptType == Fptr.LIBFPTR_RT_SELL_RETURN)
            {
                receiptType_str = "открыт чек возврата прихода";
            }

            if (receiptType == Fptr.LIBFPTR_RT_SELL_CORRECTION)
            {
                receiptType_str = "открыт чек коррекции прихода";
            }

            if (receiptType == Fptr.LIBFPTR_RT_BUY)
            {
                receiptType_str = "открыт чек расхода";
            }

            if (receiptType == Fptr.LIBFPTR_RT_BUY_RETURN)
            {
                receiptType_str = "открыт чек возврата расхода";
            }

            if (receiptType == Fptr.LIBFPTR_RT_BUY_CORRECTION)
            {
                receiptType_str = "открыт чек коррекции расхода";
            }

            var info = Environment.NewLine + "               Сессия: " + shiftState_str + "." + Environment.NewLine + "                Чековая лента: " + isPaperPresent_str + "." + Environment.NewLine + "                Крышка: " + isCoverOpened_str +
                       "." + Environment.NewLine + "                Состояние чека: " + receiptType_str + ".";
            Log.Information(info);

            // The expression is true when the receipt is electronic, paper is present, or no
            // receipt is open. Example: no paper with no open receipt for a paper receipt still
            // gives true.
            var bReady = (!isPaperPresent && receiptType == Fptr.LIBFPTR_RT_CLOSED) || (receipt.IsEReceipt || isPaperPresent || ((!isPaperPresent) && receiptType == Fptr.LIBFPTR_RT_CLOSED));

            // The value is then narrowed: the cover must be closed and no receipt may be open,
            // whatever the paper state. Example: paper present but a sell receipt still open gives
            // false.
            if (bReady && isCoverOpened == false && receiptType == Fptr.LIBFPTR_RT_CLOSED)
            {
                if (!isPaperPresent && receiptType == Fptr.LIBFPTR_RT_CLOSED)
                {
                    Log.Debug("Чековая лента закончилась, но чек прошел - засчитываем Платеж!");
                }
                bReady = true;
            }
            else
            {
                bReady = false;
            }

            // A Z report needs only this basic readiness. Returning here skips the expiry check
            // and leaves receipt.JobResult as it was, because the status text below is not
            // written.
            if (bReady && receipt.OperationCode == FpCmdCode.fpcsZReport)
            {
                return true;
            }

            // Shift close is exempt from the expiry check as well, since the status text below
            // asks for the shift to be closed and closing must stay possible; every other
            // operation is refused on an expired shift.
            var checkExpiry = receipt.OperationCode != FpCmdCode.fpcsZReport && !(receipt.OperationCode == FpCmdCode.fpcsShiftClose);

            if (bReady && shiftState == Fptr.LIBFPTR_SS_EXPIRED && checkExpiry)
            {
                bReady = false;
            }

            var status = (bReady)
             ? "ККТ готова к работе"
             : "ККТ не готова к работе! Сессия: " + shiftState_str + ",Чековая лента: " + isPaperPresent_str + ",Крышка: " + isCoverOpened_str + ",Состояние чека: " + receiptType_str + ".";


            // The expiry hint is appended whenever the shift has expired, including when bReady is
            // true, for example for a shift close.
            if (shiftState == Fptr.LIBFPTR_SS_EXPIRED)
            {
                status += " Закончились 24 часа, необходимо выполнить закрытие смены!";
            }

            Log.Information(status);
            // The final text, ready or not, is what PrintReceipt and GetDeviceInfo later show as
            // the reason.
            receipt.JobResult = status;

            return bReady;
        }

        /// <summary>
        /// Проверка закрытия документа и попытка напечатать недостающие данные
        /// (Если последний документ не закрыт, то в нем может быть не напечатанные данные)
        /// </summary>
        /// <param name="aError">Выходное сообщение об ошибке</param>
        /// <param name="checkDocClosed">Флаг проверки закрытия или нет копии чека в буфере ККТ().</param>
        public bool CheckDocumentClosed(ref string aError, bool checkDocClosed = false)
        {
            // Checks the last document after a report or receipt. It returns false when its state
            // cannot be read, when checkDocClosed is set and a document is still open (that
            // document is then cancelled), or when finishing an interrupted printout fails; aError
            // then holds the driver's text. All callers in this class pass only aError, so the
            // cancel step does not run from them.
            var fSuccess = true;

            // A driver that cannot report document status ends the check with a failure.
            while (fptr.checkDocumentClosed() < 0)
            {
                aError = fptr.errorDescription();
                //ошибка получения статуса документа
                Log.Error(aError);
                fSuccess = false;
                return fSuccess;//статус закрытия документа не получен
            }

            // кассовый документ открыт??? - выполняем отмену документа
            if (checkDocClosed == true && !fptr.getParamBool(Fptr.LIBFPTR_PARAM_DOCUMENT_CLOSED))
            {
                // The cancel is attempted, but the method returns false in both outcomes, so an
                // open document always counts as a failure; aError is set only when the cancel
                // itself fails.
                if (fptr.cancelReceipt() != (int)errGaltedor.OK)
                {
                    aError = $@"Не удалось отменить чек! Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                    Log.Error(aError);
                }
                // Returning here skips the reprint step below.
                return false;
            }

            // нет кассового документа (кассовый документ закрыт), но есть данные на допечатку
            // идет допечатка информации - повтор печати
            if (!fptr.getParamBool(65709)) //документ напечатан
            {
                // A failed reprint is not retried: the error is returned for the user to repeat.
                while (fptr.continuePrint() < 0)
                {
                    // Если не удалось допечатать до конца, значит что-то со связью с ККМ,
                    // можно посылать сообщение об ошибке, но не пытаться ничего допечатать
                    fSuccess = false;
                    aError = $"Не удалось напечатать документ! Код ошибки:  {fptr.errorCode()} Описание: {fptr.errorDescription()} Устраните неполадку и повторите.";
                    Log.Error(aError);
                    break;//допечатка не удалась
                }
            }
            // True when the document was printed completely or the reprint went through.
            return fSuccess;
        }


        //---------------------------------------------------------

        //Тестовый метод отладки
        public void Milk_Debug()
        {
            // Manual test on the connected device: checks the marking server, validates one fixed
            // marking code with a 40-second limit, lets the user accept or decline it in a dialog,
            // then registers a real one-item sell receipt that carries the code and the validation
            // result.
            CheckMarkingServerReady();
            // (char)0x1D is the ASCII group separator that splits the fields of the code.
            string fiscalCode = "014494550435306821QXYXSALGLMYQQ" + (char)0x1D + "91EE06" + (char)0x1D + "92YWCXbmK6SN8vvwoxZFk7WAY8WoJNMGGr6Cgtiuja04c=";
            uint markingMode = 0x02;

            this.fptr.clearMarkingCodeValidationResult();  //Сброс результатов предыдущих проверок перед началом новой операции.

            // These parameters describe the code to validate, each under the numeric id its
            // trailing comment names; the receipt item below sets the same ids again.
            this.fptr.setParam(65826, 256);  //тип кода маркировки
            this.fptr.setParam(65760, fiscalCode);  //код маркировки
            this.fptr.setParam(65846, markingMode);  //планируемый статус товара
            this.fptr.setParam(Fptr.LIBFPTR_PARAM_QUANTITY, 1.0);
            this.fptr.setParam(65851, 0);  //мера количества
            this.fptr.setParam(65852, 0);  //режим обработки кода маркировки
            this.fptr.setParam(65853, "1/2"); //дробное количество
            // Starts the check; its result is collected by the polling loop below.
            this.fptr.beginMarkingCodeValidation();

            // The loop polls every 500 ms; after 40 s it cancels the check and leaves, and the
            // reads after the loop still run.
            var timeLimit = TimeSpan.FromSeconds(40.0);
            var startTime = DateTime.Now;

            Log.Debug("Дожидаемся окончания проверки и запоминаем результат");
            StringBuilder sb = new StringBuilder();
            //Дожидаемся окончания проверки и запоминаем результат
            while (true)
            {
                this.fptr.getMarkingCodeValidationStatus();

                // The status is refreshed before the time test, so a check that completes after
                // the limit has passed is still cancelled.
                if (DateTime.Now - startTime >= timeLimit)
                {
                    this.fptr.cancelMarkingCodeValidation();
                    Log.Debug("Не дожидались окончания проверки выполняем отмену проверки!");
                    break;
                }

                // Until the completion flag is set, the loop sleeps and polls again.
                if (this.fptr.getParamBool(65850) != true) //проверка завершена
                {
                    System.Threading.Thread.Sleep(500);
                    continue;
                }

                // The remaining reads only fill the log and the dialog text; nothing here decides
                // acceptance.
                var fiscalCodeValidationResult = this.fptr.getParamInt(65886);
                Log.Debug("Результат проверки сведений о товаре(тег 2106): {X}", fiscalCodeValidationResult);
                sb.Append($"Результат проверки сведений о товаре(тег 2106): {fiscalCodeValidationResult}");
                var boolIsSentToServer = this.fptr.getParamBool(65878);
                Log.Debug("КМ (код маркировки) был отправлен на сервер: {X}", boolIsSentToServer);
                sb.AppendLine($"КМ (код маркировки) был отправлен на сервер: {boolIsSentToServer}");
                var onlineValidationError = this.fptr.getParamInt(65849);
                Log.Debug("Ошибка онлайн проверки: {X}", onlineValidationError);
                sb.AppendLine($"Ошибка онлайн проверки: {onlineValidationError}");
                var onlineValidationErrorDescr = this.fptr.getParamString(65887);
                Log.Debug("Описание ошибки онлайн проверки: {X}", onlineValidationErrorDescr);
                Log.Debug(Environment.NewLine);
                sb.AppendLine("Описание ошибки онлайн проверки: " + onlineValidationErrorDescr);
                var itemInfoCheckResult = this.fptr.getParamInt(2109);
                Log.Debug("Сведения о статусе товара (тег 2109): {X}", itemInfoCheckResult);
                sb.AppendLine($"Сведения о статусе товара (тег 2109): {itemInfoCheckResult}");
                var processingResultCode = this.fptr.getParamInt(2005);
                Log.Debug("Результаты обработки запроса (тег 2005): {X}", processingResultCode);
                sb.AppendLine($"Результаты обработки запроса (тег 2005): {processingResultCode}");
                var processingCode = this.fptr.getParamInt(2105);
                Log.Debug("Код обработки запроса (тег 2105): {X}", processingCode);
                sb.AppendLine($"Код обработки запроса (тег 2105): {processingCode}");
                break;
            }

            // Read again outside the loop so it has a value after a timeout too; it is passed back
            // as the validation result on the receipt item.
            uint InternalCheck = this.fptr.getParamInt(65886);
            Log.Debug("МОЖЕТ ОН ТУТ И НЕ НУЖЕН, НО ПОКА ТАК. Получен Код проверки КТ: {X} (Успешный = 15)", InternalCheck);

            // Only Yes accepts the code; No and Cancel both decline it.
            if (MessageBox.Show(sb.ToString(), "Результат проверки КМ", MessageBoxButtons.YesNoCancel) == DialogResult.Yes)
            {
                this.fptr.acceptMarkingCode();
            }
            else
            {
                this.fptr.declineMarkingCode();
            }

            //Назначаем тип 1 Приход
            fptr.setParam(Fptr.LIBFPTR_PARAM_RECEIPT_TYPE, Fptr.LIBFPTR_RT_SELL);
            // The receipt follows the driver's order: open, register the item, total, pay, close.
            fptr.openReceipt();    //Открываем фискальный документ
            fptr.setParam(Fptr.LIBFPTR_PARAM_COMMODITY_NAME, "Молоко");
            fptr.setParam(Fptr.LIBFPTR_PARAM_PRICE, 80);
            fptr.setParam(Fptr.LIBFPTR_PARAM_QUANTITY, 1.0);
            fptr.setParam(65851, 0);
            fptr.setParam(65853, "1/2");
            fptr.setParam(Fptr.LIBFPTR_PARAM_TAX_TYPE, Fptr.LIBFPTR_TAX_VAT10);
            // Parameters 1212 and 1214 are set on the item as numbers; 33 is the id that the FFD
            // 1.2 payment object table in this class maps to commodityWithMarking.
            fptr.setParam(1212, 33);
            fptr.setParam(1214, 4);
            fptr.setParam(65760, fiscalCode);
            fptr.setParam(65846, markingMode);
            fptr.setParam(65886, InternalCheck);
            fptr.setParam(65852, 0);
            fptr.registration();
            fptr.setParam(Fptr.LIBFPTR_PARAM_SUM, 120);
            fptr.receiptTotal();
            fptr.setParam(Fptr.LIBFPTR_PARAM_PAYMENT_TYPE, Fptr.LIBFPTR_PT_CASH);
            fptr.setParam(Fptr.LIBFPTR_PARAM_PAYMENT_SUM, 1000);
            fptr.payment();
            fptr.closeReceipt();
        }

        /// <summary>
        /// Reached through EasyTest("MarkingCode"); it runs Kefir_Debug, which registers a real
        /// receipt.
        /// </summary>
        public void MarkingCode_Debug()
        {
            Kefir_Debug();
        }

        //Метод проверки готовности сервера ИСм к проверке и возвращение подробного статуса
        public void CheckMarkingServerReady()
        {
            // Starts a connection check to the marking server, polls its status every 50 ms for at
            // most 10 s, then logs the error code, its description and the server response time.
            // It returns nothing and changes no state of this object; a timeout only changes which
            // message is logged.
            Log.Debug(Environment.NewLine);
            Log.Debug("Начать проверку связи с сервером ИСМ");
            // The ping only starts the check; its outcome is read through getMarkingServerStatus
            // in the loop.
            this.fptr.pingMarkingServer();
            System.Threading.Thread.Sleep(50);
            var timeLimit = TimeSpan.FromSeconds(10.0);
            var startTime = DateTime.Now;
            var timedOut = false;
            do
            {
                this.fptr.getMarkingServerStatus();
                System.Threading.Thread.Sleep(50);

                if (DateTime.Now - startTime >= timeLimit)
                {
                    Log.Debug("Не дожидались окончания проверки!");
                    timedOut = true;
                    break;
                }
            } while (fptr.getParamBool(65859) != true); //сервер готов
            // timedOut tells the two exits apart: the readiness flag ending the loop or the time
            // limit.
            if (!timedOut)
            {
                Log.Debug("Проверка завершена!");
            }
            // These values are read and logged in both cases, finished or timed out.
            var validationError = fptr.getParamInt(65861);
            Log.Debug($"Ошибка проверки: {validationError}");
            var validationErrorDescription = fptr.getParamString(65862);
            Log.Debug($"Описание ошибки: {validationErrorDescription}");
            var serverResultTime = fptr.getParamInt(65860);
            Log.Debug($"Время ожидания ответа от сервера, мс: {serverResultTime}");
            Log.Debug(Environment.NewLine);
        }

        /// <summary>
        /// Проверка готовности ККТ к проверке кода маркировки (смена открыта, чек закрыт)
        /// </summary>
        public bool ReadyForValidateMarkingCode(ref string description)
        {
            // Two queries decide readiness: first the shift state, then the type of any open
            // receipt. A closed or expired shift, or an open receipt, gives false with the reason
            // in description and a warning in the log; an open shift with no open receipt gives
            // true and leaves description untouched.
            bool fReady = true;
            try
            {
                StringBuilder sb = new StringBuilder();
                fptr.setParam(Fptr.LIBFPTR_PARAM_DATA_TYPE, 14);
                fptr.queryData();
                // Only closed and expired are handled; an open shift and any other state value
                // pass on to the receipt check.
                switch (fptr.getParamInt(Fptr.LIBFPTR_PARAM_SHIFT_STATE))
                {
                    case Fptr.LIBFPTR_SS_CLOSED:
                        fReady = false;
                        sb.Append("Смена закрыта.");
                        break;
                    case Fptr.LIBFPTR_SS_EXPIRED:
                        sb.Append(" Смена истекла (продолжительность смены больше 24 часов).");
                        fReady = false;
                        break;
                }

                // The reason text gathered in sb is prefixed with a common explanation before it
                // is returned.
                if (!fReady)
                {
                    var info = $"Дальнейшая проверка кода маркировки невозможна, так как: {sb}";
                    description = info;
                    Log.Warning(info);
                    return fReady;
                }

                fptr.setParam(Fptr.LIBFPTR_PARAM_DATA_TYPE, 15);
                fptr.queryData();
                // Any receipt type other than closed blocks the check.
                if (fptr.getParamInt(Fptr.LIBFPTR_PARAM_RECEIPT_TYPE) != Fptr.LIBFPTR_RT_CLOSED)
                {
                    description = "Дальнейшая проверка кода маркировки невозможна, так как чек должен быть закрыт!";
                    Log.Warning(description);
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при проверки готовности ККТ к проверке кода маркировки.");
            }
            return fReady;
        }

        /// <summary>
        /// Проверка кода маркировки через json-задание
        /// </summary>
        public List<ValidateMarksResp> ValidateMarkingCodeByJson(string code, ref int mkCodeResult, ref string description)
        {
            // Validates a marking code through a JSON job instead of the parameter API. The reply,
            // read from the same JSON parameter, is deserialized into the returned list; for each
            // entry the five check flags are packed into a tag 2106 number returned through
            // mkCodeResult, with Tag2106Result's text in description. An empty list comes back
            // when ReadyForValidateMarkingCode refuses or deserialization throws.
            List<ValidateMarksResp> result = new List<ValidateMarksResp>();
            StringBuilder sb = new StringBuilder();
            try
            {
                // When the device is not ready, description already holds the reason set by
                // ReadyForValidateMarkingCode.
                if (!ReadyForValidateMarkingCode(ref description))
                {
                    return result;
                }

                // Encoding.ASCII turns every character above 127 into '?', so only plain ASCII
                // codes reach the device unchanged.
                string imc = Convert.ToBase64String(Encoding.ASCII.GetBytes(code));
                // The job holds a KmParams list with one entry whose imc is the Base64 code;
                // indented formatting serves only the log.
                string strJson = JsonConvert.SerializeObject(new ValidateMarks() { KmParams = new List<KmParam>() { new KmParam() { imc = imc } } }, Formatting.Indented);
                Log.Debug("Задание на проверку кода маркировки:");
                Log.Debug(strJson);

                fptr.setParam(Fptr.LIBFPTR_PARAM_JSON_DATA, strJson);
                // A failed job is only logged; the reply is still read and deserialized below.
                if (fptr.processJson() < 0)
                {
                    string msg = $@"Не удалось выполнить json-задание: {this.fptr.errorCode()} {this.fptr.errorDescription()}";
                    Log.Error(msg);
                }

                // If the reply is not a JSON array of entries, this throws and the method returns
                // the empty list created at the start.
                result = JsonConvert.DeserializeObject<List<ValidateMarksResp>>(fptr.getParamString(Fptr.LIBFPTR_PARAM_JSON_DATA));
                for (int k = 0; k < result.Count; k++)
                {
                    bool sentImcRequest = result[k].sentImcRequest;
                    sb.Append(sentImcRequest ? "Запрос о проверке КМ был отправлен." : "Запрос о проверке КМ НЕ был отправлен.");
                    bool imcCheckFlag = result[k].onlineValidation.itemInfoCheckResult.imcCheckFlag;
                    sb.AppendLine(imcCheckFlag ? "     Код маркировки не был проверен ФН и (или) ОИСМ." : "     Код маркировки проверен ФН и (или) ОИСМ.");
                    bool imcCheckResult = result[k].onlineValidation.itemInfoCheckResult.imcCheckResult;
                    bool imcStatusInfo = result[k].onlineValidation.itemInfoCheckResult.imcStatusInfo;
                    bool imcEstimatedStatusCorrect = result[k].onlineValidation.itemInfoCheckResult.imcEstimatedStatusCorrect;
                    bool ecrStandAloneFlag = result[k].onlineValidation.itemInfoCheckResult.ecrStandAloneFlag;

                    // Bit i of the array becomes bit i of tag2106[0]: imcCheckFlag is bit 0,
                    // imcCheckResult bit 1, imcStatusInfo bit 2, imcEstimatedStatusCorrect bit 3,
                    // ecrStandAloneFlag bit 4. Example: only the first two flags true gives 1 + 2
                    // = 3; all five true give 31.
                    BitArray bits = new BitArray(8);
                    bits.Set(0, imcCheckFlag);
                    bits.Set(1, imcCheckResult);
                    bits.Set(2, imcStatusInfo);
                    bits.Set(3, imcEstimatedStatusCorrect);
                    bits.Set(4, ecrStandAloneFlag);
                    int[] tag2106 = new int[1];
                    bits.CopyTo(tag2106, 0);
                    // With several entries every pass overwrites mkCodeResult and description, so
                    // the caller receives the values of the last entry.
                    mkCodeResult = tag2106[0];
                    description = Tag2106Result(mkCodeResult);
                    Log.Debug("Результат проверки КМ: {C} {X}", mkCodeResult, description);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при проверке кода маркировки через json-задание.");
            }
            return result;
        }

        /// <summary>
        /// Упрощенная проверка кода маркировки (без ограничения по времени)
        /// </summary>
        public uint ValidateMarkingCodeByParamShort(string code, ref string description, bool needClearBuffer = true)
        {
            // Parameter-API validation that waits for the result without a time limit. 0xFFFF
            // (65535) marks "no result" and stays the return value when an exception interrupts
            // the sequence. With needClearBuffer the results stored in the device are cleared
            // before the check and again in finally; pass false to keep them. After a completed
            // check description holds Tag2106Result's text for the returned value.
            uint result = 0xFFFF;
            StringBuilder sb = new StringBuilder();
            try
            {
                // A failed clear only produces a warning; the check still runs.
                if (needClearBuffer && fptr.clearMarkingCodeValidationResult() != 0)
                {
                    description = $"Ошибка при очистке буфера проверенных кодов: {fptr.errorCode()} {fptr.errorDescription()}";
                    Log.Warning(description);
                }

                // The same literal inputs are used in ValidateMarkingCodeByParam.
                uint markingMode = 0x02;
                fptr.setParam(65826, 256);
                fptr.setParam(65760, code);
                fptr.setParam(65846, markingMode);
                fptr.setParam(Fptr.LIBFPTR_PARAM_QUANTITY, 1.0);
                fptr.setParam(65851, 0);
                fptr.setParam(65852, 0);
                fptr.beginMarkingCodeValidation();

                // Polls without a pause until the driver reports the check finished.
                do
                {
                    fptr.getMarkingCodeValidationStatus();
                } while (!fptr.getParamBool(65850));

                // The tag 2106 value is read from the parameter id used for it throughout this
                // class.
                result = fptr.getParamInt(65886);
                sb.Append(Tag2106Result((int)result));
                // The code is accepted once a result exists, whatever that result says.
                fptr.acceptMarkingCode();
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при проверке кода маркировки: {X}", code);
            }
            finally
            {
                // Runs on every path, so with needClearBuffer no validation results remain in the
                // device afterwards.
                if (needClearBuffer && fptr.clearMarkingCodeValidationResult() != 0)
                {
                    Log.Warning("Ошибка при очистке буфера проверенных кодов: {D} {S}", fptr.errorCode(), fptr.errorDescription());
                }
            }
            description = sb.ToString();
            return result;
        }

        /// <summary>
        /// Проверка кода маркировки с ожиданием результата (таймаут из конфигурации)
        /// </summary>
        public uint ValidateMarkingCodeByParam(string code, ref string description, bool needClearBuffer = true)
        {
            // Main validation path, used by MarkingCodePreValidate and MarkingCodeProcessing. It
            // refuses unless the shift is open, clears stored results if asked, starts the check,
            // polls every 500 ms for up to MarkingCodeValidationTimeOut seconds and reads the tag
            // 2106 value. The return is that value, or 0xFFFF when the shift was not open, the
            // time ran out or an exception occurred; callers treat 0xFFFF as failure.
            uint result = 0xFFFF;

            fptr.setParam(Fptr.LIBFPTR_PARAM_DATA_TYPE, Fptr.LIBFPTR_DT_STATUS);
            fptr.queryData();
            // Any shift state other than open, including expired, stops here; the reason also goes
            // to the shared status region.
            if (fptr.getParamInt(Fptr.LIBFPTR_PARAM_SHIFT_STATE) != Fptr.LIBFPTR_SS_OPENED)
            {
                description = "ВНИМАНИЕ! Для проверки кода маркировки необходимо открыть смену!";
                Log.Warning(description);
                StatusInfo(description);
                return result;
            }

            StringBuilder sb = new StringBuilder();
            try
            {
                // A failed clear is only a warning and the check proceeds.
                if (needClearBuffer && fptr.clearMarkingCodeValidationResult() != 0)
                {
                    description = $"Ошибка при очистке буфера проверенных кодов: {fptr.errorCode()} {fptr.errorDescription()}";
                    Log.Warning(description);
                }

                uint markingMode = 0x02;
                // The Base64 form is only logged; the device receives the code as plain text.
                string base64Code = Convert.ToBase64String(Encoding.ASCII.GetBytes(code));
                Log.Debug("Проверяем код маркировки: {X} В кодировке Base64: {B}", code, base64Code);

                fptr.setParam(65826, 256);
                fptr.setParam(65760, code);
                fptr.setParam(65846, markingMode);
                fptr.setParam(Fptr.LIBFPTR_PARAM_QUANTITY, 1.0);
                fptr.setParam(65851, 0);
                fptr.setParam(65852, 0);
                fptr.beginMarkingCodeValidation();

                // A timeout of 0 ends the first loop pass with a cancel, because at least 300 ms
                // have passed by then.
                var timeLimit = TimeSpan.FromSeconds(Atol10XConfig.MarkingCodeValidationTimeOut);
                var startTime = DateTime.Now;
                Log.Debug("Дожидаемся окончания проверки и запоминаем результат ({Sek} сек.) Флаг очистки таблицы проверенных КМ в ФН: {Flag}", Atol10XConfig.MarkingCodeValidationTimeOut, needClearBuffer);
                // The first status request comes 300 ms after the check started.
                Thread.Sleep(300);

                while (true)
                {
                    // The status is refreshed before the time test, so a check that finishes after
                    // the limit is still cancelled.
                    fptr.getMarkingCodeValidationStatus();

                    if (DateTime.Now - startTime >= timeLimit)
                    {
                        // The cancel result appears only in the logged text; 0 means success, as
                        // the message itself says.
                        int cancelResult = fptr.cancelMarkingCodeValidation();
                        description = $"Не дожидались окончания проверки, выполняем отмену проверки! Результат попытки прервать проверку КМ: {cancelResult} 0 - успешно.";
                        Log.Debug(description);
                        break;
                    }

                    // Until the completion flag is set the loop sleeps 500 ms and tries again;
                    // with a 10 s limit that is roughly twenty status requests.
                    if (!fptr.getParamBool(65850))
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    // The reads after this one only feed the log and the text in sb; the method
                    // returns this value.
                    result = fptr.getParamInt(65886);
                    Log.Debug("Результат проверки сведений о товаре(тег 2106): {X}", result);
                    sb.Append($"Результат проверки сведений о товаре(тег 2106): {result}");
                    var boolIsSentToServer = fptr.getParamBool(65878);
                    Log.Debug("КМ (код маркировки) был отправлен на сервер: {X}", boolIsSentToServer);
                    sb.AppendLine($"КМ (код маркировки) был отправлен на сервер: {boolIsSentToServer}");
                    var onlineValidationError = fptr.getParamInt(65849);
                    Log.Debug("Ошибка онлайн проверки: {X}", onlineValidationError);
                    sb.AppendLine($"Ошибка онлайн проверки: {onlineValidationError}");
                    var onlineValidationErrorDescr = fptr.getParamString(65887);
                    Log.Debug("Описание ошибки онлайн проверки: {X}", onlineValidationErrorDescr);
                    Log.Debug(Environment.NewLine);
                    sb.AppendLine("Описание ошибки онлайн проверки: " + onlineValidationErrorDescr);
                    var itemInfoCheckResult = fptr.getParamInt(2109);
                    Log.Debug("Сведения о статусе товара (тег 2109): {X}", itemInfoCheckResult);
                    sb.AppendLine($"Сведения о статусе товара (тег 2109): {itemInfoCheckResult}");
                    var processingResultCode = fptr.getParamInt(2005);
                    Log.Debug("Результаты обработки запроса (тег 2005): {X}", processingResultCode);
                    sb.AppendLine($"Результаты обработки запроса (тег 2005): {processingResultCode}");
                    var processingCode = fptr.getParamInt(2105);
                    Log.Debug("Код обработки запроса (тег 2105): {X}", processingCode);
                    sb.AppendLine($"Код обработки запроса (тег 2105): {processingCode}");
                    break;
                }

                description = Tag2106Result((int)result);
                fptr.acceptMarkingCode();
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при проверке кода маркировки: {X}", code);
            }
            finally
            {
                // Runs after success, timeout and exception alike. MarkingCodePreValidate and
                // MarkingCodeProcessing pass the ClearMarkingCodeValidationResult setting as
                // needClearBuffer.
                if (needClearBuffer && fptr.clearMarkingCodeValidationResult() != 0)
                {
                    Log.Warning("Ошибка при очистке буфера проверенных кодов: {D} {S}", fptr.errorCode(), fptr.errorDescription());
                }
            }
            description = sb.ToString();
            return result;
        }

        /// <summary>
        /// Определение ставки НДС по индексу из конфигурации
        /// </summary>
        public string GetNDSByIndxConfig(int indx)
        {
            // Turns a configured tax index into the driver's tax type name. Indexes 0 and 1 both
            // give vat0, -1 and 4 give none, and anything outside -1..12 gives an empty string
            // that callers use as the tax type as is. Example: 3 gives "vat20", 8 gives "vat105".
            // GaltedorFiscalProxy repeats this table inline, so changes must be made in both
            // places.
            string ndsTitle = "";
            Log.Debug("Выполняется определение НДС через GetNDSByIndxConfig");
            switch (indx)
            {
                case -1:
                    ndsTitle = "none";
                    break;
                case 0:
                    ndsTitle = "vat0";
                    break;
                case 1:
                    ndsTitle = "vat0";
                    break;
                case 2:
                    ndsTitle = "vat10";
                    break;
                case 3:
                    ndsTitle = "vat20";
                    break;
                case 4:
                    ndsTitle = "none";
                    break;
                case 5:
                    ndsTitle = "vat110";
                    break;
                case 6:
                    ndsTitle = "vat120";
                    break;
                case 7:
                    ndsTitle = "vat5";
                    break;
                case 8:
                    ndsTitle = "vat105";
                    break;
                case 9:
                    ndsTitle = "vat7";
                    break;
                case 10:
                    ndsTitle = "vat107";
                    break;
                case 11:
                    ndsTitle = "vat22";
                    break;
                case 12:
                    ndsTitle = "vat122";
                    break;
                default:
                    ndsTitle = "";
                    break;
            }
            Log.Debug("Используется дефолтный локальный НДС из *.config файла. Назначен: {Tax}", ndsTitle);
            return ndsTitle;
        }

        //Тестовый метод отладки
        public void Kefir_Debug()
        {
            // Manual test reached through EasyTest("MarkingCode"): validates one fixed code
            // without a time limit, accepts it, and registers a real one-item sell receipt
            // carrying the code and its result. Before closing the receipt it waits until the
            // driver reports all marking validations of the receipt ready.
            this.fptr.clearMarkingCodeValidationResult();
            // 0x1D again separates the fields of the fixed code.
            string fiscalCode = "010465998522302521jKM33GA=6*lWF" + (char)0x1D + "93dGVz";
            uint markingMode = 0x02;

            this.fptr.setParam(65826, 256);
            this.fptr.setParam(65760, fiscalCode);
            this.fptr.setParam(65846, markingMode);
            this.fptr.setParam(Fptr.LIBFPTR_PARAM_QUANTITY, 1.0);
            this.fptr.setParam(65851, 0);
            this.fptr.setParam(65852, 0);
            this.fptr.beginMarkingCodeValidation();

            // No pause and no time limit: the loop ends only when the completion flag is set.
            do
            {
                this.fptr.getMarkingCodeValidationStatus();
            } while (this.fptr.getParamBool(65850) != true);

            // The result is passed to the receipt item below under the same parameter id it was
            // read from.
            uint InternalCheck = this.fptr.getParamInt(65886);
            this.fptr.acceptMarkingCode();
            fptr.setParam(Fptr.LIBFPTR_PARAM_RECEIPT_TYPE, Fptr.LIBFPTR_RT_SELL);
            fptr.openReceipt();
            fptr.setParam(Fptr.LIBFPTR_PARAM_COMMODITY_NAME, "Вода");
            fptr.setParam(Fptr.LIBFPTR_PARAM_PRICE, 10);
            fptr.setParam(Fptr.LIBFPTR_PARAM_QUANTITY, 1.0);
            fptr.setParam(65851, 0);
            fptr.setParam(Fptr.LIBFPTR_PARAM_TAX_TYPE, Fptr.LIBFPTR_TAX_VAT10);
            fptr.setParam(1212, 33);
            fptr.setParam(1214, 4);
            //Считанный код маркировки
            fptr.setParam(65760, fiscalCode);
            //Планируемый статус товара
            fptr.setParam(65846, markingMode);
            //Результат проверки кода маркировки
            fptr.setParam(65886, InternalCheck);
            //Режим обработки кода маркировки
            fptr.setParam(65852, 0);
            // The item is registered with all parameters set since openReceipt, including the
            // marking data.
            fptr.registration();
            fptr.setParam(Fptr.LIBFPTR_PARAM_SUM, 10);
            fptr.receiptTotal();
            fptr.setParam(Fptr.LIBFPTR_PARAM_PAYMENT_TYPE, Fptr.LIBFPTR_PT_CASH);

            fptr.setParam(Fptr.LIBFPTR_PARAM_PAYMENT_SUM, 1000);
            fptr.payment();

            // closeReceipt runs only after checkMarkingCodeValidationsReady sets the same
            // completion flag id used while validating.
            do
            {
                fptr.checkMarkingCodeValidationsReady();
            } while (fptr.getParamBool(65850) != true);
            fptr.closeReceipt();
        }

        //Тестовый чек без ККМ
        public void Payment_Easy_Debug()
        {
            // Manual test that prints a minimal cash sell receipt with a fixed cashier, item and
            // tax type.
            fptr.setParam(1021, "Кассир Иванов И.");
            fptr.setParam(1203, "123456789047");

            // The cashier name and INN set just before are consumed by this login.
            fptr.operatorLogin();

            fptr.setParam(Fptr.LIBFPTR_PARAM_RECEIPT_TYPE, Fptr.LIBFPTR_RT_SELL);
            fptr.openReceipt();
            fptr.setParam(Fptr.LIBFPTR_PARAM_COMMODITY_NAME, "Пивас");
            fptr.setParam(Fptr.LIBFPTR_PARAM_PRICE, 100);
            fptr.setParam(Fptr.LIBFPTR_PARAM_QUANTITY, 1);
            fptr.setParam(Fptr.LIBFPTR_PARAM_TAX_TYPE, 1);
            fptr.registration();
            fptr.setParam(Fptr.LIBFPTR_PARAM_PAYMENT_TYPE, Fptr.LIBFPTR_PT_CASH);
            fptr.setParam(Fptr.LIBFPTR_PARAM_PAYMENT_SUM, (double)100);
            // Unlike the other test receipts, payment is made here before receiptTotal.
            fptr.payment();
            fptr.setParam(Fptr.LIBFPTR_PARAM_SUM, (double)100);
            fptr.receiptTotal();
            fptr.closeReceipt();
        }

        /// <summary>
        /// НОВЫЙ метод проверки маркировки для ФФД 1.2
        /// </summary>
        /// <param name="r">Объект Receipt</param>
        /// <returns></returns>
        public override bool MarkingCodePreValidate(ref Receipt r)
        {
            // Validates the marking code of the first item only. MarkingCodeType must be 1..8; a
            // text MarkingCode is normalised by SetGSInMarkingCode, and a non-empty MarkingCodeHex
            // replaces it after conversion to ASCII, so with neither set an empty code is sent.
            // The tag 2106 value goes to r.ResultCode and its text to r.JobResult, and true means
            // a result arrived (anything but 0xFFFF), whatever it says. An empty item list makes
            // FirstOrDefault return null; the exception is caught and false returned.
            bool fSuccess = false;
            try
            {
                var description = "";
                var mkCodeResult = 0;
                var markingType = (MarkingCodeType)r.Items.FirstOrDefault().MarkingCodeType;
                //Маркировка товара: поддерживаются типы с 1 по 8
                if (r.Items.FirstOrDefault().MarkingCodeType < 1 || r.Items.FirstOrDefault().MarkingCodeType > 8)
                {
                    // Type 0 and types above 8 both end here, so unmarked items are refused by
                    // this method.
                    r.JobResult = "Проверка кода маркировки реализована только для воды, молочной продукции, пива, безалькогольные напики, обувь, текстиль, духи и туалетная вода, косметика и бытовая химия!";
                    return false;
                }

                //если есть код маркировки - проверяем его
                string mkCode = r.Items.FirstOrDefault().MarkingCode;
                string code = "";

                // A code that fails the format check ends the method before the device is
                // contacted.
                if (!string.IsNullOrEmpty(mkCode))
                {
                    bool isOk;
                    code = IFiscalPrinter.SetGSInMarkingCode(mkCode, markingType, out isOk);
                    if (!isOk)
                    {
                        r.JobResult = "Ошибочный формат кода маркировки!";
                        return false;
                    }
                }

                // Checked after the text code, so the hex form wins when both are present.
                if (!string.IsNullOrEmpty(r.Items.FirstOrDefault().MarkingCodeHex))
                {
                    code = PMSTool.HexStringToASCIIString(r.Items.FirstOrDefault().MarkingCodeHex);
                }
                // The config flag decides whether stored results are cleared around this check.
                var validationResult = ValidateMarkingCodeByParam(code, ref description, Atol10XConfig.ClearMarkingCodeValidationResult);
                // The 0xFFFF marker converts to 65535 and is stored in ResultCode before the
                // failure test below.
                mkCodeResult = Convert.ToInt32(validationResult);
                description = Tag2106Result(mkCodeResult);
                r.ResultCode = mkCodeResult;
                r.JobResult = description;
                // Only the "no result" marker fails; any actual tag 2106 value counts as success.
                if (validationResult == 0xFFFF)
                {
                    return false;
                }
                fSuccess = true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при предварительной проверке КМ!");
            }
            return fSuccess;
        }


        /// <summary>
        /// Validates the code of every item in order, choosing the code the same way as
        /// MarkingCodePreValidate. It stops with false at the first badly formatted text code or
        /// the first item that gets no result; the results themselves are only logged. PaymentFn1_2
        /// and RefundFn1_2 call it with the items whose MarkingCodeType is above 0.
        /// </summary>
        public override bool MarkingCodeProcessing(List<ReceiptData> items)
        {
            bool fSuccess = false;
            try
            {
                var description = "";
                var mkCodeResult = 0;
                // Items are checked one by one, so earlier items are already validated when a
                // later one fails.
                foreach (var item in items)
                {
                    string mkCode = item.MarkingCode;
                    string code = "";
                    if (!string.IsNullOrEmpty(mkCode))
                    {
                        var markingType = (MarkingCodeType)item.MarkingCodeType;
                        bool isOk;
                        code = IFiscalPrinter.SetGSInMarkingCode(mkCode, markingType, out isOk);
                        if (!isOk)
                        {
                            Log.Debug("Ошибочный формат кода маркировки: {Q}", mkCode);
                            return false;
                        }
                    }

                    // The hex form replaces the text form when both are set.
                    if (!string.IsNullOrEmpty(item.MarkingCodeHex))
                    {
                        code = PMSTool.HexStringToASCIIString(item.MarkingCodeHex);
                    }
                    var validationResult = ValidateMarkingCodeByParam(code, ref description, Atol10XConfig.ClearMarkingCodeValidationResult);
                    mkCodeResult = Convert.ToInt32(validationResult);
                    Log.Debug("Результат проверки КМ: {C}", mkCodeResult);
                    // Returning here leaves the remaining items unchecked.
                    if (validationResult == 0xFFFF)
                    {
                        return false;
                    }
                }
                fSuccess = true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при предварительной проверке КМ!");
            }
            return fSuccess;
        }


        /// <summary>
        /// Печать чека
        /// </summary>
        /// <param name="receipt">Объект чека</param>
        /// <returns></returns>
        public override bool PrintReceipt(ref Receipt receipt)
        {
            // Entry point for one command: registers the cashier, checks readiness and dispatches
            // on receipt.OperationCode. A login failure is only logged. IsReady must pass unless
            // the command is the administrative cancel, which is allowed on a device that is not
            // ready, as it is whenever a receipt is open. Exceptions from the handlers become
            // JobResult text and a status message, and the method returns false.
            var fSuccess = false;
            var res = "";
            // Parameters 1021 and 1203 carry the cashier's name and INN; null or empty values are
            // not sent.
            if (receipt.CashierFio?.Length > 0)
            {
                fptr.setParam(1021, receipt.CashierFio);
            }
            if (receipt.CashierINN?.Length > 0)
            {
                fptr.setParam(1203, receipt.CashierINN);
            }

            // Only the log shows the login outcome; the command goes ahead either way.
            if (fptr.operatorLogin() < 0)
            {
                //ошибка регистрации кассира
                res = $@"Не удалось зарегистрировать кассира! Код ошибки: {fptr.errorCode()} Причина: {fptr.errorDescription()}";
                Log.Error(res);
            }
            else
            {
                res = $@"Кассир: {receipt.CashierFio} успешно зарегистрирован!";
                Log.Debug(res);
            }


            //Проверка статуса ККМ
            if (!IsReady(ref receipt) && receipt.OperationCode != FpCmdCode.fpcsAdminCancelCheck)
            {
                // IsReady has already written the reason into receipt.JobResult.
                return false;
            }

            Log.Information(Environment.NewLine);
            Log.Information(" * ================================================ *");
            try
            {
                // The cashier parameters are set again here, after IsReady has made its own status
                // query on the same handle.
                if (receipt.CashierFio?.Length > 0)
                {
                    fptr.setParam(1021, receipt.CashierFio);
                }
                if (receipt.CashierINN?.Length > 0)
                {
                    fptr.setParam(1203, receipt.CashierINN);
                }
                // Each branch first sends a status message naming the command, then leaves the
                // outcome in fSuccess.
                switch (receipt.OperationCode)
                {
                    case FpCmdCode.fpcsShiftOpen:       //Открыть смену
                        StatusInfo("Получена команда: Открыть смену!");
                        fSuccess = ShiftOpen(ref receipt);
                        break;
                    case FpCmdCode.fpcsShiftClose:      //Закрыть смену
                        StatusInfo("Получена команда: Закрыть смену!");
                        fSuccess = ShiftClose(ref receipt);
                        break;
                    case FpCmdCode.fpcsXReport:         //X - отчет
                        StatusInfo("Получена команда: Печать X-отчета!");
                        fSuccess = PrintXReport(ref receipt);
                        break;
                    case FpCmdCode.fpcsZReport:         //Z - отчет
                        StatusInfo("Получена команда: Печать Z-отчета!");
                        fSuccess = PrintZReport(ref receipt);
                        break;
                    case FpCmdCode.fpcsCurrentStateReport:      //Печать отчета о текущем состоянии расчётов
                        StatusInfo("Получена команда: Печать отчета о текущем состоянии расчётов!");
                        fSuccess = PrintCurrentStateReport(ref receipt);
                        break;
                    case FpCmdCode.fpcsCashIn:          //Внесение в кассу
                        StatusInfo("Получена команда: Внесения!");
                        fSuccess = CashIn(ref receipt);
                        // After a successful cash-in, cash-out or fiscal document the drawer is
                        // opened; OpenDrawer rewrites receipt.JobResult with its own outcome and
                        // its failure does not change fSuccess.
                        if (fSuccess)
                        {
                            OpenDrawer(ref receipt);
                        }
                        break;
                    case FpCmdCode.fpcsCashOut:         //Выемка из кассы
                        StatusInfo("Получена команда: Выемки!");
                        fSuccess = CashOut(ref receipt);
                        if (fSuccess)
                        {
                            OpenDrawer(ref receipt);
                        }
                        break;
                    case FpCmdCode.fpcsDrawerOpen:      //Открыть денежный ящик
                        StatusInfo("Получена команда: Открыть денежный ящик!");
                        fSuccess = OpenDrawer(ref receipt);
                        break;
                    case FpCmdCode.fpcsFrProperty:      //Отобразить свойства драйвера
                        StatusInfo("Получена команда: Отобразить свойства драйвера!");
                        fSuccess = ShowProperties(ref receipt);
                        break;
                    case FpCmdCode.fpcsFiscal:          //Печать Фискального документа
                        StatusInfo("Получена команда: Печать Фискального документа!");
                        fSuccess = PrintFiscalDoc(ref receipt);
                        if (fSuccess)
                        {
                            OpenDrawer(ref receipt);
                        }
                        break;
                    case FpCmdCode.fpcsOfdStatus:
                        StatusInfo("Диагностика соединения с ОФД!");
                        fSuccess = PrintOfdStatus(ref receipt);
                        break;
                    case FpCmdCode.fpscAuthCheck:    //Печать чека авторизации
                        StatusInfo("Получена команда: Печать чека авторизации");
                        // UseAtolAuthPrint_50 selects PrintAuthCheck50, which prints each part as
                        // its own non-fiscal document, instead of PrintAuthCheck, which prints all
                        // parts in one document with cuts.
                        fSuccess = Atol10XConfig.UseAtolAuthPrint_50 ? PrintAuthCheck50(ref receipt) : PrintAuthCheck(ref receipt);
                        break;
                    case FpCmdCode.fpcsNonFiscalDocument:    //21 - Печать нефискального документа
                        StatusInfo("Получена команда: Печать нефискального документа");
                        fSuccess = PrintNonFiscalDocument(ref receipt);
                        break;
                    case FpCmdCode.fpcsFnDocument:    //22 - Печать документа из ФН по его номеру
                        StatusInfo("Получена команда: Печать документа из ФН по его номеру");
                        fSuccess = PrintFnDocument(ref receipt);
                        break;
                    case FpCmdCode.fpcsShiftStateQuery:  //11 - запрос текущего состояния ККМ
                        StatusInfo(FpCmdCode.FpCmdCodeDescription(receipt.OperationCode));
                        // The state query succeeds when the device is ready, with the status text
                        // in JobResult.
                        fSuccess = IsReady(ref receipt, true); //Проверка результата выполнения команды
                        break;
                    case FpCmdCode.fpcsCorrectionCheck:  //16 - Печать чека коррекции
                        StatusInfo("Получена команда: Печать чека коррекции!");
                        fSuccess = CorrectionCheck(ref receipt);
                        break;
                    case FpCmdCode.fpcsContinuePrint:  //17 - Продолжить печать
                        StatusInfo("Получена команда: Продолжить печать!");
                        fSuccess = ContinuePrint(ref receipt);
                        break;
                    case FpCmdCode.fpcsAdminCancelCheck:  //18 - Отмена адм. чека
                        StatusInfo("Получена команда: Отмена адм. чека!");
                        fSuccess = AdminCancelCheck(ref receipt);
                        break;
                    default:
                        // Unknown codes are reported only through JobResult and the log, not
                        // through the shared status region.
                        receipt.JobResult = $@"Получен не обрабатываемый код команды: {receipt.OperationCode}";
                        Log.Information("{JobResult}", receipt.JobResult);
                        fSuccess = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message goes into JobResult; the full exception goes to the
                // log.
                var info = "Ошибка при печати чека: " + ex.Message;
                receipt.JobResult = info;
                StatusInfo(info);
                Log.Error(ex, "Проблемы при печати чека");
                fSuccess = false;
            }

            // The success message goes to both the shared region and the log.
            if (fSuccess)
            {
                StatusInfo("Чек успешно напечатан!");
                Log.Information("Чек успешно напечатан!");
            }
            Log.Information(" * ================================================ *");
            Log.Information(Environment.NewLine);

            return fSuccess;
        }

        /// <summary>
        /// Routes a fiscal document by the first item's OperationCode: 1 and 2 go to Advance, 0, 4
        /// and 5 to PaymentSNO, 3 to RefundSNO. Other codes only report the code and return false.
        /// </summary>
        public bool PrintFiscalDoc(ref Receipt receipt)
        {
            var fSuccess = false;
            // Items[0] is read without a check; an empty list throws and PrintReceipt's catch
            // handles it.
            switch (receipt.Items[0].OperationCode)
            {
                case 1:
                case 2:
                    fSuccess = Advance(ref receipt);
                    break;

                case 0:
                    fSuccess = PaymentSNO(ref receipt);
                    break;

                case 4:
                    fSuccess = PaymentSNO(ref receipt);
                    break;

                case 5:
                    fSuccess = PaymentSNO(ref receipt);
                    break;

                case 3:
                    fSuccess = RefundSNO(ref receipt);
                    break;

                default:
                    // The whole receipt is logged as a structured object so the unhandled case can
                    // be reproduced.
                    StatusInfo($"Получен необрабатываемый код операции {receipt.Items[0].OperationCode}");
                    Log.Information("Получен необрабатываемый код операции {@check}", receipt);
                    break;
            }
            return fSuccess;
        }

        public override bool ReadAttribute(ref Receipt receipt)
        {
            return false;
        }

        public bool ReadTlvStructure(ref Receipt receipt)
        {
            return false;
        }

        //Отладочный метод печати чека Окончательный Расчёт
        public bool Dbg_FinalSettlement(ref Receipt receipt)
        {
            // Test helper: sets AccountType 2 on every item, then prints through PaymentFn105. In
            // GaltedorFiscalProxy an AccountType of 2 is mapped to the "prepaid" payment type.
            foreach (var item in receipt.Items)
            {
                item.AccountType = 2;
            }

            return PaymentFn105(ref receipt);
        }

        //Отладочный метод печати чека Полная предоплата
        public bool Dbg_FullPrepayment(ref Receipt receipt)
        {
            // Test helper that prints through PaymentFn105 with the receipt unchanged.
            return PaymentFn105(ref receipt);
        }

        //Печать информации о Путевке клиента
        public void PrintVoucherInfo(ref Receipt receipt)
        {
            // Prints centred voucher lines: a spacer, number, name, arrival and departure dates as
            // dd.MM.yyyy, length of stay and another spacer. A failed line is logged as a warning
            // and printing continues; nothing is returned, so the receipt that follows is sent
            // either way. The payment methods call it before sending the JSON job, so these lines
            // come out ahead of the receipt. The log call reads Voucher before the try, so Voucher
            // must not be null; the callers check Voucher.Number first.
            Log.Debug("На чеке будет напечатана информация о путевке с номером: [{Num}] для {Fio}", receipt.Voucher.Number, receipt.Voucher.Fio);
            try
            {
                fptr.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);
                // Four spaces print as an empty-looking separator line.
                fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, "    ");
                if (fptr.printText() < 0)
                {
                    Log.Warning("Не удалось напечатать строку информации о путевке.. Код ошибки: {ErrorCode} Описание: {Description}", fptr.errorCode(), fptr.errorDescription());
                }

                fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, "Путевка № " + receipt.Voucher.Number);
                if (fptr.printText() < 0)
                {
                    Log.Warning("Не удалось напечатать строку информации о путевке.. Код ошибки: {ErrorCode} Описание: {Description}", fptr.errorCode(), fptr.errorDescription());
                }

                // A null name prints as an empty line.
                fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, receipt.Voucher.Fio ?? "");
                if (fptr.printText() < 0)
                {
                    Log.Warning("Не удалось напечатать строку информации о путевке.. Код ошибки: {ErrorCode} Описание: {Description}", fptr.errorCode(), fptr.errorDescription());
                }

                // Dates use a fixed day.month.year layout, independent of the machine's culture.
                fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, "Дата заезда: " + receipt.Voucher.Dfrom.ToString("dd.MM.yyyy"));
                if (fptr.printText() < 0)
                {
                    Log.Warning("Не удалось напечатать строку информации о путевке.. Код ошибки: {ErrorCode} Описание: {Description}", fptr.errorCode(), fptr.errorDescription());
                }

                fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, "Дата выезда: " + receipt.Voucher.Dto.ToString("dd.MM.yyyy"));
                if (fptr.printText() < 0)
                {
                    Log.Warning("Не удалось напечатать строку информации о путевке.. Код ошибки: {ErrorCode} Описание: {Description}", fptr.errorCode(), fptr.errorDescription());
                }

                fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, $@"Cрок пребывания: {receipt.Voucher.Days}");
                if (fptr.printText() < 0)
                {
                    Log.Warning("Не удалось напечатать строку информации о путевке.. Код ошибки: {ErrorCode} Описание: {Description}", fptr.errorCode(), fptr.errorDescription());
                }

                fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, "    ");
                if (fptr.printText() < 0)
                {
                    Log.Warning("Не удалось напечатать строку информации о путевке.. Код ошибки: {ErrorCode} Описание: {Description}", fptr.errorCode(), fptr.errorDescription());
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при печати информации о путевке.");
            }
        }


        /// <summary>
        /// Печать одного слипа
        /// </summary>
        /// <param name="slip">Слип для печати</param>
        /// <param name="error">Тескст возникшей ошибки при печати</param>
        /// <returns></returns>
        public bool PrintOneSlip(string slip, ref string error)
        {
            // Prints one slip as its own non-fiscal document: carriage returns become spaces, the
            // text is split on line feeds and each row is printed centred with a 5 ms pause. The
            // finally block closes the document on every path after opening, including exceptions;
            // error receives the driver text when opening or printing fails. Example: "A\r\nB"
            // prints the rows "A " and "B".
            var fSuccess = false;
            try
            {
                // A document that cannot be opened returns at once, before the try, so finally
                // does not run for it.
                if (fptr.beginNonfiscalDocument() < 0)
                {
                    error = $@"Не удалось открыть не фискальный документ. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                    Log.Error(error);
                    return false;
                }
                // Split always yields at least one element; an empty slip would print one empty
                // row, but PrintSlips skips empty slips before calling.
                string[] rows = slip.Replace('\r', ' ')?.Split('\n');
                if (rows.Length > 0)
                {
                    foreach (var cur_row in rows)
                    {
                        fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, cur_row);
                        fptr.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);
                        if (fptr.printText() < 0)
                        {
                            error = $@"Не удалось распечатать чек авторизации. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                            Log.Error(error);
                            fptr.endNonfiscalDocument();
                            return false;
                        }

                        // A 5 ms pause follows each printed row.
                        Thread.Sleep(5);
                    }
                }

                fptr.setParam(65721, false);
                fSuccess = true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при печати одной части слипа!");
            }
            finally
            {
                //Печать чека авторизации завершена
                if (fptr.endNonfiscalDocument() < 0)
                {
                    Log.Warning($@"Не удалось успешно закрыть не фискальный документ. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}");
                }
            }

            return fSuccess;
        }


        /// <summary>
        /// Печать из одного запроса нескольких слипов
        /// </summary>
        /// <param name="receipt">Приходит в виде: Слип1 CutChar Слип2</param>
        /// <returns></returns>
        public bool PrintSlips(ref Receipt receipt)
        {
            // Splits receipt.ConsumerAddress on the configured CutChar and prints each non-empty
            // piece through PrintOneSlip, in order. The first failing piece stops the run with its
            // error in JobResult, while pieces already printed stay printed. Example: with
            // separator '|', "A|B|" gives "A", "B" and an empty piece, so two slips are printed.
            // With no pieces at all the result is true.
            bool fSuccess = true;
            string error = "";
            try
            {
                //если CutChar действительно присутствует, то нам нужно сделать две части
                string[] slips = receipt.ConsumerAddress.Split(Atol10XConfig.CutChar);

                // The count includes empty pieces, which are skipped below.
                Log.Debug($@"Обнаружено {slips.Length} слипов.");
                //Печатаем по очереди слипы
                foreach (string slip in slips)
                {
                    // Null or empty pieces are skipped and do not affect fSuccess.
                    if (slip?.Length > 0)
                    {
                        fSuccess = PrintOneSlip(slip, ref error);
                        if (!fSuccess)
                        {
                            receipt.JobResult = error;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при формировании печати нескольких слипов!");
            }
            return fSuccess;
        }

        /// <summary>
        /// Печать чека авторизации 5.0
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public bool PrintAuthCheck50(ref Receipt receipt)
        {
            // Slip printing used when UseAtolAuthPrint_50 is set. IsReady runs first, then an
            // empty slip text is refused and the whole text goes to PrintSlips. A null
            // ConsumerAddress throws on Length and ends in the catch with false.
            var fSuccess = true;

            //Готова ли ККМ
            string info = "";
            string slip = "";

            Log.Debug("Начало формирования слипа для печати на платформе 5.0");
            try
            {
                // The readiness answer does not stop printing; IsReady still logs the device state
                // and writes receipt.JobResult.
                IsReady(ref receipt);
                // The slip text travels in ConsumerAddress for this command.
                if (receipt.ConsumerAddress.Length > 0)
                {
                    slip = receipt.ConsumerAddress;
                    StatusInfo("Загружен образ чека авторизации!");
                }
                else
                {
                    info = "Нет образа чека авторизации!";
                    StatusInfo(info);
                    Log.Error(info);
                    receipt.JobResult = info;
                    return false;
                }

                //здесь нужно вывести много слипов
                fSuccess = PrintSlips(ref receipt);

                Log.Debug("Формирование слипа для печати на платформе 5.0 успешно завершено!");
            }
            catch (Exception e)
            {
                Log.Error(e, "Сбой при печати терминальных чеков для платформы 5.0");
                fSuccess = false;
            }
            return fSuccess;
        }

        /// <summary>
        /// Печать чека авторизации 3.х
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public bool PrintAuthCheck(ref Receipt receipt)
        {
            // Prints the slip text from ConsumerAddress inside one non-fiscal document. If CutChar
            // occurs after position 0, the part before it is printed, the paper is fed and cut,
            // and the part after it follows; otherwise the whole text is printed, with a feed and
            // cut only when it has several rows. Every print failure closes the document and
            // returns false with the driver text in JobResult; other paths close it at the end.
            var fSuccess = true;

            //Готова ли ККМ
            string info = "";
            string slip = "";
            // The readiness answer is not used to stop printing here.
            IsReady(ref receipt);

            //Открыт ли пустой документ?
            var code = fptr.beginNonfiscalDocument();
            // The document is opened before the text is checked, so the empty-text branch below
            // has to close it again.
            if (code < 0)
            {
                info = $@"Не удалось открыть не фискальный документ. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(info);
                receipt.JobResult = info;
                return false;
            }

            try
            {
                if (receipt.ConsumerAddress.Length > 0)
                {
                    slip = receipt.ConsumerAddress;
                    StatusInfo("Загружен образ чека авторизации!");
                }
                else
                {
                    info = "Нет образа чека авторизации!";
                    StatusInfo(info);
                    Log.Error(info);
                    receipt.JobResult = info;
                    // Closes the document opened above before giving up.
                    code = fptr.endNonfiscalDocument();
                    return false;
                }
                //проверка на необходимость печатать несколько записей
                int delim = slip.IndexOf(Atol10XConfig.CutChar);
                Log.Debug($@"Позиция разделителя в терминальном чеке: {delim}");
                // delim > 0 treats a separator at position 0 like no separator, so the whole text,
                // separator included, goes through the plain branch. Example: "AAA|BBB" with '|'
                // gives delim 3, slip1 "AAA" and slip2 "BBB".
                if (delim > 0)
                {
                    //макро-разделитель присутствует
                    //нужно печатать два чека / до тескта и после него
                    string slip1 = slip.Substring(0, delim);
                    //печать первого слипа
                    string[] rows = slip1.Replace('\r', ' ').Split('\n');
                    // Text with several rows is printed row by row; a single row goes out as one
                    // text call.
                    if (rows.Length > 1)
                    {
                        foreach (var cur_row in rows)
                        {
                            fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, cur_row);
                            fptr.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);

                            if (fptr.printText() < 0)
                            {
                                info = $@"Не удалось распечатать чек авторизации. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                                Log.Error(info);
                                receipt.JobResult = info;
                                code = fptr.endNonfiscalDocument();
                                return false;
                            }
                            Thread.Sleep(5);
                        }
                    }
                    else
                    {
                        //The maximum length of the printed line for the given font and font size was exceeded. The text is cut.
                        fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, slip1);
                        fptr.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);

                        if (fptr.printText() < 0)
                        {
                            info = $@"Не удалось распечатать чек авторизации. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                            Log.Error(info);
                            receipt.JobResult = info;
                            code = fptr.endNonfiscalDocument();
                            return false;
                        }
                    }

                    //Прокрутка и отрезка
                    ScrollDocument();

                    //печатем второй слипп
                    //если вторая початка слипа пустая, то нужно просто отрезать чек
                    string slip2 = slip.Substring(delim + 1);
                    // A second part of two characters or fewer counts as empty, e.g. a lone "\r\n"
                    // after the separator; then only CutRows blank lines and a cut follow.
                    if (slip2.Length > 2)
                    {
                        // The cut happens before the second part is printed, so the two parts end
                        // up on separate pieces of paper; UseFullCutForAuthCheck false selects
                        // type 1 and true selects 0, the partial and full cut of the trailing
                        // comment.
                        fptr.setParam(Fptr.LIBFPTR_PARAM_CUT_TYPE, (!Atol10XConfig.UseFullCutForAuthCheck ? 1 : 0)); //Часть, Полная
                        fptr.applySingleSettings();
                        if (fptr.cut() < 0)
                        {
                            info = $@"Не удалось выполнить отрезку чека! Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                            Log.Error(info);
                        }

                        // The second part is printed with the same row rules as the first.
                        string[] rows2 = slip2.Replace('\r', ' ').Split('\n');
                        if (rows2.Length > 1)
                        {
                            foreach (var cur_row in rows2)
                            {
                                fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, cur_row);
                                fptr.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);

                                if (fptr.printText() < 0)
                                {
                                    info = $@"Не удалось распечатать чек авторизации. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                                    Log.Error(info);
                                    receipt.JobResult = info;
                                    code = fptr.endNonfiscalDocument();
                                    return false;
                                }
                                Thread.Sleep(5);
                            }
                        }
                        else
                        {
                            //The maximum length of the printed line for the given font and font size was exceeded. The text is cut.
                            fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, slip2);
                            fptr.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);
                            if (fptr.printText() < 0)
                            {
                                info = $@"Не удалось распечатать чек авторизации. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                                Log.Error(info);
                                receipt.JobResult = info;
                                code = fptr.endNonfiscalDocument();
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Blank lines push the printed text past the cutter before the cut; their
                        // print errors are not checked.
                        for (int i = 0; i < Atol10XConfig.CutRows; i++)
                        {
                            fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, "       ");
                            fptr.printText();
                        }
                        fptr.setParam(Fptr.LIBFPTR_PARAM_CUT_TYPE, (!Atol10XConfig.UseFullCutForAuthCheck ? 1 : 0)); //Часть, Полная
                        fptr.cut();
                    }
                }
                else
                {
                    //Используется обычный режим печати
                    string[] rows = slip.Replace('\r', ' ').Split('\n');
                    // Only text with several rows is followed by scrolling and a cut; a single-row
                    // slip is printed without either.
                    if (rows.Length > 1)
                    {
                        foreach (var cur_row in rows)
                        {
                            fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, cur_row);
                            fptr.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);

                            if (fptr.printText() < 0)
                            {
                                info = $@"Не удалось распечатать чек авторизации. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                                Log.Error(info);
                                receipt.JobResult = info;
                                code = fptr.endNonfiscalDocument();
                                return false;
                            }
                            Thread.Sleep(5);
                        }
                        //Прокрутка и отрезка
                        ScrollDocument();
                        // The cut result is not checked in this branch; the pause follows it.
                        fptr.cut();
                        Thread.Sleep(500);
                    }
                    else
                    {
                        //The maximum length of the printed line for the given font and font size was exceeded. The text is cut.
                        fptr.setParam(Fptr.LIBFPTR_PARAM_TEXT, slip);
                        fptr.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);

                        if (fptr.printText() < 0)
                        {
                            info = $@"Не удалось распечатать чек авторизации. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                            Log.Error(info);
                            receipt.JobResult = info;
                            code = fptr.endNonfiscalDocument();
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The driver's last error is reported even when the exception did not come from
                // the driver.
                info = $@"Не удалось распечатать чек авторизации. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(e, info);
                receipt.JobResult = info;
                fSuccess = false;
            }

            //Печать чека авторизации завершена
            code = fptr.endNonfiscalDocument();
            // Reached after a normal finish and after a caught exception; the early returns above
            // have already closed the document themselves.
            if (code < 0)
            {
                Log.Warning($@"Не удалось успешно закрыть не фискальный документ. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}");
            }

            return fSuccess;
        }

        /// <summary>
        /// Feeds CutRows empty lines before a cut. A value of 0 returns at once, and a negative
        /// value also feeds nothing because the loop does not run.
        /// </summary>
        public void ScrollDocument()
        {
            //Прокрутка и отрезка
            if (Atol10XConfig.CutRows == 0)
            {
                return;
            }

            Log.Information("Выполняется прокрутка на {CutRows} позиций.", Atol10XConfig.CutRows);
            // Each pass feeds one line through the driver, without checking the result.
            for (int i = 0; i < Atol10XConfig.CutRows; i++)
            {
                fptr.lineFeed();
            }
        }


        /// <summary>
        /// Подключение аванса (автодетект ФФД версии)
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public override bool Advance(ref Receipt receipt)
        {
            // Picks the advance implementation from the configured FFD string, not from the
            // FFDVersion read from the device. "1.05" and "1.2" print through the ordinary payment
            // methods, "1.0" and "1.1" are refused with a message in JobResult, and any other
            // value only logs a warning and returns false with JobResult unchanged.
            var fSuccess = false;
            switch (Atol10XConfig.FFD)
            {
                case "1.0":
                    {
                        //ФФД 1.0 - не реализовано
                        Log.Error("Метод Advance устарел и для ФФД 1.0 не используется!");
                        receipt.JobResult = "Метод Advance устарел и для ФФД 1.0 не используется!";
                    }
                    break;

                case "1.05":
                    fSuccess = AdvanceFn105(ref receipt);
                    break;

                case "1.1":
                    fSuccess = AdvanceFn110(ref receipt);
                    break;

                case "1.2":
                    fSuccess = AdvanceFn1_2(ref receipt);
                    break;

                default:
                    Log.Warning("Необрабатываемая версия ФФД {Ffd}", Atol10XConfig.FFD);
                    break;
            }
            return fSuccess;
        }


        /// <summary>
        /// Формирование агентского Аванса для ФФД 1.05
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public bool AdvanceFn105(ref Receipt receipt)
        {
            // Advances share the payment path; the proxy sets the advance-specific item data from
            // the item's OperationCode.
            return PaymentFn105(ref receipt);
        }

        /// <summary>
        /// Формирование агентского Аванса для ФФД 1.2
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public bool AdvanceFn1_2(ref Receipt receipt)
        {
            // Same as AdvanceFn105 for FFD 1.2, through PaymentFn1_2.
            return PaymentFn1_2(ref receipt);
        }

        /// <summary>
        /// Формирование агентского Аванса для ФФД 1.1
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public bool AdvanceFn110(ref Receipt receipt)
        {
            var fSuccess = false;

            Log.Error("Метод Advance для ФФД 1.1 не реализован!");
            receipt.JobResult = "Метод Advance для ФФД 1.1 не реализован!";

            return fSuccess;
        }


        /// <summary>
        /// Формирование чека о предоплате, постоплате или кредите (автодетект ФФД версии)
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public override bool Payment(ref Receipt receipt)
        {
            // Same dispatch as Advance on Atol10XConfig.FFD. PaymentSNO calls it once per tax
            // system with a receipt holding only that system's items.
            bool fSuccess;
            switch (Atol10XConfig.FFD)
            {
                case "1.0":
                    {
                        //ФФД 1.0 - не реализовано
                        fSuccess = false;
                        receipt.JobResult = "ФФД 1.0 не поддерживается!";
                    }
                    break;

                case "1.05":
                    fSuccess = PaymentFn105(ref receipt);
                    break;

                case "1.1":
                    fSuccess = PaymentFn110(ref receipt);
                    break;

                case "1.2":
                    fSuccess = PaymentFn1_2(ref receipt);
                    break;

                default:
                    fSuccess = false;
                    Log.Warning("Необрабатываемая версия ФФД {Ffd}", Atol10XConfig.FFD);
                    break;
            }
            return fSuccess;
        }


        /// <summary>
        /// Builds and sends a sell receipt for FFD 1.05. The proxy is chosen by CmdSource; a null
        /// result, from an unknown source or a proxy that refuses, ends with false. On success the
        /// last receipt's document number, fiscal sign and date are read from the fiscal storage
        /// into the receipt; on a failed job JobResult gets the driver's description and
        /// FiscalDocNumber becomes 0. Exceptions inside the try are logged and give false.
        /// </summary>
        public bool PaymentFn105(ref Receipt receipt)
        {
            var fSuccess = false;

            Log.Information("Начало формирования Фискального Документа.");

            // Set before the proxy runs, because the proxy copies OperationType into the check
            // type.
            receipt.OperationType = "sell";

            AtolXFiscalCheck atolCheck = null;
            // The proxy runs outside the try below, so an exception while building the check
            // leaves this method and reaches PrintReceipt's catch.
            switch (Atol10XConfig.CmdSource)
            {
                case "GaltedorSybase":
                    {
                        atolCheck = GaltedorFiscalProxy(ref receipt);
                    }
                    break;
                case "JalrevexWebClient":
                    {
                        atolCheck = JalrevexFiscalProxy(ref receipt);
                    }
                    break;

                default:
                    {
                        receipt.JobResult = "Неизвестный источник данных:";
                        Log.Error("Неизвестный источник данных: " + Atol10XConfig.CmdSource);
                    }
                    break;
            }

            // An unknown source first writes its own JobResult, which this message then replaces.
            if (atolCheck == null)
            {
                Log.Error("Не удалось сформировать фискальный чек");
                receipt.JobResult = "Не удалось сформировать фискальный чек!";
                return false;
            }

            try
            {
                // ClientInfo is dropped only when both contact and INN are empty. Example: a payer
                // name alone with no INN and no contact leaves ClientInfo null.
                if (string.IsNullOrEmpty(atolCheck.ClientInfo?.EmailOrPhone))
                {
                    if (string.IsNullOrEmpty(atolCheck.ClientInfo?.Vatin))
                    {
                        atolCheck.ClientInfo = null; //затираем только если ИНН и Email - пустые!
                    }
                }

                string strJson = JsonConvert.SerializeObject(atolCheck, Formatting.Indented);
                // Below 120, this removes only the exact text "measurementUnit": 0, as the
                // indented serializer writes it; PaymentFn1_2 uses a regular expression that also
                // matches other values.
                if (FFDVersion < 120)
                {
                    strJson = strJson.Replace("\"measurementUnit\": 0," , "");
                }
                Log.Verbose(Environment.NewLine + strJson);

                // Voucher lines are printed only when a voucher number is present.
                if (receipt.Voucher?.Number?.Length > 0)
                {
                    PrintVoucherInfo(ref receipt);
                }

                fptr.setParam(Fptr.LIBFPTR_PARAM_JSON_DATA, strJson);
                // processJson returns a negative code on failure; the reply is read and logged in
                // both cases.
                int rc = this.fptr.processJson();       //требование к C#
                var results = this.fptr.getParamString(Fptr.LIBFPTR_PARAM_JSON_DATA);
                Log.Verbose($@"Результат выполнения json-задания: {rc} {results}");

                // Negative codes count as failure; any other value is treated as success.
                if (rc < 0)
                {
                    string description = this.fptr.errorDescription();
                    string msg = $@"Не удалось выполнить json-задание: {this.fptr.errorCode()} {this.fptr.errorDescription()}";
                    Log.Error(msg);
                    receipt.JobResult = description;
                    receipt.FiscalDocNumber = 0;
                    return false;
                }
                else
                {
                    //Если успешно, то получаем данные чека
                    Log.Debug("Запрашиваем фискальные данные документа!");
                    // The fiscal data comes from a separate query on the last receipt, not from
                    // the JSON reply; the document number is converted from unsigned to int.
                    fptr.setParam(Fptr.LIBFPTR_PARAM_FN_DATA_TYPE, Fptr.LIBFPTR_FNDT_LAST_RECEIPT);
                    fptr.fnQueryData();
                    uint fd = fptr.getParamInt(Fptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    string fp = fptr.getParamString(Fptr.LIBFPTR_PARAM_FISCAL_SIGN);
                    DateTime dt = fptr.getParamDateTime(Fptr.LIBFPTR_PARAM_DATE_TIME);
                    Log.Debug("Номер ФП: {FP} ФД: {FD} Дата: {DT}", fp, fd, dt.ToString(documentDateTimeFormat));
                    receipt.FiscalDocNumber = (int)fd;
                    receipt.FiscalDocNumber = (int)fd;
                    receipt.DocumentFiscalSign = fp;
                    receipt.DocumentDateTime = dt.ToString(documentDateTimeFormat);
                    fSuccess = true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Не удалось сформировать чек коррекции!");
            }
            return fSuccess;
        }

        public bool PaymentFn110(ref Receipt receipt)
        {
            var fSuccess = false;
            Log.Error("Метод PaymentFn110 (ФДД 1.1) на данный момент не реализован!");
            receipt.JobResult = "Метод PaymentFn110 (ФДД 1.1) на данный момент не реализован!";

            return fSuccess;
        }
        /// <summary>
        /// FFD 1.2 version of PaymentFn1_05 that uses the *FFD1_2 proxies. Before sending, it
        /// validates the codes of all items with MarkingCodeType above 0 through
        /// MarkingCodeProcessing. Unlike PaymentFn105 it keeps an empty ClientInfo instead of
        /// setting it to null.
        /// </summary>
        public bool PaymentFn1_2(ref Receipt receipt)
        {
            var fSuccess = false;

            Log.Information("Начало формирования Фискального Документа.");

            receipt.OperationType = "sell";

            AtolXFiscalCheck atolCheck = null;
            switch (Atol10XConfig.CmdSource)
            {
                case "GaltedorSybase":
                    {
                        atolCheck = GaltedorFiscalProxyFFD1_2(ref receipt);
                    }
                    break;
                case "JalrevexWebClient":
                    {
                        atolCheck = JalrevexFiscalProxyFFD1_2(ref receipt);
                    }
                    break;

                default:
                    {
                        receipt.JobResult = "Неизвестный источник данных:";
                        Log.Error("Неизвестный источник данных: " + Atol10XConfig.CmdSource);
                    }
                    break;
            }

            if (atolCheck == null)
            {
                Log.Error("Не удалось сформировать фискальный чек");
                receipt.JobResult = "Не удалось сформировать фискальный чек!";
                return false;
            }

            try
            {
                //Выполняем предварительную проверку КМ
                if (receipt.Items != null)
                {
                    // Only items with a marking type take part in the check; the others go
                    // straight to the receipt.
                    var receiptData = receipt.Items.Where(rd => rd.MarkingCodeType > 0).Cast<ReceiptData>().ToList();
                    if (receiptData.Count > 0)
                    {
                        MarkingCodeProcessing(receiptData);
                    }
                }

                string strJson = JsonConvert.SerializeObject(atolCheck, Formatting.Indented);
                if (FFDVersion < 120)
                {
                    // The pattern removes a measurementUnit key with a numeric or quoted value and
                    // its trailing comma; e.g. "measurementUnit": 796, disappears, while the line
                    // break and indentation before it remain.
                    string pattern = "\"measurementUnit\"\\s*:\\s*(\\d+|\"[^\"]+\")(,?)";
                    strJson = Regex.Replace(strJson, pattern, string.Empty);
                }
                Log.Verbose(Environment.NewLine + strJson);

                if (receipt.Voucher?.Number?.Length > 0)
                {
                    PrintVoucherInfo(ref receipt);
                }

                // From here on the flow matches PaymentFn105: send the job, read the reply, then
                // fetch the last receipt's fiscal data.
                fptr.setParam(Fptr.LIBFPTR_PARAM_JSON_DATA, strJson);
                int rc = this.fptr.processJson();       //требование к C#
                var results = this.fptr.getParamString(Fptr.LIBFPTR_PARAM_JSON_DATA);
                Log.Verbose($@"Результат выполнения json-задания: {rc} {results}");

                if (rc < 0)
                {
                    string description = this.fptr.errorDescription();
                    string msg = $@"Не удалось выполнить json-задание: {this.fptr.errorCode()} {this.fptr.errorDescription()}";
                    Log.Error(msg);
                    receipt.JobResult = description;
                    receipt.FiscalDocNumber = 0;
                    return false;
                }
                else
                {
                    //Если успешно, то получаем данные чека
                    Log.Debug("Запрашиваем фискальные данные документа!");
                    fptr.setParam(Fptr.LIBFPTR_PARAM_FN_DATA_TYPE, Fptr.LIBFPTR_FNDT_LAST_RECEIPT);
                    fptr.fnQueryData();
                    uint fd = fptr.getParamInt(Fptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    string fp = fptr.getParamString(Fptr.LIBFPTR_PARAM_FISCAL_SIGN);
                    DateTime dt = fptr.getParamDateTime(Fptr.LIBFPTR_PARAM_DATE_TIME);
                    Log.Debug("Номер ФПД: {FP} ФД: {FD} Дата: {DT}", fp, fd, dt.ToString(documentDateTimeFormat));
                    receipt.FiscalDocNumber = (int)fd;
                    receipt.DocumentFiscalSign = fp;
                    receipt.DocumentDateTime = dt.ToString(documentDateTimeFormat);
                    fSuccess = true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Не удалось сформировать чек коррекции!");
            }
            return fSuccess;
        }


        /// <summary>
        /// Cancels the receipt open on the device. PrintReceipt lets this command through even when
        /// IsReady fails, which is the case whenever a receipt is open.
        /// </summary>
        public override bool AdminCancelCheck(ref Receipt receipt)
        {
            var fSuccess = false;
            var code = fptr.cancelReceipt();
            if (code < 0)
            {
                receipt.JobResult = $@"Не удалось отменить печать чека! Код ошибки:  {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(receipt.JobResult);
                fSuccess = false;
            }
            else
            {
                Log.Debug($@"Получена команда отмены печати чека адм. Результат выполнения команды: {code}");
                fSuccess = true;
            }
            return fSuccess;
        }

        /// <summary>
        /// Asks the driver to finish an interrupted printout. Success only means the driver
        /// reported no error; as the log line says, there may have been nothing to print.
        /// </summary>
        public override bool ContinuePrint(ref Receipt receipt)
        {
            if (fptr.continuePrint() < 0)
            {
                receipt.JobResult = $@"Не удалось допечатать документ! Код ошибки:  {fptr.errorCode()} Описание: {fptr.errorDescription()} Устраните неполадку и повторите.";
                Log.Error(receipt.JobResult);
                return false;
            }

            Log.Debug("Получена команда допечати, но метод не возвращает ошибки (возможно нет документов для допечатывания)");
            return true;
        }

        /// <summary>
        /// Builds a correction check with the proxy for CmdSource and sends it as a JSON job.
        /// Unlike the payment methods, an unknown source returns false at once, and no fiscal data
        /// is read back after success.
        /// </summary>
        public override bool CorrectionCheck(ref Receipt receipt)
        {
            Log.Information("Начало формирования Чека Коррекции.");
            CorrectionCheck corCheck = null;
            switch (Atol10XConfig.CmdSource)
            {
                case "GaltedorSybase":
                    {
                        corCheck = GaltedorCorrectionProxy(ref receipt);
                    }
                    break;
                case "JalrevexWebClient":
                    {
                        corCheck = JalrevexCorrectionProxy(ref receipt);
                    }
                    break;

                default:
                    {
                        receipt.JobResult = "Неизвестный источник данных:";
                        Log.Error("Неизвестный источник данных: " + Atol10XConfig.CmdSource);
                        return false;
                    }
            }

            if (corCheck == null)
            {
                Log.Error("Не удалось сформировать чек коррекции");
                receipt.JobResult = "Не удалось сформировать чек коррекции!";
                return false;
            }

            try
            {
                // The correction check is sent without the measurementUnit handling of the receipt
                // methods.
                string strJson = JsonConvert.SerializeObject(corCheck, Formatting.Indented);
                Log.Verbose(Environment.NewLine + strJson);
                fptr.setParam(Fptr.LIBFPTR_PARAM_JSON_DATA, strJson);
                int rc = this.fptr.processJson();       //требование к C#
                // On failure the device reply is logged as well, and JobResult gets only the
                // driver's description.
                if (rc < 0)
                {
                    string description = this.fptr.errorDescription();
                    string msg = $@"Не удалось выполнить json-задание: {this.fptr.errorCode()} {this.fptr.errorDescription()}";
                    Log.Error(msg);
                    string results = this.fptr.getParamString(Fptr.LIBFPTR_PARAM_JSON_DATA);
                    Log.Verbose("Результат выполнения json-задания: {Js}", results);
                    receipt.JobResult = description;
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Не удалось сформировать чек коррекции!");
            }
            return true;
        }



        /// <summary>
        /// Converts a receipt from the source handled here into the FFD 1.05 JSON model. Header
        /// values (tax system, payment type, and the payment method of every item) come from
        /// Items[0]; rate, payment object, supplier and tax sum are derived per item. It writes
        /// back into the receipt: Items[0].Item for advances and TotalSum, which each item
        /// overwrites in turn. The returned check always has exactly one payment.
        /// </summary>
        public AtolXFiscalCheck GaltedorFiscalProxy(ref Receipt receipt)
        {
            Log.Debug("Выполняется GaltedorFiscalProxy()");
            Log.Debug("Параметры: {@Receipt}", receipt);
            //СНО
            int sno = receipt.Items[0].TaxSystemNum;
            // 99 means "use the configured default"; a value outside 0..5 leaves taxationType
            // empty after logging an error, and the check is still built.
            if (sno == 99)
            {
                //Назначаем СНО по умолчанию
                sno = Atol10XConfig.SnoDefault;
            }

            //Переопределяем название для Аванса
            if (receipt.Items[0].OperationCode == 1 || receipt.Items[0].OperationCode == 2)
            {
                // For advance codes 1 and 2 the first item's name in the receipt itself is
                // replaced by SubAdvanceTitle.
                receipt.Items[0].Item = Atol10XConfig.SubAdvanceTitle;
            }

            // Each tax system number maps to the driver's taxation type name.
            string taxationType = "";
            switch (sno)
            {
                case 0:
                    taxationType = "osn";
                    break;

                case 1:
                    taxationType = "usnIncome";
                    break;

                case 2:
                    taxationType = "usnIncomeOutcome";
                    break;

                case 3:
                    taxationType = "envd";
                    break;

                case 4:
                    taxationType = "esn";
                    break;

                case 5:
                    taxationType = "patent";
                    break;

                default:
                    Log.Error($@"Неизвестная СНО: {sno}");
                    break;
            }

            // AccountType 25 is folded into 2 before anything else, so it ends up as "prepaid" in
            // the table below.
            var ekType = (receipt.Items[0].AccountType == 25) ? 2 : receipt.Items[0].AccountType;
            var ekTypeText = "";
            Log.Debug($@"На входе тип оплаты: {ekType}");
            //Переопределяем тип оплаты
            if (ekType > 27) // значит вернулось значение из платежного шлюза или переназначенный тип оплаты
            {
                // Values above 27 are first mapped through the four configured manual-card pairs;
                // a value matching none of them keeps its number. Afterwards values of 5 and above
                // are lowered by one and matched against AtolPaymentTypes, and a number without a
                // matching member leaves ekTypeText empty.
                string galtedorType = "Не назначен! (см. TAccountType)";
                if (ekType == Atol10XConfig.PaymentTypeManualCard)
                {
                    ekType = Atol10XConfig.FrPaymentTypeCreditCard;
                    galtedorType = "Galtedor: Config.FrPaymentTypeCreditCard";
                }
                else
                if (ekType == Atol10XConfig.PaymentTypeManualCard_I)
                {
                    ekType = Atol10XConfig.FrPaymentTypeCreditCard_I;
                    galtedorType = "Galtedor: Config.FrPaymentTypeCreditCard_I";
                }
                else
                if (ekType == Atol10XConfig.PaymentTypeManualCard_II)
                {
                    ekType = Atol10XConfig.FrPaymentTypeCreditCard_II;
                    galtedorType = "Galtedor: Config.FrPaymentTypeCreditCard_II";
                }
                else
                if (ekType == Atol10XConfig.PaymentTypeManualCard_III)
                {
                    ekType = Atol10XConfig.FrPaymentTypeCreditCard_III;
                    galtedorType = "Galtedor: Config.FrPaymentTypeCreditCard_III";
                }

                // Example: a mapped FrPaymentTypeCreditCard of 6 is matched as 5.
                if (ekType >= 5)
                {
                    //нужно иключить Enum.atCash
                    ekType--;
                }

                switch (ekType)
                {
                    case (int)AtolPaymentTypes.cash:
                        ekTypeText = "cash";
                        break;

                    case (int)AtolPaymentTypes.electronically:
                        ekTypeText = "electronically";
                        break;

                    case (int)AtolPaymentTypes.prepaid:
                        ekTypeText = "prepaid";
                        break;

                    case (int)AtolPaymentTypes.credit:
                        ekTypeText = "credit";
                        break;

                    case (int)AtolPaymentTypes.other:
                        ekTypeText = "other";
                        break;

                    case (int)AtolPaymentTypes.payment_5:
                        ekTypeText = "5";
                        break;

                    case (int)AtolPaymentTypes.payment_6:
                        ekTypeText = "6";
                        break;

                    case (int)AtolPaymentTypes.payment_7:
                        ekTypeText = "7";
                        break;

                    case (int)AtolPaymentTypes.payment_8:
                        ekTypeText = "8";
                        break;

                    case (int)AtolPaymentTypes.payment_9:
                        ekTypeText = "9";
                        break;

                    default:
                        break;
                }
                Log.Debug("Тип платежа преобразован к : {PaymentType} {Pt}", ekTypeText, galtedorType);
            }
            else
            {
                //Проверка значений по старинке (значит используем старый режим)
                switch (ekType)
                {
                    // Values up to 27 use a fixed table: 2 prepaid, 3 and 27 electronically, 4
                    // credit, 5 cash, 15 other; every other value, including 0 and 1, falls back
                    // to electronically with a warning.
                    case 2: //предоплата
                        {
                            ekTypeText = "prepaid";
                        }
                        break;

                    case 3: //банковская карта
                        {
                            ekTypeText = "electronically";
                        }
                        break;

                    case 4: //кредит
                        {
                            ekTypeText = "credit";
                        }
                        break;

                    case 5: //наличные
                        {
                            ekTypeText = "cash";
                        }
                        break;

                    case 15: //путевка
                        {
                            ekTypeText = "other";
                        }
                        break;

                    case 27:
                        {
                            ekTypeText = "electronically";
                        }
                        break;

                    default:
                        ekTypeText = "electronically";
                        Log.Warning($@"Назначаем тип оплаты: Электронными для полученного типа {ekTypeText} Эдель [atCash,atCreditCard,...]");
                        break;
                }

            }

            // The log shows the final text together with the number it was derived from.
            Log.Debug("В итоге назначен тип платежа: {Pt} по {Type}", ekTypeText, ekType);

            // The sum is filled in after the item loop, once the totals are known.
            Payments pays = new Payments()
            {
                Type = ekTypeText,
            };

            // One output entry per receipt item; the loop fills every slot.
            AtolXItems[] items = new AtolXItems[receipt.Items.Length];
            for (int i = 0; i < receipt.Items.Length; i++)
            {
                // NDSPrint is scaled by 100 into taxVal, so the table compares 100 times the rate:
                // 20 gives 2000, -1 gives -100, 118 gives 11800.
                var ndsPrintPos = (int)receipt.Items[i].NDSPrint;
                ndsPrintPos *= 100;
                var ndsTitle = "";
                var taxVal = ndsPrintPos;


                // Advance items (codes 1 and 2) and advance refunds (TypeCheck 5) ignore their own
                // rate and take the configured VatDefault. The table matches GetNDSByIndxConfig,
                // and an unknown index also leaves ndsTitle empty, but here a warning is logged.
                if (receipt.Items[i].OperationCode == 1 || receipt.Items[i].OperationCode == 2 || receipt.Items[i].TypeCheck == 5)
                {
                    var comment = "Аванса";
                    if (receipt.Items[i].TypeCheck == 5) comment = "Возврата аванса";

                    //Резервируем / назначаем позицию налога по умолчанию!
                    Log.Information($@"Назначаем позицию налога №: {Atol10XConfig.VatDefault} для {comment}");
                    switch (Atol10XConfig.VatDefault)
                    {
                        case -1:
                            ndsTitle = "none";
                            break;
                        case 0:
                            ndsTitle = "vat0";
                            break;
                        case 1:
                            ndsTitle = "vat0";
                            break;
                        case 2:
                            ndsTitle = "vat10";
                            break;
                        case 3:
                            ndsTitle = "vat20";
                            break;
                        case 4:
                            ndsTitle = "none";
                            break;
                        case 5:
                            ndsTitle = "vat110";
                            break;
                        case 6:
                            ndsTitle = "vat120";
                            break;
                        case 7:
                            ndsTitle = "vat5";
                            break;
                        case 8:
                            ndsTitle = "vat105";
                            break;
                        case 9:
                            ndsTitle = "vat7";
                            break;
                        case 10:
                            ndsTitle = "vat107";
                            break;
                        case 11:
                            ndsTitle = "vat22";
                            break;
                        case 12:
                            ndsTitle = "vat122";
                            break;
                        default:
                            Log.Warning($@"Получена необрабатываемая ставка налога, параметр VatDefault = {Atol10XConfig.VatDefault}");
                            break;
                    }
                    Log.Debug($@"Для {comment} назначена ставка налога: {ndsTitle}");
                }
                else
                {
                    //проверка ставки НДС
                    switch (taxVal)
                    {
                        // For 5, 7, 10, 20 and 22 percent the plain rate is used unless
                        // UseFullPrepaymentNDS is on and the receipt is a full-prepayment refund
                        // or the item has OperationCode 4; then the computed rate (vat105, vat110,
                        // ...) is chosen. Example: NDSPrint 10 on a prepayment item with the flag
                        // on gives vat110. Values not listed leave ndsTitle empty.
                        case -100:     //атПРЕДМЕТРАСЧЕТАНДС_НЕТ - без НДС
                            ndsTitle = "none";
                            break;

                        case 0:     //атПРЕДМЕТРАСЧЕТАНДС_0 - НДС по ставке 0%
                            {
                                ndsTitle = "vat0";
                            }
                            break;
                        case 500: //атПРЕДМЕТРАСЧЕТАНДС_5 - расчетная ставка 5/105 (5%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat105";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat105";
                                }
                                else
                                {
                                    ndsTitle = "vat5";
                                }
                            }
                            break;

                        case 700: //атПРЕДМЕТРАСЧЕТАНДС_7 расчетная ставка 7/107 (7%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat107";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat107";
                                }
                                else
                                {
                                    ndsTitle = "vat7";
                                }
                            }
                            break;

                        case 1000: //атПРЕДМЕТРАСЧЕТАНДС_10 - расчетная ставка 10/110 (10%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat110";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat110";
                                }
                                else
                                {
                                    ndsTitle = "vat10";
                                }
                            }
                            break;

                        case 2000: //атПРЕДМЕТРАСЧЕТАНДС_20 НДС 20 / 120 (20%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat120";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat120";
                                }
                                else
                                {
                                    ndsTitle = "vat20";
                                }
                            }
                            break;
                        case 1800: //атПРЕДМЕТРАСЧЕТАНДС_18 НДС 18% (tax18)
                            {
                                ndsTitle = "vat18";
                            }
                            break;
                        case 11800: //атПРЕДМЕТРАСЧЕТАНДС_18118 - расчетная ставка 18/118 (18%)
                            {
                                ndsTitle = "vat118";
                            }
                            break;

                        case 11000: //атПРЕДМЕТРАСЧЕТАНДС_10110 - расчетная ставка 10/110 (10%)
                            {
                                ndsTitle = "vat110";
                            }
                            break;

                        case 2200: //атПРЕДМЕТРАСЧЕТАНДС_22 НДС 22 / 122 (22%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat122";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat122";
                                }
                                else
                                {
                                    ndsTitle = "vat22";
                                }
                            }
                            break;

                        default:
                            break;
                    }
                    // An empty ndsTitle in this log means the scaled rate matched no case.
                    Log.Debug("По taxVal = {V} назначен ndsTitle = {X}", taxVal, ndsTitle);
                }


                // The payment object depends on the item's OperationCode: advances (1, 2) and
                // prepayments (4) are always "payment", sales (0) and returns (5) map
                // PaymentObjectId 1..26 to the driver's names, and any other code falls back to
                // "service". An unlisted id on a sale leaves the object empty with a warning.
                int po = receipt.Items[i].PaymentObjectId;
                string po_str = "";
                switch (receipt.Items[i].OperationCode)
                {
                    case 1:     //код =  1 - агентский Аванс
                    case 2:     //код =  2 - агентский Аванс по маркировке
                        {
                            po_str = "payment"; //платеж (по документации XSD)
                        }
                        break;

                    case 0:     //код =  0 - Продажа
                    case 5:     //код =  5 - Возврат
                        {
                            switch (po)
                            {
                                case 1:  //Товар
                                    po_str = "commodity";
                                    break;

                                case 2: //Подакцизный товар
                                    po_str = "excise";
                                    break;

                                case 3: //Работа
                                    po_str = "job";
                                    break;

                                case 4: //Услуга
                                    po_str = "service";
                                    break;

                                case 5: //Ставка в азартной игре
                                    po_str = "gamblingBet";
                                    break;

                                case 6: //Выигрыш в азартной игре
                                    po_str = "gamblingPrize";
                                    break;

                                case 7: //Лотерейный билет
                                    po_str = "lottery";
                                    break;

                                case 8: //Выигрыш в лотерее
                                    po_str = "lotteryPrize";
                                    break;

                                case 9: //Результаты интеллектуальной деятельности
                                    po_str = "intellectualActivity";
                                    break;

                                case 10: //Платеж
                                    po_str = "payment";
                                    break;

                                case 11: //Агентское вознаграждение
                                    po_str = "agentCommission";
                                    break;

                                case 12: //Несколько вариантов
                                    po_str = "composite";
                                    break;

                                case 13: //Другой предмет
                                    po_str = "another";
                                    break;

                                case 14: //Имущественное право
                                    po_str = "proprietaryLaw";
                                    break;

                                case 15: //Внереализационный доход
                                    po_str = "nonOperatingIncome";
                                    break;

                                case 16: //Страховые взносы
                                    po_str = "otherContributions";
                                    break;

                                case 17: //Торговый сбор
                                    po_str = "merchantTax";
                                    break;

                                case 18: //Курортный сбор
                                    po_str = "resortFee";
                                    break;

                                case 19: //Залог
                                    po_str = "deposit";
                                    break;

                                case 20: //Расход
                                    po_str = "consumption";
                                    break;

                                case 21: //ИН ПИП
                                    po_str = "soleProprietorCPIContributions";
                                    break;

                                case 22: //ИН ПСН
                                    po_str = "cpiContributions";
                                    break;

                                case 23: //ИН ПБОЮЛ
                                    po_str = "soleProprietorCMIContributions";
                                    break;

                                case 24: //ИН ОСН
                                    po_str = "cmiContributions";
                                    break;

                                case 25: //Страховые взносы ИП
                                    po_str = "csiContributions";
                                    break;

                                case 26: //Платеж казино
                                    po_str = "casinoPayment";
                                    break;
                                default:
                                    Log.Warning($@"Получен не обрабатываемый код предмета расчета (тег 1212): {po}");
                                    break;
                            }
                        }
                        break;
                    case 4:     //код =  4 - Чек ПРЕДОПЛАТЫ
                        {
                            po_str = "payment"; //платеж (по документации XSD)
                        }
                        break;
                    default:    //на всякий случай перестрахуемся
                        {
                            po_str = "service"; //услуга
                        }
                        break;
                }
                Log.Debug("Назначен Предмета расчета (тег 1212): {Pm}  по Id = {}", po_str, po);


                // An advance refund (TypeCheck 5) prints without an item name and with the payment
                // object "payment".
                var itemname = receipt.Items[i].Item;
                if (receipt.Items[i].TypeCheck == 5)  // возврат аванса
                {
                    itemname = "";                  //переопределению название товара на пустое и просто печатаем возврат
                    po_str = "payment";             //переопределею предмет расчета на payment
                }


                // Amount is price times quantity; TotalSumDisc goes to InfoDiscountAmount and is
                // not subtracted from Amount.
                items[i] = new AtolXItems()
                {
                    Type = "position",
                    Name = itemname, //слово Аванса в кавычках не нужно, кавычки автоматически наложатся FR'ом
                    Price = receipt.Items[i].Price,
                    Quantity = receipt.Items[i].Quantity,
                    Amount = receipt.Items[i].Price * (decimal)receipt.Items[i].Quantity,
                    InfoDiscountAmount = receipt.Items[i].TotalSumDisc,
                    PaymentObject = po_str,
                    Tax = new Tax()
                    {
                        Type = ndsTitle,
                    },
                };

                //Проверка для Агентских нужно ли заполнять составной тег 1224 Данные поставщика- 
                //Сесли задан тег 1070 Данные агента и как минимум один из тегов в составе тега 1224 Данные поставщика
                if (receipt.Items[i].SupplierInfo != null)
                {
                    // An item with supplier data becomes an agent item: the configured AgentType
                    // plus the supplier's phone, name and INN.
                    items[i].AgentInfo = new AgentInfo() { Agents = new string[] { Atol10XConfig.AgentType } };
                    items[i].SupplierInfo = new SupplierInfo()
                    {
                        Phones = new string[] { receipt.Items[i].SupplierInfo.HotelPhone },
                        Name = receipt.Items[i].SupplierInfo.Title,
                        Vatin = receipt.Items[i].SupplierInfo.Inn,
                        SupplierPrint = !Atol10XConfig.AgentPrintOnlyINN,
                    };
                    // With AgentPrintOnlyINN, phone and name are removed again so only the INN is
                    // sent, and SupplierPrint is false.
                    if (Atol10XConfig.AgentPrintOnlyINN)
                    {
                        items[i].SupplierInfo.Phones = null;
                        items[i].SupplierInfo.Name = null;
                    }
                    Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика)");
                }

                //PaymentMethod
                switch (receipt.Items[0].OperationCode)
                {
                    // The method is taken from the first item's OperationCode for every item: 1
                    // gives advance, 4 prepayment, and everything else, including 2, gives
                    // fullPayment.
                    case 1://Для Аванса:
                        items[i].PaymentMethod = "advance";
                        break;

                    case 4://Для предоплаты первого документа:
                        items[i].PaymentMethod = "prepayment";
                        break;

                    default:
                        items[i].PaymentMethod = "fullPayment";//полный расчет
                        break;
                }

                // The overrides below run in order, so for a full-prepayment refund the second
                // block's values win even over an advance refund item.
                if (receipt.Items[i].TypeCheck == 5)  // возврат аванса
                {
                    items[i].PaymentMethod = "advance"; //возвращает аванс
                    Log.Warning("Так как выполняется возврат Аванса, то назначаем (Тег 1212) = payment, (Тег 1214) = advance");
                }

                // A full-prepayment refund sets payment object and method on every item,
                // regardless of what was chosen above.
                if (receipt.IsRefundFullPrepayment)  // возврат предоплаты 100% 
                {
                    Log.Warning("Так как выполняется возврат Предоплаты 100%, то назначаем (Тег 1212) = payment, (Тег 1214) = fullPrepayment");
                    items[i].PaymentObject = "payment";  //переопределяем предмет расчетов
                    items[i].PaymentMethod = "prepayment"; //Возвращаем приоритет первичному права на предоплату (т.к. при возврате передается neFP = 0)
                }

                //Добавлено по задаче 63505
                decimal taxsum = 0;
                // For returns at vat18 once the current date is past the fixed date in the code,
                // the tax amount is set explicitly as amount × 18 / 118; e.g. price 118 and
                // quantity 1 give 18. In all other cases Tax.Sum stays unset.
                taxsum = receipt.Items[i].Price * (decimal)receipt.Items[i].Quantity;
                Log.Debug($@"Возврат в 2019 году по ставке 18% БУДЕТ: {taxsum * 18 / 118}");
                var tmpDateNow = DateTime.Now;
                var tmpDate = new DateTime(2019, 1, 1);
                if (receipt.OperationType.Equals("sellReturn") && tmpDateNow > tmpDate && (ndsTitle == "vat18")) // для возвратов после 01.01.2019
                {
                    items[i].Tax.Sum = taxsum * 18 / 118;
                }

                // Each pass overwrites receipt.TotalSum, so after the loop it holds the last
                // item's TotalSumBySno (with UseSno) or TotalSum; that value becomes the check
                // total and, without UseSno, the payment sum.
                if (Atol10XConfig.UseSno)
                {
                    //Сумма без разделения по СНО - нужна для расчетов
                    Log.Debug("Так как активирован флаг СНО, назначаем TotalSum = TotalSumBySno т.е. [{Sum}]", receipt.Items[i].TotalSumBySno);
                    receipt.TotalSum = receipt.Items[i].TotalSumBySno;
                }
                else
                {
                    receipt.TotalSum = receipt.Items[i].TotalSum;
                }
            }


            // With UseSno the payment sum is the first item's TotalSumBySno, which PaymentSNO and
            // RefundSNO set to the group total before calling.
            if (Atol10XConfig.UseSno)
            {
                //Сумма без разделения по СНО - нужна для расчетов
                pays.Sum = receipt.Items[0].TotalSumBySno;
            }
            else
            {
                //Сумма без разделения по СНО - нужна для расчетов
                pays.Sum = receipt.TotalSum;
            }
            // Type is the OperationType the calling method set to "sell" or "sellReturn" before
            // this proxy ran.
            var result_tmp = new AtolXFiscalCheck()
            {
                Type = receipt.OperationType,
                TaxationType = taxationType,
                IgnoreNonFiscalPrintErrors = false,
                Operator = new Operator()
                {
                    Name = receipt.CashierFio,
                    Vatin = receipt.CashierINN
                },
                ClientInfo = new ClientInfo()
                {
                    Name = string.IsNullOrEmpty(receipt.PayerName) ? null : receipt.PayerName,
                    Vatin = string.IsNullOrEmpty(receipt.PayerINN) ? null : receipt.PayerINN
                },
                Items = items,
                Payments = new Payments[] { pays },
                Total = receipt.TotalSum,
            };


            // The initial ClientInfo is replaced by the blocks below in order: payer name and INN
            // or null, then a contact-only object for internet sales, then a contact-only object
            // whenever ConsumerAddress is set. The last matching block wins, so a consumer address
            // drops payer name and INN.
            if (receipt.PayerName?.Length > 0 || receipt.PayerINN?.Length > 0)
            {
                result_tmp.ClientInfo = new ClientInfo()
                {
                    Name = receipt.PayerName,
                    Vatin = receipt.PayerINN
                };
            }
            else
            {
                result_tmp.ClientInfo = null;
            }

            // Internet sales also carry the payment place from the receipt.
            if (receipt.Internet)
            {
                result_tmp.Internet = true;
                result_tmp.ClientInfo = new ClientInfo()
                {
                    EmailOrPhone = receipt.ConsumerAddress
                };
                result_tmp.PaymentsPlace = receipt.PaymentsPlace;
            }

            //Печатаем QR-код (если есть)
            if (receipt.QrCodeID?.Length > 0 && receipt.QrCodeID[0].Length > 0)
            {
                //печатаем QR-код после чека
                TextItems[] textItems = new TextItems[receipt.QrCodeID.Length];
                // Each QrCodeID entry becomes a centred text item printed after the receipt; the
                // block is used only when the first entry is non-empty.
                for (var r = 0; r < receipt.QrCodeID.Length; r++)
                {
                    textItems[r] = new TextItems()
                    {
                        Alignment = "center",
                        Text = receipt.QrCodeID[r],
                    };
                }
                result_tmp.PostItems = textItems;

            }

            //  Периоды проживания гостей
            if (Atol10XConfig.PrintGuestPeriodsInfoOnCheck && receipt.GuestPeriodsInfo?.Length > 0)
            {
                // With PrintGuestPeriodsInfoOnCheck, each guest period becomes a text item before
                // the receipt, joining room, arrival and departure with line breaks.
                TextItems[] textItems = new TextItems[receipt.GuestPeriodsInfo.Length];
                for (var r = 0; r < receipt.GuestPeriodsInfo.Length; r++)
                {
                    textItems[r] = new TextItems()
                    {
                        Text = "Комната №: " + receipt.GuestPeriodsInfo[r].R_RoomNumber + Environment.NewLine +
                               "Проживание" + Environment.NewLine +
                               " c: " + receipt.GuestPeriodsInfo[r].R_Arrival + " по:" + receipt.GuestPeriodsInfo[r].R_Departure
                    };
                }
                result_tmp.PreItems = textItems;
            }

            // Runs after the internet block, so the contact object set there is replaced again
            // with the same address.
            if (!string.IsNullOrEmpty(receipt.ConsumerAddress))
            {
                result_tmp.ClientInfo = new ClientInfo()
                {
                    EmailOrPhone = receipt.ConsumerAddress
                };
            }

            // Electronically follows IsEReceipt alone; whether a contact is present does not
            // matter here.
            if (receipt.IsEReceipt)
            {
                result_tmp.Electronically = true;
            }

            return result_tmp;
        }


        /// <summary>
        /// FFD 1.2 variant of GaltedorFiscalProxy. It adds measurement units and tag 1214 from the
        /// item, marking codes, and the extra payment objects 27 and 30..33.
        /// </summary>
        public AtolXFiscalCheck GaltedorFiscalProxyFFD1_2(ref Receipt receipt)
        {
            // Compared with GaltedorFiscalProxy, the tax index lookup goes through
            // GetNDSByIndxConfig, the item's own payment method number is kept unless the first
            // item's code is 1 or 4, a hex code or marking type forces commodityWithMarking, and
            // ClientInfo always stays an object. Header values still come from Items[0], and
            // TotalSum is overwritten per item in the same way.
            Log.Debug("Выполняется GaltedorFiscalProxyFFD1_2()");
            Log.Debug("Параметры: {@Receipt}", receipt);
            //СНО
            int sno = receipt.Items[0].TaxSystemNum;
            if (sno == 99)
            {
                //Назначаем СНО по умолчанию
                sno = Atol10XConfig.SnoDefault;
            }

            //Переопределяем название для Аванса
            if (receipt.Items[0].OperationCode == 1 || receipt.Items[0].OperationCode == 2)
            {
                receipt.Items[0].Item = Atol10XConfig.SubAdvanceTitle;
            }

            string taxationType = "";
            switch (sno)
            {
                case 0:
                    taxationType = "osn";
                    break;

                case 1:
                    taxationType = "usnIncome";
                    break;

                case 2:
                    taxationType = "usnIncomeOutcome";
                    break;

                case 3:
                    taxationType = "envd";
                    break;

                case 4:
                    taxationType = "esn";
                    break;

                case 5:
                    taxationType = "patent";
                    break;

                default:
                    Log.Error($@"Неизвестная СНО: {sno}");
                    break;
            }

            // Same payment-type mapping as GaltedorFiscalProxy; both copies must change together.
            var ekType = (receipt.Items[0].AccountType == 25) ? 2 : receipt.Items[0].AccountType;
            var ekTypeText = "";
            Log.Debug($@"На входе тип оплаты: {ekType}");
            //Переопределяем тип оплаты
            if (ekType > 27) // значит вернулось значение из платежного шлюза
            {
                string galtedorType = "Не назначен! (см. TAccountType)";
                if (ekType == Atol10XConfig.PaymentTypeManualCard)
                {
                    ekType = Atol10XConfig.FrPaymentTypeCreditCard;
                    galtedorType = "Galtedor: Config.FrPaymentTypeCreditCard";
                }
                else
                if (ekType == Atol10XConfig.PaymentTypeManualCard_I)
                {
                    ekType = Atol10XConfig.FrPaymentTypeCreditCard_I;
                    galtedorType = "Galtedor: Config.FrPaymentTypeCreditCard_I";
                }
                else
                if (ekType == Atol10XConfig.PaymentTypeManualCard_II)
                {
                    ekType = Atol10XConfig.FrPaymentTypeCreditCard_II;
                    galtedorType = "Galtedor: Config.FrPaymentTypeCreditCard_II";
                }
                else
                if (ekType == Atol10XConfig.PaymentTypeManualCard_III)
                {
                    ekType = Atol10XConfig.FrPaymentTypeCreditCard_III;
                    galtedorType = "Galtedor: Config.FrPaymentTypeCreditCard_III";
                }

                if (ekType >= 5)
                {
                    //нужно иключить Enum.atCash
                    ekType--;
                }

                switch (ekType)
                {
                    case (int)AtolPaymentTypes.cash:
                        ekTypeText = "cash";
                        break;

                    case (int)AtolPaymentTypes.electronically:
                        ekTypeText = "electronically";
                        break;

                    case (int)AtolPaymentTypes.prepaid:
                        ekTypeText = "prepaid";
                        break;

                    case (int)AtolPaymentTypes.credit:
                        ekTypeText = "credit";
                        break;

                    case (int)AtolPaymentTypes.other:
                        ekTypeText = "other";
                        break;

                    case (int)AtolPaymentTypes.payment_5:
                        ekTypeText = "5";
                        break;

                    case (int)AtolPaymentTypes.payment_6:
                        ekTypeText = "6";
                        break;

                    case (int)AtolPaymentTypes.payment_7:
                        ekTypeText = "7";
                        break;

                    case (int)AtolPaymentTypes.payment_8:
                        ekTypeText = "8";
                        break;

                    case (int)AtolPaymentTypes.payment_9:
                        ekTypeText = "9";
                        break;

                    default:
                        break;
                }
                Log.Debug("Тип платежа преобразован к : {PaymentType} {Pt}", ekTypeText, galtedorType);
            }
            else
            {
                //Проверка значений по старинке (значит используем старый режим)
                switch (ekType)
                {
                    case 2: //предоплата
                        {
                            ekTypeText = "prepaid";
                        }
                        break;

                    case 3: //банковская карта
                        {
                            ekTypeText = "electronically";
                        }
                        break;

                    case 4: //кредит
                        {
                            ekTypeText = "credit";
                        }
                        break;

                    case 5: //наличные
                        {
                            ekTypeText = "cash";
                        }
                        break;

                    case 15: //путевка
                        {
                            ekTypeText = "other";
                        }
                        break;

                    case 27:
                        {
                            ekTypeText = "electronically";
                        }
                        break;

                    default:
                        ekTypeText = "electronically";
                        Log.Warning($@"Назначаем тип оплаты: Электронными для полученного типа {ekTypeText} Эдель [atCash,atCreditCard,...]");
                        break;
                }

            }

            Log.Debug("В итоге назначен тип платежа: {Pt} по {Type}", ekTypeText, ekType);

            Payments pays = new Payments()
            {
                Type = ekTypeText,
            };

            AtolXItems[] items = new AtolXItems[receipt.Items.Length];
            for (int i = 0; i < receipt.Items.Length; i++)
            {
                // Same scaling by 100 as in GaltedorFiscalProxy.
                var ndsPrintPos = (int)receipt.Items[i].NDSPrint;
                ndsPrintPos *= 100;
                var ndsTitle = "";
                var taxVal = ndsPrintPos;

                // Advances and advance refunds again take the configured VatDefault instead of
                // their own rate.
                if (receipt.Items[i].OperationCode == 1 || receipt.Items[i].OperationCode == 2 || receipt.Items[i].TypeCheck == 5)
                {
                    var comment = "Аванса";
                    if (receipt.Items[i].TypeCheck == 5) comment = "Возврата аванса";

                    //Резервируем / назначаем позицию налога по умолчанию!
                    Log.Information($@"Назначаем позицию налога №: {Atol10XConfig.VatDefault} для {comment}");
                    // Unknown indexes give "" from GetNDSByIndxConfig, without the warning
                    // GaltedorFiscalProxy logs.
                    ndsTitle = GetNDSByIndxConfig(Atol10XConfig.VatDefault);
                }
                else
                {
                    //проверка ставки НДС
                    switch (taxVal)
                    {
                        // Same rate table as GaltedorFiscalProxy, including the prepayment
                        // variants under UseFullPrepaymentNDS.
                        case -100:     //атПРЕДМЕТРАСЧЕТАНДС_НЕТ - без НДС
                            ndsTitle = "none";
                            break;

                        case 0:     //атПРЕДМЕТРАСЧЕТАНДС_0 - НДС по ставке 0%
                            {
                                ndsTitle = "vat0";
                            }
                            break;
                        case 500: //атПРЕДМЕТРАСЧЕТАНДС_5 - расчетная ставка 5/105 (5%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat105";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat105";
                                }
                                else
                                {
                                    ndsTitle = "vat5";
                                }
                            }
                            break;

                        case 700: //атПРЕДМЕТРАСЧЕТАНДС_7 расчетная ставка 7/107 (7%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat107";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat107";
                                }
                                else
                                {
                                    ndsTitle = "vat7";
                                }
                            }
                            break;

                        case 1000: //атПРЕДМЕТРАСЧЕТАНДС_10 - расчетная ставка 10/110 (10%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat110";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat110";
                                }
                                else
                                {
                                    ndsTitle = "vat10";
                                }
                            }
                            break;

                        case 2000: //атПРЕДМЕТРАСЧЕТАНДС_20 НДС 20 / 120 (20%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat120";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat120";
                                }
                                else
                                {
                                    ndsTitle = "vat20";
                                }
                            }
                            break;
                        case 1800: //атПРЕДМЕТРАСЧЕТАНДС_18 НДС 18% (tax18)
                            {
                                ndsTitle = "vat18";
                            }
                            break;
                        case 11800: //атПРЕДМЕТРАСЧЕТАНДС_18118 - расчетная ставка 18/118 (18%)
                            {
                                ndsTitle = "vat118";
                            }
                            break;

                        case 11000: //атПРЕДМЕТРАСЧЕТАНДС_10110 - расчетная ставка 10/110 (10%)
                            {
                                ndsTitle = "vat110";
                            }
                            break;

                        case 2200: //атПРЕДМЕТРАСЧЕТАНДС_22 НДС 22 / 122 (22%)
                            {
                                if (receipt.IsRefundFullPrepayment && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat122";
                                }
                                else
                                    if (receipt.Items[i].OperationCode == 4 && Atol10XConfig.UseFullPrepaymentNDS)
                                {
                                    ndsTitle = "vat122";
                                }
                                else
                                {
                                    ndsTitle = "vat22";
                                }
                            }
                            break;

                        default:
                            break;
                    }
                    Log.Debug("По taxVal = {V} назначен ndsTitle = {X}", taxVal, ndsTitle);
                }


                // Adds ids 27 and 30..33 to GaltedorFiscalProxy's table; 28 and 29 are not mapped
                // and leave the object empty with a warning.
                int po = receipt.Items[i].PaymentObjectId;
                string po_str = "";
                switch (receipt.Items[i].OperationCode)
                {
                    case 1:     //код =  1 - агентский Аванс
                    case 2:     //код =  2 - агентский Аванс по маркировке
                        {
                            po_str = "payment"; //платеж (по документации XSD)
                        }
                        break;

                    case 0:     //код =  0 - Продажа
                    case 5:     //код =  5 - Возврат
                        {
                            switch (po)
                            {
                                case 1:  //Товар
                                    po_str = "commodity";
                                    break;

                                case 2: //Подакцизный товар
                                    po_str = "excise";
                                    break;

                                case 3: //Работа
                                    po_str = "job";
                                    break;

                                case 4: //Услуга
                                    po_str = "service";
                                    break;

                                case 5: //Ставка в азартной игре
                                    po_str = "gamblingBet";
                                    break;

                                case 6: //Выигрыш в азартной игре
                                    po_str = "gamblingPrize";
                                    break;

                                case 7: //Лотерейный билет
                                    po_str = "lottery";
                                    break;

                                case 8: //Выигрыш в лотерее
                                    po_str = "lotteryPrize";
                                    break;

                                case 9: //Результаты интеллектуальной деятельности
                                    po_str = "intellectualActivity";
                                    break;

                                case 10: //Платеж
                                    po_str = "payment";
                                    break;

                                case 11: //Агентское вознаграждение
                                    po_str = "agentCommission";
                                    break;

                                case 12: //Несколько вариантов
                                    po_str = "composite";
                                    break;

                                case 13: //Другой предмет
                                    po_str = "another";
                                    break;

                                case 14: //Имущественное право
                                    po_str = "proprietaryLaw";
                                    break;

                                case 15: //Внереализационный доход
                                    po_str = "nonOperatingIncome";
                                    break;

                                case 16: //Страховые взносы
                                    po_str = "otherContributions";
                                    break;

                                case 17: //Торговый сбор
                                    po_str = "merchantTax";
                                    break;

                                case 18: //Курортный сбор
                                    po_str = "resortFee";
                                    break;

                                case 19: //Залог
                                    po_str = "deposit";
                                    break;

                                case 20: //Расход
                                    po_str = "consumption";
                                    break;

                                case 21: //ИН ПИП
                                    po_str = "soleProprietorCPIContributions";
                                    break;

                                case 22: //ИН ПСН
                                    po_str = "cpiContributions";
                                    break;

                                case 23: //ИН ПБОЮЛ
                                    po_str = "soleProprietorCMIContributions";
                                    break;

                                case 24: //ИН ОСН
                                    po_str = "cmiContributions";
                                    break;

                                case 25: //Страховые взносы ИП
                                    po_str = "csiContributions";
                                    break;

                                case 26: //Платеж казино
                                    po_str = "casinoPayment";
                                    break;

                                // Ids 30..33 split goods by excise and marking, which the marking
                                // rules below rely on.
                                case 27: //Выдача денежных средств
                                    po_str = "fundsIssuance";
                                    break;

                                case 30: //Подакцизный товар без кода маркировки
                                    po_str = "exciseWithoutMarking";
                                    break;

                                case 31: //Подакцизный товар с кодом маркировки
                                    po_str = "exciseWithMarking";
                                    break;

                                case 32: //Товар без кода маркировки
                                    po_str = "commodityWithoutMarking";
                                    break;

                                case 33: //Товар с кодом маркировки
                                    po_str = "commodityWithMarking";
                                    break;

                                default:
                                    Log.Warning($@"Получен не обрабатываемый код предмета расчета (тег 1212): {po}");
                                    break;
                            }
                        }
                        break;
                    case 4:     //код =  4 - Чек ПРЕДОПЛАТЫ
                        {
                            po_str = "payment"; //платеж (по документации XSD)
                        }
                        break;
                    default:    //на всякий случай перестрахуемся
                        {
                            po_str = "service"; //услуга
                        }
                        break;
                }
                Log.Debug("Назначен Предмета расчета (тег 1212): {Pm}  по Id = {}", po_str, po);

                var itemname = receipt.Items[i].Item;
                if (receipt.Items[i].TypeCheck == 5)  // возврат аванса
                {
                    itemname = "";                  //переопределению название товара на пустое и просто печатаем возврат
                    po_str = "payment";             //переопределею предмет расчета на payment
                }

                // PaymentObjectId 18 gives resortFee whatever the OperationCode, e.g. also for an
                // advance item that would otherwise be "payment"; the overrides further down can
                // still change it.
                if (po == 18) // поправка для курортного сбора (ФФД 1.2)
                {
                    po_str = "resortFee";
                }

                //Для исправления E1CUNF-62356
                if (!string.IsNullOrEmpty(receipt.Items[i].MarkingCodeHex) && (receipt.Items[i].PaymentObjectId != 33))
                {
                    // A hex marking code forces commodityWithMarking unless PaymentObjectId is
                    // already 33.
                    po_str = "commodityWithMarking";
                    Log.Debug("Так как у нас передается код маркировки, но тэг (1212) не равен commodityWithMarking, то принудительно выставляем тег 1212 - Маркированный товар (commodityWithMarking)!");
                }

                // PaymentMethod starts as GetTag1214ByInt of the item's own PaymentMethod number,
                // and MeasurementUnit is copied from the item; both may be changed below.
                items[i] = new AtolXItems()
                {
                    Type = "position",
                    Name = itemname, //слово Аванса в кавычках не нужно, кавычки автоматически наложатся FR'ом
                    Price = receipt.Items[i].Price,
                    MeasurementUnit = receipt.Items[i].MeasurementUnit,
                    Quantity = receipt.Items[i].Quantity,
                    Amount = receipt.Items[i].Price * (decimal)receipt.Items[i].Quantity,
                    InfoDiscountAmount = receipt.Items[i].TotalSumDisc,
                    PaymentMethod = GetTag1214ByInt(receipt.Items[i].PaymentMethod),
                    PaymentObject = po_str,
                    Tax = new Tax()
                    {
                        Type = ndsTitle,
                    }
                };

                //Проверка для Агентских нужно ли заполнять составной тег 1224 Данные поставщика- 
                //Сесли задан тег 1070 Данные агента и как минимум один из тегов в составе тега 1224 Данные поставщика
                if (receipt.Items[i].SupplierInfo != null)
                {
                    items[i].AgentInfo = new AgentInfo() { Agents = new string[] { Atol10XConfig.AgentType } };
                    // Unlike GaltedorFiscalProxy, an empty hotel phone gives no phone list, and
                    // AgentPrintOnlyINN only turns off SupplierPrint; name and phone remain in the
                    // data.
                    items[i].SupplierInfo = new SupplierInfo()
                    {
                        Phones = string.IsNullOrEmpty(receipt.Items[i].SupplierInfo.HotelPhone) ? null : new string[] { receipt.Items[i].SupplierInfo.HotelPhone },
                        Name = receipt.Items[i].SupplierInfo.Title,
                        Vatin = receipt.Items[i].SupplierInfo.Inn,
                        SupplierPrint = !Atol10XConfig.AgentPrintOnlyINN,
                    };
                    Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика)");
                }

                //PaymentMethod
                switch (receipt.Items[0].OperationCode)
                {
                    // Only codes 1 and 4 of the first item override the method; other codes keep
                    // the per-item value, whereas GaltedorFiscalProxy forces fullPayment.
                    case 1://Для Аванса:
                        items[i].PaymentMethod = "advance";
                        break;

                    case 4://Для предоплаты первого документа:
                        items[i].PaymentMethod = "prepayment";
                        break;
                }

                // Item PaymentMethod 2 sets the object to "payment" after the hex rule above, so
                // it wins over that rule, but the marking block further down can still replace it.
                if (receipt.Items[i].PaymentMethod == 2) // Оплата с компании в долг
                {
                    items[i].PaymentObject = "payment";
                }

                // An advance refund sets object and method together here, unlike
                // GaltedorFiscalProxy, where the object was changed earlier.
                if (receipt.Items[i].TypeCheck == 5)  // возврат аванса
                {
                    items[i].PaymentObject = "payment";
                    items[i].PaymentMethod = "advance"; //возвращает аванс
                    Log.Warning("Так как выполняется возврат Аванса, то назначаем (Тег 1212) = payment, (Тег 1214) = advance");
                }

                // A full-prepayment refund applies to every item and overrides the refund block
                // above.
                if (receipt.IsRefundFullPrepayment)  // возврат предоплаты 100% 
                {
                    Log.Warning("Так как выполняется возврат Предоплаты 100%, то назначаем (Тег 1212) = payment, (Тег 1214) = fullPrepayment");
                    items[i].PaymentObject = "payment";  //переопределяем предмет расчетов
                    items[i].PaymentMethod = "prepayment"; //Возвращаем приоритет первичному права на предоплату (т.к. при возврате передается neFP = 0)
                }

                //Добавлено по задаче 63505
                decimal taxsum = 0;
                // Same explicit vat18 return tax amount as in GaltedorFiscalProxy, e.g. 118 × 1
                // gives 18.
                taxsum = receipt.Items[i].Price * (decimal)receipt.Items[i].Quantity;
                Log.Debug($@"Возврат в 2019 году по ставке 18% БУДЕТ: {taxsum * 18 / 118}");
                var tmpDateNow = DateTime.Now;
                var tmpDate = new DateTime(2019, 1, 1);
                if (receipt.OperationType.Equals("sellReturn") && tmpDateNow > tmpDate && (ndsTitle == "vat18")) // для возвратов после 01.01.2019
                {
                    items[i].Tax.Sum = taxsum * 18 / 118;
                }

                // As in GaltedorFiscalProxy, each pass overwrites receipt.TotalSum and the last
                // item's value remains.
                if (Atol10XConfig.UseSno)
                {
                    //Сумма без разделения по СНО - нужна для расчетов
                    Log.Debug("Так как активирован флаг СНО, назначаем TotalSum = TotalSumBySno т.е. [{Sum}]", receipt.Items[i].TotalSumBySno);
                    receipt.TotalSum = receipt.Items[i].TotalSumBySno;
                }
                else
                {
                    receipt.TotalSum = receipt.Items[i].TotalSum;
                }

                //Добавлено по задаче Mantis-61777
                if (receipt.Items[i].MarkingCodeType > 0)
                {
                    // Marked items always end as commodityWithMarking. When there is no text code
                    // but a hex code, the hex code is converted to ASCII and sent as Base64;
                    // otherwise a text code goes through CreateImc. With neither set, ImcParams
                    // stays unset.
                    items[i].PaymentObject = "commodityWithMarking";
                    if (string.IsNullOrEmpty(receipt.Items[i].MarkingCode) && !string.IsNullOrEmpty(receipt.Items[i].MarkingCodeHex))
                    {
                        // ItemInfoCheckResult is left null, so no validation result is attached to
                        // the item here.
                        items[i].ImcParams = new ImcParams() { Imc = Convert.ToBase64String(Encoding.ASCII.GetBytes(PMSTool.HexStringToASCIIString(receipt.Items[i].MarkingCodeHex))), ItemInfoCheckResult = null };
                    }
                    else
                        if (!string.IsNullOrEmpty(receipt.Items[i].MarkingCode))
                    {
                        var markingType = (MarkingCodeType)receipt.Items[i].MarkingCodeType;
                        items[i].ImcParams = new ImcParams() { Imc = CreateImc(receipt.Items[i].MarkingCode, markingType), ItemInfoCheckResult = null };
                    }
                    // A non-empty MarkingCodeUUID becomes the single IndustryInfo entry of the
                    // item.
                    if (!string.IsNullOrEmpty(receipt.Items[i].MarkingCodeUUID))
                    {
                        items[i].IndustryInfo = new[] { new IndustryInfo() { IndustryAttribute_tag1265 = receipt.Items[i].MarkingCodeUUID } };
                    }
                }
            }


            // Payment sum and total follow the same UseSno rule as in GaltedorFiscalProxy.
            if (Atol10XConfig.UseSno)
            {
                //Сумма без разделения по СНО - нужна для расчетов
                pays.Sum = receipt.Items[0].TotalSumBySno;
            }
            else
            {
                //Сумма без разделения по СНО - нужна для расчетов
                pays.Sum = receipt.TotalSum;
            }
            // ClientInfo starts as an object with null name and INN when they are empty; unlike
            // GaltedorFiscalProxy it is never set back to null.
            var result_tmp = new AtolXFiscalCheck()
            {
                Type = receipt.OperationType,
                TaxationType = taxationType,
                IgnoreNonFiscalPrintErrors = false,
                Operator = new Operator()
                {
                    Name = receipt.CashierFio,
                    Vatin = receipt.CashierINN
                },
                ClientInfo = new ClientInfo()
                {
                    Name = string.IsNullOrEmpty(receipt.PayerName) ? null : receipt.PayerName,
                    Vatin = string.IsNullOrEmpty(receipt.PayerINN) ? null : receipt.PayerINN
                },
                Items = items,
                Payments = new Payments[] { pays },
                Total = receipt.TotalSum,
            };

            // The internet block replaces ClientInfo with a contact-only object, dropping any
            // payer name and INN.
            if (receipt.Internet)
            {
                result_tmp.Internet = true;
                result_tmp.ClientInfo = new ClientInfo()
                {
                    EmailOrPhone = receipt.ConsumerAddress
                };
                result_tmp.PaymentsPlace = receipt.PaymentsPlace;
            }

            //Печатаем QR-код (если есть)
            if (receipt.QrCodeID?.Length > 0 && receipt.QrCodeID[0].Length > 0)
            {
                //печатаем QR-код после чека
                TextItems[] textItems = new TextItems[receipt.QrCodeID.Length];
                for (var r = 0; r < receipt.QrCodeID.Length; r++)
                {
                    textItems[r] = new TextItems()
                    {
                        Alignment = "center",
                        Text = receipt.QrCodeID[r],
                    };
                }
                result_tmp.PostItems = textItems;

            }

            //  Периоды проживания гостей
            if (Atol10XConfig.PrintGuestPeriodsInfoOnCheck && receipt.GuestPeriodsInfo?.Length > 0)
            {
                TextItems[] textItems = new TextItems[receipt.GuestPeriodsInfo.Length];
                for (var r = 0; r < receipt.GuestPeriodsInfo.Length; r++)
                {
                    textItems[r] = new TextItems()
                    {
                        Text = "Комната №: " + receipt.GuestPeriodsInfo[r].R_RoomNumber + Environment.NewLine +
                               "Проживание" + Environment.NewLine +
                               " c: " + receipt.GuestPeriodsInfo[r].R_Arrival + " по:" + receipt.GuestPeriodsInfo[r].R_Departure
                    };
                }
                result_tmp.PreItems = textItems;
            }

            // The contact is attached only for electronic receipts and is written into the
            // existing ClientInfo, which keeps payer name and INN unless the internet block above
            // already replaced the object.
            if (!string.IsNullOrEmpty(receipt.ConsumerAddress) && receipt.IsEReceipt)
            {
                result_tmp.Electronically = true;
                result_tmp.ClientInfo.EmailOrPhone = receipt.ConsumerAddress;
            }

            return result_tmp;
        }

        //Преобразование данных веб-клиента в чек ФР
        public AtolXFiscalCheck JalrevexFiscalProxy(ref Receipt receipt)
        {
            //СНО
            int sno = receipt.Items[0].TaxSystemNum;

            // Converts a receipt from the web client source into the FFD 1.05 JSON model. Unlike
            // the other proxies it takes the payment type from receipt.TypeClosePayment and the
            // payment object text directly from each item, uses rates unscaled, and can put the
            // receipt's FiscalDocNumber in front as an additional attribute. An unhandled payment
            // type returns null, which the payment methods report as failure.
            if (sno == 99)
            {
                sno = Atol10XConfig.SnoDefault;
            }

            // Same tax system table as the other proxies; 99 was replaced by SnoDefault above.
            string taxationType = "";
            switch (sno)
            {
                case 0:
                    taxationType = "osn";
                    break;

                case 1:
                    taxationType = "usnIncome";
                    break;

                case 2:
                    taxationType = "usnIncomeOutcome";
                    break;

                case 3:
                    taxationType = "envd";
                    break;

                case 4:
                    taxationType = "esn";
                    break;

                case 5:
                    taxationType = "patent";
                    break;

                default:
                    Log.Error($@"Неизвестная СНО: {sno}");
                    break;
            }

            // Always exactly one payment entry.
            Payments[] payments = new Payments[1];
            var ekType = receipt.TypeClosePayment;
            var ekTypeText = "";
            //Переопределяем тип оплаты
            if (ekType >= 5)
            {
                //CASH=5 недоступен, смещаем значение
                ekType--;
            }

            // The shift by one has already happened, so "finalsettlement" always ends as prepaid
            // whatever TypeClosePayment held. Examples: 6 is matched as 5; 26 becomes 25, which
            // the extra case below maps to prepaid.
            if ("finalsettlement".Equals(receipt.PaymentMethod))
            {
                ekType = (int)AtolPaymentTypes.prepaid;
            }

            // Matched against the AtolPaymentTypes members, with 25 added as a second way to reach
            // prepaid.
            switch (ekType)
            {
                case (int)AtolPaymentTypes.cash:
                    {
                        ekTypeText = "cash";
                    }
                    break;

                case (int)AtolPaymentTypes.electronically:
                    {
                        ekTypeText = "electronically";
                    }
                    break;

                // case 25 is reached only from TypeClosePayment 26, after the shift by one.
                case (int)AtolPaymentTypes.prepaid:
                case 25:
                    {
                        ekTypeText = "prepaid";
                    }
                    break;

                case (int)AtolPaymentTypes.credit:
                    {
                        ekTypeText = "credit";
                    }
                    break;

                case (int)AtolPaymentTypes.other:
                    {
                        ekTypeText = "other";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_5:
                    {
                        ekTypeText = "5";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_6:
                    {
                        ekTypeText = "6";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_7:
                    {
                        ekTypeText = "7";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_8:
                    {
                        ekTypeText = "8";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_9:
                    {
                        ekTypeText = "9";
                    }
                    break;

                default:
                    // Any number without a case aborts the whole conversion with null.
                    Log.Warning($@"Необрабатывемый тип оплаты {ekTypeText} Эдель [atCash,atCreditCard,...]");
                    return null;
            }

            //Сумма без разделения по СНО - нужна для расчетов
            if (Atol10XConfig.UseSno && (receipt.Items[0].TotalSumBySno > 0))
            {
                //Сумма без разделения по СНО - нужна для расчетов
                payments[0] = new Payments()
                {
                    Type = ekTypeText,
                    Sum = receipt.Items[0].TotalSumBySno,
                };
            }
            else
            {
                //Сумма без разделения по СНО - нужна для расчетов
                payments[0] = new Payments()
                {
                    Type = ekTypeText,
                    Sum = receipt.TotalSum,
                };
            }

            // i walks receipt.Items while j walks the output array. With FiscalDocNumber above 0
            // the output gets one extra leading entry of type additionalAttribute holding that
            // number, and j starts at 1. Example: three items and FiscalDocNumber 77 give four
            // entries, items 0..2 stored at 1..3. PaymentSNO and RefundSNO set FiscalDocNumber to
            // 0 on their partial receipts, so those checks never carry this entry.
            int i = 0;
            int iFirst = 0; //Признак первой позиции
            int N = receipt.Items.Length; //Кол-во позиций
            AtolXItems[] items = new AtolXItems[receipt.Items.Length];

            if (receipt.FiscalDocNumber > 0)
            {
                iFirst = 1;
                N = receipt.Items.Length + 1;
                items = new AtolXItems[receipt.Items.Length + 1];
                items[0] = new AtolXItems()
                {
                    Type = "additionalAttribute",
                    Value = receipt.FiscalDocNumber.ToString(),
                };
            }

            for (int j = iFirst; j < N; j++)
            {
                // Rates arrive unscaled: -1, 0, 5, 7, 10, 18, 20 and the computed 105, 107, 110,
                // 118, 120. Any other value, 22 included, leaves the tax type empty.
                var ndsPrintPos = Convert.ToInt16(receipt.Items[i].NDSPrint);
                var ndsTitle = "";

                //проверка ставки НДС
                switch (ndsPrintPos)
                {
                    case -1:     //атПРЕДМЕТРАСЧЕТАНДС_НЕТ - без НДС
                        {
                            ndsTitle = "none";
                        }
                        break;

                    case 0:     //атПРЕДМЕТРАСЧЕТАНДС_0 - НДС по ставке 0%
                        {
                            ndsTitle = "vat0";
                        }
                        break;

                    case 5: //атПРЕДМЕТРАСЧЕТАНДС_5 - расчетная ставка 5/105 (5%)
                        {
                            ndsTitle = "vat5";
                        }
                        break;

                    case 7: //атПРЕДМЕТРАСЧЕТАНДС_7 расчетная ставка 7/107 (7%)
                        {
                            ndsTitle = "vat7";
                        }
                        break;

                    case 10: //атПРЕДМЕТРАСЧЕТАНДС_10 - расчетная ставка 10/110 (10%)
                        {
                            ndsTitle = "vat10";
                        }
                        break;

                    case 20: //атПРЕДМЕТРАСЧЕТАНДС_20 НДС 20 / 120 (20%)
                        {
                            ndsTitle = "vat20";
                        }
                        break;

                    case 18: //атПРЕДМЕТРАСЧЕТАНДС_18 НДС 18% (tax18)
                        {
                            ndsTitle = "vat18";
                        }
                        break;

                    case 118: //атПРЕДМЕТРАСЧЕТАНДС_18118 - расчетная ставка 18/118 (18%)
                        {
                            ndsTitle = "vat118";
                        }
                        break;

                    case 110: //атПРЕДМЕТРАСЧЕТАНДС_10110 - расчетная ставка 10/110 (10%)
                        {
                            ndsTitle = "vat110";
                        }
                        break;

                    case 120: //атПРЕДМЕТРАСЧЕТАНДС_20 НДС 20 / 120 (20%)
                        {
                            ndsTitle = "vat120";
                        }
                        break;

                    case 105: //атПРЕДМЕТРАСЧЕТАНДС_105 - расчетная ставка 5/105 (5%)
                        {
                            ndsTitle = "vat105";
                        }
                        break;

                    case 107: //атПРЕДМЕТРАСЧЕТАНДС_107 - расчетная ставка 7/107 (7%)
                        {
                            ndsTitle = "vat107";
                        }
                        break;

                    default:
                        break;
                }

                //Своя обработка локальной ставки НДС
                if (receipt.Items[i].PaymentMethod == 3 && Atol10XConfig.UseJalrevexLocalNDS)
                {
                    // With UseJalrevexLocalNDS, items whose PaymentMethod number is 3 take the
                    // configured VatDefault rate instead of their own.
                    ndsTitle = GetNDSByIndxConfig(Atol10XConfig.VatDefault);
                }

                // Price is rounded to two decimals with halves away from zero (10.005 becomes
                // 10.01), while Amount multiplies the unrounded price.
                items[j] = new AtolXItems()
                {
                    Type = "position",
                    Name = receipt.Items[i].Item,
                    Price = Math.Round(receipt.Items[i].Price, 2, MidpointRounding.AwayFromZero),
                    Quantity = receipt.Items[i].Quantity,
                    Amount = receipt.Items[i].Price * (decimal)receipt.Items[i].Quantity,
                    InfoDiscountAmount = receipt.Items[i].TotalSumDisc,
                    PaymentMethod =  GetTag1214ByInt(receipt.Items[i].PaymentMethod),
                    PaymentObject = receipt.Items[i].PaymentObject,
                    Tax = new Tax()
                    {
                        Type = ndsTitle,
                    },
                };

                // Advance-type methods force the object to "payment", and "finalsettlement" is
                // rewritten to fullPayment with the object kept.
                switch (items[j].PaymentMethod)
                {
                    case "fullPrepayment":      //необязательный к использованию
                    case "advance":             //необязательный к использованию
                        items[j].PaymentObject = "payment"; //обязательный к использованию
                        break;
                    case "prepayment":
                        items[j].PaymentMethod = "prepayment";
                        items[j].PaymentObject = "payment"; //обязательный к использованию
                        break;

                    case "finalsettlement":    //типы платежа в кредит должны отображаться в PaymentMethod "fullPayment"
                        items[j].PaymentMethod = "fullPayment"; //Без предоплаты
                        break;

                    default:
                        break;
                }

                //Проверка для Агентских нужно ли заполнять составной тег 1224 Данные поставщика- 
                //Сесли задан тег 1070 Данные агента и как минимум один из тегов в составе тега 1224 Данные поставщика

                //Агент из данных позиции
                if (receipt.Items[i].SupplierInfo != null)
                {
                    // Supplier data on the item takes precedence; with JalrevexUseDefaultAgent and
                    // a hotel name on the receipt, the receipt's hotel becomes the supplier
                    // instead.
                    items[j].AgentInfo = new AgentInfo() { Agents = new string[] { Atol10XConfig.AgentType } };
                    items[j].SupplierInfo = new SupplierInfo()
                    {
                        Phones = new string[] { receipt.Items[i].SupplierInfo.HotelPhone },
                        Name = receipt.Items[i].SupplierInfo.Name,
                        Vatin = receipt.Items[i].SupplierInfo.Inn,
                        SupplierPrint = !Atol10XConfig.AgentPrintOnlyINN,
                    };
                    Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика)");
                }
                else if (Atol10XConfig.JalrevexUseDefaultAgent && !string.IsNullOrEmpty(receipt.HotelName)) // Агента из УК
                {
                    // AgentPrintOnlyINN removes name and phone only for this default supplier, not
                    // for supplier data taken from the item.
                    items[j].AgentInfo = new AgentInfo() { Agents = new string[] { Atol10XConfig.AgentType } };
                    items[j].SupplierInfo = new SupplierInfo()
                    {
                        Phones = new string[] { receipt.HotelPhone },
                        Name = receipt.HotelName,
                        Vatin = receipt.HotelInn,
                        SupplierPrint = !Atol10XConfig.AgentPrintOnlyINN,
                    };
                    if (Atol10XConfig.AgentPrintOnlyINN)
                    {
                        items[j].SupplierInfo.Phones = null;
                        items[j].SupplierInfo.Name = null;
                    }
                    Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика) для локального Агента.");
                }

                //При возврате предоплаты переопределяем на первично - пришел флаг - возврат полной оплаты а не аванса
                if (receipt.IsRefundFullPrepayment)  // возврат предоплаты 100% 
                {
                    // Applied last among the method rules, so it wins over the mapping above for
                    // every item.
                    items[j].PaymentMethod = "prepayment"; //Возвращаем приоритет первичному права на предоплату (т.к. при возврате передается neFP = 0)
                    items[j].PaymentObject = "payment";  //переопределяем предмет расчетов
                }

                //Добавлено по задаче 63505
                decimal taxsum = 0;
                taxsum = receipt.Items[i].Price * (decimal)receipt.Items[i].Quantity;
                Log.Debug($@"Возврат в 2019 году по ставке 18% БУДЕТ: {taxsum * 18 / 118}");
                var tmpDateNow = DateTime.Now;
                var tmpDate = new DateTime(2019, 1, 1);
                // Same explicit vat18 return tax amount as in the other proxies.
                if (receipt.OperationType.Equals("sellReturn") && tmpDateNow > tmpDate && (ndsTitle == "vat18")) // для возвратов после 01.01.2019
                {
                    items[j].Tax.Sum = taxsum * 18 / 118;
                }
                // i advances together with j, so the two indexes always differ by iFirst.
                i++;
            }

            // Total uses the same rule as the payment sum: the first item's TotalSumBySno with
            // UseSno when it is above 0, otherwise receipt.TotalSum. PaymentsPlace is sent only
            // for internet sales.
            var result_tmp = new AtolXFiscalCheck()
            {
                Type = receipt.OperationType,
                TaxationType = taxationType,
                IgnoreNonFiscalPrintErrors = false,
                Internet = receipt.Internet,
                PaymentsPlace = receipt.Internet ? receipt.PaymentsPlace : null,
                Operator = new Operator()
                {
                    Name = receipt.CashierFio,
                    Vatin = receipt.CashierINN
                },
                Items = items,
                Payments = payments,
                Total = Atol10XConfig.UseSno && receipt.Items[0].TotalSumBySno > 0 ?
                receipt.Items[0].TotalSumBySno : receipt.TotalSum
            };

            // PreItems are copied field by field into text items printed before the receipt.
            if (receipt.PreItems?.Length > 0)
            {
                //печатаем строки перед чеком
                TextItems[] textItems = new TextItems[receipt.PreItems.Length];
                for (var r = 0; r < textItems.Length; r++)
                {
                    textItems[r] = new TextItems()
                    {
                        Type = receipt.PreItems[r].type,
                        Alignment = receipt.PreItems[r].alignment,
                        Text = receipt.PreItems[r].text,
                    };
                }
                result_tmp.PreItems = textItems;
            }

            //Печатаем QR-код (если есть)
            if (receipt.QrCodeID?.Length > 0 && receipt.QrCodeID[0].Length > 0)
            {
                //печатаем QR-код после чека
                TextItems[] textItems = new TextItems[receipt.QrCodeID.Length];
                // Each QrCodeID entry becomes a centred text item after the receipt, as in the
                // other proxies.
                for (var r = 0; r < receipt.QrCodeID.Length; r++)
                {
                    textItems[r] = new TextItems()
                    {
                        Alignment = "center",
                        Text = receipt.QrCodeID[r],
                    };
                }
                result_tmp.PostItems = textItems;

            }

            // Payer name or INN creates ClientInfo; without either it starts as null and is
            // created below only if a contact has to be attached.
            if (receipt.PayerName?.Length > 0 || receipt.PayerINN?.Length > 0)
            {
                result_tmp.ClientInfo = new ClientInfo()
                {
                    Name = receipt.PayerName,
                    Vatin = receipt.PayerINN
                };
            }
            else
            {
                result_tmp.ClientInfo = null;
            }
            // Without a consumer address the check carries no contact and Electronically is left
            // at its default.
            if (!string.IsNullOrEmpty(receipt.ConsumerAddress))
            {
                // The address is attached only for e-receipts or internet sales. Electronically
                // follows IsEReceipt, so an internet sale can still print on paper.
                if (receipt.IsEReceipt || receipt.Internet)
                {
                    result_tmp.Electronically = receipt.IsEReceipt;  //выявление источника чека (E- ЭЛЕКТРОННЫЙ Прочерк - БУМАЖНЫЙ)

                    // The contact is added to an existing payer object instead of replacing it, so
                    // payer name and INN are kept.
                    if (result_tmp.ClientInfo == null)
                    {
                        result_tmp.ClientInfo = new ClientInfo() { EmailOrPhone = receipt.ConsumerAddress };
                    }
                    else
                    {
                        result_tmp.ClientInfo.EmailOrPhone = receipt.ConsumerAddress;
                    }
                }
            }

            return result_tmp;
        }


        //Преобразование данных веб-клиента в чек ФР (ФФД 1.2)
        public AtolXFiscalCheck JalrevexFiscalProxyFFD1_2(ref Receipt receipt)
        {
            //СНО
            int sno = receipt.Items[0].TaxSystemNum;

            // FFD 1.2 version of JalrevexFiscalProxy. It adds the 22/122 rates, chooses the
            // computed rate for prepayment-style items, parses measurement units, attaches marking
            // codes, keeps resortFee and forces commodityWithMarking for hex codes. Item supplier
            // data is used only when it has an INN, and ClientInfo is always created.
            if (sno == 99)
            {
                sno = Atol10XConfig.SnoDefault;
            }

            string taxationType = "";
            switch (sno)
            {
                case 0:
                    taxationType = "osn";
                    break;

                case 1:
                    taxationType = "usnIncome";
                    break;

                case 2:
                    taxationType = "usnIncomeOutcome";
                    break;

                case 3:
                    taxationType = "envd";
                    break;

                case 4:
                    taxationType = "esn";
                    break;

                case 5:
                    taxationType = "patent";
                    break;

                default:
                    Log.Error($@"Неизвестная СНО: {sno}");
                    break;
            }

            Payments[] payments = new Payments[1];
            // Same payment-type rules as JalrevexFiscalProxy; the two copies must stay in step.
            var ekType = receipt.TypeClosePayment;
            var ekTypeText = "";
            //Переопределяем тип оплаты
            if (ekType >= 5)
            {
                //CASH=5 недоступен, смещаем значение
                ekType--;
            }

            // Example as before: TypeClosePayment 26 becomes 25 and then prepaid.
            if ("finalsettlement".Equals(receipt.PaymentMethod))
            {
                ekType = (int)AtolPaymentTypes.prepaid;
            }

            switch (ekType)
            {
                case (int)AtolPaymentTypes.cash:
                    {
                        ekTypeText = "cash";
                    }
                    break;

                case (int)AtolPaymentTypes.electronically:
                    {
                        ekTypeText = "electronically";
                    }
                    break;

                case (int)AtolPaymentTypes.prepaid:
                case 25:
                    {
                        ekTypeText = "prepaid";
                    }
                    break;

                case (int)AtolPaymentTypes.credit:
                    {
                        ekTypeText = "credit";
                    }
                    break;

                case (int)AtolPaymentTypes.other:
                    {
                        ekTypeText = "other";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_5:
                    {
                        ekTypeText = "5";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_6:
                    {
                        ekTypeText = "6";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_7:
                    {
                        ekTypeText = "7";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_8:
                    {
                        ekTypeText = "8";
                    }
                    break;

                case (int)AtolPaymentTypes.payment_9:
                    {
                        ekTypeText = "9";
                    }
                    break;

                default:
                    Log.Warning($@"Необрабатывемый тип оплаты {ekTypeText} Эдель [atCash,atCreditCard,...]");
                    // An unhandled type returns null and the calling method reports that no check
                    // could be built.
                    return null;
            }

            //Сумма без разделения по СНО - нужна для расчетов
            if (Atol10XConfig.UseSno && (receipt.Items[0].TotalSumBySno > 0))
            {
                //Сумма без разделения по СНО - нужна для расчетов
                payments[0] = new Payments()
                {
                    Type = ekTypeText,
                    Sum = receipt.Items[0].TotalSumBySno,
                };
            }
            else
            {
                //Сумма без разделения по СНО - нужна для расчетов
                payments[0] = new Payments()
                {
                    Type = ekTypeText,
                    Sum = receipt.TotalSum,
                };
            }

            // Same index scheme as JalrevexFiscalProxy, including the leading additionalAttribute
            // entry when FiscalDocNumber is above 0.
            int i = 0;
            int iFirst = 0; //Признак первой позиции
            int N = receipt.Items.Length; //Кол-во позиций
            AtolXItems[] items = new AtolXItems[receipt.Items.Length];

            // PaymentSNO and RefundSNO clear FiscalDocNumber on their partial receipts, so this
            // branch does not apply to them.
            if (receipt.FiscalDocNumber > 0)
            {
                iFirst = 1;
                N = receipt.Items.Length + 1;
                items = new AtolXItems[receipt.Items.Length + 1];
                items[0] = new AtolXItems()
                {
                    Type = "additionalAttribute",
                    Value = receipt.FiscalDocNumber.ToString(),
                };
            }

            for (int j = iFirst; j < N; j++)
            {
                var ndsPrintPos = Convert.ToInt16(receipt.Items[i].NDSPrint);
                var ndsTitle = "";
                // PaymentMethod numbers 1, 2 and 3 count as prepayment-style; for the plain rates
                // 5, 7, 10, 18, 20 and 22 they select the computed variant. Example: NDSPrint 20
                // with PaymentMethod 2 gives vat120, with PaymentMethod 4 vat20.
                var isPrepayment = (receipt.Items[i].PaymentMethod == 1 ||
                               receipt.Items[i].PaymentMethod == 2 ||
                               receipt.Items[i].PaymentMethod == 3);

                //проверка ставки НДС
                switch (ndsPrintPos)
                {
                    case -1:     //атПРЕДМЕТРАСЧЕТАНДС_НЕТ - без НДС
                        {
                            ndsTitle = "none";
                        }
                        break;

                    case 0:     //атПРЕДМЕТРАСЧЕТАНДС_0 - НДС по ставке 0%
                        {
                            ndsTitle = "vat0";
                        }
                        break;

                    case 5: //атПРЕДМЕТРАСЧЕТАНДС_5 - расчетная ставка 5/105 (5%)
                        {
                            ndsTitle = isPrepayment ? "vat105" : "vat5";
                        }
                        break;

                    case 7: //атПРЕДМЕТРАСЧЕТАНДС_7 расчетная ставка 7/107 (7%)
                        {
                            ndsTitle = isPrepayment ? "vat107" : "vat7";
                        }
                        break;

                    case 10: //атПРЕДМЕТРАСЧЕТАНДС_10 - расчетная ставка 10/110 (10%)
                        {
                            ndsTitle = isPrepayment ? "vat110" : "vat10";
                        }
                        break;

                    case 20: //атПРЕДМЕТРАСЧЕТАНДС_20 НДС 20 / 120 (20%)
                        {
                            ndsTitle = isPrepayment ? "vat120" : "vat20";
                        }
                        break;

                    case 18: //атПРЕДМЕТРАСЧЕТАНДС_18 НДС 18% (tax18)
                        {
                            // 18 percent follows the same rule: prepayment-style items get vat118.
                            ndsTitle = isPrepayment ? "vat118" : "vat18";
                        }
                        break;

                    case 118: //атПРЕДМЕТРАСЧЕТАНДС_18118 - расчетная ставка 18/118 (18%)
                        {
                            ndsTitle = "vat118";
                        }
                        break;

                    case 110: //атПРЕДМЕТРАСЧЕТАНДС_10110 - расчетная ставка 10/110 (10%)
                        {
                            ndsTitle = "vat110";
                        }
                        break;

                    case 120: //атПРЕДМЕТРАСЧЕТАНДС_20 НДС 20 / 120 (20%)
                        {
                            ndsTitle = "vat120";
                        }
                        break;

                    case 105: //атПРЕДМЕТРАСЧЕТАНДС_105 - расчетная ставка 5/105 (5%)
                        {
                            ndsTitle = "vat105";
                        }
                        break;

                    case 107: //атПРЕДМЕТРАСЧЕТАНДС_107 - расчетная ставка 7/107 (7%)
                        {
                            ndsTitle = "vat107";
                        }
                        break;

                    case 22: // атПРЕДМЕТРАСЧЕТАНДС_22 НДС 22% (tax22)
                        {
                            ndsTitle = isPrepayment ? "vat122" : "vat22";
                        }
                        break;

                    // An explicit 122 always gives vat122, whatever the payment method.
                    case 122: //атПРЕДМЕТРАСЧЕТАНДС_122 - НДС плюс 22 / 122 (22%)
                        {
                            ndsTitle = "vat122";
                        }
                        break;

                    default:
                        break;
                }

                //Своя обработка локальной ставки НДС
                if (receipt.Items[i].PaymentMethod == 3 && Atol10XConfig.UseJalrevexLocalNDS)
                {
                    // The local VatDefault override comes after the table and replaces its result
                    // for PaymentMethod 3.
                    ndsTitle = GetNDSByIndxConfig(Atol10XConfig.VatDefault);
                }


                // Price rounding and Amount follow JalrevexFiscalProxy: the price sent is rounded,
                // the amount uses the unrounded price.
                items[j] = new AtolXItems()
                {
                    Type = "position",
                    Name = receipt.Items[i].Item,
                    Price = Math.Round(receipt.Items[i].Price, 2, MidpointRounding.AwayFromZero),
                    Quantity = receipt.Items[i].Quantity,
                    Amount = receipt.Items[i].Price * (decimal)receipt.Items[i].Quantity,
                    InfoDiscountAmount = receipt.Items[i].TotalSumDisc,
                    PaymentMethod = GetTag1214ByInt(receipt.Items[i].PaymentMethod),
                    PaymentObject = receipt.Items[i].PaymentObject,
                    Tax = new Tax()
                    {
                        Type = ndsTitle,
                    },
                };

                // UnitMeasurementStr is trimmed of spaces and used only when it parses as an
                // integer; e.g. " 796 " gives 796, while "pcs" leaves MeasurementUnit unset here.
                if (!string.IsNullOrEmpty(receipt.Items[i].UnitMeasurementStr) && (int.TryParse(receipt.Items[i].UnitMeasurementStr.Trim(' '), out int tmpMeasurementUnit)))
                {
                    items[j].MeasurementUnit = tmpMeasurementUnit;
                }

                // Same method-to-object rules as JalrevexFiscalProxy.
                switch (items[j].PaymentMethod)
                {
                    case "fullPrepayment":      //необязательный к использованию
                    case "advance":             //необязательный к использованию
                        items[j].PaymentObject = "payment"; //обязательный к использованию
                        break;
                    case "prepayment":
                        items[j].PaymentMethod = "prepayment";
                        items[j].PaymentObject = "payment"; //обязательный к использованию
                        break;

                    case "finalsettlement":    //типы платежа в кредит должны отображаться в PaymentMethod "fullPayment"
                        items[j].PaymentMethod = "fullPayment"; //Без предоплаты
                        break;

                    default:
                        break;
                }

                //Проверка для Агентских нужно ли заполнять составной тег 1224 Данные поставщика- 
                //Сесли задан тег 1070 Данные агента и как минимум один из тегов в составе тега 1224 Данные поставщика

                //Агент из данных позиции
                if ((receipt.Items[i].SupplierInfo != null) && !string.IsNullOrEmpty(receipt.Items[i].SupplierInfo.Inn))
                {
                    // Item supplier data counts only with a non-empty INN; otherwise the
                    // default-agent rule below may apply.
                    items[j].AgentInfo = new AgentInfo() { Agents = new string[] { Atol10XConfig.AgentType } };
                    items[j].SupplierInfo = new SupplierInfo()
                    {
                        Phones = new string[] { receipt.Items[i].SupplierInfo.HotelPhone },
                        Name = receipt.Items[i].SupplierInfo.Name,
                        Vatin = receipt.Items[i].SupplierInfo.Inn,
                        SupplierPrint = !Atol10XConfig.AgentPrintOnlyINN,
                    };
                    Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика)");
                }
                else if (Atol10XConfig.JalrevexUseDefaultAgent && !string.IsNullOrEmpty(receipt.HotelName)) // Агента из УК
                {
                    // The receipt's hotel becomes the supplier when JalrevexUseDefaultAgent is on
                    // and the receipt has a hotel name.
                    items[j].AgentInfo = new AgentInfo() { Agents = new string[] { Atol10XConfig.AgentType } };
                    items[j].SupplierInfo = new SupplierInfo()
                    {
                        Phones = new string[] { receipt.HotelPhone },
                        Name = receipt.HotelName,
                        Vatin = receipt.HotelInn,
                        SupplierPrint = !Atol10XConfig.AgentPrintOnlyINN,
                    };
                    if (Atol10XConfig.AgentPrintOnlyINN)
                    {
                        items[j].SupplierInfo.Phones = null;
                        items[j].SupplierInfo.Name = null;
                    }
                    Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика) для локального Агента.");
                }

                //При возврате предоплаты переопределяем на первично - пришел флаг - возврат полной оплаты а не аванса
                if (receipt.IsRefundFullPrepayment)  // возврат предоплаты 100% 
                {
                    // A full-prepayment refund overrides method and object on every item, before
                    // the marking rules below.
                    items[j].PaymentMethod = "prepayment"; //Возвращаем приоритет первичному права на предоплату (т.к. при возврате передается neFP = 0)
                    items[j].PaymentObject = "payment";  //переопределяем предмет расчетов
                }

                //Добавлено по задаче 63505
                decimal taxsum = 0;
                taxsum = receipt.Items[i].Price * (decimal)receipt.Items[i].Quantity;
                Log.Debug($@"Возврат в 2019 году по ставке 18% БУДЕТ: {taxsum * 18 / 118}");
                var tmpDateNow = DateTime.Now;
                var tmpDate = new DateTime(2019, 1, 1);
                // Same explicit vat18 return tax amount as in the other proxies.
                if (receipt.OperationType.Equals("sellReturn") && tmpDateNow > tmpDate && (ndsTitle == "vat18")) // для возвратов после 01.01.2019
                {
                    items[j].Tax.Sum = taxsum * 18 / 118;
                }

                if (receipt.Items[i].MarkingCodeType > 0)
                {
                    // Every marked item gets commodityWithMarking and an ImcParams built by
                    // CreateImc from the text code; a code that fails the format check is sent as
                    // an empty Imc.
                    var markingType = (MarkingCodeType)receipt.Items[i].MarkingCodeType;
                    items[j].PaymentObject = "commodityWithMarking";
                    // ItemInfoCheckResult stays null, so no validation result is attached to the
                    // item here.
                    items[j].ImcParams = new ImcParams() { Imc = CreateImc(receipt.Items[i].MarkingCode, markingType), ItemInfoCheckResult = null };
                    if (!string.IsNullOrEmpty(receipt.Items[i].MarkingCodeUUID))
                    {
                        items[j].IndustryInfo = new[] { new IndustryInfo() { IndustryAttribute_tag1265 = receipt.Items[i].MarkingCodeUUID } };
                    }
                }

                // A resortFee object from the source is restored after the marking block, so it
                // wins over commodityWithMarking there; the hex rule below comes last and can
                // still replace it.
                if ((receipt.Items[i].PaymentObject != null) && receipt.Items[i].PaymentObject.Equals("resortFee")) //18 Курортный сбор
                {
                    items[j].PaymentObject = "resortFee"; //обязательный к использованию
                    Log.Debug("Тэгу (1212) Признак предмета расчета присвоин: Курортный сбор (18)");
                }

                //Для исправления E1CUNF-62356
                if (!string.IsNullOrEmpty(receipt.Items[i].MarkingCodeHex) && !"commodityWithMarking".Equals(receipt.Items[i].PaymentObject))
                {
                    // Compares against the source item's PaymentObject, not the value built so
                    // far; any item with a hex code and another source object ends as
                    // commodityWithMarking.
                    items[j].PaymentObject = "commodityWithMarking";
                    Log.Debug("Так как у нас передается код маркировки, но тэг (1212) не равен commodityWithMarking, то принудительно выставляем тег 1212 - Маркированный товар (commodityWithMarking)!");
                }

                i++;
            }

            // ClientInfo is always an object here, with null name and INN when they are empty, so
            // the contact below can be written into it directly.
            var result_tmp = new AtolXFiscalCheck()
            {
                Type = receipt.OperationType,
                TaxationType = taxationType,
                IgnoreNonFiscalPrintErrors = false,
                Internet = receipt.Internet,
                PaymentsPlace = receipt.Internet ? receipt.PaymentsPlace : null,
                Operator = new Operator()
                {
                    Name = receipt.CashierFio,
                    Vatin = receipt.CashierINN
                },
                ClientInfo = new ClientInfo()
                {
                    Name = string.IsNullOrEmpty(receipt.PayerName) ? null : receipt.PayerName,
                    Vatin = string.IsNullOrEmpty(receipt.PayerINN) ? null : receipt.PayerINN
                },
                Items = items,
                Payments = payments,
                Total = Atol10XConfig.UseSno && receipt.Items[0].TotalSumBySno > 0 ?
                receipt.Items[0].TotalSumBySno : receipt.TotalSum
            };

            // PreItems are copied field by field, as in JalrevexFiscalProxy.
            if (receipt.PreItems?.Length > 0)
            {
                //печатаем строки перед чеком
                TextItems[] textItems = new TextItems[receipt.PreItems.Length];
                for (var r = 0; r < textItems.Length; r++)
                {
                    textItems[r] = new TextItems()
                    {
                        Type = receipt.PreItems[r].type,
                        Alignment = receipt.PreItems[r].alignment,
                        Text = receipt.PreItems[r].text,
                    };
                }
                result_tmp.PreItems = textItems;
            }

            //Печатаем QR-код (если есть)
            if (receipt.QrCodeID?.Length > 0 && receipt.QrCodeID[0].Length > 0)
            {
                //печатаем QR-код после чека
                TextItems[] textItems = new TextItems[receipt.QrCodeID.Length];
                for (var r = 0; r < receipt.QrCodeID.Length; r++)
                {
                    textItems[r] = new TextItems()
                    {
                        Alignment = "center",
                        Text = receipt.QrCodeID[r],
                    };
                }
                result_tmp.PostItems = textItems;

            }

            if (!string.IsNullOrEmpty(receipt.ConsumerAddress))
            {
                // The contact is attached for electronic or internet receipts; Electronically
                // follows IsEReceipt alone.
                if (receipt.IsEReceipt || receipt.Internet)
                {
                    result_tmp.Electronically = receipt.IsEReceipt;  //выявление источника чека (E- ЭЛЕКТРОННЫЙ Прочерк - БУМАЖНЫЙ)
                    // Written into the existing object, so payer name and INN stay alongside the
                    // contact.
                    result_tmp.ClientInfo.EmailOrPhone = receipt.ConsumerAddress;
                }
            }

            return result_tmp;
        }


        /// <summary>
        /// Normalises a text marking code with the inherited SetGSInMarkingCode and returns it as
        /// Base64 of its ASCII bytes, or an empty string when the format check fails. Characters
        /// outside ASCII become '?' before encoding.
        /// </summary>
        public string CreateImc(string mkCode, MarkingCodeType codeType)
        {
            // isOk is the format verdict; res is ignored when it is false.
            var res = IFiscalPrinter.SetGSInMarkingCode(mkCode, codeType, out bool isOk);
            if (!isOk) return "";
            return System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(res));
        }

        /// <summary>
        /// Builds a correction check for the source handled by GaltedorFiscalProxy. Tax system,
        /// payment type, rate and tax sum come from the first item, and the correction details are
        /// parsed from Items[0].ListCheckNum, a semicolon list of key:value pairs. A missing check
        /// type (t:) or correction type (ct:) returns null with a reason in JobResult; a missing
        /// base number or an unparsable base date is reported in JobResult but the check is still
        /// built with an empty value. Any exception is logged and gives null.
        /// </summary>
        public CorrectionCheck GaltedorCorrectionProxy(ref Receipt receipt)
        {
            CorrectionCheck result_tmp = null;

            try
            {
                // 99 again stands for the configured default tax system.
                var sno = receipt.Items[0].TaxSystemNum;

                if (sno == 99)
                {
                    sno = Atol10XConfig.SnoDefault;
                }

                string taxationType = "";
                switch (sno)
                {
                    case 0:
                        taxationType = "osn";
                        break;

                    case 1:
                        taxationType = "usnIncome";
                        break;

                    case 2:
                        taxationType = "usnIncomeOutcome";
                        break;

                    case 3:
                        taxationType = "envd";
                        break;

                    case 4:
                        taxationType = "esn";
                        break;

                    case 5:
                        taxationType = "patent";
                        break;

                    default:
                        Log.Error($@"Неизвестная СНО: {sno}");
                        break;
                }

                Payments[] payments = new Payments[1];
                // Payment types are matched against TAccountType members, whose numbers the case
                // comments give; anything else leaves the type empty and is only logged.
                var ekType = receipt.Items[0].AccountType;
                var ekTypeText = "";
                //Переопределяем тип оплаты
                switch (ekType)
                {
                    case (int)TAccountType.atCash://5
                        {
                            ekTypeText = "cash";
                        }
                        break;

                    case (int)TAccountType.atBankCard://3
                        {
                            ekTypeText = "electronically";
                        }
                        break;

                    case (int)TAccountType.atCashLessPayment://18
                        {
                            ekTypeText = "prepaid";
                        }
                        break;

                    case (int)TAccountType.atCredit://4
                        {
                            ekTypeText = "credit";
                        }
                        break;

                    case (int)TAccountType.atVouchers://15
                        {
                            ekTypeText = "other";
                        }
                        break;

                    default:
                        Log.Warning($@"Необрабатывемый тип оплаты {ekType} Эдель [atCash,atCreditCard,...]");
                        break;
                }

                // The only payment entry carries the whole receipt total.
                payments[0] = new Payments()
                {
                    Type = ekTypeText,
                    Sum = receipt.TotalSum,
                };

                Taxes[] taxes = new Taxes[1];
                // The rate codes differ from the receipt proxies: here 50 and 70 mean 5% and 7%,
                // while 10, 18, 20 and the three-digit codes are used as they are. Unknown codes
                // leave the type empty.
                var ndsPrintPos = receipt.Items[0].NDSPrintPos;
                var ndsTitle = "";
                switch (ndsPrintPos)
                {
                    case -1:     //атПРЕДМЕТРАСЧЕТАНДС_НЕТ - без НДС
                        {
                            ndsTitle = "none";
                        }
                        break;

                    case 0:     //атПРЕДМЕТРАСЧЕТАНДС_0 - НДС по ставке 0%
                        {
                            ndsTitle = "vat0";
                        }
                        break;

                    case 10: //атПРЕДМЕТРАСЧЕТАНДС_10 - расчетная ставка 10/110 (10%)
                        {
                            ndsTitle = "vat10";
                        }
                        break;

                    case 18: //атПРЕДМЕТРАСЧЕТАНДС_18 НДС 18% (tax18)
                        {
                            ndsTitle = "vat18";
                        }
                        break;

                    case 20: //атПРЕДМЕТРАСЧЕТАНДС_20 НДС 20 / 120 (20%)
                        {
                            ndsTitle = "vat20";
                        }
                        break;

                    case 50: //атПРЕДМЕТРАСЧЕТАНДС_5 - расчетная ставка 5/105 (5%)
                        {
                            ndsTitle = "vat5";
                        }
                        break;

                    case 70: //атПРЕДМЕТРАСЧЕТАНДС_7 расчетная ставка 7/107 (7%)
                        {
                            ndsTitle = "vat7";
                        }
                        break;

                    case 105: //атПРЕДМЕТРАСЧЕТАНДС_105 - расчетная ставка 5/105 (5%)
                        {
                            ndsTitle = "vat105";
                        }
                        break;

                    case 107: //атПРЕДМЕТРАСЧЕТАНДС_107 - расчетная ставка 7/107 (7%)
                        {
                            ndsTitle = "vat107";
                        }
                        break;

                    case 110: //атПРЕДМЕТРАСЧЕТАНДС_10110 - расчетная ставка 10/110 (10%)
                        {
                            ndsTitle = "vat110";
                        }
                        break;

                    case 118: //атПРЕДМЕТРАСЧЕТАНДС_18118 - расчетная ставка 18/118 (18%)
                        {
                            ndsTitle = "vat118";
                        }
                        break;

                    case 120: //атПРЕДМЕТРАСЧЕТАНДС_20 НДС 20 / 120 (20%)
                        {
                            ndsTitle = "vat120";
                        }
                        break;

                    default:
                        break;
                }
                // The tax sum comes from the first item's NDSPrint field, while the rate came from
                // NDSPrintPos.
                taxes[0] = new Taxes()
                {
                    Type = ndsTitle,
                    Sum = receipt.Items[0].NDSPrint
                };

                //ListCheckNum = "3/c;ct:selfDefined;cbn:N-123123123213123;cbd:31.12.2017;t:sellCorrection"   
                var strReg = receipt.Items[0].ListCheckNum;
                // The lookbehind needs a word boundary before t:, so the t inside ct: does not
                // match. The trailing |$ alternative makes Match succeed with an empty value when
                // the key is absent, which the length check turns into an error. Example: from
                // "...;ct:selfDefined;...;t:sellCorrection" this pattern yields sellCorrection and
                // the next one selfDefined.
                Regex regexT = new Regex(@"(?<=\bt:)\w+|$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var typeCorrectionCheck = regexT.Match(strReg).Value;
                if (typeCorrectionCheck.Length == 0)
                {
                    receipt.JobResult = "Не удалось определить тип чека коррекции.";
                    Log.Error("Не удалось определить тип чека коррекции. Полученно: " + strReg);
                    return null;
                }
                // \w+ stops at the first non-word character, so a value with a dash would be cut
                // short here.
                Regex regex = new Regex(@"(?<=ct:)\w+|$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var typeOfCorrection = regex.Match(strReg).Value;
                if (typeOfCorrection.Length == 0)
                {
                    var res = $@"Не удалось определить тип коррекции.";
                    receipt.JobResult = res;
                    Log.Error("Не удалось определить тип коррекции в " + strReg + ".");
                    return null;
                }

                // The base number takes every character up to the next semicolon, so values like
                // N-123 are kept whole.
                Regex regexCbn = new Regex(@"(?<=cbn:)[^;]+|$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var strRegOp_cbn = regexCbn.Match(strReg).Value;
                var correctionBaseNumber = "";
                // A missing base number is reported but does not stop the build.
                if (strRegOp_cbn.Length == 0)
                {
                    var res = $@"Не удалось определить номер документа основания на коррекцию.";
                    receipt.JobResult = res;
                    Log.Error("Не удалось определить номер документа основания на коррекцию в " + strReg + ".");
                }
                else
                {
                    correctionBaseNumber = strRegOp_cbn;
                }

                // Only digits and dots are taken for the date; DateTime.TryParse reads them in the
                // current culture.
                Regex regexCbd = new Regex(@"(?<=cbd:)[0-9.]+|$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var strRegOp_cbd = regexCbd.Match(strReg).Value;
                var correctionBaseDate = "";
                // A parsed date is rewritten as yyyy.MM.dd; on failure the empty string goes into
                // the check.
                if (DateTime.TryParse(strRegOp_cbd, out DateTime dtCorrectionBaseDate))
                {
                    correctionBaseDate = dtCorrectionBaseDate.ToString("yyyy.MM.dd");
                }
                else
                {
                    receipt.JobResult = "Не удалось определить дату документа основания на коррекцию";
                    Log.Error("Не удалось определить дату документа основания на коррекцию в " + strReg);
                }

                // CorrectionBaseName is the first item's name.
                result_tmp = new CorrectionCheck()
                {
                    Type = typeCorrectionCheck,
                    TaxationType = taxationType,
                    CorrectionType = typeOfCorrection,
                    CorrectionBaseDate = correctionBaseDate,
                    CorrectionBaseNumber = correctionBaseNumber,
                    CorrectionBaseName = receipt.Items[0].Item,
                    Operator = new Operator()
                    {
                        Name = receipt.CashierFio,
                        Vatin = receipt.CashierINN
                    },
                    Payments = payments,
                    Taxes = taxes,
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при получении CorrectionCheck (источник Galtedor)");
            }

            return result_tmp;
        }


        /// <summary>
        /// Builds a correction check for the web client source from fields that arrive ready-made
        /// on the receipt: payment type from Payments[0], tax type and sum from the first item's
        /// Taxes, and check type, correction type, base number and date from the receipt. Missing
        /// parts, for example no Payments, throw, and the catch returns null.
        /// </summary>
        public CorrectionCheck JalrevexCorrectionProxy(ref Receipt receipt)
        {
            CorrectionCheck result_tmp = null;

            try
            {
                var sno = receipt.Items[0].TaxSystemNum;

                if (sno == 99)
                {
                    sno = Atol10XConfig.SnoDefault;
                }

                //Переопределяем название для Аванса
                if (receipt.Items[0].OperationCode == 1 || receipt.Items[0].OperationCode == 2)
                {
                    // For advance codes 1 and 2 the first item's name is cleared, so the
                    // correction base name goes out empty.
                    receipt.Items[0].Item = "";
                }

                string taxationType = "";
                switch (sno)
                {
                    case 0:
                        taxationType = "osn";
                        break;

                    case 1:
                        taxationType = "usnIncome";
                        break;

                    case 2:
                        taxationType = "usnIncomeOutcome";
                        break;

                    case 3:
                        taxationType = "envd";
                        break;

                    case 4:
                        taxationType = "esn";
                        break;

                    case 5:
                        taxationType = "patent";
                        break;

                    default:
                        Log.Error($@"Неизвестная СНО: {sno}");
                        break;
                }

                Payments[] payments = new Payments[1];

                // The payment type is passed through as text, with no mapping.
                payments[0] = new Payments()
                {
                    Type = receipt.Payments[0].type,
                    Sum = receipt.TotalSum,
                };

                Taxes[] taxes = new Taxes[1];
                taxes[0] = new Taxes()
                {
                    Type = receipt.Items[0].Taxes.type,
                    Sum = receipt.Items[0].Taxes.sum
                };

                // The base date is formatted as yyyy.MM.dd, the same layout
                // GaltedorCorrectionProxy produces.
                result_tmp = new CorrectionCheck()
                {
                    Type = receipt.CorrectionCheckType,
                    TaxationType = taxationType,
                    CorrectionType = receipt.CorrectionType,
                    CorrectionBaseDate = receipt.dtCorrectionBaseDate.ToString("yyyy.MM.dd"),
                    CorrectionBaseNumber = receipt.CorrectionBaseNumber,
                    CorrectionBaseName = receipt.Items[0].Item,
                    Operator = new Operator()
                    {
                        Name = receipt.CashierFio,
                        Vatin = receipt.CashierINN
                    },
                    Payments = payments,
                    Taxes = taxes,
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при получении CorrectionCheck (источник JalrevexWeb)");
            }

            return result_tmp;
        }


        /// <summary>
        /// Печать чека расчета по интернету (ФФД 1.1 или ФФД 1.05) - выбор режима
        /// </summary>
        /// <param name="receipt">Объект Чеков</param>
        /// <returns></returns>
        public override bool PaymentSNO(ref Receipt receipt)
        {
            // Prints a sale that may mix tax systems. Items are grouped by TaxSystemNum; with a
            // single system one receipt is printed and its number, fiscal sign and date are copied
            // back. With several systems one receipt per system is printed in the order Distinct
            // yields them, separated by Freeze milliseconds, and the first failure stops the run
            // with its JobResult while receipts already printed remain. In that case
            // DocumentFiscalSign becomes "000000" and the individual receipts' document data is
            // not copied back.
            var fSuccess = false;
            //Сохраняем оригинальный объект чека
            var tmpReceipt = receipt.ShallowCopy();

            // The whole receipt is logged before any splitting.
            string jsonReceipt = JsonConvert.SerializeObject(receipt, Formatting.Indented);
            Log.Information("До:" + Environment.NewLine + " " + jsonReceipt);

            //Учитываем разные СНО для позиций
            List<decimal> snoList = new List<decimal>();
            // One tax system number is collected per item, duplicates included; Distinct below
            // reduces them.
            foreach (var rcp in receipt.Items)
            {
                snoList.Add(rcp.TaxSystemNum);
            }
            // snoDist is a deferred query over snoList and is evaluated anew by Count and by the
            // loop.
            var snoDist = snoList.Distinct();
            Log.Debug("Обнаружены СНО: {@Sno}", snoDist);
            //Если несколько налоговых режимов
            if (snoDist.Count() > 1)
            {
                //На каждый СНО с позициями чеков нужно создавать отдельный чек!
                foreach (var itemSno in snoDist)
                {
                    //находим все позиции, где СНО совпадает с itemSno
                    tmpReceipt.Items = receipt.Items.Where(t => t.TaxSystemNum == itemSno).ToArray();
                    //выполняем пересчет TotalSumBySno, если он равен 0
                    if (tmpReceipt.Items[0].TotalSumBySno == 0 || (tmpReceipt.Items[0].TotalSum != tmpReceipt.Items[0].TotalSumBySno))
                    {
                        // The group total is recomputed as the sum of price × quantity when the
                        // first item's TotalSumBySno is 0 or differs from its TotalSum, and
                        // written to every item of the group. Example: items 100 × 1 and 50 × 2
                        // give 200. The items are the same objects as in receipt.Items, so the
                        // caller's receipt sees the new values too.
                        decimal sum = 0;
                        foreach (var item in tmpReceipt.Items)
                        {
                            sum += (item.Price * (decimal)item.Quantity);
                            Log.Debug("totalSumBySno = {@TotalSumBySno}", sum);
                        }
                        
                        Log.Debug("Итоговая totalSumBySno = {@TotalSumBySno}", sum);
                        foreach (var item in tmpReceipt.Items)
                        {
                            item.TotalSumBySno = sum;
                        }
                    }

                    //сбрасываем признак чека коррекции
                    tmpReceipt.FiscalDocNumber = 0;

                    //Делаем чек на расчет по интернету на каждый СНО
                    fSuccess = Payment(ref tmpReceipt);
                    // FiscalDocNumber was cleared on the copy just before, so the web client
                    // proxies add no additional attribute entry to these partial receipts.
                    receipt.DocumentFiscalSign = "000000";
                    // Receipts printed before the failing one are not undone.
                    if (!fSuccess)
                    {
                        //поместим в результат описание ошибки
                        receipt.JobResult = tmpReceipt.JobResult;
                        return false;
                    }
                    //пауза между чеками
                    Thread.Sleep(Atol10XConfig.Freeze);
                }
            }
            else
            {
                //Проверка - заполнен ли TotalSumBySno
                if (tmpReceipt.Items[0].TotalSumBySno == 0)
                {
                    // With one tax system and no TotalSumBySno, every item gets the whole receipt
                    // total, which the proxies use as the payment sum under UseSno.
                    foreach (var item in tmpReceipt.Items)
                    {
                        item.TotalSumBySno = receipt.TotalSum;
                    }
                }
                //Если мы попали сюда, то в позициях заполнено одно СНО и мы можем печать чек одной операцией без разделения
                fSuccess = Payment(ref tmpReceipt);
                // JobResult, number, sign and date are copied back whether or not printing
                // succeeded.
                receipt.JobResult = tmpReceipt.JobResult;

                //чек на печать отправлен - заполняем его результаты
                receipt.FiscalDocNumber = tmpReceipt.FiscalDocNumber;
                receipt.DocumentFiscalSign = tmpReceipt.DocumentFiscalSign;
                receipt.DocumentDateTime = tmpReceipt.DocumentDateTime;
            }
            return fSuccess;
        }


        /// <summary>
        /// Операция печати чека Возврата (автодетект ФФД версии)
        /// </summary>
        /// <param name="receipt">Указатель на объект Receipt</param>
        /// <returns></returns>
        public override bool Refund(ref Receipt receipt)
        {
            // Same FFD dispatch as Payment, for returns; "1.0" also logs a warning here.
            bool fSuccess;
            switch (Atol10XConfig.FFD)
            {
                case "1.0":
                    {
                        fSuccess = false;
                        receipt.JobResult = "ФФД 1.0 не поддерживается!";
                        Log.Warning("ФФД 1.0 не поддерживается!");
                        break;
                    }
                case "1.05":
                    fSuccess = RefundFn105(ref receipt);
                    break;

                case "1.1":
                    fSuccess = RefundFn110(ref receipt);
                    break;

                case "1.2":
                    fSuccess = RefundFn1_2(ref receipt);
                    break;

                default:
                    fSuccess = false;
                    Log.Warning("Необрабатываемая версия ФФД {Ffd}", Atol10XConfig.FFD);
                    break;
            }
            return fSuccess;
        }

        /// <summary>
        /// Return version of PaymentSNO with one addition: before each per-system receipt it polls
        /// the driver's last error code until it reads 0, for about six seconds, and gives up with
        /// the code and text in JobResult if it never does. In the multi-system case it leaves
        /// DocumentFiscalSign unchanged.
        /// </summary>
        public override bool RefundSNO(ref Receipt receipt)
        {
            var fSuccess = false;
            //Сохраняем оригинальный объект чека
            var tmpReceipt = receipt.ShallowCopy();

            Log.Information("До: {@receipt}", receipt);
            //Учитываем разные СНО для позиций
            List<decimal> snoList = new List<decimal>();
            foreach (var rcp in receipt.Items)
            {
                snoList.Add(rcp.TaxSystemNum);
            }
            var snoDist = snoList.Distinct();
            Log.Debug("Обнаружены СНО: {@Sno}", snoDist);

            // Keeps the wait messages to one per call instead of one per poll.
            var successReady = true;
            //Если несколько налоговых режимов
            if (snoDist.Count() > 1)
            {
                //На каждый СНО с позициями чеков нужно создавать отдельный чек!
                foreach (var itemSno in snoDist)
                {
                    //находим все позиции, где СНО совпадает с itemSno
                    tmpReceipt.Items = receipt.Items.Where(t => t.TaxSystemNum == itemSno).ToArray();
                    // The wait restarts for every tax system group.
                    DateTime start = DateTime.Now;
                    int rc;
                    TimeSpan ts;
                    do
                    {
                        // errorCode reports the result of the last driver call; 0 ends the wait.
                        rc = fptr.errorCode();
                        if (successReady)
                        {
                            Log.Debug("Вошли статус ФР: {rc}", rc);
                        }

                        if (rc == 0)
                        {
                            break;
                        }
                        if (successReady)
                        {
                            Log.Debug("Ожидаем освобождение ФР. Статус ФР: {rc}. Интервал ожидания 5 сек", rc);
                            successReady = false;
                        }
                        ts = DateTime.Now - start;
                    } while (ts.Seconds <= 5);

                    // A non-zero code after the wait stops before this group's receipt is printed.
                    if (rc != 0)
                    {
                        var msg = $@"При печати чеков произошел непредвиденный сбой ФР Код: {fptr.errorCode()}, Описание: {fptr.errorDescription()}";
                        receipt.JobResult = msg;
                        Log.Error(msg);
                        return false;
                    }


                    //выполняем пересчет TotalSumBySno, если он равен 0
                    if (tmpReceipt.Items[0].TotalSumBySno == 0 || (tmpReceipt.Items[0].TotalSumBySno != tmpReceipt.Items[0].TotalSum))
                    {
                        // The sum is written to each item while accumulating and then again as the
                        // final total, so every item ends with the full group total.
                        decimal sum = 0;
                        foreach (var item in tmpReceipt.Items)
                        {
                            sum += (item.Price * (decimal)item.Quantity);
                            Log.Debug("totalSumBySno = {@TotalSumBySno}", sum);
                            item.TotalSumBySno = sum;
                        }
                      
                        Log.Debug("Итоговая totalSumBySno = {@TotalSumBySno}", sum);
                        foreach (var item in tmpReceipt.Items)
                        {
                            item.TotalSumBySno = sum;
                        }
                    }

                    //сбрасываем признак чека коррекции
                    tmpReceipt.FiscalDocNumber = 0;

                    //Делаем чек на расчет по интернету на каждый СНО
                    fSuccess = Refund(ref tmpReceipt);
                    if (!fSuccess)
                    {
                        //поместим в результат описание ошибки
                        receipt.JobResult = tmpReceipt.JobResult;
                        return false;
                    }

                    //пауза между чеками
                    Thread.Sleep(Atol10XConfig.Freeze);
                }
            }
            else
            {
                //Проверка - заполнен ли TotalSumBySno
                if (tmpReceipt.Items[0].TotalSumBySno == 0)
                {
                    foreach (var item in tmpReceipt.Items)
                    {
                        item.TotalSumBySno = receipt.TotalSum;
                    }
                }
                //Если мы попали сюда, то в позициях заполнено одно СНО и мы можем печать чек одной операцией без разделения
                fSuccess = Refund(ref tmpReceipt);
                receipt.JobResult = tmpReceipt.JobResult;

                //чек на печать отправлен - заполняем его результаты
                receipt.FiscalDocNumber = tmpReceipt.FiscalDocNumber;
                receipt.DocumentFiscalSign = tmpReceipt.DocumentFiscalSign;
                receipt.DocumentDateTime = tmpReceipt.DocumentDateTime;
            }
            return fSuccess;
        }


        /// <summary>
        /// Return version of PaymentFn105. OperationType becomes "sellReturn" before the proxy
        /// runs, which also turns on the vat18 return tax rule in the proxies. Voucher lines are
        /// not printed and ClientInfo is not cleared here; on success JobResult reports the
        /// completed return.
        /// </summary>
        public bool RefundFn105(ref Receipt receipt)
        {
            var fSuccess = false;

            Log.Information("Начало формирования Фискального Документа.");

            // Set before building the check so the proxy copies it as the check type.
            receipt.OperationType = "sellReturn";

            AtolXFiscalCheck atolCheck = null;
            switch (Atol10XConfig.CmdSource)
            {
                case "GaltedorSybase":
                    {
                        atolCheck = GaltedorFiscalProxy(ref receipt);
                    }
                    break;
                case "JalrevexWebClient":
                    {
                        atolCheck = JalrevexFiscalProxy(ref receipt);
                    }
                    break;

                default:
                    {
                        receipt.JobResult = "Неизвестный источник данных:";
                        Log.Error("Неизвестный источник данных: " + Atol10XConfig.CmdSource);
                    }
                    break;
            }

            // An unknown source or a proxy refusal both end here with the same message.
            if (atolCheck == null)
            {
                Log.Error("Не удалось сформировать фискальный чек");
                receipt.JobResult = "Не удалось сформировать фискальный чек!";
                return false;
            }

            try
            {
                string strJson = JsonConvert.SerializeObject(atolCheck, Formatting.Indented);
                // Exact-text removal, as in PaymentFn105.
                if (FFDVersion < 120)
                {
                    strJson = strJson.Replace("\"measurementUnit\": 0,", "");
                }
                Log.Verbose(Environment.NewLine + strJson);
                fptr.setParam(Fptr.LIBFPTR_PARAM_JSON_DATA, strJson);
                int rc = this.fptr.processJson();       //требование к C#
                if (rc < 0)
                {
                    string description = this.fptr.errorDescription();
                    string msg = $@"Не удалось выполнить json-задание: {this.fptr.errorCode()} {this.fptr.errorDescription()}";
                    Log.Error(msg);
                    string results = this.fptr.getParamString(Fptr.LIBFPTR_PARAM_JSON_DATA);
                    Log.Verbose("Результат выполнения json-задания: {Js}", results);
                    receipt.JobResult = description;
                    receipt.FiscalDocNumber = 0;
                    return false;
                }
                else
                {
                    //Если успешно, то получаем данные чека
                    Log.Debug("Запрашиваем фискальные данные документа!");
                    // The fiscal data of the return is read from the last receipt in the fiscal
                    // storage.
                    fptr.setParam(Fptr.LIBFPTR_PARAM_FN_DATA_TYPE, Fptr.LIBFPTR_FNDT_LAST_RECEIPT);
                    fptr.fnQueryData();
                    uint fd = fptr.getParamInt(Fptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    string fp = fptr.getParamString(Fptr.LIBFPTR_PARAM_FISCAL_SIGN);
                    DateTime dt = fptr.getParamDateTime(Fptr.LIBFPTR_PARAM_DATE_TIME);
                    Log.Debug("Номер ФП: {FP} ФД: {FD} Дата: {DT}", fp, fd, dt.ToString(documentDateTimeFormat));
                    receipt.FiscalDocNumber = (int)fd;
                    receipt.DocumentFiscalSign = fp;
                    receipt.DocumentDateTime = dt.ToString(documentDateTimeFormat);
                    // Unlike the sale path, success also writes a message into JobResult.
                    receipt.JobResult = "Возврат успешно выполнен!";
                    Log.Information("Возврат успешно выполнен!");
                    fSuccess = true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Не удалось сформировать чек коррекции!");
            }

            return fSuccess;
        }

        public bool RefundFn110(ref Receipt receipt)
        {
            var fSuccess = false;
            Log.Error("Метод RefundFn110 (ФДД 1.1) на данный момент не реализован!");
            receipt.JobResult = "Метод PaymentFn110 (ФДД 1.1) на данный момент не реализован!";

            return fSuccess;
        }
        /// <summary>
        /// Return version of PaymentFn1_2. Before validating marked items it queries the fiscal
        /// storage's marking-check state and the number of stored results, for the log only.
        /// measurementUnit is removed by the exact-text replace of PaymentFn105, not by the regular
        /// expression of PaymentFn1_2.
        /// </summary>
        public bool RefundFn1_2(ref Receipt receipt)
        {
            var fSuccess = false;

            Log.Information("Начало формирования Фискального Документа.");

            receipt.OperationType = "sellReturn";

            AtolXFiscalCheck atolCheck = null;
            switch (Atol10XConfig.CmdSource)
            {
                case "GaltedorSybase":
                    {
                        atolCheck = GaltedorFiscalProxyFFD1_2(ref receipt);
                    }
                    break;
                case "JalrevexWebClient":
                    {
                        atolCheck = JalrevexFiscalProxyFFD1_2(ref receipt);
                    }
                    break;

                default:
                    {
                        receipt.JobResult = "Неизвестный источник данных:";
                        Log.Error("Неизвестный источник данных: " + Atol10XConfig.CmdSource);
                    }
                    break;
            }

            if (atolCheck == null)
            {
                Log.Error("Не удалось сформировать фискальный чек");
                receipt.JobResult = "Не удалось сформировать фискальный чек!";
                return false;
            }

            try
            {
                // Only items with a marking type are validated, as in PaymentFn1_2.
                if (receipt.Items != null)
                {
                    var receiptData = receipt.Items.Where(rd => rd.MarkingCodeType > 0).Cast<ReceiptData>().ToList();
                    if (receiptData.Count > 0)
                    {
                        string rdInfo = Newtonsoft.Json.JsonConvert.SerializeObject(receiptData, Newtonsoft.Json.Formatting.Indented);
                        Log.Verbose("В чеке ВОЗВРАТА обнаружены следующие товары с КМ:");
                        Log.Verbose(Environment.NewLine + rdInfo);
                        //Предварительно обрабатываем КМ - если есть
                        fptr.setParam(Fptr.LIBFPTR_PARAM_FN_DATA_TYPE, 21);
                        // The values read after this query are logged only and do not affect the
                        // flow.
                        this.fptr.fnQueryData();
                        // Получение состояния проверки кодов маркировки в ФН
                        uint markingCodeValidationUnitStatus = fptr.getParamInt(65865);

                        // Получение количества сохраненных результатов проверки кодов маркировки 
                        uint resultCount = fptr.getParamInt(65866);
                        Log.Verbose("Состояние проверки КМ в ФН: {C} Количество сохраненных результатов проверки КМ: {X}", markingCodeValidationUnitStatus, resultCount);

                        // Validation runs after the state is logged and before the check is
                        // serialized.
                        MarkingCodeProcessing(receiptData);
                    }
                }

                string strJson = JsonConvert.SerializeObject(atolCheck, Formatting.Indented);
                // Only "measurementUnit": 0, in that exact form is removed here.
                if (FFDVersion < 120)
                {
                    strJson = strJson.Replace("\"measurementUnit\": 0,", "");
                }
                Log.Verbose(Environment.NewLine + strJson);
                fptr.setParam(Fptr.LIBFPTR_PARAM_JSON_DATA, strJson);
                int rc = this.fptr.processJson();       //требование к C#
                if (rc < 0)
                {
                    string description = this.fptr.errorDescription();
                    string msg = $@"Не удалось выполнить json-задание: {this.fptr.errorCode()} {this.fptr.errorDescription()}";
                    Log.Error(msg);
                    string results = this.fptr.getParamString(Fptr.LIBFPTR_PARAM_JSON_DATA);
                    Log.Verbose("Результат выполнения json-задания: {Js}", results);
                    receipt.JobResult = description;
                    receipt.FiscalDocNumber = 0;
                    return false;
                }
                else
                {
                    //Если успешно, то получаем данные чека
                    Log.Debug("Запрашиваем фискальные данные документа!");
                    fptr.setParam(Fptr.LIBFPTR_PARAM_FN_DATA_TYPE, Fptr.LIBFPTR_FNDT_LAST_RECEIPT);
                    fptr.fnQueryData();
                    uint fd = fptr.getParamInt(Fptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    string fp = fptr.getParamString(Fptr.LIBFPTR_PARAM_FISCAL_SIGN);
                    DateTime dt = fptr.getParamDateTime(Fptr.LIBFPTR_PARAM_DATE_TIME);
                    Log.Debug("Номер ФП: {FP} ФД: {FD} Дата: {DT}", fp, fd, dt.ToString(documentDateTimeFormat));
                    receipt.FiscalDocNumber = (int)fd;
                    receipt.DocumentFiscalSign = fp;
                    receipt.DocumentDateTime = dt.ToString(documentDateTimeFormat);
                    receipt.JobResult = "Возврат успешно выполнен!";
                    Log.Information("Возврат успешно выполнен!");
                    fSuccess = true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Не удалось сформировать чек коррекции!");
            }

            return fSuccess;
        }

        /// <summary>
        /// Prints an X report under the given cashier, sending name and INN even when they are
        /// empty. A report error returns false with the code; otherwise CheckDocumentClosed
        /// decides, finishing any interrupted printout.
        /// </summary>
        public override bool PrintXReport(ref Receipt receipt)
        {
            var fSuccess = true;
            // Unlike PrintReceipt, the cashier values are sent without checking for empty text.
            fptr.setParam(1021, receipt.CashierFio);
            fptr.setParam(1203, receipt.CashierINN);

            fptr.operatorLogin();

            fptr.setParam(Fptr.LIBFPTR_PARAM_REPORT_TYPE, Fptr.LIBFPTR_RT_X);

            // The report call compares its return code with errGaltedor.OK.
            int rc = fptr.report();
            if (rc != (int)errGaltedor.OK)
            {
                string info = $@"Не удалось напечатать X-отчет: {rc} Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(info);
                receipt.JobResult = info;
                return false;
            }

            //Проверка закрытия документа и допечатка
            string error = "";
            // A failed reprint replaces the success message with the driver's text.
            if (!CheckDocumentClosed(ref error))
            {
                fSuccess = false;
                receipt.JobResult = error;
            }
            else
            {
                receipt.JobResult = $@"X-отчет успешно напечатан!";
            }
            return fSuccess;
        }

        /// <summary>
        /// Same sequence as PrintXReport with the shift-closing report type, which ShiftClose also
        /// uses.
        /// </summary>
        public override bool PrintZReport(ref Receipt receipt)
        {
            var fSuccess = true;
            fptr.setParam(1021, receipt.CashierFio);
            fptr.setParam(1203, receipt.CashierINN);

            fptr.operatorLogin();

            // This report type closes the shift, as in ShiftClose.
            fptr.setParam(Fptr.LIBFPTR_PARAM_REPORT_TYPE, Fptr.LIBFPTR_RT_CLOSE_SHIFT);

            int rc = fptr.report();
            if (rc != (int)errGaltedor.OK)
            {
                string info = $@"Не удалось напечатать Z-отчет: {rc} Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(info);
                receipt.JobResult = info;
                return false;
            }

            string error = "";
            if (!CheckDocumentClosed(ref error))
            {
                fSuccess = false;
                receipt.JobResult = error;
            }
            else
            {
                receipt.JobResult = $@"Z-отчет успешно напечатан!";
            }
            return fSuccess;
        }

        /// <summary>
        /// Registers a cash deposit of receipt.TotalSum. Both outcomes are written to JobResult,
        /// and PrintReceipt opens the drawer afterwards on success.
        /// </summary>
        public override bool CashIn(ref Receipt receipt)
        {
            var fSuccess = true;
            var info = "";
            // The decimal total is passed to the driver as double.
            fptr.setParam(Fptr.LIBFPTR_PARAM_SUM, (double)receipt.TotalSum);
            if (fptr.cashIncome() < 0)
            {
                fSuccess = false;
                info = $@"Не удалось выполнить внесение. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(info);
                receipt.JobResult = info;
            }
            else
            {
                receipt.JobResult = "Операция выполнена успешно!";
            }
            return fSuccess;
        }

        /// <summary>
        /// Registers a cash withdrawal of receipt.TotalSum, with the same result handling as
        /// CashIn.
        /// </summary>
        public override bool CashOut(ref Receipt receipt)
        {
            var fSuccess = true;
            var info = "";
            fptr.setParam(Fptr.LIBFPTR_PARAM_SUM, (double)receipt.TotalSum);
            if (fptr.cashOutcome() < 0)
            {
                fSuccess = false;
                info = $@"Не удалось выполнить выплату. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(info);
                receipt.JobResult = info;
            }
            else
            {
                receipt.JobResult = "Операция выполнена успешно!";
            }
            return fSuccess;
        }

        /// <summary>
        /// Opens a shift after registering the cashier and writing this computer's current time
        /// into the device. Login and time failures are only warnings. The result is true only when
        /// openShift returns 0 and the following checkDocumentClosed call also returns 0.
        /// </summary>
        public override bool ShiftOpen(ref Receipt receipt)
        {
            var info = "";
            if (receipt.CashierFio?.Length > 0)
            {
                fptr.setParam(1021, receipt.CashierFio);
            }
            if (receipt.CashierINN?.Length > 0)
            {
                fptr.setParam(1203, receipt.CashierINN);
            }
            // The login result only affects the log.
            var code = fptr.operatorLogin();
            if (code != 0)
            {
                Log.Warning($@"Не удалось зарегистрировать кассира. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}");
            }

            // The local time of this computer is written to the device clock before the shift
            // opens.
            fptr.setParam(Fptr.LIBFPTR_PARAM_DATE_TIME, DateTime.Now);
            var resultCode = fptr.writeDateTime();
            if (resultCode != 0)
            {
                Log.Warning($@"Не удалось установить на ККТ текущее время: {fptr.errorDescription()}");
            }
            else
            {
                Log.Debug("Текущее время успешно установлено на ККТ!");
            }

            // Only a zero return from openShift counts as success.
            bool fSuccess = (fptr.openShift() == 0);
            if (!fSuccess)
            {
                info = $@"Не удалось открыть смену. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Warning(info);
                receipt.JobResult = info;
            }
            else
            {
                receipt.JobResult = "Смена открыта успешно!";
            }
            // checkDocumentClosed runs only when the shift opened, because && stops at a false
            // left side.
            return fSuccess && (fptr.checkDocumentClosed() == 0);
        }

        public override bool IsBusy(ref Receipt receipt)
        {
            return false;
        }

        public override string GetConnectedRNM()
        {
            return ModelRNM;
        }

        /// <summary>
        /// Closes the shift with the shift-closing report after cashier login. Success needs both
        /// the report and a following checkDocumentClosed call to return 0; a report error leaves
        /// the driver's text in JobResult.
        /// </summary>
        public override bool ShiftClose(ref Receipt receipt)
        {
            var info = "";
            if (receipt.CashierFio?.Length > 0)
            {
                fptr.setParam(1021, receipt.CashierFio);
            }
            if (receipt.CashierINN?.Length > 0)
            {
                fptr.setParam(1203, receipt.CashierINN);
            }
            var code = fptr.operatorLogin();
            if (code != 0)
            {
                Log.Warning($@"Не удалось зарегистрировать кассира. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}");
            }

            // The same report type as PrintZReport.
            fptr.setParam(Fptr.LIBFPTR_PARAM_REPORT_TYPE, Fptr.LIBFPTR_RT_CLOSE_SHIFT);

            bool fSuccess = (fptr.report() == 0);
            if (!fSuccess)
            {
                info = $@"Не удалось закрыть смену. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(info);
                receipt.JobResult = info;
            }

            // JobResult says the shift was closed only when both steps succeed.
            bool res = fSuccess && (fptr.checkDocumentClosed() == 0);
            if (res)
            {
                receipt.JobResult = "Смена закрыта успешно!";
            }

            return res;
        }

        public override bool ShowProperties(ref Receipt check)
        {
            return (fptr.showProperties(0, IntPtr.Zero) == 0);
        }

        /// <summary>
        /// Opens the cash drawer and always writes JobResult, so calling it after another operation
        /// replaces that operation's message.
        /// </summary>
        public override bool OpenDrawer(ref Receipt check)
        {
            var fSuccess = true;
            var info = "";
            if (fptr.openDrawer() < 0)
            {
                fSuccess = false;
                info = $@"Не удалось открыть денежный ящик. Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(info);
                check.JobResult = info;
            }
            else
            {
                check.JobResult = "Операция выполнена успешно!";
            }
            return fSuccess;
        }

        /// <summary>
        /// Prints the report type the trailing comment names, then takes the outcome from
        /// CheckDocumentClosed.
        /// </summary>
        public override bool PrintOfdStatus(ref Receipt check)
        {
            fptr.setParam(Fptr.LIBFPTR_PARAM_REPORT_TYPE, 6); //диагностика соединения с ОФД
            fptr.report();

            string error = "";
            // The success message is written only when the document check passes.
            bool res = CheckDocumentClosed(ref error);

            if (res)
            {
                check.JobResult = "Операция выполнена успешно!";
            }

            return res;
        }

        /// <summary>
        /// Reprints a document from the fiscal storage by number through a JSON job, then queries
        /// the same number to fill fiscal sign and date. Number 0 is refused before anything is
        /// sent. On failure FiscalDocNumber is reset to 0 and JobResult holds the driver's
        /// description.
        /// </summary>
        public override bool PrintFnDocument(ref Receipt copyFiscalDoc)
        {
            var fSuccess = true;
            Log.Information("Начало печати документа из ФН по его номеру");

            // FiscalDocNumber doubles as the input: the number of the document to print.
            if (copyFiscalDoc.FiscalDocNumber == 0)
            {
                Log.Information("Печать копии чека из ФН по его номеру невозможна, так как № ФД = 0");
                copyFiscalDoc.JobResult = "Печать копии чека из ФН по его номеру невозможна, так как № ФД = 0";
                return false;
            }

            //Считаем документ ПО НОМЕРУ ФД 
            string strJson = JsonConvert.SerializeObject(new AtolXFnDoc() { fiscalDocumentNumber = copyFiscalDoc.FiscalDocNumber }, Formatting.Indented);
            // The job is built from a small object that holds only the document number.
            Log.Verbose(Environment.NewLine + strJson);

            fptr.setParam(Fptr.LIBFPTR_PARAM_JSON_DATA, strJson);
            int rc = this.fptr.processJson();       //требование к C#
            string results = this.fptr.getParamString(Fptr.LIBFPTR_PARAM_JSON_DATA);
            Log.Verbose($@"Результат выполнения json-задания: {rc} {results}");

            // Only exactly 0 counts as success here, unlike the < 0 tests in the payment methods.
            if (rc == 0)
            {
                //Если успешно, то получаем данные чека
                Log.Debug("Запрашиваем фискальные данные документа!");
                // The query by number refreshes the receipt's fields from the fiscal storage.
                fptr.setParam(Fptr.LIBFPTR_PARAM_FN_DATA_TYPE, Fptr.LIBFPTR_FNDT_DOCUMENT_BY_NUMBER);
                fptr.setParam(Fptr.LIBFPTR_PARAM_DOCUMENT_NUMBER, copyFiscalDoc.FiscalDocNumber);
                fptr.fnQueryData();
                uint fd = fptr.getParamInt(Fptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                string fp = fptr.getParamString(Fptr.LIBFPTR_PARAM_FISCAL_SIGN);
                DateTime dt = fptr.getParamDateTime(Fptr.LIBFPTR_PARAM_DATE_TIME);
                Log.Debug("Номер ФП: {FP} ФД: {FD} Дата: {DT}", fp, fd, dt.ToString("yyyy-MM-ddTHH:mm:ss  "));
                copyFiscalDoc.FiscalDocNumber = (int)fd;
                copyFiscalDoc.DocumentFiscalSign = fp;
                copyFiscalDoc.DocumentDateTime = dt.ToString(documentDateTimeFormat);
            }
            else
            {
                string description = this.fptr.errorDescription();
                string msg = $@"Не удалось выполнить json-задание: {this.fptr.errorCode()} {this.fptr.errorDescription()}";
                Log.Error(msg);
                copyFiscalDoc.JobResult = description;
                // Resetting the number tells callers that no document was printed.
                copyFiscalDoc.FiscalDocNumber = 0;
                return false;
            }

            return fSuccess;
        }


        /// <summary>
        /// Prints a copy of the last document through the report API and fills number, fiscal sign
        /// and date from the last document in the fiscal storage; any non-zero report code is a
        /// failure.
        /// </summary>
        public override bool PrintLastReceiptCopy(ref Receipt doc)
        {
            var fSuccess = true;
            // The report type selects the last document, whatever its kind.
            fptr.setParam(Fptr.LIBFPTR_PARAM_REPORT_TYPE, Fptr.LIBFPTR_RT_LAST_DOCUMENT);
            var code = fptr.report();

            if (code == 0)
            {
                Log.Debug("Запрашиваем фискальные данные документа!");
                // Reads the last document rather than the last receipt, matching what was just
                // printed.
                fptr.setParam(Fptr.LIBFPTR_PARAM_FN_DATA_TYPE, Fptr.LIBFPTR_FNDT_LAST_DOCUMENT);
                fptr.fnQueryData();
                uint fd = fptr.getParamInt(Fptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                string fp = fptr.getParamString(Fptr.LIBFPTR_PARAM_FISCAL_SIGN);
                DateTime dt = fptr.getParamDateTime(Fptr.LIBFPTR_PARAM_DATE_TIME);
                Log.Debug("Номер ФП: {FP} ФД: {FD} Дата: {DT}", fp, fd, dt.ToString(documentDateTimeFormat));
                doc.FiscalDocNumber = (int)fd;
                doc.DocumentFiscalSign = fp;
                doc.DocumentDateTime = dt.ToString(documentDateTimeFormat);
            }
            else
            {
                string info = $@"Не удалось напечатать копию последнего чека: {code} Код ошибки: {fptr.errorCode()} Описание: {fptr.errorDescription()}";
                Log.Error(info);
                doc.JobResult = info;
                return false;
            }

            return fSuccess;
        }

        /// <summary>
        /// Sends a non-fiscal document as a JSON job built by the proxy for CmdSource. Exceptions
        /// from parsing the source data are not caught here and reach PrintReceipt's catch.
        /// </summary>
        public override bool PrintNonFiscalDocument(ref Receipt nonFiscalDoc)
        {
            Log.Information("Начало формирования НеФискального Документа.");

            // Set first, because JalrevexNonFiscalProxy copies OperationType into the document
            // type.
            nonFiscalDoc.OperationType = "nonFiscal";

            AtolXNonFiscalDoc atolNonFiscalDoc = null;
            switch (Atol10XConfig.CmdSource)
            {
                case "GaltedorSybase":
                    {
                        atolNonFiscalDoc = GaltedorNonFiscalProxy(ref nonFiscalDoc);
                    }
                    break;
                case "JalrevexWebClient":
                    {
                        atolNonFiscalDoc = JalrevexNonFiscalProxy(ref nonFiscalDoc);
                    }
                    break;

                default:
                    {
                        nonFiscalDoc.JobResult = "Неизвестный источник данных:";
                        Log.Error("Неизвестный источник данных: " + Atol10XConfig.CmdSource);
                        atolNonFiscalDoc = null;
                    }
                    break;
            }

            // Both a null proxy result and an unknown source end here with the same message.
            if (atolNonFiscalDoc == null)
            {
                Log.Error("Не удалось сформировать нефискальный документ");
                nonFiscalDoc.JobResult = "Не удалось сформировать нефискальный документ!";
                return false;
            }
            // The document goes to the driver as indented JSON, the same way as the fiscal checks.
            string strJson = JsonConvert.SerializeObject(atolNonFiscalDoc, Formatting.Indented);
            Log.Verbose(Environment.NewLine + strJson);
            fptr.setParam(Fptr.LIBFPTR_PARAM_JSON_DATA, strJson);
            int rc = this.fptr.processJson();       //требование к C#
            var results = this.fptr.getParamString(Fptr.LIBFPTR_PARAM_JSON_DATA);
            Log.Verbose($@"Результат выполнения json-задания: {rc} {results}");

            // No fiscal data is read back on success, since the document has none.
            if (rc < 0)
            {
                string description = this.fptr.errorDescription();
                string msg = $@"Не удалось выполнить json-задание: {this.fptr.errorCode()} {this.fptr.errorDescription()}";
                Log.Error(msg);
                nonFiscalDoc.JobResult = description;
                nonFiscalDoc.FiscalDocNumber = 0;
                return false;
            }


            return true;
        }

        public AtolXNonFiscalDoc GaltedorNonFiscalProxy(ref Receipt receipt)
        {
            AtolXNonFiscalDoc result_tmp = new AtolXNonFiscalDoc();

            return result_tmp;
        }

        /// <summary>
        /// Reads FrNativeCommand as a JSON object with a boolean printFooter and an items array
        /// whose elements supply type, text and alignment. Example:
        /// {"printFooter":true,"items":[{"type":"text","text":"Hello","alignment":"center"}]} gives
        /// one centred text item. Invalid JSON, a missing printFooter or a missing items array
        /// throws.
        /// </summary>
        public AtolXNonFiscalDoc JalrevexNonFiscalProxy(ref Receipt receipt)
        {
            //Для нормального формирования - нужно передавать JSON структуру
            JObject obj = JObject.Parse(receipt.FrNativeCommand);

            // The cast yields null when the key is absent, and the loop below then throws.
            var items = (JArray)obj["items"];

            // The explicit bool conversion throws when the value is absent or not a boolean.
            bool printFooter = (bool)obj["printFooter"];

            AtolXNonFiscalDoc result_tmp = new AtolXNonFiscalDoc()
            {
                type = receipt.OperationType,
                items = new List<NonFiscalItem>(),
                printFooter = printFooter,
            };

            // Missing fields inside an element become null strings rather than errors.
            foreach (var valData in items)
            {
                result_tmp.items.Add(
                    new NonFiscalItem()
                    {
                        type = (string)valData["type"],
                        text = (string)valData["text"],
                        alignment = (string)valData["alignment"]
                    }
                );
            }

            return result_tmp;
        }

        /// <summary>
        /// Same pattern as PrintOfdStatus for the report type the trailing comment names.
        /// </summary>
        public override bool PrintCurrentStateReport(ref Receipt check)
        {
            fptr.setParam(Fptr.LIBFPTR_PARAM_REPORT_TYPE, 3); //отчет о текущем состоянии расчётов
            fptr.report();

            string error = "";
            bool res = CheckDocumentClosed(ref error);

            if (res)
            {
                check.JobResult = "Операция выполнена успешно!";
            }

            return res;
        }

        /// <summary>
        /// Test hook: "MarkingCode" runs MarkingCode_Debug, which registers a real receipt, and
        /// "CheckMarkingServerReady" only checks the marking server; any other name does nothing.
        /// </summary>
        public override String EasyTest(String name)
        {
            switch (name)
            {
                case "MarkingCode":
                    MarkingCode_Debug();
                    break;

                case "CheckMarkingServerReady":
                    CheckMarkingServerReady();
                    break;
            }

            // The reply always echoes the name with a fixed suffix, whether or not a test ran.
            return name + " AtolXFprt!";
        }

        /// <summary>
        /// Publishes a status message into the shared region: bytes 0..16 hold the timestamp
        /// yyyyMMddHHmmssfff, bytes 17..18 the message length as a ushort, and the message follows
        /// from byte 19, all text in code page 1251. Example: a 10-byte message occupies bytes
        /// 19..28. Older bytes beyond the new message are not cleared, so a reader must use the
        /// length field. Any failure, including a missing region, is only logged at debug level.
        /// </summary>
        public override void StatusInfo(string info)
        {
            try
            {
                // Seventeen digits, one byte each in code page 1251, so timestamp.Length is also
                // its byte length and the offset of the length field.
                var timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var bytes_timestamp = System.Text.Encoding.GetEncoding(1251).GetBytes(timestamp);
                this.writer.WriteArray(0, bytes_timestamp, 0, bytes_timestamp.Length);

                var bytes_info = System.Text.Encoding.GetEncoding(1251).GetBytes(info);
                // Stores the byte count, not the character count, of the message.
                this.writer.Write(timestamp.Length, (ushort)bytes_info.Length);
                // The message starts right after the 2-byte length field.
                this.writer.WriteArray(timestamp.Length + 2, bytes_info, 0, bytes_info.Length);
            }
            catch (Exception e)
            {
                // Failures are logged at debug level only, so status output never interrupts
                // device operations.
                Log.Debug(e, "Не удалось записать сообщение в разделяемую память.");
            }
        }

        /// <summary>
        /// Fills kkmInfo from the values GetSettings stored in Atol10XConfig at connect time, then
        /// runs IsReady; when the device is not ready, status gets IsReady's JobResult text. It
        /// always returns true and resets DeviceNumber and SerialNumber on the receipt.
        /// </summary>
        public override bool GetDeviceInfo(ref Receipt receipt, ref KKMInfo kkmInfo)
        {
            var fSuccess = true;

            receipt.DeviceNumber = 0;
            receipt.SerialNumber = "";

            // Description, model, connection type and serial number reflect the last successful
            // GetSettings, not a fresh query.
            kkmInfo.description = Atol10XConfig?.DeviceDescription;
            kkmInfo.model = Atol10XConfig.DeviceModelNum;
            kkmInfo.connectionType = Atol10XConfig?.ConnectionType;
            kkmInfo.serialnum = Atol10XConfig?.SerialNumber;
            // IsReady makes a live status query and writes its verdict into receipt.JobResult.
            kkmInfo.isready = IsReady(ref receipt);
            if (!kkmInfo.isready)
            {
                kkmInfo.status = receipt.JobResult;
            }

            return fSuccess;
        }



    }
}
