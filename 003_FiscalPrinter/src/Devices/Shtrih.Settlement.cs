/*
 * Drives a fiscal register through the shared Driver object. Two receipt flows print a payment
 * check, and four short service commands open the properties window, open the cash drawer, cancel
 * a check as administrator and resume printing. Every device call follows one pattern: Driver
 * properties are assigned, the command is invoked, and then ResultCode and ResultCodeDescription
 * are read, so the assignments before each call must stay in place. Both receipt flows validate
 * the receipt, print logo and cliché, open the check, send cashier and payer tags, optionally
 * switch the device to electronic-only sending, register items, set closing sums and close, then
 * copy the fiscal number, sign and time into the receipt. The Receipt travels by ref, and its
 * JobResult carries error or success text back to the caller.
 */
using Serilog;
using System;
using PMSDefinitions;

namespace FiscalPrinter.Devices
{
    public partial class Shtrih
    {
        /// <summary>
        /// Операция диагностика в состоянии Печати Платежа
        /// </summary>
        /// <param name="receipt">Данные о чеке TypeCloseCheck должен определять тип чека</param>
        /// <returns>Результат выполнения операции (true|false)</returns>
        public bool Dbg_FinalSettlement(ref Receipt receipt)
        {
            // Only a failed close or an exception sets result to false; every earlier failure
            // returns false directly. Reaching the end with no device error therefore returns
            // true, even if some items were skipped.
            bool result = true;
            // The @ in the template makes Serilog log the whole receipt structure, not just its
            // ToString text.
            Log.Information("Выполняется операция: Печать Платежа{NewLine} по ФФД 1.05 {@receipt}", Environment.NewLine, receipt);
            Log.Information($"Тип платежа: {receipt.TypeClosePayment}");
            try
            {
                // A receipt rejected by CheckReceipt returns before any command is sent to the
                // device.
                if (!CheckReceipt(ref receipt))
                {
                    return false;
                }

                // Logs JobResult as it stands after CheckReceipt.
                Log.Debug(receipt.JobResult);
                // The checked total is the first item's TotalSumBySno when UseSno is on, otherwise
                // the receipt's TotalSum, so Items must hold at least one entry. Example: UseSno
                // true and Items[0].TotalSumBySno = 1500 gives receiptTotal 1500.0, which passes;
                // 0 or -10 stops the job here.
                double receiptTotal = Convert.ToDouble(ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                // A zero or negative total stops the whole receipt before the logo or cliché is
                // printed or any check is opened.
                if (receiptTotal <= 0)
                {
                    receipt.JobResult = $"Получена общая нулевая либо отрицательная цена {receiptTotal}!";
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", receiptTotal);
                    return false;
                }

                // A LogoHeight of zero or less skips logo printing entirely.
                if (ShtrihConfig.LogoHeight > 0)
                {
                    // Если логотип не рисуется, то значит он не был загружен. Для загрузки надо использовать DrvFR
                    // Во избежание затягивания выполнения операции размером логотипа ограничиваемся 200 строками.
                    if (ShtrihConfig.LogoHeight > 200)
                    {
                        ShtrihConfig.LogoHeight = 200;
                    }
                    // FirstLineNumber and LastLineNumber must be set before Draw, which reads them
                    // to pick the range of image lines.
                    Driver.FirstLineNumber = 1;
                    Driver.LastLineNumber = ShtrihConfig.LogoHeight;
                    Driver.Draw();
                    // A logo failure is only logged; the receipt still goes on to be printed.
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                if (ShtrihConfig.UseCustomCliche)
                {
                    // The custom cliché is printed before the check is opened.
                    PrintCustomCliche(ref receipt);
                }
                // The tax system is taken from the first item only, and it is applied to the whole
                // check at close.
                int sno = receipt.Items[0].TaxSystemNum;
                // SnoDefault replaces the item value when it is NotSet or when the first item's
                // OperationCode is 1 or 2, the same codes the item loop handles as advances.
                // Example: TaxSystemNum 3 with OperationCode 1 gives ShtrihConfig.SnoDefault.
                if (sno == (int)TaxSystems.NotSet || receipt.Items[0].OperationCode == 1 || receipt.Items[0].OperationCode == 2)
                {
                    sno = ShtrihConfig.SnoDefault;
                }

                // ---- Открытие чека продажи --------------------------------------------------------
                Driver.CheckType = 0;
                // CheckType 0 is assigned just before OpenCheck. If opening fails, no CancelCheck
                // is issued because no check is open yet.
                if (Driver.OpenCheck() != 0)
                {
                    // The description is read once, so the log, StatusInfo and JobResult all carry
                    // the same device text.
                    var err_des = Driver.ResultCodeDescription;
                    string info = string.Format("Проблемы при открытии чека продажи (Платеж): [{0}]  {1}", Driver.ResultCode, err_des);
                    Log.Warning("Проблемы при открытии чека продажи (Платеж): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, err_des);
                    StatusInfo(info);
                    receipt.JobResult = err_des;
                    return false;
                }

                // Each tag is sent only when its value is non-null and non-empty. A failed send is
                // logged and shown through StatusInfo, but it never aborts the check. The order is
                // 1203, 1021, 1228, 1227.
                if (receipt.CashierINN?.Length > 0)
                {
                    // TagNumber, TagType and TagValueStr must all be assigned before FNSendTag,
                    // which reads them as one set.
                    Driver.TagNumber = 1203;
                    Driver.TagType = (int)FFDTagType.String; // string
                    Driver.TagValueStr = receipt.CashierINN;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }
                // The cashier name goes out as tag 1021, with the same skip and non-fatal failure
                // rules as the INN above.
                if (receipt.CashierFio?.Length > 0)
                {
                    Driver.TagNumber = 1021;
                    Driver.TagType = (int)FFDTagType.String; // string
                    Driver.TagValueStr = receipt.CashierFio;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }
                // The payer INN goes out as tag 1228; an empty value skips it.
                if (receipt.PayerINN?.Length > 0)
                {
                    Driver.TagNumber = 1228;
                    Driver.TagType = (int)FFDTagType.String; // string
                    Driver.TagValueStr = receipt.PayerINN;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }
                // The payer name goes out as tag 1227; an empty value skips it.
                if (receipt.PayerName?.Length > 0)
                {
                    Driver.TagNumber = 1227;
                    Driver.TagType = (int)FFDTagType.String; // string
                    Driver.TagValueStr = receipt.PayerName;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }

                // A null or empty address skips electronic delivery.
                if (receipt.ConsumerAddress?.Length > 0)     // Назначаем телефон или e-mail гостя
                {
                    // The return code of FNSendCustomerEmail is not checked here. It is picked up
                    // by the ResultCode check after the electronic branch, unless later commands
                    // in that branch have replaced it.
                    Driver.CustomerEmail = receipt.ConsumerAddress;
                    Driver.FNSendCustomerEmail();
                    // Only when IsEReceipt is set does the method switch passwords, write the
                    // device table and resend the tags. Otherwise it goes straight to the
                    // ResultCode check.
                    if (receipt.IsEReceipt)
                    {
                        // The administrator and cashier passwords arrive as strings in Na and Nu.
                        // One that does not parse as an int cancels the open check and aborts the
                        // job.
                        if (int.TryParse(receipt.Na, out int pwd))
                        {
                            // From here on the administrator password from Na is in effect for
                            // every command, including the table write below.
                            Driver.Password = pwd;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль администратора!";
                            Log.Error("Некорректный пароль администратора!");
                            // The check opened above is cancelled before returning, so the device
                            // is not left with an open document.
                            Driver.CancelCheck();
                            return false;
                        }
                        // Table, row, field and value are all assigned before GetFieldStruct and
                        // WriteTable, which use these properties.
                        Driver.TableNumber = 17;        // Таблица 17. Настройка ФС 
                        Driver.RowNumber = 1;           // Строка 1: Глобальные настройки
                        Driver.FieldNumber = 7;         // Отключенный режим работы с ОФД(отправка документов только в электронном виде) 
                        Driver.ValueOfFieldInteger = 1; // тип «Отключен» (передавать документы без квитирования с ОФД)
                        // A failed GetFieldStruct is only logged, and WriteTable is still
                        // attempted.
                        if (Driver.GetFieldStruct() != 0)
                        {
                            Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                        // A failed table write is only logged; the check continues with the
                        // cashier password restored.
                        if (Driver.WriteTable() != 0)
                        {
                            Log.Warning("Проблемы при назнаении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                        // The cashier password must be restored before anything else goes to the
                        // device, because it stays in effect for every later command. If it does
                        // not parse, the method cancels the check after the table write and leaves
                        // the administrator password set.
                        if (int.TryParse(receipt.Nu, out pwd))    // Возвращаем предыдущий пароль оператора, т. к. оставляем его после выполнения. 
                        {
                            // From here on the cashier password from Nu is back in effect for the
                            // rest of the receipt.
                            Driver.Password = pwd;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль кассира!";
                            Log.Error("Некорректный пароль кассира!");
                            Driver.CancelCheck();
                            return false;
                        }
                        // Исключительно для регистрации электронного чека при не квитируемом режиме передачи документов в ОФД
                        // Повторное назначение ИНН для нового закрытого чека
                        if (receipt.CashierINN?.Length > 0)
                        {
                            // The four tags are sent again here with the same skip and non-fatal
                            // failure rules as before the table write.
                            Driver.TagNumber = 1203;
                            Driver.TagType = (int)FFDTagType.String; // string
                            Driver.TagValueStr = receipt.CashierINN;
                            if (Driver.FNSendTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        if (receipt.CashierFio?.Length > 0)
                        {
                            // The cashier name is resent as tag 1021.
                            Driver.TagNumber = 1021;
                            Driver.TagType = (int)FFDTagType.String; // string
                            Driver.TagValueStr = receipt.CashierFio;
                            if (Driver.FNSendTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("");
                                Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        if (receipt.PayerINN?.Length > 0)
                        {
                            // The payer INN is resent as tag 1228.
                            Driver.TagNumber = 1228;
                            Driver.TagType = (int)FFDTagType.String; // string
                            Driver.TagValueStr = receipt.PayerINN;
                            if (Driver.FNSendTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        if (receipt.PayerName?.Length > 0)
                        {
                            // The payer name is resent as tag 1227.
                            Driver.TagNumber = 1227;
                            Driver.TagType = (int)FFDTagType.String; // string
                            Driver.TagValueStr = receipt.PayerName;
                            if (Driver.FNSendTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("");
                                Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                    }
                    // ResultCode here is the code of the last device command. That is the e-mail
                    // send on the plain path, but the last tag send or the table write when
                    // IsEReceipt is set.
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                // Позиция услуги регистрируется в ФР со специальным сочетанием признака предмета расчета (ПРИЗНАК_ПРЕДМЕТА_РАСЧЕТА) и
                //  признака способа расчета (ПРИЗНАК_СПОСОБ_РАСЧЕТА).
                // ‑ Способ расчета: 4 – Полный расчет
                foreach (var item in receipt.Items)
                {
                    // A non-positive price skips only that item, and the check keeps going.
                    // JobResult keeps the skip message even if the close later succeeds, because
                    // the success path does not reset it. If every item is skipped, the close is
                    // still attempted.
                    decimal itemPrice = item.Price;
                    if (itemPrice <= 0)
                    {
                        receipt.JobResult = "Получена нулевая либо отрицательная цена на услугу " + item.Item + "!";
                        Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", itemPrice, item.Item);
                        continue;
                    }

                    // Name, price and quantity are loaded into Driver for FNOperation to read.
                    Driver.StringForPrinting = item.Item;
                    Driver.Price = itemPrice;
                    Driver.Quantity = item.Quantity;
                    // Items with OperationCode 1 or 2 get ShtrihConfig.VatDefault as their tax.
                    // All others get their tax from SetTax using NDSPrint.
                    if (item.OperationCode == 1 || item.OperationCode == 2)
                    {
                        Log.Information("Назначаем позицию налога №: {TaxTypeNumber} для Аванса", ShtrihConfig.VatDefault);
                        Driver.Tax1 = ShtrihConfig.VatDefault;
                    }
                    else
                    {
                        SetTax(item.NDSPrint, false, false);    // => Driver.Tax1
                    }

                    Driver.PaymentTypeSign = 4;               // Признак способа расчета: Полный расчет
                    // The name-to-id mapping runs only when PaymentObjectId is still 0 and
                    // PaymentObject is non-empty. The result is written back into the item, so it
                    // stays in the caller's receipt. A null or empty PaymentObject leaves the id
                    // at 0.
                    if (item.PaymentObjectId == 0)
                    {
                        if (item.PaymentObject?.Length > 0)
                        {
                            // C# string switches compare case-sensitively, so "Service" does not
                            // match "service" and falls to default. Example: "service" sets
                            // PaymentObjectId to 4.
                            switch (item.PaymentObject)
                            {     // Признак предмета расчета (тег 1212) сопоставление
                                case "commodity":           // Товар                                                                    1
                                    item.PaymentObjectId = 1;
                                    break;
                                case "excise":              // Подакцизный товар                                                        2
                                    item.PaymentObjectId = 2;
                                    break;
                                case "job":                 // Работа                                                                   3
                                    item.PaymentObjectId = 3;
                                    break;
                                case "service":             // Услуга                                                                   4
                                    item.PaymentObjectId = 4;
                                    break;
                                case "gamblingBet":         // Ставка в азартной игре                                                   5
                                    item.PaymentObjectId = 5;
                                    break;
                                case "gamblingPrize":       // Выигрыш в азартной игре                                                  6
                                    item.PaymentObjectId = 6;
                                    break;
                                case "lottery":             // Лотерейный билет                                                         7
                                    item.PaymentObjectId = 7;
                                    break;
                                case "lotteryPrize":        // Выигрыш в лотерею                                                        8
                                    item.PaymentObjectId = 8;
                                    break;
                                case "intellectualActivity":// Предоставление результатов интеллектуальной деятельности               9
                                    item.PaymentObjectId = 9;
                                    break;
                                case "payment":             // Платеж                                                                   10
                                    item.PaymentObjectId = 10;
                                    break;
                                case "agentCommission":     // Агентское вознаграждение                                                 11
                                    item.PaymentObjectId = 11;
                                    break;
                                case "composite":           // Несколько Предметов расчетов                                             12
                                    item.PaymentObjectId = 12;
                                    break;
                                case "another":             // Другое                                                                  13
                                    item.PaymentObjectId = 13;
                                    break;
                                // An unknown name keeps PaymentObjectId at 0. The debug line below
                                // still logs that 0.
                                default:
                                    Log.Warning("Получен необрабатываемый код предмета расчета (тег 1212): " + item.PaymentObject);
                                    break;
                            }
                            Log.Debug("Назначен Id = {Id} для Предмета расчета: {Pm}", item.PaymentObjectId, item.PaymentObject);
                        }
                    }
                    // The id passed to the device can be 0 when no mapping was made.
                    Driver.PaymentItemSign = item.PaymentObjectId;
                    // A failed item registration is logged and written to JobResult, and the open
                    // check is cancelled.
                    if (Driver.FNOperation() != 0) // Integer; Определяет тип способа расчёта позиции: начисление или выплата средств
                    {
                        // The description is read before CancelCheck, so the text that is reported
                        // is the one from FNOperation.
                        var err_des = Driver.ResultCodeDescription;
                        string info = string.Format("Проблемы при регистрации услуги: [{0}]  {1}", Driver.ResultCode, err_des);
                        Log.Warning("Проблемы при регистрации услуги: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, err_des);
                        StatusInfo(info);
                        receipt.JobResult = err_des;
                        Driver.CancelCheck();
                        return false;
                    }
                    // --------- Закрытие чека ----------------------------
                    Driver.Summ1 = 0.0M;   // наличными
                    // All sixteen payment sums are cleared on each pass, so no amount from an
                    // earlier call stays on the device properties.
                    Driver.Summ2 = 0.0M;   // типом оплаты 2
                    Driver.Summ3 = 0.0M;   // типом оплаты 3
                    Driver.Summ4 = 0.0M;   // типом оплаты 4
                    Driver.Summ5 = 0.0M;   // типом оплаты 5
                    Driver.Summ6 = 0.0M;   // типом оплаты 6
                    Driver.Summ7 = 0.0M;   // типом оплаты 7
                    Driver.Summ8 = 0.0M;   // типом оплаты 8
                    Driver.Summ9 = 0.0M;   // типом оплаты 9
                    Driver.Summ10 = 0.0M;   // типом оплаты 10
                    Driver.Summ11 = 0.0M;   // типом оплаты 11
                    Driver.Summ12 = 0.0M;   // типом оплаты 12
                    Driver.Summ13 = 0.0M;   // типом оплаты 13
                    Driver.Summ14 = 0.0M;   // типом оплаты 14
                    Driver.Summ15 = 0.0M;   // типом оплаты 15
                    Driver.Summ16 = 0.0M;   // типом оплаты 16
                    // The receipt total, not this item's price, is placed in Summ14, whatever
                    // TypeClosePayment says. Because this runs inside the loop, each pass writes
                    // the same values, and the last pass's values are used at close. Example:
                    // total 1500 gives Summ14 = 1500 and every other sum 0.
                    var paymentSum = ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum;
                    Driver.Summ14 = paymentSum;
                    // RoundingSumm and the six tax values are reset to zero before close.
                    Driver.RoundingSumm = 0; // Вероятность устанавливать сдачу в 0 
                    Driver.TaxValue1 = 0.0M;
                    Driver.TaxValue2 = 0.0M;
                    Driver.TaxValue3 = 0.0M;
                    Driver.TaxValue4 = 0.0M;
                    Driver.TaxValue5 = 0.0M;
                    Driver.TaxValue6 = 0.0M;
                    // The tax system chosen before the check was opened is converted by
                    // GetShtrihSno into the device's TaxType.
                    Driver.TaxType = GetShtrihSno(sno);
                    // Cleared so the item name set earlier in the pass does not remain in
                    // StringForPrinting.
                    Driver.StringForPrinting = "";
                }

                // Guest details are printed after all items and before the close, while the check
                // is still open.
                if (ShtrihConfig.PrintGuestInfoOnCheck)
                {
                    PrintGuestInfoOnCheck(ref receipt);
                }
                if (ShtrihConfig.PrintGuestPeriodsInfoOnCheck)
                {
                    PrintGuestPeriodsInfoOnCheck(ref receipt);
                }

                // FNCloseCheckEx uses the sums, rounding, tax values and TaxType set in the loop.
                // On failure no CancelCheck is sent; the method falls through and returns false.
                if (Driver.FNCloseCheckEx() != 0)
                {
                    var err_des = Driver.ResultCodeDescription;
                    string info = string.Format("Ошибка при закрытии чека платежа: [{0}]  {1}", Driver.ResultCode, err_des);
                    Log.Warning("Ошибка при закрытии чека платежа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, err_des);
                    StatusInfo(info);
                    receipt.JobResult = err_des;
                    result = false;
                }
                else
                {
                    // The document time comes from the host clock at the moment of a successful
                    // close, formatted with documentDateTimeFormat; it is not read from the
                    // device.
                    string docDT = DateTime.Now.ToString(documentDateTimeFormat);
                    Log.Debug("Номер ФПД: {Fp} ФД: {Fd} Дата: {DT}", Driver.FiscalSignAsString, Driver.DocumentNumber, docDT);
                    // Если передача был ФЛ, то НомерЧека ФН можно не присылать
                    receipt.FiscalDocNumber = Driver.DocumentNumber;
                    // The document number, fiscal sign and time reach the caller through the ref
                    // receipt.
                    receipt.DocumentFiscalSign = Driver.FiscalSignAsString;
                    receipt.DocumentDateTime = docDT;
                }
            }
            catch (Exception exc)
            {
                // Any exception, including one raised before the check was opened, ends here.
                // JobResult gets a fixed prefix plus exc.Message, and CancelCheck is called.
                receipt.JobResult = "Ошибка при обработке чека Платежа! " + exc.Message;
                Log.Error(exc, "Ошибка при обработке чека Платежа! {@receipt}", receipt);
                Driver.CancelCheck();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Операция диагностика в состоянии Печати Платежа (Авансовый платеж)
        /// </summary>
        /// <param name="receipt">Данные о чеке TypeCloseCheck должен определять тип чека</param>
        /// <returns>Результат выполнения операции (true|false)</returns>
        public bool Dbg_FullPrepayment(ref Receipt receipt)
        {
            // Follows the same sequence as Dbg_FinalSettlement. Items are registered as full
            // prepayment with the advance-payment item sign, and the total goes into the payment
            // sum selected by TypeClosePayment.
            bool result = true;
            Log.Information("Выполняется операция: Печать Платежа{NewLine} по ФФД 1.05 {@receipt}", Environment.NewLine, receipt);
            Log.Information($"Тип платежа: {receipt.TypeClosePayment}");
            try
            {
                if (!CheckReceipt(ref receipt))
                {
                    return false;
                }

                Log.Debug(receipt.JobResult);
                // Items[0] is read here as well, so the receipt needs at least one item. A
                // non-positive total stops the job before printing.
                double receiptTotal = Convert.ToDouble(ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                if (receiptTotal <= 0)
                {
                    receipt.JobResult = $"Получена общая нулевая либо отрицательная цена {receiptTotal}!";
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", receiptTotal);
                    return false;
                }

                if (ShtrihConfig.LogoHeight > 0)
                {
                    // Если логотип не рисуется, то значит он не был загружен. Для загрузки надо использовать DrvFR
                    // Во избежание затягивания выполнения операции размером логотипа ограничиваемся 200 строками.
                    if (ShtrihConfig.LogoHeight > 200)
                    {
                        // The clamp to 200 changes the shared config, as in the final settlement
                        // flow.
                        ShtrihConfig.LogoHeight = 200;
                    }
                    Driver.FirstLineNumber = 1;
                    Driver.LastLineNumber = ShtrihConfig.LogoHeight;
                    Driver.Draw();
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                if (ShtrihConfig.UseCustomCliche)
                {
                    // The cliché is printed before the check opens.
                    PrintCustomCliche(ref receipt);
                }
                int sno = receipt.Items[0].TaxSystemNum;
                // OperationCode 1 or 2 on the first item, or an unset tax system, switches to
                // ShtrihConfig.SnoDefault.
                if (sno == (int)TaxSystems.NotSet || receipt.Items[0].OperationCode == 1 || receipt.Items[0].OperationCode == 2)
                {
                    sno = ShtrihConfig.SnoDefault;
                }
                // ---- Открытие чека продажи --------------------------------------------------------
                Driver.CheckType = 0;
                // If opening fails, the method returns without cancelling because nothing is open.
                if (Driver.OpenCheck() != 0)
                {
                    var err_des = Driver.ResultCodeDescription;
                    string info = string.Format("Проблемы при открытии чека продажи (Платеж): [{0}]  {1}", Driver.ResultCode, err_des);
                    Log.Warning("Проблемы при открытии чека продажи (Платеж): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, err_des);
                    StatusInfo(info);
                    receipt.JobResult = err_des;
                    return false;
                }

                // The cashier and payer tags 1203, 1021, 1228 and 1227 are sent only when
                // non-empty. Failures are logged and do not stop the check.
                if (receipt.CashierINN?.Length > 0)
                {
                    Driver.TagNumber = 1203;
                    Driver.TagType = (int)FFDTagType.String; // string
                    Driver.TagValueStr = receipt.CashierINN;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }
                if (receipt.CashierFio?.Length > 0)
                {
                    Driver.TagNumber = 1021;
                    Driver.TagType = (int)FFDTagType.String; // string
                    Driver.TagValueStr = receipt.CashierFio;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }
                if (receipt.PayerINN?.Length > 0)
                {
                    Driver.TagNumber = 1228;
                    Driver.TagType = (int)FFDTagType.String; // string
                    Driver.TagValueStr = receipt.PayerINN;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }
                if (receipt.PayerName?.Length > 0)
                {
                    Driver.TagNumber = 1227;
                    Driver.TagType = (int)FFDTagType.String; // string
                    Driver.TagValueStr = receipt.PayerName;
                    if (Driver.FNSendTag() != 0)
                    {
                        string info = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", info);
                        StatusInfo(info);
                    }
                }

                // A null or empty address skips electronic delivery, as in the final settlement.
                if (receipt.ConsumerAddress?.Length > 0)     // Назначаем телефон или e-mail гостя
                {
                    // The customer address is sent first, and its result is checked only after the
                    // electronic branch.
                    Driver.CustomerEmail = receipt.ConsumerAddress;
                    Driver.FNSendCustomerEmail();
                    if (receipt.IsEReceipt)
                    {
                        // A Na value that does not parse cancels the open check and ends the job
                        // before any table write.
                        if (int.TryParse(receipt.Na, out int pwd))
                        {
                            Driver.Password = pwd;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль администратора!";
                            Log.Error("Некорректный пароль администратора!");
                            Driver.CancelCheck();
                            return false;
                        }
                        Driver.TableNumber = 17;        // Таблица 17. Настройка ФС 
                        Driver.RowNumber = 1;           // Строка 1: Глобальные настройки
                        Driver.FieldNumber = 7;         // Отключенный режим работы с ОФД(отправка документов только в электронном виде) 
                        Driver.ValueOfFieldInteger = 1; // тип «Отключен» (передавать документы без квитирования с ОФД)
                        // Table 17, row 1, field 7 is written with value 1 under the administrator
                        // password. Failures of either call are only logged.
                        if (Driver.GetFieldStruct() != 0)
                        {
                            Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                        if (Driver.WriteTable() != 0)
                        {
                            Log.Warning("Проблемы при назнаении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                        // The cashier password from Nu must be restored before any further
                        // command. If it does not parse, the check is cancelled and the
                        // administrator password remains set.
                        if (int.TryParse(receipt.Nu, out pwd))    // Возвращаем предыдущий пароль оператора, т. к. оставляем его после выполнения. 
                        {
                            Driver.Password = pwd;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль кассира!";
                            Log.Error("Некорректный пароль кассира!");
                            Driver.CancelCheck();
                            return false;
                        }
                        // Исключительно для регистрации электронного чека при не квитируемом режиме передачи документов в ОФД
                        // Повторное назначение ИНН для нового закрытого чека
                        if (receipt.CashierINN?.Length > 0)
                        {
                            // The four tags are resent after the table write, with the same rules
                            // as the first pass.
                            Driver.TagNumber = 1203;
                            Driver.TagType = (int)FFDTagType.String; // string
                            Driver.TagValueStr = receipt.CashierINN;
                            if (Driver.FNSendTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        if (receipt.CashierFio?.Length > 0)
                        {
                            Driver.TagNumber = 1021;
                            Driver.TagType = (int)FFDTagType.String; // string
                            Driver.TagValueStr = receipt.CashierFio;
                            if (Driver.FNSendTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("");
                                Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        if (receipt.PayerINN?.Length > 0)
                        {
                            Driver.TagNumber = 1228;
                            Driver.TagType = (int)FFDTagType.String; // string
                            Driver.TagValueStr = receipt.PayerINN;
                            if (Driver.FNSendTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        if (receipt.PayerName?.Length > 0)
                        {
                            Driver.TagNumber = 1227;
                            Driver.TagType = (int)FFDTagType.String; // string
                            Driver.TagValueStr = receipt.PayerName;
                            if (Driver.FNSendTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("");
                                Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                    }
                    // The ResultCode checked here belongs to whichever device command ran last in
                    // the branch above.
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                foreach (var item in receipt.Items)
                {
                    // A non-positive price skips the item and leaves its message in JobResult,
                    // even when the close succeeds.
                    decimal itemPrice = item.Price;
                    if (itemPrice <= 0)
                    {
                        receipt.JobResult = "Получена нулевая либо отрицательная цена на услугу " + item.Item + "!";
                        Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", itemPrice, item.Item);
                        continue;
                    }

                    Driver.StringForPrinting = item.Item;
                    Driver.Price = itemPrice;
                    Driver.Quantity = item.Quantity;
                    // Items with OperationCode 1 or 2 take VatDefault as their tax; others go
                    // through SetTax.
                    if (item.OperationCode == 1 || item.OperationCode == 2)
                    {
                        Log.Information("Назначаем позицию налога №: {TaxTypeNumber} для Аванса", ShtrihConfig.VatDefault);
                        Driver.Tax1 = ShtrihConfig.VatDefault;
                    }
                    else
                    {
                        SetTax(item.NDSPrint, false, false);    // => Driver.Tax1
                    }

                    // Unlike the final settlement, PaymentObject and PaymentObjectId are ignored
                    // here. Every item gets the same two fixed signs.
                    Driver.PaymentTypeSign = (int)RBSPaymentType.fullPrepayment;               // Признак способа расчета: Полная предоплата
                    Driver.PaymentItemSign = (int)PaymentItem.AdvancePayment;               // Признак предмета расчета: Платеж
                    if (Driver.FNOperation() != 0) // Integer; Определяет тип способа расчёта позиции: начисление или выплата средств
                    {
                        // FNOperation's description is captured before CancelCheck, and then the
                        // whole open check is cancelled.
                        var err_des = Driver.ResultCodeDescription;
                        string info = string.Format("Проблемы при регистрации услуги: [{0}]  {1}", Driver.ResultCode, err_des);
                        Log.Warning("Проблемы при регистрации услуги: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, err_des);
                        StatusInfo(info);
                        receipt.JobResult = err_des;
                        Driver.CancelCheck();
                        return false;
                    }
                    // --------- Закрытие чека ----------------------------
                    Driver.Summ1 = 0.0M;   // наличными
                    // All sixteen sums are zeroed before one of them receives the total.
                    Driver.Summ2 = 0.0M;   // типом оплаты 2
                    Driver.Summ3 = 0.0M;   // типом оплаты 3
                    Driver.Summ4 = 0.0M;   // типом оплаты 4
                    Driver.Summ5 = 0.0M;   // типом оплаты 5
                    Driver.Summ6 = 0.0M;   // типом оплаты 6
                    Driver.Summ7 = 0.0M;   // типом оплаты 7
                    Driver.Summ8 = 0.0M;   // типом оплаты 8
                    Driver.Summ9 = 0.0M;   // типом оплаты 9
                    Driver.Summ10 = 0.0M;   // типом оплаты 10
                    Driver.Summ11 = 0.0M;   // типом оплаты 11
                    Driver.Summ12 = 0.0M;   // типом оплаты 12
                    Driver.Summ13 = 0.0M;   // типом оплаты 13
                    Driver.Summ14 = 0.0M;   // типом оплаты 14
                    Driver.Summ15 = 0.0M;   // типом оплаты 15
                    Driver.Summ16 = 0.0M;   // типом оплаты 16
                    // The amount is the first item's TotalSumBySno under UseSno, otherwise the
                    // receipt TotalSum.
                    var paymentSum = ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum;
                    // Nine TypeClosePayment values map to Summ1 through Summ9 in order. Example:
                    // Electronically with a total of 1200 gives Summ2 = 1200 and the rest 0. Any
                    // other value leaves every sum at zero when the check is closed.
                    switch (receipt.TypeClosePayment)
                    {
                        case (int)TypeClosePayment.Cash:
                            Driver.Summ1 = paymentSum;
                            break;
                        case (int)TypeClosePayment.Electronically:
                            Driver.Summ2 = paymentSum;
                            break;
                        case (int)TypeClosePayment.Supply:
                            Driver.Summ3 = paymentSum;
                            break;
                        case (int)TypeClosePayment.Subsequent:
                            Driver.Summ4 = paymentSum;
                            break;
                        case (int)TypeClosePayment.Other:
                            Driver.Summ5 = paymentSum;
                            break;
                        case (int)TypeClosePayment.Setoff:
                            Driver.Summ6 = paymentSum;
                            break;
                        case (int)TypeClosePayment.CommitmentOfDebt7:
                            Driver.Summ7 = paymentSum;
                            break;
                        case (int)TypeClosePayment.CommitmentOfDebt8:
                            Driver.Summ8 = paymentSum;
                            break;
                        case (int)TypeClosePayment.CommitmentOfDebt9:
                            Driver.Summ9 = paymentSum;
                            break;
                    }
                    // RoundingSumm and all tax values are zeroed, and TaxType is set from the tax
                    // system chosen earlier.
                    Driver.RoundingSumm = 0; // Вероятность устанавливать сдачу в 0 
                    Driver.TaxValue1 = 0.0M;
                    Driver.TaxValue2 = 0.0M;
                    Driver.TaxValue3 = 0.0M;
                    Driver.TaxValue4 = 0.0M;
                    Driver.TaxValue5 = 0.0M;
                    Driver.TaxValue6 = 0.0M;
                    Driver.TaxType = GetShtrihSno(sno);
                    // Clears the item name that was placed in StringForPrinting for FNOperation.
                    Driver.StringForPrinting = "";
                }

                // Guest information and guest periods are printed inside the open check, before
                // the close.
                if (ShtrihConfig.PrintGuestInfoOnCheck)
                {
                    PrintGuestInfoOnCheck(ref receipt);
                }
                if (ShtrihConfig.PrintGuestPeriodsInfoOnCheck)
                {
                    PrintGuestPeriodsInfoOnCheck(ref receipt);
                }

                // A failed close is logged and reported, and no cancel is sent before returning
                // false.
                if (Driver.FNCloseCheckEx() != 0)
                {
                    var err_des = Driver.ResultCodeDescription;
                    string info = string.Format("Ошибка при закрытии чека платежа: [{0}]  {1}", Driver.ResultCode, err_des);
                    Log.Warning("Ошибка при закрытии чека платежа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, err_des);
                    StatusInfo(info);
                    receipt.JobResult = err_des;
                    result = false;
                }
                else
                {
                    // On success the host time, the document number and the fiscal sign are
                    // written into the ref receipt.
                    string docDT = DateTime.Now.ToString(documentDateTimeFormat);
                    Log.Debug("Номер ФПД: {Fp} ФД: {Fd} Дата: {DT}", Driver.FiscalSignAsString, Driver.DocumentNumber, docDT);
                    // Если передача был ФЛ, то НомерЧека ФН можно не присылать
                    receipt.FiscalDocNumber = Driver.DocumentNumber;
                    receipt.DocumentFiscalSign = Driver.FiscalSignAsString;
                    receipt.DocumentDateTime = docDT;
                }
            }
            catch (Exception exc)
            {
                // Any exception sets JobResult to a fixed prefix plus the exception message and
                // calls CancelCheck.
                receipt.JobResult = "Ошибка при обработке чека Платежа! " + exc.Message;
                Log.Error(exc, "Ошибка при обработке чека Платежа! {@receipt}", receipt);
                Driver.CancelCheck();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Открыть порт и показать окно свойств
        /// </summary>
        /// <param name="receipt">Данные о чеке, с DTO-модели данных</param>
        /// <returns>Результат выполнения операции (true|false)</returns>
        public override bool ShowProperties(ref Receipt receipt)
        {
            // result stays false unless the device reports ResultCode 0. On success, JobResult is
            // replaced by the success text and passed to StatusInfo. On a device failure,
            // JobResult holds the device description.
            Log.Information("Выполняется операция: Отобразить свойства!");
            bool result = false;
            try
            {
                // No password or receipt data is used; the call relies only on the driver's
                // current settings.
                Driver.ShowProperties();
                if (Driver.ResultCode == 0)
                {
                    result = true;
                }
                else
                {
                    // Only the device description is stored; nothing is logged on this path.
                    receipt.JobResult = Driver.ResultCodeDescription;
                }
            }
            catch (Exception exc)
            {
                // The exception text stored in JobResult is fixed and does not include
                // exc.Message; the details are only in the log.
                receipt.JobResult = "Возникла исключительная ситуация при внесении денежной суммы.";
                Log.Error(exc, "Ошибка при внесении денежной суммы!");
            }
            if (result)
            {
                string desc = "Операция выполнена успешно!";
                receipt.JobResult = desc;
                StatusInfo(desc);
            }
            return result;
        }

        /// <summary>
        /// Открыть денежный ящик
        /// </summary>
        /// <param name="receipt">Данные о чеке, с DTO-модели данных</param>
        /// <returns>Результат выполнения операции (true|false)</returns>
        public override bool OpenDrawer(ref Receipt receipt)
        {
            // The cashier password is taken from Nu before the drawer command. It stays set on
            // Driver after the method returns.
            Log.Information("Выполняется операция: Открыть денежный ящик!");
            bool result = false;
            try
            {
                // A Nu value that does not parse returns false before any device command is sent.
                if (int.TryParse(receipt.Nu, out int pwd))
                {
                    Driver.Password = pwd;
                }
                else
                {
                    receipt.JobResult = "Некорректный пароль кассира!";
                    Log.Error("Некорректный пароль кассира!");
                    return false;
                }
                // Drawer number 0 is assigned before OpenDrawer, which reads it.
                Driver.DrawerNumber = 0;
                Driver.OpenDrawer();
                if (Driver.ResultCode == 0)
                {
                    result = true;
                }
                else
                {
                    receipt.JobResult = Driver.ResultCodeDescription;
                }
            }
            catch (Exception exc)
            {
                receipt.JobResult = "Возникла исключительная ситуация при открытии денежного ящика.";
                Log.Error(exc, "Ошибка при открытии денежного ящика!");
            }
            // On success, the success message replaces JobResult and is also sent to StatusInfo.
            if (result)
            {
                string desc = "Операция выполнена успешно!";
                receipt.JobResult = desc;
                StatusInfo(desc);
            }
            return result;
        }

        /// <summary>
        /// Отменить документ сист. администратором!
        /// </summary>
        /// <param name="receipt">Данные о чеке, с DTO-модели данных</param>
        /// <returns>Результат выполнения операции (true|false)</returns>
        /// <remarks>Только в подрежиме 8</remarks>
        public override bool AdminCancelCheck(ref Receipt receipt)
        {
            // The current advanced mode is read and logged only as a hint; the cancel command is
            // sent whatever the mode is.
            Log.Information("Выполняется операция: Отмена чека сист. администратором!");
            int m = Driver.ECRAdvancedMode;
            var d = Driver.ECRAdvancedModeDescription;
            Log.Debug("Внимание! Данная команда работает только в подрежиме 8! Сейчас подрежим: {M} - {D}", m, d);

            bool result = false;
            try
            {
                // A fixed password is assigned for SysAdminCancelCheck. It is replaced from Nu
                // right after the command, whether or not the cancel succeeded.
                Driver.Password = 30;
                Driver.SysAdminCancelCheck();
                if (Driver.ResultCode == 0)
                {
                    result = true;
                }
                else
                {
                    receipt.JobResult = Driver.ResultCodeDescription;
                }
                // If Nu does not parse, the fixed password stays in effect and JobResult gets the
                // password error, but result still reflects the cancel. After a successful cancel,
                // that error is then replaced by the success message below.
                if (int.TryParse(receipt.Nu, out int pwd))
                {
                    Driver.Password = pwd;
                }
                else
                {
                    receipt.JobResult = "Некорректный пароль кассира!";
                    Log.Error("Некорректный пароль кассира!");
                }
            }
            catch (Exception exc)
            {
                receipt.JobResult = "Возникла исключительная ситуация при попытке отмены чека.";
                Log.Error(exc, "Ошибка при попытке отменить печать чека сист. адм!");
            }
            // The success text overwrites whatever JobResult held, including a password error set
            // just above.
            if (result)
            {
                string desc = "Операция выполнена успешно!";
                receipt.JobResult = desc;
                StatusInfo(desc);
            }
            return result;
        }

        /// <summary>
        /// Продолжить печать!
        /// </summary>
        /// <param name="receipt">Данные о чеке, с DTO-модели данных</param>
        /// <returns>Результат выполнения операции (true|false)</returns>
        /// <remarks>Только в подрежиме 3</remarks>
        public override bool ContinuePrint(ref Receipt receipt)
        {
            // The advanced mode is logged as a hint only; the command is not gated on it.
            Log.Information("Выполняется операция: Продолжить печать!");
            int m = Driver.ECRAdvancedMode;
            var d = Driver.ECRAdvancedModeDescription;
            Log.Debug("Внимание! Данная команда работает только в подрежиме 3! Сейчас подрежим: {M} - {D}", m, d);

            bool result = false;
            try
            {
                // The cashier password from Nu must parse before ContinuePrint is sent. Otherwise
                // the method returns false without touching the device.
                if (int.TryParse(receipt.Nu, out int pwd))
                {
                    Driver.Password = pwd;
                }
                else
                {
                    receipt.JobResult = "Некорректный пароль кассира!";
                    Log.Error("Некорректный пароль кассира!");
                    return false;
                }
                // ContinuePrint's outcome is read from ResultCode; any non-zero value puts the
                // device description into JobResult.
                Driver.ContinuePrint();
                if (Driver.ResultCode == 0)
                {
                    result = true;
                }
                else
                {
                    receipt.JobResult = Driver.ResultCodeDescription;
                }
            }
            catch (Exception exc)
            {
                receipt.JobResult = "Возникла исключительная ситуация при попытке продолжить печать.";
                Log.Error(exc, "Ошибка при попытке продолжить печать.!");
            }
            // Only a zero ResultCode leads here, where JobResult is set to the success text and
            // sent to StatusInfo.
            if (result)
            {
                string desc = "Операция выполнена успешно!";
                receipt.JobResult = desc;
                StatusInfo(desc);
            }
            return result;
        }
    }
}
