using System;
using PMSDefinitions;
using System.Text;
using FprnM1C;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Runtime.InteropServices;

namespace FiscalPrinter.Devices
{

    ///<summary>
    /// СНО Применяемая система налогообложения
    /// 0 - ОСН (традиционная)
    /// 1 - УСН (упрощенная) доход
    /// 2 - УСН доход минус расход
    /// 3 - ЕНВД
    /// 4 - ЕСН (Единый сельскохозяйственный налог)
    /// 5 – Патент
    ///</summary>
    public class FPrinter : IFiscalPrinter
    {
        /// <summary>
        /// Static, so every FPrinter shares one logger and each new instance replaces the one set
        /// by the previous instance; all instance methods log through it.
        /// </summary>
        public static ILogger Log;
        /// <summary>
        /// Configuration read by almost every step: port and device numbers, tax-position numbers,
        /// FFD version, SNO flags, cut and scroll settings, the Freeze delay and the payment-type
        /// mappings used by GetPaymentType.
        /// </summary>
        FPrintConfiguration FPrintConfig;

        /// <summary>
        /// The single driver instance all operations share. Its properties work as registers: a
        /// method sets values such as Mode, Password, Summ or Caption and then calls the driver
        /// method that reads them. Any value not reassigned carries over from an earlier step or
        /// job, so the order of assignments before each call matters.
        /// </summary>
        private IFprnM45 AtolFR;
        /// <summary>
        /// Named block created or opened in the constructor. Any process that opens the same name
        /// sees the status records that StatusInfo writes.
        /// </summary>
        private MemoryMappedFile sharedMemory;
        /// <summary>
        /// View over the block, used only by StatusInfo. If construction failed before this was
        /// set, every StatusInfo write throws and is caught there, so status output is silently
        /// lost while printing goes on.
        /// </summary>
        private MemoryMappedViewAccessor writer;
        /// <summary>
        /// Stated size in bytes of the status block. StatusInfo spends 17 bytes on the timestamp
        /// and 2 on the length, which leaves 4048 − 19 = 4029 bytes for message text within this
        /// size.
        /// </summary>
        private const int SizeStatusInfo = 4048;
        /// <summary>
        /// Assigned only in the constructor, from the driver's UDescription after device metrics
        /// are read. Stays null if construction throws before that point.
        /// </summary>
        public readonly string ModelKKM;
        private string ModelRNM;

        /// <summary>
        /// Creates the driver and the status block, then enables the device once with a throwaway
        /// Receipt so the model description can be read into ModelKKM. Nothing here disables the
        /// device again, so it stays enabled until a later job's DeviceDisabled switches it off.
        /// </summary>
        public FPrinter(ref ILogger aLog, ref FPrintConfiguration aFPrintConfig)
        {
            Log = aLog;
            FPrintConfig = aFPrintConfig;
            try
            {
                // The driver object is created through its coclass interface. Any failure here,
                // including from the shared memory or the device, is only logged, leaving a partly
                // built object with possibly null fields.
                AtolFR = new FprnM45();
                // CreateOrOpen attaches to a block of this name if one already exists. Two
                // FPrinter instances in the same session therefore write into the same status
                // area, and the later record replaces the earlier one.
                sharedMemory = MemoryMappedFile.CreateOrOpen("FPrint_FPOnlineInfo", SizeStatusInfo);
                writer = sharedMemory.CreateViewAccessor();
                Log.Debug("Участок разделяемой памяти успешно [для ФР FPrint] создан!");

                // DeviceEnabled needs a Receipt to write its result into. This one is discarded,
                // so its JobResult text only reaches the log.
                Receipt tmpCheck = new Receipt();
                DeviceEnabled(ref tmpCheck);

                // Reads the device description so UDescription can be copied below. The call's
                // result code is not checked here, so a failed read leaves whatever UDescription
                // then holds.
                AtolFR.GetDeviceMetrics();
                
                ModelKKM = AtolFR.UDescription;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при создании FPrinter()");
            }
        }

