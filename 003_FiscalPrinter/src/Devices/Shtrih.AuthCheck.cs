/*
 * Prints free-text slips such as payment terminal authorization receipts, test documents, a
 * basis-receipt block and guest stay details through the shared DrvFR `Driver`, and reports device
 * readiness. The text of a slip arrives in `receipt.ConsumerAddress`. Each public print method
 * first sets `Driver.Password` from `Nu` or `Na`, then font and print flags from `ShtrihConfig`,
 * then prints row by row and checks `Driver.ResultCode` after each driver call. `GetDeviceInfo`
 * reads the logical device, its status and its metrics, then delegates the readiness decision to
 * `CheckReceipt`. `CheckReceipt` can change the device state by opening a shift or cancelling a
 * check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Atol.Drivers10.Fptr;
using DrvFRLib;
using Newtonsoft.Json;
using PMSDefinitions;
using Serilog;
using Encoding = System.Text.Encoding;

namespace FiscalPrinter.Devices
{
    public partial class Shtrih : IFiscalPrinter
    {
        /// <summary>
        /// Opens a modal dialog seeded with `ModelRNM` and `basisInfo`. On OK it prints five tagged
        /// lines (NUM, RNM, DATETIME, TOTAL, ISOFF). Each value is checked just before its own line
        /// is printed, so it returns false at the first invalid value, with the earlier lines
        /// already on paper. For example, a filled FBFP and an empty RNM print the NUM line and
        /// then return false. Cancelling prints nothing and returns false.
        /// </summary>
        private bool PrintWebKassaCheckBasis(ReceiptBasisInfo basisInfo)
        {
            Log.Debug("Формируем данные чека основания с ФД [{N}]", basisInfo.Fd);
            bool result = false;
            using (var dlg = new Forms.BaseCheckDialog(ModelRNM, basisInfo, Log))
            {
                dlg.StartPosition = FormStartPosition.CenterParent;
                // `CenterParent` positions the dialog before it is shown, so the handler moves it
                // 285 pixels down from the centred spot once it appears.
                dlg.Shown += (s, e) =>
                {
                    dlg.Top = dlg.Top + 285;
                };
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string fbfp = dlg.FBFP;
                    string rnm = dlg.RNM;
                    DateTime dt = dlg.DateTimeValue;
                    decimal amount = dlg.Amount;
                    bool autonomy = dlg.Autonomy;
                    
                    if (string.IsNullOrEmpty(fbfp))
                    {
                        Log.Warning("ФБ/ФП отсутствует!");
                        return false;
                    }
                    Driver.StringForPrinting = "NUM:[" + fbfp + "]";
                    Driver.PrintString();

                    if (string.IsNullOrEmpty(rnm))
                    {
                        Log.Warning("ФБ/ФП отсутствует!");
                        return false;
                    }
                    Driver.StringForPrinting = "RNM:[" + rnm + "]";
                    Driver.PrintString();
                    
                    if (dt == DateTime.MinValue)
                    {
                        Log.Warning("Дата исходного чека некорректна!");
                        return false;
                    }
                    // String interpolation formats the date and the amount with the current
                    // culture, so the printed text depends on the machine's regional settings.
                    Driver.StringForPrinting = $"DATETIME:[{dt}]";
                    Driver.PrintString();
                    
                    if (amount <= 0.00m)
                    {
                        Log.Warning("Сумма исходного чека некорректна!");
                        return false;
                    }
                    Driver.StringForPrinting = $"TOTAL:[{amount}]";
                    Driver.PrintString();
                    
                    // The autonomy flag is printed as the Russian words for yes or no, not as
                    // true/false.
                    string offlineStr = autonomy ? "да" : "нет";
                    Driver.StringForPrinting = "ISOFF:[" + offlineStr + "]";
                    Driver.PrintString();
                    
                    result = true;
                }
                else
                {
                    Log.Warning("Пользователь отказался от печати чека основания!");
                    return false;
                }
            }
            // Runs only after a confirmed dialog that passed every check; the early returns leave
            // the last printed text in `StringForPrinting`.
            Driver.StringForPrinting = "";
            return result;
        }
        /// <summary>
        /// Prints a block framed by two 40-dash rules: the guest account id, then three lines for
        /// each period (room, a stay label, and the arrival-to-departure range). A null period list
        /// logs a warning and prints nothing. A print exception is logged and swallowed, so the
        /// caller never sees a failure from here.
        /// </summary>
        private void PrintGuestPeriodsInfoOnCheck(ref Receipt receipt)
        {
            try
            {
                if (receipt.GuestPeriodsInfo != null)
                {
                    Driver.StringForPrinting = "----------------------------------------";
                    Driver.PrintString();
                    Driver.StringForPrinting = $"Счёт: {receipt.GuestAccountId}";
                    Driver.PrintString();
                    foreach (CheckGuestPeriodsInfo item in receipt.GuestPeriodsInfo)
                    {
                        Driver.StringForPrinting = $"Комната: {item.R_RoomNumber}";
                        Driver.PrintString();
                        Driver.StringForPrinting = $"Проживание";
                        Driver.PrintString();
                        // Arrival and departure are concatenated through their own `ToString`, so
                        // the date format comes from their type and the current culture.
                        Driver.StringForPrinting = "с: " + item.R_Arrival + " по: " + item.R_Departure;
                        Driver.PrintString();
                    }
                    Driver.StringForPrinting = "----------------------------------------";
                    Driver.PrintString();
                }
                else
                {
                    Log.Warning("Отсутвует информация о комнате и периодах проживания гостя!");
                    // This return skips the reset of `StringForPrinting` at the end of the method.
                    return;
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Ошибка при печати доп. о периодах проживания!");
            }
            Driver.StringForPrinting = "";
        }

        /// <summary>
        /// Treats `ConsumerAddress` as several slips joined by `ShtrihConfig.CutChar`. A slip is
        /// printed only if it has at least three lines. After a printed slip the method waits for
        /// the printer, and it cuts only the first three printed slips. It returns true unless a
        /// line, a cut or an exception fails; on success it sets `JobResult` and prints the device
        /// cliché.
        /// </summary>
        public bool PrintAuthCheck_X(ref Receipt receipt)
        {
            bool _result = true;
            try
            {
                if (string.IsNullOrEmpty(receipt.ConsumerAddress))
                {
                    receipt.JobResult = "Нет образа чека авторизации!";
                    StatusInfo(receipt.JobResult);
                    Log.Error(receipt.JobResult);
                    return false;
                }

                StatusInfo("Загружен образ чека авторизации!");
                Log.Information("Загружен образ чека авторизации!");
                // `Nu` is tried before `Na`. If `Nu` is "abc" and `Na` is "30", the password
                // becomes 30. If neither parses, the method returns before anything is printed.
                if (Int32.TryParse(receipt.Nu, out int password))
                {
                    Driver.Password = password;
                }
                else if (Int32.TryParse(receipt.Na, out password))
                {
                    Driver.Password = password;
                }
                else
                {
                    receipt.JobResult = "Получен некорректный пароль!";
                    StatusInfo(receipt.JobResult);
                    Log.Error(receipt.JobResult);
                    return false;
                }


                Log.Debug($"Установлен символ разделителя: {ShtrihConfig.CutChar}");
                // A separator at the very end produces an empty last piece. For example,
                // "a\nb\nc|" with `CutChar` '|' gives "a\nb\nc" and "". The empty piece splits
                // into one row and is skipped by the length check below.
                string[] cheks = receipt.ConsumerAddress.Split(ShtrihConfig.CutChar);
                Log.Debug($"Обнаружено {cheks.Length} разделителя(ей)");
                
                Driver.FontType = ShtrihConfig.FontType;
                

                // With a custom cliche, it is printed once here for the first slip and again at
                // the start of every later slip in the loop below.
                if (ShtrihConfig.UseCustomCliche)
                {
                    PrintCustomCliche(ref receipt);
                }

                // Counts only the slips that were actually printed, because skipped short slips do
                // not increment it. It drives both the cliché repeat and the three-cut limit.
                int checCounter = 0;
                foreach (var cs in cheks)
                {
                    if (ShtrihConfig.UseCustomCliche && checCounter > 0)
                    {
                        PrintCustomCliche(ref receipt);
                    }


                    // Carriage returns become spaces rather than being removed, so CRLF text keeps
                    // a trailing space on each row. The row count is the number of newlines plus
                    // one: "a\r\nb\r\nc" gives 3 rows and is printed, while "a\nb" gives 2 rows
                    // and is skipped.
                    string[] rows = cs.Replace('\r', ' ').Split('\n');
                    if (rows.Length > 2)
                    {
                        foreach (string row in rows)
                        {
                            Driver.StringForPrinting = row;
                            Driver.PrintString();
                            // The first failing line stores the driver's description in
                            // `JobResult` and returns false. That slip is not cut, and the cliché
                            // at the end is not printed.
                            if (Driver.ResultCode != 0)
                            {
                                receipt.JobResult = Driver.ResultCodeDescription;
                                Log.Error("Ошибка при печати строки: {Row}, Код {Code}, Описание {Desc}", row, Driver.ResultCode, Driver.ResultCodeDescription);
                                return false;
                            }
                        }

                        // Lets the printed lines finish before the cut is issued.
                        WaitForPrinterReady();

                        // Printed slips 0, 1 and 2 are cut. A fourth or later slip is printed with
                        // no cut after it, so it runs on into the next slip.
                        if (checCounter < 3)
                        {
                            Driver.CutType = true;
                            Driver.CutCheck();

                            if (Driver.ResultCode != 0)
                            {
                                receipt.JobResult = Driver.ResultCodeDescription;
                                Log.Error("Ошибка при отрезке чека: Код {Code}, Описание {Desc}", Driver.ResultCode, Driver.ResultCodeDescription);
                                return false;
                            }
                            WaitForPrinterReady();
                        }
                        checCounter++;
                    }
                    else
                    {
                        Log.Information("Длина чека слишком маленькая: {Length}", rows.Length);
                    }
                }
            }
            catch (System.Exception e)
            {
                // `JobResult` is left as it was before the exception; only the log holds the
                // cause.
                Log.Error(e, "Ошибка при печати терминального чека!");
                _result = false;
            }
            if (_result)
            {
                string successMsg = "Терминальный чек успешно распечатан!";
                receipt.JobResult = successMsg;
                StatusInfo(successMsg);
                
                // The cliché's result code is only logged; a failure here does not change the
                // returned true.
                Driver.PrintCliche();
                Log.Information("PrintCliche: ResultCode: {ResultCode}, Desc: {Desc}", Driver.ResultCode, Driver.ResultCodeDescription);
            }
            return _result;
        }

        /// <summary>
        /// Uses reflection to check whether the driver object's runtime type exposes
        /// `WaitForPrinting`, and calls it if so. Otherwise it polls `GetECRPrinterStatus` until
        /// `PrinterStatus` is 0. The polling ends silently when its attempts run out, and any
        /// exception is logged as a warning and swallowed, so callers always continue to the next
        /// step.
        /// </summary>
        private void WaitForPrinterReady()
        {
            try
            {
                // В старых версиях драйвера DrvFR метода WaitForPrinting нет
                if (Driver.GetType().GetMethod("WaitForPrinting") != null)
                {
                    Driver.WaitForPrinting();
                }
                else
                {
                    int retries = 0;
                    // The post-increment allows exactly 100 passes, with retries going from 0 to
                    // 99. At 50 ms per sleep, that is about five seconds at most before the method
                    // gives up without an error.
                    while (retries++ < 100)
                    {
                        Driver.GetECRPrinterStatus();
                        if (Driver.PrinterStatus == 0)
                        {
                            break;
                        }
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "Ошибка при ожидании завершения печати.");
            }
        }

        /// <summary>
        /// Splits slips and picks the password the same way as `PrintAuthCheck_X`, but sets the
        /// ribbon and print flags first. After each slip it scrolls by `ShtrihConfig.CutRows`, cuts
        /// the first three printed slips and pauses for one second. A failed line also logs that
        /// line's bytes in hex.
        /// </summary>
        public bool PrintAuthCheck_X2(ref Receipt receipt)
        {
            bool _result = true;
            try
            {
                // A null `ConsumerAddress` throws here. The catch below turns that into a false
                // return without setting `JobResult`.
                if (receipt.ConsumerAddress.Length > 0)
                {
                    StatusInfo("Загружен образ чека авторизации!");
                    Log.Information("Загружен образ чека авторизации!");
                }
                else
                {
                    receipt.JobResult = "Нет образа чека авторизации!";
                    StatusInfo("Нет образа чека авторизации!");
                    Log.Error("Нет образа чека авторизации!");
                    return false;
                }
                if (Int32.TryParse(receipt.Nu, out int password))
                {
                    Driver.Password = password;
                }
                else if (Int32.TryParse(receipt.Na, out password))
                {
                    Driver.Password = password;
                }
                else
                {
                    StatusInfo("Получен некорректный пароль!");
                    receipt.JobResult = "Получен некорректный пароль!";
                    Log.Error("Получен некорректный пароль!");
                    return false;
                }
                Log.Debug($"Установлен символ разделителя: {ShtrihConfig.CutChar}");
                string[] cheks = receipt.ConsumerAddress.Split(ShtrihConfig.CutChar);
                Log.Debug($"Обнаружено {cheks.Length} разделителя(ей)");

                // These flags select only the receipt ribbon and turn off line carrying and
                // delayed printing. They stay set on the shared `Driver` after the method returns.
                Driver.UseJournalRibbon = false;
                Driver.UseReceiptRibbon = true;
                Driver.UseSlipDocument = false;
                Driver.CarryStrings = false;
                Driver.DelayedPrint = false;
                Driver.FontType = ShtrihConfig.FontType;
                if (ShtrihConfig.UseCustomCliche)
                {
                    PrintCustomCliche(ref receipt);
                }

                int checCounter = 0;
                foreach (var cs in cheks)
                {
                    if (ShtrihConfig.UseCustomCliche && checCounter > 0)
                    {
                        PrintCustomCliche(ref receipt);
                    }
                    string[] rows = cs.Replace('\r', ' ').Split('\n');
                    if (rows.Length > 2)
                    {
                        foreach (string row in rows)
                        {
                            Driver.StringForPrinting = row;
                            Driver.PrintString();
                            if (Driver.ResultCode != 0)
                            {
                                receipt.JobResult = Driver.ResultCodeDescription;
                                Log.Error("Ошибка при печати строки чека авторизации: Код {ResultCode} Описание {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                                Log.Error("Строка: {row}", row);
                                // `Encoding.Default` gives the bytes in the system's default
                                // encoding. Joining with " 0x" leaves the first byte without a
                                // prefix: bytes 0x41 and 0x42 are logged as "41 0x42".
                                byte[] bytes = Encoding.Default.GetBytes(row);
                                string hexString = string.Join(" 0x", bytes.Select(i => i.ToString("X2")));
                                Log.Error("{g}", hexString);
                                return false;
                            }
                            // Waits 2 ms between rows.
                            System.Threading.Thread.Sleep(2);
                        }

                        // `ScrollDocument` gets a fresh `Receipt` holding only the password and
                        // the row count to feed, so nothing else from the caller's receipt is
                        // passed to it.
                        Receipt receiptScroll = new Receipt
                        {
                            Nu = receipt.Nu,
                            ScrollingRows = ShtrihConfig.CutRows
                        };
                        ScrollDocument(ref receiptScroll);
                        if (checCounter < 3)
                        {
                            Driver.CutType = true;
                            Driver.CutCheck();
                        }
                        checCounter++;

                        // This check runs after every printed slip. For slips past the third no
                        // cut was issued, so it tests the result left by the scroll instead.
                        if (Driver.ResultCode != 0)
                        {
                            receipt.JobResult = Driver.ResultCodeDescription;
                            Log.Error("Ошибка при отрезке терминального чека : Код {ResultCode} Описание {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                            return false;
                        }
                        // Pauses for one second after each printed slip before starting the next
                        // one.
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        Log.Information("Длина чека слишком маленькая: {Length}", rows.Length);
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Ошибка при печати терминального чека!");
                _result = false;
            }
            if (_result)
            {
                string successMsg = "Терминальный чек успешно распечатан!";
                receipt.JobResult = successMsg;
                StatusInfo(successMsg);
                
                Driver.PrintCliche();
                Log.Information("PrintCliche:     ResultCode: {ResultCode}  Disc: {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
            }
            return _result;
        }

        /// <summary>
        /// Prints `ConsumerAddress` as one stream of rows. A row whose first character is `CutChar`
        /// triggers a cut instead of being printed, and the rest of that row is dropped. The
        /// `finally` block always issues one more cut, including on the early returns inside the
        /// `try`. An exception is logged and the method returns false.
        /// </summary>
        public bool PrintAuthCheck(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Печать чека авторизации!");
            bool result = false;
            try
            {
                string checkRows = "";
                if (receipt.ConsumerAddress.Length > 0)
                {
                    checkRows = receipt.ConsumerAddress;
                    StatusInfo("Загружен образ чека авторизации!");
                }
                else
                {
                    StatusInfo("Нет образа чека авторизации!");
                    Log.Error("Нет образа чека авторизации!");
                    return false;
                }
                // Only `Na` is used here, unlike the other print methods, which try `Nu` first. On
                // failure only `JobResult` and the log are set, with no `StatusInfo` call.
                if (Int32.TryParse(receipt.Na, out int password))
                {
                    Driver.Password = password;
                }
                else
                {
                    receipt.JobResult = "Некорректный пароль кассира!";
                    Log.Error("Некорректный пароль кассира!");
                    return false;
                }

                Driver.CarryStrings = false;
                Driver.DelayedPrint = false;
                Driver.FontType = ShtrihConfig.FontType;

                if (ShtrihConfig.UseCustomCliche)
                {
                    PrintCustomCliche(ref receipt);
                }

                // Only '\n' is split on, so any '\r' stays at the end of each row and is sent to
                // the printer.
                string[] rows = checkRows.Split('\n');
                Log.Information("++++++++++++++++++++++++++++++++++++++++++++++++++++++++++");
                Log.Information($"Установлен CutChar=[{ShtrihConfig.CutChar}]{Environment.NewLine}");
                foreach (var s in rows)
                {
                    Log.Information("{row}", s);
                    // With `CutChar` '|', the row "|---" cuts the paper and "---" is not printed.
                    // An empty row does not match and is printed as a blank line.
                    if ((s.Length > 0) && (s[0] == ShtrihConfig.CutChar))
                    {
                        Driver.CutCheck();
                        if (Driver.ResultCode != 0)
                        {
                            receipt.JobResult = Driver.ResultCodeDescription;
                            Log.Error("Ошибка при отрезке терминального чека : Код {ResultCode} Описание {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                            return false;
                        }
                    }
                    else
                    {
                        // Waits 42 ms before each row is sent.
                        Thread.Sleep(42);
                        Driver.StringForPrinting = s;
                        Driver.PrintString();
                        if (Driver.ResultCode != 0)
                        {
                            receipt.JobResult = Driver.ResultCodeDescription;
                            Log.Error("Ошибка при печати чека авторизации: Код {ResultCode} Описание {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                            return false;
                        }
                    }
                }

                result = true;
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Ошибка при печати Авторизационного чека!");
            }
            finally
            {
                // Also runs after the "no image" and bad-password returns, so those paths still
                // cut. The result code of this cut is not checked.
                Driver.CutCheck();
            }
            return result;
        }
        /// <summary>
        /// Follows the same row-and-cut-marker scheme as `PrintAuthCheck`, but takes the password
        /// from `Nu` then `Na` and prints no custom cliché. On success it feeds 5 lines. The
        /// `finally` block then cuts and feeds 9 lines whether or not printing succeeded.
        /// </summary>
        public bool PrintTxtDoc(ref Receipt receipt)
        {
            Log.Information("Выполняется операция: Печать тестового документа!");
            bool result = false;
            try
            {
                string checkRows = "";
                if (receipt.ConsumerAddress.Length > 0)
                {
                    checkRows = receipt.ConsumerAddress;
                    StatusInfo("Загружен текстовый документ!");
                }
                else
                {
                    StatusInfo("Нет образа текстового документа!");
                    Log.Error("Нет образа текстового документа!");
                    return false;
                }
                // If neither `Nu` nor `Na` parses, the method returns false before anything is
                // printed, though the `finally` block still cuts and feeds.
                if (Int32.TryParse(receipt.Nu, out int password))
                {
                    Driver.Password = password;
                }
                else if (Int32.TryParse(receipt.Na, out password))
                {
                    Driver.Password = password;
                }
                else
                {
                    StatusInfo("Получен некорректный пароль!");
                    receipt.JobResult = "Получен некорректный пароль!";
                    Log.Error("Получен некорректный пароль!");
                    return false;
                }
                Driver.CarryStrings = false;
                Driver.DelayedPrint = false;
                Driver.FontType = ShtrihConfig.FontType;

                string[] rows = checkRows.Split('\n');
                Log.Information("++++++++++++++++++++++++++++++++++++++++++++++++++++++++++");
                Log.Information($"Установлен CutChar=[{ShtrihConfig.CutChar}]{Environment.NewLine}");
                foreach (var s in rows)
                {
                    Log.Information("{row}", s);
                    if ((s.Length > 0) && (s[0] == ShtrihConfig.CutChar))
                    {
                        Driver.CutCheck();
                        if (Driver.ResultCode != 0)
                        {
                            receipt.JobResult = Driver.ResultCodeDescription;
                            Log.Error("Ошибка при отрезке тестового документа : Код {ResultCode} Описание {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                            return false;
                        }
                    }
                    else
                    {
                        Thread.Sleep(42);
                        Driver.StringForPrinting = s;
                        Driver.PrintString();
                        if (Driver.ResultCode != 0)
                        {
                            receipt.JobResult = Driver.ResultCodeDescription;
                            Log.Error("Ошибка при печати тестового документа: Код {ResultCode} Описание {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                            return false;
                        }
                    }
                }
                // Sets the line count used by the next `FeedDocument`. This 5-line feed happens
                // only when every row printed, and it comes before the cut in the `finally` block.
                Driver.StringQuantity = 5;
                Driver.FeedDocument();
                result = true;
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Ошибка при печати тестового документа!");
            }
            finally
            {
                Driver.CutCheck();
                // The count is changed to 9 after the cut, so this trailing feed follows the cut
                // on every path.
                Driver.StringQuantity = 9;
                Driver.FeedDocument();
            }
            return result;
        }

        /// <summary>
        /// Fails only when no active logical device is found or an exception occurs. A metrics
        /// failure still fills `kkmInfo` with placeholder values. A device that is not ready still
        /// returns true, with only `kkmInfo.isready` set to false.
        /// </summary>
        public override bool GetDeviceInfo(ref Receipt receipt, ref KKMInfo kkmInfo)
        {
            bool result = true;
            Log.Information("Запрос информации о ККМ.");
            try
            {                 
                Driver.GetActiveLD();
                if (Driver.ResultCode != 0)
                {
                    kkmInfo.isready = false;
                    kkmInfo.status = "Штрих: не удается получить активное логическое устройство!";
                    receipt.JobResult = Driver.ResultCodeDescription;
                    Log.Error("Ошибка при получении активного ЛУ: Код {ResultCode} Описание {ResultCodeDescription}", Driver.ResultCode, receipt.JobResult);
                    return false;
                }


                // The result of this status query is not checked. `LDNumber` and `SerialNumber`
                // are read from the driver right after it, and `CheckReceipt` queries the status
                // again.
                Driver.GetECRStatus();
                receipt.AppModuleId = ShtrihConfig.AppModuleId;
                receipt.DeviceNumber = Driver.LDNumber;
                receipt.SerialNumber = Driver.SerialNumber;

                Driver.GetDeviceMetrics();
                if (Driver.ResultCode != 0)
                {
                    receipt.JobResult = Driver.ResultCodeDescription;
                    Log.Error("Ошибка при получении описания ККМ: Код {ResultCode} Описание ошибки{ResultCodeDescription}", Driver.ResultCode, receipt.JobResult);
                    kkmInfo.description = receipt.JobResult;
                    kkmInfo.model = 0;
                    kkmInfo.serialnum = "-";
                }
                else
                {
                    // Trailing spaces are trimmed from the device description.
                    kkmInfo.description = Driver.UDescription.TrimEnd(' ');
                    kkmInfo.model = Driver.UModel;
                    kkmInfo.serialnum = receipt.SerialNumber;
                }
                string info = $"AppModuleId: {receipt.AppModuleId}{Environment.NewLine}"
                              + "Модель ККМ: " + kkmInfo.description + Environment.NewLine
                              + "SerialNumber: " + receipt.SerialNumber + Environment.NewLine;
                Log.Information("{Info}", info);

                // CheckReceipt may open the shift on its own when the shift is closed, unless
                // JalrevexMethod is "deviceinfo". Callers that only want status should set that
                // method.
                kkmInfo.isready = CheckReceipt(ref receipt);
                // `kkmInfo.status` is written only when the device is not ready; otherwise it
                // keeps whatever value the caller passed in.
                if (!kkmInfo.isready)
                {
                    kkmInfo.status = receipt.JobResult;
                }
            }
            catch (System.Exception e)
            {
                receipt.JobResult = "Ошибка при получении информации о ККМ! " + e.Message;
                result = false;
                Log.Error(e, "Ошибка при получении информации о ККМ!");
            }
            // An exception returns false with the reason in JobResult.
            return result;
        }

        /// <summary>
        /// Reads `ECRMode`. Modes 3, 5, 6 and 9 fail with a fixed message. Mode 4 opens the shift
        /// unless the call is a device-info query. Mode 8 cancels the open check and then requires
        /// mode 2. Any other mode passes, with the mode description left in `JobResult`. Finally
        /// `Driver.Password` is set from `Nu`.
        /// </summary>
        public bool CheckReceipt(ref Receipt receipt)
        {
            bool success = true;
            // запросим состояние 
            Driver.GetECRStatus();
            if (Driver.ResultCode != 0)
            {
                string msg = Driver.ResultCodeDescription;
                receipt.JobResult = msg;
                Log.Error("ФР не готов к работе! {ResultCodeDescription}", msg);
                StatusInfo("ФР не готов к работе! " + msg);
                return false;
            }
            else
            {
                int ecrMode = Driver.ECRMode;
                string info = "ФР находится в режиме: " + Driver.ECRModeDescription;
                Log.Debug("{info}", info);
                receipt.JobResult = info;
                // Modes not listed here, such as 2, leave `success` true.
                switch (ecrMode)
                {
                    case 3:
                        {
                            receipt.JobResult = "Штрих: Открытая смена, 24 часа кончились";
                            success = false;
                        }
                        break;
                    case 4:
                        {
                            // `string.Equals` here is ordinal and case-sensitive, so "DeviceInfo"
                            // does not match and the shift is opened.
                            if (!string.IsNullOrEmpty(receipt.JalrevexMethod) 
                                && receipt.JalrevexMethod.Equals("deviceinfo"))
                            {
                                receipt.JobResult = "Закрытая смена";
                                success = false;
                            }
                            else
                            {
                                Log.Information("Принудительно даем коману на открытие смены!");
                                bool shiftOpened = ShiftOpen(ref receipt);
                                // Sleeps for `ShtrihConfig.Freeze` milliseconds after every open
                                // attempt, whether or not it succeeded.
                                System.Threading.Thread.Sleep(ShtrihConfig.Freeze);
                                if (!shiftOpened)
                                {
                                    receipt.JobResult = "Штрих: Не удалось принудительно выполнить открытие смены!";
                                    Log.Information("Не удалось принудительно выполнить открытие смены!");
                                    success = false;
                                }
                            }
                        }
                        break;
                    case 5:
                        {
                            receipt.JobResult = "Штрих: Блокировка по неправильному паролю налогового инспектора";
                            success = false;
                        }
                        break;
                    case 6:
                        {
                            receipt.JobResult = "Штрих: Ожидание подтверждения ввода даты";
                            success = false;
                        }
                        break;
                    case 8:
                        {
                            // An empty `Na` keeps the current password for the cancel. A
                            // non-numeric `Na` returns false at once and skips the `Nu` step at
                            // the end.
                            if (!string.IsNullOrEmpty(receipt.Na))
                            {
                                if (Int32.TryParse(receipt.Na, out int password))
                                {
                                    Driver.Password = password;
                                }
                                else
                                {
                                    receipt.JobResult = "Штрих: Некорректный пароль администратора!";
                                    receipt.JobResult = "Некорректный пароль администратора!";
                                    Log.Error("Некорректный пароль администратора!");
                                    StatusInfo(receipt.JobResult);
                                    return false;
                                }
                            }

                            // After cancelling, the status is read again and only mode 2 passes.
                            // The failure text is appended to the mode description already in
                            // `JobResult`.
                            Driver.SysAdminCancelCheck();
                            Driver.GetECRStatus();
                            ecrMode = Driver.ECRMode;
                            if (ecrMode != 2)
                            {
                                receipt.JobResult += Environment.NewLine + "Режим ФР отличается от рабочего!";
                                Log.Warning("Режим ФР НЕ СООТВЕТСТВУЕТ: Открытая смена, 24 часа не кончились!");
                                success = false;
                            }
                        }
                        break;
                    case 9:
                        {
                            receipt.JobResult = "Штрих: Режим разрешения технологического обнуления";
                            success = false;
                        }
                        break;
                }
            }
            // Проверим пароль
            if (!string.IsNullOrEmpty(receipt.Nu))
            {
                // Runs after the mode handling even when `success` is already false, so
                // `Driver.Password` ends up as `Nu` whenever `Nu` is numeric. An empty `Nu` leaves
                // the earlier password, which may be `Na` from mode 8, in place.
                if (Int32.TryParse(receipt.Nu, out int password))
                {
                    Driver.Password = password;
                }
                else
                {
                    receipt.JobResult += Environment.NewLine + "Некорректный пароль кассира!";
                    Log.Error("Некорректный пароль кассира!");
                    success = false;
                }
            }
            return success;
        }
    }
}
