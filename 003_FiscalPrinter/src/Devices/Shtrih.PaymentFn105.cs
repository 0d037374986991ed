using System;
using System.Windows.Forms;
using Serilog;
using DrvFRLib;
using PMSDefinitions;

namespace FiscalPrinter.Devices
{
    public partial class Shtrih : IFiscalPrinter
    {
        /// <summary>
        /// 3.3. Платеж тег 1212=1
        /// Платеж — денежные средства, полученные в оплату за переданные результаты интеллектуальной деятельности, или имущественные права,
        /// или выполненную работу, или оказанную услугу, или сумму предварительной оплаты (авансовый платеж) без предоставления
        /// соответствующих результатов интеллектуальной деятельности, или имущественных прав, работ или услуг.
        /// Для настройки ККТ в режим работы согласно ФФД 1.05, следует установить ключ (битовую маску) ConfigurationFlagsFfdAtol0 = 1
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public bool PaymentFn105(ref Receipt receipt)
        {
            // Returns false when validation fails, the total is not positive, the receipt cannot
            // be opened, a password is not numeric, an item is not registered, or closing fails.
            // Any exception is caught below and turned into false with receipt.JobResult set.
            // Receipt tags are sent before the items because the register fixes the tax system on
            // the first registered operation.
            bool result = true;
            Log.Information("Выполняется операция: Печать Платежа{NewLine} по ФФД 1.05 {@receipt}", Environment.NewLine, receipt);
            Log.Information(String.Format("Тип платежа: {0}", receipt.TypeClosePayment));

            try
            {
                // Runs before anything is printed, so a rejected receipt leaves no logo or cliche
                // on paper.
                if (!CheckReceipt(ref receipt)) return false;

                Log.Debug(receipt.JobResult);
                // Если общая сумма в Чеке в Валюте Операции, посчитанная на основании цен, кол-ва и скидок отличается копеек.
                /* Здесь нет больше проверки суммы всего, а только
                 * первой позиции если в режиме работы чека УСН!*/
                double curTotal = Convert.ToDouble(receipt.TotalSum);
                // Если в чеке только одна позиция, то по ней проводим проверку, если установлен этот режим.
                if (ShtrihConfig.UseSno && receipt.Items[0].TotalSumBySno > 0)
                {
                    // In SNO mode only the first item's own sum is checked. For example, TotalSum
                    // 5000 with Items[0].TotalSumBySno 1200 checks 1200. A zero or negative
                    // TotalSumBySno falls back to TotalSum.
                    curTotal = Convert.ToDouble(receipt.Items[0].TotalSumBySno);
                }
                // Rejects before the logo, cliche and voucher are printed and before OpenCheck, so
                // no fiscal document is started.
                if (curTotal <= 0)
                {
                    receipt.JobResult = $"Получена общая нулевая либо отрицательная цена {curTotal}!";
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", curTotal);
                    return false;
                }
                // Печатаем картинку Лого
                if (ShtrihConfig.LogoHeight > 0)
                {
                    // Caps the logo at 200 lines. The cap is written back into ShtrihConfig, so it
                    // stays in effect for every later receipt.
                    if (ShtrihConfig.LogoHeight > 200)
                    {
                        ShtrihConfig.LogoHeight = 200;
                    }
                    Driver.FirstLineNumber = 1;
                    Driver.LastLineNumber = ShtrihConfig.LogoHeight;
                    Driver.Draw();
                    // A logo failure only logs a warning; the receipt still goes ahead.
                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }
                if (ShtrihConfig.UseCustomCliche) PrintCustomCliche(ref receipt);                
                
                // Выводим данные о ваучере
                if (receipt.Voucher?.Number != null)
                {
                    if (receipt.Voucher.Number.Length > 0)
                    {
                        PrintVoucherInfo(ref receipt);
                    }
                }

                // Корректируем СНО для позиций использующих минимальную ставку НДС
                int curTaxSystemNum = receipt.Items[0].TaxSystemNum;
                // The tax system is decided once, from the first item, and used for every item
                // below. Code 99 and advance operations 1 and 2 fall back to
                // ShtrihConfig.SnoDefault.
                if (curTaxSystemNum == (int)TaxSystems.NotSet || receipt.Items[0].OperationCode == 1 || receipt.Items[0].OperationCode == 2) curTaxSystemNum = ShtrihConfig.SnoDefault;

                // CheckType must be set before OpenCheck; 0 is the value this sale receipt uses.
                Driver.CheckType = 0;
                if (Driver.OpenCheck() != 0)
                {
                    string resCodeDescr = Driver.ResultCodeDescription;
                    string strInfo = String.Format("Проблемы при открытии чека продажи (Платеж): [{0}]  {1}", Driver.ResultCode, resCodeDescr);
                    Log.Warning("Проблемы при открытии чека продажи (Платеж): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, resCodeDescr);
                    StatusInfo(strInfo);
                    receipt.JobResult = resCodeDescr;
                    return false;
                }
                else
                {
                    // Чек открыт нормально
                    // Заполняем/назначаем тэги 1021 и 1203, в независимости от того, что там уже позаполняли в ККМ - затираем. Логично.
                    Log.Debug("Попытка присвоить ИНН кассира...");
                    // Every receipt-level tag is optional and is sent only when non-empty. A
                    // rejected tag is logged and reported, but the receipt continues.
                    if (receipt.CashierINN?.Length > 0)
                    {
                        Driver.TagNumber = 1203; // фискальный признак – ИНН кассира.
                        Driver.TagType = (int)FFDTagType.String; // строка
                        Driver.TagValueStr = receipt.CashierINN;
                        if (Driver.FNSendTag() != 0)
                        {
                            // Какая та ошибка. :)
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }
                    Log.Debug("Попытка присвоить ФИО кассира...");
                    if (receipt.CashierFio?.Length > 0)
                    {
                        Driver.TagNumber = 1021; // фискальный признак – ФИО кассира.
                        Driver.TagType = (int)FFDTagType.String; // строка
                        Driver.TagValueStr = receipt.CashierFio;
                        if (Driver.FNSendTag() != 0)
                        {
                            // Какая та ошибка. :)
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }
                    // Заполняем тег 1228 - ИНН плательщика Платежным Поручением
                    Log.Debug("Попытка присвоить ИНН Плательщика...");
                    if (receipt.PayerINN?.Length > 0)
                    {
                        Driver.TagNumber = 1228; // фискальный признак – ИНН плательщика Платежным Поручением.
                        Driver.TagType = (int)FFDTagType.String; // строка
                        Driver.TagValueStr = receipt.PayerINN;
                        if (Driver.FNSendTag() != 0)
                        {
                            // Какая та ошибка. :)
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                        else
                        {
                            Log.Debug("ИНН  Плательщика (тег 1228) успешно присвоен.");
                        }
                    }
                    // Заполняем тег 1227 - ФИО, должность, телефон или паспортные данные плательщика Платежным Поручением
                    Log.Debug("Попытка присвоить ФИО и др. данные Плательщика...");
                    if (receipt.PayerName?.Length > 0)
                    {
                        Driver.TagNumber = 1227; // фискальный признак – ФИО, должность, телефон или паспортные данные плательщика Платежным Поручением.
                        Driver.TagType = (int)FFDTagType.String; // строка
                        Driver.TagValueStr = receipt.PayerName;
                        if (Driver.FNSendTag() != 0)
                        {
                            // Какая та ошибка. :)
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                        else
                        {
                            Log.Debug("ФИО, паспортные данные Плательщика (тег 1227) успешно присвоены.");
                        }
                    }
                    // Заполняем тег 1125 - признак интернет-расчета
                    if (receipt.Internet)
                    {
                        Driver.TagNumber = 1125; // фискальный признак – признак интернет-расчета
                        Driver.TagType = (int)FFDTagType.Byte;    // Целочисленный, для версий заточенных именно под 1.05 всегда равен 1 при расчете оплаты через Интернет.
                        Driver.TagValueInt = 1;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке установить признак интернет-расчета (тег 1125) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }
                    // Заполняем тег 1187 - место расчетов при интернет-расчете.
                    if (receipt.Internet && !String.IsNullOrEmpty(receipt.PaymentsPlace))
                    {
                        Driver.TagNumber = 1187; // фискальный признак – Место расчетов при интернет-расчете.
                        Driver.TagType = (int)FFDTagType.String;      // Символьный
                        Driver.TagValueStr = receipt.PaymentsPlace;
                        if (Driver.FNSendTag() != 0)
                        {
                            // Какая та ошибка. :)
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке указать место расчетов (тег 1187) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }

                    /* Тег 1008 "Телефон или email покупателя" будет назначаем здесь единожды, потом, в цикле регистрации услуг (тегов 1212, 1214)
                    будет приниматься просто, те его не нужно назначать для каждой услуги если он в чеке присутствует.
                    Для корректного расчета способа налогообложениия, если клиент юрик, то по документации он должен быть 
                    назначен до передачи операции 1212, 1214.*/
                    if (receipt.ConsumerAddress?.Length > 0)
                    {
                        Driver.CustomerEmail = receipt.ConsumerAddress;
                        if (Driver.FNSendCustomerEmail() == (int)ECRAnswerError.TagMustOnlyPhoneOrEmail)
                        {
                            if (receipt.Internet)
                            {
                                // Бывают случаи когда в интернет-заказе нет ToMail, а заполнен ToPhone, но и ToPhone не валидный.
                                // Тогда в ККМ полезет две ошибки - не верный адрес, если заполнен теге. 
                                // Тогда взять тот что есть до разделителя, и зафигачить его если это видится возможным.
                                string[] emailOrPhone = receipt.ConsumerAddress.Split(' ');
                                if (emailOrPhone.Length > 1)
                                {
                                    Log.Warning("При заполнении тега 1008 получили ошибку 51, требуется использовать либо номер телефона, либо email");
                                    Log.Warning("Будет использован: {X}", emailOrPhone[0]);
                                    Driver.CustomerEmail = emailOrPhone[0];
                                    // The retry result is not checked here. Any failure shows up
                                    // in the ResultCode check below.
                                    Driver.FNSendCustomerEmail();
                                }
                            }
                        }
                        // Назначаем тег только для ЭЧ ФР.
                        if (receipt.IsEReceipt)
                        {
                            int adminPwd;
                            // Table writes need the administrator password taken from Na. The
                            // cashier password from Nu is restored afterwards, so the item
                            // registration below runs as the cashier.
                            if (Int32.TryParse(receipt.Na, out adminPwd))
                            {
                                Driver.Password = adminPwd;
                            }
                            else
                            {
                                receipt.JobResult = "Некорректный пароль администратора!";
                                Log.Error("Некорректный пароль администратора!");
                                // This return happens after OpenCheck has succeeded, so the open
                                // receipt is cancelled first.
                                Driver.CancelCheck();   // отменяем открытый чек
                                return false;

                            }
                            Driver.TableNumber = 17;
                            Driver.RowNumber = 1;
                            Driver.FieldNumber = 7;
                            Driver.ValueOfFieldInteger = 1;
                            // A failed field lookup is only logged; WriteTable is still attempted
                            // with the values set above.
                            if (Driver.GetFieldStruct() != 0)
                            {
                                Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                            }
                            if (Driver.WriteTable() != 0)
                            {
                                Log.Warning("Проблемы при назнаении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                            }

                            // Устанавливаем пароль кассира.
                            if (Int32.TryParse(receipt.Nu, out adminPwd))
                            {
                                Driver.Password = adminPwd;
                            }
                            else
                            {
                                receipt.JobResult = "Некорректный пароль кассира!";
                                Log.Error("Некорректный пароль кассира!");
                                Driver.CancelCheck();   // отменяем открытый чек
                                return false;
                            }

                        }
                        // ResultCode here belongs to the last driver call in this block. That is
                        // the e-mail send, or the table write or password step when IsEReceipt is
                        // set.
                        if (Driver.ResultCode != 0)
                        {
                            Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                    }
                    // ПРЕДМЕТНАЯ ЧАСТЬ ЧЕКА - Регистрация услуг на ККМ
                    decimal totalPosSumm = 0;
                    // The counter also advances for skipped items, so numbers in messages match
                    // the item's position in receipt.Items.
                    int itemNum = 0;
                    foreach (var it in receipt.Items)
                    {
                        itemNum++;
                        decimal curItemPrice = it.Price;
                        // A non-positive price skips only this item and records the reason in
                        // JobResult. The receipt still closes with the other items.
                        if (curItemPrice <= 0)
                        {
                            receipt.JobResult = "Получена нулевая либо отрицательная цена на услугу " + it.Item + "!";
                            Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", curItemPrice, it.Item);
                            continue;
                        }
                        Driver.StringForPrinting = it.Item;
                        Driver.Price = curItemPrice;
                        Driver.Quantity = it.Quantity;
                        // Sum of price times quantity for the registered items, for example 1500 ×
                        // 2 + 300 × 1 = 3300. The payment sums below are taken from the receipt
                        // instead.
                        totalPosSumm = totalPosSumm + (curItemPrice * (decimal)it.Quantity);
                        // Система налогообложения для чека назначается при регистрации ПЕРВОЙ операции, поэтому
                        // следующими шагами мы её назначаем. ИНАЧЕ назначить вообще никак.
                        // Назначаем НДС из правил текущей услуги.

                        if (it.OperationCode == 1 || it.OperationCode == 2)
                        {
                            // В "складчину", "из своих собственных средств" Предоплатил, Аванс, Долг, принять полученный аванс в зачет предстоящих поставок товаров, выполнения работ, оказания услуг
                            // Назначаем текущий НДС из настроек драйвера, иначе в ФР логике укажется НДС 20
                            Log.Information("Назначаем позицию налога №: {TaxTypeNumber} для Аванса", ShtrihConfig.VatDefault);
                            // Advance operations 1 and 2 take the VAT rate from configuration. The
                            // rate rules of the item are not applied to them.
                            Driver.Tax1 = ShtrihConfig.VatDefault;
                        }
                        else
                        {
                            // Послоплата "по полному расчету" обрабатывается как расчет товаром или услугой. НДС берется из "правила ставок НДС" так как в Аваносом се равно приходят.
                            // Способ рачета учитываем Полную оплату при получении Аванса именно для случаев расчета 0%
                            bool tuneVatToUseMask = (it.OperationCode == 4 || (receipt.PaymentMethod != null && receipt.PaymentMethod.Equals("prepayment"))) && ShtrihConfig.UseFullPrepaymentNDS;
                            SetTax(it.NDSPrint, tuneVatToUseMask, false);
                        }

                        //  Назначаем  Для Агента "03=0: торговля" "Тег 1214, как признак способа расчёта". Согласно Оф. списка в этой таблице перечислены системы него для ФН 1.1, поэтому для эквайринга если не задано "Пред." то всегда "Полный расчет".
                        switch (it.OperationCode)
                        {
                            // Tag 1214 per operation code. Codes 1 and 2 set nothing, so they keep
                            // whatever PaymentTypeSign the driver still holds from the previous
                            // item or call.
                            case 0:
                                Driver.PaymentTypeSign = 4;
                                break;
                            case 4: // Arrival
                                Driver.PaymentTypeSign = 2;
                                break;
                            case 5: // Pipline
                                Driver.PaymentTypeSign = 4;
                                break;
                            case 1:
                                break;
                            case 2:
                                break;
                            default:
                                Driver.PaymentTypeSign = 4;
                                break;
                        }
                        // Для случая когда EU встречает приехавшего EP экаваринг он считает все услуги за окончательный расчет, обходим это безобразие. Иначе потом нельзя передать .
                        // Переменная для ЭК "v2", "prepayment"  - Предоплата по ЭК 100%, "prepayment"  - Авансовый платеж внесен не полностью, "finalsettlement" - окончательный расчет      
                        if (receipt.PaymentMethod != null)
                        {
                            // PaymentMethod overrides the switch above for every item:
                            // "fullPrepayment" or "prepayment" gives 2. The comparison is
                            // case-sensitive.
                            if (receipt.PaymentMethod.Equals("fullPrepayment") || receipt.PaymentMethod.Equals("prepayment"))
                            {
                                Driver.PaymentTypeSign = 2; // Приход Аванса
                            }
                        }
                        // И аналогично для ЭК "v2", "finalsettlement" Надо ставить Расчет.
                        if (receipt.PaymentMethod != null)
                        {
                            // "finalsettlement" forces 4 for every item, whatever the operation
                            // code.
                            if (receipt.PaymentMethod.Equals("finalsettlement"))
                            {
                                Driver.PaymentTypeSign = 4; // Погашение Аванса (через расчет)
                            }
                        }
                        // "Значения свойства «Признак предмета расчета» тег 1212=..
                        // что именно за товар\услуга по регистру начислений, один из основных параметров для правильной печати чека.
                        switch (it.OperationCode)
                        {
                            case 0:
                            case 5:
                                // Если PaymentObjectId подгружен со стороны ПИМС, то ставим и работаем как есть, если же PaymentObject содержит данные в текстовом формате
                                // то парсим и получаем Id тега 1212. 
                                if (it.PaymentObjectId == 0)
                                {
                                    if (it.PaymentObject?.Length > 0)
                                    {
                                        switch (it.PaymentObject)
                                        {
                                            case "commodity":
                                                it.PaymentObjectId = 1;
                                                break;
                                            case "excise":
                                                it.PaymentObjectId = 2;
                                                break;
                                            case "job":
                                                it.PaymentObjectId = 3;
                                                break;
                                            case "service":
                                                it.PaymentObjectId = 4;
                                                break;
                                            case "gamblingBet":
                                                it.PaymentObjectId = 5;
                                                break;
                                            case "gamblingPrize":
                                                it.PaymentObjectId = 6;
                                                break;
                                            case "lottery":
                                                it.PaymentObjectId = 7;
                                                break;
                                            case "lotteryPrize":
                                                it.PaymentObjectId = 8;
                                                break;
                                            case "intellectualActivity":
                                                it.PaymentObjectId = 9;
                                                break;
                                            case "payment":
                                                it.PaymentObjectId = 10;
                                                break;
                                            case "agentCommission":
                                                it.PaymentObjectId = 11;
                                                break;
                                            case "composite":
                                                it.PaymentObjectId = 12;
                                                break;
                                            case "another":
                                                it.PaymentObjectId = 13;
                                                break;
                                            case "proprietaryLaw":
                                                it.PaymentObjectId = 14;
                                                break;
                                            case "nonOperatingIncome":
                                                it.PaymentObjectId = 15;
                                                break;
                                            case "otherContributions":
                                                it.PaymentObjectId = 16;
                                                break;
                                            case "merchantTax":
                                                it.PaymentObjectId = 17;
                                                break;
                                            case "resortFee":
                                                it.PaymentObjectId = 18;
                                                break;
                                            case "deposit":
                                                it.PaymentObjectId = 19;
                                                break;
                                            case "consumption":
                                                it.PaymentObjectId = 20;
                                                break;
                                            case "soleProprietorCPIContributions":
                                                it.PaymentObjectId = 21;
                                                break;
                                            case "cpiContributions":
                                                it.PaymentObjectId = 22;
                                                break;
                                            case "soleProprietorCMIContributions":
                                                it.PaymentObjectId = 23;
                                                break;
                                            case "cmiContributions":
                                                it.PaymentObjectId = 24;
                                                break;
                                            case "csiContributions":
                                                it.PaymentObjectId = 25;
                                                break;
                                            case "casinoPayment":
                                                it.PaymentObjectId = 26;
                                                break;
                                            case "fundsIssuance":
                                                it.PaymentObjectId = 27;
                                                break;
                                            case "exciseWithoutMarking":
                                                it.PaymentObjectId = 30;
                                                break;
                                            case "exciseWithMarking":
                                                it.PaymentObjectId = 31;
                                                break;
                                            case "commodityWithoutMarking":
                                                it.PaymentObjectId = 32;
                                                break;
                                            case "commodityWithMarking":
                                                it.PaymentObjectId = 33;
                                                break;
                                            // An unknown name leaves PaymentObjectId at 0. Tag
                                            // 1212 is then sent as 0, and the error is logged
                                            // after the item.
                                            default:
                                                Log.Warning("Получен необрабатываемый код предмета расчета (тег 1212): " + it.PaymentObject);
                                                break;
                                        }
                                        Log.Debug("Назначен Id = {Id} для Предмета расчета: {Pm}", it.PaymentObjectId, it.PaymentObject);
                                    }
                                }
                                Driver.PaymentItemSign = it.PaymentObjectId;
                                break;
                            case 4:
                                // Operation 4 always uses item sign 10, whatever PaymentObject
                                // says.
                                Driver.PaymentItemSign = (int)PaymentItem.AdvancePayment; // Для такой услуги всегда ставим 10.
                                break;
                            // Codes 1 and 2 set no item sign and keep the driver's previous value.
                            case 1:
                            case 2:
                                break;
                            default:
                                Driver.PaymentItemSign = ShtrihConfig.PaymentObjectDef;
                                break;
                        }
                        // При предоплате всегда ставим Платеж, потому что признак предмета расчета нужен обязательно.
                        // "Значения свойства «Признак предмета расчета» тег 1212=..
                        // что именно за товар\услуга по регистру начислений, один из основных параметров для правильной печати чека.
                        if (receipt.PaymentMethod != null)
                        {
                            // Prepayment receipts force item sign 10 on every item. This overrides
                            // every value set in the switch above.
                            if (receipt.PaymentMethod.Equals("fullPrepayment") || receipt.PaymentMethod.Equals("prepayment"))
                            {
                                Driver.PaymentItemSign = (int)PaymentItem.AdvancePayment; // 'Об уплате лица, реализующего товары (работы, услуги), выплат, вознаграждений в пользу физического лица,
                                                             // не являющегося индивидуальным предпринимателем или патентообладателем, в случае, если такие выплаты, вознаграждения
                                                             // не связаны с выполнением данным физическим лицом трудовых обязанностей по трудовому договору (контракту).
                            }
                        }

                        // A failed item registration is reported in JobResult and cancels the open
                        // receipt.
                        if (Driver.FNOperation() != 0)
                        {
                            string resCodeDescr = Driver.ResultCodeDescription;
                            string strInfo = String.Format("Проблемы при регистрации услуги № {0} причина: [{1}]  {2}", itemNum, Driver.ResultCode, resCodeDescr);
                            Log.Warning("Проблемы при регистрации услуги № {itemNum} причина: [{ResultCode}]  {ResultCodeDescription}", itemNum, Driver.ResultCode, resCodeDescr);
                            StatusInfo(strInfo);
                            receipt.JobResult = resCodeDescr;
                            Driver.CancelCheck();   // отменяем открытый чек
                            return false;
                        }

                        // Заполняем процессинговый чек.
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
                        // Итоговую сумму берем из чека а не подсчитываем, чтобы при группировке
                        // не зависала копейка.

                        decimal intTotalSumm = receipt.TotalSum;
                        // Если же в настройках указано, что мы работаем в режиме работы чека УСН,
                        // то берем сумму услуги. Потому что клиент может по каждой услуге чек отдельный пробивать
                        // и в этом случае, если все таки общей суммой подходить, то будет неправильный итог.
                        if (ShtrihConfig.UseSno && receipt.Items[0].TotalSumBySno > 0)
                        {
                            // In SNO mode the payment equals the first item's sum. For example, if
                            // Items[0].TotalSumBySno is 1200, then 1200 is paid even when TotalSum
                            // is 5000.
                            intTotalSumm = receipt.Items[0].TotalSumBySno;
                        }
                        // A TypeClosePayment not listed here leaves all sums at zero. Type 25 goes
                        // to Summ14, not Summ25.
                        switch (receipt.TypeClosePayment)
                        {
                            case 1:// cash
                                Driver.Summ1 = intTotalSumm;
                                break;
                            case 2:// non-cash - Картой
                                Driver.Summ2 = intTotalSumm;
                                break;
                            case 3:// MP - Банковским счётом
                                Driver.Summ3 = intTotalSumm;
                                break;
                            case 4:// Credit - Встречное предоставление
                                Driver.Summ4 = intTotalSumm;
                                break;
                            case 5:// РасчКарта
                                Driver.Summ5 = intTotalSumm;
                                break;
                            case 6:// РасчСчет
                                Driver.Summ6 = intTotalSumm;
                                break;
                            case 7:// РаучАванс
                                Driver.Summ7 = intTotalSumm;
                                break;
                            case 8:// РуучГосЗапас
                                Driver.Summ8 = intTotalSumm;
                                break;
                            case 9:// РасчКредит
                                Driver.Summ9 = intTotalSumm;
                                break;
                            case 25:// СуммаОп
                                Driver.Summ14 = intTotalSumm;
                                break;
                        }

                        // Rounding and the six tax amounts are zeroed on each pass, so the
                        // register works them out itself at close.
                        Driver.RoundingSumm = 0;

                        Driver.TaxValue1 = 0;
                        Driver.TaxValue2 = 0;
                        Driver.TaxValue3 = 0;
                        Driver.TaxValue4 = 0;
                        Driver.TaxValue5 = 0;
                        Driver.TaxValue6 = 0;

                        // Назначаем СНО
                        Driver.TaxType = GetShtrihSno(curTaxSystemNum);

                        // Cleared after registration, so the item name is not printed again by
                        // later print calls. The log line at the end of the loop therefore shows
                        // an empty name.
                        Driver.StringForPrinting = "";
                        if (it.SupplierInfo is object) // Если при регистрации операций в чеке указаны описанные выше теги
                        {
                            // 1222 - Признак агента	FNSendTagOperation
                            Driver.TagNumber = 1222;
                            Driver.TagType = (int)FFDTagType.Byte; // Число Целочисленный
                            // Any AgentType other than exactly "commissionAgent" sends 64.
                            Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another; // 32 - "commissionAgent - Комиссионер", 64 - "payingAgent - Платежный агент"
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            // 1226 - ИНН поставщика	FNSendTagOperation
                            Driver.TagNumber = 1226;
                            Driver.TagType = (int)FFDTagType.String; // Символьный
                            Driver.TagValueStr = it.SupplierInfo.Inn;
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            // 1224
                            Driver.TagNumber = 1224;
                            // Opens the composite tag 1224. The phone and name are added into it
                            // and then sent as one operation tag by FNSendSTLVTagOperation.
                            Driver.FNBeginSTLVTag();
                            // With AgentPrintOnlyINN on, tag 1224 is still opened and sent, but
                            // with no nested tags.
                            if (!ShtrihConfig.AgentPrintOnlyINN)
                            {
                                // 1171 - Номер телефона поставщика	FNAddTag
                                Driver.TagNumber = 1171;
                                Driver.TagType = (int)FFDTagType.String; // Символьный
                                Driver.TagValueStr = it.SupplierInfo.HotelPhone;
                                if (Driver.FNAddTag() != 0)
                                {
                                    string info = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", info);
                                    StatusInfo(info);
                                }
                            }
                            if (!ShtrihConfig.AgentPrintOnlyINN)
                            {
                                // 1225 - Наименование поставщика	FNAddTag
                                Driver.TagNumber = 1225;
                                Driver.TagType = (int)FFDTagType.String; // Символьный
                                Driver.TagValueStr = it.SupplierInfo.Name;
                                if (Driver.FNAddTag() != 0)
                                {
                                    string info = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", info);
                                    StatusInfo(info);
                                }
                            }
                            // 1224
                            Driver.TagNumber = 1224;
                            if (Driver.FNSendSTLVTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика / )");
                        }
                        // Если в настройках FR указано, что для регистрации этой услуги надо использовать ИНН и Телефон текущего пимс клиента.
                        else if (ShtrihConfig.JalrevexUseDefaultAgent && !String.IsNullOrEmpty(receipt.HotelName))
                        {
                            // 1222 - Признак агента	FNSendTagOperation
                            Driver.TagNumber = 1222;
                            Driver.TagType = (int)FFDTagType.Byte; // Число Целочисленный
                            Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another; // 32 - "commissionAgent - Комиссионер", 64 - "payingAgent - Платежный агент"
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            // 1226 - ИНН поставщика	FNSendTagOperation
                            Driver.TagNumber = 1226;
                            Driver.TagType = (int)FFDTagType.String; // Символьный
                            Driver.TagValueStr = receipt.HotelInn;
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            // 1224
                            Driver.TagNumber = 1224;
                            Driver.FNBeginSTLVTag();
                            if (!ShtrihConfig.AgentPrintOnlyINN)
                            {
                                // 1171 - Номер телефона поставщика	FNAddTag
                                Driver.TagNumber = 1171;
                                Driver.TagType = (int)FFDTagType.String; // Символьный
                                Driver.TagValueStr = receipt.HotelPhone;
                                if (Driver.FNAddTag() != 0)
                                {
                                    string info = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", info);
                                    StatusInfo(info);
                                }
                            }
                            if (!ShtrihConfig.AgentPrintOnlyINN)
                            {
                                // 1225 - Наименование поставщика	FNAddTag
                                Driver.TagNumber = 1225;
                                Driver.TagType = (int)FFDTagType.String; // Символьный
                                Driver.TagValueStr = receipt.HotelName;
                                if (Driver.FNAddTag() != 0)
                                {
                                    string info = Driver.ResultCodeDescription;
                                    Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", info);
                                    StatusInfo(info);
                                }
                            }
                            // 1224
                            Driver.TagNumber = 1224;
                            if (Driver.FNSendSTLVTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                            Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика / ) для локального Агента.");
                        }

                        Log.Debug("В итоге для услуги №: {N} {A} назначен тег 1212 (PaymentObjectId) = {I}, 1214 (OperationCode) = {P}", itemNum, Driver.StringForPrinting, Driver.PaymentItemSign, Driver.PaymentTypeSign);
                        // A zero tag 1212 is only logged; the receipt is still closed.
                        if (Driver.PaymentItemSign == 0) Log.Error("Тег 1212 НЕ МОЖЕТ БЫТЬ РАВЕН 0!!! В логе это PaymentObjectId в логе DrvFR.log это TDrvFR Set_PaymentItemSign: 0 (ARTIKEL.SignOfSubjCalc)");
                    }

                    // Хоть это и печатается через winspool, но все равно разобрать где плетется запрос
                    // на регистрацию и где печатается в ФР сложно, плюс формат ЧЕКА в нашем случае сложный
                    // и если это все печатать через winspool то нужен кроме номера ККМ еще и принтер на который
                    // фискальный чек передается и знать заранее как кассир на кассе настроил драйвер ККМ.

                    // Печатаем информацию о Госте
                    if (ShtrihConfig.PrintGuestInfoOnCheck)
                    {
                        // Guest info, periods, custom text and QR ids are printed while the
                        // receipt is open, so they appear inside the fiscal document before
                        // closing.
                        PrintGuestInfoOnCheck(ref receipt);
                    }
                    // Если же работаем без привязки к таймзоне ПИМС, то просто дату регистации переменная в инфо-подвале
                    if (ShtrihConfig.PrintGuestPeriodsInfoOnCheck && receipt.GuestPeriodsInfo is object)
                    {
                        PrintGuestPeriodsInfoOnCheck(ref receipt);
                    }

                    // А вот в конце распечатать вполне можно то что требует кастомизации,
                    // но не должно авторизовываться в ФР.

                    if (receipt.PreItems is object && receipt.PreItems.Length > 0)
                    {
                        PrintCustomTextInCheck(ref receipt);
                    }

                    // Доп инфа
                    if (receipt.QrCodeID is object && receipt.QrCodeID.Length > 0 && receipt.QrCodeID[0].Length > 0)
                    {
                        // Печатаем служебную информацию котроую можно искать для чека.
                        PrintQrIdsInfoOnCheck(ref receipt);
                    }
                    // Закрываем чек
                    if (Driver.FNCloseCheckEx() != 0)
                    {
                        string resCodeDescr = Driver.ResultCodeDescription;
                        string strInfo = String.Format("Ошибка при закрытии чека платежа: [{0}]  {1}", Driver.ResultCode, resCodeDescr);
                        Log.Warning("Ошибка при закрытии чека платежа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, resCodeDescr);
                        StatusInfo(strInfo);
                        receipt.JobResult = resCodeDescr;
                        result = false;
                    }
                    else
                    {
                        // Номер ФПД
                        string fiscalNum = Driver.FiscalSignAsString;
                        // Номер фискального документа
                        int fiscalDoc = Driver.DocumentNumber;
                        // Формируем Дату конца
                        string doctime = DateTime.Now.ToString(IFiscalPrinter.documentDateTimeFormat);

                        Log.Debug("Номер ФПД: {Fp} ФД: {Fd} Дата: {DT}", fiscalNum, fiscalDoc, doctime);
                        receipt.FiscalDocNumber = fiscalDoc;
                        receipt.DocumentFiscalSign = fiscalNum;
                        receipt.DocumentDateTime = doctime;

                        // Runs only after a successful close, because the table rows describe the
                        // last fiscal document.
                        if (ShtrihConfig.UseWebKassa) GetFiscalDataFromTable2(ref receipt);
                    }
                }
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Ошибка при обработке чека Платежа! " + ex.Message;
                Driver?.CancelCheck();   // отменяем чек, если он был открыт
                Log.Error(ex, "Ошибка при обработке чека Платежа! {@receipt}", receipt);
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Так как ККМ выдает ключ вместе с информацией не достаточной для анализа при группировке,
        /// то придется получать данные прямо из таблицы 2
        /// https://docs.webkassa.ru/
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public bool GetFiscalDataFromTable2(ref Receipt receipt)
        {
            bool result = true;
            string fiscalNum = null;
            string KKMRegNumber = null;
            string fiscalDocTime = null;
            string fiscalDocTotalAmount = null;
            string fiscalDocAutonomy = null;
            try
            {
                Driver.TableNumber = 2;    // Сведения о денежных итогах смены
                Driver.FieldNumber = 2;
                Driver.RowNumber = 20;
                // The same password is used for every read below. It replaces the cashier password
                // left by the payment method.
                Driver.Password = 30; // В master активации пароль указать нужно!!!
                if (Driver.ReadTable() == 0)
                {
                    // Фискальный признак последнего документа (команда 0x89)
                    fiscalNum = Driver.ValueOfFieldString;
                }
                else
                {
                    Log.Warning("Не удалось получить ФП из Таб. 2, строка 20: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }

                Driver.TableNumber = 2;
                Driver.FieldNumber = 2;
                Driver.RowNumber = 21;
                if (Driver.ReadTable() == 0)
                {
                    // Дата и время фискализации последнего документа (команда 0x89).
                    // Дата и время записаны в формате ddMMyyyyHHmmss
                    fiscalDocTime = DateTime.ParseExact(Driver.ValueOfFieldString, "ddMMyyyyHHmmss", System.Globalization.CultureInfo.InvariantCulture).ToString("dd.MM.yyyy HH:mm:ss");
                }
                else
                {
                    Log.Warning("Не удалось получить дату и время фискализации из Таб. 2, строка 21: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }

                Driver.TableNumber = 2;
                Driver.FieldNumber = 2;
                Driver.RowNumber = 22;
                if (Driver.ReadTable() == 0)
                {
                    // Регистрационный номер ККМ (ККТ).
                    // Последний документ сформировавший ФПД (команда 0x89).
                    KKMRegNumber = Driver.ValueOfFieldString;
                }
                else
                {
                    Log.Warning("Не удалось получить ФП из Таб. 2, строка 22: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }

                Driver.TableNumber = 2;
                Driver.FieldNumber = 2;
                Driver.RowNumber = 24;
                if (Driver.ReadTable() == 0)
                {
                    // Признак автономного чека
                    // в нашем случае после прошивки актуальной прошивки rev32 с 22.01.2019
                    // будет всегда 1, что в строковой переменной напечатается как "да".
                    string buff = Driver.ValueOfFieldString;
                    // Values other than "0" or "1" leave the flag null, so ISOFF is empty in
                    // Payload.
                    if (!String.IsNullOrEmpty(buff) && buff.Equals("0"))
                    {
                        fiscalDocAutonomy = "нет";
                    }
                    if (!String.IsNullOrEmpty(buff) && buff.Equals("1"))
                    {
                        fiscalDocAutonomy = "да";
                    }
                }
                else
                {
                    Log.Warning("Не удалось получить Признак автономности чека из Таб. 2, строка 24: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }

                Driver.TableNumber = 2;
                Driver.FieldNumber = 2;
                Driver.RowNumber = 25;
                if (Driver.ReadTable() == 0)
                {
                    fiscalDocTotalAmount = Driver.ValueOfFieldString;
                }
                else
                {
                    // This message names row 24, but the read it reports is row 25.
                    Log.Warning("Не удалось получить Общую сумму чека из Таб. 2, строка 24: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Сбой при попытке получить фискальные данны чека из Таблицы №2";
                Log.Error(ex, "Сбой при попытке получить фискальные данны чека из Таблицы №2");
                result = false;
            }
            // Built outside the try block, so it is written after partial failures as well.
            receipt.Payload = $"NUM:[{fiscalNum}];RNM:[{KKMRegNumber}];DATETIME:[{fiscalDocTime}];TOTAL:[{fiscalDocTotalAmount}];ISOFF:[{fiscalDocAutonomy}]";
            return result;
        }

        /// <summary>
        /// Always returns false without printing anything; only a status message and a warning are
        /// produced.
        /// </summary>
        public bool PaymentFn110(ref Receipt receipt)
        {
            bool result = false;
            receipt.JobResult = "ФФД 1.1 в разработке!";
            StatusInfo("ФФД 1.1 в разработке!");
            Log.Warning("ФФД 1.1 в разработке!");
            return result;
        }
    }
}
