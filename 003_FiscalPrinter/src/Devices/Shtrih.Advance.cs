/*
 * Prints advance-payment (prepayment) sale receipts on a Shtrih fiscal register through the
 * DrvFRLib driver, and routes correction receipts by command source. AdvanceFn10 opens a sale
 * check, registers the first item with Sale and finishes through CloseCheck. AdvanceFn1_2 (FFD
 * 1.2) sends cashier, payer, internet and agent tags, registers the first item as a full
 * prepayment with FNOperation, fills one payment slot and closes with FNCloseCheckEx. Both work on
 * the shared Driver object: properties are set before each driver call and ResultCode is read
 * after it, so the order of assignments matters. Every early return after a check opens calls
 * CancelCheck, and outcomes go back through receipt.JobResult.
 */
using System;
using DrvFRLib;
using Newtonsoft.Json;
using PMSDefinitions;
using Serilog;
namespace FiscalPrinter.Devices
{
    public partial class Shtrih : IFiscalPrinter
    {
        #region Advance

        /// <summary>
        /// Only receipt.Items[0] is registered. If Items were empty, the index would throw inside
        /// the try and the catch path would run. Returns true only when CloseCheck reports success;
        /// every failure returns false, and all but the CheckReceipt failure set JobResult here.
        /// </summary>
        public bool AdvanceFn10(ref Receipt receipt)
        {
            // Stays false unless CloseCheck returns true, so any path that skips the close reports
            // failure.
            bool result = false;

            Log.Information("Выполняется операция: Печать Аванса{NewLine} {@receipt}", Environment.NewLine, receipt);

            try
            {
                // Validation runs before anything reaches the printer. On failure the method
                // returns without touching the driver, leaving JobResult to CheckReceipt.
                if (!CheckReceipt(ref receipt))
                {
                    return false;
                }

                //Печать логотипа
                if (ShtrihConfig.LogoHeight > 0)
                {
                    if (ShtrihConfig.LogoHeight > 200) ShtrihConfig.LogoHeight = 200;

                    // Draw prints the stored image lines from FirstLineNumber to LastLineNumber. A
                    // logo failure is only logged and the receipt continues.
                    Driver.FirstLineNumber = 1;
                    Driver.LastLineNumber = ShtrihConfig.LogoHeight;

                    Driver.Draw();

                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                #region Печать доп.клише

                // The extra cliche is printed before the check is opened, so it appears above the
                // fiscal part.
                if (ShtrihConfig.UseCustomCliche)
                {
                    PrintCustomCliche(ref receipt);
                }

                #endregion Печать доп.клише

                #region Назначение СНО

                // With SNO enabled, the tax system is written into a register table under the
                // administrator password from receipt.Na. The password is then switched back to
                // the cashier password from receipt.Nu. Both parse failures return before
                // OpenCheck, so there is no open check to cancel. With SNO disabled,
                // Driver.Password keeps whatever value it already held.
                if (ShtrihConfig.UseSno)
                {
                    if (int.TryParse(receipt.Na, out int password))
                    {
                        Driver.Password = password;
                    }
                    else
                    {
                        receipt.JobResult = "Некорректный пароль администратора!";
                        Log.Error("Некорректный пароль администратора!");
                        return false;
                    }

                    // Table 18, row 1, field 5 selects the cell. GetFieldStruct reads the field
                    // description before WriteTable stores ValueOfFieldInteger. Failures of either
                    // call are only logged, and printing goes on with the register's existing
                    // setting.
                    Driver.TableNumber = 18;
                    Driver.RowNumber = 1;
                    Driver.FieldNumber = 5;

                    Log.Debug("Назначена СНО: {TaxSystemNum}", ShtrihConfig.SnoDefault);
                    // The value written is GetShtrihSno's conversion of the configured default
                    // SnoDefault, not anything taken from the receipt.
                    Driver.ValueOfFieldInteger = GetShtrihSno(ShtrihConfig.SnoDefault);

                    if (Driver.GetFieldStruct() != 0)
                    {
                        Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                    }

                    if (Driver.WriteTable() != 0)
                    {
                        Log.Warning("Проблемы при назначении в системных таблицах СНО: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }

                    // The same variable is reused for the cashier password, which must be restored
                    // before the check is opened under the cashier's name.
                    if (int.TryParse(receipt.Nu, out password))
                    {
                        Driver.Password = password;
                    }
                    else
                    {
                        receipt.JobResult = "Некорректный пароль кассира!";
                        Log.Error("Некорректный пароль кассира!");
                        return false;
                    }
                }

                #endregion Назначение СНО

                #region Открытие чека

                Driver.CheckType = 0; //0 – продажа 1 – покупка. Х – возврат продажи

                // A failed open returns false with the driver's description in JobResult. No
                // CancelCheck is needed, because no check exists yet.
                if (Driver.OpenCheck() != 0)
                {
                    var info = $"Проблемы при открытии чека продажи (Аванс): [{Driver.ResultCode}]  {Driver.ResultCodeDescription}";
                    Log.Warning("Проблемы при открытии чека продажи (Аванс): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    StatusInfo(info);
                    receipt.JobResult = Driver.ResultCodeDescription;
                    return false;
                }

                #endregion Открытие чека

                // Название товарной позиции
                Driver.StringForPrinting = receipt.Items[0].Item;

                // The price is checked only after OpenCheck succeeded. A zero or negative price
                // therefore cancels the open check and returns false.
                decimal price = receipt.Items[0].Price;

                // Example: a price of 0 sets the "zero or negative" JobResult. The log line says
                // "negative" for both cases.
                if (price <= 0)
                {
                    receipt.JobResult = "Получена нулевая либо отрицательная цена!";
                    Log.Error("Получена отрицательная цена! {price}   Печать невозможна!", price);
                    Driver.CancelCheck();   // отменяем открытый чек
                    return false;
                }

                // A null or empty ConsumerAddress skips the contact step.
                if (receipt.ConsumerAddress?.Length > 0)
                {
                    // For an electronic-only receipt, table 17, row 1, field 7 is set to 1 under
                    // the administrator password, and the cashier password is then restored.
                    // Unlike the SNO block, these password failures happen after OpenCheck, so
                    // each cancels the open check.
                    if (receipt.IsEReceipt == true)
                    {
                        if (int.TryParse(receipt.Na, out int paswd))
                        {
                            Driver.Password = paswd;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль администратора!";
                            Log.Error("Некорректный пароль администратора!");
                            Driver.CancelCheck();   // отменяем открытый чек
                            return false;
                        }

                        // The table write follows the same GetFieldStruct-then-WriteTable order as
                        // the SNO block. A failure is logged only, and the receipt goes on as a
                        // normal one.
                        Driver.TableNumber = 17;
                        Driver.RowNumber = 1;
                        Driver.FieldNumber = 7;
                        Driver.ValueOfFieldInteger = 1;

                        if (Driver.GetFieldStruct() != 0)
                        {
                            Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                        }

                        if (Driver.WriteTable() != 0)
                        {
                            Log.Warning("Проблемы при назнаении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }

                        if (int.TryParse(receipt.Nu, out paswd))
                        {
                            Driver.Password = paswd;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль кассира!";
                            Log.Error("Некорректный пароль кассира!");
                            Driver.CancelCheck();   // отменяем открытый чек
                            return false;
                        }
                    }

                    // The consumer's phone or e-mail goes through the same CustomerEmail property.
                    // A failure is only logged, because the paper receipt can still be printed.
                    Driver.CustomerEmail = receipt.ConsumerAddress;
                    Driver.FNSendCustomerEmail();
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                // Only the first tax slot is set, to the configured VAT position. The other three
                // are zeroed so the item carries a single tax.
                Driver.Tax1 = ShtrihConfig.VatDefault;
                Driver.Tax2 = 0;
                Driver.Tax3 = 0;
                Driver.Tax4 = 0;

                // Sale reads the name, price and quantity from these properties. Price is the
                // value already checked to be positive.
                Driver.StringForPrinting = receipt.Items[0].Item;
                Driver.Price = price;
                Driver.Quantity = receipt.Items[0].Quantity;

                // Sale's return value is not used. Success is judged from Driver.ResultCode on the
                // next line.
                Driver.Sale();

                // A failed registration cancels the open check, so the register is not left with
                // an empty open receipt.
                if (Driver.ResultCode != 0)
                {
                    var info = $"Проблемы при регистрации продажи (Аванс): [{Driver.ResultCode}]  {Driver.ResultCodeDescription}";
                    Log.Warning("Проблемы при регистрации продажи (Аванс): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    StatusInfo(info);
                    receipt.JobResult = Driver.ResultCodeDescription;
                    Driver.CancelCheck();   // отменяем открытый чек
                    return false;
                }

                #region Печать персональных данных гостя

                // Guest details are printed after the item and before the close, so they land
                // inside the receipt body.
                if (ShtrihConfig.PrintGuestInfoOnCheck)
                {
                    PrintGuestInfoOnCheck(ref receipt);
                }

                #endregion Печать персональных данных гостя

                // CloseCheck, another member of this class, decides the outcome. The success
                // message is written only when it returns true; otherwise JobResult holds whatever
                // CloseCheck set.
                result = CloseCheck(ref receipt);

                if (result)
                {
                    string msg = $"Аванс успешно выполнен!";
                    receipt.JobResult = msg;
                    StatusInfo(msg);

                    Log.Information("Аванс успешно выполнен!");
                }
            }
            catch (Exception ex)
            {
                // CancelCheck runs even if the exception came before OpenCheck. The
                // null-conditional skips it when Driver itself is null.
                receipt.JobResult = "Ошибка при обработке чека Аванса! " + ex.Message;
                Driver?.CancelCheck();   // отменяем чек, если он был открыт
                Log.Error(ex, "Ошибка при обработке чека Аванса! {@receipt}",receipt);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Produces an FFD 1.2 receipt for a 100% prepayment. It sends document-level tags after
        /// OpenCheck, registers one FNOperation line, then attaches agent tags to that operation
        /// before FNCloseCheckEx. Unlike AdvanceFn10, the tax system is passed as TaxType at
        /// closing instead of being written into a register table.
        /// </summary>
        public bool AdvanceFn1_2(ref Receipt receipt)
        {
            // Starts as true; a failed close or an exception turns it to false, and every
            // earlier failure returns false directly.
            bool result = true;

            Log.Information("Выполняется операция: Печать Аванса (Предоплаты 100%){NewLine} по ФФД 1.2 {@receipt}", Environment.NewLine, receipt);

            // TypeClosePayment is logged as its raw integer. The same value later selects which
            // payment sum receives the total.
            string type = $"Тип Аванса (Предоплаты 100%): {receipt.TypeClosePayment}";
            Log.Information(type);

            try
            {
                if (!CheckReceipt(ref receipt))
                {
                    return false;
                }

                // Logs whatever JobResult CheckReceipt left on a successful check.
                Log.Debug(receipt.JobResult);

                // The total is TotalSum, or the first item's TotalSumBySno when SNO is enabled and
                // that value is positive. Example: TotalSum 5000, UseSno on and TotalSumBySno 3000
                // give 3000. A zero or negative total is rejected before the logo or OpenCheck, so
                // nothing needs cancelling.
                double total = Convert.ToDouble(receipt.TotalSum);

                if (ShtrihConfig.UseSno && receipt.Items[0].TotalSumBySno > 0)
                {
                    total = Convert.ToDouble(receipt.Items[0].TotalSumBySno);
                }

                if (total <= 0)
                {
                    receipt.JobResult = $"Получена общая нулевая либо отрицательная цена {total}!";
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", total);
                    return false;
                }

                //Печать логотипа
                if (ShtrihConfig.LogoHeight > 0)
                {
                    // Same logo handling as in AdvanceFn10: the height is capped at 200 in the
                    // config, and a Draw failure is only logged.
                    if (ShtrihConfig.LogoHeight > 200) ShtrihConfig.LogoHeight = 200;

                    Driver.FirstLineNumber = 1;
                    Driver.LastLineNumber = ShtrihConfig.LogoHeight;

                    Driver.Draw();

                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                #region Печать доп.клише

                if (ShtrihConfig.UseCustomCliche)
                {
                    PrintCustomCliche(ref receipt);
                }

                #endregion Печать доп.клише

                #region Печать реквизитов ваучера и доп.кассира

                // Voucher details are printed only when a voucher with a non-empty number is
                // present. The null-conditional covers a missing Voucher.
                if (receipt.Voucher?.Number != null && receipt.Voucher.Number.Length > 0)
                {
                    PrintVoucherInfo(ref receipt);
                }

                #endregion

                // The item's tax system is used unless it is NotSet or the item's OperationCode is
                // 1 or 2; in those cases the configured default applies. Example: TaxSystemNum
                // NotSet gives ShtrihConfig.SnoDefault. The result is used only at closing, as
                // Driver.TaxType.
                int sno = receipt.Items[0].TaxSystemNum;

                 if (sno == (int)TaxSystems.NotSet || receipt.Items[0].OperationCode == 1 || receipt.Items[0].OperationCode == 2)
                 {
                        sno = ShtrihConfig.SnoDefault;
                 }
                 Driver.CheckType = 0; 

                // The description is captured once, so the log, StatusInfo and JobResult all carry
                // the same text. The method returns without cancelling, because the open failed.
                if (Driver.OpenCheck() != 0)
                {
                    var description = Driver.ResultCodeDescription;
                    var info = $"Проблемы при открытии чека продажи (Платеж): [{Driver.ResultCode}]  {description}";
                    Log.Warning("Проблемы при открытии чека продажи (Платеж): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, description);
                    StatusInfo(info);
                    receipt.JobResult = description;
                    return false;
                }

                #region Печать ИНН Кассира

                // Tag 1203 (cashier INN) is sent as a string tag for the whole document. A failure
                // is logged and reported through StatusInfo, but the receipt continues.
                if (receipt.CashierINN?.Length > 0)
                {
                    Driver.TagNumber = 1203;

                    Driver.TagType = (int)FFDTagType.String; //7 – строка;
                    Driver.TagValueStr = receipt.CashierINN; // значение тега

                    if (Driver.FNSendTag() != 0)
                    {
                        var description = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", description);
                        StatusInfo(description);
                    }
                }

                #endregion

                #region Печать ФИО Кассира

                // Tag 1021 (cashier name) follows the same pattern: skipped when empty, and a
                // failure only warns.
                if (receipt.CashierFio?.Length > 0)
                {
                    Driver.TagNumber = 1021;

                    Driver.TagType = (int)FFDTagType.String; //7 – строка;
                    Driver.TagValueStr = receipt.CashierFio; // значение тега

                    if (Driver.FNSendTag() != 0)
                    {
                        var description = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", description);
                        StatusInfo(description);
                    }
                }

                #endregion

                #region Печать ФИО и ИНН Плательщика Ваучера

                // Tag 1256 is a composite. FNBeginSTLVTag opens it and yields a TagID, which is
                // put back into Driver.TagID before each FNAddTag so the sub-tags join this
                // composite. Either the name (1227) or the INN (1228) alone is enough to send it.
                if (receipt.PayerName?.Length > 0 || receipt.PayerINN?.Length > 0)
                {
                    Driver.TagNumber = 1256;
                    Driver.FNBeginSTLVTag(); int tagId = Driver.TagID;

                    if (receipt.PayerName?.Length > 0)
                    {
                        Driver.TagID = tagId;
                        Driver.TagNumber = 1227;
                        Driver.TagType = (int)FFDTagType.String; //7 – строка;
                        Driver.TagValueStr = receipt.PayerName; // значение тега
                        if (Driver.FNAddTag() != 0)
                        {
                            var description = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", description);
                            StatusInfo(description);
                        }
                        else
                        {
                            Log.Debug("ФИО, паспортные данные Плательщика (тег 1227 из состава тега 1256) успешно присвоены.");
                        }
                    }

                    if (receipt.PayerINN?.Length > 0)
                    {
                        Driver.TagID = tagId;
                        Driver.TagNumber = 1228;
                        Driver.TagType = (int)FFDTagType.String; //7 – строка;
                        Driver.TagValueStr = receipt.PayerINN; // значение тега
                        if (Driver.FNAddTag() != 0)
                        {
                            var description = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", description);
                            StatusInfo(description);
                        }
                        else
                        {
                            Log.Debug("ИНН  Плательщика (тег 1228 из состава тега 1256) успешно присвоен.");
                        }
                    }

                    // TagNumber is set back to 1256 because the sub-tags overwrote it.
                    // FNSendSTLVTag needs the composite's own number, and its result is not
                    // checked.
                    Driver.TagNumber = 1256;
                    Driver.FNSendSTLVTag();
                }

                #endregion

                #region Печать признака "Интернет-расчёт"

                // Tag 1125 is sent as a byte with value 1 to mark an internet settlement. A
                // failure only warns.
                if (receipt.Internet)
                {
                    Driver.TagNumber = 1125;

                    Driver.TagType = (int)FFDTagType.Byte; //0 – целое;
                    Driver.TagValueInt = 1; // значение тега интернет признак

                    if (Driver.FNSendTag() != 0)
                    {
                        var description = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке установить признак интернет-расчета (тег 1125) ошибка: {Info}", description);
                        StatusInfo(description);
                    }
                }

                // The place of settlement (tag 1187) is sent only for internet receipts and only
                // when PaymentsPlace is non-empty.
                if (receipt.Internet && !string.IsNullOrEmpty(receipt.PaymentsPlace))
                {
                    Driver.TagNumber = 1187; // место расчетов тег для рассылок и ЭЧ 

                    Driver.TagType = (int)FFDTagType.String; //7 – строка;
                    Driver.TagValueStr = receipt.PaymentsPlace; // значение тега

                    if (Driver.FNSendTag() != 0)
                    {
                        var description = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке указать место расчетов (тег 1187) ошибка: {Info}", description);
                        StatusInfo(description);
                    }
                }
                #endregion

                // требуется для ЭЧ 

                if (receipt.ConsumerAddress?.Length > 0)
                {
                    // The contact is sent first as given. If the register rejects it with the
                    // "phone or e-mail only" error on an internet receipt, the value is split on
                    // spaces and resent as its first entry. A value with no space is not retried.
                    Driver.CustomerEmail = receipt.ConsumerAddress;

                    int resultSend = Driver.FNSendCustomerEmail();
                    if (resultSend == (int)ECRAnswerError.TagMustOnlyPhoneOrEmail && receipt.Internet)
                    {
                        string[] s = receipt.ConsumerAddress.Split(' ');
                        if (s.Length > 1)
                        {
                            Log.Warning("При заполнении тега 1008 получили ошибку 51, требуется использовать либо номер телефона, либо email");
                            Log.Warning("Будет использован: {X}", s[0]);
                            Driver.CustomerEmail = s[0];
                            Driver.FNSendCustomerEmail();
                        }

                    }

                    // Same electronic-only table write as in AdvanceFn10 (table 17, row 1, field 7
                    // = 1), with the password switched to the administrator and back to the
                    // cashier. Each parse failure cancels the open check.
                    if (receipt.IsEReceipt == true)
                    {
                        Driver.Password = Convert.ToInt32(receipt.Na);

                        if (int.TryParse(receipt.Na, out int paswd))
                        {
                            Driver.Password = paswd;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль администратора!";
                            Log.Error("Некорректный пароль администратора!");
                            Driver.CancelCheck();   // отменяем открытый чек
                            return false;
                        }

                        Driver.TableNumber = 17;
                        Driver.RowNumber = 1;
                        Driver.FieldNumber = 7;
                        Driver.ValueOfFieldInteger = 1;

                        if (Driver.GetFieldStruct() != 0)
                        {
                            Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                        }

                        if (Driver.WriteTable() != 0)
                        {
                            Log.Warning("Проблемы при назнаении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }

                        if (int.TryParse(receipt.Nu, out paswd))
                        {
                            Driver.Password = paswd;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль кассира!";
                            Log.Error("Некорректный пароль кассира!");
                            Driver.CancelCheck();   // отменяем открытый чек
                            return false;
                        }
                    }

                    // ResultCode here comes from the most recent driver call. When the
                    // electronic-receipt block ran, that call is the table write or the password
                    // step, not the contact send.
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                // The item price is checked after the check is opened and the tags are sent, so
                // the open check is cancelled before returning false.
                decimal price = receipt.Items[0].Price;

                if (price <= 0)
                {
                    receipt.JobResult = "Получена нулевая либо отрицательная цена Аванса (Предоплаты 100%)!";
                    Log.Error("Получена отрицательная либо нулевая цена {price} для Аванса (Предоплаты 100%)", price);
                    Driver.CancelCheck();   // отменяем открытый чек
                    return false;
                }

                // The printed item name is empty unless SubAdvanceTitle is configured. The
                // receipt's own item name is not used in this routine.
                Driver.StringForPrinting = ""; // Название товарной позиции

                if (!string.IsNullOrEmpty(ShtrihConfig.SubAdvanceTitle))
                {
                    Driver.StringForPrinting = ShtrihConfig.SubAdvanceTitle; // название заменяемое
                }
                // Price, quantity and measurement unit come from the first item. Price has already
                // been checked to be positive.
                Driver.Price = price;
                Driver.Quantity = receipt.Items[0].Quantity;
                Driver.MeasureUnit = receipt.Items[0].MeasurementUnit;

                // For JalrevexWebClient the item's own VAT is used unless local VAT is switched on in
                // the config. Every other source always uses the default tax slot.
                if (ShtrihConfig.CmdSource.Equals("JalrevexWebClient"))
                {
                    if (ShtrihConfig.UseJalrevexLocalNDS)
                    {
                        Log.Information("Применяем НДС заданный в модуле. Позиция налога №: {TaxTypeNumber} для Аванса", ShtrihConfig.VatDefault);
                        Driver.Tax1 = ShtrihConfig.VatDefault;
                    }
                    else
                    {
                        // SetTax, another member of this class, chooses the tax from the item's
                        // NDSPrint value.
                        SetTax(receipt.Items[0].NDSPrint, false, true);
                    }
                }
                else
                {
                    Log.Information("Назначаем позицию налога №: {TaxTypeNumber} для Аванса", ShtrihConfig.VatDefault);
                    Driver.Tax1 = ShtrihConfig.VatDefault;
                }

                // The payment-method sign marks the line as an advance, and the subject sign marks
                // it as a payment. FNOperation registers the line using these together with the
                // price, quantity and tax properties set above.
                Driver.PaymentTypeSign = (int)RBSPaymentType.advance;  // 3- Аванс
                Log.Debug("Назначен Предмета расчета по-умолчанию: {Pm}", ShtrihConfig.PaymentObjectDef);
                Driver.PaymentItemSign = (int)FFDPaymentObject.payment;
                // A failed registration sets JobResult and cancels the open check.
                if (Driver.FNOperation() != 0)
                {
                    var description = Driver.ResultCodeDescription;
                    var info = $"Проблемы при регистрации Аванса (Предоплаты 100%): [{Driver.ResultCode}]  {description}";
                    Log.Warning("Проблемы при регистрации Аванса (Предоплаты 100%): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, description);
                    StatusInfo(info);
                    receipt.JobResult = description;
                    Driver.CancelCheck();   // отменяем открытый чек
                    return false;
                }
                
                // Driver keeps its property values between calls, so all sixteen payment sums are
                // zeroed first. Exactly one slot then receives the total, and amounts from an
                // earlier receipt cannot add to this one.
                Driver.Summ1 = 0;
                Driver.Summ2 = 0;
                Driver.Summ3 = 0;
                Driver.Summ4 = 0;
                Driver.Summ5 = 0;
                Driver.Summ6 = 0;
                Driver.Summ7 = 0;
                Driver.Summ8 = 0;
                Driver.Summ9 = 0;
                Driver.Summ10 = 0;
                Driver.Summ11 = 0;
                Driver.Summ12 = 0;
                Driver.Summ13 = 0;
                Driver.Summ14 = 0;
                Driver.Summ15 = 0;
                Driver.Summ16 = 0;

				// The same choice as the validated total: TotalSum, or the first item's
				// TotalSumBySno when SNO is on and it is positive. The amount paid therefore
				// matches the checked total.
				decimal totalPaymentSum = receipt.TotalSum;
				if (ShtrihConfig.UseSno && receipt.Items[0].TotalSumBySno > 0)
				{
					totalPaymentSum = receipt.Items[0].TotalSumBySno;
				}

				// The payment type picks one slot, for example Electronically puts the total into
				// Summ2. A value not listed leaves every sum at zero.
				switch (receipt.TypeClosePayment)
                {
                    case (int)TypeClosePayment.Cash:
                        Driver.Summ1 = totalPaymentSum; // сумма оплаты в рублях
                        break;
                    case (int)TypeClosePayment.Electronically:
                        Driver.Summ2 = totalPaymentSum;
                        break;
                    case (int)TypeClosePayment.Supply:
                        Driver.Summ3 = totalPaymentSum;
                        break;
                    case (int)TypeClosePayment.Subsequent:
                        Driver.Summ4 = totalPaymentSum;
                        break;
                    case (int)TypeClosePayment.Other:
                        Driver.Summ5 = totalPaymentSum;
                        break;
                    case (int)TypeClosePayment.Setoff:
                        Driver.Summ6 = totalPaymentSum;
                        break;
                    case (int)TypeClosePayment.CommitmentOfDebt7:
                        Driver.Summ7 = totalPaymentSum;
                        break;
                    case (int)TypeClosePayment.CommitmentOfDebt8:
                        Driver.Summ8 = totalPaymentSum;
                        break;
                    case (int)TypeClosePayment.CommitmentOfDebt9:
                        Driver.Summ9 = totalPaymentSum;
                        break;
                }

                // Rounding and all six tax sums are zeroed so FNCloseCheckEx does not take values
                // left from a previous call. TaxType carries the tax system chosen earlier,
                // converted by GetShtrihSno.
                Driver.RoundingSumm = 0;    // Округление
                Driver.TaxValue1 = 0;
                Driver.TaxValue2 = 0;
                Driver.TaxValue3 = 0;
                Driver.TaxValue4 = 0;
                Driver.TaxValue5 = 0;
                Driver.TaxValue6 = 0;
                Driver.TaxType = GetShtrihSno(sno); // налогообложения

                // The closing comment is cleared so the item title assigned earlier to
                // StringForPrinting is not reused at close.
                Driver.StringForPrinting = ""; // Комментарий

				#region Составной тег для агента

				// Заполняем Тег 1224(Данные поставщика) для операции только если заполнено это на позиции в чеке
				if (receipt.Items[0].SupplierInfo != null)
				{
					// Признак агента - тег 1222
					Driver.TagNumber = 1222;
					// An AgentType of exactly "commissionAgent" selects the commission-agent
					// value; any other string selects "another". Tags 1222 and 1226 are sent with
					// FNSendTagOperation after FNOperation, so they bind to the operation just
					// registered.
					Driver.TagType = (int)FFDTagType.Byte;
					Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another;//32-комиссионер, 64-платежный агент
					if (Driver.FNSendTagOperation() != 0)
					{
						var description = Driver.ResultCodeDescription;
						Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", description);
						StatusInfo(description);
					}

					// ИНН поставщика - тег 1226
					Driver.TagNumber = 1226;
					Driver.TagType = (int)FFDTagType.String;
					Driver.TagValueStr = receipt.Items[0].SupplierInfo.Inn;
					if (Driver.FNSendTagOperation() != 0)
					{
						var description = Driver.ResultCodeDescription;
						Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", description);
						StatusInfo(description);
					}

					// Перед внесением данных поставщика необходимо начать заполнение составного тега
					Driver.TagNumber = 1224;
					// The composite 1224 must be opened before its sub-tags are added. Phone
					// (1171) and name (1225) are added only when AgentPrintOnlyINN is off, so with
					// it on the composite is sent empty.
					Driver.FNBeginSTLVTag();

					// Номер телефона поставщика - тег 1171
					if (!ShtrihConfig.AgentPrintOnlyINN)
					{
						Driver.TagNumber = 1171;
						Driver.TagType = (int)FFDTagType.String;
						Driver.TagValueStr = receipt.Items[0].SupplierInfo.HotelPhone;
						if (Driver.FNAddTag() != 0)
						{
							var description = Driver.ResultCodeDescription;
							Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", description);
                            StatusInfo(description);
						}
					}

					// Наименование поставщика - тег 1225
					if (!ShtrihConfig.AgentPrintOnlyINN)
					{
						Driver.TagNumber = 1225;
						Driver.TagType = (int)FFDTagType.String;
						Driver.TagValueStr = receipt.Items[0].SupplierInfo.Title;
						if (Driver.FNAddTag() != 0)
						{
							var description = Driver.ResultCodeDescription;
							Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", description);
							StatusInfo(description);
						}
					}

					// Заполнение составного тега завершено
					Driver.TagNumber = 1224;
					// TagNumber is reset to 1224 because the sub-tags overwrote it. The composite
					// is then written to the operation, and a failure only warns.
					if (Driver.FNSendSTLVTagOperation() != 0)
					{
						var description = Driver.ResultCodeDescription;
						Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", description);
						StatusInfo(description);
					}
				}
				//если мы работаем как локальный агент (в Настройках это указано) и задан поставщик услуги для Составного Тега 1224
				else if ((ShtrihConfig.JalrevexUseDefaultAgent ||string.IsNullOrEmpty(receipt.HotelName))
						&& !string.IsNullOrEmpty(receipt.HotelName))
				{
					//формируем составной тег для Получателя Платежа как составной Тег 1224

					// Признак агента - тег 1222 
					Driver.TagNumber = 1222;
					// This branch runs only when the item has no SupplierInfo,
					// JalrevexUseDefaultAgent is true and HotelName is non-empty. Example: with
					// the flag false and a hotel name set, the condition is (false || false) &&
					// true, so the branch is skipped. Agent data here comes from the receipt's
					// hotel fields instead of the item.
					Driver.TagType = (int)FFDTagType.Byte;
					Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another;//32-комиссионер, 64-платежный агент
					if (Driver.FNSendTagOperation() != 0)
					{
						var description = Driver.ResultCodeDescription;
						Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", description);
						StatusInfo(description);
					}

					// ИНН поставщика - тег 1226
					Driver.TagNumber = 1226;
					Driver.TagType = (int)FFDTagType.String;
					Driver.TagValueStr = receipt.HotelInn;
					if (Driver.FNSendTagOperation() != 0)
					{
						var description = Driver.ResultCodeDescription;
						Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", description);
						StatusInfo(description);
					}

					// Перед внесением данных поставщика необходимо начать заполнение составного тега
					Driver.TagNumber = 1224;
					// Same sequence as the SupplierInfo branch: open composite 1224, optionally
					// add phone and name, then send it with TagNumber reset to 1224.
					Driver.FNBeginSTLVTag();

					// Номер телефона поставщика - тег 1171
					if (!ShtrihConfig.AgentPrintOnlyINN)
					{
						Driver.TagNumber = 1171;
						Driver.TagType = (int)FFDTagType.String;
						Driver.TagValueStr = receipt.HotelPhone;
						if (Driver.FNAddTag() != 0)
						{
							var description = Driver.ResultCodeDescription;
							Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", description);
                            StatusInfo(description);
						}
					}

					// Наименование поставщика - тег 1225
					if (!ShtrihConfig.AgentPrintOnlyINN)
					{
						Driver.TagNumber = 1225;
						Driver.TagType = (int)FFDTagType.String;
						Driver.TagValueStr = receipt.HotelName;
						if (Driver.FNAddTag() != 0)
						{
							var description = Driver.ResultCodeDescription;
							Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", description);
							StatusInfo(description);
						}
					}

					// Заполнение составного тега завершено
					Driver.TagNumber = 1224;
					if (Driver.FNSendSTLVTagOperation() != 0)
					{
						var description = Driver.ResultCodeDescription;
						Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", description);
						StatusInfo(description);
					}

					Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика / ) для локального Агента.");
				}
				#endregion

				#region Печать персональных данных гостя

				// Guest details, stay periods, QR operation ids and free text are all printed
				// after the agent tags and before FNCloseCheckEx, so they appear inside the
				// receipt.
				if (ShtrihConfig.PrintGuestInfoOnCheck)
                {
                    PrintGuestInfoOnCheck(ref receipt);
                }

                #endregion Печать персональных данных гостя

                #region Печать периода проживания

                if (ShtrihConfig.PrintGuestPeriodsInfoOnCheck)
                {
                    PrintGuestPeriodsInfoOnCheck(ref receipt);
                }

                #endregion Печать периода проживания

                #region СБП ИД операции

                // QR ids are printed only when the array exists and its first entry is non-empty.
                // An array whose first entry is empty is skipped even if later entries are filled.
                if (receipt.QrCodeID != null && receipt.QrCodeID.Length > 0 && receipt.QrCodeID[0].Length > 0)
                {
                    PrintQrIdsInfoOnCheck(ref receipt);
                }

                #endregion СБП ИД операции

                #region Печать произвольного текста

                // Free text is printed only when PreItems is non-null and has at least one
                // element.
                if (receipt.PreItems != null && receipt.PreItems.Length > 0)
                {
                    PrintCustomTextInCheck(ref receipt);
                }

                #endregion Печать произвольного текста

                // FNCloseCheckEx closes the check with the payment sums, rounding, tax sums and
                // TaxType set above. A failure sets result to false and puts the driver
                // description into JobResult.
                if (Driver.FNCloseCheckEx() != 0)
                {
                    var description = Driver.ResultCodeDescription;
                    var info = $"Ошибка при закрытии чека Аванса (Предоплаты 100%): [{Driver.ResultCode}]  {description}";
                    Log.Warning("Ошибка при закрытии чека Аванса (Предоплаты 100%): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, description);
                    StatusInfo(info);
                    receipt.JobResult = description;
                    result = false;
                }
                else
                {
                    // The document time is the computer's local time at this moment, formatted
                    // with the shared IFiscalPrinter format; it is not read from the register. The
                    // document number and fiscal sign are read from the driver right after the
                    // close.
                    string documentDateTime = DateTime.Now.ToString(IFiscalPrinter.documentDateTimeFormat);
                    Log.Debug("Номер ФПД: {Fp} ФД: {Fd} Дата: {DT}", Driver.FiscalSignAsString, Driver.DocumentNumber, documentDateTime);
                    receipt.FiscalDocNumber = Driver.DocumentNumber;
                    receipt.DocumentFiscalSign = Driver.FiscalSignAsString;
                    receipt.DocumentDateTime = documentDateTime;

                    // With WebKassa enabled, GetFiscalDataFromTable2 is also called with the
                    // receipt after the fields above are filled in.
                    if (ShtrihConfig.UseWebKassa)
                    {
                        GetFiscalDataFromTable2(ref receipt);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception cancels the check when Driver is non-null, whether or not a check
                // had been opened, and forces a false result.
                receipt.JobResult = "Сбой при обработке чека Аванса (Предоплаты 100%)! " + ex.Message;
                Driver?.CancelCheck();   // отменяем чек, если он был открыт
                Log.Error(ex, "Сбой при обработке чека Аванса (Предоплаты 100%)! {@receipt}", receipt);
                result = false;
            }

            return result;
        }
        #endregion Advance

        #region Correction

        /// <summary>
        /// Chooses the correction routine by an exact, case-sensitive match on
        /// ShtrihConfig.CmdSource. Any other value returns false. JobResult then carries only a
        /// generic message, while the log line includes the source name.
        /// </summary>
        public override bool CorrectionCheck(ref Receipt receipt)
        {
            Log.Information("Начало формирование Чека Коррецкии.");
            switch (ShtrihConfig.CmdSource)
            {
                case "GaltedorSybase":
                    return CorrectionCheckGaltedor(ref receipt);
                case "JalrevexWebClient":
                    return CorrectionCheckWeb(ref receipt);
                default:
                    receipt.JobResult = $"Не известный источник данных:";
                    Log.Error("Неизвестный источник данных: " + ShtrihConfig.CmdSource);
                    return false;
            }
        }
        #endregion Correction
    }
}