        /// <summary>
        /// Включение устройства
        /// </summary>
        /// <returns></returns>
        public bool DeviceEnabled(ref Receipt receipt)
        {
            var res = true;
            Log.Debug("Выполняется операция: Включение устройства");

            // Port, device index and device number are pushed from configuration before
            // DeviceEnabled is switched on, so the enable below targets the configured device
            // rather than whatever the driver last held.
            AtolFR.PortNumber = FPrintConfig.PortNumber;
            AtolFR.CurrentDeviceIndex = FPrintConfig.DeviceIndex;
            AtolFR.CurrentDeviceNumber = FPrintConfig.DeviceNumber;
            // Logs each configured value next to the value the driver reports back, so a setting
            // the driver did not take shows up as a mismatch in the log.
            Log.Debug("GetCurrentDeviceNumber: {DeviceNumber} GetCurrentDeviceNumber (atol): {CurrentDeviceNumber} CurrentDeviceIndex: {DeviceIndex} CurrentDeviceIndex (COM): {CurrentDeviceIndex} Port Number (config): {PortNumber2} Port Number (atol): {PortNumber}", FPrintConfig.DeviceNumber, AtolFR.CurrentDeviceNumber, FPrintConfig.DeviceIndex, AtolFR.CurrentDeviceIndex, FPrintConfig.PortNumber, AtolFR.PortNumber);

            AtolFR.DeviceEnabled = true;
            // Enabling is a property write, not a method call, so success is read from ResultCode
            // afterwards. On failure JobResult gets the driver's description with CR LF pairs
            // turned into spaces, e.g. "Port busy" and "Check cable" on two lines become "Port
            // busy Check cable".
            if (AtolFR.ResultCode != 0)
            {
                string result = "Не удалось включить устройство. Причина: " + AtolFR.ResultDescription;
                receipt.JobResult = result.Replace("\r\n", " ");
                Log.Error("Не удалось включить устройство. Код ошибки: [{ResultCode}]  {ResultCodeDescription}", AtolFR.ResultCode, AtolFR.ResultDescription);
                return false;
            }
            // Получение состояния ККМ
            if (AtolFR.GetStatus() != 0)
            {
                receipt.JobResult = "Не удалось получить состояние ККМ. Причина: " + AtolFR.ResultDescription;
                Log.Error("Не удалось получить состояние ККМ: [{ResultCode}]  {ResultCodeDescription}", AtolFR.ResultCode, AtolFR.ResultDescription);
                return false;
            }

            // Diagnostic block logged at Debug level. It is built on every enable, whether or not
            // Debug output is on.
            StringBuilder sb = new StringBuilder();
            sb.Append(Environment.NewLine + "*****************************" + Environment.NewLine);
            sb.Append(string.Format("Модель ККМ: {0} Код модели устройства: {1}", AtolFR.UDescription, AtolFR.UModel));
            sb.AppendFormat("Статус Фискализации: {0}", AtolFR.Fiscal);
            sb.Append(Environment.NewLine);

            sb.AppendFormat("Серийный номер: {0}", AtolFR.SerialNumber);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Положение Точки: {0}", AtolFR.PointPosition);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Кассир: {0}", AtolFR.Operator);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Номер ККМ в зале: {0}", AtolFR.LogicalNumber);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Наименование Машины : {0}", AtolFR.MachineName);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Индекс Текущего Устройства : {0}", AtolFR.CurrentDeviceIndex);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Номер Текущего Устройства: {0}", AtolFR.CurrentDeviceNumber);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Номер Порта : {0}", AtolFR.PortNumber);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("В config-файле EnablereceiptSumm = {0}", FPrintConfig.EnableCheckSumm);
            sb.Append(Environment.NewLine + "*****************************" + Environment.NewLine);
            Log.Debug($"{sb}");

            // The serial number goes back to the caller in the receipt together with the success
            // message.
            receipt.SerialNumber = AtolFR.SerialNumber;
   

            receipt.JobResult = "Устройство успешно включено!";
            Log.Information("Устройство успешно включено!");
            // Also posts the message to the shared status block. StatusInfo catches its own
            // errors, so a failed status write cannot fail the enable.
            StatusInfo("Устройство успешно включено !");
            // res is never changed from true, so reaching this line means success; every failure
            // has already returned false above.
            return res;
        }

        /// <summary>
        /// Отключение устройства
        /// </summary>
        public void DeviceDisabled()
        {
            // Switching DeviceEnabled off does not check ResultCode. PrintReceipt calls this from
            // its finally block after every job, including failed ones.
            Log.Information("Устройство отключено!");
            AtolFR.DeviceEnabled = false;
        }

        /// <summary>
        /// Does no device work and always reports true.
        /// </summary>
        public override bool ContinuePrint(ref Receipt receipt)
        {
            return true;
        }

        public override bool AdminCancelCheck(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Отмена открытого чека");
            // A nonzero CancelCheck result means the check stayed open. ParserErrorFp is called
            // twice below, and with code -11 each call re-enables the device, which replaces
            // ResultCode, so the logged text can differ from the JobResult text.
            if (AtolFR.CancelCheck() != 0)
            {
                receipt.ResultCode = AtolFR.ResultCode;
                receipt.JobResult = "Не удалось отменить чек! " + ParserErrorFp();
                Log.Error("Не удалось отменить чек! {ParserErrorFp}", ParserErrorFp());
                return false;
            }
            receipt.JobResult = "Чек отменен.";
            Log.Information("Чек отменен.");
            return true;
        }

        /// <summary>
        /// The ATOL 8.x driver has no marking-code check, so this always reports false.
        /// </summary>
        public override bool MarkingCodePreValidate(ref Receipt receipt)
        {
            Log.Error("Проверка кода маркировки в ДТО 8.х не поддерживается!");
            receipt.JobResult = "Проверка кода маркировки в ДТО 8.х не поддерживается!";
            return false;
        }

        /// <summary>
        /// Ignores the items, logs that marking codes are not handled here and always returns
        /// false.
        /// </summary>
        public override bool MarkingCodeProcessing(List<ReceiptData> items)
        {
            Log.Error("Обработка кодов маркировки в ДТО 8.х не поддерживается!");
            return false;
        }
        
        /// <summary>
        /// Runs every job between an enable and a disable: the finally block calls DeviceDisabled
        /// after a normal return, an early return or an exception. Any exception below, including
        /// one from an empty or null Items array in the fiscal paths, becomes a false result with
        /// the exception message in JobResult and in the status block.
        /// </summary>
        public override bool PrintReceipt(ref Receipt receipt)
        {
            bool res = false;
            try
            {
                // A failed enable returns false with DeviceEnabled's message already in JobResult;
                // the finally block still calls DeviceDisabled.
                res = DeviceEnabled(ref receipt);
                if (!res)
                {
                    return false;
                }
                Log.Information("Устройство включено!");

                // Only fiscal documents must pass IsReady first, and IsReady also cancels a check
                // left open by an earlier job. Cash in, cash out and open drawer call IsReady
                // inside their own methods but ignore its result.
                if (receipt.OperationCode == FpCmdCode.FpFiscalDoc_4)
                {
                    res = IsReady(ref receipt);
                    if (!res)
                    {
                        return false;
                    }
                }

                // Each case posts its own status line and then runs the operation. Codes with no
                // case go to default, which reports the code in JobResult and returns false;
                // ReadAttribute and the marking-code methods are not reached from this switch.
                switch (receipt.OperationCode)
                {
                    case FpCmdCode.OpenShift_0:
                        StatusInfo("Получена команда: Открыть смену!");
                        res = ShiftOpen(ref receipt);
                        break;
                    case FpCmdCode.CloseShift_1:
                        StatusInfo("Получена команда: Закрыть смену!");
                        res = ShiftClose(ref receipt);
                        break;
                    case FpCmdCode.XReport_2:
                        StatusInfo("Получена команда: Печать X-отчета!");
                        res = PrintXReport(ref receipt);
                        break;
                    case FpCmdCode.ZReport_3:
                        StatusInfo("Получена команда: Печать Z-отчета!");
                        res = PrintZReport(ref receipt);
                        break;
                    case FpCmdCode.PrintCurrentState_12:
                        StatusInfo("Получена команда: Печать отчета о текущем состоянии расчётов!");
                        res = PrintCurrentStateReport(ref receipt);
                        break;
                    case FpCmdCode.CashIn_7:
                        StatusInfo("Получена команда: Внесения!");
                        res = CashIn(ref receipt);
                        break;
                    case FpCmdCode.CashOut_8:
                        StatusInfo("Получена команда: Выемки!");
                        res = CashOut(ref receipt);
                        break;
                    case FpCmdCode.OpenDrawer_6:
                        StatusInfo("Получена команда: Открыть денежный ящик!");
                        res = OpenDrawer(ref receipt);
                        break;
                    case FpCmdCode.ShowProperties_5:
                        StatusInfo("Получена команда: Отобразить свойства драйвера!");
                        res = ShowProperties(ref receipt);
                        break;
                    case FpCmdCode.FpFiscalDoc_4:
                        StatusInfo("Получена команда: Печать Фискального документа!");
                        res = PrintFiscalDoc(ref receipt);
                        break;
                    case FpCmdCode.PrintOfdStatus_13:
                        StatusInfo("Диагностика соединения с ОФД!");
                        res = PrintOfdStatus(ref receipt);
                        break;
                    case FpCmdCode.PrintAuthCheck_10:
                        StatusInfo("Получена команда: Печать чека авторизации");
                        res = PrintAuthCheck(ref receipt);
                        break;
                    case FpCmdCode.ConnectionCheck_11:
                        StatusInfo(FpCmdCode.FpCmdCodeDescription(receipt.OperationCode));
                        // fLogInfo true only makes IsReady log the status text at Verbose level
                        // when the device is ready; the readiness test is the same as for fiscal
                        // documents.
                        res = IsReady(ref receipt, true);
                        break;
                    case FpCmdCode.CorrectionFpFiscalDoc_16:
                        StatusInfo("Получена команда: Печать чека коррекции!");
                        res = CorrectionCheck(ref receipt);
                        break;
                    default:
                        receipt.JobResult = string.Format("Получен необрабатываемый код команды: {0}", receipt.OperationCode);
                        Log.Information("{JobResult}", receipt.JobResult);
                        res = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message goes to the caller and the status block; the full exception with
                // its stack goes to the log.
                var jobResult = "Ошибка при печати чека: " + ex.Message;
                receipt.JobResult = jobResult;
                StatusInfo(jobResult);
                Log.Error(ex, "Проблемы при печати чека");
                res = false;
            }
            finally
            {
                DeviceDisabled();
            }
            // Runs after DeviceDisabled, so on success this line is posted with the device already
            // switched off and replaces the operation's own success line in the status block.
            if (res)
            {
                StatusInfo("Чек успешно напечатан!");
            }
            return res;
        }

        /// <summary>
        /// Does no device work; logs and reports that correction checks are not produced here and
        /// always returns false.
        /// </summary>
        public override bool CorrectionCheck(ref Receipt receipt)
        {
            var res = false;
            Log.Error("В ДТО 8.х не используется!");
            receipt.JobResult = "В ДТО 8.х не используется!";
            return res;
        }

        /// <summary>
        /// Enters mode 2 with the password taken from receipt.Na, while the check-printing paths
        /// use receipt.Nu, then prints report type 2. Mode, password and report type are set before
        /// the driver calls that read them. Any nonzero step leaves the driver's code and text in
        /// the receipt.
        /// </summary>
        public override bool PrintXReport(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Печать X-отчета");
            int res = 0;
            try
            {
                AtolFR.Mode = 2;
                AtolFR.Password = receipt.Na;
                res = AtolFR.SetMode();
                if (res != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Установка режима перчати X-отчета. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
                else
                {
                    AtolFR.ReportType = 2;
                    res = AtolFR.Report();
                    if (res != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        Log.Error("Печать X-отчета. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                    }
                    else
                    {
                        receipt.JobResult = "X-отчет успешно распечатан.";
                    }
                }
            }
            catch (Exception ex)
            {
                var jobResult = "Возникла исключительная ситуация при печати X-отчета.";
                receipt.JobResult = jobResult;
                StatusInfo(jobResult);
                Log.Error(ex, "Ошибка при печати X-отчета");
            }
            finally
            {
                // The cut runs after success, failure or exception whenever UseCheckCut is set, so
                // a failed report still ends with the paper cut.
                if (FPrintConfig.UseCheckCut)
                    AtolFR.FullCut();
            }
            if (res == 0)
            {
                StatusInfo("X-отчет успешно напечатан!");
            }
            return res == 0;
        }

        /// <summary>
        /// receipt.ResultCode is the input here: it holds the number of the attribute to read, e.g.
        /// 1055. On success it stays unchanged and JobResult gets the number, the value and the
        /// name; on failure it is replaced by the driver's error code.
        /// </summary>
        public override bool ReadAttribute(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Чтение реквизита №: {Attr}", receipt.ResultCode);
            int res = 0;
            try
            {
                AtolFR.Mode = 0;
                // The SetMode result is replaced by the next assignment, so only ReadAttribute's
                // result decides success.
                res = AtolFR.SetMode();

                AtolFR.AttrNumber = receipt.ResultCode;
                res = AtolFR.ReadAttribute();
                if (res == 0)
                {
                    receipt.JobResult = string.Format("Реквизит: {0} Значение = {1}  Наименование: {2}",
                        receipt.ResultCode, AtolFR.AttrValue, AtolFR.AttrName);
                }
                else
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Чтение реквизита. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
            }
            catch (Exception ex)
            {
                var jobResult = "Возникла исключительная ситуация при чтении реквизита.";
                receipt.JobResult = jobResult;
                StatusInfo(jobResult);
                Log.Error(ex, "Сбой при чтении реквизита");
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                    AtolFR.FullCut();
            }
            
            return res == 0;
        }

        /// <summary>
        /// Does no device work and always returns false.
        /// </summary>
        public bool ReadTlvStructure(ref Receipt receipt)
        {
            return false;
        }

        /// <summary>
        /// Enters mode 3 with receipt.Na, writes the cashier's INN (1203) and name (1021) when
        /// given, and prints report type 1. Unlike PrintXReport, an exception forces a false result
        /// through zRepResult even when res is still 0.
        /// </summary>
        public override bool PrintZReport(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Печать Z-отчета");
            int res = 0;
            var zRepResult = false;
            try
            {
                AtolFR.Mode = 3;
                AtolFR.Password = receipt.Na;
                res = AtolFR.SetMode();
                if (res != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Установка режима перчати Z-отчета. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
                else
                {
                    // `?.Length > 0` is false for null as well as for an empty string, because a
                    // lifted comparison with null is false. The write results in r are not
                    // checked, so a rejected cashier tag does not stop the report.
                    if (receipt.CashierINN?.Length > 0)
                    {
                        AtolFR.AttrNumber = 1203;
                        AtolFR.AttrValue = receipt.CashierINN;
                        int r = AtolFR.WriteAttribute();
                    }
                    if (receipt.CashierFio?.Length > 0)
                    {
                        AtolFR.AttrNumber = 1021;
                        AtolFR.AttrValue = receipt.CashierFio;
                        int r = AtolFR.WriteAttribute();
                    }
                    // The cashier tags are written first so they are already set when the report
                    // runs.
                    AtolFR.ReportType = 1;
                    res = AtolFR.Report();
                    if (res != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        string info = string.Format("Печать Z-отчета. Код ошибки: [{0}] Описание: {1}  receipt:", AtolFR.ResultCode, AtolFR.ResultDescription);
                        Log.Error("{info} {@receipt}", info, receipt);
                    }
                    else
                    {
                        receipt.JobResult = "Z-отчет успешно распечатан.";
                        zRepResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при печати Z-отчета!");
                zRepResult = false;
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                    AtolFR.FullCut();
            }
            // Both conditions must hold: the success branch set zRepResult and res is 0. E.g. an
            // exception after SetMode returned 0 leaves res at 0 but zRepResult false, so false is
            // returned.
            zRepResult &= res == 0;
            if (zRepResult)
            {
                StatusInfo("Z-отчет успешно напечатан!");
            }
            return zRepResult;
        }

        /// <summary>
        /// Feeds paper by printing CutRows lines of five spaces, e.g. CutRows 3 prints three blank
        /// lines. Zero returns at once and a negative count loops zero times. PrintAuthCheck calls
        /// it between the two halves of a slip.
        /// </summary>
        public void ScrollDocument()
        {
            if (FPrintConfig.CutRows == 0)
            {
                return;
            }
            Log.Information("Выполняется прокрутка на {CutRows} позиций.", FPrintConfig.CutRows);
            for (int i = 0; i < FPrintConfig.CutRows; i++)
            {
                AtolFR.Caption = "     ";
                AtolFR.PrintString();
            }
        }

        /// <summary>
        /// Puts the device in mode 1, starts a new document and reads the session, paper, cover and
        /// check-state flags. A check left open is cancelled. Readiness then needs paper or an
        /// electronic receipt, a closed cover and no open check. On failure JobResult says why, and
        /// a closed session also sets ResultCode to wrnSessionClosed.
        /// </summary>
        public override bool IsReady(ref Receipt receipt, bool fLogInfo=false)
        {
            Log.Information("Выполняется операция: Проверка готовности ККМ");
            // Password from receipt.Nu and mode 1, the same pair the check-printing paths set
            // before opening a check.
            AtolFR.Password = receipt.Nu;
            
            AtolFR.Mode = 1;
            // The SetMode result is not checked; a failure here surfaces through NewDocument below
            // or through the flags read after it.
            AtolFR.SetMode();
            // NewDocument must succeed before any flag is read; a nonzero result returns false at
            // once without touching the check state.
            if (AtolFR.NewDocument() != 0)
            {
                receipt.JobResult = " ФР не готов к работе. " + AtolFR.ResultDescription;
                Log.Error(" ФР не готов к работе. {ResultDescription}", AtolFR.ResultDescription);
                return false;
            }
            var mode = AtolFR.Mode;
            var advMode = AtolFR.AdvancedMode;
            var flSessionOpened = AtolFR.SessionOpened;
            var flIsCheckPaperPres = true;
            // With CheckReceiptRibbon off, paper counts as present and the sensor is never read,
            // so an empty roll does not block readiness.
            if (FPrintConfig.CheckReceiptRibbon) { flIsCheckPaperPres = AtolFR.CheckPaperPresent; }
            
            var flIsKLentaPaperPres = AtolFR.ControlPaperPresent;
            var flCoverOpened = AtolFR.CoverOpened;
            var numCheckState = AtolFR.CheckState;

            // Если чек остался открытым, пытаемся его отменить
            if (numCheckState != 0)
            {
                // A failed cancel leaves numCheckState nonzero, so the readiness test below fails.
                // A successful cancel sets it to 0, e.g. state 1 (open sale) is then treated as
                // closed.
                if(AtolFR.CancelCheck() != 0)
                {
                    string.Format("Чек все-таки не закрыт.  Код: {0}  Описание: {1}", AtolFR.ResultCode, AtolFR.ResultDescription);
                    Log.Error("Чек все-таки не закрыт.  Код: {ResultCode}  Описание: {ResultDescription}", AtolFR.ResultCode, AtolFR.ResultDescription);
                }
                else
                {
                    numCheckState = 0;
                }
            }

            string strSess = (flSessionOpened ? "открыта" : "закрыта");
            string strPaper = (flIsCheckPaperPres ? "есть" : "закончилась");
            string strCover = (flCoverOpened ? "открыта" : "закрыта");
            string strChek = "";
            // Turns the check-state code into text for the log and JobResult; codes above 5, or
            // negative ones, show as unknown.
            switch (numCheckState)
            {
                case 0:
                    strChek = "закрыт";
                    break;
                case 1:
                    strChek = "открыт чек продажи";
                    break;
                case 2:
                    strChek = "открыт чек возврата продажи";
                    break;
                case 3:
                    strChek = "открыт чек аннулирования продажи";
                    break;
                case 4:
                    strChek = "открыт чек покупки";
                    break;
                case 5:
                    strChek = "открыт чек возврата покупки";
                    break;
                default:
                    strChek = "неизвестно";
                    break;
            }
            string strStatus = Environment.NewLine
                + "               Сессия: " + strSess + "." + Environment.NewLine
                + "                Чековая лента: " + strPaper + "." + Environment.NewLine
                + "                Крышка: " + strCover + "." + Environment.NewLine
                + "                Состояне чека: " + strChek + ".";
            
            // Uses the non-short-circuit | and & on bools, so every operand is evaluated, but the
            // result equals the logical form: (electronic receipt or paper present) and cover
            // closed and check state 0. E.g. paper out with IsEReceipt true still counts as ready.
            if ((receipt.IsEReceipt | flIsCheckPaperPres) & (!flCoverOpened) & (numCheckState == 0))
            {
                if (fLogInfo)
                    Log.Verbose("{@Status}", strStatus);
                return true;
            }
            else
            {
                Log.Information(" ФР не готов к работе.{NewLine}Состояние ФР:{NewLine2} {@Status}", Environment.NewLine, Environment.NewLine , strStatus);
                // A closed session does not by itself make the device unready; it only chooses the
                // message and code once another condition has already failed.
                if (!flSessionOpened)
                {
                    receipt.ResultCode = (int)DTOErrors.wrnSessionClosed;// смена ЗАКРЫТА, необходимо выполнить команду 'Открыть смену'
                    receipt.JobResult = " Смена ЗАКРЫТА, необходимо выполнить команду 'Открыть смену'.";
                }
                else
                {
                    // With the session open, JobResult gets the full status text so the caller
                    // sees which flag failed.
                    receipt.JobResult = " Состояние ФР:" + Environment.NewLine + " " + strStatus;
                }
                return false;
            }
        }

        /// <summary>
        /// Opens the driver's property dialog. The closing log line and status message are written
        /// whatever the outcome, so only the return value and JobResult show a failure.
        /// </summary>
        public override bool ShowProperties(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Отображение свойств");
            bool res = true;
            try
            {
                int resShowProp = AtolFR.ShowProperties();
                if (resShowProp != 0)
                {
                    res = false;
                    receipt.JobResult = "Ошибка при отображении свойств: " + AtolFR.ResultDescription;
                    Log.Error("Отображение свойств. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
            }
            catch (Exception ex)
            {
                res = false;
                receipt.JobResult = "Возникла исключительная ситуация при попытке отобразить свойства.";
                Log.Error(ex, "Ошибка при отображении свойств!");
            }
            var info = "Команда 'отобразить свойства' успешно выполнена";
            Log.Information("Команда 'отобразить свойства' успешно выполнена");
            StatusInfo(info);
            return res;
        }
        
        /// <summary>
        /// Checks readiness, enters mode 1 with receipt.Nu, sets Summ from TotalSum and registers a
        /// cash-in, then opens the drawer. The drawer result reuses resIncome, so a drawer failure
        /// makes the method return false even though the cash-in itself went through.
        /// </summary>
        public override bool CashIn(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: CashIncome");
            int resIncome = 0;
            try
            {
                // IsReady's result is ignored. The call still cancels any check left open, and
                // when the device is not ready it puts its own message into JobResult, which a
                // later step may overwrite.
                IsReady(ref receipt);
                AtolFR.Mode = 1;
                AtolFR.Password = receipt.Nu;
                resIncome = AtolFR.SetMode();
                if (resIncome != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Установка режима для CashIncome. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  Receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
                else
                {
                    AtolFR.Summ = (double)receipt.TotalSum;
                    resIncome = AtolFR.CashIncome();
                    // A failed cash-in is only logged: ResultCode and JobResult are not set in
                    // this branch, so JobResult keeps whatever IsReady left in it.
                    if (resIncome != 0)
                    {
                        Log.Error("CashIncome. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  Receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                    }
                    else
                    {
                        receipt.JobResult = "Внесение денег успешно выполнено.";
                        Log.Information("Выплата денег успешно выполнена.");
                        // The drawer opens only after a successful cash-in.
                        resIncome = AtolFR.OpenDrawer();
                        if (resIncome != 0)
                        {
                            receipt.ResultCode = AtolFR.ResultCode;
                            receipt.JobResult = AtolFR.ResultDescription;
                            Log.Error("Открытие денежного ящика. Код ошибки: [{ResultCode}] Описание: {ResultDescription} Receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                        }
                        else
                        {
                            Log.Information("Денежный ящик успешно открыт!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StatusInfo("Ошибка при внесении: " + ex.Message);
                Log.Error(ex, "Ошибка при внесении!");
            }
            finally
            {
                // The cut runs after every outcome, including an exception, whenever UseCheckCut
                // is set.
                if (FPrintConfig.UseCheckCut)
                    AtolFR.FullCut();
            }
            if (resIncome == 0)
            {
                StatusInfo("Операция выполнена успешно!");
            }
            return resIncome == 0;
        }

        /// <summary>
        /// Same sequence as CashIn with CashOutcome: readiness (result ignored), mode 1, the amount
        /// from TotalSum, the payout, then the drawer. A drawer failure after a successful payout
        /// turns the result false.
        /// </summary>
        public override bool CashOut(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: CashOutcome");
            var resOutcome = 0;
            try
            {
                IsReady(ref receipt);
                AtolFR.Mode = 1;
                AtolFR.Password = receipt.Nu;
                resOutcome = AtolFR.SetMode();
                if (resOutcome != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Установка режима для CashOutcome. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  Receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
                else
                {
                    AtolFR.Summ = (double)receipt.TotalSum;
                    resOutcome = AtolFR.CashOutcome();
                    if (resOutcome != 0)
                    {
                        // On a failed payout JobResult gets the driver's reason, but ResultCode is
                        // not set in this branch.
                        receipt.JobResult = "Причина: " + AtolFR.ResultDescription;
                        Log.Error("CashOutcome. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  Receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                    }
                    else
                    {
                        receipt.JobResult = "Выплата денег успешно выполнена.";
                        Log.Information("Выплата денег успешно выполнена.");
                        resOutcome = AtolFR.OpenDrawer();
                        if (resOutcome != 0)
                        {
                            receipt.ResultCode = AtolFR.ResultCode;
                            receipt.JobResult = AtolFR.ResultDescription;
                            Log.Error("Открытие денежного ящика. Код ошибки: [{ResultCode}] Описание: {ResultDescription} Receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                        }
                        else
                        {
                            Log.Information("Денежный ящик успешно открыт!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StatusInfo("Ошибка при выплате денег: " + ex.Message);
                Log.Error(ex, "Ошибка при выплате денег!");
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                    AtolFR.FullCut();
            }
            if (resOutcome == 0)
            {
                StatusInfo("Операция выполнена успешно!");
            }
            return resOutcome == 0;
        }

        /// <summary>
        /// Enters mode 1 with receipt.Nu, writes the cashier's INN and name when given, clears
        /// Caption and calls OpenSession. There is no IsReady call here, so a check left open by an
        /// earlier job is not cancelled first.
        /// </summary>
        public override bool ShiftOpen(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Открытие смены");
            int res = 0;
            try
            {
                AtolFR.Mode = 1;
                AtolFR.Password = receipt.Nu;
                res = AtolFR.SetMode();
                if (res != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Установка режима для открытия смены. Код ошибки: [{ResultCode}] Описание: {ResultDescription} receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
                else
                {
                    if (receipt.CashierINN?.Length > 0)
                    {
                        AtolFR.AttrNumber = 1203;
                        AtolFR.AttrValue = receipt.CashierINN;
                        int r = AtolFR.WriteAttribute();
                    }
                    if (receipt.CashierFio?.Length > 0)
                    {
                        AtolFR.AttrNumber = 1021;
                        AtolFR.AttrValue = receipt.CashierFio;
                        int r = AtolFR.WriteAttribute();
                    }

                    // Caption is cleared before OpenSession so that text set by an earlier
                    // PrintString or voucher line is not carried into it.
                    AtolFR.Caption = "";
                    res = AtolFR.OpenSession();
                    if (res != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        Log.Error("Открытие смены. Код ошибки: [{ResultCode}] Описание: {ResultDescription} receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                    }
                    else
                    {
                        receipt.JobResult = "Открытие смены успешно выполнено.";
                    }
                }
            }
            catch (Exception ex)
            {
                StatusInfo("Ошибка при открытии смены: " + ex.Message);
                Log.Error(ex, "Ошибка при открытии смены!");
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                    AtolFR.FullCut();
            }
            if (res == 0)
            {
                StatusInfo("Смена успешно открыта!");
            }
            return res == 0;
        }


        /// <summary>
        /// Does not ask the device; always reports not busy.
        /// </summary>
        public override bool IsBusy(ref Receipt receipt)
        {
            return false;
        }

        public override string GetConnectedRNM()
        {
            return ModelRNM;
        }

        /// <summary>
        /// Does no device work and always returns false. The messages tell the operator that
        /// printing the Z-report (PrintZReport) closes the shift.
        /// </summary>
        public override bool ShiftClose(ref Receipt receipt)
        {            
            receipt.JobResult = "Для закрытия смены необходимо выполнить печать Z-отчета.";
            StatusInfo("Для закрытия смены необходимо выполнить печать Z-отчета.");
            Log.Warning("У АТОЛ нет метода CloseSession или FNCloseSeaaion, поэтому необходимо закрыть смену через печать Z-отчета.");
            return false;
        }

        /// <summary>
        /// Checks readiness, enters mode 1, opens the drawer, then reads status to confirm
        /// DrawerOpened. Success needs all of these steps. Unlike the other cash operations, there
        /// is no cut here.
        /// </summary>
        public override bool OpenDrawer(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Открыть денежный ящик");
            int resOpenDrawer = 0;
            try
            {
                IsReady(ref receipt);
                // Mode 1 with receipt.Nu is set again after IsReady, so the drawer command runs in
                // the same mode whatever IsReady's calls left behind.
                AtolFR.Mode = 1;
                AtolFR.Password = receipt.Nu;
                resOpenDrawer = AtolFR.SetMode();
                if (resOpenDrawer != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Установка режима для открытия денежный ящик. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
                else
                {
                    // After OpenDrawer succeeds, GetStatus refreshes the drawer flag. A status
                    // failure is reported as not knowing whether the drawer opened, with the
                    // driver's code in the receipt.
                    resOpenDrawer = AtolFR.OpenDrawer();
                    if (resOpenDrawer != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        Log.Error("Открытие денежного ящика. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                    }
                    else if (AtolFR.GetStatus() != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        Log.Error("Не удалось определить открыт денежный ящик или нет. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                    }
                    else
                    {
                        // A drawer that still reports closed after the command sets resOpenDrawer
                        // to -1, so the method returns false and no success status is posted.
                        receipt.JobResult = AtolFR.DrawerOpened ? "Денежный ящик успешно открыт." : "Не удалось открыть ящик. Причина: " + AtolFR.ResultDescription;
                        if (!AtolFR.DrawerOpened) resOpenDrawer = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                StatusInfo("Ошибка при открытии денежного ящика: " + ex.Message);
                Log.Error(ex, "Ошибка при открытии денежного ящика!");
            }
            if (resOpenDrawer == 0)
            {
                StatusInfo("Операция выполнена успешно!");
            }
            return resOpenDrawer == 0;
        }

        /// <summary>
        /// Enters mode 0 with receipt.Na and sends a fixed four-byte native command through
        /// RunCommand. Per the job text, the outcome is printed on the receipt, so JobResult only
        /// says where to look or carries the driver's error.
        /// </summary>
        public override bool PrintOfdStatus(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Диагностика соединения с ОФД");

            int res = 0;
            try
            {
                AtolFR.Mode = 0;
                AtolFR.Password = receipt.Na;
                res = AtolFR.SetMode();
                if (res != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Установка режима. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
                else
                {
                    receipt.FrNativeCommand = "82 01 06 00";//Необходимо отправлять четырёхбайтовую посылку: 0x82, 0x01, 0x06, 0x00
                    // RunCommand re-enables the device and writes DeviceEnabled's message into
                    // JobResult, so JobResult is set again once it returns.
                    res = RunCommand(ref receipt);
                    receipt.JobResult = res == 0 ? "Диагностика соединения с ОФД - завершена. Результат на чеке!" : AtolFR.ResultDescription;
                }
            }
            catch (Exception ex)
            {
                StatusInfo("Ошибка при выполнении диагностики соединения с ОФД: " + ex.Message);
                Log.Error(ex, "Ошибка при выполнении диагностики соединения с ОФД!");
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                    AtolFR.FullCut();
            }
            if (res == 0)
            {
                StatusInfo("Операция выполнена успешно!");
            }
            return res == 0;
        }

        /// <summary>
        /// Not supported here; returns false without any device call.
        /// </summary>
        public override bool PrintNonFiscalDocument(ref Receipt check)
        {
            return false;
        }

        public override bool PrintFnDocument(ref Receipt check)
        {
            return false;
        }

        public override bool PrintLastReceiptCopy(ref Receipt check)
        {
            return false;
        }

        /// <summary>
        /// Echoes the name with a suffix and no device call, e.g. "test" gives "test FPrint".
        /// </summary>
        public override string EasyTest(string name)
        {
            return name + " FPrint";
        }

        /// <summary>
        /// Writes one status record into the shared block: local time as 17 digits at offset 0, a
        /// 2-byte message length at offset 17, and the text in code page 1251 from offset 19. E.g.
        /// "Чек отменен." has 12 characters, encodes to 12 bytes, stores length 12 and fills
        /// offsets 19 to 30. Each record overwrites the last in place without clearing, so a reader
        /// must stop at the stored length.
        /// </summary>
        public override void StatusInfo(string info)
        {
            try
            {
                //Записываем текущее время первым параметром, т.к. время для сообщения писать не будем
                //для экономии памяти
                string curTime = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // Code page 1251 gives one byte per character, so the 17 timestamp digits take 17
                // bytes and curTime.Length is also the byte offset of the length field.
                var curTimeBuf = Encoding.GetEncoding(1251).GetBytes(curTime);
                writer.WriteArray(0, curTimeBuf, 0, curTimeBuf.Length);

                // The length is written before the text, so a message too long for the view still
                // updates the length field before the array write throws. That exception, like one
                // from a null writer, lands in the catch below.
                var infoBuf = Encoding.GetEncoding(1251).GetBytes(info);
                //Записать длину сообщения после времени
                writer.Write(curTime.Length, (ushort)infoBuf.Length);
                //Записать сообщение информирования пользователя
                writer.WriteArray(curTime.Length + 2, infoBuf, 0, infoBuf.Length);
            }
            catch (Exception ex)
            {
                // Catching every exception means a status write can never fail a printer
                // operation; failures are visible only at Debug level.
                Log.Debug(ex, "Не удалось записать сообщение в разделяемую память.");
            }
        }

        /// <summary>
        /// Печать фискального документа
        /// </summary>
        /// <returns></returns>
        private bool PrintFiscalDoc(ref Receipt receipt)
        {
            bool res = false;
            // Both the payment type and the document kind come from the first item; the other
            // items are not consulted for either. An empty Items array throws here, and
            // PrintReceipt catches it.
            receipt.TypeClosePayment = GetPaymentType(receipt.Items[0].AccountType);

            // Advance and prepayment go to Advance. A plain payment or refund uses the
            // per-tax-system splitters only when UseSno is set. Final settlement and full
            // prepayment always go through PaymentSNO. An unknown code leaves res false without
            // any JobResult message.
            switch (receipt.Items[0].OperationCode)
            {
                case FpCmdCode.FdAdvance_1:
                case FpCmdCode.FdPrepayment_2:
                    res = Advance(ref receipt);
                    break;
                case FpCmdCode.FdPayment_0:
                    res = FPrintConfig.UseSno ? PaymentSNO(ref receipt) : Payment(ref receipt);
                    break;
                case FpCmdCode.FdFinalSettlement_4:
                    res = PaymentSNO(ref receipt);
                    break;
                case FpCmdCode.FdFullPrepayment_5:
                    res = PaymentSNO(ref receipt);
                    break;
                case FpCmdCode.FdRefund_3:
                    res = FPrintConfig.UseSno ? RefundSNO(ref receipt) : Refund(ref receipt);
                    break;
                default:
                    Log.Information("Получен необрабатываемый код операции {@check}", receipt);
                    break;
            }
             
            // Most document paths return early on an error after OpenCheck, which leaves the check
            // open; this cancels it so the next job starts from a closed check. The path's own cut
            // in its finally block has already run by this point.
            if (!res)
            {
                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Не удалось распечатать чек и чек остался открытым! Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Печать Аванса и Предоплаты 100%
        /// </summary>
        /// <returns></returns>
        public override bool Advance(ref Receipt receipt)
        {
            var res = false;
            // Picks the variant by the exact FFD string; any other string, e.g. "1.2", is only
            // logged and returns false.
            switch (FPrintConfig.FFD)
            {
                case "1.0":
                    res = AdvanceFn10(ref receipt);
                    break;
                case "1.05":
                    res = AdvanceFn105(ref receipt);
                    break;
                case "1.1":
                    res = AdvanceFn110(ref receipt);
                    break;
                default:
                    Log.Warning("Необрабатываемая версия ФФД {Ffd}", FPrintConfig.FFD);
                    break;
            }
            return res;
        }

        /// <summary>
        /// Prints a sale check with a single line for an advance. Only the first item is
        /// registered, with the configured default VAT position, and the check is closed for
        /// receipt.TotalSum by TypeClosePayment. After closing, register 51 supplies the document
        /// number for FiscalDocNumber, and the drawer opens for cash payments.
        /// </summary>
        public bool AdvanceFn10(ref Receipt receipt)
        {
            var res = false;
            Log.Information("Выполняется операция: Печать Аванса{NewLine}{@receipt}", Environment.NewLine, receipt);
            try
            {
                // A check left open by an earlier job is cancelled first; if that fails, no new
                // check is opened and the method returns false.
                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                        return false;
                    }
                }

                // Caption is cleared, and the password and mode 1 are set before SetMode reads
                // them.
                AtolFR.Caption = "";
                AtolFR.Password = receipt.Nu;
                AtolFR.Mode = 1;

                if (AtolFR.SetMode() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    var err = "Ошибка при регистрации Аванса (установка режима)! " + ParserErrorFp();
                    Log.Error("Ошибка при регистрации Аванса (установка режима)! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                AtolFR.CheckType = 1;//Чек прихода + Чек прихода (формата электронного)
                var iCheck = "";

                // IsEReceipt picks CheckMode 0 for an electronic check and 1 for a printed one;
                // iCheck only adds a word to the log text.
                if (receipt.IsEReceipt)
                {
                    AtolFR.CheckMode = 0;//CheckMode=0  - открыт электронный чек, CheckMode=1 – открыт обычный чек.
                    iCheck = "электонного";
                }
                else
                {
                    AtolFR.CheckMode = 1;
                }

                if (AtolFR.OpenCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    var err = "Ошибка при открытии " + iCheck + " чека продажи! " + ParserErrorFp();
                    Log.Error("Ошибка при открытии {iCheck} чека продажи! {ParserErrorFp}", iCheck, ParserErrorFp());
                    return false;
                }

                if (receipt.IsEReceipt)
                {
                    Log.Information("Открыт ЭЛЕКТРОННЫЙ чек продажи!");
                }
                else
                {
                    Log.Information("Открыт чек продажи!");
                }

                // A missing or empty ConsumerAddress skips tag 1008.
                if (receipt.ConsumerAddress?.Length > 0)
                {
                    AtolFR.AttrNumber = 1008;
                    AtolFR.AttrValue = receipt.ConsumerAddress;
                    int r = AtolFR.WriteAttribute();
                }

                AtolFR.Name = receipt.Items[0].Item;
                double price = Convert.ToDouble(receipt.Items[0].Price);

                // The price test comes after OpenCheck, so a zero or negative price returns with
                // the check open, and PrintFiscalDoc then cancels it.
                if (price <= 0)
                {
                    Log.Error("Получена отрицательная цена! {price}   Печать невозможна!", price);
                    receipt.JobResult = "Получена нулевая либо отрицательная цена!";
                    return false;
                }

                // The SNO here always comes from SnoDefault, turned into its bit value by
                // GetFprintSno, e.g. 2 becomes 4. A rejected tag is logged and posted but does not
                // stop the check.
                if (FPrintConfig.UseSno)
                {
                    AtolFR.AttrNumber = 1055;
                    Log.Debug("Назначена СНО: {TaxSystemNum}", FPrintConfig.SnoDefault);
                    AtolFR.AttrValue = GetFprintSno(FPrintConfig.SnoDefault).ToString();

                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи аттрибута 1055 (СНО): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                }

                AtolFR.Price = price;
                AtolFR.Quantity = receipt.Items[0].Quantity;
                AtolFR.Department = receipt.Items[0].Department;
                // The tax position is the configured default, not one taken from the item's
                // NDSPrint as in the payment paths.
                AtolFR.TaxTypeNumber = FPrintConfig.VatDefault;

                // Registration reads the Name, Price, Quantity, Department and TaxTypeNumber set
                // above. A failure leaves the check open for PrintFiscalDoc to cancel.
                if (AtolFR.Registration() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при регистрации породажи! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                // CloseCheck takes the total from Summ and the payment type from TypeClose, and
                // both are set just before it.
                AtolFR.Summ = (double)receipt.TotalSum;
                AtolFR.TypeClose = receipt.TypeClosePayment;
                if (AtolFR.CloseCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при закрытии чека! {ParserErrorFp} : {@receipt}", ParserErrorFp(), receipt);
                    return false;
                }

                //Для номера ФД
                AtolFR.RegisterNumber = 51;
                // GetRegister with RegisterNumber 51 fills DocNumber, which becomes the receipt's
                // FiscalDocNumber; FiscalSign is only logged. The GetRegister result is not
                // checked.
                AtolFR.GetRegister();
                Log.Debug("Номер ФП: {FP} ФД: {FD}", AtolFR.FiscalSign, AtolFR.DocNumber);
                receipt.FiscalDocNumber = AtolFR.DocNumber;

                // && short-circuits, so OpenDrawer runs only for cash. A drawer failure returns
                // false even though the check is already closed and numbered.
                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0
                    && AtolFR.OpenDrawer() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии денежного ящика! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                receipt.JobResult = "Аванс успешно выполнен!";
                Log.Information("Аванс успешно выполнен!");
                res = true;
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Ошибка при обработке чека продажи! " + ex.Message;
                Log.Error(ex, "Ошибка при обработке чека продажи!");
                res = false;
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                {
                    AtolFR.FullCut();
                }
            }
            return res;
        }
        
        /// <summary>
        /// Builds a full-prepayment check for all items: cashier and payer tags, the SNO of the
        /// first item or SnoDefault, and one item block for each item with a positive price, each
        /// marked as a payment object with the advance payment mode. The check is closed by
        /// TypeClosePayment for TotalSumBySno or TotalSum, chosen by UseSno, and the document
        /// number is read afterwards.
        /// </summary>
        public bool Dbg_FullPrepayment(ref Receipt receipt)
        {
            var res = false;
            Log.Information("Выполняется операция: Печать Предоплата 100% ФФД 1.05 {@Receipt}", receipt);
            try
            {
                // With UseSno the total is the per-tax-system figure stored on the first item,
                // otherwise TotalSum. Zero or less stops the method before any device call.
                double sum = Convert.ToDouble(FPrintConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                if (sum <= 0)
                {
                    Log.Error("Получена общая нулевая либо отрицательная цена! {Price}   Печать невозможна!", sum);
                    receipt.JobResult = string.Format("Получена общая нулевая либо отрицательная цена {0}!", sum);
                    return false;
                }
                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                        return false;
                    }
                }

                AtolFR.Caption = "";
                AtolFR.Password = receipt.Nu;
                AtolFR.Mode = 1;

                if (AtolFR.SetMode() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при регистрации Предоплата 100% (установка режима)! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                AtolFR.CheckType = 1;//Чек прихода + Чек прихода (формата электронного)
                var iCheck = "";

                if (receipt.IsEReceipt)
                {
                    AtolFR.CheckMode = 0;//CheckMode=0  - открыт электронный чек, CheckMode=1 – открыт обычный чек.
                    iCheck = "электронного";
                }
                else
                {
                    AtolFR.CheckMode = 1;
                }

                if (AtolFR.OpenCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    var err = "Ошибка при открытии " + iCheck + " чека Предоплата 100%! " + ParserErrorFp();
                    Log.Error("Ошибка при открытии {iCheck} чека Предоплата 100%! {ParserErrorFp}", iCheck, ParserErrorFp());
                    return false;
                }

                // The tag write results in r are not checked, so a rejected cashier or payer tag
                // does not stop the check.
                if (receipt.CashierINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1203;
                    AtolFR.AttrValue = receipt.CashierINN;
                    int r = AtolFR.WriteAttribute();
                }
                if (receipt.CashierFio?.Length > 0)
                {
                    AtolFR.AttrNumber = 1021;
                    AtolFR.AttrValue = receipt.CashierFio;
                    int r = AtolFR.WriteAttribute();
                }

                if (receipt.PayerINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1228;
                    AtolFR.AttrValue = receipt.PayerINN;
                    int r = AtolFR.WriteAttribute();
                }
                if (receipt.PayerName?.Length > 0)
                {
                    AtolFR.AttrNumber = 1227;
                    AtolFR.AttrValue = receipt.PayerName;
                    int r = AtolFR.WriteAttribute();
                }

                if (receipt.IsEReceipt)
                {
                    Log.Information("Открыт ЭЛЕКТРОННЫЙ чек Предоплата 100%!");
                }
                else
                {
                    Log.Information("Открыт чек Предоплата 100%!");
                }

                if (receipt.ConsumerAddress?.Length > 0)
                {
                    AtolFR.AttrNumber = 1008;
                    AtolFR.AttrValue = receipt.ConsumerAddress;
                    int r = AtolFR.WriteAttribute();
                    // Posts the WriteAttribute result code as status text, e.g. "0" on success.
                    StatusInfo(r.ToString());
                }

                // The first item's own SNO is used unless it is unset or the first item is an
                // advance or prepayment, in which case SnoDefault applies. The first item decides
                // for the whole check.
                int sno = receipt.Items[0].TaxSystemNum;
                if (sno == (int)TaxSystems.NotSet || receipt.Items[0].OperationCode == FpCmdCode.FdAdvance_1 || receipt.Items[0].OperationCode == FpCmdCode.FdPrepayment_2)
                {
                    sno = FPrintConfig.SnoDefault;
                }
                if (FPrintConfig.UseSno)
                {
                    AtolFR.AttrNumber = 1055;
                    Log.Debug("Назначена СНО: {TaxSystemNum}", sno);
                    AtolFR.AttrValue = GetFprintSno(sno).ToString();

                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи атрибута 1055 (СНО): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                }

                // Each item opens with BeginItem. A non-positive price is logged and noted in
                // JobResult, and that item gets no price, sum or EndItem, so the remaining items
                // still go through and the check can close.
                foreach (ReceiptData data in receipt.Items)
                {
                    AtolFR.BeginItem();
                    AtolFR.Name = data.Item;
                    double price = Convert.ToDouble(data.Price);

                    if (price <= 0)
                    {
                        Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", price, data.Item);
                        receipt.JobResult = "Получена нулевая либо отрицательная цена на услугу " + data.Item + "!";
                    }
                    else
                    {
                        //Округление после деления (price * Quantity) / Quantity - это уже начало побитовых махинаций с 10-ю копейками
                        AtolFR.Price = Math.Round(price, 2);
                        //Округление не лишне путь будет для дробного количества
                        AtolFR.Quantity = data.Quantity;
                        // The price is rounded to 2 places, and the line sum is rounded separately
                        // from price × quantity, e.g. 99.999 × 3 gives price 100.00 and sum 300.00
                        // (from 299.997). Math.Round rounds exact halves to even by default.
                        AtolFR.Summ = Math.Round(price * data.Quantity, 2);

                        AtolFR.Department = data.Department;

                        AtolFR.TaxMode = 1;
                        // NDSPrint is cast to int before it is scaled by 100, so any fraction is
                        // dropped: 20 gives 2000 and Tax20Pos, and -1 gives -100 and
                        // WithoutTaxPos. A value with no case leaves TaxTypeNumber as an earlier
                        // step set it and only logs.
                        int ndsPrint = ((int)data.NDSPrint) * 100;

                        switch (ndsPrint)
                        {
                            case -100:
                                AtolFR.TaxTypeNumber = FPrintConfig.WithoutTaxPos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.WithoutTaxPos);
                                break;
                            case 0:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax0Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax0Pos);
                                break;
                            case 1000:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax10Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax10Pos);
                                break;
                            case 2000:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax20Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax20Pos);
                                break;
                            case 1200:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax12Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax12Pos);
                                break;
                            case 1800:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax18Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax18Pos);
                                break;
                            default:
                                Log.Information("Необрабатываемый номер налога: {NDSPrintPos}", data.NDSPrintPos);
                                break;
                        }

                        if (data.IsDiscount == (int)IsDiscount.Скидка_1)
                        {
                            // The discount goes to the driver as one amount for the whole line:
                            // (PriceWithoutDiscount − Price) × Quantity, e.g. (1200 − 1000) × 2 =
                            // 400. Without a discount DiscountValue is reset to 0 so the previous
                            // item's value is not reused.
                            decimal discountValue = (data.PriceWithoutDiscount - data.Price) * (decimal)data.Quantity;
                            AtolFR.DiscountValue = Convert.ToDouble(discountValue);
                            AtolFR.DiscountType = 0;//Сумма
                        }
                        else
                        {
                            AtolFR.DiscountValue = 0;
                        }

                        // Every item is registered as a payment object (Платеж_10) with the
                        // ВслчаеАванса_2 mode, whatever the item's own codes say.
                        AtolFR.ItemType = (int)PaymentObjectTypeCode.Платеж_10;
                        AtolFR.PaymentMode = (int)PaymentType.ВслчаеАванса_2;
                        AtolFR.EndItem();
                    }
                }

                // The result of Payment is not checked; only CloseCheck decides success.
                AtolFR.TypeClose = receipt.TypeClosePayment;
                AtolFR.Summ = (FPrintConfig.UseSno ? (double)receipt.Items[0].TotalSumBySno : (double)receipt.TotalSum);
                AtolFR.Payment();

                if (AtolFR.CloseCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при закрытии чека! {ParserErrorFp} : {@receipt}", ParserErrorFp(), receipt);
                    return false;
                }

                //Для номера ФД
                AtolFR.RegisterNumber = 51;
                AtolFR.GetRegister();
                Log.Debug("Номер ФП: {FP} ФД: {FD}", AtolFR.FiscalSign, AtolFR.DocNumber);
                receipt.FiscalDocNumber = AtolFR.DocNumber;
                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0
                    && AtolFR.OpenDrawer() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии денежного ящика! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                receipt.JobResult = "Предоплата 100% успешно выполнена!";
                Log.Information("Предоплата 100% успешно выполнена!");
                res = true;
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Сбой при обработке чека Предоплата 100%! " + ex.Message;
                Log.Error("Сбой при обработке чека Предоплата 100%! {Message} {@receipt}", ex.Message, receipt);
                res = false;
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                {
                    AtolFR.FullCut();
                }
            }
            return res;
        }

        /// <summary>
        /// Advance for FFD 1.05. Optional voucher lines are printed before the check. One item is
        /// built from the first item's price, quantity and department, with an empty name, the
        /// default VAT position and, when present, supplier data. Both Payment and CloseCheck are
        /// checked before the document number is read.
        /// </summary>
        public bool AdvanceFn105(ref Receipt receipt)
        {
            var res = false;
            Log.Information("Выполняется операция: Печать Аванса ФФД 1.05 {NewLine}{@receipt}",Environment.NewLine, receipt);
            try
            {
                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                        return false;
                    }
                }

                AtolFR.Caption = "";
                AtolFR.Password = receipt.Nu;

                // Voucher lines are printed only when Voucher and its Number are non-null and
                // Number is not empty. They go out before SetMode and OpenCheck, so they print
                // ahead of the check.
                if (receipt.Voucher?.Number != null && receipt.Voucher.Number.Length > 0)
                {
                    PrintVoucherInfo(ref receipt);
                }
               
                AtolFR.Mode = 1;

                if (AtolFR.SetMode() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    var err = "Ошибка при регистрации Аванса (установка режима)! " + ParserErrorFp();
                    Log.Error("Ошибка при регистрации Аванса (установка режима)! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                AtolFR.CheckType = 1;//Чек прихода + Чек прихода (формата электронного)
                var iCheck = "";

                if (receipt.IsEReceipt)
                {
                    AtolFR.CheckMode = 0;//CheckMode=0  - открыт электронный чек, CheckMode=1 – открыт обычный чек.
                    iCheck = "электронного";
                }
                else
                {
                    AtolFR.CheckMode = 1;
                }

                if (AtolFR.OpenCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    var err = "Ошибка при открытии " + iCheck + " чека прихода! " + ParserErrorFp();
                    Log.Error("Ошибка при открытии {iCheck} чека прихода! {ParserErrorFp}", iCheck, ParserErrorFp());
                    return false;
                }

                if (receipt.CashierINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1203;
                    AtolFR.AttrValue = receipt.CashierINN;
                    int r = AtolFR.WriteAttribute();
                }
                if (receipt.CashierFio?.Length > 0)
                {
                    AtolFR.AttrNumber = 1021;
                    AtolFR.AttrValue = receipt.CashierFio;
                    int r = AtolFR.WriteAttribute();
                }

                if (receipt.PayerINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1228;
                    AtolFR.AttrValue = receipt.PayerINN;
                    int r = AtolFR.WriteAttribute();
                }
                if (receipt.PayerName?.Length > 0)
                {
                    AtolFR.AttrNumber = 1227;
                    AtolFR.AttrValue = receipt.PayerName;
                    int r = AtolFR.WriteAttribute();
                }

                if (receipt.IsEReceipt)
                {
                    Log.Information("Открыт ЭЛЕКТРОННЫЙ чек продажи!");
                }
                else
                {
                    Log.Information("Открыт чек прихода!");
                }

                if (receipt.ConsumerAddress?.Length > 0)
                {
                    AtolFR.AttrNumber = 1008;
                    AtolFR.AttrValue = receipt.ConsumerAddress;
                    int r = AtolFR.WriteAttribute();
                }
                // Name is cleared, so the line carries no item name; the first item's Item text is
                // not used here.
                AtolFR.Name = "";
                double price = Convert.ToDouble(receipt.Items[0].Price);

                if (price <= 0)
                {
                    Log.Error("Получена отрицательная цена! {price}   Печать невозможна!", price);
                    receipt.JobResult = "Получена нулевая либо отрицательная цена!";
                    return false;
                }

                if (FPrintConfig.UseSno)
                {
                    AtolFR.AttrNumber = 1055;
                    Log.Debug("Назначена СНО: {TaxSystemNum}", FPrintConfig.SnoDefault);
                    AtolFR.AttrValue = GetFprintSno(FPrintConfig.SnoDefault).ToString();

                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи аттрибута 1055 (СНО): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                }

                // Услуга содержит собственные теги, отдельные от тегов чека
                AtolFR.BeginItem();
                AtolFR.Price = Math.Round(price, 2);
                AtolFR.Quantity = receipt.Items[0].Quantity;
                AtolFR.Department = receipt.Items[0].Department;
                // The item sum is the rounded price itself, not price × quantity as in the
                // per-item loops elsewhere.
                AtolFR.Summ = Math.Round(price, 2);
                AtolFR.TaxTypeNumber = FPrintConfig.VatDefault;
                
                // Supplier data goes in as tag 1222 with a fixed value, tag 1226 with the INN, and
                // a composite 1224 holding 1171 (phone) and 1225 (title). AttrNumber must be 1224
                // when BeginComplexAttribute is called, and both inner tags are written before
                // EndComplexAttribute. Each failure is logged and posted but never stops the
                // check.
                if (receipt.Items[0].SupplierInfo != null)
                {
                    //1222
                    AtolFR.AttrNumber = 1222;
                    AtolFR.AttrValue = "64";
                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи атрибута 1222 (ИНН плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                    //1226
                    AtolFR.AttrNumber = 1226;
                    AtolFR.AttrValue = receipt.Items[0].SupplierInfo.Inn;
                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи атрибута 1226 (ИНН плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                    //1224
                    AtolFR.AttrNumber = 1224;
                    // BeginComplexAttribute takes its tag from AttrNumber, which is why 1224 is
                    // assigned just before it.
                    AtolFR.BeginComplexAttribute();
                    //1171
                    AtolFR.AttrNumber = 1171;
                    AtolFR.AttrValue = receipt.Items[0].SupplierInfo.HotelPhone;
                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи атрибута 1171 (Телефон плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                    //1225
                    AtolFR.AttrNumber = 1225;
                    AtolFR.AttrValue = receipt.Items[0].SupplierInfo.Title;
                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи атрибута 1225 (Наименование плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                    AtolFR.EndComplexAttribute();
                }

                AtolFR.ItemType = (int)PaymentObjectTypeCode.Платеж_10;

                AtolFR.PaymentMode = (int)PaymentType.ПолныйРасчетВКредит_3;

                AtolFR.EndItem();

                // Payment is checked here, unlike the other variants in this class, which rely on
                // CloseCheck alone.
                AtolFR.TypeClose = receipt.TypeClosePayment;
                AtolFR.Summ = (double)receipt.TotalSum;
                if (AtolFR.Payment() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при регистрации оплаты чека! {ParserErrorFp} : {@receipt}", ParserErrorFp(), receipt);
                    return false;
                }

                if (AtolFR.CloseCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при закрытии чека! {ParserErrorFp} : {@receipt}", ParserErrorFp(), receipt);
                    return false;
                }

                //Для номера ФД
                AtolFR.RegisterNumber = 51;
                AtolFR.GetRegister();
                Log.Debug("Номер ФП: {FP} ФД: {FD}", AtolFR.FiscalSign, AtolFR.DocNumber);
                receipt.FiscalDocNumber = AtolFR.DocNumber;

                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0
                    && AtolFR.OpenDrawer() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии денежного ящика! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                receipt.JobResult = "Аванс успешно выполнен!";
                Log.Information("Аванс успешно выполнен!");
                res = true;
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Ошибка при обработке чека продажи! " + ex.Message;
                Log.Error(ex, "Ошибка при обработке чека продажи!");
                res = false;
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                {
                    AtolFR.FullCut();
                }
            }
            return res;
        }

        /// <summary>
        /// Final-settlement check for all items. It differs from Dbg_FullPrepayment in mapping each
        /// item's PaymentObject string to an object id, using the ПолныйРасчетВКредит_4 mode, and
        /// closing with the electronic payment type whatever TypeClosePayment says. It reads no
        /// document number.
        /// </summary>
        public bool Dbg_FinalSettlement(ref Receipt receipt)
        {
            var res = false;
            Log.Information("Выполняется операция: Полный расчет (для Аванса или Предоплаты 100%) ФФД 1.05 {@Receipt}", receipt);
            try
            {
                double sum = Convert.ToDouble(FPrintConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                if (sum <= 0)
                {
                    Log.Error("Получена общая нулевая либо отрицательная цена! {Price}   Печать невозможна!", sum);
                    receipt.JobResult = string.Format("Получена общая нулевая либо отрицательная цена {0}!", sum);
                    return false;
                }
                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                        return false;
                    }
                }

                AtolFR.Caption = "";
                AtolFR.Password = receipt.Nu;
                AtolFR.Mode = 1;

                if (AtolFR.SetMode() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при регистрации Полного расчета (для Аванса или Предоплаты 100%) (установка режима)! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                AtolFR.CheckType = 1;//Чек прихода + Чек прихода (формата электронного)
                var iCheck = "";

                if (receipt.IsEReceipt)
                {
                    AtolFR.CheckMode = 0;//CheckMode=0  - открыт электронный чек, CheckMode=1 – открыт обычный чек.
                    iCheck = "электронного";
                }
                else
                {
                    AtolFR.CheckMode = 1;
                }

                if (AtolFR.OpenCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    var err = "Ошибка при открытии " + iCheck + " чека! " + ParserErrorFp();
                    Log.Error("Ошибка при открытии {iCheck} чека! {ParserErrorFp}", iCheck, ParserErrorFp());
                    return false;
                }

                if (receipt.CashierINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1203;
                    AtolFR.AttrValue = receipt.CashierINN;
                    int r = AtolFR.WriteAttribute();
                }
                if (receipt.CashierFio?.Length > 0)
                {
                    AtolFR.AttrNumber = 1021;
                    AtolFR.AttrValue = receipt.CashierFio;
                    int r = AtolFR.WriteAttribute();
                }

                if (receipt.PayerINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1228;
                    AtolFR.AttrValue = receipt.PayerINN;
                    int r = AtolFR.WriteAttribute();

                }
                if (receipt.PayerName?.Length > 0)
                {
                    AtolFR.AttrNumber = 1227;
                    AtolFR.AttrValue = receipt.PayerName;
                    int r = AtolFR.WriteAttribute();
                }

                if (receipt.IsEReceipt)
                {
                    Log.Information("Открыт ЭЛЕКТРОННЫЙ чек!");
                }
                else
                {
                    Log.Information("Чек открыт!");
                }

                if (receipt.ConsumerAddress?.Length > 0)
                {
                    AtolFR.AttrNumber = 1008;
                    AtolFR.AttrValue = receipt.ConsumerAddress;
                    int r = AtolFR.WriteAttribute();
                    StatusInfo(r.ToString());
                }

                int sno = receipt.Items[0].TaxSystemNum;
                if (sno == (int)TaxSystems.NotSet || receipt.Items[0].OperationCode == FpCmdCode.FdAdvance_1 || receipt.Items[0].OperationCode == FpCmdCode.FdPrepayment_2)
                {
                    sno = FPrintConfig.SnoDefault;
                }
                if (FPrintConfig.UseSno)
                {
                    AtolFR.AttrNumber = 1055;
                    Log.Debug("Назначена СНО: {TaxSystemNum}", sno);
                    AtolFR.AttrValue = GetFprintSno(sno).ToString();

                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи атрибута 1055 (СНО): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                }

                foreach (ReceiptData data in receipt.Items)
                {
                    AtolFR.BeginItem();
                    AtolFR.Name = data.Item;
                    double price = Convert.ToDouble(data.Price);

                    if (price <= 0)
                    {
                        Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", price, data.Item);
                        receipt.JobResult = "Получена нулевая либо отрицательная цена на услугу " + data.Item + "!";
                    }
                    else
                    {
                        //Округление после деления (price * Quantity) / Quantity - это уже начало побитовых махинаций с 10-ю копейками
                        AtolFR.Price = Math.Round(price, 2);
                        //Округление не лишне путь будет для дробного количества
                        AtolFR.Quantity = data.Quantity;
                        AtolFR.Summ = Math.Round(price * data.Quantity, 2);

                        AtolFR.Department = data.Department;

                        AtolFR.TaxMode = 1;
                        int ndsPrint = ((int)data.NDSPrint) * 100;

                        switch (ndsPrint)
                        {
                            case -100:
                                AtolFR.TaxTypeNumber = FPrintConfig.WithoutTaxPos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.WithoutTaxPos);
                                break;
                            case 0:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax0Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax0Pos);
                                break;
                            case 1000:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax10Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax10Pos);
                                break;
                            case 2000:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax20Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax20Pos);
                                break;
                            case 1200:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax12Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax12Pos);
                                break;
                            case 1800:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax18Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax18Pos);
                                break;
                            default:
                                Log.Information("Необрабатываемый номер налога: {NDSPrintPos}", data.NDSPrintPos);
                                break;
                        }

                        if (data.IsDiscount == (int)IsDiscount.Скидка_1)
                        {
                            decimal discountValue = (data.PriceWithoutDiscount - data.Price) * (decimal)data.Quantity;
                            AtolFR.DiscountValue = Convert.ToDouble(discountValue);
                            AtolFR.DiscountType = 0;//Сумма
                        }
                        else
                        {
                            AtolFR.DiscountValue = 0;
                        }

                        // The object id is derived only when PaymentObjectId is 0 and
                        // PaymentObject is not empty, and it is written back into the item, so a
                        // retry with the same receipt reuses it. E.g. "service" gives Услуга_4; an
                        // unknown string leaves 0 and logs a warning.
                        if (data.PaymentObjectId == 0)
                        {
                            if (data.PaymentObject?.Length > 0)
                            {
                                switch (data.PaymentObject)
                                {
                                    case "commodity":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.Товар_1;
                                        break;
                                    case "excise":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ПодакцизныйТовар_2;
                                        break;
                                    case "job":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.Работа_3;
                                        break;
                                    case "service":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.Услуга_4;
                                        break;
                                    case "gamblingBet":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.СтавкаАзартнойИгры_5;
                                        break;
                                    case "gamblingPrize":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ВыигрышАзартнойИгры_6;
                                        break;
                                    case "lottery":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ЛотерейныйБилет_7;
                                        break;
                                    case "lotteryPrize":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ВыигрышЛотереи_8;
                                        break;
                                    case "intellectualActivity":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ПредоставлениеРИД_9;
                                        break;
                                    case "payment":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.Платеж_10;
                                        break;
                                    case "agentCommission":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.АгентскоеВознаграждение_11;
                                        break;
                                    case "composite":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.СоставнойПредметРасчета_12;
                                        break;
                                    case "another":
                                        data.PaymentObjectId = (int)FZ54PaymentObjectTypeCode.ИноеПредоставлениеУслуг_1213;
                                        break;
                                    default:
                                        Log.Warning("Получен необрабатываемый код предмета расчета (тег 1212): " + data.PaymentObject);
                                        break;
                                }
                                Log.Debug("Назначен Id = {Id} для Предмета расчета: {Pm}", data.PaymentObjectId, data.PaymentObject);
                            }
                        }

                        // ItemType takes the mapped id, which is 0 when no string matched.
                        AtolFR.ItemType = data.PaymentObjectId;
                        AtolFR.PaymentMode = ((int)PaymentType.ПолныйРасчетВКредит_4);
                        AtolFR.EndItem();
                    }
                }
                // TypeClose is forced to the electronic type here; receipt.TypeClosePayment is
                // still what decides below whether the drawer opens.
                AtolFR.TypeClose = (int)ClosePaymentType.Электронными_2;
                AtolFR.Summ = (FPrintConfig.UseSno ? (double)receipt.Items[0].TotalSumBySno : (double)receipt.TotalSum);
                AtolFR.Payment();

                if (AtolFR.CloseCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при закрытии чека! {ParserErrorFp} : {@receipt}", ParserErrorFp(), receipt);
                    return false;
                }

                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0
                    && AtolFR.OpenDrawer() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии денежного ящика! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                receipt.JobResult = "Платеж успешно выполнен!";
                Log.Information("Платеж успешно выполнен!");
                res = true;
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Ошибка при обработке чека продажи! " + ex.Message;
                Log.Error("Ошибка при обработке чека продажи! {Message} {@receipt}", ex.Message, receipt);
                res = false;
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                {
                    AtolFR.FullCut();
                }
            }
            return res;
        }

        /// <summary>
        /// Posts an in-development status, makes no device call and always returns false.
        /// </summary>
        public bool AdvanceFn110(ref Receipt receipt)
        {
            var res = false;
            StatusInfo("ФФД 1.1 в разработке!");
            Log.Warning("ФФД 1.1 в разработке!");
            return res;
        }
        
        public override bool Payment(ref Receipt receipt)
        {
            var res = false;
            // Same dispatch on the FFD string as Advance. PaymentSNO calls this once for each
            // tax-system group.
            switch (FPrintConfig.FFD)
            {
                case "1.0":
                    res = PaymentFn10(ref receipt);
                    break;
                case "1.05":
                    res = PaymentFn105(ref receipt);
                    break;
                case "1.1":
                    res = PaymentFn110(ref receipt);
                    break;
                default:
                    Log.Warning("Необрабатываемая версия ФФД {Ffd}", FPrintConfig.FFD);
                    break;
            }
            return res;
        }

        /// <summary>
        /// FFD 1.0 payment. Opens a sale check, writes the consumer address and the SNO, registers
        /// each item with Registration (no BeginItem/EndItem blocks), then closes for the total.
        /// Neither Payment nor GetRegister is called, so FiscalDocNumber is not set by this
        /// variant.
        /// </summary>
        public bool PaymentFn10(ref Receipt receipt)
        {
            var res = false;
            Log.Information("Выполняется операция: Печать Платежа ФФД 1.0 {@Receipt}", receipt);
            try
            {
                double sum = Convert.ToDouble(FPrintConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                if (sum <= 0)
                {
                    Log.Error("Получена общая нулевая либо отрицательная цена! {Price}   Печать невозможна!", sum);
                    receipt.JobResult = string.Format("Получена общая нулевая либо отрицательная цена {0}!", sum);
                    return false;
                }
                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                        return false;
                    }
                }

                AtolFR.Caption = "";
                AtolFR.Password = receipt.Nu;                
                AtolFR.Mode = 1;

                if (AtolFR.SetMode() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при регистрации Платежа (установка режима)! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                AtolFR.CheckType = 1;//Продажа
                var iCheck = "";

                if (receipt.IsEReceipt)
                {
                    AtolFR.CheckMode = 0;//CheckMode=0  - открыт электронный чек, CheckMode=1 – открыт обычный чек.
                    iCheck = "электонного";
                }
                else
                {
                    AtolFR.CheckMode = 1;
                }

                if (AtolFR.OpenCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    var err = "Ошибка при открытии " + iCheck + " чека продажи! " + ParserErrorFp();
                    Log.Error("Ошибка при открытии {iCheck} чека продажи! {ParserErrorFp}", iCheck, ParserErrorFp());
                    return false;
                }

                if (receipt.IsEReceipt)
                {
                    Log.Information("Открыт ЭЛЕКТРОННЫЙ чек продажи!");
                }
                else
                {
                    Log.Information("Открыт чек продажи!");
                }

                if (receipt.ConsumerAddress?.Length > 0)
                {
                    AtolFR.AttrNumber = 1008;
                    AtolFR.AttrValue = receipt.ConsumerAddress;
                    int r = AtolFR.WriteAttribute();
                    StatusInfo(r.ToString());
                }

                int sno = receipt.Items[0].TaxSystemNum;
                // Only an unset item SNO falls back to SnoDefault here; an advance or prepayment
                // first item keeps its own SNO, unlike in PaymentFn105.
                if (sno == (int)TaxSystems.NotSet)
                {
                    sno = FPrintConfig.SnoDefault;
                }
                if (FPrintConfig.UseSno)
                {
                    AtolFR.AttrNumber = 1055;
                    Log.Debug("Назначена СНО: {TaxSystemNum}", sno);
                    AtolFR.AttrValue = GetFprintSno(sno).ToString();

                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи атрибута 1055 (СНО): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                }

                foreach (ReceiptData data in receipt.Items)
                {
                    AtolFR.Name = data.Item;
                    double price = Convert.ToDouble(data.Price);

                    // With a discount the full price is registered and the discount is sent
                    // separately: price 1200, discounted price 1000 and quantity 2 register 2400
                    // with a discount of 400.
                    if (data.IsDiscount == (int)IsDiscount.Скидка_1)
                    {
                        price = Convert.ToDouble(data.PriceWithoutDiscount);
                    }

                    if (price <= 0)
                    {
                        Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", price, data.Item);
                        receipt.JobResult = "Получена нулевая либо отрицательная цена на услугу " + data.Item + "!";
                    }
                    else
                    {
                        AtolFR.Price = price;
                        AtolFR.Quantity = data.Quantity;
                        // No rounding here, unlike the 1.05 variant: the sum is the raw double
                        // product.
                        AtolFR.Summ = price * data.Quantity;

                        AtolFR.Department = data.Department;

                        int ndsPrint = ((int)data.NDSPrint) * 100;

                        switch (ndsPrint)
                        {
                            case -100:
                                AtolFR.TaxTypeNumber = FPrintConfig.WithoutTaxPos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.WithoutTaxPos);
                                break;
                            case 0:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax0Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax0Pos);
                                break;
                            case 1000:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax10Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax10Pos);
                                break;
                            case 2000:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax20Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax20Pos);
                                break;
                            case 1200:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax12Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax12Pos);
                                break;
                            case 1800:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax18Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax18Pos);
                                break;
                            default:
                                Log.Information("Необрабатываемый номер налога: {NDSPrintPos}", data.NDSPrintPos);
                                break;
                        }

                        if (data.IsDiscount == (int)IsDiscount.Скидка_1)
                        {
                            decimal discountValue = (data.PriceWithoutDiscount - data.Price) * (decimal)data.Quantity;
                            AtolFR.DiscountValue = Convert.ToDouble(discountValue);
                            AtolFR.DiscountType = 0;//Сумма
                        }
                        else
                        {
                            AtolFR.DiscountValue = 0;
                        }

                        // A Registration failure returns false with the check open, and
                        // PrintFiscalDoc then cancels it.
                        if (AtolFR.Registration() != 0)
                        {
                            receipt.ResultCode = AtolFR.ResultCode;
                            receipt.JobResult = AtolFR.ResultDescription;
                            Log.Error("Ошибка при регистрации породажи! {ParserErrorFp}", ParserErrorFp());
                            return false;
                        }
                    }
                }

                // The check closes for the per-tax-system total when UseSno is set, otherwise for
                // TotalSum, not for a sum recomputed from the registered lines.
                AtolFR.Summ = (FPrintConfig.UseSno ? (double)receipt.Items[0].TotalSumBySno : (double)receipt.TotalSum);
                AtolFR.TypeClose = receipt.TypeClosePayment;

                if (AtolFR.CloseCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при закрытии чека! {ParserErrorFp} : {@receipt}", ParserErrorFp(), receipt);
                    return false;
                }

                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0
                    && AtolFR.OpenDrawer() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии денежного ящика! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                receipt.JobResult = "Платеж успешно выполнен!";
                Log.Information("Платеж успешно выполнен!");
                res = true;
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Ошибка при обработке чека продажи! " + ex.Message;
                Log.Error("Ошибка при обработке чека продажи! {Message} {@receipt}", ex.Message, receipt);
                res = false;
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                {
                    AtolFR.FullCut();
                }
            }
            return res;
        }

        /// <summary>
        /// FFD 1.05 payment: optional voucher lines, a sale check, cashier and payer tags, the
        /// consumer address and the SNO, then one item block per positive-price item. Each block
        /// carries supplier data, a rounded price and sum, a tax position, a discount, and a
        /// payment mode and object type chosen by the item's own OperationCode. The check closes
        /// for the per-SNO or whole total, the document number is read, and the drawer opens for
        /// cash.
        /// </summary>
        public bool PaymentFn105(ref Receipt receipt)
        {            
            var res = false;
            Log.Information("Выполняется операция: Печать Платежа ФФД 1.05 {@Receipt}", receipt);
            try
            {
                double sum = Convert.ToDouble(FPrintConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                if (sum <= 0)
                {
                    Log.Error("Получена общая нулевая либо отрицательная цена! {Price}   Печать невозможна!", sum);
                    receipt.JobResult = string.Format("Получена общая нулевая либо отрицательная цена {0}!", sum);
                    return false;
                }
                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                        return false;
                    }
                }

                AtolFR.Caption = "";
                AtolFR.Password = receipt.Nu;
                // Voucher lines print before SetMode and OpenCheck, as in AdvanceFn105.
                if (receipt.Voucher?.Number != null && receipt.Voucher.Number.Length > 0)
                {
                    PrintVoucherInfo(ref receipt);
                }
                AtolFR.Mode = 1;

                if (AtolFR.SetMode() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при регистрации Платежа (установка режима)! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                AtolFR.CheckType = 1;//Продажа
                var iCheck = "";

                if (receipt.IsEReceipt)
                {
                    AtolFR.CheckMode = 0;//CheckMode=0  - открыт электронный чек, CheckMode=1 – открыт обычный чек.
                    iCheck = "электронного";
                }
                else
                {
                    AtolFR.CheckMode = 1;
                }

                if (AtolFR.OpenCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    var err = "Ошибка при открытии " + iCheck + " чека продажи! " + ParserErrorFp();
                    Log.Error("Ошибка при открытии {iCheck} чека продажи! {ParserErrorFp}", iCheck, ParserErrorFp());
                    return false;
                }

                if (receipt.CashierINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1203;
                    AtolFR.AttrValue = receipt.CashierINN;
                    int r = AtolFR.WriteAttribute();
                }
                if (receipt.CashierFio?.Length > 0)
                {
                    AtolFR.AttrNumber = 1021;
                    AtolFR.AttrValue = receipt.CashierFio;
                    int r = AtolFR.WriteAttribute();
                }

                if (receipt.PayerINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1228;
                    AtolFR.AttrValue = receipt.PayerINN;
                    // A rejected payer tag logs a warning here, while the cashier tags above are
                    // not checked at all; neither stops the check.
                    if (AtolFR.WriteAttribute() != 0)
                    {
                        Log.Warning("Не удалось назначить тег 1228 (ИНН Плательщика): {Code}  {Desc}", AtolFR.ResultCode, AtolFR.ResultDescription);
                    }                    
                }
                if (receipt.PayerName?.Length > 0)
                {
                    AtolFR.AttrNumber = 1227;
                    AtolFR.AttrValue = receipt.PayerName;
                    if (AtolFR.WriteAttribute() != 0)
                    {
                        Log.Warning("Не удалось назначить тег 1227 (ФИО Плательщика): {Code}  {Desc}", AtolFR.ResultCode, AtolFR.ResultDescription);
                    }                    
                }

                if (receipt.IsEReceipt)
                {
                    Log.Information("Открыт ЭЛЕКТРОННЫЙ чек продажи!");
                }
                else
                {
                    Log.Information("Открыт чек продажи!");
                }

                if (receipt.ConsumerAddress?.Length > 0)
                {
                    AtolFR.AttrNumber = 1008;
                    AtolFR.AttrValue = receipt.ConsumerAddress;
                    int r = AtolFR.WriteAttribute();
                    StatusInfo(r.ToString());
                }

                int sno = receipt.Items[0].TaxSystemNum;
                if (sno == (int)TaxSystems.NotSet || receipt.Items[0].OperationCode == FpCmdCode.FdAdvance_1 || receipt.Items[0].OperationCode == FpCmdCode.FdPrepayment_2)
                {
                    sno = FPrintConfig.SnoDefault;
                }
                if (FPrintConfig.UseSno)
                {
                    AtolFR.AttrNumber = 1055;
                    Log.Debug("Назначена СНО: {TaxSystemNum}", sno);
                    AtolFR.AttrValue = GetFprintSno(sno).ToString();

                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи атрибута 1055 (СНО): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                }

                foreach (ReceiptData data in receipt.Items)
                {
                    AtolFR.BeginItem();
                    AtolFR.Name = data.Item;
                    double price = Convert.ToDouble(data.Price);

                    if (price <= 0)
                    {
                        Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", price, data.Item);
                        receipt.JobResult = "Получена нулевая либо отрицательная цена на услугу " + data.Item + "!";
                    }
                    else
                    {
                        // Supplier tags are written inside the item block with the same layout as
                        // in AdvanceFn105, so they attach to this item rather than to the check.
                        if (data.SupplierInfo != null)
                        {
                            //1222
                            AtolFR.AttrNumber = 1222;
                            AtolFR.AttrValue = "64";
                            if (AtolFR.WriteAttribute() != 0)
                            {
                                int resCode = AtolFR.ResultCode;
                                string disc = AtolFR.ResultDescription;
                                Log.Error("Ошибка при записи атрибута 1222 (ИНН плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                                StatusInfo(disc);
                            }
                            //1226
                            AtolFR.AttrNumber = 1226;
                            AtolFR.AttrValue = data.SupplierInfo.Inn;
                            if (AtolFR.WriteAttribute() != 0)
                            {
                                int resCode = AtolFR.ResultCode;
                                string disc = AtolFR.ResultDescription;
                                Log.Error("Ошибка при записи атрибута 1226 (ИНН плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                                StatusInfo(disc);
                            }
                            //1224
                            AtolFR.AttrNumber = 1224;
                            AtolFR.BeginComplexAttribute();
                            //1171
                            AtolFR.AttrNumber = 1171;
                            AtolFR.AttrValue = data.SupplierInfo.HotelPhone;
                            if (AtolFR.WriteAttribute() != 0)
                            {
                                int resCode = AtolFR.ResultCode;
                                string disc = AtolFR.ResultDescription;
                                Log.Error("Ошибка при записи атрибута 1171 (Телефон плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                                StatusInfo(disc);
                            }
                            //1225
                            AtolFR.AttrNumber = 1225;
                            AtolFR.AttrValue = data.SupplierInfo.Title;
                            if (AtolFR.WriteAttribute() != 0)
                            {
                                int resCode = AtolFR.ResultCode;
                                string disc = AtolFR.ResultDescription;
                                Log.Error("Ошибка при записи атрибута 1225 (Наименование плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                                StatusInfo(disc);
                            }
                            AtolFR.EndComplexAttribute();
                        }

                        //Округление после деления (price * Quantity) / Quantity - это уже начало побитовых махинаций с 10-ю копейками
                        AtolFR.Price = Math.Round(price, 2);
                        //Округление не лишне путь будет для дробного количества
                        AtolFR.Quantity = data.Quantity;
                        AtolFR.Summ = Math.Round(price * data.Quantity, 2);

                        AtolFR.Department = data.Department;

                        AtolFR.TaxMode = 1;
                        int ndsPrint = ((int)data.NDSPrint) * 100;

                        switch (ndsPrint)
                        {
                            case -100:
                                AtolFR.TaxTypeNumber = FPrintConfig.WithoutTaxPos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.WithoutTaxPos);
                                break;
                            case 0:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax0Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax0Pos);
                                break;
                            case 1000:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax10Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax10Pos);
                                break;
                            case 2000:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax20Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax20Pos);
                                break;
                            case 1200:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax12Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax12Pos);
                                break;
                            case 1800:
                                AtolFR.TaxTypeNumber = FPrintConfig.Tax18Pos;
                                Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax18Pos);
                                break;
                            default:
                                Log.Information("Необрабатываемый номер налога: {NDSPrintPos}", data.NDSPrintPos);
                                break;
                        }

                        if (data.IsDiscount == (int)IsDiscount.Скидка_1)
                        {
                            decimal discountValue = (data.PriceWithoutDiscount - data.Price) * (decimal)data.Quantity;
                            AtolFR.DiscountValue = Convert.ToDouble(discountValue);
                            AtolFR.DiscountType = 0;//Сумма
                        }
                        else
                        {
                            AtolFR.DiscountValue = 0;
                        }

                        // Payment mode per item: payment, full prepayment and unknown codes get
                        // ПолныйРасчетВКредит_4, final settlement gets ВслчаеАванса_2, and advance
                        // or prepayment assign nothing, leaving PaymentMode as an earlier step set
                        // it.
                        switch (data.OperationCode)
                        {
                            case FpCmdCode.FdPayment_0:
                                AtolFR.PaymentMode = (int)PaymentType.ПолныйРасчетВКредит_4;
                                break;
                            case FpCmdCode.FdFinalSettlement_4:
                                AtolFR.PaymentMode = (int)PaymentType.ВслчаеАванса_2;
                                break;
                            case FpCmdCode.FdFullPrepayment_5:
                                AtolFR.PaymentMode = (int)PaymentType.ПолныйРасчетВКредит_4;
                                break;
                            case FpCmdCode.FdAdvance_1:
                            case FpCmdCode.FdPrepayment_2:
                                break;
                            default:
                                AtolFR.PaymentMode = (int)PaymentType.ПолныйРасчетВКредит_4;
                                break;
                        }

                        // Object type per item: payment and full prepayment use the mapped
                        // PaymentObject id, final settlement uses Платеж_10, advance and
                        // prepayment assign nothing, and any other code uses PaymentObjectDef from
                        // the configuration.
                        switch (data.OperationCode)
                        {
                            case FpCmdCode.FdPayment_0:
                            case FpCmdCode.FdFullPrepayment_5:
                                if (data.PaymentObjectId == 0)
                                {
                                    if (data.PaymentObject?.Length > 0)
                                    {
                                        switch (data.PaymentObject)
                                        {
                                            case "commodity":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.Товар_1;
                                                break;
                                            case "excise":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.ПодакцизныйТовар_2;
                                                break;
                                            case "job":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.Работа_3;
                                                break;
                                            case "service":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.Услуга_4;
                                                break;
                                            case "gamblingBet":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.СтавкаАзартнойИгры_5;
                                                break;
                                            case "gamblingPrize":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.ВыигрышАзартнойИгры_6;
                                                break;
                                            case "lottery":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.ЛотерейныйБилет_7;
                                                break;
                                            case "lotteryPrize":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.ВыигрышЛотереи_8;
                                                break;
                                            case "intellectualActivity":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.ПредоставлениеРИД_9;
                                                break;
                                            case "payment":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.Платеж_10;
                                                break;
                                            case "agentCommission":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.АгентскоеВознаграждение_11;
                                                break;
                                            case "composite":
                                                data.PaymentObjectId = (int)PaymentObjectTypeCode.СоставнойПредметРасчета_12;
                                                break;
                                            case "another":
                                                data.PaymentObjectId = (int)FZ54PaymentObjectTypeCode.ИноеПредоставлениеУслуг_1213;
                                                break;
                                            default:
                                                Log.Warning("Получен необрабатываемый код предмета расчета (тег 1212): " + data.PaymentObject);
                                                break;
                                        }
                                        Log.Debug("Назначен Id = {Id} для Предмета расчета: {Pm}", data.PaymentObjectId, data.PaymentObject);
                                    }
                                }

                                AtolFR.ItemType = data.PaymentObjectId;
                                break;
                            case FpCmdCode.FdFinalSettlement_4:
                                AtolFR.ItemType = (int)PaymentObjectTypeCode.Платеж_10;
                                break;
                            case FpCmdCode.FdAdvance_1:
                            case FpCmdCode.FdPrepayment_2:
                                break;
                            default:
                                AtolFR.ItemType = FPrintConfig.PaymentObjectDef;
                                break;
                        }
                        AtolFR.EndItem();
                    }
                }
                // The payment type Электронными_25 goes to the driver as Электронными_2, and any
                // other type goes through unchanged. The drawer test below still uses the unmapped
                // receipt value.
                AtolFR.TypeClose = (receipt.TypeClosePayment == (int)ClosePaymentType.Электронными_25 ? (int)ClosePaymentType.Электронными_2 : receipt.TypeClosePayment);
                AtolFR.Summ = (FPrintConfig.UseSno ? (double)receipt.Items[0].TotalSumBySno : (double)receipt.TotalSum);
                // The result of Payment is not checked; CloseCheck below decides success.
                AtolFR.Payment();

                if (AtolFR.CloseCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при закрытии чека! {ParserErrorFp} : {@receipt}", ParserErrorFp(), receipt);
                    return false;
                }

                //Для номера ФД
                AtolFR.RegisterNumber = 51;
                AtolFR.GetRegister();
                Log.Debug("Номер ФП: {FP} ФД: {FD}", AtolFR.FiscalSign, AtolFR.DocNumber);
                receipt.FiscalDocNumber = AtolFR.DocNumber;

                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0
                    && AtolFR.OpenDrawer() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии денежного ящика! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                receipt.JobResult = "Платеж успешно выполнен!";
                Log.Information("Платеж успешно выполнен!");
                res = true;
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Ошибка при обработке чека продажи! " + ex.Message;
                Log.Error("Ошибка при обработке чека продажи! {Message} {@receipt}", ex.Message, receipt);
                res = false;
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                {
                    AtolFR.FullCut();
                }
            }
            return res;
        }

        public bool PaymentFn110(ref Receipt receipt)
        {
            // This branch always returns false and prints nothing.
            var res = false;
            StatusInfo("ФФД 1.1 в разработке!");
            Log.Warning("ФФД 1.1 в разработке!");
            return res;
        }

        /// <summary>
        /// Splits a receipt into one payment document for each distinct TaxSystemNum and prints the
        /// documents one after another through Payment, using a copy whose Items is replaced for
        /// each group. Groups printed before a failure stay printed, and the method then returns
        /// false with the failing group's JobResult.
        /// </summary>
        public override bool PaymentSNO(ref Receipt receipt)
        {
            var res = false;
            Receipt newCheck = receipt.ShallowCopy();
            Log.Information("До: {@receipt}", receipt);
            //
            //Разделить фискальный документ на фискальные документы по СНО для каждой СНО в чеке
            //
            var snoList = new List<decimal>();
            foreach (ReceiptData data in receipt.Items)
            {
                snoList.Add(data.TaxSystemNum);
            }
            var snoListDistincted = snoList.Distinct();
            Log.Debug("Обнаружены СНО: {@Sno}", snoListDistincted);
            // One distinct value, which includes every item having the same SNO, takes the
            // single-document branch below.
            if (snoListDistincted.Count() > 1)
            {
                //
                // Если пришли разные СНО в чеке
                //
                foreach (decimal oneSno in snoListDistincted)
                {
                    var sameSnoItems = receipt.Items.Where(t => t.TaxSystemNum == oneSno);
                    // ToArray builds a new array that holds the same item objects as
                    // receipt.Items, so the TotalSumBySno written below also changes the caller's
                    // items.
                    newCheck.Items = sameSnoItems.ToArray();

                    //Задержка для очистки состояния ФР после печати предыдущего чека.
                    DateTime dtbefore = DateTime.Now;
                    int rc;
                    // Polls the device's status until it reads 0 or Freeze milliseconds pass.
                    // Printing a group starts only from a zero result code.
                    do
                    {
                        rc = AtolFR.GetStatus();
                        Log.Debug("Вошли статус ФР: {rc}", rc);
                        if (rc != 0)
                        {
                            Log.Debug("Ожидаем освобождение ФР. Статус ФР: {rc}", rc);
                        }
                        else
                        {
                            break;
                        }
                    }
                    while ((DateTime.Now - dtbefore).TotalMilliseconds <= FPrintConfig.Freeze);
                    // If the wait ends with a nonzero status, the whole split stops: groups
                    // printed earlier stay printed, and the caller gets false with the driver's
                    // code and text.
                    if (rc != 0)
                    {
                        string msg = string.Format("При печати чеков произошел непредвиденный сбой ФР Код: {0}, Описание: {1}", AtolFR.ResultCode, AtolFR.ResultDescription);
                        receipt.JobResult = msg;
                        Log.Error(msg);
                        return false;
                    }


                    //Правильный расчет totalSum для услуг, когда их нескользко одинаковых.
                    if (newCheck.Items[0].TotalSumBySno == 0 || newCheck.Items[0].TotalSum != newCheck.Items[0].TotalSumBySno)
                    {
                        // The group total is recomputed when the first item has no TotalSumBySno
                        // or its TotalSumBySno differs from its TotalSum. E.g. items 1000 × 2 and
                        // 300 × 1 in one group give 2300, and that figure is written to every item
                        // in the group.
                        decimal totalSumBySno = 0;
                        foreach (var item in newCheck.Items)
                        {
                            totalSumBySno += item.Price * (decimal)item.Quantity;
                            Log.Debug("totalSumBySno = {@TotalSumBySno}", totalSumBySno);
                        }
                        Log.Debug("Итоговая totalSumBySno = {@TotalSumBySno}", totalSumBySno);
                        foreach (var item in newCheck.Items)
                        {
                            item.TotalSumBySno = totalSumBySno;
                        }
                    }

                    // Calls Payment, not PaymentSNO, so no further splitting happens; Payment
                    // picks the FFD variant.
                    res = Payment(ref newCheck);
                    if (!res)
                    {
                        receipt.JobResult = newCheck.JobResult;
                        return false;
                    }
                    receipt.JobResult = newCheck.JobResult;
                    receipt.FiscalDocNumber = newCheck.FiscalDocNumber;
                    // Waits Freeze milliseconds after each printed group, on top of the status
                    // poll before the next one, e.g. Freeze 2000 adds two seconds per group, the
                    // last group included.
                    Thread.Sleep(FPrintConfig.Freeze);
                }
                //
                // END: Если пришли разные СНО в чеке
                //                
            }
            else
            {
                // A single group gets the receipt's TotalSum as each item's TotalSumBySno when the
                // first item has none; a nonzero value from the caller is kept as it is.
                if (newCheck.Items[0].TotalSumBySno == 0)
                {
                    foreach (var item in newCheck.Items)
                    {
                        item.TotalSumBySno = receipt.TotalSum;
                    }
                }

                res = Payment(ref newCheck);
                // The fiscal document number is copied back here, and in the split path after each
                // group, so the caller sees the last document printed.
                receipt.JobResult = newCheck.JobResult;
                receipt.FiscalDocNumber = newCheck.FiscalDocNumber;
            }
            return res;
        }

        public override bool Refund(ref Receipt receipt)
        {
            //Возврат денежных средств полностью или частично по чеку (Отмена услуг)

            var res = false;
            // Same dispatch on the FFD string as Payment. RefundSNO calls this once for each
            // tax-system group.
            switch (FPrintConfig.FFD)
            {
                case "1.0":
                    res = RefundFn10(ref receipt);
                    break;
                case "1.05":
                    res = RefundFn105(ref receipt);
                    break;
                case "1.1":
                    res = RefundFn110(ref receipt);
                    break;
                default:
                    Log.Warning("Необрабатываемая версия ФФД {Ffd}", FPrintConfig.FFD);
                    break;
            }
            return res;
        }

        /// <summary>
        /// FFD 1.0 refund. Checks the total, cancels a leftover check, compares the drawer's cash
        /// with the total for cash refunds, opens a refund check (CheckType 2) and registers each
        /// item, then closes for the same total. No document number is read.
        /// </summary>
        public bool RefundFn10(ref Receipt receipt)
        {
            var res = false;
            Log.Information("Выполняется операция: Печать Возврата{NewLine}{@receipt}", Environment.NewLine, receipt);
            try
            {
                var sum = Convert.ToDouble(FPrintConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                if (sum <= 0)
                {
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", sum);
                    receipt.JobResult = string.Format("Получена общая нулевая либо отрицательная цена {0}!", sum);
                    return false;
                }
                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                        return false;
                    }
                }

                AtolFR.Caption = "";
                AtolFR.Password = receipt.Nu;

                // For cash refunds the drawer's cash is read first. If it holds less than the
                // refund total (of this tax system's group when split) the job stops before a
                // check is opened, e.g. 500 in the drawer against a 700 refund.
                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0)
                {
                    // A GetSumm error sets ResultCode and JobResult but does not return; the
                    // comparison below runs on the Summ value read next.
                    if(AtolFR.GetSumm() != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        var err = "Ошибка при получении наличности в денежном ящике! " + ParserErrorFp();
                        Log.Error("Ошибка при получении наличности в денежном ящике! {ParserErrorFp}", ParserErrorFp());
                    }
                    double frSumm = AtolFR.Summ;
                    Log.Information("В денежном ящике наличности: {@frSumm}", frSumm);
                    if (frSumm < sum)
                    {
                        var info = string.Format("В ФР не достаточно наличности! Есть: {0} Требуется {1}", frSumm, sum);
                        receipt.JobResult = info;
                        Log.Information("В ФР не достаточно наличности! Есть: {frSumm} Требуется {TotalSum}", frSumm, sum);
                        StatusInfo(info);
                        return false;
                    }
                    // EnableCheckSumm is switched on for cash refunds and off for every other
                    // payment type before the check is opened.
                    AtolFR.EnableCheckSumm = true;
                }
                else
                {
                    AtolFR.EnableCheckSumm = false;
                }

                AtolFR.Mode = 1;

                if (AtolFR.SetMode() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при регистрации Возврата (установка режима)! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                AtolFR.CheckType = 2;//Чек возврата + Электронный чек возврата
                var iCheck = "";

                if (receipt.IsEReceipt)
                {
                    AtolFR.CheckMode = 0;//CheckMode=0  - открыт электронный чек, CheckMode=1 – открыт обычный чек.
                    iCheck = "электонного";
                }
                else
                {
                    AtolFR.CheckMode = 1;
                }

                if (AtolFR.OpenCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии {iCheck} чека Возврата! {ParserErrorFp}", iCheck, ParserErrorFp());
                    return false;
                }

                if (receipt.IsEReceipt)
                {
                    Log.Information("Открыт ЭЛЕКТРОННЫЙ чек Возврата!");
                }
                else
                {
                    Log.Information("Открыт чек Возврата!");
                }

                // The result of writing the consumer address is discarded.
                if (receipt.ConsumerAddress?.Length > 0)
                {
                    AtolFR.AttrNumber = 1008;
                    AtolFR.AttrValue = receipt.ConsumerAddress;
                    AtolFR.WriteAttribute();
                }

                var sno = receipt.Items[0].TaxSystemNum;
                // Refunds whose first item has TypeCheck ОплатаДоЗавершения_2 or
                // ОплатаСДепозита_5, and first items without an SNO, use SnoDefault; the first
                // item decides for the whole check.
                if (receipt.Items[0].TypeCheck == (int)TypeCheck.ОплатаДоЗавершения_2 || receipt.Items[0].TypeCheck == (int)TypeCheck.ОплатаСДепозита_5 || sno == (int)TaxSystems.NotSet)
                {
                    sno = FPrintConfig.SnoDefault;
                }
                if (FPrintConfig.UseSno)
                {
                    AtolFR.AttrNumber = 1055;
                    Log.Debug("Назначена СНО: {TaxSystemNum}", sno);
                    AtolFR.AttrValue = GetFprintSno(sno).ToString();

                    if (AtolFR.WriteAttribute() != 0)
                    {
                        int resCode = AtolFR.ResultCode;
                        string disc = AtolFR.ResultDescription;
                        Log.Error("Ошибка при записи атрибута 1055 (СНО): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                        StatusInfo(disc);
                    }
                }

                foreach (ReceiptData data in receipt.Items)
                {
                    AtolFR.Name = data.Item;
                    double price = Convert.ToDouble(data.Price);

                    if (data.IsDiscount == (int)IsDiscount.Скидка_1)
                    {
                        price = Convert.ToDouble(data.PriceWithoutDiscount);
                    }


                    if (price <= 0)
                    {
                        Log.Error("Получена нулевая либо отрицательная цена {price} для услуги {Item}!  Печать услуги будет пропущена!", price, data.Item);
                        receipt.JobResult = string.Format("Получена нулевая либо отрицательная цена {0} для услуги {1}!", price, data.Item);
                    }
                    else
                    {
                        AtolFR.Price = price;
                        AtolFR.Quantity = data.Quantity;
                        AtolFR.Department = data.Department;

                        // These two TypeCheck values take the default VAT position; all others map
                        // NDSPrint to a tax position as in the payment paths.
                        if (data.TypeCheck == (int)TypeCheck.ОплатаДоЗавершения_2 ||
                            data.TypeCheck == (int)TypeCheck.ОплатаСДепозита_5)
                        {
                            AtolFR.TaxTypeNumber = FPrintConfig.VatDefault;
                        }
                        else
                        {
                            int ndsPrint = ((int)data.NDSPrint) * 100;


                            switch (ndsPrint)
                            {
                                case -100:
                                    AtolFR.TaxTypeNumber = FPrintConfig.WithoutTaxPos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.WithoutTaxPos);
                                    break;
                                case 0:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax0Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber}", FPrintConfig.Tax0Pos);
                                    break;
                                case 1000:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax10Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber}", FPrintConfig.Tax10Pos);
                                    break;
                                case 2000:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax20Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax20Pos);
                                    break;
                                case 1200:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax12Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber}", FPrintConfig.Tax12Pos);
                                    break;
                                case 1800:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax18Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber}", FPrintConfig.Tax18Pos);
                                    break;
                                default:
                                    Log.Information("Необрабатываемый номер налога: {NDSPrintPos}", data.NDSPrintPos);
                                    break;
                            }
                        }

                        if (data.IsDiscount == (int)IsDiscount.Скидка_1)
                        {
                            decimal discountValue = (data.PriceWithoutDiscount - data.Price) * (decimal)data.Quantity;
                            AtolFR.DiscountValue = Convert.ToDouble(discountValue);
                            AtolFR.DiscountType = 0;//Сумма
                        }
                        else
                        {
                            AtolFR.DiscountValue = 0;
                        }

                        if (AtolFR.Registration() != 0)
                        {
                            receipt.ResultCode = AtolFR.ResultCode;
                            receipt.JobResult = AtolFR.ResultDescription;
                            Log.Error("Ошибка при регистрации породажи! {ParserErrorFp}", ParserErrorFp());
                            return false;
                        }
                    }
                }

                // The check closes for sum, the same figure checked against the drawer, not for a
                // sum recomputed from the registered items.
                AtolFR.Summ = sum;
                AtolFR.TypeClose = receipt.TypeClosePayment;
                if (AtolFR.CloseCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при закрытии чека! {ParserErrorFp} : {@receipt}", ParserErrorFp(), receipt);
                    return false;
                }

                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0
                    && AtolFR.OpenDrawer() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии денежного ящика! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }
                receipt.JobResult = "Возврат успешно выполнен!";
                Log.Information("Возврат успешно выполнен!");
                res = true;
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Ошибка при обработке чека продажи! " + ex.Message;
                Log.Error(ex, "Ошибка при обработке чека продажи!");
                res = false;
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                {
                    AtolFR.FullCut();
                }
            }
            return res;
        }

        /// <summary>
        /// FFD 1.05 refund, like RefundFn10 but with item blocks, cashier and payer tags, supplier
        /// data, voucher lines, an optional tag 1192 and a document number read after closing. The
        /// zero check uses TotalSum, while the close uses TotalSumBySno when UseSno is set.
        /// </summary>
        public bool RefundFn105(ref Receipt receipt)
        {
            var res = false;
            Log.Information("Выполняется операция: Печать Возврата ФФД 1.05 {NewLine}{@receipt}", Environment.NewLine, receipt);
            try
            {
                // The total is always TotalSum here, even with UseSno, unlike in RefundFn10.
                var sum = Convert.ToDouble(receipt.TotalSum);
                if (sum <= 0)
                {
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", sum);
                    receipt.JobResult = string.Format("Получена общая нулевая либо отрицательная цена {0}!", sum);
                    return false;
                }
                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                        return false;
                    }
                }

                AtolFR.Caption = "";
                AtolFR.Password = receipt.Nu;

                double frSumm;
                // For cash refunds the drawer amount is read and logged but not compared with the
                // refund total in this variant.
                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0)
                {
                    if (AtolFR.GetSumm() != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        var err = "Ошибка при получении наличности в денежном ящике! " + ParserErrorFp();
                        Log.Error("Ошибка при получении наличности в денежном ящике! {ParserErrorFp}", ParserErrorFp());
                    }
                    frSumm = AtolFR.Summ;
                    Log.Information("В денежном ящике наличности: {@frSumm}", frSumm);
                    AtolFR.EnableCheckSumm = true;
                }
                else
                {
                    AtolFR.EnableCheckSumm = false;
                }

                if (receipt.Voucher?.Number != null && receipt.Voucher.Number.Length > 0)
                {
                    PrintVoucherInfo(ref receipt);
                }

                AtolFR.Mode = 1;

                if (AtolFR.SetMode() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при регистрации Возврата (установка режима)! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }

                AtolFR.CheckType = 2;//Чек возврата + Электронный чек возврата
                var iCheck = "";

                if (receipt.IsEReceipt)
                {
                    AtolFR.CheckMode = 0;//CheckMode=0  - открыт электронный чек, CheckMode=1 – открыт обычный чек.
                    iCheck = "электонного";
                }
                else
                {
                    AtolFR.CheckMode = 1;
                }

                if (AtolFR.OpenCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии {iCheck} чека Возврата! {ParserErrorFp}", iCheck, ParserErrorFp());
                    return false;
                }

                if (receipt.CashierINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1203;
                    AtolFR.AttrValue = receipt.CashierINN;
                    int r = AtolFR.WriteAttribute();
                }
                if (receipt.CashierFio?.Length > 0)
                {
                    AtolFR.AttrNumber = 1021;
                    AtolFR.AttrValue = receipt.CashierFio;
                    int r = AtolFR.WriteAttribute();
                }

                if (receipt.PayerINN?.Length > 0)
                {
                    AtolFR.AttrNumber = 1228;
                    AtolFR.AttrValue = receipt.PayerINN;
                    int r = AtolFR.WriteAttribute();
                }
                if (receipt.PayerName?.Length > 0)
                {
                    AtolFR.AttrNumber = 1227;
                    AtolFR.AttrValue = receipt.PayerName;
                    int r = AtolFR.WriteAttribute();
                }

                if (receipt.IsEReceipt)
                {
                    Log.Information("Открыт ЭЛЕКТРОННЫЙ чек Возврата!");
                }
                else
                {
                    Log.Information("Открыт чек Возврата!");
                }

                if (receipt.ConsumerAddress?.Length > 0)
                {
                    AtolFR.AttrNumber = 1008;
                    AtolFR.AttrValue = receipt.ConsumerAddress;
                    AtolFR.WriteAttribute();
                }

                // When the first item's TypeCheck is ОплатаСДепозита_5, its name is cleared on the
                // caller's receipt, so the line prints without a name and a retry with the same
                // receipt object also has none.
                int sno = receipt.Items[0].TaxSystemNum;
                Log.Debug("СНО на услуге: {TaxSystemNum}", sno);
                if ((receipt.Items[0].TypeCheck == (int)TypeCheck.ОплатаДоЗавершения_2) ||
                    (receipt.Items[0].TypeCheck == (int)TypeCheck.ОплатаСДепозита_5) ||
                    (sno == (int)TaxSystems.NotSet))
                {
                    sno = FPrintConfig.SnoDefault;
                    if (receipt.Items[0].TypeCheck == (int)TypeCheck.ОплатаСДепозита_5)
                    {
                        receipt.Items[0].Item = "";
                    }
                }
                if (FPrintConfig.UseSno)
                {
                    AtolFR.AttrNumber = 1055;
                    Log.Debug("Назначена СНО: {TaxSystemNum}", sno);
                    AtolFR.AttrValue = GetFprintSno(sno).ToString();

                    // An SNO write failure records the code and text in the receipt, but the check
                    // goes on, and a later success message replaces JobResult.
                    if (AtolFR.WriteAttribute() != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        var err = "Ошибка при попытке назначить СНО =" + GetFprintSno(sno) + "! " + ParserErrorFp();
                        Log.Error(err);
                        Log.Error("Ошибка при назначении СНО !");
                    }
                }

                // Tag 1192 gets the FiscalDocNumber the receipt carries on entry; the field is
                // overwritten with the new document's number after closing.
                if(FPrintConfig.Use1192Tag && receipt.FiscalDocNumber > 0)
                {
                    AtolFR.AttrNumber = 1192;
                    Log.Debug("Заносим в тэг 1192 значение: {Fd}", receipt.FiscalDocNumber);
                    AtolFR.AttrValue = receipt.FiscalDocNumber.ToString();
                    if (AtolFR.WriteAttribute() != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        var err = string.Format("Ошибка при попытке заполнить тэг 1192: Код {0}  Описание: {1}", receipt.ResultCode, receipt.JobResult);
                        Log.Error(err);                        
                    }
                    else
                    {
                        Log.Debug("Успешно занесли {Fd} в тег 1192", receipt.FiscalDocNumber);
                    }
                }

                foreach (ReceiptData data in receipt.Items)
                {
                    AtolFR.BeginItem();
                    // EnableCheckSumm is set to false for every item, whatever the cash branch
                    // above set.
                    AtolFR.EnableCheckSumm = false;
                    AtolFR.Name = data.Item;
                    double price = Convert.ToDouble(data.Price);

                    if (price <= 0)
                    {
                        Log.Error("Получена нулевая либо отрицательная цена {price} для услуги {Item}!  Печать услуги будет пропущена!", price, data.Item);
                        receipt.JobResult = string.Format("Получена нулевая либо отрицательная цена {0} для услуги {1}!", price, data.Item);
                    }
                    else
                    {
                        if (data.SupplierInfo != null)
                        {
                            //1222
                            AtolFR.AttrNumber = 1222;
                            AtolFR.AttrValue = "64";
                            if (AtolFR.WriteAttribute() != 0)
                            {
                                int resCode = AtolFR.ResultCode;
                                string disc = AtolFR.ResultDescription;
                                Log.Error("Ошибка при записи атрибута 1222 (Признак Агента): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                                StatusInfo(disc);
                            }
                            //1226
                            AtolFR.AttrNumber = 1226;
                            AtolFR.AttrValue = data.SupplierInfo.Inn;
                            if (AtolFR.WriteAttribute() != 0)
                            {
                                int resCode = AtolFR.ResultCode;
                                string disc = AtolFR.ResultDescription;
                                Log.Error("Ошибка при записи атрибута 1226 (ИНН плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                                StatusInfo(disc);
                            }
                            //1224
                            AtolFR.AttrNumber = 1224;
                            AtolFR.BeginComplexAttribute();
                            //1171
                            AtolFR.AttrNumber = 1171;
                            AtolFR.AttrValue = data.SupplierInfo.HotelPhone;
                            if (AtolFR.WriteAttribute() != 0)
                            {
                                int resCode = AtolFR.ResultCode;
                                string disc = AtolFR.ResultDescription;
                                Log.Error("Ошибка при записи атрибута 1171 (Телефон плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                                StatusInfo(disc);
                            }
                            //1225
                            AtolFR.AttrNumber = 1225;
                            AtolFR.AttrValue = data.SupplierInfo.Title;
                            if (AtolFR.WriteAttribute() != 0)
                            {
                                int resCode = AtolFR.ResultCode;
                                string disc = AtolFR.ResultDescription;
                                Log.Error("Ошибка при записи атрибута 1225 (Наименование плательщика): ResultCode = {resCode}  ResultDescription = {disc}", resCode, disc);
                                StatusInfo(disc);
                            }
                            AtolFR.EndComplexAttribute();
                        }

                        AtolFR.Price = Math.Round(price, 2);
                        AtolFR.Quantity = data.Quantity;
                        AtolFR.Department = data.Department;
                        AtolFR.Summ = Math.Round(price * data.Quantity, 2);

                        if (data.TypeCheck == (int)TypeCheck.ОплатаДоЗавершения_2 ||
                            data.TypeCheck == (int)TypeCheck.ОплатаСДепозита_5)
                        {
                            AtolFR.TaxTypeNumber = FPrintConfig.VatDefault;
                        }
                        else
                        {
                            int ndsPrint = ((int)data.NDSPrint) * 100;
                            // TaxSumm is reset to 0 for each item. Only an 18% item after a cutoff
                            // fixed in the code gets a computed tax sum of Summ × 18 / 118, e.g.
                            // 1180 gives 180. The Debug line before the test logs that figure for
                            // every item.
                            AtolFR.TaxSumm = 0;
                            Log.Debug("Возврат в 2019 году по ставке 18% БУДЕТ: {TaxSum}", AtolFR.Summ * 18 / 118);
                            DateTime dateNowLocal = DateTime.Now;
                            DateTime dateLast2018 = new DateTime(2019, 1, 1);
                            if ((dateNowLocal > dateLast2018) && (ndsPrint == 1800) && (data.NDSPrint > 0))
                            {
                                AtolFR.TaxSumm = AtolFR.Summ * 18 / 118;
                                Log.Debug("Возврат в 2019 году по ставке 18%: {TaxSum}", AtolFR.TaxSumm);
                            }

                            switch (ndsPrint)
                            {
                                case -100:
                                    AtolFR.TaxTypeNumber = FPrintConfig.WithoutTaxPos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.WithoutTaxPos);
                                    break;
                                case 0:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax0Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber}", FPrintConfig.Tax0Pos);
                                    break;
                                case 1000:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax10Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber}", FPrintConfig.Tax10Pos);
                                    break;
                                case 2000:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax20Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber} (номер налога в драйвере ККМ)", FPrintConfig.Tax20Pos);
                                    break;
                                case 1200:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax12Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber}", FPrintConfig.Tax12Pos);
                                    break;
                                case 1800:
                                    AtolFR.TaxTypeNumber = FPrintConfig.Tax18Pos;
                                    Log.Information("Назначена ставка налога №: {TaxTypeNumber}", FPrintConfig.Tax18Pos);
                                    break;
                                default:
                                    Log.Information("Необрабатываемый номер налога: {NDSPrintPos}", data.NDSPrintPos);
                                    break;
                            }
                        }

                        if (data.PaymentObjectId == 0)
                        {
                            if (data.PaymentObject?.Length > 0)
                            {
                                switch (data.PaymentObject)
                                {
                                    case "commodity":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.Товар_1;
                                        break;
                                    case "excise":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ПодакцизныйТовар_2;
                                        break;
                                    case "job":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.Работа_3;
                                        break;
                                    case "service":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.Услуга_4;
                                        break;
                                    case "gamblingBet":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.СтавкаАзартнойИгры_5;
                                        break;
                                    case "gamblingPrize":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ВыигрышАзартнойИгры_6;
                                        break;
                                    case "lottery":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ЛотерейныйБилет_7;
                                        break;
                                    case "lotteryPrize":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ВыигрышЛотереи_8;
                                        break;
                                    case "intellectualActivity":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.ПредоставлениеРИД_9;
                                        break;
                                    case "payment":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.Платеж_10;
                                        break;
                                    case "agentCommission":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.АгентскоеВознаграждение_11;
                                        break;
                                    case "composite":
                                        data.PaymentObjectId = (int)PaymentObjectTypeCode.СоставнойПредметРасчета_12;
                                        break;
                                    case "another":
                                        data.PaymentObjectId = (int)FZ54PaymentObjectTypeCode.ИноеПредоставлениеУслуг_1213;
                                        break;
                                    default:
                                        Log.Warning("Получен необрабатываемый код предмета расчета (тег 1212): " + data.PaymentObject);
                                        break;
                                }
                                Log.Debug("Назначен Id = {Id} для Предмета расчета: {Pm}", data.PaymentObjectId, data.PaymentObject);
                            }
                        }
                        // Deposit refunds override both values: payment mode ПолныйРасчетВКредит_3
                        // and object type Платеж_10.
                        AtolFR.ItemType = data.PaymentObjectId;
                        AtolFR.PaymentMode = (int)PaymentType.ПолныйРасчетВКредит_4;
                        if (data.TypeCheck == (int)TypeCheck.ОплатаСДепозита_5)
                        {
                            AtolFR.PaymentMode = (int)PaymentType.ПолныйРасчетВКредит_3;
                            AtolFR.ItemType = (int)PaymentObjectTypeCode.Платеж_10;
                        }
                        AtolFR.EndItem();
                    }
                }
                AtolFR.TypeClose = receipt.TypeClosePayment;
                // The close amount is the per-tax-system total when UseSno is set, which RefundSNO
                // fills in before calling Refund.
                AtolFR.Summ = (FPrintConfig.UseSno ? (double)receipt.Items[0].TotalSumBySno : (double)receipt.TotalSum);
                AtolFR.Payment();

                if (AtolFR.CloseCheck() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при закрытии чека! {ParserErrorFp} : {@receipt}", ParserErrorFp(), receipt);
                    return false;
                }

                //Для номера ФД
                AtolFR.RegisterNumber = 51;
                AtolFR.GetRegister();
                Log.Debug("Номер ФП: {FP} ФД: {FD}", AtolFR.FiscalSign, AtolFR.DocNumber);
                receipt.FiscalDocNumber = AtolFR.DocNumber;

                if (receipt.TypeClosePayment == (int)ClosePaymentType.Наличные_0
                    && AtolFR.OpenDrawer() != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при открытии денежного ящика! {ParserErrorFp}", ParserErrorFp());
                    return false;
                }
                receipt.JobResult = "Возврат успешно выполнен!";
                Log.Information("Возврат успешно выполнен!");
                res = true;
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Ошибка при обработке чека продажи! " + ex.Message;
                Log.Error(ex, "Ошибка при обработке чека продажи!");
                res = false;
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                {
                    AtolFR.FullCut();
                }
            }
            return res;
        }

        public bool RefundFn110(ref Receipt receipt)
        {
            // This branch always returns false and prints nothing.
            var res = false;
            StatusInfo("ФФД 1.1 в разработке!");
            Log.Warning("ФФД 1.1 в разработке!");
            return res;
        }

        /// <summary>
        /// Same splitting as PaymentSNO, but each group goes through Refund and the distinct SNO
        /// list is not logged.
        /// </summary>
        public override bool RefundSNO(ref Receipt receipt)
        {
            var res = false;
            Receipt newCheck = receipt.ShallowCopy();
            Log.Information("До: {@receipt}", receipt);
            //
            //Разделить фискальный документ на фискальные документы по СНО для каждой СНО в чеке
            //

            var snoList = new List<decimal>();
            foreach (ReceiptData data in receipt.Items)
            {
                snoList.Add(data.TaxSystemNum);
            }
            var snoListDistincted = snoList.Distinct();
            // More than one distinct SNO prints one refund document per group, in the same order
            // and with the same waits as PaymentSNO.
            if (snoListDistincted.Count() > 1)
            {
                //
                // Если пришли разные СНО в чеке
                //
                foreach (decimal oneSno in snoListDistincted)
                {
                    var sameSnoItems = receipt.Items.Where(t => t.TaxSystemNum == oneSno);
                    newCheck.Items = sameSnoItems.ToArray();

                    //Задержка для очистки состояния ФР после печати предыдущего чека.
                    DateTime dtbefore = DateTime.Now;
                    int rc;
                    do
                    {
                        rc = AtolFR.GetStatus();
                        Log.Debug("Вошли статус ФР: {rc}", rc);
                        if (rc != 0)
                        {
                            Log.Debug("Ожидаем освобождение ФР. Статус ФР: {rc}", rc);
                        }
                        else
                        {
                            break;
                        }
                    }
                    while ((DateTime.Now - dtbefore).TotalMilliseconds <= FPrintConfig.Freeze);
                    if (rc != 0)
                    {
                        string msg = string.Format("При печати чеков произошел непредвиденный сбой ФР Код: {0}, Описание: {1}", AtolFR.ResultCode, AtolFR.ResultDescription);
                        receipt.JobResult = msg;
                        Log.Error(msg);
                        return false;
                    }

                    //Правильный расчет totalSum для услуг, когда их нескользко одинаковых.
                    if (newCheck.Items[0].TotalSumBySno == 0 || newCheck.Items[0].TotalSumBySno != newCheck.Items[0].TotalSum)
                    {
                        decimal totalSumBySno = 0;
                        // The running total is written to each item inside this loop and then
                        // replaced by the group total in the next one, so all items end with the
                        // same figure, e.g. 1000 × 2 then 300 × 1 leaves both at 2300.
                        foreach (var item in newCheck.Items)
                        {
                            totalSumBySno += item.Price * (decimal)item.Quantity;
                            Log.Debug("totalSumBySno = {@TotalSumBySno}", totalSumBySno);
                            item.TotalSumBySno = totalSumBySno;
                        }
                        Log.Debug("Итоговая totalSumBySno = {@TotalSumBySno}", totalSumBySno);
                        foreach (var item in newCheck.Items)
                        {
                            item.TotalSumBySno = totalSumBySno;
                        }
                    }

                    // Refund picks the FFD variant; a failure stops the remaining groups, and the
                    // groups already printed stay printed.
                    res = Refund(ref newCheck);
                    if (!res)
                    {
                        receipt.JobResult = newCheck.JobResult;
                        return false;
                    }
                    receipt.JobResult = newCheck.JobResult;
                    receipt.FiscalDocNumber = newCheck.FiscalDocNumber;
                    Thread.Sleep(FPrintConfig.Freeze);
                }
                //
                // END: Если пришли разные СНО в чеке
                //
            }
            else
            {
                if (newCheck.Items[0].TotalSumBySno == 0)
                {
                    foreach (var item in newCheck.Items)
                    {
                        item.TotalSumBySno = receipt.TotalSum;
                    }
                }

                res = Refund(ref newCheck);
                receipt.JobResult = newCheck.JobResult;
                receipt.FiscalDocNumber = newCheck.FiscalDocNumber;
            }
            return res;
        }

        /// <summary>
        /// Получить код биты СНО
        /// </summary>
        /// <param name="snoPos"></param>
        /// <returns></returns>
        private int GetFprintSno(int snoPos)
        {
            // Maps SNO position n (0 to 5, as listed on the class) to the single bit 1 << n: 0
            // gives 1, 3 gives 8, 5 gives 32. Any other position logs an error and returns 0,
            // which callers still write into tag 1055.
            int fprintSno = 0;
            //СНО 1 общая, 2 упрощенная д, 4 упрощенная д-р, 8 ЕНВД, 16 ЕСХН, 32 патент
            switch (snoPos)
            {
                case 0:
                    fprintSno = 1;
                    break;
                case 1:
                    fprintSno = 2;
                    break;
                case 2:
                    fprintSno = 4;
                    break;
                case 3:
                    fprintSno = 8;
                    break;
                case 4:
                    fprintSno = 16;
                    break;
                case 5:
                    fprintSno = 32;
                    break;
                default:
                    Log.Error("Необрабатываемый номер СНО: {taxPos}", snoPos);
                    break;
            }
            // The BitArray is built only for the log text; the byte cast fits because the largest
            // value is 32.
            System.Collections.BitArray bitArray = new System.Collections.BitArray(new byte[] { (byte)fprintSno });
            Log.Debug("Назначена СНО = {sno} (<- битовая маска {bit}) для Кода СНО: {snoPos} (0 -ОСН (традиционная) 1 - УСН (упрощенная) доход и т.д.)", fprintSno, WriteBits(bitArray), snoPos);
            return fprintSno;
        }

        /// <summary>
        /// BitArray enumerates from bit 0 upward, so the string is reversed to put the high bit
        /// first: the byte 4 gives "00000100".
        /// </summary>
        public static string WriteBits(System.Collections.BitArray bits)
        {
            StringBuilder builder = new StringBuilder();
            foreach (bool bit in bits)
                builder.Append(bit ? 1 : 0);
            // Преобразовать в значение char[], 
            // "развернуть" его и создать из него строку.
            return new string(builder.ToString().Reverse().ToArray());
        }

        /// <summary>
        /// Печать отчета о текущем состоянии расчётов
        /// </summary>
        /// <returns></returns>
        public override bool PrintCurrentStateReport(ref Receipt receipt)
        {
            // Same mode 2 and receipt.Na as the X-report, then report type 42. No status messages
            // are posted, and an exception is only logged.
            Log.Information("Выполняется операция: Печать отчета о текущем состоянии расчётов!");
            int res = 0;
            try
            {
                AtolFR.Mode = 2;
                AtolFR.Password = receipt.Na;
                res = AtolFR.SetMode();
                if (res != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Установка режима перчати отчета о текущем состоянии расчётов. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                }
                else
                {
                    AtolFR.ReportType = 42;
                    res = AtolFR.Report();
                    if (res != 0)
                    {
                        receipt.ResultCode = AtolFR.ResultCode;
                        receipt.JobResult = AtolFR.ResultDescription;
                        Log.Error("Печать отчета о текущем состоянии расчётов. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", AtolFR.ResultCode, AtolFR.ResultDescription, receipt);
                    }
                    else
                    {
                        receipt.JobResult = "Отчет о текущем состоянии расчётов успешно распечатан.";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при печати отчета о текущем состоянии расчётов.");
            }
            finally
            {
                if (FPrintConfig.UseCheckCut)
                    AtolFR.FullCut();
            }
            return res == 0;
        }

        /// <summary>
        /// Выполнение команды нижнего уровня (диагностика соединения с ОФД)
        /// </summary>
        /// <returns></returns>
        private int RunCommand(ref Receipt check)
        {
            // The stream format, the outbound command from FrNativeCommand and both timeouts are
            // set before DeviceEnabled runs. The re-enable writes its message into
            // check.JobResult, and the reply in InboundStream is only logged.
            Log.Information("Команда ниженего уровня: {FrNativeCommand}", check.FrNativeCommand);
            AtolFR.StreamFormat = 5;
            AtolFR.OutboundStream = check.FrNativeCommand;
            AtolFR.ACKTimeout = 1000;
            AtolFR.ENQTimeout = 1000;

            if (DeviceEnabled(ref check))
            {
                Log.Information("Диагностика ОФД - Устройство включено!");
            }
            else
            {
                Log.Information("Ошибка при включении устройства (Диагностика ОФД) Код ошибки: {ResultCode} Описание: {ResultDescription}", AtolFR.ResultCode, AtolFR.ResultDescription);
            }
            // The command runs even if re-enabling failed; the outcome is logged and returned to
            // the caller.
            var res = AtolFR.RunCommand();
            // The driver's result code is returned unchanged; 0 counts as success for
            // PrintOfdStatus.
            Log.Information("Результат выполнения команды: {res} Содержимое: {InboundStream}  Код: {ResultCode} Описане: {ResultDescription}", res == 0, AtolFR.InboundStream, AtolFR.ResultCode, AtolFR.ResultDescription);
            return res;
        }

        private string ParserErrorFp()
        {
            // Builds " Код: <code> Описание: <text>" from the last driver result. Codes -6 and -12
            // add the bad parameter's name and description. Code -11, which the log calls device
            // not enabled, also re-enables the device; that runs GetStatus and replaces
            // ResultCode, so calling this twice in one error branch can give different text.
            StringBuilder err = new StringBuilder();
            err.Append(" Код: " + AtolFR.ResultCode.ToString() + " Описание: " + AtolFR.ResultDescription);
            if ((AtolFR.ResultCode == -6) || (AtolFR.ResultCode == -12))
            {
                err.Append(string.Format("В свойстве: {0} {1}", AtolFR.BadParam, AtolFR.BadParamDescription));
            }
            if (AtolFR.ResultCode == -11)
            {
                Log.Information("При попытке выполнить команду получили код -11 Устройство не всключено! Принудительно даем команду на включение устройства!");
                Receipt rec = new Receipt();
                DeviceEnabled(ref rec);
            }
            return err.ToString();
        }

        /// <summary>
        /// Turns the incoming payment type into the driver's close type. Values above
        /// Электронными_25 are matched against four configured manual-card values and replaced by
        /// the paired card type, and an unmatched value passes through unchanged. Smaller values
        /// map cash to Наличные_0, bank and electronic payments to configured types, advance
        /// redemption to itself, and anything else to Электронными_99.
        /// </summary>
        public int GetPaymentType(int val)
        {
            Log.Debug(string.Format("На входе тип оплаты: {0}", val));

            string typeName = "Не назначен!";
            int res;

            // E.g. a value equal to PaymentTypeManualCard_II becomes FrPaymentTypeCreditCard_II.
            // The checks run in order, so when two settings hold the same value the first pair
            // wins.
            if (val > (int)ClosePaymentType.Электронными_25)
            {
                if (val == FPrintConfig.PaymentTypeManualCard)
                {
                    val = FPrintConfig.FrPaymentTypeCreditCard;
                    typeName = "Galtedor: Config.FrPaymentTypeCreditCard";
                }
                else if (val == FPrintConfig.PaymentTypeManualCard_I)
                {
                    val = FPrintConfig.FrPaymentTypeCreditCard_I;
                    typeName = "Galtedor: Config.FrPaymentTypeCreditCard_I";
                }
                else if (val == FPrintConfig.PaymentTypeManualCard_II)
                {
                    val = FPrintConfig.FrPaymentTypeCreditCard_II;
                    typeName = "Galtedor: Config.FrPaymentTypeCreditCard_II";
                }
                else if (val == FPrintConfig.PaymentTypeManualCard_III)
                {
                    val = FPrintConfig.FrPaymentTypeCreditCard_III;
                    typeName = "Galtedor: Config.FrPaymentTypeCreditCard_III";
                }
                res = val;
                Log.Debug("Тип платежа преобразован к : {PaymentType} {Pt}", val, typeName);
            }
            else
            {
                // Only values at or below Электронными_25 reach this switch, and any value without
                // a case here becomes Электронными_99.
                switch (val)
                {
                    case (int)PaymentTypePms.Наличными:
                        res = (int)ClosePaymentType.Наличные_0;
                        typeName = "Galtedor: Наличными";
                        break;
                    case (int)PaymentTypePms.ПлатежнойСистемыБанка:
                        res = FPrintConfig.PaymentTypeBank;
                        typeName = "Galtedor: Банк";
                        break;
                    case (int)PaymentTypePms.Электронными:
                        res = FPrintConfig.PaymentTypeCreditCard;
                        typeName = "Galtedor: Электронными";
                        break;
                    case (int)PaymentTypePms.ГашениеАвансаИлиПредоплаты100:
                        typeName = "Galtedor: Гашение Аванса или Предоплаты 100%";
                        res = val;
                        break;
                    default:
                        res = (int)ClosePaymentType.Электронными_99;
                        break;
                }
            }
            Log.Debug("Назначен тип оплаты: {PaymentType}  ({Pt})", res, typeName);
            return res;
        }

        /// <summary>
        /// Enables the device with its result ignored, reads status into the receipt's module,
        /// logical and serial numbers, then reads metrics into kkmInfo. The return value reflects
        /// only GetStatus: a metrics failure fills kkmInfo with the error text, model 0 and serial
        /// "-" but still returns true when status succeeded. The device is not disabled here.
        /// </summary>
        public override bool GetDeviceInfo(ref Receipt receipt, ref KKMInfo kkmInfo)
        {
            int res = 0;
            Log.Information("Запрос информации о ККМ.");
            StatusInfo("Запрос информации о ККМ.");
            try
            {
                DeviceEnabled(ref receipt);
                res = AtolFR.GetStatus();
                if (res != 0)
                {
                    receipt.ResultCode = AtolFR.ResultCode;
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Получение данных ФР. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  Check: {@check}", receipt.ResultCode, receipt.JobResult, receipt);
                }
                else
                {
                    receipt.AppModuleId = FPrintConfig.AppModuleId;
                    receipt.DeviceNumber = AtolFR.LogicalNumber;
                    receipt.SerialNumber = AtolFR.SerialNumber;
                }
                // Metrics are read even after a failed status read, and their result code replaces
                // the one from GetStatus.
                AtolFR.GetDeviceMetrics();
                if (AtolFR.ResultCode != 0)
                {
                    receipt.JobResult = AtolFR.ResultDescription;
                    Log.Error("Ошибка при получении описания ККМ: Код {ResultCode} Описание ошибки{ResultCodeDescription}", AtolFR.ResultCode, receipt.JobResult);
                    kkmInfo.description = receipt.JobResult;
                    kkmInfo.model = 0;
                    kkmInfo.serialnum = "-";
                }
                else
                {
                    kkmInfo.description = AtolFR.UDescription;
                    kkmInfo.model = AtolFR.UModel;
                    // The serial number comes from the receipt, set above by DeviceEnabled or by
                    // the status branch.
                    kkmInfo.serialnum = receipt.SerialNumber;
                }

                string info = string.Format("AppModuleId: {0}{1}", receipt.AppModuleId, Environment.NewLine)
                        + "Модель ККМ: " + kkmInfo.description + Environment.NewLine
                        + "SerialNumber: " + receipt.SerialNumber + Environment.NewLine;
                Log.Information("{Info}", info);
                StatusInfo(info);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при открытии смены.");
            }
            return res == 0;
        }

        /// <summary>
        /// Prints voucher lines as plain strings: a blank line, the number, the name (empty if
        /// null), check-in and check-out as dd.MM.yyyy, the stay length and another blank line.
        /// Each PrintString failure is logged and the remaining lines still print. Callers run it
        /// before opening a check and only when Voucher.Number is set.
        /// </summary>
        public void PrintVoucherInfo(ref Receipt receipt)
        {
            Log.Debug("На чеке будет напечатана информация о путевке с номером: [{Num}] для {Fio}", receipt.Voucher.Number, receipt.Voucher.Fio);
            // TextWrap and Alignment are set once and apply to every line printed below.
            AtolFR.TextWrap = 2;
            AtolFR.Alignment = 1;
            AtolFR.Caption = "   ";
            if (AtolFR.PrintString() != 0)
            {
                Log.Error("Ошибка при печати информации о путевке. {ParserErrorFp}", ParserErrorFp());
            }
            AtolFR.Caption = "Путевка №" + receipt.Voucher.Number;
            if (AtolFR.PrintString() != 0)
            {
                Log.Error("Ошибка при печати информации о путевке. {ParserErrorFp}", ParserErrorFp());
            }
            AtolFR.Caption = (receipt.Voucher.Fio != null ? receipt.Voucher.Fio : "");
            if (AtolFR.PrintString() != 0)
            {
                Log.Error("Ошибка при печати информации о путевке. {ParserErrorFp}", ParserErrorFp());
            }
            AtolFR.Caption = "Заезд: " + receipt.Voucher.Dfrom.ToString("dd.MM.yyyy");
            if (AtolFR.PrintString() != 0)
            {
                Log.Error("Ошибка при печати информации о путевке. {ParserErrorFp}", ParserErrorFp());
            }
            AtolFR.Caption = "Выезд: " + receipt.Voucher.Dto.ToString("dd.MM.yyyy");
            if (AtolFR.PrintString() != 0)
            {
                Log.Error("Ошибка при печати информации о путевке. {ParserErrorFp}", ParserErrorFp());
            }
            // Days counts whole days only, e.g. a span of 3 days 20 hours gives 3. It is printed
            // next to Voucher.Days as given, without comparing the two.
            int days = (receipt.Voucher.Dto - receipt.Voucher.Dfrom).Days;
            AtolFR.Caption = string.Format("Срок: {0} суток, {1} дней", days, receipt.Voucher.Days);
            if (AtolFR.PrintString() != 0)
            {
                Log.Error("Ошибка при печати информации о путевке. {ParserErrorFp}", ParserErrorFp());
            }
            AtolFR.Caption = "   ";
            if (AtolFR.PrintString() != 0)
            {
                Log.Error("Ошибка при печати информации о путевке. {ParserErrorFp}", ParserErrorFp());
            }
        }

        /// <summary>
        /// Prints a terminal authorization slip passed in ConsumerAddress; no fiscal check is
        /// opened. If CutChar occurs after position 0, the first part is printed, the paper is
        /// scrolled, and the second part is printed after a cut when it is longer than 2
        /// characters; otherwise blank lines and a cut follow. Then the header is printed and the
        /// paper cut again.
        /// </summary>
        public bool PrintAuthCheck(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Печать чека авторизации!");
            int res = 0;
            string content = "";
            try
            {
                // An empty image returns false at once with only a status message and a log line;
                // JobResult is not set.
                if (receipt.ConsumerAddress.Length > 0)
                {
                    content = receipt.ConsumerAddress;
                    StatusInfo("Загружен образ чека авторизации!");
                }
                else
                {
                    StatusInfo("Нет образа чека авторизации!");
                    Log.Error("Нет образа чека авторизации!");
                    return false;
                }

                // The password comes from receipt.Na and no mode is set; the cancel below runs
                // only when a check is open.
                AtolFR.Password = receipt.Na;

                if (AtolFR.CheckState != 0)
                {
                    Log.Information("Состояние чека: {ParserErrorFp}", ParserErrorFp());

                    if (AtolFR.CancelCheck() != 0)
                    {
                        receipt.JobResult = "Ошибка при попытке отменить открытый чек! " + ParserErrorFp();
                        Log.Error("Ошибка при попытке отменить открытый чек! {ParserErrorFp}", ParserErrorFp());
                        return false;
                    }
                }

                // E.g. with CutChar '|', "AAAA|BBB" gives posCut 4, first part "AAAA" and second
                // part "|BBB", so the separator stays at the start of the second part. A posCut of
                // 0 or -1 prints the whole text in one piece.
                int posCut = content.IndexOf(FPrintConfig.CutChar);
                Log.Debug(string.Format("Позиция разделителя в терминальном чеке: {0}", posCut));
                if (posCut > 0)
                {
                    string partI = content.Substring(0, posCut);
                    AtolFR.Caption = partI;
                    Log.Debug("Caption partI: " + partI);
                    AtolFR.TextWrap = 2;
                    AtolFR.Alignment = 1;
                    res = AtolFR.PrintString();
                    if (res != 0)
                    {
                        Log.Error("Ошибка при печати авторизационного чека. {ParserErrorFp}", ParserErrorFp());
                    }
                    ScrollDocument();
                    string partII = content.Substring(posCut);
                    // A second part of 2 characters or fewer, e.g. the separator and one
                    // line-break character, counts as empty: CutRows blank lines are fed and the
                    // paper cut instead.
                    if (partII.Length > 2)
                    {
                        if (FPrintConfig.UseFullCutForAuthCheck)
                        {
                            AtolFR.FullCut();
                        }
                        else
                        {
                            AtolFR.PartialCut();
                        }
                        AtolFR.Caption = partII;
                        Log.Debug("Caption partII: " + partII);
                        AtolFR.TextWrap = 2;
                        AtolFR.Alignment = 1;
                        res = AtolFR.PrintString();
                        if (res != 0)
                        {
                            Log.Error("Ошибка при печати авторизационного чека (Гостя). {ParserErrorFp}", ParserErrorFp());
                        }
                    }
                    else
                    {
                        for (int i = 0; i < FPrintConfig.CutRows; i++)
                        {
                            AtolFR.Caption = "     ";
                            AtolFR.PrintString();
                        }

                        if (FPrintConfig.UseFullCutForAuthCheck)
                        {
                            AtolFR.FullCut();
                        }
                        else
                        {
                            AtolFR.PartialCut();
                        }
                    }
                }
                else
                {
                    AtolFR.Caption = content;
                    Log.Debug("Caption checkImage: " + content);
                    AtolFR.TextWrap = 2;
                    AtolFR.Alignment = 1;
                    if (AtolFR.PrintString() != 0)
                    {
                        Log.Error("Ошибка при печати авторизационного чека. {ParserErrorFp}", ParserErrorFp());
                    }
                }
                // A PrintHeader failure is logged but does not change res.
                if (AtolFR.PrintHeader() != 0)
                {
                    Log.Error("Ошибка при печати клише.{ParserErrorFp}", ParserErrorFp());
                }
                if (FPrintConfig.UseFullCutForAuthCheck)
                {
                    AtolFR.FullCut();
                }
                else
                {
                    AtolFR.PartialCut();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при внесении.");
            }
            // res holds only the last PrintString result, so an earlier failed line does not
            // change the return value when a later line succeeds.
            return res == 0;
        }
    }
}
