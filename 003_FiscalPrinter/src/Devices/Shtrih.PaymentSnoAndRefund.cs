using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using PMSDefinitions;
using Serilog;

namespace FiscalPrinter.Devices
{
    /// <summary>
    /// Класс для работы с фискальным регистратором Штрих-М
    /// </summary>
    public partial class Shtrih : IFiscalPrinter
    {
        public override bool PaymentSNO(ref Receipt receipt)
        {
            bool result = false;
            // Payment works on a shallow copy, so the caller's receipt only picks up results
            // through the explicit copies below. Items of both receipts refer to the same
            // ReceiptData objects, so TotalSumBySno written here is visible through the caller's
            // receipt too.
            Receipt localReceipt = receipt.ShallowCopy();
            Log.Information("До: {@receipt}", receipt);


            List<decimal> snoAll = new List<decimal>();
            foreach (ReceiptData item in receipt.Items)
            {
                snoAll.Add(item.TaxSystemNum);
            }
            // Distinct keeps first-seen order, so receipts are printed in the order the tax
            // systems first appear among the items. An empty Items list gives zero tax systems and
            // falls into the single-receipt branch, where Items[0] throws.
            IEnumerable<decimal> snoList = snoAll.Distinct();
            Log.Debug("Обнаружены СНО: {@Sno}", snoList);

            bool isFirstPass = true;
            if (snoList.Count() > 1)
            {
                foreach (decimal sno in snoList)
                {
                    // Each tax system gets its own receipt holding only the items with that
                    // TaxSystemNum. localReceipt is reused, so only Items and the reset fields
                    // differ between passes.
                    var receiptsSnoNew = receipt.Items.Where(t => t.TaxSystemNum == sno);
                    Log.Information("После: {@r0}", receiptsSnoNew);
                    localReceipt.Items = receiptsSnoNew.ToArray();
                    Log.Information("localReceipt.Items  : {@receipt}", localReceipt.Items);

                    // Ожидаем освобождение ФР до 5 сек.
                    DateTime start = DateTime.Now;
                    // Polls the register's last result code until it reports 0. The first pass
                    // logs the status once, and isFirstPass then stays false for every later tax
                    // system.
                    while (true)
                    {
                        int rc = Driver.ResultCode;
                        if (isFirstPass) Log.Debug("Вошли статус ФР: {rc}", rc);
                        if (rc == 0) break;  // ФР свободен

                        if (isFirstPass)
                        {
                            Log.Debug("Ожидаем освобождение ФР. Статус ФР: {rc}", rc);
                            isFirstPass = false;
                        }
                        TimeSpan t = DateTime.Now - start;
                        if (t.Seconds > 5)
                        {
                            // ФР так и не освободился
                            string s = $"При печати чеков произошел непредвиденный сбой ФР Код: {Driver.ResultCode}, Описание: {Driver.ResultCodeDescription}";
                            receipt.JobResult = s;
                            Log.Error(s);
                            return false;
                        }
                    }

                    // для оплаты авансом необходима полная стоимость каждого пункта чека.
                    if (localReceipt.Items[0].TotalSumBySno == 0m || localReceipt.Items[0].TotalSum != localReceipt.Items[0].TotalSumBySno)
                    {
                        decimal totalSumBySno = 0M;
                        foreach (ReceiptData data in localReceipt.Items)
                        {
                            // The per-system total is the sum of Price × Quantity over this
                            // system's items. For example, 100 × 2 + 50 × 1 gives 250, and every
                            // item in the group is stamped with 250.
                            totalSumBySno += (data.Price * (decimal)data.Quantity);
                            Log.Debug("totalSumBySno = {@TotalSumBySno}", totalSumBySno);
                        }

                        Log.Debug("Итоговая totalSumBySno = {@TotalSumBySno}", totalSumBySno);
                        foreach (ReceiptData data in localReceipt.Items)
                        {
                            data.TotalSumBySno = totalSumBySno;
                        }
                    }

                    // Документ должен быть новым
                    localReceipt.FiscalDocNumber = 0;

                    result = Payment(ref localReceipt);
                    // In the split path the caller gets this fixed sign rather than the sign of
                    // any printed document, and FiscalDocNumber and DocumentDateTime are not
                    // copied back. A failure on a later pass returns false even though earlier
                    // receipts were already printed.
                    receipt.DocumentFiscalSign = "000000";
                    if (result == false)
                    {
                        receipt.JobResult = localReceipt.JobResult;
                        return false;
                    }

                    // Задержка перед следующей пробитией чека 
                    Thread.Sleep(ShtrihConfig.Freeze);
                }
            }
            else
            {
                // With a single tax system and no per-system total set, the whole receipt total
                // serves as that total for every item.
                if (localReceipt.Items[0].TotalSumBySno == 0m)
                {
                    foreach (ReceiptData data in localReceipt.Items)
                    {
                        data.TotalSumBySno = receipt.TotalSum;
                    }
                }

                result = Payment(ref localReceipt);

                // Результат проведения чека копируем обратно в первоначальную оболочку чека
                receipt.JobResult = localReceipt.JobResult;
                receipt.FiscalDocNumber = localReceipt.FiscalDocNumber;
                receipt.DocumentFiscalSign = localReceipt.DocumentFiscalSign;
                receipt.DocumentDateTime = localReceipt.DocumentDateTime;
                receipt.Payload = localReceipt.Payload;
            }

            return result;
        }



