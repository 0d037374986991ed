/*
 * Runs fiscal register operations on a Shtrih device through the shared Driver object: X and Z
 * reports, cash in and out, opening and closing a shift, readiness checks, tag and TLV reads,
 * marking code pre-checks and refunds split by tax system. PrintReceipt is the entry point; it
 * switches on receipt.OperationCode, and for fiscal documents PrintFiscalDoc switches again on the
 * first item's operation code. Most methods follow one sequence: set Driver.Password, set the
 * input properties on Driver, issue one command, then read Driver.ResultCode, where 0 means
 * success. The Receipt passed by ref is both request and response, and results and messages come
 * back in its JobResult and fiscal fields.
 */
using DrvFRLib;
using Microsoft.Win32;
using PMSDefinitions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FiscalPrinter.Devices
{
    public partial class Shtrih : IFiscalPrinter
    {
        /// <summary>
        /// Возврат с разбивкой чека по системам налогообложения
        /// </summary>
        /// <param name="receipt">запрос/ответ</param>
        /// <returns>результат операции (Успех/Ошибка)</returns>
        public override bool RefundSNO(ref Receipt receipt)
        {
            // Stays false if the loop body never runs; otherwise it holds the result of the last
            // Refund call.
            var result = false;
            // newReceipt is the object actually handed to Refund; in the multi-system branch its
            // Items is replaced with one tax system's items on each pass.
            var newReceipt = receipt.ShallowCopy();
            Log.Information("До: {@receipt}", receipt);
            // Collects one entry per item, duplicates included, so that Distinct below yields the
            // set of tax systems on the receipt.
            var listTaxsystems = new List<decimal>();
            foreach (var item in receipt.Items)
            {
                listTaxsystems.Add((decimal)item.TaxSystemNum);
            }

            // Example: items with TaxSystemNum 1, 1 and 2 give {1, 2}, so two separate refund
            // documents are printed. Distinct is lazy, so Count() and the foreach below each
            // enumerate the list again.
            var taxSystems = listTaxsystems.Distinct();
            Log.Debug("Обнаружены СНО: {@Sno}", taxSystems);
            // With zero or one tax system the else branch prints a single refund. An empty Items
            // array throws on Items[0] in either branch, and this method has no catch of its own.
            if (taxSystems.Count() > 1)
            {
                foreach (var sno in taxSystems)
                {
                    // Selects the items of the current tax system, keeping their original order.
                    var temp = receipt.Items.Where(t => (decimal)t.TaxSystemNum == sno);
                    // ToArray copies the item references, not the items, so the TotalSumBySno
                    // values written below also change the items of the original receipt.
                    newReceipt.Items = temp.ToArray();
                    // Перед началом операции необходимо проверить,что устройство не занято выполнением другой команды. Признаком
                    // готовности устройства к выполнению операции является нулевое значение свойства ResultCode.
                    var d1 = DateTime.Now;
                    // firstIt limits the debug logging to the first pass of the polling loop.
                    var firstIt = true;
                    var isFree = false;
                    // Polls Driver.ResultCode in a tight loop with no sleep, leaving as soon as it
                    // reads 0 or when the timeout check below fires.
                    while (true)
                    {
                        var rc = Driver.ResultCode;
                        if (firstIt) Log.Debug("Вошли статус ФР: {rc}", rc);
                        if (rc == 0)
                        {
                            isFree = true;
                            break;
                        }
                        var d2 = DateTime.Now;
                        if (firstIt)
                        {
                            Log.Debug("Ожидаем освобождение ФР. Статус ФР: {rc} Интервал ожидания 5 сек.", rc, ShtrihConfig.Freeze);
                            firstIt = false;
                        }

                        var spanTime = d2 - d1;
                        // TimeSpan.Seconds is the seconds component of the elapsed time, so the
                        // loop stops once that component exceeds 5.
                        if (spanTime.Seconds > 5) break;
                    }

                    // A device that is still busy aborts the whole job; refunds already printed
                    // for earlier tax systems stay printed.
                    if (!isFree)
                    {
                        var ss = $"При печати чеков произошел непредвиденный сбой ФР Код: {Driver.ResultCode}, Описание: {Driver.ResultCodeDescription}";
                        receipt.JobResult = ss;
                        Log.Error(ss);
                        return false;
                    }

                    // The group total is recomputed when the first item has none or its value
                    // differs from TotalSum. Only the first item is checked, yet every item in the
                    // group is overwritten.
                    if (newReceipt.Items[0].TotalSumBySno == 0 ||
                        newReceipt.Items[0].TotalSumBySno != newReceipt.Items[0].TotalSum)
                    {
                        // Example: items priced 100 x 2 and 50 x 1 give 250, and both items
                        // receive TotalSumBySno = 250.
                        var allTotalSum = 0M;
                        foreach (var d in newReceipt.Items)
                        {
                            // Quantity is cast to decimal so the product is computed in decimal
                            // arithmetic.
                            allTotalSum += d.Price * (decimal)d.Quantity;
                            Log.Debug("totalSumBySno = {@TotalSumBySno}", allTotalSum);
                        }

                        Log.Debug("Итоговая totalSumBySno = {@TotalSumBySno}", allTotalSum);
                        // Every item of the group carries the same group total.
                        foreach (var d in newReceipt.Items)
                        {
                            d.TotalSumBySno = allTotalSum;
                        }
                    }

                    // Cleared before each Refund call so newReceipt does not carry the previous
                    // group's document number into it.
                    newReceipt.FiscalDocNumber = 0;
                    result = Refund(ref newReceipt);
                    // On failure the loop stops; the error text from newReceipt becomes the result
                    // of the whole job.
                    if (result == false)
                    {
                        // Если чек не напечатан или при печати произошел сбой, то дальнейшую
                        // печать чеков заканчиваем и возвращаемся (вернуть ошибку).
                        receipt.JobResult = newReceipt.JobResult;
                        return false;
                    }

                    // Overwritten on every pass, so after the loop the receipt holds the number,
                    // fiscal sign and time of the last refund printed.
                    receipt.FiscalDocNumber = newReceipt.FiscalDocNumber;
                    receipt.DocumentFiscalSign = newReceipt.DocumentFiscalSign;
                    receipt.DocumentDateTime = newReceipt.DocumentDateTime;
                    // Для исключения зависания
                    Thread.Sleep(ShtrihConfig.Freeze);
                }
            }
            else
            {
                // Single tax system: when the first item has no group total, all items get the
                // whole receipt's TotalSum.
                if (newReceipt.Items[0].TotalSumBySno == 0)
                {
                    foreach (var d in newReceipt.Items)
                    {
                        d.TotalSumBySno = receipt.TotalSum;
                    }
                }
                // Unlike the multi-system branch, JobResult is copied back whether Refund succeeds
                // or fails.
                result = Refund(ref newReceipt);
                receipt.JobResult = newReceipt.JobResult;
                receipt.FiscalDocNumber = newReceipt.FiscalDocNumber;
                receipt.DocumentFiscalSign = newReceipt.DocumentFiscalSign;
                receipt.DocumentDateTime = newReceipt.DocumentDateTime;
            }
            return result;
        }

        /// <summary>
        /// Печать X-отчета
        /// </summary>
        public override bool PrintXReport(ref Receipt receipt)
        {
            // The X report needs the administrator password, read from receipt.Na.
            Log.Information("<HId = {HotelId}> Выполняется операция: Печать X-отчета", receipt.HotelId);
            var result = false;
            try
            {
                {
                    // проверяем правильность ввода пороля администратора
                    if (int.TryParse(receipt.Na, out var password))
                    {
                        // Set before any command, so it applies to the report call below. A value
                        // that does not parse returns early and sends nothing to the device.
                        Driver.Password = password;
                    }
                    else
                    {
                        receipt.JobResult = "Некорректный пароль администратора!";
                        Log.Error("Некорректный пароль администратора!");
                        return false;
                    }

                    // The driver method's own return value is ignored; success is judged only by
                    // ResultCode afterwards.
                    Driver.PrintReportWithoutCleaning();
                    if (Driver.ResultCode == 0)
                    {
                        result = true;
                    }
                    else
                    {
                        // On a device error JobResult receives the driver's description and the
                        // method returns false.
                        receipt.JobResult = Driver.ResultCodeDescription;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception leaves result false, so the success message below is skipped.
                receipt.JobResult = "Возникла исключительная ситуация при печати X-отчета.";
                Log.Error(e, "Ошибка при печати X-отчета!");
            }

            if (result)
            {
                // On success the fixed message replaces whatever JobResult held and is also shown
                // through StatusInfo.
                const string ss = "X-отчет успешно напечатан!";
                receipt.JobResult = ss;
                StatusInfo(ss);
            }

            return result;
        }
        /// <summary>
        /// Печать Z-отчета
        /// </summary>
        public override bool PrintZReport(ref Receipt receipt)
        {
            // Follows the same steps as PrintXReport, but issues the report-with-cleaning command.
            Log.Information("<HId = {HotelId}> Выполняется операция: Печать Z-отчета", receipt.HotelId);
            var result = false;
            try
            {
                {
                    // проверяем правильность ввода пароля администратора.
                    if (Int32.TryParse(receipt.Na, out int password))
                    {
                        Driver.Password = password;
                    }
                    else
                    {
                        receipt.JobResult = "Некорректный пароль администратора!";
                        Log.Error("Некорректный пароль администратора!");
                        return false;
                    }
                    // z1 keeps the driver method's return code, used only in the warning log;
                    // success is still decided by ResultCode.
                    var z1 = Driver.PrintReportWithCleaning();
                    if (Driver.ResultCode == 0)
                    {
                        result = true;
                    }
                    else
                    {
                        receipt.JobResult = Driver.ResultCodeDescription;
                        // Logs both the returned code and the driver's description of the failure.
                        Log.Warning("При печати Z-отчета возникла ошибка. Код ошибки: {Сode} Описание: {Info}", z1, Driver.ResultCodeDescription);
                    }
                }
            }
            catch (Exception e)
            {
                receipt.JobResult = "Возникла исключительная ситуация при печати Z-отчета.";
                Log.Error(e, "Ошибка при печати Z-отчета!");
            }

            if (result)
            {
                const string ss = "Z-отчет успешно напечатан!";
                receipt.JobResult = ss;
                StatusInfo(ss);
            }
            return result;
        }

        /// <summary>
        /// Прокрутка и отрезка чека в режиме закрытия чека
        /// </summary>
        public void ScrollDocument(ref Receipt receipt)
        {
            {
                // Feeds the receipt tape by receipt.ScrollingRows lines; being void, it reports
                // problems only to the log and never touches receipt.JobResult.
                Log.Information("Выполняется прокрутка на {CutRows} позиций.", receipt.ScrollingRows);
                try
                {
                    // проверяем правильность ввода пароля кассира.
                    if (Int32.TryParse(receipt.Nu, out int password))
                    {
                        // Feeding uses the cashier password from receipt.Nu, not the administrator
                        // one.
                        Driver.Password = password;
                    }
                    else
                    {
                        // A password that does not parse stops the feed silently for the caller;
                        // only the log records it.
                        Log.Error("Некорректный пароль кассира!");
                        return;
                    }

                    // StringQuantity is the number of lines to feed, and UseReceiptRibbon selects
                    // the receipt tape for the FeedDocument call.
                    Driver.StringQuantity = receipt.ScrollingRows;
                    Driver.UseReceiptRibbon = true;
                    Driver.FeedDocument();
                    if (Driver.ResultCode != 0)
                    {
                        // A driver error is logged and otherwise ignored; the caller receives no
                        // signal.
                        Log.Error("Ошибка при выполнении FeedDocument(): {ResultCodeDescription}", Driver.ResultCodeDescription);
                    }

                }
                catch (Exception e)
                {
                    Log.Error(e, "Ошибка при прокрутке и отрезка чека.");
                }
            }
        }

        /// <summary>
        /// Проверить готовность ККТ
        /// </summary>
        /// <returns>Результат операции (Успех/Ошибка)</returns>
        public override bool IsReady(ref Receipt receipt, bool fLogInfo = false)
        {
            // Returns true only when the status query succeeds, the paper checks pass, the
            // advanced mode is 0 and, for fiscal operations, CheckReceipt also passes.
            Log.Information("<HId = {HotelId}> Выполняется проверка готовности ФР", receipt.HotelId);
            var result = false;
            try
            {
                {
                    // проверяем правильность ввода пороля администратора
                    if (int.TryParse(receipt.Na, out int password))
                    {
                        // Uses the administrator password from receipt.Na; a value that does not
                        // parse fails the check before any status query.
                        Driver.Password = password;
                    }
                    else
                    {
                        receipt.JobResult = "Некорректный пароль администратора!";
                        Log.Error("Некорректный пароль администратора!");
                        return false;
                    }
                    // This check comes before the status query and returns false with its own
                    // message, not a driver description.
                    if (Driver.IsFM24HoursOver)
                    {
                        receipt.JobResult = "24 в ФП истекли";
                        return false;
                    }
                    // Refreshes the status properties (session flag, serial number, paper sensors,
                    // modes) that the lines below read.
                    Driver.GetECRStatus();
                    var isSession = Driver.IsFMSessionOpen;
                    // The serial number is copied to the receipt even when the check fails later
                    // on.
                    receipt.SerialNumber = Driver.SerialNumber;
                    var ribbonIsPresent = true;
                    // Ribbon presence is checked only when ShtrihConfig.CheckReceiptRibbon is set;
                    // otherwise the ribbon is taken as present.
                    if (ShtrihConfig.CheckReceiptRibbon)
                    {
                        ribbonIsPresent = Driver.ReceiptRibbonIsPresent;
                    }

                    var opticalSensor = Driver.ReceiptRibbonOpticalSensor;
                    // ResultCode is read after the sensor properties, so any failure along the way
                    // ends up on this one check.
                    if (Driver.ResultCode == 0)
                    {
                        result = true;
                    }
                    else
                    {
                        // The failure text combines the code, its description and the current mode
                        // description.
                        receipt.JobResult = $"Код: {Driver.ResultCode} Описание: {Driver.ResultCodeDescription}   {Driver.ECRModeDescription}";
                        if (fLogInfo) Log.Information("Результат: FALSE  {JobResult}", receipt.JobResult);
                        return false;
                    }

                    var mode = Driver.ECRAdvancedMode;
                    var description = Driver.ECRAdvancedModeDescription;
                    var fm24IsOver = Driver.IsFM24HoursOver;
                    // Ready means tape present, tape under the optical sensor and advanced mode 0.
                    // Fiscal operations must also pass CheckReceipt; any other operation code is
                    // ready at this point.
                    if (ribbonIsPresent && opticalSensor && mode == 0)
                        result = receipt.OperationCode != FpCmdCode.fpcsFiscal || CheckReceipt(ref receipt);
                    else
                    {
                        // Each failed condition adds its own line, so several reasons can appear
                        // in one message.
                        var s = new StringBuilder();
                        s.AppendLine("ФР не готов к работе!");
                        if (!ribbonIsPresent) s.AppendLine("Нет рулона чековой ленты.");
                        if (!opticalSensor) s.AppendLine("Чековой ленты нет под оптическим датчиком.");
                        if (mode != 0) s.AppendLine(description);
                        receipt.JobResult = s.ToString();
                        result = false;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception message is kept in JobResult so the caller can see the cause.
                receipt.JobResult = $"Возникла исключительная ситуация при проверке готовности ФР. Описание: {e.Message}";
                Log.Error(e, "Ошибка при проверке готовности ФР.");
            }

            // fLogInfo only decides whether the outcome is written to the information log; it does
            // not change the result.
            if (fLogInfo) Log.Information("Результат: {res}  {JobResult}", result, receipt.JobResult);
            return result;
        }

        public override bool IsBusy(ref Receipt receipt)
        {
            // Busy is defined as the inverse of CheckReceipt, so any failure in that check counts
            // as busy.
            return !CheckReceipt(ref receipt); // Если не готов, то ФР занят!!
        }
        
        public override string GetConnectedRNM()
        {
            // Returns the stored ModelRNM value without sending any command to the device.
            return ModelRNM;
        }

        /// <summary>
        /// Внесение денежной суммы
        /// </summary>
        public override bool CashIn(ref Receipt receipt)
        {
            // The whole receipt is logged before the operation.
            Log.Information("Выполняется операция: Внесение денежной суммы! {NewLine}{@receipt}", Environment.NewLine, receipt);
            var result = false;
            try
            {
                {
                    // проверяем правильность ввода пороля кассира.
                    if (Int32.TryParse(receipt.Nu, out int password))
                    {
                        // Cash operations use the cashier password from receipt.Nu.
                        Driver.Password = password;
                    }
                    else
                    {
                        receipt.JobResult = "Некорректный пароль кассира!";
                        Log.Error("Некорректный пароль кассира!");
                        return false;
                    }
                    // Summ1 carries the amount for the CashIncome command; the receipt's TotalSum
                    // is used as the amount.
                    Driver.Summ1 = receipt.TotalSum;
                    Driver.CashIncome();
                    if (Driver.ResultCode == 0)
                    {
                        result = true;
                    }
                    else
                    {
                        // On a device error JobResult receives the driver's description and no
                        // success message follows.
                        receipt.JobResult = Driver.ResultCodeDescription;
                    }

                }
            }
            catch (Exception e)
            {
                receipt.JobResult = "Возникла исключительная ситуация при внесении денежной суммы.";
                Log.Error(e, "Ошибка при внесении денежной суммы!");
            }

            if (result)
            {
                const string ss = "Операция выполнена успешно!";
                receipt.JobResult = ss;
                StatusInfo(ss);
            }

            return result;
        }

        /// <summary>
        /// Выплата денег
        /// </summary>
        public override bool CashOut(ref Receipt receipt)
        {
            // Mirrors CashIn, but issues CashOutcome.
            Log.Information("Выполняется операция: Выплата денежной суммы!");
            var result = false;
            try
            {
                {
                    // проверяем правильность ввода пароля кассира.
                    if (int.TryParse(receipt.Nu, out int password))
                    {
                        Driver.Password = password;
                    }
                    else
                    {
                        receipt.JobResult = "Некорректный пароль кассира!";
                        // The receipt is logged together with the password error.
                        Log.Error("Некорректный пароль кассира! {@receipt}", receipt);
                        return false;
                    }
                    // The receipt's TotalSum is the amount paid out through Summ1.
                    Driver.Summ1 = receipt.TotalSum;
                    Driver.CashOutcome();
                    if (Driver.ResultCode == 0)
                    {
                        result = true;
                    }
                    else
                    {
                        receipt.JobResult = Driver.ResultCodeDescription;
                    }
                }
            }
            catch (Exception e)
            {
                receipt.JobResult = "Возникла исключительная ситуация при выплате денежной суммы.";
                Log.Error(e, "Ошибка при выплате денежной суммы!");
            }

            if (result)
            {
                const string ss = "Операция выполнена успешно!";
                receipt.JobResult = ss;
                StatusInfo(ss);
            }

            return result;
        }

        /// <summary>
        /// Открыть смену ФН
        /// </summary>
        public override bool ShiftOpen(ref Receipt receipt)
        {
            // Opening a shift is a sequence: set the clock, begin the open command, send the
            // optional cashier tags, then complete it with FNOpenSession.
            Log.Information("Выполняется операция: Открыть смену ФН!");
            var result = false;
            try
            {
                {
                    // The password here is fixed in code and does not come from the receipt.
                    Driver.Password = 30; //Установка пароля системного администратора.
                    // The device clock is set to this computer's local time just before the shift
                    // opens.
                    Driver.Time = DateTime.Now;
                    // A clock failure is only warned about; opening the shift goes on.
                    if (Driver.SetTime() != 0)
                    {
                        string ss = "Не удалось установить текущее время на ККТ. Причина: " + Driver.ResultCodeDescription;
                        Log.Warning(ss);
                        StatusInfo(ss);
                    }
                    else
                    {
                        string ss = "Текущее время успешно установлено на ККТ!";
                        Log.Debug(ss);
                        StatusInfo(ss);
                    }

                    //2. Начало формирования команды открытия смены
                    if (Driver.FNBeginOpenSession() != 0)
                    {
                        // A failure to begin the open command is only shown through StatusInfo;
                        // the sequence still goes on and FNOpenSession decides the result.
                        var ss2 = Driver.ResultCodeDescription;
                        StatusInfo(ss2);
                    }

                    // The null-conditional test is false for both a null and an empty INN, so the
                    // tag is then skipped.
                    if (receipt.CashierINN?.Length > 0)
                    {
                        // 3. ИНН кассира
                        Driver.TagNumber = 1203; // Тэг ИНН кассира
                        Driver.TagType = (int)FFDTagType.String; // Тип: строка
                        Driver.TagValueStr = receipt.CashierINN;
                        // A tag error is reported but does not stop the shift from opening.
                        if (Driver.FNSendTag() != 0)
                        {
                            // если ошибка
                            var ss2 = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", ss2);
                            StatusInfo(ss2);
                        }
                        else Log.Debug("ИНН кассира " + receipt.CashierINN.Substring(0, 4) + "-XXXXX успешно присвоен!");
                    }

                    // The cashier name tag follows the same rules as the INN tag: skipped when
                    // null or empty, errors reported but not fatal.
                    if (receipt.CashierFio?.Length > 0)
                    {
                        // 4. ФИО кассира
                        Driver.TagNumber = 1021; // Тэг ФИО кассира
                        Driver.TagType = (int)FFDTagType.String; // Тип: строка
                        Driver.TagValueStr = receipt.CashierFio;
                        if (Driver.FNSendTag() != 0)
                        {
                            // если ошибка
                            var ss2 = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", ss2);
                            StatusInfo(ss2);
                        }
                        else Log.Debug("ФИО кассира " + receipt.CashierFio + " успешно присвоено!");
                    }

                    //5. Окончание формирования команды открытия смены
                    Driver.FNOpenSession(); // открываем смену в ФН
                    // Only this final ResultCode decides success; earlier errors in the sequence
                    // show up here only if the device rejects the final command.
                    if (Driver.ResultCode == 0)
                    {
                        receipt.JobResult = "Открытие смены успешно выполнено.";
                        result = true;
                    }
                    else
                    {
                        receipt.JobResult = Driver.ResultCodeDescription;
                    }
                }
            }
            catch (Exception e)
            {
                receipt.JobResult = "Возникла исключительная ситуация при открытии смены ФН.";
                Log.Error(e, "<HId = {HotelId} Ошибка при открытии смены ФН!", receipt.HotelId);
            }
            // Logs the outcome before JobResult is replaced with the generic success message
            // below.
            Log.Information("<HId = {HotelId}>  Результат {res}.  {JobResult}", receipt.HotelId, result, receipt.JobResult);

            // On success the specific message set above is replaced with the generic one.
            if (result)
            {
                const string ss = "Операция выполнена успешно!";
                receipt.JobResult = ss;
                StatusInfo(ss);
            }

            return result;
        }
        /// <summary>
        /// Закрыть смену
        /// </summary>
        public override bool ShiftClose(ref Receipt receipt)
        {
            // Closing follows the same begin, tags, complete sequence as ShiftOpen, but without
            // setting the clock.
            Log.Information("Выполняется операция: Закрыть смену ФН!");
            var result = false;
            try
            {
                {
                    // The same fixed password as in ShiftOpen, not one taken from the receipt.
                    Driver.Password = 30; // Установка пароля системного администратора.
                    // 1. Начало формирования команды закрытия смены
                    if (Driver.FNBeginCloseSession() != 0)
                    {
                        // A failure to begin the close command is only shown to the operator;
                        // FNCloseSession still runs.
                        var ss1 = Driver.ResultCodeDescription;
                        StatusInfo(ss1);
                    }
                    
                    // The INN tag is sent only when the field is non-empty; its errors do not stop
                    // the close.
                    if (receipt.CashierINN?.Length > 0)
                    {
                        // 2. ИНН кассира
                        Driver.TagNumber = 1203; // Тэг ИНН кассира
                        Driver.TagType = (int)FFDTagType.String; // Тип: строка
                        Driver.TagValueStr = receipt.CashierINN;
                        if (Driver.FNSendTag() != 0)
                        {
                            // если ошибка
                            string ss1 = Driver.ResultCodeDescription;
                            StatusInfo(ss1);
                        }
                    }
                    
                    // The cashier name tag follows the same rules as the INN tag above.
                    if (receipt.CashierFio?.Length > 0)
                    {
                        // 3. ФИО кассира
                        Driver.TagNumber = 1021; // Тэг ФИО кассира
                        Driver.TagType = (int)FFDTagType.String; // Тип: строка
                        Driver.TagValueStr = receipt.CashierFio;
                        if (Driver.FNSendTag() != 0)
                        {
                            // если ошибка
                            var ss1 = Driver.ResultCodeDescription;
                            StatusInfo(ss1);
                        }
                    }

                    // 4. Окончание формирования команды закрытия смены
                    Driver.FNCloseSession(); // закрываем смену
                    // The final command's ResultCode alone decides the result.
                    if (Driver.ResultCode == 0)
                    {
                        receipt.JobResult = "Смена успешно закрыта.";
                        result = true;
                    }
                    else
                    {
                        // The driver's failure text is logged and shown to the operator.
                        receipt.JobResult = Driver.ResultCodeDescription;
                        Log.Error("{JobResult}", receipt.JobResult);
                        StatusInfo(receipt.JobResult);
                    }

                }
            }
            catch (Exception e)
            {
                receipt.JobResult = "Возникла исключительная ситуация при закрытии смены ФН.";
                Log.Error(e, "Ошибка при закрытии смены ФН!");
            }

            if (result)
            {
                const string ss = "Операция выполнена успешно!";
                receipt.JobResult = ss;
                StatusInfo(ss);
            }

            return result;
        }
        /// <summary>
        /// Чтение реквизита
        /// </summary>
        public override bool ReadAttribute(ref Receipt receipt)
        {
            // receipt.ResultCode is used here as input, the tag number to look up, and not as a
            // result.
            Log.Information("Выполняется операция: Чтение тега №: {Attr}", receipt.ResultCode);
            var result = false;
            try
            {
                {
                    // No password is set here; the call uses whatever password Driver already
                    // holds.
                    Driver.TagNumber = receipt.ResultCode; // Код тега (см. спецификацию ФН)
                    // Fills TagType, TagValueLength and TagDescription for the tag number.
                    Driver.FNGetTagDescription();
                    // The tag type decides which value property is read in the switch below.
                    var tagType = (TTagType)Driver.TagType;
                    var bytes = Driver.TagValueLength;
                    switch (tagType)
                    {
                        case TTagType.ttByte:
                                var bArray = Driver.TagValueBin;
                            break;
                        case TTagType.ttString:
                                var tagValueStr = Driver.TagValueStr;
                            break;
                    }
                    // Success is judged by ResultCode after all the property reads.
                    if (Driver.ResultCode == 0)
                    {
                        // On success JobResult carries the tag number and its description.
                        receipt.JobResult = $"Реквизит: {receipt.ResultCode} Описание: {Driver.TagDescription}";
                        result = true;
                    }
                    else
                    {
                        receipt.JobResult = Driver.ResultCodeDescription;
                        Log.Error("{JobResult}", receipt.JobResult);
                        Log.Error("Чтение тега. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", Driver.ResultCode, Driver.ResultCodeDescription, receipt);
                        StatusInfo(receipt.JobResult);
                    }

                }
            }
            catch (Exception e)
            {
                // The exception path sets a fixed message and shows it to the operator.
                const string ss = "Возникла исключительная ситуация при чтении реквизита.";
                receipt.JobResult = ss;
                StatusInfo(ss);
                Log.Error(e, "Сбой при чтении реквизита");
            }

            return result;
        }

        public bool ReadTlvStructure(ref Receipt receipt)
        {
            // receipt.ResultCode is used as input here: the number of the fiscal document whose
            // TLV data is read.
            Log.Information("Выполняется операция: Чтение тега TLV Фискальный документ №: {Attr}", receipt.ResultCode);
            var result = false;
            try
            {
                {
                    // The password is fixed in code, as in the shift commands.
                    Driver.Password = 30; // Установка пароля системного администратора.
                    Driver.DocumentNumber = receipt.ResultCode;
                    // Two steps: the request prepares the document and reports its type and
                    // length, then the read fetches the bytes.
                    Driver.FNRequestFiscalDocumentTLV();
                    if (Driver.ResultCode == 0)
                    {
                        var docType = Driver.DocumentType;
                        var length = Driver.DataLength;
                        // Runs only when the request succeeded.
                        Driver.FNReadFiscalDocumentTLV();
                        var tlv = Driver.TLVData;
                        // The bytes become a hex string without separators; for example bytes 0A
                        // 1B give "0A1B". A failed read puts the driver's description there
                        // instead.
                        receipt.JobResult = Driver.ResultCode == 0 ? BitConverter.ToString(tlv).Replace("-", "") : Driver.ResultCodeDescription;
                    }
                    else
                    {
                        receipt.JobResult = Driver.ResultCodeDescription;
                        Log.Error("{JobResult}", receipt.JobResult);
                        Log.Error("Чтение тега. Код ошибки: [{ResultCode}] Описание: {ResultDescription}  receipt: {@receipt}", Driver.ResultCode, Driver.ResultCodeDescription, receipt);
                        StatusInfo(receipt.JobResult);
                    }
                }
                // The result is true only when the request and the read succeeded.
                result = Driver.ResultCode == 0;
            }
            catch (Exception e)
            {
                const string ss = "Возникла исключительная ситуация при чтении TLV.";
                receipt.JobResult = ss;
                StatusInfo(ss);
                Log.Error(e, "Сбой при чтении TLV");
            }

            return result;
        }
        
        public override bool MarkingCodePreValidate(ref Receipt r)
        {
            // Checks only the first item's marking code; other items are ignored.
            var result = false;
            try
            {
                // Filled by ValidateMarkingCode with the text placed in JobResult.
                var desc = "";
                // FirstOrDefault returns null on an empty list, and reading MarkingCodeType then
                // throws. The catch below returns false with the reason in JobResult.
                var type = (MarkingCodeType)r.Items.FirstOrDefault().MarkingCodeType;
                // Only the listed product types go on to validation; any other type returns false
                // with an explanation.
                switch (type)
                {
                    // These cases fall through to a single break, so all listed types are handled
                    // the same way.
                    case MarkingCodeType.Water:
                    
                    case MarkingCodeType.Milk:
                    
                    case MarkingCodeType.Beer:
                    
                    case MarkingCodeType.Liquid:
                    
                    case MarkingCodeType.Medicine:
                    
                    case MarkingCodeType.Perfumery:
                        
                    case MarkingCodeType.Shoes:
                    
                    case MarkingCodeType.Tires:
                        break;
                    // Unlisted types return false here without any call to ValidateMarkingCode.
                    default:
                        r.JobResult = "Проверка кода маркировки реализована только для воды, молочной продукции, пива, " +
                                          "газированных безалкогольных напитков, обувь, текстиль, духи и туалетная вода, " +
                                          "косметика и бытовая химия!";
                        return false;
                }

                // A ready hex form of the code is preferred; the plain text code is converted only
                // when the hex form is missing.
                var hexString = r.Items.FirstOrDefault().MarkingCodeHex;
                // The conversion runs only when the hex form is empty and the text code is
                // present.
                if (string.IsNullOrEmpty(hexString) && !string.IsNullOrEmpty(r.Items.FirstOrDefault().MarkingCode))
                {
                    // Inserts group separators into the text code according to the product type;
                    // flag reports whether the format was accepted.
                    var mc = IFiscalPrinter.SetGSInMarkingCode(r.Items.FirstOrDefault().MarkingCode, type, out var flag);
                    if (!flag)
                    {
                        r.JobResult = "Ошибочный формат кода маркировки!";
                        return false;
                    }
                    // The prepared code is sent to validation as a hex string of its ASCII bytes.
                    hexString = PMSTool.ASCIIStringToHexString(mc);
                }
                // The validation result code goes into r.ResultCode and the explanation into
                // JobResult.
                r.ResultCode = ValidateMarkingCode(hexString, ref desc, false);
                r.JobResult = desc;
                // true means the check ran to the end, not that the code passed; the verdict is in
                // ResultCode and JobResult.
                result = true; // true
            }
            catch (Exception e)
            {
                r.JobResult = "Сбой при предварительной проверке КМ! " + e.Message;
                Log.Error(e, "Сбой при предварительной проверке КМ!");
            }
            return result;
        }

        /// <summary>
        /// Печать чека
        /// </summary>
        public override bool PrintReceipt(ref Receipt receipt)
        {
            // Assigned in every path: by the readiness check, by the switch, or in the catch.
            bool result;
            try
            {
                // Fiscal documents first pass IsReady, which for this operation code also runs
                // CheckReceipt; a failure returns with the reason already in JobResult.
                if (receipt.OperationCode == FpCmdCode.fpcsFiscal)
                {
                    result = IsReady(ref receipt, false);
                    if (!result)
                    {
                        return false;
                    }
                }
                // Each case announces the command through StatusInfo and then passes the same
                // receipt to its handler.
                switch (receipt.OperationCode)
                {
                    case FpCmdCode.fpcsShiftOpen: // Открыть смену   
                        StatusInfo("Получена команда: Открыть смену!");
                        result = ShiftOpen(ref receipt);
                        break;
                    case FpCmdCode.fpcsShiftClose: // Закрыть смену  
                        StatusInfo("Получена команда: Закрыть смену!");
                        result = ShiftClose(ref receipt);
                        break;
                    case FpCmdCode.fpcsXReport: // Печать X-отчета   
                        StatusInfo("Получена команда: Печать X-отчета!");
                        result = PrintXReport(ref receipt);
                        break;
                    case FpCmdCode.fpcsZReport: // Печать Z-отчета  
                        StatusInfo("Получена команда: Печать Z-отчета!");
                        result = PrintZReport(ref receipt);
                        break;
                    case FpCmdCode.fpcsCurrentStateReport: // Печать отчета о текущем состоянии расчётов
                        StatusInfo("Получена команда: Печать отчета о текущем состоянии расчётов!");
                        result = PrintCurrentStateReport(ref receipt);
                        break;
                    case FpCmdCode.fpcsCashIn: // Внесения   
                        StatusInfo("Получена команда: Внесения!");
                        result = CashIn(ref receipt);
                        break;
                    case FpCmdCode.fpcsCashOut: // Выемки  
                        StatusInfo("Получена команда: Выемки!");
                        result = CashOut(ref receipt);
                        break;
                    case FpCmdCode.fpcsDrawerOpen: // Открыть денежный ящик
                        StatusInfo("Получена команда: Открыть денежный ящик!");
                        result = OpenDrawer(ref receipt);
                        break;
                    case FpCmdCode.fpcsFrProperty: // Отобразить свойства драйвера.
                        StatusInfo("Получена команда: Отобразить свойства драйвера!");
                        result = ShowProperties(ref receipt);
                        break;
                    case FpCmdCode.fpcsFiscal: // Печать Фискального документа  
                        StatusInfo("Получена команда: Печать Фискального документа!");
                        result = PrintFiscalDoc(ref receipt);
                        break;
                    case FpCmdCode.fpcsOfdStatus: // Диагностика ОФД
                        StatusInfo("Диагностика соединения с ОФД!");
                        result = PrintOfdStatus(ref receipt);
                        break;
                    case FpCmdCode.fpscAuthCheck: // Печать чека авторизации
                        StatusInfo("Получена команда: Печать чека авторизации!");
                        result = PrintAuthCheck_X(ref receipt);
                        break;
                    case FpCmdCode.fpcsNonFiscalDocument: //Печать нефискального документа.
                        StatusInfo("Получена команда: Печать нефискального документа");
                        result = PrintNonFiscalDocument(ref receipt);
                        break;
                    // A status query runs CheckReceipt alone, without the paper and mode checks
                    // from IsReady.
                    case FpCmdCode.fpcsShiftStateQuery: // Проверить готовность к печати чека и состояние смены
                        StatusInfo(FpCmdCode.FpCmdCodeDescription(receipt.OperationCode));
                        result = CheckReceipt(ref receipt);
                        break;
                    case FpCmdCode.fpcsCorrectionCheck:  // Чек коррекции или Чек коррекции на предоплату
                        StatusInfo("Получена команда: Печать чека коррекции!");
                        result = CorrectionCheck(ref receipt);
                        break;
                    case FpCmdCode.fpcsContinuePrint: // Продолжить печать
                        StatusInfo("Получена команда: Продолжить печать!");
                        result = ContinuePrint(ref receipt);
                        break;
                    case FpCmdCode.fpcsAdminCancelCheck: // Отменить печать чека систем админом
                        StatusInfo("Получена команда: Отмена печати чека сист. адм!");
                        result = AdminCancelCheck(ref receipt);
                        break;
                    // An unknown operation code returns false and reports the code in JobResult.
                    default:
                        receipt.JobResult = $"Получен необрабатываемый код команды: {receipt.OperationCode}";
                        Log.Information("{JobResult}", receipt.JobResult);
                        StatusInfo(receipt.JobResult);
                        result = false;
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception from a handler, including one from the refund split, ends here
                // with its message in JobResult.
                receipt.JobResult = "Ошибка при печати чека: " + e.Message;
                Log.Error(e, "Проблемы при печати чека!");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Only the first item decides the payment type and the operation, so all items are
        /// expected to share them.
        /// </summary>
        private bool PrintFiscalDoc(ref Receipt receipt)
        {
            // Stays false for unknown operation codes.
            var result = false;
            // Преобразование типов оплаты к команде ККТ
            receipt.TypeClosePayment = GetPaymentType(receipt.Items[0].AccountType);
            // Код операции для печати чека
            switch (receipt.Items[0].OperationCode) 
            {
                // Код операции -  1: Приход, 2: Возврат прихода.
                case 1:
                // Operation codes 1 and 2 both go to Advance.
                case 2:
                    result = Advance(ref receipt);
                    break;
                // Код операции -  0: Продажа
                case 0: 
                    // Sales are split by tax system only when ShtrihConfig.UseSno is set.
                    result = ShtrihConfig.UseSno ? PaymentSNO(ref receipt) : Payment(ref receipt);
                    break;
                // Код операции -  3: Возврат продажи
                case 3: 
                    // Refunds use the same configuration switch as sales.
                    result = ShtrihConfig.UseSno ? RefundSNO(ref receipt) : Refund(ref receipt);
                    break;
                // Код операции -  4: Коррекция прихода
                case 4: 
                    // Codes 4 and 5 always use PaymentSNO, whatever ShtrihConfig.UseSno says.
                    result = PaymentSNO(ref receipt);
                    break;
                // Код операции -  5: Коррекция продажи.
                case 5: 
                    result = PaymentSNO(ref receipt);
                    break;
                // An unhandled code is shown and logged but leaves JobResult untouched, and false
                // is returned.
                default:
                    StatusInfo($"Получен необрабатываемый код операции {receipt.Items[0].OperationCode}");
                    Log.Information("Получен необрабатываемый код операции {@check}", receipt);
                    break;
            }
            return result;
        }
    }
}
