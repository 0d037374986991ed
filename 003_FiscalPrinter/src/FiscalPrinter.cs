using Newtonsoft.Json;
using PMSDefinitions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FiscalPrinter
{
    /// <summary>
    /// Fields parsed from fiscal receipt text; Fd is never set by TryExtractReceiptBasisInfo, so it
    /// stays 0 there.
    /// </summary>
    public class ReceiptBasisInfo
    {
        public int Fd { get; set; }
        public string Rnm { get; set; }
        public string DateTime { get; set; }
        public string Fp { get; set; }
        public string Total { get; set; }
    }

    /// <summary>
    /// Fiscal printer interface with required functions
    /// </summary>
    public abstract class IFiscalPrinter
    {
        /// <summary>
        /// Shared by every driver instance because it is static; one process holds one serial value
        /// at a time.
        /// </summary>
        public static string frSn = "";
        /// <summary>
        /// Sortable ISO-like pattern without fraction or offset, e.g. 2024-05-01T09:15:00.
        /// </summary>
        public static string documentDateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Receipt advance
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool Advance(ref Receipt receipt);
        /// <summary>
        /// Sell receipt
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool Payment(ref Receipt receipt);
        /// <summary>
        /// Sell receipt (template-mode after 01.02.2017)
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool PaymentSNO(ref Receipt receipt);
        /// <summary>
        /// Refund receipt
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool Refund(ref Receipt receipt);
        /// <summary>
        /// Refund receipt (template-mode after 01.02.2017)
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool RefundSNO(ref Receipt receipt);
        /// <summary>
        /// X report
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool PrintXReport(ref Receipt receipt);
        /// <summary>
        /// Z report
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool PrintZReport(ref Receipt receipt);
        /// <summary>
        /// Return true if printer is ready
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool IsReady(ref Receipt receipt, bool fLogInfo = false);
        /// <summary>
        /// Money in
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool CashIn(ref Receipt receipt);
        /// <summary>
        /// Money out
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool CashOut(ref Receipt receipt);
        /// <summary>
        /// Open shift
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool ShiftOpen(ref Receipt receipt);
        /// <summary>
        /// Close shift
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool ShiftClose(ref Receipt receipt);
        /// <summary>
        /// Show device properties
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool ShowProperties(ref Receipt receipt);
        /// <summary>
        /// Print receipt
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool PrintReceipt(ref Receipt receipt);
        /// <summary>
        /// Prevalidate Marking code
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool MarkingCodePreValidate(ref Receipt receipt);
        /// <summary>
        /// Processing marking codes
        /// </summary>
        /// <returns></returns>
        public abstract bool MarkingCodeProcessing(List<ReceiptData> items);
        /// <summary>
        /// Open cash drawer
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool OpenDrawer(ref Receipt receipt);
        /// <summary>
        /// Print OFD exchange status
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool PrintOfdStatus(ref Receipt receipt);
        /// <summary>
        /// Print current state report
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool PrintCurrentStateReport(ref Receipt receipt);
        /// <summary>
        /// Easy checks
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public abstract string EasyTest(string name);
        /// <summary>
        /// Return info about current KKT status for GUI
        /// </summary>
        /// <param name="info">string</param>
        /// <returns></returns>
        public abstract void StatusInfo(string info);
        /// <summary>
        /// Get KKM info
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="kkmInfo"></param>
        /// <returns></returns>
        public abstract bool GetDeviceInfo(ref Receipt receipt, ref KKMInfo kkmInfo);
        /// <summary>
        /// Correction check 
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool CorrectionCheck(ref Receipt receipt);
        /// <summary>
        /// Return status of printer
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool IsBusy(ref Receipt receipt);
        /// <summary>
        /// Read printer attribute
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool ReadAttribute(ref Receipt receipt);
        /// <summary>
        /// Operations that are pent up for QWEB
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool ContinuePrint(ref Receipt receipt);
        /// <summary>
        /// Admin cancel check
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool AdminCancelCheck(ref Receipt receipt);
        /// <summary>
        /// Print non-fiscal document
        /// </summary>
        /// <param name="receipt"></param>
        /// <returns></returns>
        public abstract bool PrintNonFiscalDocument(ref Receipt receipt);

        public abstract bool PrintFnDocument(ref Receipt receipt);

        public abstract bool PrintLastReceiptCopy(ref Receipt receipt);

        public abstract string GetConnectedRNM();

        /// <summary>
        /// Maps a marking-code check result to a cashier message; codes without a case, such as 2,
        /// 4 or 6, return an empty string, so callers should not treat empty as success.
        /// </summary>
        public string Tag2106Result(int tag)
        {
            string str = "";
            switch (tag)
            {
                case 0:
                    str = "[М] Проверка КП КМ не выполнена, статус товара ОИСМ не проверен.";
                    break;
                case 1:
                    str = "[M-] Проверка КП КМ выполнена в ФН с отрицательным результатом, статус товара ОИСМ не проверен.";
                    break;
                case 3:
                    str = "[M] Проверка КП КМ выполнена с положительным результатом, статус товара ОИСМ не проверен.";
                    break;
                case 5:
                    str = "[M-] Проверка КП КМ выполнена с отрицательным результатом, статус товара у ОИСМ некорректен.";
                    break;
                case 7:
                    str = "[M-] Проверка КП КМ выполнена с положительным результатом, статус товара у ОИСМ некорректен.";
                    break;
                case 15:
                    str = "[M+] Проверка КП КМ выполнена с положительным результатом, статус товара у ОИСМ корректен.";
                    break;
                case 16:
                    str = "[M] Проверка КП КМ не выполнена, статус товара ОИСМ не проверен (ККТ функционирует в автономном режиме).";
                    break;
                case 17:
                    str = "[M-] Проверка КП КМ выполнена в ФН с отрицательным результатом, статус товара ОИСМ не проверен (ККТ функционирует в автономном режиме).";
                    break;
                case 19:
                    str = "[M] Проверка КП КМ выполнена в ФН с положительным результатом, статус товара ОИСМ не проверен (ККТ функционирует в автономном режиме).";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Returns the code with group separators (0x1D) inserted at fixed offsets by marking type;
        /// ok is false and the result is empty for short codes or unhandled types.
        /// </summary>
        public static string SetGSInMarkingCode(string markingCode, MarkingCodeType mkType, out bool ok)
        {
            var result = "";
            ok = true;

            // Every branch inserts at offset 24 or more, and some at 31 or 38, so codes under 30
            // characters are rejected here, and the branches that insert at 31 or 38 reject codes
            // too short for their offsets.
            if (markingCode == null || markingCode.Length < 30)
            {
                ok = false;
                return result;
            }

            // A code that already carries a separator is returned as is, so running it twice never
            // adds duplicate separators.
            if (markingCode.Contains("\u001d"))
            {
                ok = true;
                return markingCode;
            }
           
            switch (mkType)
            {
                case MarkingCodeType.mkaSimple:
                    // Insert(31, ...) needs at least 31 characters.
                    if (markingCode.Length < 31) { ok = false; break; }
                    result = markingCode.Insert(31, "\u001d");                   
                    break;
                case MarkingCodeType.mkaExtCode:                   
                    if (markingCode.Length < 37) { ok = false; break; }
                    result = markingCode.Insert(31, "\u001d");
                    // The second offset counts the separator already added, so 38 in the result is
                    // 37 in the original code.
                    result = result.Insert(38, "\u001d");                
                    break;
                case MarkingCodeType.mkaEgaisAlcomarckingOldC2:                  
                    // Only lengths 30 and 31 reach this branch's single-separator or failure
                    // cases; length 30 gets one separator, 31 sets ok false, and longer codes get
                    // two.
                    if (markingCode.Length< 31)
                        result = markingCode.Insert(24, "\u001d");
                    else if(markingCode.Length > 31)
                    {
                        result = markingCode.Insert(24, "\u001d");
                        // 31 in the result is 30 in the original because the separator at 24
                        // shifted the tail by one.
                        result = result.Insert(31, "\u001d");
                    }
                    else
                    {
                        ok = false;
                    }
                    break;
                case MarkingCodeType.mkaOldEgais3:
                    result = markingCode.Insert(24, "\u001d");
                    break;
                case MarkingCodeType.mkaAlcomarkingC3:                    
                    result = markingCode.Insert(25, "\u001d");               
                    break;
                case MarkingCodeType.mkmAlocomarkingByK:
                    if (markingCode.Length < 31) { ok = false; break; }
                    result = markingCode.Insert(31, "\u001d");
                    break;
                case MarkingCodeType.mkaTobaccoOld:
                    if (markingCode.Length < 37) { ok = false; break; }
                    result = markingCode.Insert(31, "\u001d");
                    result = result.Insert(38, "\u001d");
                    break;
                case MarkingCodeType.mkmShoeShirt:
                    if (markingCode.Length < 37) { ok = false; break; }
                    result = markingCode.Insert(31, "\u001d");
                    result = result.Insert(38, "\u001d");
                    break;
                default:
                    ok = false;
                    break;
            }


            return result;
        }

        /// <summary>
        /// Euclid's algorithm; GCD(0, b) returns b, and GCD(a, 0) returns a.
        /// </summary>
        public static long GCD(long a, long b)
        {
            if (b == 0)
                return a;

            return GCD(b, a % b);
        }

        /// <summary>
        /// Turns a decimal into a reduced fraction, e.g. 0.75 gives "3/4" and -1.5 gives "-3/2".
        /// </summary>
        public static string DecimalToFraction(double decimalNumber)
        {
            var negative = decimalNumber < 0;
            decimalNumber = Math.Abs(decimalNumber);

            var decimalString = decimalNumber.ToString(CultureInfo.InvariantCulture);
            // With no '.', IndexOf returns -1, so the whole string counts as decimal places: 2
            // gives "2", one place, denominator 10, result "2/1". Exponent-form strings such as
            // 1E-05 are counted as characters, not digits.
            var decimalPlaces = decimalString.Substring(decimalString.IndexOf('.') + 1).Length;

            // A long holds the denominator up to eighteen decimal places, so long fractions such as
            // 1/3 fit.
            var denominator = (long)Math.Pow(10, decimalPlaces);
            // Rounded, not truncated, so binary noise such as 0.29 * 100 falling just under 29
            // still gives 29.
            var numerator = (long)Math.Round(decimalNumber * denominator);

            var divisor = GCD(numerator, denominator);

            numerator /= divisor;
            denominator /= divisor;

            return (negative ? "-" : "") + numerator + "/" + denominator;
        }
        /// <summary>
        /// Turns a payment-method number into the text used for tag 1214; 6, 8 and unknown values
        /// fall back to "fullPayment".
        /// </summary>
        public string GetTag1214ByInt(int paymentMethodId)
        {
            string result = "";
            switch (paymentMethodId)
            {
                case 1:
                    result = "fullPrepayment";
                    break;
                case 2:
                    result = "prepayment";
                    break;
                case 3:                    
                    result = "advance";
                    break;
                case 4:
                    result = "fullPayment";
                    break;
                case 5:
                    result = "partialPayment";
                    break;
                case 7:
                    result = "credit";
                    break;
                case 9:
                    result = "creditPayment";
                    break;
                default:                   
                    result = "fullPayment";
                    break;
            }

            return result;
        }

        /// <summary>
        /// Maps the local base UTC offset to a numbered zone and a city label; offsets outside
        /// +2..+12 fall back to zone 2 with a warning text.
        /// </summary>
        public (int timeZone, string city) GetRussianTimeZoneNumber()
        {
            // BaseUtcOffset ignores daylight saving, and the int cast truncates half-hour offsets,
            // e.g. +5:30 becomes 5.
            var offset = (int)TimeZoneInfo.Local.BaseUtcOffset.TotalHours;
            switch (offset)
            {
                case 2: return (1, $"Калининград (UTC+2)");
                case 3: return (2, $"Москва, Санкт-Петербург, Ставрополь, (UTC+3)");
                case 4: return (3, $"Астрахань, Самара, Саратов (UTC+4)");
                case 5: return (4, $"Екатеренбург, Тюмень, Пермь (UTC+5)");
                case 6: return (5, $"Омск (UTC+6)");
                case 7: return (6, $"Новосибирск, Красноярск, Томск (UTC+7)");
                case 8: return (7, $"Улан-Удэ, Иркутск (UTC+8)");
                case 9: return (8, $"Якутск, Чита, Благовещенск (UTC+9)");
                case 10: return (9, $"Владивосток, Хабаровск, Биробиджан (UTC+10)");
                case 11: return (10, $"Магадан, Южно-Сахалинск (UTC+11)");
                case 12: return (11, $"Петропавловск-Камчатский, Анадырь (UTC+12)");
                default:
                    return (2, $"Неизвестный часовой пояс UTC+{offset}. Используется Москва (2).");
            }
        }


        /// <summary>
        /// Reads registration number (1037), date/time (1012), fiscal sign (1077) and total (1020)
        /// from receipt text; returns null unless all four are found.
        /// </summary>
        public static ReceiptBasisInfo TryExtractReceiptBasisInfo(string receiptText)
        {
            if (string.IsNullOrWhiteSpace(receiptText))
                return null;

            // Регулярки учитывают формат "1037: ..."
            string rnm = null;
            string dateTime = null;
            string fp = null;
            string total = null;

            // Разделяем текст на строки
            var lines = receiptText
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // When a tag appears on more than one line, the last one wins.
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();

                // Prefix match only, so a line such as "10370:..." is also treated as tag 1037.
                if (line.StartsWith("1037"))
                {
                    // Примерный формат: "1037:0001234567891234"
                    var parts = line.Split(new[] { ':' }, 2);
                    // Split with a limit of 2 keeps later colons in the value, so a time such as
                    // "11:32" stays whole.
                    if (parts.Length > 1 && parts[1].Length > 0)
                    {
                        rnm = parts[1].Trim();
                    }
                }
                else if (line.StartsWith("1012"))
                {
                    // Примерный формат: "1012: 03.06.2025 11:32"
                    var parts = line.Split(new[] { ':' }, 2);
                    if (parts.Length > 1 && parts[1].Length > 0)
                    {
                        dateTime = parts[1].Trim();
                    }
                }
                else if (line.StartsWith("1077"))
                {
                    // Например: "1077:1234567890 (ФП)"
                    var parts = line.Split(new[] { ':' }, 2);
                    if (parts.Length > 1 && parts[1].Length > 0)
                    {
                        // Берём только первую часть, если есть " (ФП)" на конце
                        var raw = parts[1].Trim().Split(new[] { ' ', '(' }, StringSplitOptions.RemoveEmptyEntries);
                        // The split on space and '(' leaves only the number before a trailing note
                        // such as " (ФП)".
                        if (raw.Length > 0)
                            fp = raw[0].Trim();
                    }
                }
                else if (line.StartsWith("1020"))
                {
                    // Пример: "1020:138,13"
                    var parts = line.Split(new[] { ':' }, 2);
                    if (parts.Length > 1 && parts[1].Length > 0)
                    {
                        // The total is kept as printed text, including a comma decimal separator,
                        // and is not parsed to a number.
                        total = parts[1].Trim();
                    }
                }
            }

            // A value of only spaces after the colon trims to empty, so it counts as missing here.
            if (string.IsNullOrEmpty(rnm) ||
                string.IsNullOrEmpty(dateTime) ||
                string.IsNullOrEmpty(fp) ||
                string.IsNullOrEmpty(total))
            {
                return null;
            }

            return new ReceiptBasisInfo
            {
                Rnm = rnm,
                DateTime = dateTime,
                Fp = fp,
                Total = total
            };
        }
    }

}