        /// <summary>
        /// Печать чека возврата.
        /// </summary>
        public override bool Refund(ref Receipt receipt)
        {
            bool result = false;
            // Dispatch is by exact string match on the configured fiscal data format version. An
            // unknown version only logs a warning and returns false, without setting JobResult.
            if (ShtrihConfig.FFD == "1.0")
            {
                result = RefundFn10(ref receipt);
            }
            else if (ShtrihConfig.FFD == "1.05")
            {
                result = RefundFn105(ref receipt);
            }
            else if (ShtrihConfig.FFD == "1.1")
            {
                result = RefundFn110(ref receipt);
            }
            else if (ShtrihConfig.FFD == "1.2")
            {
                result = RefundFn1_2(ref receipt);
                return result;
            }
            else
            {
                Log.Warning("Необрабатываемая версия ФФД {Ffd}", ShtrihConfig.FFD);
            }

            return result;
        }

        /// <summary>
        /// Печать чека возврата. ФФД 1.0
        /// </summary>
        public bool RefundFn10(ref Receipt receipt)
        {
            bool result = false;
            Log.Information("Выполняется операция: Печать Возврата{NewLine}{@receipt}", Environment.NewLine, receipt);

            try
            {
                if (CheckReceipt(ref receipt) == false)
                    return false;

                // The total is checked as a double. A zero or negative total rejects the whole
                // refund before anything is sent to the register.
                double price = Convert.ToDouble(receipt.TotalSum);
                if (price <= 0)
                {
                    receipt.JobResult = $"Получена общая нулевая либо отрицательная цена {price}!";
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", price);
                    return false;
                }

                // Печать логотипа ДО открытия чека     
                if (ShtrihConfig.LogoHeight > 0)
                {
                    // The logo height is clamped in the shared configuration object itself, so the
                    // clamp persists for later calls.
                    if (ShtrihConfig.LogoHeight > 200)       // На чеках шириной 57 мм выводится логотип высотой в 200 строк
                        ShtrihConfig.LogoHeight = 200;

                    Driver.FirstLineNumber = 1;
                    Driver.LastLineNumber = ShtrihConfig.LogoHeight;
                    Driver.Draw();
                    if (Driver.ResultCode != 0)     // Продолжаем обработку даже при наличии ошибки - это не критично
                        Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }

                // Печать графической информации ДО открытия чека
                if (ShtrihConfig.UseCustomCliche)
                {
                    PrintCustomCliche(ref receipt);
                }

                // В ККТ должны быть Установлены значения СНО в таблице настроек на ККТ
                // Выбор СНО для данной операции
                int sno = receipt.Items[0].TaxSystemNum;
                // Type checks 2 and 5 and tax system 99 fall back to the configured default tax
                // system. Only the first item decides the tax system for the whole refund.
                if (receipt.Items[0].TypeCheck == 2 || receipt.Items[0].TypeCheck == 5 || sno == (int)TaxSystems.NotSet)
                    sno = ShtrihConfig.SnoDefault;

                if (ShtrihConfig.UseSno)
                {
                    // Устанавливаем пароль администратора из receipt.Na при печати чека
                    if (int.TryParse(receipt.Na, out int password))
                        Driver.Password = password;
                    else
                    {
                        receipt.JobResult = "Некорректный пароль администратора!";
                        Log.Error("Некорректный пароль администратора!");
                        return false;
                    }

                    // В ККТ необходимо передать номер системы налогообложения.
                    Driver.TableNumber = 18;       // 18-я таблица - Настройка правил расчета сумм
                    Driver.RowNumber = 1;
                    Driver.FieldNumber = 5;        // 5-е поле - Номер системы налогообложения при расчетах по НП (для ФС КО)
                    Log.Debug("Назначена СНО: {TaxSystemNum}", sno);
                    Driver.ValueOfFieldInteger = GetShtrihSno(sno);
                    if (Driver.GetFieldStruct() != 0)
                        Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);

                    // A failed table write sets JobResult but does not stop the refund. A later
                    // success message overwrites it.
                    if (Driver.WriteTable() != 0)
                    {
                        string m = Driver.ResultCodeDescription;
                        receipt.JobResult = m;
                        Log.Warning("Проблемы при назначении в системных таблицах СНО: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, m);
                    }

                    // Устанавливаем пароль кассира физически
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

                Driver.CheckType = 2; // Чек возврата продажи

                // открываем чек
                if (Driver.OpenCheck() != 0)
                {
                    string m = Driver.ResultCodeDescription;
                    string s = $"Проблемы при открытии чека продажи (Аванс): [{Driver.ResultCode}]  {m}";
                    Log.Warning("Проблемы при открытии чека продажи (Аванс): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, m);
                    StatusInfo(s);
                    receipt.JobResult = m;
                    return false;
                }

                // Если указан адрес покупателя, передаем его в ККТ.
                // Для электронного чека дополнительно устанавливается флаг печати только ЭК.
                if (receipt.ConsumerAddress?.Length > 0)
                {
                    if (receipt.IsEReceipt)         // Электронный чек
                    {
                        // Параметры печати и представления чеков:
                        // 1 - Печатается только электронный чек без печати бумажного чека. 
                        //     Если ККТ не может загрузить электронный чек в ОФД, то чек не печатается:
                        // 0 - Печатаются и бумажный чек, и электронный чек.

                        // Устанавливаем пароль администратора для ЭК
                        if (int.TryParse(receipt.Na, out int password))
                            Driver.Password = password;
                        else
                        {
                            receipt.JobResult = "Некорректный пароль администратора!";
                            Log.Error("Некорректный пароль администратора!");
                            Driver.CancelCheck();
                            return false;
                        }

                        // Printing_of_documents: Параметр печать вместо отправки электронного чека.
                        Driver.TableNumber = 17;       // Таблица 17 (параметры)
                        Driver.RowNumber = 1;          // Ряд 1 (печать)
                        Driver.FieldNumber = 7;        // Поле 7 (Electronic_check_only Флаг: «0» - печатаются бумажный чек и ЭК, «1» - печатается только ЭК)
                        // Once set to 1, this electronic-only flag is written to the register's
                        // table and is never reset to 0 in this method, so it stays in effect for
                        // later receipts.
                        Driver.ValueOfFieldInteger = 1; // Печатается только электронный чек без печати бумажного чека.
                        if (Driver.GetFieldStruct() != 0)
                            Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);

                        if (Driver.WriteTable() != 0)
                            Log.Warning("Проблемы при назнаении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);

                        // Устанавливаем пароль кассира физически
                        if (int.TryParse(receipt.Nu, out password))
                            Driver.Password = password;
                        else
                        {
                            receipt.JobResult = "Некорректный пароль кассира!";
                            Log.Error("Некорректный пароль кассира!");
                            Driver.CancelCheck();
                            return false;
                        }
                    }


                    Driver.CustomerEmail = receipt.ConsumerAddress; // адрес покупателя (клиента)
                    Driver.FNSendCustomerEmail();
                    if (Driver.ResultCode != 0)    // Логируем ошибку, но печатаем чек
                        Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }


                // Добавляем пункты чека
                foreach (ReceiptData r in receipt.Items)
                {
                    decimal itemPrice = r.Price;
                    // A non-positive item price skips only that item and records a message in
                    // JobResult. If the check then closes successfully, the success text replaces
                    // that message.
                    if (itemPrice <= 0)
                    {
                        receipt.JobResult = $"Получена нулевая либо отрицательная цена на услугу {r.Item}!";
                        Log.Error("Получена отрицательная либо нулевая цена {price} для услуги {Item}!  Печать услуги будет пропущена!", itemPrice, r.Item);
                        continue;   // Если цена отрицательная или нулевая - пропускаем эту запись
                    }

                    // открываем позицию 
                    Driver.StringForPrinting = r.Item;
                    Driver.Price = itemPrice;
                    Driver.Quantity = r.Quantity;

                    // Item type checks 2 and 5 use the configured default VAT. Other items take
                    // their VAT from NDSPrint.
                    if (r.TypeCheck == 2 || r.TypeCheck == 5)
                    {
                        Driver.Tax1 = ShtrihConfig.VatDefault;           // НДС по умолчанию из конфигурации
                    }
                    else
                    {
                        SetTax(r.NDSPrint, false, false);
                    }

                    Driver.ReturnSale();
                    if (Driver.ResultCode != 0)
                    {
                        string m = Driver.ResultCodeDescription;
                        string s = $"Проблемы при регистрации Возврата: [{Driver.ResultCode}]  {m}";
                        Log.Warning("Проблемы при регистрации Возврата: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, m);
                        StatusInfo(s);
                        receipt.JobResult = m;
                        // An item that fails to register cancels the whole open refund check, so
                        // nothing partial is left open on the register.
                        Driver.CancelCheck();   // Если произошел сбой - отменяем открытый непробитый чек
                        if (Driver.ResultCode != 0)
                            Log.Error("Не удалось отменить открытый чек Возврата: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        return false;
                    }
                }

                // Добавляем фразу для печати *********************************************
                if (ShtrihConfig.PrintGuestInfoOnCheck)
                    PrintGuestInfoOnCheck(ref receipt);
                // ************************************************************************

                // Закрытие чека
                result = CloseCheck(ref receipt);

                // Возврат выполнен
                if (result == true)
                {
                    string success = "Возврат успешно выполнен!";
                    receipt.JobResult = success;
                    StatusInfo(success);
                    Log.Information("Возврат успешно выполнен!");
                }
            }
            catch (Exception ex)
            {
                receipt.JobResult = "Ошибка при обработке чека Возврата! " + ex.Message;
                // Any exception, including one from an empty Items list, is reported through
                // JobResult and the method returns false. A check already opened on the register
                // is cancelled on this path.
                Log.Error(ex, "Ошибка при обработке чека Возврат! {@receipt}", receipt);
                Driver.CancelCheck();
                return false;
            }

            return result;
        }
    }
}
