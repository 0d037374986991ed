/*
 * Prints a refund-of-income fiscal receipt on a Shtrih fiscal register through the shared DrvFRLib
 * driver object, using the FFD 1.05 tag set. RefundFn105 first validates the receipt and prints an
 * optional logo, cliché and voucher text. It then opens the check and sends receipt-level tags.
 * Next it registers each item with its tax, payment-method, payment-object and agent tags, prints
 * guest, text, QR and basis blocks, and closes the check. All exchange with the register happens
 * by setting properties on Driver and then calling a method, so every value set stays in effect
 * for later calls until it is overwritten. Once the check is open, each early return and the
 * exception handler call CancelCheck, and outcome text is written back into receipt.JobResult.
 * RefundFn110 only reports a fixed message and returns false.
 */
using System;
using System.Windows.Forms;
using DrvFRLib;
using PMSDefinitions;
using Serilog;

namespace FiscalPrinter.Devices
{
    public partial class Shtrih : IFiscalPrinter
    {
        /// <summary>
        /// Returns true only when the check closes. The receipt is passed by ref and is changed
        /// along the way: JobResult, the first item's name, each item's PaymentObjectId and the
        /// fiscal fields after a successful close. Any exception thrown inside the try is caught
        /// below, which cancels the check and returns false.
        /// </summary>
        public bool RefundFn105(ref Receipt receipt)
        {
            // result stays true unless the close fails or the exception handler runs; every other
            // failure returns false directly.
            bool result= true;
            Log.Information("Выполняется операция: Печать Возврата{NewLine} по ФФД 1.05 {@receipt}", Environment.NewLine, receipt);
            try
            {
                // CheckReceipt runs before the check is opened, so returning here leaves nothing
                // open on the register to cancel.
                if (!CheckReceipt(ref receipt))
                {
                    return false;
                }
                // The total comes from the first item's TotalSumBySno when UseSno is on, otherwise
                // from TotalSum. For example, with UseSno on, a first item whose TotalSumBySno is
                // 0 gives price 0 and the refund is rejected even if TotalSum is positive.
                // Items[0] is read directly, so an empty item list throws and ends in the
                // exception handler.
                double price = Convert.ToDouble(ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                
                // быстрая проверку на отрицательную стоимость
                if (price <= 0)
                {
                    // This return also happens before OpenCheck, so no cancel is needed.
                    receipt.JobResult = $"Получена общая нулевая либо отрицательная цена {price}!";
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", price);
                    return false;
                }

                //================ НАЧАЛО ПЕЧАТИ ЧЕКА
                #region

                if (ShtrihConfig.LogoHeight > 0)
                {
                    // The clamp writes back into ShtrihConfig, so a configured height above 200
                    // stays at 200 for every later call as well.
                    if (ShtrihConfig.LogoHeight > 200)
                    {
                        ShtrihConfig.LogoHeight = 200;
                    }
                    // печатаем логотип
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
                    // The cliché, like the voucher block below, is printed before OpenCheck, ahead
                    // of the check itself.
                    PrintCustomCliche(ref receipt);
                }

                //================ ПРОВЕРЯЕМ НАЛИЧИЕ ДАННЫХ АВАНСА / ВАУЧЕРА ================
                if (receipt.Voucher?.Number != null && receipt.Voucher.Number.Length > 0)
                {
                    // Voucher info prints only when the voucher number is non-null and non-empty;
                    // a null Voucher stops the test at the null-conditional access.
                    PrintVoucherInfo(ref receipt); // Печать данных о предоплате
                }
                //================================ОТКРЫТИЕ ЧЕКА
                int TaxSystemNum = receipt.Items[0].TaxSystemNum;
                // Only the first item's TypeCheck and tax system decide the system for the whole
                // check. When TypeCheck is 2 or 5, or the tax system is NotSet, SnoDefault from
                // the configuration is used instead, and the chosen number later becomes
                // Driver.TaxType for every item.
                if (receipt.Items[0].TypeCheck == 2 || receipt.Items[0].TypeCheck == 5 || TaxSystemNum == (int)TaxSystems.NotSet)
                {
                    // если чек закрытия аванса или выполняем расчет по не заведенной системе - контрольная лента покажет ее как СНО 0 - ОСН
                    TaxSystemNum = ShtrihConfig.SnoDefault;

                    if (receipt.Items[0].TypeCheck == 5) // Проверка типа чека  2-возврат, 5-возврат аванса
                    {
                        // For an advance refund the first item's name is extended with the guest
                        // account and invoice, for example item "Deposit", account 42 and invoice
                        // 7 give "Deposit по счету № 42 / 7". The change is made on the receipt
                        // object, so the caller sees it too.
                        var desc = $"{receipt.Items[0].Item} по счету № {receipt.GuestAccountId} / {receipt.Items[0].InvoiceNumber}";
                        receipt.Items[0].Item = desc;
                    }
                }
                // CheckType has to be set before OpenCheck, which uses it to open the check as a
                // refund.
                Driver.CheckType = 2; // тип чека — возврат прихода
                // From here on the register holds an open check, so every early return below calls
                // CancelCheck first.
                if (Driver.OpenCheck() != 0)
                {
                    // Чек не открылся...
                    var error = Driver.ResultCodeDescription;
                    var info = string.Format("Проблемы при открытии чека возврата продажи : [{0}]  {1}", Driver.ResultCode, error);
                    Log.Warning("Проблемы при открытии чека возврата продажи : [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, error);
                    // The status line gets the code and the description, while JobResult below
                    // keeps only the description text.
                    StatusInfo(info);
                    receipt.JobResult = error;
                    return false;
                }

                // Tag failures here and in the following tag blocks are logged and shown through
                // StatusInfo but never stop the refund.
                if (receipt.Internet)
                {
                    // интернет-операция (1125)
                    Driver.TagNumber = 1125;
                    // The internet flag is sent as a byte tag with value 1.
                    Driver.TagType = (int)FFDTagType.Byte;
                    Driver.TagValueInt = 1;
                    if (Driver.FNSendTag() != 0)
                    {
                        var xError = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке установить признак интернет-расчета (тег 1125) ошибка: {Info}", xError);
                        StatusInfo(xError);
                    }
                }
                // The place of settlement is sent only for internet receipts with a non-empty
                // PaymentsPlace.
                if (receipt.Internet && !string.IsNullOrEmpty(receipt.PaymentsPlace))
                {
                    // Id наименования интернет-сайта (1187)
                    Driver.TagNumber = 1187;
                    Driver.TagType = (int)FFDTagType.String;
                    Driver.TagValueStr = receipt.PaymentsPlace;
                    if (Driver.FNSendTag() != 0)
                    {
                        var xError = Driver.ResultCodeDescription;
                        Log.Warning("");
                        Log.Warning("При попытке указать место расчетов (тег 1187) ошибка: {Info}", xError);
                        StatusInfo(xError);
                    }
                }
                // A null or empty ConsumerAddress skips the buyer's contact.
                if (receipt.ConsumerAddress?.Length > 0) // определяем покупателя по указанному в кассовом плагине адресу
                {
                    // передать телефон покупателя / email адрес из настроек
                    Driver.CustomerEmail = receipt.ConsumerAddress;
                    // When the register answers that only a phone or only an email is allowed and
                    // the receipt is an internet one, the address is split on spaces and only the
                    // first part is sent again; for example "X Y" is retried as "X". A single-part
                    // address is not retried, and the result of the retry is not checked here.
                    if (Driver.FNSendCustomerEmail() == (int)ECRAnswerError.TagMustOnlyPhoneOrEmail && receipt.Internet)
                    {
                        //ошибка: если указали email, но для чека требуется указать телефон и наоборот
                        var inList = receipt.ConsumerAddress.Split(' ');
                        if (inList.Length > 1)
                        {
                            Log.Warning("При заполнении тега 1008 получили ошибку 51, требуется использовать либо номер телефона, либо email");
                            Log.Warning("Будет использован: {X}", inList[0]);
                            Driver.CustomerEmail = inList[0];
                            Driver.FNSendCustomerEmail();
                        }
                    }
                    // The e-receipt setup is nested inside the address check, so it runs only when
                    // ConsumerAddress is non-empty.
                    if (receipt.IsEReceipt)
                    {
                        // The admin password Na must be set before writing table 17. After the
                        // write, the password is switched to the cashier's (Nu) for the rest of
                        // the check. Both must parse as integers or the open check is cancelled.
                        if (int.TryParse(receipt.Na, out int password))
                        {
                            Driver.Password = password;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль администратора!";
                            Log.Error("Некорректный пароль администратора!");
                            // This return happens after OpenCheck succeeded, so the check is
                            // cancelled first.
                            Driver.CancelCheck();
                            return false;
                        }
                        // Настраиваем в системных таблицах передачу только электронного чека (плюс бумажный, если указали) 
                        // Таблица 17, Ряд 1, Поле 7, Значение 1 - только электронный чек
                        Driver.TableNumber = 17;
                        Driver.RowNumber = 1;
                        Driver.FieldNumber = 7;
                        Driver.ValueOfFieldInteger = 1;
                        // GetFieldStruct runs before WriteTable for the same table, row and field;
                        // its failure is only logged and the write is still attempted.
                        if (Driver.GetFieldStruct() != 0)
                        {
                            Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                        if (Driver.WriteTable() != 0)
                        {
                            Log.Warning("Проблемы при назначении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }

                        // The same password variable is reused for the second parse, replacing the
                        // value set from the first one.
                        if (int.TryParse(receipt.Nu, out password))
                        {
                            Driver.Password = password;
                        }
                        else
                        {
                            receipt.JobResult = "Некорректный пароль кассира!";
                            Log.Error("Некорректный пароль кассира!");
                            Driver.CancelCheck();
                            return false;
                        }
                        // These four tags are sent here at receipt level, and the same four are
                        // sent again after each registered item in the loop below.
                        if (receipt.CashierINN?.Length > 0)
                        {
                            Driver.TagNumber = 1203;
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.CashierINN;
                            if (Driver.FNSendTag() != 0)
                            {
                                var xError = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", xError);
                                StatusInfo(xError);
                            }
                        }
                        if (receipt.CashierFio?.Length > 0)
                        {
                            Driver.TagNumber = 1021;
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.CashierFio;
                            if (Driver.FNSendTag() != 0)
                            {
                                var xError = Driver.ResultCodeDescription;
                                Log.Warning("");
                                Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", xError);
                                StatusInfo(xError);
                            }
                        }
                        if (receipt.PayerINN?.Length > 0)
                        {
                            Driver.TagNumber = 1228;
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.PayerINN;
                            if (Driver.FNSendTag() != 0)
                            {
                                var xError = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", xError);
                                StatusInfo(xError);
                            }
                        }
                        if (receipt.PayerName?.Length > 0)
                        {
                            Driver.TagNumber = 1227;
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.PayerName;
                            if (Driver.FNSendTag() != 0)
                            {
                                var xError = Driver.ResultCodeDescription;
                                Log.Warning("");
                                Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", xError);
                                StatusInfo(xError);
                            }
                        }
                    }
                    // ResultCode reflects whichever driver call ran last in this block, which may
                    // be a tag send or table write rather than the address send.
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }

                // Tag 1192 is sent only when it is enabled in the configuration and the incoming
                // receipt carries a positive FiscalDocNumber; on a successful close that same
                // field is overwritten with the new document number.
                if(ShtrihConfig.Use1192Tag && receipt.FiscalDocNumber > 0)
                {
                    // запишем в 1192
                    Log.Debug("Заносим в тэг 1192 значение: {Fd}", receipt.FiscalDocNumber);
                    Driver.TagNumber = 1192;
                    Driver.TagType = (int)FFDTagType.String;
                    Driver.TagValueStr = receipt.FiscalDocNumber.ToString();
                    // Unlike the other receipt-level tags above, 1192 is sent with
                    // FNSendTagOperation rather than FNSendTag.
                    if (Driver.FNSendTagOperation() != 0)
                    {
                        var xError = Driver.ResultCodeDescription;
                        Log.Warning("При попытке назначить тег 1192 ошибка: {Info}", xError);
                        StatusInfo(xError);
                    }
                    else
                    {
                        Log.Debug("Успешно занесли {Fd} в тег 1192", receipt.FiscalDocNumber);
                    }
                }

                decimal totalChecked = 0M;
                // ================ НАЧАЛО ЗАПОЛНЕНИЯ ДАННЫХ ВОЗВРАТА
                foreach (var data in receipt.Items)
                {
                    // цена (конвертируем в десятичный тип для проверки)
                    decimal itemPrice = data.Price;
                    if (itemPrice <= 0M)
                    {
                        receipt.JobResult = $"Получена нулевая либо отрицательная цена на услугу {data.Item}!";
                        Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", itemPrice, data.Item);
                        continue; // не выдаем услуги чека с нулевой либо отрицательной ценой
                    }

                    // Name, unit price and quantity stay on Driver until FNOperation below reads
                    // them for this item.
                    Driver.StringForPrinting = data.Item;    // название услуги
                    Driver.Price = itemPrice;               // цена услуги за единицу
                    Driver.Quantity = data.Quantity;        // количество
                    totalChecked += (itemPrice * (decimal)data.Quantity);

                    // ============ Установка Номера позиции в Таблице Ставок НДС для услуги
                    if(data.TypeCheck == 2 || data.TypeCheck == 5 || (ShtrihConfig.CmdSource.Equals("JalrevexWebClient") && ShtrihConfig.UseJalrevexLocalNDS))
                    {
                        // The fixed VatDefault position is used for refund types 2 and 5, and also
                        // when both the command source and the local-VAT setting in the condition
                        // match; otherwise SetTax picks the position from the item's NDSPrint.
                        Log.Information("Применяем НДС заданный в модуле. Позиция налога (VatDefault) №: {TaxTypeNumber} для Возврата Аванса или Сальдо счета", ShtrihConfig.VatDefault);
                        Driver.Tax1 = ShtrihConfig.VatDefault;
                    } else {
                        // The second argument is true only when the receipt is a full-prepayment
                        // refund and UseFullPrepaymentNDS is on.
                        SetTax(data.NDSPrint, receipt.IsRefundFullPrepayment && ShtrihConfig.UseFullPrepaymentNDS, false);
                    }

                    // Признак способа расчета - тег 1214 (полный расчет)
                    Driver.PaymentTypeSign = 4;
                    // Признак предмета расчета - тег 1212
                    ////////// определение и назначение Кода Предмета Расчета - ФФД >= 1.05
                    if (data.PaymentObjectId == 0)
                    {
                        // An explicit PaymentObjectId wins; the string code is mapped only while
                        // the id is still 0.
                        if (data.PaymentObject?.Length > 0)
                        {
                            // Each known code maps to a fixed id from 1 to 26, for example
                            // "service" gives 4 and "deposit" gives 19. The id is written back
                            // into the item, so a later call with the same receipt skips this
                            // mapping.
                            switch (data.PaymentObject)
                            {
                                case "commodity":
                                    data.PaymentObjectId = 1;
                                    break;
                                case "excise":
                                    data.PaymentObjectId = 2;
                                    break;
                                case "job":
                                    data.PaymentObjectId = 3;
                                    break;
                                case "service":
                                    data.PaymentObjectId = 4;
                                    break;
                                case "gamblingBet":
                                    data.PaymentObjectId = 5;
                                    break;
                                case "gamblingPrize":
                                    data.PaymentObjectId = 6;
                                    break;
                                case "lottery":
                                    data.PaymentObjectId = 7;
                                    break;
                                case "lotteryPrize":
                                    data.PaymentObjectId = 8;
                                    break;
                                case "intellectualActivity":
                                    data.PaymentObjectId = 9;
                                    break;
                                case "payment":
                                    data.PaymentObjectId = 10;
                                    break;
                                case "agentCommission":
                                    data.PaymentObjectId = 11;
                                    break;
                                case "composite":
                                    data.PaymentObjectId = 12;
                                    break;
                                case "another":
                                    data.PaymentObjectId = 13;
                                    break;
                                case "proprietaryLaw":
                                    data.PaymentObjectId = 14;
                                    break;
                                case "nonOperatingIncome":
                                    data.PaymentObjectId = 15;
                                    break;
                                case "otherContributions":
                                    data.PaymentObjectId = 16;
                                    break;
                                case "merchantTax":
                                    data.PaymentObjectId = 17;
                                    break;
                                case "resortFee":
                                    data.PaymentObjectId = 18;
                                    break;
                                case "deposit":
                                    data.PaymentObjectId = 19;
                                    break;
                                case "consumption":
                                    data.PaymentObjectId = 20;
                                    break;
                                case "soleProprietorCPIContributions":
                                    data.PaymentObjectId = 21;
                                    break;
                                case "cpiContributions":
                                    data.PaymentObjectId = 22;
                                    break;
                                case "soleProprietorCMIContributions":
                                    data.PaymentObjectId = 23;
                                    break;
                                case "cmiContributions":
                                    data.PaymentObjectId = 24;
                                    break;
                                case "csiContributions":
                                    data.PaymentObjectId = 25;
                                    break;
                                case "casinoPayment":
                                    data.PaymentObjectId = 26;
                                    break;
                                default:
                                    // An unknown code leaves PaymentObjectId at 0, and that 0 is
                                    // passed to the driver below.
                                    Log.Warning("Получен необрабатываемый код предмета расчета (тег 1212): " + data.PaymentObject);
                                    break;
                            }
                            Log.Debug("Назначен Id = {Id} для Предмета расчета: {Pm}", data.PaymentObjectId, data.PaymentObject);
                        }
                    }
                    // The item's id is applied first and may be replaced by the overrides that
                    // follow.
                    Driver.PaymentItemSign = data.PaymentObjectId;

                    // The overrides run in a fixed order and the last one that matches wins. The
                    // default payment-type sign 4 is replaced for TypeCheck 5, then for a
                    // full-prepayment refund, and finally becomes 2 when PaymentMethod is
                    // "prepayment". For example, a type 5 item on a full-prepayment receipt with
                    // PaymentMethod "prepayment" ends with PaymentTypeSign 2 and the
                    // advance-payment item sign.
                    if (data.TypeCheck == 5)
                    {
                        // отдельный признак для авансового возврата сальдо - посылаем «Аванс» и «Платеж»
                        // Признак способа расчета - тег 1214
                        Driver.PaymentTypeSign = (int)RBSPaymentType.advance;
                        // Признак предмета расчета - тег 1212
                        Driver.PaymentItemSign = (int)PaymentItem.AdvancePayment; // Выплата, выдача аванса
                    }
                    if (receipt.IsRefundFullPrepayment)
                    {
                        // Признак способа расчета - тег 1214
                        Driver.PaymentTypeSign = (int)RBSPaymentType.fullPrepayment; // Признак способа расчета - тег 1214
                        // Признак предмета расчета - тег 1212
                        Driver.PaymentItemSign = (int)PaymentItem.AdvancePayment; // Выплата, выдача аванса
                    }

                    // определяем метод оплаты
                    if (!string.IsNullOrEmpty(receipt.PaymentMethod) && receipt.PaymentMethod.Equals("prepayment"))
                    {
                        // если указан тип авансового платежа - обрабатываем его отдельно
                        Driver.PaymentTypeSign = 2;
                    }

                    // регистрация услуги
                    if (Driver.FNOperation() != 0)
                    {
                        // A failed item registration cancels the whole open check, so the refund
                        // is never closed with only some of its items.
                        var error = Driver.ResultCodeDescription;
                        string info = $"Проблемы при регистрации услуги: [{Driver.ResultCode}]  {error}";
                        Log.Warning("Проблемы при регистрации услуги: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, error);
                        StatusInfo(info);
                        receipt.JobResult = error;
                        Driver.CancelCheck();
                        return false;
                    }

                    // The cashier and payer tags are repeated after every registered item, in
                    // addition to the receipt-level copies sent earlier for e-receipts.
                    if (receipt.CashierFio?.Length > 0)
                    {
                        Driver.TagNumber = 1021;
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.CashierFio;

                        if (Driver.FNSendTag() != 0)
                        {
                            var xError = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", xError);
                            StatusInfo(xError);
                        }
                    }
                    if (receipt.CashierINN?.Length > 0)
                    {
                        // запишем в тег 1203 (ИНН кассира/администратора) сразу после регистрации позиции
                        Driver.TagNumber = 1203;
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.CashierINN;  // должны быть только цифры
                        if (Driver.FNSendTag() != 0)
                        {
                            var xError = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", xError);
                            StatusInfo(xError);
                        }
                    }

                    if (receipt.PayerINN?.Length > 0)
                    {
                        // запишем в тег 1228 (ИНН плательщика)
                        Driver.TagNumber = 1228;
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.PayerINN;  // должны быть только цифры
                        if (Driver.FNSendTag() != 0)
                        {
                            var xError = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", xError);
                            StatusInfo(xError);
                        }
                    }

                    if (receipt.PayerName?.Length > 0)
                    {
                        // запишем в тег 1227 (наименование плательщика)
                        Driver.TagNumber = 1227;
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.PayerName;
                        if (Driver.FNSendTag() != 0)
                        {
                            var xError = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", xError);
                            StatusInfo(xError);
                        }
                    }

                    // назначаем сумму расчета по способу Сумма1 - Сумма16 + Тип чека
                    Driver.Summ1 = 0;  // наличными
                    // All sixteen payment sums are zeroed on each pass, so only the slot chosen
                    // below carries an amount.
                    Driver.Summ2 = 0;  // электронными
                    Driver.Summ3 = 0;  // предварительная оплата (аванс)
                    Driver.Summ4 = 0;  // последующая оплата (кредит)
                    Driver.Summ5 = 0;  // иная форма оплаты (встречное предоставление)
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
                    // узнаем общую сумму чека -  с учетом СНО и положения ФР согласно настроек кассового плагина JALREVEX
                    decimal paymentAmount = ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum;
                    // The amount is the whole receipt total, not this item's price, and it is the
                    // same on every pass. Values set here remain on Driver after the loop, so
                    // FNCloseCheckEx sees those left by the last processed item. For example,
                    // TypeClosePayment Electronically with a total of 1500 puts 1500 into Summ2
                    // and leaves the others at 0.
                    switch (receipt.TypeClosePayment)
                    {
                        case (int)TypeClosePayment.Cash:
                            Driver.Summ1 = paymentAmount;  // наличными
                            break;
                        case (int)TypeClosePayment.Electronically:
                            Driver.Summ2 = paymentAmount;  // электронными
                            break;
                        case (int)TypeClosePayment.Supply:
                            Driver.Summ3 = paymentAmount;  // предварительная оплата (аванс)
                            break;
                        case (int)TypeClosePayment.Subsequent:
                            Driver.Summ4 = paymentAmount;  // последующая оплата (кредит)
                            break;
                        case (int)TypeClosePayment.Other:
                            Driver.Summ5 = paymentAmount;  // иная форма оплаты (встречное предоставление)
                            break;
                        case (int)TypeClosePayment.Setoff:
                            Driver.Summ6 = paymentAmount;
                            break;
                        case (int)TypeClosePayment.CommitmentOfDebt7:
                            Driver.Summ7 = paymentAmount;
                            break;
                        case (int)TypeClosePayment.CommitmentOfDebt8:
                            Driver.Summ8 = paymentAmount;
                            break;
                        case (int)TypeClosePayment.CommitmentOfDebt9:
                            Driver.Summ9 = paymentAmount;
                            break;
                        default:
                            // An unsupported type leaves every sum at zero.
                            Log.Warning("Неподдерживаемый тип оплаты {TypeClosePayment} (закрытие чека)", receipt.TypeClosePayment);
                            break;
                    }
                    // Rounding and all six tax amounts are cleared on each pass before the
                    // optional VAT amount below is set.
                    Driver.RoundingSumm = 0;
                    Driver.TaxValue1 = 0;  // сумма для налога 1
                    Driver.TaxValue2 = 0;  // сумма для налога 2
                    Driver.TaxValue3 = 0;  // сумма для налога 3
                    Driver.TaxValue4 = 0;  // сумма для налога 4
                    Driver.TaxValue5 = 0;  // сумма для налога 5
                    Driver.TaxValue6 = 0;  // сумма для налога 6

                    // ищем дату сейчас  и 01.01.2019
                    Log.Debug("Возврат в 2019 году по ставке 18% БУДЕТ: {TaxSum}", paymentAmount * 18 / 118);
                    DateTime dtNow = DateTime.Now;
                    DateTime dt2019Start = new DateTime(2019, 1, 1);
                    // The amount is computed only for an item whose NDSPrint is exactly 18, and
                    // only after the fixed cutoff date. It is extracted from the whole receipt
                    // amount, for example 1180 * 18 / 118 = 180, and placed in TaxValue1.
                    if (dtNow > dt2019Start && data.NDSPrint == 18M && data.NDSPrint > 0M)
                    {
                        Driver.TaxValue1 = paymentAmount * 18 / 118;
                    }

                    // TaxType comes from the number chosen before OpenCheck, so every item carries
                    // the same tax system.
                    Driver.TaxType = GetShtrihSno(TaxSystemNum);
                    // Clears the item name left in the shared property so that later driver calls
                    // do not reuse it.
                    Driver.StringForPrinting = "";

                    // Запись информации составного тега 1224 - Сведения о поставщике
                    if (data.SupplierInfo != null)
                    {
                        Driver.TagNumber = 1222; // Запись информации тега 1222 - Признак Агента
                        Driver.TagType = (int)FFDTagType.Byte;
                        // The agent sign is the commission-agent value when AgentType is
                        // "commissionAgent", otherwise "another".
                        Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another;
                        if (Driver.FNSendTagOperation() != 0)
                        {
                            var xError = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", xError);
                            StatusInfo(xError);
                        }
                        Driver.TagNumber = 1226; // Запись информации тега 1226 - ИНН поставщика
                        Driver.TagType = (int)FFDTagType.String;
                        // The supplier INN comes from the item's own SupplierInfo, so items in one
                        // check can name different suppliers.
                        Driver.TagValueStr = data.SupplierInfo.Inn;
                        if (Driver.FNSendTagOperation() != 0)
                        {
                            var xError = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", xError);
                            StatusInfo(xError);
                        }
                        Driver.TagNumber = 1224; // Создание начала составного тега 1224 - Сведения о поставщике
                        // Tags 1171 and 1225 added after FNBeginSTLVTag are collected into
                        // composite tag 1224 until it is sent below.
                        Driver.FNBeginSTLVTag();

                        // определяем - печатаем все или только ИНН
                        if (!ShtrihConfig.AgentPrintOnlyINN) // Не отправлять 1171 и 1225 в ФНС
                        {
                            Driver.TagNumber = 1171; // Добавление информации тега 1171 - Телефон поставщика
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = data.SupplierInfo.HotelPhone;
                            if (Driver.FNAddTag() != 0)
                            {
                                var xError = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", xError);
                                StatusInfo(xError);
                            }
                        }
                        if (!ShtrihConfig.AgentPrintOnlyINN) // Не отправлять 1171 и 1225 в ФНС
                        {
                            Driver.TagNumber = 1225; // Добавления информации составного тега 1224 - Сведения о поставщике
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = data.SupplierInfo.Title;
                            if (Driver.FNAddTag() != 0)
                            {
                                var xError = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", xError);
                                StatusInfo(xError);
                            }
                        }
                        // TagNumber has to be set back to 1224 because the added tags overwrote
                        // it, and FNSendSTLVTagOperation sends the collected composite under that
                        // number.
                        Driver.TagNumber = 1224;
                        if (Driver.FNSendSTLVTagOperation() != 0)
                        {
                            var xError = Driver.ResultCodeDescription;
                            Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", xError);
                            StatusInfo(xError);
                        }
                    }
                    else
                    {
                        // Without per-item supplier data, the hotel fields of the receipt are
                        // used, but only when the default-agent setting is on and HotelName is
                        // non-empty; otherwise no agent tags are sent for this item.
                        if (ShtrihConfig.JalrevexUseDefaultAgent && !string.IsNullOrEmpty(receipt.HotelName))
                        {
                            // устанавливаем не кодируемые теги 1222 и 1226 - не зависят от Online/Offline
                            Driver.TagNumber = 1222; // Запись информации тега 1222 - Признак Агента
                            Driver.TagType = (int)FFDTagType.Byte;
                            Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another;
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                var xError = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", xError);
                                StatusInfo(xError);
                            }
                            Driver.TagNumber = 1226; // Запись информации тега 1226 - ИНН поставщика
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.HotelInn;
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                var xError = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", xError);
                                StatusInfo(xError);
                            }
                            // устанавливаем кодируемые теги 1224 - Данные поставщика, формируемые по шаблону ФФД 1.05
                            Driver.TagNumber = 1224; // Создание начала составного тега 1224 - Сведения о поставщике
                            // The same begin, add and send sequence as above, filled from the
                            // receipt's hotel fields instead of the item's supplier data.
                            Driver.FNBeginSTLVTag();
                            
                            // пробуем добавить сведения о ЛОКАЛЬНОМ Агенте - отель
                            if (!ShtrihConfig.AgentPrintOnlyINN) // Не отправлять 1171 и 1225 в ФНС
                            {
                                Driver.TagNumber = 1171; // Добавление информации тега 1171 - Телефон поставщика
                                Driver.TagType = (int)FFDTagType.String;
                                Driver.TagValueStr = receipt.HotelPhone;
                                if (Driver.FNAddTag() != 0)
                                {
                                    var xError = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", xError);
                                    StatusInfo(xError);
                                }
                            }
                            if (!ShtrihConfig.AgentPrintOnlyINN) // Не отправлять 1171 и 1225 в ФНС
                            {
                                Driver.TagNumber = 1225; // Добавления информации составного тега 1224 - Сведения о поставщике
                                Driver.TagType = (int)FFDTagType.String;
                                Driver.TagValueStr = receipt.HotelName;
                                if (Driver.FNAddTag() != 0)
                                {
                                    var xError = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", xError);
                                    StatusInfo(xError);
                                }
                            }
                            Driver.TagNumber = 1224;
                            if (Driver.FNSendSTLVTagOperation() != 0)
                            {
                                var xError = Driver.ResultCodeDescription;
                                Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", xError);
                                StatusInfo(xError);
                            }
                            Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика / ) для локального Агента.");
                        }
                    }
                }

                //================ ПЕЧАТАЕМ ДАННЫЕ О ГОСТЕ НА ЧЕКЕ
                if(ShtrihConfig.PrintGuestInfoOnCheck)
                {
                    // After all items are registered, guest details, stay periods, pre-item text
                    // and QR codes are printed inside the open check, each only when its setting
                    // or data is present.
                    PrintGuestInfoOnCheck(ref receipt);
                }
                //================ ПЕЧАТАЕМ ДАННЫЕ О ПЕРИОДАХ ПРОЖИВАНИЯ ГОСТЯ НА ЧЕКЕ (ЕСЛИ УКАЗАНО В НАСТРОЙКАХ)
                if (ShtrihConfig.PrintGuestPeriodsInfoOnCheck)
                {
                    PrintGuestPeriodsInfoOnCheck(ref receipt);
                }

                //================ ПЕЧАТАЕМ ДАННЫЕ ТЕКСТА, ПЕРЕД ALL_ITEMS_NM ================
                if (receipt.PreItems != null && receipt.PreItems.Length > 0)
                {
                    PrintCustomTextInCheck(ref receipt);
                }

                //================ ПЕЧАТАЕМ QR КОДЫ, ПЕРЕДАННЫЕ С АВАНСОМ / ВАУЧЕРОМ ================
                if(receipt.QrCodeID != null && receipt.QrCodeID.Length > 0 && receipt.QrCodeID[0].Length > 0)
                {
                    // QR codes print only when the array exists, is non-empty and its first entry
                    // is non-empty; later entries are not tested here.
                    PrintQrIdsInfoOnCheck(ref receipt);
                }

                //================ ПЕЧАТАЕМ ДАННЫЕ ИЗ ЧЕКА-ОСНОВАНИЯ (IsRefundFullPrepayment)
                if (ShtrihConfig.UseWebKassa)
                {
                    // A string payload is used only if it contains all five markers NUM:, RNM:,
                    // DATETIME:, TOTAL: and ISOFF:; anything else falls through to the basis
                    // object below.
                    var str = receipt.Payload as string;
                    if (str != null && !string.IsNullOrEmpty(str) && 
                        str.Contains("NUM:") && str.Contains("RNM:") && str.Contains("DATETIME:") && str.Contains("TOTAL:") && str.Contains("ISOFF:") )
                    {
                        // The result of PrintWebKassaCheckStr is not checked, so the flow goes
                        // straight on to closing the check.
                        PrintWebKassaCheckStr(str);
                    } else
                    {
                        // варианты не ситемы - формируем по умолчанию, для печати чека-основания
                        ReceiptBasisInfo rb = new ReceiptBasisInfo{ Rnm = ModelRNM, Total = receipt.TotalSum.ToString(System.Globalization.CultureInfo.InvariantCulture) };
                        // The default basis holds the register's RNM and the receipt total in
                        // invariant culture, for example 1500.5 becomes "1500.5"; a
                        // ReceiptBasisInfo payload replaces it entirely.
                        if (receipt.Payload is ReceiptBasisInfo)
                        {
                            ReceiptBasisInfo rbo = receipt.Payload as ReceiptBasisInfo;
                            rb = rbo;
                        }
                        // A failure here cancels the open check; if the cancel also fails,
                        // JobResult is replaced with a message that names both failures.
                        if (!PrintWebKassaCheckBasis(rb))
                        {
                            receipt.JobResult = "Не удалось сформировать данные чека-основания!";
                            // попробуем  прервать открытый чек, затем вернуть ответ на сбой
                            if (Driver.CancelCheck() != 0)
                            {
                                Log.Warning("Не удалось отменить открытый чек!");
                                receipt.JobResult = "Не удалось сформировать данные чека-основания и отменить открытый чек!";
                            }
                            return false;
                        }
                    }
                }

                //================ ЗАВЕРШЕНИЕ ЧЕКА
                if (Driver.FNCloseCheckEx() != 0)
                {
                    // Ошибка при закрытии чека
                    var error = Driver.ResultCodeDescription;
                    // A close failure sets result to false but does not call CancelCheck, unlike
                    // the other failures after OpenCheck.
                    string info = string.Format("Ошибка при закрыти чека платежа: [{0}]  {1}", Driver.ResultCode, error);
                    Log.Warning("Ошибка при закрыти чека платежа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, error);
                    StatusInfo(info);
                    receipt.JobResult = error;
                    result = false;
                } else {
                    // вычитываем данные чека для передачи в Garmevan - ФПД, ФД, дату/время и т.п.
                    var xDateTime = DateTime.Now.ToString(IFiscalPrinter.documentDateTimeFormat);
                    Log.Debug("Номер ФПД: {Fp} ФД: {Fd} Дата: {DT}", Driver.FiscalSignAsString, Driver.DocumentNumber, xDateTime);
                    // On success the new document number, fiscal sign and a timestamp are copied
                    // back into the receipt for the caller. The timestamp is the local clock at
                    // this moment formatted with documentDateTimeFormat, not a value read from the
                    // register.
                    receipt.FiscalDocNumber = Driver.DocumentNumber;
                    receipt.DocumentFiscalSign = Driver.FiscalSignAsString;
                    receipt.DocumentDateTime = xDateTime;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception inside the try ends here, including one thrown before OpenCheck:
                // the message goes into JobResult, CancelCheck is called and false is returned.
                receipt.JobResult = "Ошибка при обработке чека Возврата! " + ex.Message;
                Log.Error(ex, "Ошибка при обработке чека Возврата! {@receipt}", receipt);
                Driver.CancelCheck();
                result = false;
            }
            // возвращаем результат
            return result;
        }

        /// <summary>
        /// Возврат по ФФД 1.1 (в разработке)
        /// </summary>
        public bool RefundFn110(ref Receipt receipt)
        {
            // Always returns false after writing the same message to JobResult, the status line
            // and the log; the register is not contacted and the receipt is otherwise left
            // unchanged.
            bool result = false;
            receipt.JobResult = "ФФД 1.1 в разработке!";
            StatusInfo("ФФД 1.1 в разработке!");
            Log.Warning("ФФД 1.1 в разработке!");
            return result;
        }
    }
}
