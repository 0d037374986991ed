/*
 * Drives the fiscal registrar through the shared DrvFRLib Driver object. It covers service
 * operations (exchange-status diagnosis, reprint by document number, copy of the last receipt,
 * non-fiscal print, settlement-state report and a marking-code test) and private helpers that
 * close a receipt, pick tax and taxation-system codes and print extra text lines. Each device call
 * follows one pattern: set Driver properties such as Password, DocumentNumber or
 * StringForPrinting, call the method, then read Driver.ResultCode, where 0 means success, and
 * ResultCodeDescription for the error text. Public operations take a Receipt by ref and report
 * back through it, mostly via JobResult, and most catch exceptions and return false. Progress text
 * goes to StatusInfo, which writes it with a timestamp through writer.
 */
using DrvFRLib;
using FiscalPrinter.Forms;
using Newtonsoft.Json.Linq;
using PMSDefinitions;
using Serilog;
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FiscalPrinter.Devices
{
    /// <summary>
    /// Класс по работе с Штрихами
    /// </summary>
    public partial class Shtrih : IFiscalPrinter
    {
        #region IFiscalPrinter
        /// <summary>
        /// Диагностика соединения с ОФД
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public override bool PrintOfdStatus(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Диагностика связи с ОФД! {@receipt}", receipt);
            StatusInfo($"Выполняется операция: Диагностика связи с ОФД!");
            bool result = true;
            try
            {
                // AppModuleId is stamped before the password check, so the receipt carries it even
                // when the method returns early.
                receipt.AppModuleId = ShtrihConfig.AppModuleId;
                // The Na field is parsed as the numeric Driver password. A non-number such as
                // "abc" stops here with false and the message in JobResult.
                if (int.TryParse(receipt.Na, out var pass))
                {
                    this.Driver.Password = pass;
                }
                else
                {
                    var msg = "Некорректный пароль кассира!";
                    receipt.JobResult = msg;
                    Log.Error("{msg}", msg);
                    StatusInfo(msg);
                    return false;
                }
                // FNGetInfoExchangeStatus fills MessageCount, SerialNumber and Date/Time on the
                // Driver. They are read only after ResultCode is checked as 0.
                Driver.FNGetInfoExchangeStatus();
                var messageCount = 0;
                if (Driver.ResultCode == 0)
                {
                    messageCount = Driver.MessageCount;
                    receipt.SerialNumber = Driver.SerialNumber;
                }
                else
                {
                    var msg = $"Не удается получить информацию о кол-ве ФД на которые нет квитанции. {Driver.ResultCodeDescription}";
                    receipt.JobResult = msg;
                    Log.Information("{msg}", msg);
                    StatusInfo(msg);
                    return false;
                }

                // Text for an empty queue: no document is waiting for a receipt.
                var simple_info = $"Кол-во ФД на которые нет квитанции: {messageCount}.{Environment.NewLine}Связь с ОФД есть!";

                // Any unacknowledged document is reported as a lost connection, yet result stays
                // true, so true only means the status was read. For example, MessageCount 3 puts
                // the queued date and the count 3 into JobResult and still returns true.
                if (messageCount > 0)
                {
                    // In this branch Driver.Date and Driver.Time are reported as the date of the
                    // first document in the queue.
                    var strDate = $"{Driver.Date.ToString("dd.MM.yyyy")} {Driver.Time.ToString("HH:mm:ss")}";
                    simple_info = $"Дата документа для ОФД первого в очереди {strDate}. Кол-во ФД на которые нет квитанции: {messageCount}.{Environment.NewLine}Связи с ОФД нет!";
                }

                StatusInfo(simple_info);
                Log.Information("{info}", simple_info);
                receipt.JobResult = simple_info;
            }
            catch (Exception ex)
            {
                // An exception is logged, reported in JobResult and fails the diagnosis.
                receipt.JobResult = "Ошибка при диагностике связи с ОФД! " + ex.Message;
                result = false;
                Log.Error(ex, "Ошибка при диагностике связи с ОФД!");
                StatusInfo($"Ошибка при диагностике связи с ОФД!");
            }
            return result;
        }

        /// <summary>
        /// Повтор печати ФД  по его номеру 
        /// </summary>
        /// <param name="check"></param>
        /// <returns></returns>
        public override bool PrintFnDocument(ref Receipt check)
        {
            var result = false;
            try
            {
                // Document number 0 is rejected before the driver is touched.
                if (check.FiscalDocNumber == 0)
                {
                    check.JobResult = "Повторная печать ФД по его номеру невозможна, так как номер ФД = 0!";
                    Log.Error("Повторная печать ФД по его номеру невозможна, так как номер ФД = 0!");
                    return false;
                }
                // An empty Na returns false with only a log entry, and JobResult keeps its
                // previous value.
                if (string.IsNullOrEmpty(check.Na))
                {
                    Log.Error("Не задан пароль администратора!");
                    return false;
                }
                if (int.TryParse(check.Na, out var pass))
                {
                    this.Driver.Password = pass;
                }
                else
                {
                    check.JobResult = "Некорректный пароль администратора!";
                    Log.Error("Некорректный пароль администратора!");
                    return false;
                }
                // The number to reprint goes in through DocumentNumber. On success the same Driver
                // properties are read back with the reprinted document's data.
                this.Driver.DocumentNumber = check.FiscalDocNumber;
                this.Driver.FNPrintDocument();
                if (Driver.ResultCode == 0)
                {
                    result = true;
                    // Driver.Date holds the day and Driver.Time the clock time, so both are merged
                    // into one DateTime before formatting with the shared documentDateTimeFormat.
                    var docDate = new DateTime(Driver.Date.Year, Driver.Date.Month, Driver.Date.Day, Driver.Time.Hour, Driver.Time.Minute, Driver.Time.Second);
                    var fndatetime = docDate.ToString(IFiscalPrinter.documentDateTimeFormat);
                    check.FiscalDocNumber = Driver.DocumentNumber;
                    check.DocumentFiscalSign = Driver.FiscalSignAsString;
                    check.DocumentDateTime = fndatetime;
                }
                else
                {
                    check.JobResult = Driver.ResultCodeDescription;
                }
            }
            catch (Exception e)
            {
                // An exception leaves result false and JobResult untouched, so only the log holds
                // the reason.
                Log.Error(e, "Ошибка при попытке выполнить повторную печать ФД по его номеру!");
            }
            return result;
        }
        /// <summary>
        /// Печать копии последнего закрытого чека
        /// </summary>
        /// <param name="check"></param>
        /// <returns></returns>
        public override bool PrintLastReceiptCopy(ref Receipt check)
        {
            var result = false;
            try
            {
                // This operation takes the Nu field as the password, not Na.
                if (string.IsNullOrEmpty(check.Nu))
                {
                    Log.Error("Не задан пароль кассира!");
                    return false;
                }
                if (int.TryParse(check.Nu, out var pass))
                {
                    this.Driver.Password = pass;
                }
                else
                {
                    check.JobResult = "Некорректный пароль кассира!";
                    Log.Error("Некорректный пароль кассира!");
                    return false;
                }
                // RepeatDocument reprints the last closed document. No receipt fields are updated
                // on success.
                this.Driver.RepeatDocument();                
                if (Driver.ResultCode == 0)
                {
                    result = true;
                }
                else
                {
                    check.JobResult = Driver.ResultCodeDescription;
                }                
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка при попытке печати копии последнего закрытого документа!");
            }

            return result;
        }

        /// <summary>
        /// Печать нефискального чека
        /// </summary>
        /// <param name="check"></param>
        /// <returns></returns>
        public override bool PrintNonFiscalDocument(ref Receipt check)
        {
            var result = false;
            StringBuilder sb = new StringBuilder();
            try
            { 
                // FrNativeCommand is read as JSON with an items array of objects carrying text.
                // For example, {"items":[{"text":"A"},{"text":"B"}]} becomes "A" and "B" on
                // separate lines in ConsumerAddress, which then travels with the receipt into
                // PrintAuthCheck_X. Malformed JSON or a missing items key throws and ends in the
                // catch with false.
                if (!string.IsNullOrEmpty(check.FrNativeCommand))
                {
                    var data = JObject.Parse(check.FrNativeCommand);
                    var items = (JArray)data["items"];
                    foreach (var item in items)
                    {
                        sb.AppendLine(item["text"].Value<string>());
                    }
                    check.ConsumerAddress = sb.ToString();
                }
                // With neither password set, Na is filled with "30", which the log calls the
                // administrator default. PrintAuthCheck_X therefore always receives at least one
                // password.
                if (string.IsNullOrEmpty(check.Na) && string.IsNullOrEmpty(check.Nu))
                {
                    Log.Error("Так ни один пароль не указан, будет использован по-умолчанию для администратора!");
                    check.Na = "30";
                }
                result = PrintAuthCheck_X(ref check);

            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка при попытке распечатать нефискальный чек!");
            }

            return result;
        }

        /// <summary>
        /// Печать отчета о состоянии расчетов
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public override bool PrintCurrentStateReport(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Сформировать отчет о состоянии расчетов!");
            bool result = false;
            try
            {
                // The Na field is the password here, as in the diagnosis.
                if (int.TryParse(receipt.Na, out var pass))
                {
                    Driver.Password = pass;
                }
                else
                {
                    receipt.JobResult = "Некорректный пароль кассира!";
                    Log.Error("Некорректный пароль кассира!");
                    return false;
                }
                Driver.FNBuildCalculationStateReport();
                if (Driver.ResultCode == 0)
                {
                    result = true;
                }
                else
                {
                    receipt.JobResult = Driver.ResultCodeDescription;
                }
            }
            catch (Exception e)
            {
                receipt.JobResult = $"Возникла исключительная ситуация при формировании отчета о состоянии расчетов.";
                Log.Error(e, "Ошибка при формировании отчета о состоянии расчетов!");
            }

            // The success text overwrites JobResult only after the try block, so a failure keeps
            // either the device description or the exception message.
            if (result)
            {
                var msg = $"Операция выполнена успешно!";
                receipt.JobResult = msg;
                StatusInfo(msg);               
            }

            return result;
        }

        /// <summary>
        /// Печать пользовательского клише из внешней системы
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public bool PrintCustomCliche(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Печать пользовательского клише");
            bool result = false;
            try
            {
                // The Nu field serves as the password for this operation.
                if (int.TryParse(receipt.Nu, out var pass))
                {
                    Driver.Password = pass;
                }
                else
                {
                    receipt.JobResult = "Некорректный пароль кассира!";
                    Log.Error("Некорректный пароль кассира!");
                    return false;
                }
                // Only a fixed separator line is printed; nothing from the receipt reaches the
                // printer.
                Driver.StringForPrinting = $"* --- *";
                Driver.PrintString();
                if (Driver.ResultCode == 0)
                {
                    result = true;
                }
                else
                {
                    receipt.JobResult = Driver.ResultCodeDescription;
                }
            }
            catch (Exception e)
            {
                receipt.JobResult = $"Возникла исключительная ситуация при печати пользовательского клише.";
                Log.Error(e, "Ошибка при печати пользовательского клише!");
            }            
            return result;
        }

        /// <summary>
        /// Выполняет тестовую команду на кассе / ФР
        /// </summary>
        /// <param name="name">Имя команды</param>
        /// <returns>Результат выполнения</returns>
        public override string EasyTest(string name)
        {
            // Test hook: "MarkingCode" runs the marking-code check, and any other name is echoed
            // back with the device tag.
            switch (name)
            {
                case "MarkingCode": return MarkingCode_Debug();
                default: return $"{name} Shtrih!";
            }
        }


        /// <summary>
        /// Delegates directly to Milk_Debug.
        /// </summary>
        public string MarkingCode_Debug()
        {
            return Milk_Debug();
        }
        public string Milk_Debug()
        {
            // Every early exit returns this empty string, so only the log tells which step failed.
            string result = "";
            string barcodeHex = "3031303132333435363738393031323332313E4C522C4D472A2575304B32687A1D3931303035381D393236462F6F784F6365505468436E55504434486D47454B31464753764C4237743662596B636636436A617A654F4238762B51335863576C5970436A464E47447334335351654F766B797A5455506E302F476431714957773D3D";
            // GetECRStatus refreshes ECRMode, which gates the check below.
            Driver.GetECRStatus();

            if (Driver.ResultCode != 0)
            {
                var resultCodeDescription = Driver.ResultCodeDescription;
                Log.Error("ФР не готов к работе! {ResultCodeDescription}", resultCodeDescription);
                return result;
            }

            // Mode 4 and mode 8 abort; the log texts name them as a closed shift and an open
            // receipt.
            if (Driver.ECRMode == 4)
            {
                Log.Error("Смена закрыта");
                return result;
            }
            else if (Driver.ECRMode == 8)
            {
                Log.Error("Чек открыт");
                return result;
            }
            // Check input: the fixed hex barcode, ItemStatus 1 and no extra TLV data.
            Driver.BarcodeHex = barcodeHex;
            Driver.ItemStatus = 1;
            Driver.TLVDataHex = "";
            Driver.FNCheckItemBarcode();
            if (Driver.ResultCode != 0)
            {
                var resultCodeDescription = Driver.ResultCodeDescription;
                Log.Error("Проверка КМ провалилась! {ResultCodeDescription}", resultCodeDescription);
                return result;
            }

            // The five result properties left by FNCheckItemBarcode are captured right after the
            // check, before FNAcceptMarkingCode is called.
            int checkItemLocalResult = Driver.CheckItemLocalResult;//Статус локальной проверки маркированного товара.
            int checkItemLocalError = Driver.CheckItemLocalError;//Причина, по которой не была проведена локальная проверка маркированного товара.
            int markingType2 = Driver.MarkingType2;//Распознанный тип КМ(тег 2100 ФФД).
            int kmServerErrorCode = Driver.KMServerErrorCode;//Код ответа ФН на команду онлайн - проверки маркированного товара.
            int kmServerCheckingStatus = Driver.KMServerCheckingStatus;//Результат онлайн-проверки маркированного товара (тег 2106 ФФД).

            // Each value goes on its own line as a raw number, in the order it was read.
            result =
                $"Статус локальной проверки: {checkItemLocalResult}{Environment.NewLine}" +
                $"Причина, по которой не была проведена локальная проверка: {checkItemLocalError}{Environment.NewLine}" +
                $"Распознанный тип КМ, (Тег 2100 ФФД): {markingType2}{Environment.NewLine}" +
                $"Код ответа ФН на команду онлайн-проверки: {kmServerErrorCode}{Environment.NewLine}" +
                $"Результат проверки КМ. (Тег 2106 ФФД): {kmServerCheckingStatus}{Environment.NewLine}";

            // Acceptance follows the check. Its failure is only logged, and the report built above
            // is returned either way.
            Driver.FNAcceptMarkingCode();

            if (Driver.ResultCode != 0)
            {
                var resultCodeDescription = Driver.ResultCodeDescription;
                Log.Error("FNAcceptMarkingCode провалилась! {ResultCodeDescription}", resultCodeDescription);
                return result;
            }
            return result;
        }

        /// <summary>
        /// Обновляет текстовое уведомление
        /// </summary>
        /// <param name="info">Текст уведомления</param>
        public override void StatusInfo(string info)
        {
            // Each call overwrites the previous message from offset 0, so the region always holds
            // only the latest status.
            try
            {
                // Строка времени
                string time = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // Code page 1251 gives one byte per character. The 17-character timestamp fills
                // offsets 0–16, the ushort byte length of the text sits at 17–18, and the text
                // starts at 19. For example, "OK" writes length 2 at 17 and its bytes at 19–20; a
                // reader must follow the same layout.
                var dst = Encoding.GetEncoding(1251).GetBytes(time);
                // Записываем время
                this.writer.WriteArray(0, dst, 0, dst.Length);
                // переводим текст в кодировку 1251
                var dst2 = Encoding.GetEncoding(1251).GetBytes(info);
                // записываем длину
                writer.Write(time.Length, (ushort)dst2.Length);
                // записываем текст
                writer.WriteArray(time.Length + 2, dst2, 0, dst2.Length);
            }
            catch (Exception e)
            {
                // Write failures are logged at Debug level and never reach the caller, so status
                // reporting can't break a device operation.
                Log.Debug(e, "Не удалось записать сообщение в разделяемую память.");
            }

        }

        /// <summary>
        /// Получить тип оплаты
        /// </summary>
        /// <param name="val">Тип оплаты в МЦ</param>
        /// <returns>Тип оплаты</returns>
        public int GetPaymentType(int val)
        {
            Log.Debug($"На входе тип оплаты: {val}");
            int paymentType;
            string pt = "Не назначен!";

            // Values above 25 are taken as device-level codes. Configured manual-card values are
            // swapped for the matching FrPaymentTypeCreditCard code, and any other value passes
            // through unchanged; for example, 30 matching no setting returns 30.
            if (val > 25)
            {
                // This first mapping applies only when the value is also above 100. An equal value
                // of 100 or less falls through to the later comparisons.
                if (val == ShtrihConfig.PaymentTypeManualCard && val > 100)
                {//если идет процедура ручного безнала 
                    val = ShtrihConfig.FrPaymentTypeCreditCard;
                    pt = "Galtedor: Config.FrPaymentTypeCreditCard";
                }
                else if (val == ShtrihConfig.PaymentTypeManualCard_I)
                {
                    val = ShtrihConfig.FrPaymentTypeCreditCard_I;
                    pt = "Galtedor: Config.FrPaymentTypeCreditCard_I";
                }
                else if (val == ShtrihConfig.PaymentTypeManualCard_II)
                {
                    val = ShtrihConfig.FrPaymentTypeCreditCard_II;
                    pt = "Galtedor: Config.FrPaymentTypeCreditCard_II";
                }
                else if (val == ShtrihConfig.PaymentTypeManualCard_III)
                {
                    val = ShtrihConfig.FrPaymentTypeCreditCard_III;
                    pt = "Galtedor: Config.FrPaymentTypeCreditCard_III";
                }
                paymentType = val;
                Log.Debug("Тип платежа преобразован к : {PaymentType} {Pt}", val, pt);
            }
            else
            {
                // Codes up to 25 are translated: 5 becomes 1, 6 and 3 become configured codes, and
                // 25 is kept. Anything else, including 0 and negatives, becomes 99.
                switch (val)
                {//тип формы оплаты в Edelweiss 6 - Банком, 4 - Чеком (перевод на счет), 3 - Банковской картой, 5 - Наличными 25 - Аванс гашение 
                    case 5: //Наличными
                        paymentType = 1;
                        pt = "Galtedor: Наличными";
                        break;
                    case 6: //Банком
                        paymentType = ShtrihConfig.PaymentTypeBank;
                        pt = "Galtedor: Банк";
                        break;
                    case 3: // Банковской картой
                        paymentType = ShtrihConfig.PaymentTypeCreditCard;
                        pt = "Galtedor: Электронными"; 
                        break;
                    case 25: //тип оплаты когда закрываем транзакцию гашением аванса
                        paymentType = val;
                        pt = "Galtedor: Гашение Аванса или Предоплаты 100%";
                        break;
                    default:  //Чеком
                        paymentType = 99;
                        break;
                }
            }

            Log.Debug("Назначен тип оплаты: {PaymentType}  ({Pt})", paymentType, pt);
            return paymentType;
        }

        /// <summary>
        /// Закрытие фискального чека
        /// </summary>
        /// <param name="receipt">Данные для ФР</param>
        private bool CloseCheck(ref Receipt receipt)
        {
            bool result = true;
            // With UseSno on, the sum is the first item's TotalSumBySno, so that mode needs at
            // least one item; otherwise the receipt total is used.
            var sum = ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum;
            // TypeClosePayment picks which of Summ1..Summ4 carries the whole sum, and the other
            // three are zeroed. For example, type 2 with 150.00 sets Summ2 to 150.00. Any other
            // type fails without calling the device.
            switch (receipt.TypeClosePayment)
            {//нал , безнал, сотрудник и.т.д
                case 1: //Наличными
                    this.Driver.Summ1 = sum;
                    Driver.Summ2 = 0;
                    Driver.Summ3 = 0;
                    Driver.Summ4 = 0;
                    break;
                case 2: //Безналичными
                    this.Driver.Summ1 = 0;
                    Driver.Summ2 = sum;
                    Driver.Summ3 = 0;
                    Driver.Summ4 = 0;
                    break;
                case 3: //Сотрудник
                    this.Driver.Summ1 = 0;
                    Driver.Summ2 = 0;
                    Driver.Summ3 = sum;
                    Driver.Summ4 = 0;
                    break;
                case 4: //Гашение аванса безнал 
                    this.Driver.Summ1 = 0;
                    Driver.Summ2 = 0;
                    Driver.Summ3 = 0;
                    Driver.Summ4 = sum;
                    break;
                default: //Неподдерживаемый тип, Аванс или Предоплата безналичными
                    Log.Warning($"Неподдреживаемый тип оплаты {{TypeClosePayment}} (закрытие чека)", receipt.TypeClosePayment);
                    result = false;
                    break;
            }

            if (result)
            {
                Driver.StringForPrinting = "";
                Driver.CloseCheck();
                if (Driver.ResultCode != 0)
                {
                    var info = $"Ошибка при закрытии чека: [{Driver.ResultCode}] {Driver.ResultCodeDescription}";
                    Log.Error($"{{info}}", info);
                    StatusInfo(info);
                    receipt.JobResult = Driver.ResultCodeDescription;
                    // A failed close cancels the receipt on the device, so it isn't left open for
                    // the next operation.
                    Driver.CancelCheck();
                    return false;
                }

                // With UseCustomCliche the paper is advanced and cut here: a 500 ms pause,
                // FeedDocumentAmount feeds, then CutCheck. A feed amount of 0 or less means only
                // the cut.
                if (ShtrihConfig.UseCustomCliche)
                {
                    Thread.Sleep(500);
                    for (int i = 0; i < ShtrihConfig.FeedDocumentAmount; i++)
                    {
                        Driver.FeedDocument();
                    }
                    Driver.CutCheck();
                }
            }
            return result;
        }

        private void SetTax(decimal NDSPrint, bool usePrepayment = false, bool isAdvance = false)
        {
            // The cast applies before the multiplication, so NDSPrint loses its fraction first: 20
            // gives 2000, -1 gives -100, 10.5 gives 1000. A prepayment or advance flag moves 5, 7,
            // 10, 20 and 22 to their Tax105, Tax107, Tax110, Tax120 and Tax122 positions.
            int taxType = (int)NDSPrint * 100;
            int taxPos = 0;

            switch (taxType)
            {
                case 1200:
                    taxPos = ShtrihConfig.Tax12Pos;
                    break;
                case 1000:
                    taxPos = usePrepayment || isAdvance ? ShtrihConfig.Tax110Pos : ShtrihConfig.Tax10Pos;
                    break;
                case 0:     //0%
                    taxPos = ShtrihConfig.Tax0Pos;
                    break;
                case -100:  //Без НДС
                    taxPos = ShtrihConfig.WithoutTaxPos;
                    break;

                case 500:
                    taxPos = usePrepayment || isAdvance ? ShtrihConfig.Tax105Pos : ShtrihConfig.Tax5Pos;
                    break;
                case 700:
                    taxPos = usePrepayment || isAdvance ? ShtrihConfig.Tax107Pos : ShtrihConfig.Tax7Pos;
                    break;
                case 105:
                    taxPos = ShtrihConfig.Tax105Pos;
                    break;
                case 107:
                    taxPos = ShtrihConfig.Tax107Pos;
                    break;

                case 2000:
                    taxPos = (usePrepayment || isAdvance) ? ShtrihConfig.Tax120Pos : ShtrihConfig.Tax20Pos;
                    break;
                case 1800:
                    taxPos = ShtrihConfig.Tax18Pos;
                    break;
                case 1600:
                    taxPos = ShtrihConfig.Tax16Pos;
                    break;
                case 12000:
                    taxPos = ShtrihConfig.Tax120Pos;
                    break;
                case 11000:
                    taxPos = ShtrihConfig.Tax110Pos;
                    break;
                case 10500:
                    taxPos = ShtrihConfig.Tax105Pos;
                    break;
                case 10700:
                    taxPos = ShtrihConfig.Tax107Pos;
                    break;
                case 2200:
                    taxPos = (usePrepayment || isAdvance) ? ShtrihConfig.Tax122Pos : ShtrihConfig.Tax22Pos;
                    break;
                case 12200:
                    taxPos = ShtrihConfig.Tax122Pos;
                    break;
                default:
                    // An unlisted rate leaves taxPos at 0, and that 0 is still written to Tax1
                    // below.
                    Log.Information("Необрабатываемый номер налога: {NDSPrint}", NDSPrint);
                    break;
            }

            // Only Tax1 carries a rate. Tax2..Tax4 are zeroed so no earlier value stays on the
            // shared Driver.
            Driver.Tax1 = taxPos;
            Log.Information("Назначена ставка налога №: {TaxTypeNumber} (Для Штриха - смотреть Таблицу №6)", taxPos);
            Driver.Tax2 = 0;
            Driver.Tax3 = 0;
            Driver.Tax4 = 0;
            //Тег 1199 значения:
            //1–НДС по ставке 20%
            //2–НДС по ставке 10%
            //3–НДС по расчетной ставке 20/120
            //4–НДС по расчетной ставке 10/110
            //5–НДС по ставке 0%
            //6– без НДС
        }

        /// <summary>
        /// Turns a taxation-system index into a single-bit mask, 2 to the power snoPos: 0 gives 1,
        /// 3 gives 8, 5 gives 32. Any other index logs an error and returns 0.
        /// </summary>
        private int GetShtrihSno(int snoPos)
        {
            var sno = 0;
            switch (snoPos)
            {
                case 0:
                    sno = (int)Math.Pow(2, 0);
                    break;
                case 1:
                    sno = (int)Math.Pow(2, 1);
                    break;
                case 2:
                    sno = (int)Math.Pow(2, 2);
                    break;
                case 3:
                    sno = (int)Math.Pow(2, 3);
                    break;
                case 4:
                    sno = (int)Math.Pow(2, 4);
                    break;
                case 5:
                    sno = (int)Math.Pow(2, 5);
                    break;
                default:
                    Log.Error("Необрабатываемый номер СНО: {taxPos}", snoPos);
                    break;
            }

            // The mask fits one byte, so BitArray holds eight bits. WriteBits renders 8 as
            // "00001000" for the log.
            var bits = new BitArray(new byte[] { (byte)sno });
            Log.Debug("Назначена СНО = {Sno} (<- битовая маска {Bit}) для Кода СНО: {SnoPos} (0 -ОСН (традиционная) 1 - УСН (упрощенная) доход и т.д.)", sno, WriteBits(bits), snoPos);
            return sno;
        }

        /// <summary>
        /// Resolves the tag 1214 value for a refund, starting from 4. Without PaymentMethod the
        /// numeric OperationCode decides (1 gives 3, 4 gives 1, 5 gives 4). Otherwise the string
        /// decides, matched case-sensitively, so "prepayment" gives 2 but "Prepayment" keeps 4. Any
        /// unmatched code or string keeps 4.
        /// </summary>
        public int GetTag1214ForRefund(ref Receipt receipt)
        {
            var tag1214 = 4;
            if (receipt.PaymentMethod == null)
            {
                switch (receipt.OperationCode)
                {
                    case 1: //Возврат предоплаты
                        tag1214 = 3;
                        break;
                    case 4: //Возврат полного расчета
                        tag1214 = 1;
                        break;
                    case 5: //Возврат оплаты задатком
                        tag1214 = 4;
                        break;
                }
            }
            else
            {
                switch (receipt.PaymentMethod)
                {
                    case "advance":
                        tag1214 = 3;
                        break;
                    case "finalsettlement":
                        tag1214 = 4;
                        break;
                    case "fullPayment":
                        tag1214 = 1;
                        break;
                    case "prepayment":
                        tag1214 = 2;
                        break;
                }
            }
            return tag1214;
        }

        /// <summary>
        /// Renders a BitArray as a string of 0 and 1, with the highest bit first.
        /// </summary>
        public static string WriteBits(BitArray bits)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var bitval in bits)
            {
                // BitArray enumerates from index 0, the lowest bit, so the digits are collected
                // low to high and reversed below.
                sb.Append((bool)bitval ? 1 : 0);
            }

            return new string(sb.ToString().Reverse().ToArray());
        }

        /// <summary>
        /// Печать информации о путевке на чеке
        /// </summary>
        /// <param name="receipt">Чек для печати</param>
        private void PrintVoucherInfo(ref Receipt receipt)
        {
            // The log line uses null-conditional access so it runs without a voucher, while
            // printing happens only when Voucher is set.
            Log.Debug("На чеке будет напечатана информация о путевке с номером: [{Num}] для {Fio}", receipt.Voucher?.Number, receipt.Voucher?.Fio);
            try
            {
                if (receipt.Voucher != null)
                {
                    // Blank lines frame the six voucher lines, and both dates print as dd.MM.yyyy.
                    this.Driver.StringForPrinting = "        ";
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = "Путевка № " + receipt.Voucher.Number;
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = receipt.Voucher.Fio ?? "";
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = "Дата заезда: " + receipt.Voucher.Dfrom.ToString("dd.MM.yyyy");
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = "Дата выезда: " + receipt.Voucher.Dto.ToString("dd.MM.yyyy");
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = $"Cрок пребывания: {receipt.Voucher.Days}";
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = "        ";
                    this.Driver.PrintString();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Сбой при печати информации о путевке!");
            }
        }

        /// <summary>
        /// Печать доп. информации о госте на чеке. Version - 1.0.0.111
        /// </summary>
        /// <param name="receipt"></param>
        private void PrintGuestInfoOnCheck(ref Receipt receipt)
        {
            try
            {
                Driver.DelayedPrint = false;
                // UseMillitaryPersonRef selects the framed block from MillitaryGuestInfo, which is
                // read without a null check. An exception there is caught, and lines already
                // printed stay on paper.
                if (ShtrihConfig.UseMillitaryPersonRef)
                {
                    this.Driver.StringForPrinting = "----------------------------------------";
                    this.Driver.PrintString();

                    this.Driver.StringForPrinting = "№ путевки " + receipt.MillitaryGuestInfo.VoucherNum;
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = "Срок с " + receipt.MillitaryGuestInfo.VoucherFrom + " по " + receipt.MillitaryGuestInfo.VoucherTo;
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = $"Рег № {receipt.MillitaryGuestInfo.RegNum}";
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = "Ф.И.О. " + receipt.MillitaryGuestInfo.GuestInfo;
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = "Категория " + receipt.MillitaryGuestInfo.MilitaryCategory;
                    this.Driver.PrintString();
                    this.Driver.StringForPrinting = "Категория номера " + receipt.MillitaryGuestInfo.RoomType;
                    this.Driver.PrintString();

                    this.Driver.StringForPrinting = "----------------------------------------";
                    this.Driver.PrintString();
                }
                else
                {
                    // Otherwise the room line needs GuestInfo, while the account line always
                    // prints.
                    if (receipt.GuestInfo != null)
                    {
                        this.Driver.StringForPrinting = "Комната: " + receipt.GuestInfo.RoomNumber;
                        this.Driver.PrintString();
                    }

                    this.Driver.StringForPrinting = $"Счёт: {receipt.GuestAccountId}";
                    this.Driver.PrintString();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка при печати доп. информации!");
            }

            // StringForPrinting is emptied after success or failure, as in the other print
            // helpers.
            Driver.StringForPrinting = "";
        }

        /// <summary>
        /// Печать пользовательской информации на чеке
        /// </summary>
        /// <param name="receipt"></param>
        private void PrintCustomTextInCheck(ref Receipt receipt)
        {
            try
            {
                Driver.DelayedPrint = false;
                // Each PreItems entry prints as one line, in order. A null collection throws and
                // is only logged.
                foreach (var item in receipt.PreItems)
                {
                    this.Driver.StringForPrinting = item.text;
                    this.Driver.PrintString();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Сбой при печати пользовательской информации на чеке");
            }
            Driver.StringForPrinting = "";
        }

        private void PrintQrIdsInfoOnCheck(ref Receipt receipt)
        {
            try
            {
                // The QrCodeID entries print one per line between two identical separator lines.
                this.Driver.StringForPrinting = "* ------------------------------- *";
                this.Driver.PrintString();
                foreach (var item in receipt.QrCodeID)
                {
                    this.Driver.StringForPrinting = item;
                    this.Driver.PrintString();
                }
                this.Driver.StringForPrinting = "* ------------------------------- *";
                this.Driver.PrintString();
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка при печати QR Ids!");
            }

            Driver.StringForPrinting = "";
        }

        /// <summary>
        /// Печать чека основания
        /// </summary>
        /// <param name="basisInfo"></param>
        private bool PrintKazCheckBasis(ReceiptBasisInfo basisInfo)
        {
            Log.Debug("Формируем данные чека основания с ФД [{N}]", basisInfo.Fd);

            var result = false;
            // A modal BaseCheckDialog collects the basis-receipt data. The Shown handler moves it
            // 285 pixels below its centred position.
            using (BaseCheckDialog dlg = new BaseCheckDialog(ModelRNM, basisInfo, Log))
            {
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.Shown += (s, e) =>
                {
                    dlg.Top = dlg.Top + 285;
                };
                var dr = dlg.ShowDialog();
                if (dr == DialogResult.OK)
                {
                    // Fields are checked and printed one at a time in the fixed NUM, RNM,
                    // DATETIME, TOTAL, ISOFF order. A later failure returns false after earlier
                    // lines are already printed.
                    var fp = dlg.FBFP;
                    if (string.IsNullOrEmpty(fp))
                    {
                        Log.Warning($"ФБ/ФП отсутствует!");
                        return false;
                    }

                    this.Driver.StringForPrinting = "NUM:[" + fp + "]";
                    this.Driver.PrintString();
                    Log.Debug("Пользователь заполняет данные для ФБ/ФП: {FP}", fp);

                    var rnm = dlg.RNM;
                    if (string.IsNullOrEmpty(rnm))
                    {
                        Log.Warning($"ФБ/ФП отсутствует!");
                        return false;
                    }

                    this.Driver.StringForPrinting = "RNM:[" + rnm + "]";
                    this.Driver.PrintString();

                    var time = dlg.DateTimeValue;
                    // DateTime.MinValue counts as no date entered.
                    if (time == DateTime.MinValue)
                    {
                        Log.Warning($"Дата исходного чека некорректна!");
                        return false;
                    }
                    this.Driver.StringForPrinting = $"DATETIME:[{time}]";
                    this.Driver.PrintString();

                    var amount = dlg.Amount;
                    // Amounts of zero or below are rejected before TOTAL is printed.
                    if (amount <= 0.00M)
                    {
                        Log.Warning($"Сумма исходного чека некорректна!");
                        return false;
                    }
                    this.Driver.StringForPrinting = $"TOTAL:[{amount}]";
                    this.Driver.PrintString();

                    var autonomy = dlg.Autonomy;
                    // The Autonomy flag prints as да or нет.
                    var auto = autonomy ? "да" : "нет";
                    this.Driver.StringForPrinting = "ISOFF:[" + auto + "]";
                    this.Driver.PrintString();

                    result = true;
                }
                else
                {
                    Log.Warning("Пользователь отказался от печати чека основания!");
                    return false;
                }
            }

            Driver.StringForPrinting = "";
            return result;
        }

        /// <summary>
        /// Печать чека основания по его ФД.
        /// </summary>
        /// <param name="receipt">Чек с основанием ФД</param>
        private void PrintCheckBasis_X(ref Receipt receipt)
        {
            Log.Debug("Попытка получить данные чека основания для ФД: {FD}", receipt.FiscalDocNumber);
            string tmp;

            // Only positive document numbers are looked up. Otherwise nothing prints and the
            // method returns after a log entry.
            if (receipt.FiscalDocNumber > 0)
            {
                this.Driver.DocumentNumber = receipt.FiscalDocNumber;
                // FNFindDocument returns 0 when the document is found. Its fiscal sign, serial
                // number, date and time are then read from the Driver.
                var res = this.Driver.FNFindDocument();

                if (res == 0)
                {
                    tmp = "NUM:[" + Driver.FiscalSignAsString + "]";
                    this.Driver.StringForPrinting = tmp;
                    this.Driver.PrintString();

                    tmp = "RNM:[" + Driver.SerialNumber + "]";
                    this.Driver.StringForPrinting = tmp;
                    this.Driver.PrintString();

                    // Date and time use the current culture's short "d" and "t" patterns.
                    tmp = "DATETIME:[" + Driver.Date.ToString("d") + " " + Driver.Time.ToString("t") + "]";
                    this.Driver.StringForPrinting = tmp;
                    this.Driver.PrintString();

                    // TOTAL comes from the current receipt, not from the found document, and ISOFF
                    // is always нет.
                    tmp = "TOTAL:[" + receipt.TotalSum.ToString() + "]";
                    this.Driver.StringForPrinting = tmp;
                    this.Driver.PrintString();

                    tmp = "ISOFF:[нет]";
                    this.Driver.StringForPrinting = tmp;
                    this.Driver.PrintString();
                }
                else
                {
                    // Failures are only logged. The method returns void, so the caller gets no
                    // signal and carries on.
                    Log.Error("Ошибка чтения чека основания: {ResultCode} {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    return;
                }
            }
            else
            {
                Log.Debug($"Номер фискального документа чека основания некорректен!");
                return;
            }

            Driver.StringForPrinting = "";
        }

        /// <summary>
        /// Печатает информацию по Webкассам
        /// </summary>
        /// <param name="basisInfo">Информация о чеке</param>
        private void PrintWebKassaCheckStr(string basisInfo)
        {
            // Each ';'-separated segment prints as its own line. Empty segments, as in "a;;b",
            // print empty lines, and a null string throws to the caller.
            var details = basisInfo.Split(';');
            foreach (var item in details)
            {
                this.Driver.StringForPrinting = item;
                this.Driver.PrintString();
            }

            Driver.StringForPrinting = "";
        }
        #endregion
    }
}
