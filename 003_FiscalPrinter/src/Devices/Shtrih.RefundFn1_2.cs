/*
 * Fiscalizes a refund-of-sale receipt on the fiscal register for FFD 1.2 through Driver: values
 * are assigned to its properties, then an operation such as OpenCheck, FNSendTag or FNOperation is
 * called and its result code is checked. RefundFn1_2 validates the receipt, prints the logo,
 * cliché and voucher, settles the tax system, hands marked items to MarkingCodeProcessing and
 * opens the receipt. It then sends receipt-level tags, registers each item with its tax, payment
 * type, marking code and agent data, prints optional guest, QR and basis blocks, and closes. The
 * receipt is passed by ref and changed along the way: JobResult, the first item's name, payment
 * object ids, marking hex and, after a good close, the fiscal number, sign and time. Failed item,
 * marking or basis steps cancel the open receipt, and the finally block clears the marking buffer
 * whenever codes were handed over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Net.Security;
using System.Security.Authentication;
using System.Windows.Forms;
using System.Drawing.Printing;
using PMSDefinitions;

namespace FiscalPrinter
{
    namespace Devices
    {
        public partial class Shtrih : IFiscalPrinter
        {
            /// <summary>
            /// Returns true only when FNCloseCheckEx succeeds and no exception occurs. Validation
            /// failure, a non-positive total, a failed open, a failed item or marking code, a
            /// failed basis block or an exception all give false, and most of these paths also put
            /// the reason into receipt.JobResult. Because the receipt is passed by ref, the caller
            /// sees every change made to it here, including the fiscal data written after a
            /// successful close.
            /// </summary>
            public bool RefundFn1_2(ref PMSDefinitions.Receipt receipt)
            {
                #region /// ================== Фискализация операции Возврата по 1.2 =================================

                // Early exits return false directly and never touch this variable; the finally
                // block still runs on those exits.
                bool opResult = true;

                // The {@receipt} placeholder logs the receipt as a structured object, so the log
                // shows the input exactly as it arrived, before CheckReceipt or any later step
                // changes it.
                Log.Information("Выполняется операция: Печать Возврата{NewLine} по ФФД 1.2 {@receipt}", Environment.NewLine, receipt);

                // Set only once MarkingCodeProcessing has been called. The finally block reads it,
                // so the driver's marking buffer is cleared on every way out of the method,
                // including early returns and exceptions.
                bool markingCodesSent = false;

                try
                {
                    // Runs before anything is printed or opened on the register, so returning here
                    // needs no CancelCheck.
                    if (!CheckReceipt(ref receipt))
                    {
                        return false;
                    }

                    // Chooses the total the receipt is judged by: with UseSno set, the first
                    // item's TotalSumBySno, otherwise receipt.TotalSum. Example: UseSno false and
                    // TotalSum 1500 give price 1500. The same choice is made again as a decimal
                    // when the payment sums are filled in.
                    double price = Convert.ToDouble(ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno: receipt.TotalSum);

                    // Nothing has been opened yet, so a zero or negative total ends the method
                    // without a cancel.
                    if (price <= 0)
                    {
                        receipt.JobResult = string.Format("Получена общая нулевая либо отрицательная цена {0}!", price);
                        Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", price);
                        // продолжать смысла нет!
                        return false;
                    }
                    // The logo prints before the receipt is opened, from graphics already held by
                    // the register; lines FirstLineNumber to LastLineNumber are drawn.
                    if (ShtrihConfig.LogoHeight > 0)
                    {
                        if (ShtrihConfig.LogoHeight > 200) ShtrihConfig.LogoHeight = 200; // Ограничение ФР по количеству строк графики

                        /// Установить номер первой печатаемой строки графики
                        Driver.FirstLineNumber = 1;
                        /// Установить номер последней печатаемой строки графики (см. свойство FirstLineNumber)
                        Driver.LastLineNumber = ShtrihConfig.LogoHeight;
                        /// печатает графику, ранее загруженную в ФР
                        Driver.Draw();
                        // A failed logo print is only logged; the refund goes on.
                        if (Driver.ResultCode != 0)
                        {
                            Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                    };
                    // The custom cliché is printed ahead of the fiscal receipt, like the logo.
                    if (ShtrihConfig.UseCustomCliche)
                    {
                        PrintCustomCliche(ref receipt);
                    }

                    // The ?. guard covers a null Voucher as well as a null Number; voucher text
                    // prints only for a non-empty number.
                    if (receipt.Voucher?.Number != null && receipt.Voucher.Number.Length > 0)
                    {
                        PrintVoucherInfo(ref receipt);
                    }

                    // The tax system comes from the first item alone and is used for the whole
                    // receipt when TaxType is set for each item.
                    int snoType = receipt.Items[0].TaxSystemNum;

                    /// Если не задано СНО в чеке или задано глобально, вместо СНО из чека подставляем умолчательное, заданное в конфигурации:
                    if (receipt.Items[0].TypeCheck == 2 || receipt.Items[0].TypeCheck == 5 || snoType == (int)TaxSystems.NotSet)
                    {
                        // Refunds of advance (TypeCheck 2), saldo (TypeCheck 5) and items with no
                        // tax system set all use the configured default. Example: TypeCheck 5 with
                        // any TaxSystemNum gives SnoDefault.
                        snoType = ShtrihConfig.SnoDefault;

                        if (receipt.Items[0].TypeCheck == 5) /// Сальдо
                        {
                            // Only the first item's name is rewritten, and the new name is stored
                            // back in the receipt. Example: Item "Остаток", GuestAccountId 77 and
                            // InvoiceNumber "A-1" give "Остаток по счету № 77 / A-1".
                            string saldoItem = string.Format("{0} по счету № {1} / {2}", receipt.Items[0].Item, receipt.GuestAccountId, receipt.Items[0].InvoiceNumber);
                            receipt.Items[0].Item = saldoItem;
                        }
                    }

                    /// Тип чека 0 — продажа, 1 — покупка, 
                    /// 2 — возврат продажи, 
                    /// 3 — возврат покупки, 
                    /// 4 — внесение,
                    /// 5 — выплата, 
                    /// 6 — выплата через операциониста
                    Driver.CheckType = 2;

                    if (receipt.Items != null)
                    {
                        // Gathers every item with a marking code type above zero. They are handed
                        // to MarkingCodeProcessing before OpenCheck, and each code is later sent
                        // again with FNSendItemBarcode right after its item is registered.
                        List<PMSDefinitions.ReceiptData> markingItems = new List<PMSDefinitions.ReceiptData>(
                            receipt.Items.Where(rc => rc.MarkingCodeType > 0)
                        );
                        // MarkingCodeProcessing runs only when at least one marked item exists,
                        // and only then does the finally block clear the marking buffer.
                        if (markingItems.Count > 0)
                        {
                            markingCodesSent = true;
                            MarkingCodeProcessing(markingItems);
                        }
                    }

                    // Opens the receipt with the CheckType set above. On failure the method
                    // returns false without issuing CancelCheck.
                    if (Driver.OpenCheck() != 0)
                    {
                        // The description is read once and reused for the status text and
                        // JobResult.
                        string resultCodeDescription = Driver.ResultCodeDescription;
                        string statusInfo = $"Проблемы при открытии чека возврата продажи : [{Driver.ResultCode}]  {resultCodeDescription}";
                        Log.Warning("Проблемы при открытии чека возврата продажи : [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, resultCodeDescription);
                        StatusInfo(statusInfo);
                        receipt.JobResult = resultCodeDescription;
                        return false;
                    }

                    // A failure to send the cashier name (tag 1021) is logged and shown through
                    // StatusInfo, but the receipt stays open and processing goes on.
                    if (receipt.CashierFio?.Length > 0)
                    {
                        // Тег 1021 с 1 формата ФН (ФФД < 1.05)
                        Driver.TagNumber = 1021;
                        // Receipt-level tags in this part follow the same order: TagNumber,
                        // TagType, then the value in TagValueStr or TagValueInt, then the send
                        // call.
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.CashierFio;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning($"");
                            Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }

                    // The cashier INN (tag 1203) follows the same rule: a rejected tag is reported
                    // but does not stop the refund.
                    if (receipt.CashierINN?.Length > 0)
                    {
                        // Тег 1203 с 1 формата ФН (ФФД >= 1.05)
                        Driver.TagNumber = 1203;
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.CashierINN;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }
                    // 1256	Данные о платежном агенте – составной реквизит, содержащий следующие субреквизиты:
                    // 1227  TagValueStr = Plater_name Имя плательщика – фамилия, имя, отчество (при наличии), паспортные данные
                    // 1228  TagValueStr = Plater_inn  ИНН плательщика
                    if (receipt.PayerName?.Length > 0 || receipt.PayerINN?.Length > 0)
                    {
                        // Tag 1256 is a composite: FNBeginSTLVTag leaves an ID in TagID, and each sub-tag
                        // added with FNAddTag must carry that ID in TagID. FNSendSTLVTag then
                        // sends the whole group, and TagNumber must be set back to 1256 before
                        // that call.
                        Driver.TagNumber = 1256;
                        //Возвращает начало составного тега и его номер
                        Driver.FNBeginSTLVTag(); int CTagID = Driver.TagID;

                        // Each sub-tag is added only when its own value is non-empty, so the
                        // composite can carry the name, the INN or both.
                        if (receipt.PayerName?.Length > 0)
                        {
                            Driver.TagID = CTagID;
                            Driver.TagNumber = 1227;
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.PayerName;
                            if (Driver.FNAddTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning($"");
                                Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            else
                            {
                                Log.Debug("ФИО, паспортные данные Плательщика (тег 1227 из состава тега 1256) успешно присвоены.");
                            }
                        }
                        // A rejected payer INN is reported like the name; the composite is still
                        // sent with whatever sub-tags were accepted.
                        if (receipt.PayerINN?.Length > 0)
                        {
                            Driver.TagID = CTagID;
                            Driver.TagNumber = 1228;
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.PayerINN;
                            if (Driver.FNAddTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            else
                            {
                                Log.Debug("ИНН  Плательщика (тег 1228 из состава тега 1256) успешно присвоен.");
                            }
                        }
                        // Достигнут конец составного тега
                        Driver.TagNumber = 1256;
                        // The flow goes on whatever this call returns.
                        Driver.FNSendSTLVTag();
                    }

                    // Tag 1125 is sent as a single byte with value 1, and only when
                    // receipt.Internet is true; a false flag sends nothing.
                    if (receipt.Internet)
                    {
                        // Тег 1125 (ФФД >= 1.05)
                        // Признак проведения денежного расчета через Интернет.
                        Driver.TagNumber = 1125;
                        Driver.TagType = (int)FFDTagType.Byte;
                        Driver.TagValueInt = 1;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning($"");
                            Log.Warning("При попытке установить признак интернет-расчета (тег 1125) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }

                    // The place of settlement (tag 1187) is sent only for internet receipts that
                    // carry a non-empty PaymentsPlace.
                    if (receipt.Internet && !String.IsNullOrEmpty(receipt.PaymentsPlace))
                    {
                        // Тег 1187 (ФФД >= 1.05)
                        // Место расчетов
                        Driver.TagNumber = 1187;
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.PaymentsPlace;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning($"");
                            Log.Warning("При попытке указать место расчетов (тег 1187) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }

                    // A null or empty ConsumerAddress skips the buyer's contact.
                    if (receipt.ConsumerAddress?.Length > 0) // We have some consumer address info - E-mail or phone raw Number
                    {
                        // CustomerEmail carries the raw ConsumerAddress, which can be an e-mail or
                        // a phone number.
                        Driver.CustomerEmail = receipt.ConsumerAddress;
                        // A retry happens only when the register answers with
                        // TagMustOnlyPhoneOrEmail and the receipt is an internet one. The address
                        // is split on spaces and the first part is sent again. Example: "A B" is
                        // resent as "A". A single value without spaces is not retried.
                        if (Driver.FNSendCustomerEmail() == (int)ECRAnswerError.TagMustOnlyPhoneOrEmail && receipt.Internet)
                        {
                            // Допускается либо e-mail, либо номер телефона, поэтому используем первое значение
                            string[] consumerAddressArr = receipt.ConsumerAddress.Split(new char[] { ' ' });
                            if (consumerAddressArr.Length > 1)
                            {
                                Log.Warning("При заполнении тега 1008 получили ошибку 51, требуется использовать либо номер телефона, либо email");
                                Log.Warning("Будет использован: {X}", consumerAddressArr[0]);
                                Driver.CustomerEmail = consumerAddressArr[0];
                                Driver.FNSendCustomerEmail();
                            }
                        }
                        // Compared with == true, so the flag must be set to true explicitly. The
                        // write targets the table cell that the log message names as the setting
                        // for sending only the electronic receipt, with the value 1.
                        if (receipt.IsEReceipt == true)
                        {// Передача только электронного чека
                            Driver.TableNumber = 17;
                            Driver.RowNumber = 1;
                            Driver.FieldNumber = 7;
                            Driver.ValueOfFieldInteger = 1;
                            // A failed GetFieldStruct is only logged; WriteTable is still
                            // attempted with the same table, row, field and value.
                            if (Driver.GetFieldStruct() != 0)
                            {
                                Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                            }
                            if (Driver.WriteTable() != 0)
                            {
                                Log.Warning("Проблемы при назначении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                            }
                        }
                        // ResultCode holds the outcome of the last driver call in this block:
                        // WriteTable when IsEReceipt is true, otherwise the last
                        // FNSendCustomerEmail.
                        if (Driver.ResultCode != 0)
                        {
                            Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                    }

                    // Tag 1192 is sent only when Use1192Tag is on and the incoming receipt already
                    // carries a positive FiscalDocNumber. The value goes as text. Example: 1234 is
                    // sent as "1234". The tag is sent with FNSendTagOperation, before the first
                    // item's FNOperation.
                    if (ShtrihConfig.Use1192Tag && receipt.FiscalDocNumber > 0)
                    {
                        Log.Debug("Заносим в тэг 1192 значение: {Fd}", receipt.FiscalDocNumber);
                        Driver.TagNumber = 1192;
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.FiscalDocNumber.ToString();
                        if (Driver.FNSendTagOperation() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить тег 1192 ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                        else
                        {
                            Log.Debug("Успешно занесли {Fd} в тег 1192", receipt.FiscalDocNumber);
                        }
                    }

                    // Running sum of price times quantity for the items that pass the price check.
                    decimal summaWithDiscount = 0;

                    // Each pass fills Driver with one item's data and registers it with
                    // FNOperation. The tags, payment sums and tax values that follow are then set
                    // for that item before the next pass.
                    foreach (PMSDefinitions.ReceiptData rc in receipt.Items)
                    {
                        decimal itemPrice = rc.Price;
                        // A non-positive item price skips only that item. JobResult is set, but
                        // the refund goes on, and a later successful close leaves this message in
                        // place.
                        if (itemPrice <= 0)
                        {
                            receipt.JobResult = "Получена нулевая либо отрицательная цена на услугу " + rc.Item + "!";
                            Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", itemPrice, rc.Item);
                            continue;
                        }

                        /// Регистрация товарной позиции
                        Driver.StringForPrinting = rc.Item;/// Наименование позиции длиной до 128 символов
                        // The price comes from the item itself; the totals above come from
                        // TotalSum or TotalSumBySno.
                        Driver.Price = itemPrice;/// Цена за единицу товара c точностью до трех знаков после запятой 
                        Driver.Quantity = rc.Quantity;/// Количество (вес) товара c точностью до трех знаков после запятой 
                        // Example: price 1200.50 and quantity 2 add 2401.00. Quantity is cast to
                        // decimal before multiplying.
                        summaWithDiscount += itemPrice * (decimal)rc.Quantity; /// Товары без скидок, поэтому считаем тупо - цена на количество
                        // The unit name is taken from the item unchanged.
                        Driver.MeasureUnit = rc.MeasurementUnit;// Наименование единицы измерения

                        // Source is compared with Equals, so a null Source throws and ends in the
                        // catch block, which cancels the receipt.
                        if (receipt.Source.Equals("Jalrevex"))
                        {
                            // At first the deny flag is true only for the advance payment method;
                            // isReturnOrOffsetAvance stays false and both flags are passed to
                            // SetTax.
                            bool isReturnAvanceDeny = (rc.PaymentMethod == (int)RBSPaymentType.advance);

                            bool isReturnOrOffsetAvance = false;

                            if (ShtrihConfig.UseFullPrepaymentNDS == true)
                            {
                                // With UseFullPrepaymentNDS on, this replaces the first value:
                                // full prepayment and partial payment set the flag, and advance
                                // alone no longer does. Example: PaymentMethod fullPrepayment
                                // gives true, and advance gives false.
                                isReturnAvanceDeny = (rc.PaymentMethod == (int)RBSPaymentType.fullPrepayment || rc.PaymentMethod == (int)RBSPaymentType.partialPayment);
                            }

                            // With UseJalrevexLocalNDS the configured default VAT replaces the
                            // per-item rate for this source.
                            if (ShtrihConfig.UseJalrevexLocalNDS) // Отключаем использование облачного НДС
                            {
                                // Tax1 gets VatDefault directly, and SetTax is not called for the
                                // item.
                                Driver.Tax1 = ShtrihConfig.VatDefault;
                            }
                            else
                            {
                                // SetTax receives the item's NDSPrint and the two flags computed
                                // above.
                                SetTax(rc.NDSPrint, isReturnOrOffsetAvance, isReturnAvanceDeny);
                            }
                        }
                        else if (rc.TypeCheck == 2 || rc.TypeCheck == 5) // TypeCheck: 1-Оплата, 2-Возвраты аванса, 3-Возвраты платежа, 4-Переносы на другой счет, 5-Сальдо
                        {
                            // Other sources: refunds of advance (TypeCheck 2) and saldo (TypeCheck
                            // 5) use the configured default tax position rather than the item's
                            // rate.
                            Log.Information("Назначаем позицию налога №: {TaxTypeNumber} для Возврата Аванса или Сальдо счета", ShtrihConfig.VatDefault);
                            Driver.Tax1 = ShtrihConfig.VatDefault;
                        }
                        else
                        {
                            // All other items go through SetTax. The second flag is true only when
                            // the receipt is a refund of full prepayment and UseFullPrepaymentNDS
                            // is on; the third is always false here.
                            SetTax(rc.NDSPrint, receipt.IsRefundFullPrepayment && ShtrihConfig.UseFullPrepaymentNDS, false);
                        }

                        // Предмет расчёта (тег 1212)
                        if (rc.PaymentObjectId == 0)
                        {
                            // The text name is mapped to a number only when the item has no id
                            // yet, and the id is written back to the item. Example: "service"
                            // gives 4 and "deposit" gives 19. An id the caller already set is kept
                            // as it is.
                            if (rc.PaymentObject?.Length > 0)
                            {
                                // The match is exact and case-sensitive, so "Service" falls to the
                                // default branch.
                                switch (rc.PaymentObject)
                                {
                                    case "commodity":
                                        rc.PaymentObjectId = 1;
                                        break;
                                    case "excise":
                                        rc.PaymentObjectId = 2;
                                        break;
                                    case "job":
                                        rc.PaymentObjectId = 3;
                                        break;
                                    case "service":
                                        rc.PaymentObjectId = 4;
                                        break;
                                    case "gamblingBet":
                                        rc.PaymentObjectId = 5;
                                        break;
                                    case "gamblingPrize":
                                        rc.PaymentObjectId = 6;
                                        break;
                                    case "lottery":
                                        rc.PaymentObjectId = 7;
                                        break;
                                    case "lotteryPrize":
                                        rc.PaymentObjectId = 8;
                                        break;
                                    case "intellectualActivity":
                                        rc.PaymentObjectId = 9;
                                        break;
                                    case "payment":
                                        rc.PaymentObjectId = 10;
                                        break;
                                    case "agentCommission":
                                        rc.PaymentObjectId = 11;
                                        break;
                                    case "composite":
                                        rc.PaymentObjectId = 12;
                                        break;
                                    case "another":
                                        rc.PaymentObjectId = 13;
                                        break;
                                    case "proprietaryLaw":
                                        rc.PaymentObjectId = 14;
                                        break;
                                    case "nonOperatingIncome":
                                        rc.PaymentObjectId = 15;
                                        break;
                                    case "otherContributions":
                                        rc.PaymentObjectId = 16;
                                        break;
                                    case "merchantTax":
                                        rc.PaymentObjectId = 17;
                                        break;
                                    case "resortFee":
                                        rc.PaymentObjectId = 18;
                                        break;
                                    case "deposit":
                                        rc.PaymentObjectId = 19;
                                        break;
                                    case "consumption":
                                        rc.PaymentObjectId = 20;
                                        break;
                                    case "soleProprietorCPIContributions":
                                        rc.PaymentObjectId = 21;
                                        break;
                                    case "cpiContributions":
                                        rc.PaymentObjectId = 22;
                                        break;
                                    case "soleProprietorCMIContributions":
                                        rc.PaymentObjectId = 23;
                                        break;
                                    case "cmiContributions":
                                        rc.PaymentObjectId = 24;
                                        break;
                                    case "csiContributions":
                                        rc.PaymentObjectId = 25;
                                        break;
                                    case "casinoPayment":
                                        rc.PaymentObjectId = 26;
                                        break;

                                    default:
                                        // An unknown name leaves PaymentObjectId at 0, and the
                                        // debug line below then logs Id 0.
                                        Log.Warning("Получен необрабатываемый код предмета расчета (тег 1212): " + rc.PaymentObject);
                                        break;
                                }
                                Log.Debug("Назначен Id = {Id} для ППР Предмета расчета (тег 1212): {Pm}", rc.PaymentObjectId, rc.PaymentObject);
                            }
                        }
                        /// Признак предмета расчёта 1212
                        Driver.PaymentItemSign = rc.PaymentObjectId;

                        // The payment type is decided by later steps overriding earlier ones:
                        // TypeCheck 5 sets advance, IsRefundFullPrepayment sets full prepayment, a
                        // partial payment method sets partial payment, and Source "Jalrevex"
                        // finally takes the raw PaymentMethod. Example: an item with TypeCheck 5
                        // on a receipt with IsRefundFullPrepayment ends with full prepayment.
                        Driver.PaymentTypeSign = 4; // полный расчет, если ниже не переназначен
                        // Saldo items also have their payment object forced to payment, whatever
                        // the mapping above gave.
                        if (rc.TypeCheck == 5) // TypeCheck: 1-Оплата, 2-Возвраты аванса, 3-Возвраты платежа, 4-Переносы на другой счет, 5-Сальдо
                        {
                            Driver.PaymentTypeSign = (int)RBSPaymentType.advance;
                            Driver.PaymentItemSign = (int)FFDPaymentObject.payment; // Для выплат производных средств оплаты в тег 1212 должно быть установлено значение 10 «Выплата»
                        }

                        // This check is for the whole receipt, so every item of a full-prepayment
                        // refund gets these two values unless a later step changes them.
                        if (receipt.IsRefundFullPrepayment)
                        {
                            Driver.PaymentTypeSign = (int)RBSPaymentType.fullPrepayment; // Для позиции с типом расчета: Возврат полной предоплаты (аванс)
                            Driver.PaymentItemSign = (int)FFDPaymentObject.payment; // Для выплат производных средств оплаты в тег 1212 должно быть установлено значение 10 «Выплата»
                        }

                        // Only partialPayment changes anything here; any other non-zero method
                        // keeps the values set above.
                        if (rc.PaymentMethod != 0)
                        {
                            switch (rc.PaymentMethod)
                            {
                                case ((int)RBSPaymentType.partialPayment):
                                    Driver.PaymentTypeSign = (int)RBSPaymentType.partialPayment;
                                    Driver.PaymentItemSign = (int)FFDPaymentObject.payment; // Для выплат производных средств оплаты в тег 1212 должно быть установлено значение 10 «Выплата»
                                    break;
                                default:
                                    break;
                            }
                        }

                        if (receipt.Source.Equals("Jalrevex"))
                        {
                            // For this source the item's PaymentMethod goes to PaymentTypeSign as
                            // it is, even 0, while PaymentItemSign keeps the value chosen above.
                            Driver.PaymentTypeSign = rc.PaymentMethod;
                        }

                        // A failed item registration is recorded in JobResult and cancels the open
                        // receipt, so nothing is closed without that item.
                        if (Driver.FNOperation() != 0)
                        {
                            string resultCodeDescription = Driver.ResultCodeDescription;
                            string statusInfo = $"Проблемы при регистрации услуги: [{Driver.ResultCode}]  {resultCodeDescription}";
                            Log.Warning("Проблемы при регистрации услуги: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, resultCodeDescription);
                            StatusInfo(statusInfo);
                            receipt.JobResult = resultCodeDescription;
                            Driver.CancelCheck();   // отменяем открытый чек
                            return false;
                        }

                        // The marking code is sent right after its item's FNOperation, so it
                        // follows the item it belongs to.
                        if (rc.MarkingCodeType > 0)
                        {
                            // A marking code that only exists as text is given GS separators by
                            // its type and converted to hex. A bad format cancels the open receipt
                            // and aborts the whole method.
                            if (String.IsNullOrEmpty(rc.MarkingCodeHex) && !String.IsNullOrEmpty(rc.MarkingCode))
                            {
                                // Преобразование в шестнадцатеричный формат
                                string result = SetGSInMarkingCode(rc.MarkingCode, (PMSDefinitions.MarkingCodeType)rc.MarkingCodeType, out bool res);
                                if (!res)
                                {
                                    receipt.JobResult = "Ошибочный формат кода маркировки!";
                                    Driver.CancelCheck();   // отменяем открытый чек
                                    return false;
                                }
                                // The hex form is stored back in the item, so the conversion runs
                                // only while MarkingCodeHex is empty.
                                rc.MarkingCodeHex = PMSDefinitions.PMSTool.ASCIIStringToHexString(result);
                                Log.Debug("Код маркировки: {X} преобразован к: {Y}", rc.MarkingCode, rc.MarkingCodeHex);
                            }
                            // An item that already carries MarkingCodeHex has it sent as given,
                            // with no conversion.
                            Driver.BarcodeHex = rc.MarkingCodeHex;
                            // A rejected marking code cancels the open receipt, so the item is not
                            // sold without it.
                            if (Driver.FNSendItemBarcode() != 0)
                            {
                                var errorCode = Driver.ResultCode;
                                var errorMess = Driver.ResultCodeDescription;
                                Log.Warning("Код маркировки не принят: [{ResultCode}]  {ResultCodeDescription}", errorCode, errorMess);
                                receipt.JobResult = errorMess;
                                Driver.CancelCheck();   // отменяем открытый чек
                                return false;
                            }
                        }

                        // All sixteen payment sums, the rounding sum, the tax values and TaxType
                        // are set again on every pass and only read by FNCloseCheckEx after the
                        // loop, so the close sees the values left by the last item that reached
                        // this point.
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
                        // The whole receipt total goes into exactly one payment slot, chosen by
                        // TypeClosePayment. Example: Electronically with a total of 3000 sets
                        // Summ2 to 3000 and leaves the others at 0.
                        decimal summa = (ShtrihConfig.UseSno ? receipt.Items[0].TotalSumBySno : receipt.TotalSum);
                        // An unsupported payment type leaves all sums at zero with only a warning;
                        // the close is still attempted.
                        switch (receipt.TypeClosePayment)
                        {
                            case (int)TypeClosePayment.Cash:
                                Driver.Summ1 = summa; // whole sum
                                break;
                            case (int)TypeClosePayment.Electronically:
                                Driver.Summ2 = summa; // whole sum
                                break;
                            case (int)TypeClosePayment.Supply:
                                Driver.Summ3 = summa; // whole sum
                                break;
                            case (int)TypeClosePayment.Subsequent:
                                Driver.Summ4 = summa; // whole sum
                                break;
                            case (int)TypeClosePayment.Other:
                                Driver.Summ5 = summa; // whole sum
                                break;
                            case (int)TypeClosePayment.Setoff:
                                Driver.Summ6 = summa; // whole sum
                                break;
                            case (int)TypeClosePayment.CommitmentOfDebt7:
                                Driver.Summ7 = summa; // whole sum
                                break;
                            case (int)TypeClosePayment.CommitmentOfDebt8:
                                Driver.Summ8 = summa; // whole sum
                                break;
                            case (int)TypeClosePayment.CommitmentOfDebt9:
                                Driver.Summ9 = summa; // whole sum
                                break;
                            default:
                                Log.Warning("Неподдерживаемый тип оплаты {TypeClosePayment} (закрытие чека)", receipt.TypeClosePayment);
                                break;
                        }

                        /// Сумму округления вносить обязательно
                        Driver.RoundingSumm = 0;
                        // Ставки - до 6 штук
                        Driver.TaxValue1 = 0;
                        // All six tax values are zeroed on every pass, so only TaxValue1 can get a
                        // value below.
                        Driver.TaxValue2 = 0;
                        Driver.TaxValue3 = 0;
                        Driver.TaxValue4 = 0;
                        Driver.TaxValue5 = 0;
                        Driver.TaxValue6 = 0;
                        // Logs the 18/118 share of the total as information only. Example: 1180
                        // gives 180.
                        Log.Debug("Возврат в 2019 году по ставке 18% БУДЕТ: {TaxSum}", summa * 18 / 118);
                        var currentdt = DateTime.Now;
                        var checkdt = new DateTime(2019, 1, 1);
                        // TaxValue1 is filled only when the current time is after checkdt and the
                        // item's NDSPrint is exactly 18. Example: a total of 1180 gives 1180 × 18
                        // / 118 = 180.
                        if (currentdt > checkdt && rc.NDSPrint == 18)
                        {
                            if (rc.NDSPrint > 0)
                            {
                                Driver.TaxValue1 = summa * 18 / 118;
                            }
                        }

                        // The tax system chosen before the loop is converted by GetShtrihSno, so
                        // every item gets the same value.
                        Driver.TaxType = GetShtrihSno(snoType);
                        // The item name is cleared once the item has been registered; the next
                        // pass sets its own name.
                        Driver.StringForPrinting = "";

                        // Agent data is attached per item, after its FNOperation, through
                        // FNSendTagOperation and FNSendSTLVTagOperation.
                        if (rc.SupplierInfo != null) // Определен Агент
                        {
                            Driver.TagNumber = 1222;    // «Признак Агента»
                            Driver.TagType = (int)FFDTagType.Byte;
                            // Only the exact text "commissionAgent" selects the commission agent;
                            // any other value gives "another". A null AgentType throws and ends in
                            // the catch block.
                            Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another;
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            // The supplier INN (tag 1226) is sent as its own tag, outside the
                            // composite 1224.
                            Driver.TagNumber = 1226;
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = rc.SupplierInfo.Inn;  // ИНН поставщика
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            // Данные поставщика (тэг 1224)
                            Driver.TagNumber = 1224; // Поставщик  || Агент		
                            Driver.FNBeginSTLVTag(); // Начало

                            // With AgentPrintOnlyINN on, neither phone nor name is added, and the
                            // composite 1224 is begun and sent with no sub-tags.
                            if (ShtrihConfig.AgentPrintOnlyINN == false)
                            {
                                Driver.TagNumber = 1171; 	// Телефон поставщика
                                Driver.TagType = (int)FFDTagType.String;
                                Driver.TagValueStr = rc.SupplierInfo.HotelPhone; // Телефон  
                                if (Driver.FNAddTag() != 0)
                                {
                                    string info = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", info);
                                    StatusInfo(info);
                                }
                            }
                            if (ShtrihConfig.AgentPrintOnlyINN == false)
                            {
                                Driver.TagNumber = 1225; // Наименование поставщика
                                Driver.TagType = (int)FFDTagType.String;
                                Driver.TagValueStr = rc.SupplierInfo.Title;
                                if (Driver.FNAddTag() != 0)
                                {
                                    string info = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", info);
                                    StatusInfo(info);
                                }
                            }
                            // The sub-tags have changed TagNumber, so it is set back to 1224
                            // before the composite is sent.
                            Driver.TagNumber = 1224;
                            if (Driver.FNSendSTLVTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        else if (ShtrihConfig.JalrevexUseDefaultAgent && !String.IsNullOrEmpty(receipt.HotelName))
                        { // Не определен Агент, используется локальный Агент
                            // Fallback agent for items without SupplierInfo: it is used only when
                            // JalrevexUseDefaultAgent is on and the receipt has a HotelName. The
                            // tags match the branch above, but their values come from the
                            // receipt's hotel fields.
                            Driver.TagNumber = 1222; // Же самое как и для другого Агента
                            Driver.TagType = (int)FFDTagType.Byte;
                            Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another;
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", info);
                                StatusInfo(info);
                            }

                            Driver.TagNumber = 1226; // Реквизит ИНН поставщика
                            Driver.TagType = (int)FFDTagType.String;
                            // HotelInn is sent as it is; only HotelName is checked before this
                            // branch is entered.
                            Driver.TagValueStr = receipt.HotelInn;
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            // Данные поставщика (тэг 1224)
                            Driver.TagNumber = 1224; // Поставщик  || Агент		
                            Driver.FNBeginSTLVTag(); // Начало

                            if (ShtrihConfig.AgentPrintOnlyINN == false)
                            {
                                Driver.TagNumber = 1171; 	// Телефон поставщика
                                Driver.TagType = (int)FFDTagType.String;
                                Driver.TagValueStr = receipt.HotelPhone;
                                if (Driver.FNAddTag() != 0)
                                {
                                    string info = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", info);
                                    StatusInfo(info);
                                }
                            }
                            if (ShtrihConfig.AgentPrintOnlyINN == false)
                            {
                                Driver.TagNumber = 1225; // Наименование поставщика
                                Driver.TagType = (int)FFDTagType.String;
                                Driver.TagValueStr = receipt.HotelName;
                                if (Driver.FNAddTag() != 0)
                                {
                                    string info = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", info);
                                    StatusInfo(info);
                                }
                            }
                            // Reset to 1224 after the sub-tags, as in the supplier branch above.
                            Driver.TagNumber = 1224;
                            if (Driver.FNSendSTLVTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика / ) для локального Агента.");
                        }
                    }

                    // Печать информации о госте на чеке!
                    if (ShtrihConfig.PrintGuestInfoOnCheck)
                    {
                        // The guest block and the ones after it print after every item has been
                        // registered and before the receipt is closed.
                        PrintGuestInfoOnCheck(ref receipt);
                    }

                    // Печать информации о периоде проживания гостя на чеке!
                    if (ShtrihConfig.PrintGuestPeriodsInfoOnCheck)
                    {
                        // The stay periods print only when their own configuration flag is on,
                        // independent of the guest information flag.
                        PrintGuestPeriodsInfoOnCheck(ref receipt);
                    }

                    // Custom text is printed only when PreItems is a non-empty array.
                    if (receipt.PreItems != null && receipt.PreItems.Length > 0)
                    {
                        // Печать кастомного форматированного текста
                        PrintCustomTextInCheck(ref receipt);
                    }

                    // Печать QR-кодов на чеке!
                    if (receipt.QrCodeID != null && receipt.QrCodeID.Length > 0 && receipt.QrCodeID[0].Length > 0)
                    {
                        // QR codes are printed only when the array is non-empty and its first
                        // entry is non-empty.
                        PrintQrIdsInfoOnCheck(ref receipt);
                    }

                    if (ShtrihConfig.UseWebKassa)
                    {
                        // Payload is read as a string only when it really is one; otherwise the as
                        // cast gives null and the basis branch below runs.
                        string webKassaCheckStr = receipt.Payload as string;
                        // The payload string is printed only when it contains all five markers
                        // NUM:, RNM:, DATETIME:, TOTAL: and ISOFF:; a string missing any of them
                        // goes to the basis branch.
                        if (webKassaCheckStr != null && !String.IsNullOrEmpty(webKassaCheckStr) && webKassaCheckStr.Contains("NUM:") && webKassaCheckStr.Contains("RNM:") && webKassaCheckStr.Contains("DATETIME:") && webKassaCheckStr.Contains("TOTAL:") && webKassaCheckStr.Contains("ISOFF:"))
                        {
                            PrintWebKassaCheckStr(webKassaCheckStr);
                        }
                        else
                        {
                            // Default basis data: the model RNM and the total formatted with the
                            // invariant culture. Example: 1500.5 becomes "1500.5", with a dot
                            // whatever the system locale is.
                            ReceiptBasisInfo info = new ReceiptBasisInfo
                            {
                                Rnm = ModelRNM,
                                Total = receipt.TotalSum.ToString(CultureInfo.InvariantCulture)
                            };
                            // A ReceiptBasisInfo payload replaces the default object entirely,
                            // including its Rnm and Total.
                            if (receipt.Payload is ReceiptBasisInfo)
                            {
                                info = (ReceiptBasisInfo)receipt.Payload;
                            }
                            // A failed basis block cancels the open receipt and returns false; if
                            // the cancel also fails, JobResult is extended to say so.
                            if (!PrintWebKassaCheckBasis(info))
                            {
                                receipt.JobResult = "Не удалось сформировать данные чека-основания!";
                                // Отменяем чек!
                                if (Driver.CancelCheck() != 0)
                                {
                                    Log.Warning("Не удалось отменить открытый чек!");
                                    receipt.JobResult = "Не удалось сформировать данные чека-основания и отменить открытый чек!";
                                }
                                return false;
                            }
                        }
                    }

                    // Only a failed close turns the result to false here. Errors on tags before
                    // this point leave it true.
                    if (Driver.FNCloseCheckEx() != 0)
                    {
                        string resultCodeDescription = Driver.ResultCodeDescription;
                        string statusInfo = $"Ошибка при закрыти чека платежа: [{Driver.ResultCode}]  {resultCodeDescription}";
                        Log.Warning("Ошибка при закрыти чека платежа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, resultCodeDescription);
                        StatusInfo(statusInfo);
                        receipt.JobResult = resultCodeDescription;
                        opResult = false;
                    }
                    else
                    {
                        // The stored time is the local clock at the moment of closing, formatted
                        // with documentDateTimeFormat; it is not read from the register.
                        string documentDateTime = System.DateTime.Now.ToString(documentDateTimeFormat);
                        Log.Debug("Номер ФПД: {Fp} ФД: {Fd} Дата: {DT}", Driver.FiscalSignAsString, Driver.DocumentNumber, documentDateTime);
                        // The incoming FiscalDocNumber, used above for tag 1192, is replaced here
                        // by the number of the refund document just closed.
                        receipt.FiscalDocNumber = Driver.DocumentNumber;
                        // FiscalSignAsString and DocumentNumber are read after a successful
                        // FNCloseCheckEx and copied into the receipt.
                        receipt.DocumentFiscalSign = Driver.FiscalSignAsString;
                        receipt.DocumentDateTime = documentDateTime;
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including from null fields or an empty Items list, is turned
                    // into a false result, and a receipt that is already open is cancelled.
                    receipt.JobResult = "Ошибка при обработке чека Возврата! " + e.Message;
                    // The ?. skips the cancel when Driver itself is null; otherwise CancelCheck is
                    // issued even if no receipt was open.
                    Driver?.CancelCheck();   // отменяем чек, если он был открыт
                    // The receipt is logged in the state it had when the exception occurred,
                    // including any changes made before it.
                    Log.Error(e, "Ошибка при обработке чека Возврата! {@receipt}", receipt);
                    opResult = false;
                }
                finally
                {
                    // Runs on every exit, so the marking codes handed over before OpenCheck are
                    // cleared whether the refund closed, failed or threw.
                    if (markingCodesSent)
                    {
                        Driver.FNMarkingClearBuffer();
                    }
                }

                // Reached only after the close attempt or the catch block; every earlier failure
                // has already returned false.
                return opResult;

                #endregion

            }
        }
    }
}
