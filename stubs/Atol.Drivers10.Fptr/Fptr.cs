// A stand-in for the ATOL 10 driver object (a cash register device), for running here.
// It is not the driver: it keeps the little state the printer code reads (connection, shift,
// open receipt, document number and fiscal sign, paper), accepts what it is sent and appends
// what the register would print to the journal file (see Device.JournalPath).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Atol.Drivers10.Fptr
{
    /// <summary>
    /// Imitates the register driver in memory: setParam fills an input table that each Ok or Fail
    /// empties, methods read it and write results into an output table for the getParam calls, and
    /// printing goes through the shared Device, whose journal ShiftTotals and PrintCopy read back.
    /// Receipts are built by openReceipt, registration, payment and closeReceipt, or arrive whole
    /// through processJson. The public device methods refuse with error 2 until open has been
    /// called.
    /// </summary>
    public class Fptr : IFptr
    {
        // Settings keys
        public const string LIBFPTR_SETTING_PORT = "Port";
        public const string LIBFPTR_SETTING_IPPORT = "IPPort";

        // Parameters
        public const int LIBFPTR_PARAM_ALIGNMENT = 100;
        public const int LIBFPTR_PARAM_COMMODITY_NAME = 101;
        public const int LIBFPTR_PARAM_COVER_OPENED = 102;
        public const int LIBFPTR_PARAM_CUT_TYPE = 103;
        public const int LIBFPTR_PARAM_DATA_TYPE = 104;
        public const int LIBFPTR_PARAM_DATE_TIME = 105;
        public const int LIBFPTR_PARAM_DOCUMENT_CLOSED = 106;
        public const int LIBFPTR_PARAM_DOCUMENT_NUMBER = 107;
        public const int LIBFPTR_PARAM_FISCAL_SIGN = 108;
        public const int LIBFPTR_PARAM_FN_DATA_TYPE = 109;
        public const int LIBFPTR_PARAM_JSON_DATA = 110;
        public const int LIBFPTR_PARAM_MODEL = 111;
        public const int LIBFPTR_PARAM_MODEL_NAME = 112;
        public const int LIBFPTR_PARAM_PAYMENT_SUM = 113;
        public const int LIBFPTR_PARAM_PAYMENT_TYPE = 114;
        public const int LIBFPTR_PARAM_PRICE = 115;
        public const int LIBFPTR_PARAM_QUANTITY = 116;
        public const int LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT = 117;
        public const int LIBFPTR_PARAM_RECEIPT_TYPE = 118;
        public const int LIBFPTR_PARAM_REPORT_TYPE = 119;
        public const int LIBFPTR_PARAM_SERIAL_NUMBER = 120;
        public const int LIBFPTR_PARAM_SHIFT_STATE = 121;
        public const int LIBFPTR_PARAM_SUM = 122;
        public const int LIBFPTR_PARAM_TAX_TYPE = 123;
        public const int LIBFPTR_PARAM_TEXT = 124;
        public const int LIBFPTR_PARAM_UNIT_TYPE = 125;
        public const int LIBFPTR_PARAM_UNIT_VERSION = 126;

        // queryData: data types (14 - shift state, 15 - receipt state, 17 - firmware version)
        public const int LIBFPTR_DT_STATUS = 0;
        public const int LIBFPTR_DT_UNIT_VERSION = 18;

        // fnQueryData: data types (21 - marking code validation state)
        public const int LIBFPTR_FNDT_FFD_VERSIONS = 1;
        public const int LIBFPTR_FNDT_LAST_RECEIPT = 2;
        public const int LIBFPTR_FNDT_LAST_DOCUMENT = 3;
        public const int LIBFPTR_FNDT_DOCUMENT_BY_NUMBER = 4;

        // Receipt types
        public const int LIBFPTR_RT_CLOSED = 0;
        public const int LIBFPTR_RT_SELL = 1;
        public const int LIBFPTR_RT_SELL_RETURN = 2;
        public const int LIBFPTR_RT_SELL_CORRECTION = 3;
        public const int LIBFPTR_RT_BUY = 4;
        public const int LIBFPTR_RT_BUY_RETURN = 5;
        public const int LIBFPTR_RT_BUY_CORRECTION = 6;

        // Report types (3 - current state of settlements, 6 - OFD connection test)
        public const int LIBFPTR_RT_CLOSE_SHIFT = 0;
        public const int LIBFPTR_RT_LAST_DOCUMENT = 1;
        public const int LIBFPTR_RT_X = 2;

        // Shift states
        public const int LIBFPTR_SS_CLOSED = 0;
        public const int LIBFPTR_SS_OPENED = 1;
        public const int LIBFPTR_SS_EXPIRED = 2;

        public const int LIBFPTR_ALIGNMENT_CENTER = 1;
        public const int LIBFPTR_TAX_VAT10 = 2;
        public const int LIBFPTR_PT_CASH = 0;

        // Tags and driver-specific parameters the printer code uses by number
        const int TagCashierName = 1021, TagCashierInn = 1203, TagPaymentObject = 1212, TagPaymentMethod = 1214;
        const int ParamFfdVersion = 65629, ParamBlocked = 65708, ParamDocumentPrinted = 65709;
        const int ParamMarkingCode = 65760, ParamValidationReady = 65850, ParamServerReady = 65859;
        const int ParamServerError = 65861, ParamServerErrorText = 65862, ParamServerTime = 65860;
        const int ParamMcStatus = 65865, ParamMcCount = 65866, ParamSentToServer = 65878, ParamTag2106 = 65886;

        static readonly string[] ReceiptTypeNames = { null, "sell", "sellReturn", "sellCorrection", "buy", "buyReturn", "buyCorrection" };
        static readonly Dictionary<string, string> DocumentTitles = new Dictionary<string, string>
        {
            { "sell", "ПРИХОД" }, { "sellReturn", "ВОЗВРАТ ПРИХОДА" }, { "buy", "РАСХОД" }, { "buyReturn", "ВОЗВРАТ РАСХОДА" },
            { "sellCorrection", "ПРИХОДА" }, { "sellReturnCorrection", "ВОЗВРАТА ПРИХОДА" },
            { "buyCorrection", "РАСХОДА" }, { "buyReturnCorrection", "ВОЗВРАТА РАСХОДА" },
        };
        static readonly string[] PaymentTypeNames = { "cash", "electronically", "prepaid", "credit", "other", "5", "6", "7", "8", "9" };
        static readonly Dictionary<string, string> PaymentTitles = new Dictionary<string, string>
        {
            { "cash", "НАЛИЧНЫМИ" }, { "electronically", "БЕЗНАЛИЧНЫМИ" }, { "prepaid", "ПРЕДВАРИТЕЛЬНАЯ ОПЛАТА (АВАНС)" },
            { "credit", "ПОСЛЕДУЮЩАЯ ОПЛАТА (КРЕДИТ)" }, { "other", "ИНАЯ ФОРМА ОПЛАТЫ" },
            { "5", "ТИП ОПЛАТЫ 5" }, { "6", "ТИП ОПЛАТЫ 6" }, { "7", "ТИП ОПЛАТЫ 7" }, { "8", "ТИП ОПЛАТЫ 8" }, { "9", "ТИП ОПЛАТЫ 9" },
        };

        readonly Device device = Device.Current();
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        readonly Dictionary<string, string> pendingSettings = new Dictionary<string, string>();
        readonly Dictionary<int, object> input = new Dictionary<int, object>();
        readonly Dictionary<int, object> output = new Dictionary<int, object>();
        int lastError;
        string lastErrorText = "Ошибок нет";
        bool opened;
        string cashierName, cashierInn;

        // A receipt opened with openReceipt (registration/payment/closeReceipt)
        ReceiptDoc openedReceipt;
        int openedReceiptType;
        List<string> nonFiscal;
        bool looseText;

        // Marking code validation
        string validatingCode;
        uint validationResult;
        readonly List<string> acceptedCodes = new List<string>();

        class ReceiptDoc
        {
            public string Type;
            public string Taxation;
            public string Operator;
            public List<string> Client = new List<string>();
            public List<string> PreText = new List<string>();
            public List<string> PostText = new List<string>();
            public List<string> Positions = new List<string>();
            public decimal Sum;
            public List<Tuple<string, decimal>> Payments = new List<Tuple<string, decimal>>();
            public bool Electronically;
        }

        /// <summary>
        /// The constructor does nothing in this stub, unlike the driver's, which loads the native
        /// driver library.
        /// </summary>
        public Fptr()
        {
        }

        // ---------------- settings and connection ----------------

        public void setSingleSetting(string key, string value) => pendingSettings[key] = value;

        public int applySingleSettings()
        {
            foreach (var kv in pendingSettings)
                settings[kv.Key] = kv.Value;
            pendingSettings.Clear();
            return Ok();
        }

        public string getSettings() => JsonConvert.SerializeObject(settings);

        /// <summary>
        /// open only sets a flag and always returns 0 here. The driver connects to the register
        /// using the applied settings and fails when it cannot. In this stub, settings are stored
        /// but never read back except by getSettings.
        /// </summary>
        public int open()
        {
            opened = true;
            return Ok();
        }

        public bool isOpened() => opened;

        public int close()
        {
            opened = false;
            return Ok();
        }

        /// <summary>
        /// Returns fixed text in this stub instead of the installed driver's version number.
        /// </summary>
        public string version() => "10 (стенд)";

        /// <summary>
        /// In this stub, showProperties shows no dialog and ignores both arguments, whereas the
        /// driver opens its connection settings dialog.
        /// </summary>
        public int showProperties(uint parentType, IntPtr parent) => Ok();

        // ---------------- errors ----------------

        public int errorCode() => lastError;

        public string errorDescription() => lastErrorText;

        int Ok()
        {
            lastError = 0;
            lastErrorText = "Ошибок нет";
            input.Clear();
            return 0;
        }

        int Fail(int code, string text)
        {
            lastError = code;
            lastErrorText = text;
            input.Clear();
            return -1;
        }

        int NotConnected() => Fail(2, "Нет связи");

        // ---------------- parameters ----------------

        public void setParam(int paramId, uint value) => input[paramId] = value;
        public void setParam(int paramId, double value) => input[paramId] = value;
        public void setParam(int paramId, string value) => input[paramId] = value;
        public void setParam(int paramId, bool value) => input[paramId] = value;
        public void setParam(int paramId, DateTime value) => input[paramId] = value;

        object Get(int paramId) => output.TryGetValue(paramId, out var v) ? v : null;

        public uint getParamInt(int paramId) => Get(paramId) is object v ? Convert.ToUInt32(v) : 0;
        public bool getParamBool(int paramId) => Get(paramId) is object v && Convert.ToBoolean(v);
        public string getParamString(int paramId) => Convert.ToString(Get(paramId) ?? "", CultureInfo.InvariantCulture);
        public DateTime getParamDateTime(int paramId) => Get(paramId) is DateTime d ? d : DateTime.MinValue;

        string In(int id) => input.TryGetValue(id, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        int InInt(int id, int def = 0) => input.TryGetValue(id, out var v) ? Convert.ToInt32(v) : def;
        decimal InMoney(int id) => input.TryGetValue(id, out var v) ? Math.Round(Convert.ToDecimal(v), 2) : 0m;

        // ---------------- state queries ----------------

        public int queryData()
        {
            if (!opened) return NotConnected();
            output[LIBFPTR_PARAM_SHIFT_STATE] = device.ShiftState;
            output[LIBFPTR_PARAM_RECEIPT_TYPE] = (uint)(openedReceipt != null ? openedReceiptType : LIBFPTR_RT_CLOSED);
            // Paper, cover and blocked state are fixed in this stub, so callers never see an
            // out-of-paper or open-cover state that the driver reports from a real register. The
            // model and model name are fixed values too.
            output[LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT] = true;
            output[LIBFPTR_PARAM_COVER_OPENED] = false;
            output[ParamBlocked] = false;
            output[LIBFPTR_PARAM_SERIAL_NUMBER] = device.SerialNumber;
            output[LIBFPTR_PARAM_MODEL] = 500u;
            output[LIBFPTR_PARAM_MODEL_NAME] = "АТОЛ (стенд)";
            output[LIBFPTR_PARAM_DATE_TIME] = device.Now;
            output[LIBFPTR_PARAM_DOCUMENT_NUMBER] = (uint)device.LastDocNumber;
            switch (InInt(LIBFPTR_PARAM_UNIT_TYPE))
            {
                case 3: output[LIBFPTR_PARAM_UNIT_VERSION] = "блок управления (стенд)"; break;
                case 4: output[LIBFPTR_PARAM_UNIT_VERSION] = "загрузчик (стенд)"; break;
                default: output[LIBFPTR_PARAM_UNIT_VERSION] = "прошивка (стенд)"; break;
            }
            return Ok();
        }

        public int fnQueryData()
        {
            if (!opened) return NotConnected();
            int number;
            switch (InInt(LIBFPTR_PARAM_FN_DATA_TYPE))
            {
                case LIBFPTR_FNDT_FFD_VERSIONS:
                    output[ParamFfdVersion] = 120u;
                    return Ok();
                case 21:
                    output[ParamMcStatus] = 0u;
                    output[ParamMcCount] = (uint)acceptedCodes.Count;
                    return Ok();
                case LIBFPTR_FNDT_LAST_RECEIPT:
                    number = device.LastReceiptNumber;
                    break;
                case LIBFPTR_FNDT_LAST_DOCUMENT:
                    number = device.LastDocNumber;
                    break;
                case LIBFPTR_FNDT_DOCUMENT_BY_NUMBER:
                    number = InInt(LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    break;
                default:
                    return Fail(12, "Неподдерживаемый тип данных ФН");
            }
            if (!device.Documents.TryGetValue(number, out var doc))
                return Fail(13, "Документ не найден в ФН");
            output[LIBFPTR_PARAM_DOCUMENT_NUMBER] = (uint)number;
            output[LIBFPTR_PARAM_FISCAL_SIGN] = doc.Item1;
            output[LIBFPTR_PARAM_DATE_TIME] = doc.Item2;
            return Ok();
        }

        public int checkDocumentClosed()
        {
            if (!opened) return NotConnected();
            output[LIBFPTR_PARAM_DOCUMENT_CLOSED] = openedReceipt == null && nonFiscal == null;
            // In this stub, the document is always reported as printed, so a caller's
            // continuePrint path after a paper fault is never exercised.
            output[ParamDocumentPrinted] = true;
            return Ok();
        }

        public int continuePrint() => opened ? Ok() : NotConnected();

        // ---------------- shift, cashier, clock ----------------

        public int operatorLogin()
        {
            if (!opened) return NotConnected();
            cashierName = In(TagCashierName);
            cashierInn = In(TagCashierInn);
            return Ok();
        }

        public int writeDateTime()
        {
            if (!opened) return NotConnected();
            // Instead of setting the register clock as the driver does, the stub stores the
            // difference from the host clock in Device.ClockOffset. A missing value, or one that
            // is not a DateTime, leaves the offset unchanged and still returns success.
            if (input.TryGetValue(LIBFPTR_PARAM_DATE_TIME, out var v) && v is DateTime dt)
                device.ClockOffset = dt - DateTime.Now;
            return Ok();
        }

        public int openShift()
        {
            if (!opened) return NotConnected();
            if (device.ShiftOpened)
                return Fail(68, "Смена уже открыта");
            OpenShiftNow();
            return Ok();
        }

        void OpenShiftNow()
        {
            var lines = new List<string> { "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", "Смена № " + (device.ShiftNumber + 1), "Кассир: " + cashierName };
            device.PrintFiscal(lines, false, out _, out DateTime time);
            device.ShiftNumber++;
            device.ShiftOpened = true;
            device.ShiftOpenedAt = time;
            looseText = false;
        }

        /// <summary>Receipts and cash operations open a closed shift themselves; an expired one refuses them.</summary>
        int ShiftForDocument()
        {
            if (device.ShiftState == LIBFPTR_SS_EXPIRED)
                return Fail(69, "Смена превысила 24 часа");
            if (!device.ShiftOpened)
                OpenShiftNow();
            return 0;
        }

        // ---------------- reports ----------------

        public int report()
        {
            if (!opened) return NotConnected();
            var type = InInt(LIBFPTR_PARAM_REPORT_TYPE, -1);
            looseText = false;
            switch (type)
            {
                case LIBFPTR_RT_X:
                    {
                        var lines = new List<string> { Device.Separator, "X-ОТЧЕТ (ОТЧЕТ БЕЗ ГАШЕНИЯ)", "Смена № " + device.ShiftNumber + (device.ShiftOpened ? "" : " (закрыта)"), "Кассир: " + cashierName };
                        lines.AddRange(ShiftTotals());
                        lines.Add(device.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                        device.Print(lines);
                        return Ok();
                    }
                case LIBFPTR_RT_CLOSE_SHIFT:
                    {
                        if (!device.ShiftOpened)
                            return Fail(70, "Смена закрыта - операция невозможна");
                        var lines = new List<string> { "ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", "Смена № " + device.ShiftNumber, "Кассир: " + cashierName };
                        lines.AddRange(ShiftTotals());
                        device.PrintFiscal(lines, false, out _, out _);
                        device.ShiftOpened = false;
                        return Ok();
                    }
                case 3:
                    {
                        var lines = new List<string> { "ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ", "Смена № " + device.ShiftNumber + (device.ShiftOpened ? " открыта" : " закрыта"), "Непереданных документов в ОФД: " + device.Documents.Count };
                        device.PrintFiscal(lines, false, out _, out _);
                        return Ok();
                    }
                case 6:
                    // In this stub, the OFD connection test makes no connection attempt and always
                    // prints the same failed result. The driver instead has the register actually
                    // test its link.
                    device.Print(new[] { Device.Separator, "ДИАГНОСТИКА СОЕДИНЕНИЯ С ОФД", "Сервер ОФД не задан в настройках ККТ", "Результат: нет соединения", device.Now.ToString("dd.MM.yyyy HH:mm:ss") });
                    return Ok();
                case LIBFPTR_RT_LAST_DOCUMENT:
                    return PrintCopy(device.LastDocNumber);
                default:
                    return Fail(11, "Неподдерживаемый тип отчета: " + type);
            }
        }

        /// <summary>Counts and sums of the current shift's documents, read back from the journal.</summary>
        List<string> ShiftTotals()
        {
            var blocks = device.ReadBlocks();
            var start = blocks.FindLastIndex(b => b[0] == "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ");
            var sums = new Dictionary<string, Tuple<int, decimal>>();
            if (device.ShiftOpened && start >= 0)
            {
                foreach (var b in blocks.Skip(start + 1))
                {
                    string title = null;
                    string sumLine = null;
                    if (b[0].StartsWith("КАССОВЫЙ ЧЕК ") || b[0].StartsWith("ЧЕК КОРРЕКЦИИ "))
                    {
                        title = b[0].StartsWith("КАССОВЫЙ ЧЕК ") ? b[0].Substring(13) : "КОРРЕКЦИЯ " + b[0].Substring(14);
                        sumLine = b.FirstOrDefault(l => l.StartsWith("ИТОГ: "));
                    }
                    else if (b[0] == "ВНЕСЕНИЕ" || b[0] == "ВЫПЛАТА")
                    {
                        title = b[0];
                        sumLine = b.FirstOrDefault(l => l.StartsWith("СУММА: "));
                    }
                    if (title == null)
                        continue;
                    decimal.TryParse(sumLine?.Substring(sumLine.IndexOf(':') + 1).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal sum);
                    sums.TryGetValue(title, out var t);
                    sums[title] = Tuple.Create((t?.Item1 ?? 0) + 1, (t?.Item2 ?? 0) + sum);
                }
            }
            var lines = sums.Select(kv => $"{kv.Key}: {kv.Value.Item1} на сумму {Device.Money(kv.Value.Item2)}").ToList();
            if (lines.Count == 0)
                lines.Add("Документов за смену нет");
            return lines;
        }

        int PrintCopy(int fd)
        {
            var block = fd > 0 ? device.FindDocument(fd) : null;
            if (block == null)
                return Fail(13, "Документ не найден в ФН");
            var lines = new List<string> { Device.Separator, "КОПИЯ" };
            lines.AddRange(block.TakeWhile(l => !l.StartsWith("ФД: ")));
            lines.Add(block.First(l => l.StartsWith("ФД: ")));
            device.Print(lines);
            looseText = false;
            return Ok();
        }

        // ---------------- cash and drawer ----------------

        public int cashIncome() => CashOperation("ВНЕСЕНИЕ");

        public int cashOutcome() => CashOperation("ВЫПЛАТА");

        int CashOperation(string title)
        {
            if (!opened) return NotConnected();
            var sum = InMoney(LIBFPTR_PARAM_SUM);
            if (sum <= 0)
                return Fail(44, "Неверная сумма");
            if (ShiftForDocument() != 0)
                return -1;
            device.Print(new[] { Device.Separator, title, "Кассир: " + cashierName, "СУММА: " + Device.Money(sum), device.Now.ToString("dd.MM.yyyy HH:mm:ss") });
            looseText = false;
            return Ok();
        }

        public int openDrawer()
        {
            if (!opened) return NotConnected();
            // No signal is sent to a cash drawer here; the stub only writes a marker line to the
            // journal.
            device.Print(new[] { "[денежный ящик открыт]" });
            return Ok();
        }

        // ---------------- non-fiscal printing ----------------

        public int beginNonfiscalDocument()
        {
            if (!opened) return NotConnected();
            if (openedReceipt != null)
                return Fail(80, "Открыт чек - операция невозможна");
            nonFiscal = new List<string> { Device.Separator, "НЕФИСКАЛЬНЫЙ ДОКУМЕНТ" };
            return Ok();
        }

        public int endNonfiscalDocument()
        {
            if (!opened) return NotConnected();
            if (nonFiscal == null)
                return Fail(81, "Документ не открыт");
            device.Print(nonFiscal);
            nonFiscal = null;
            looseText = false;
            return Ok();
        }

        public int printText()
        {
            if (!opened) return NotConnected();
            var text = In(LIBFPTR_PARAM_TEXT) ?? "";
            var line = InInt(LIBFPTR_PARAM_ALIGNMENT) == LIBFPTR_ALIGNMENT_CENTER ? Device.Center(text) : text;
            return PrintLine(line);
        }

        int PrintLine(string line)
        {
            if (nonFiscal != null)
                nonFiscal.Add(line);
            else if (openedReceipt != null)
                openedReceipt.PreText.Add(line);
            else
            {
                device.Print(looseText ? new[] { line } : new[] { Device.Separator, "ТЕКСТ", line });
                looseText = true;
            }
            return Ok();
        }

        public int lineFeed() => opened ? PrintLine("") : NotConnected();

        public int cut()
        {
            if (!opened) return NotConnected();
            return PrintLine(InInt(LIBFPTR_PARAM_CUT_TYPE) == 1 ? "- - - - - - - - отрезка (частичная) - - - - - - -" : "-------------- отрезка (полная) ---------------");
        }

        // ---------------- receipts by methods ----------------

        public int openReceipt()
        {
            if (!opened) return NotConnected();
            var type = InInt(LIBFPTR_PARAM_RECEIPT_TYPE);
            if (openedReceipt != null)
                return Fail(80, "Чек уже открыт");
            if (type <= 0 || type >= ReceiptTypeNames.Length || ReceiptTypeNames[type].EndsWith("Correction"))
                return Fail(82, "Неверный тип чека");
            if (ShiftForDocument() != 0)
                return -1;
            openedReceiptType = type;
            openedReceipt = new ReceiptDoc { Type = ReceiptTypeNames[type], Operator = cashierName };
            return Ok();
        }

        public int registration()
        {
            if (!opened) return NotConnected();
            if (openedReceipt == null)
                return Fail(83, "Чек не открыт");
            var price = InMoney(LIBFPTR_PARAM_PRICE);
            var qty = input.TryGetValue(LIBFPTR_PARAM_QUANTITY, out var q) ? Convert.ToDouble(q) : 1.0;
            var tax = InInt(LIBFPTR_PARAM_TAX_TYPE) == LIBFPTR_TAX_VAT10 ? "vat10" : "tax" + InInt(LIBFPTR_PARAM_TAX_TYPE);
            AddPosition(openedReceipt, In(LIBFPTR_PARAM_COMMODITY_NAME), price, qty, Math.Round(price * (decimal)qty, 2), tax, null,
                In(TagPaymentMethod), In(TagPaymentObject), In(ParamMarkingCode));
            return Ok();
        }

        public int receiptTotal() => opened ? (openedReceipt == null ? Fail(83, "Чек не открыт") : Ok()) : NotConnected();

        public int payment()
        {
            if (!opened) return NotConnected();
            if (openedReceipt == null)
                return Fail(83, "Чек не открыт");
            var type = InInt(LIBFPTR_PARAM_PAYMENT_TYPE);
            if (type < 0 || type >= PaymentTypeNames.Length)
                return Fail(84, "Неверный тип оплаты");
            openedReceipt.Payments.Add(Tuple.Create(PaymentTypeNames[type], InMoney(LIBFPTR_PARAM_PAYMENT_SUM)));
            return Ok();
        }

        public int closeReceipt()
        {
            if (!opened) return NotConnected();
            if (openedReceipt == null)
                return Fail(83, "Чек не открыт");
            var r = openedReceipt;
            var rc = FinishReceipt(r, out _);
            if (rc == 0)
                openedReceipt = null;
            return rc;
        }

        public int cancelReceipt()
        {
            if (!opened) return NotConnected();
            if (openedReceipt == null)
                return Fail(83, "Чек не открыт");
            device.Print(new[] { Device.Separator, "ЧЕК АННУЛИРОВАН", "Кассир: " + cashierName, device.Now.ToString("dd.MM.yyyy HH:mm:ss") });
            openedReceipt = null;
            looseText = false;
            return Ok();
        }

        static void AddPosition(ReceiptDoc r, string name, decimal price, double qty, decimal amount, string tax, decimal? taxSum,
            string method, string subject, string imc)
        {
            r.Positions.Add($"{r.Positions.Count(l => !l.StartsWith(" ")) + 1}. {name}");
            r.Positions.Add($"   {Device.Money(price)} x {qty.ToString(CultureInfo.InvariantCulture)} = {Device.Money(amount)}");
            var vat = taxSum ?? VatOf(tax, amount);
            r.Positions.Add($"   НДС: {tax}{(vat.HasValue ? " " + Device.Money(vat.Value) : "")}  {method}/{subject}");
            if (!string.IsNullOrEmpty(imc))
                r.Positions.Add($"   [М] КМ: {imc.Replace('\u001d', ' ')}");
            r.Sum += amount;
        }

        /// <summary>VAT included in the amount: vatN is N/(100+N), vat1NN is (NN)/(1NN).</summary>
        static decimal? VatOf(string tax, decimal amount)
        {
            if (tax == null || !tax.StartsWith("vat") || !int.TryParse(tax.Substring(3), out int rate))
                return null;
            if (rate > 100)
                return Math.Round(amount * (rate - 100) / rate, 2);
            return Math.Round(amount * rate / (100 + rate), 2);
        }

        int FinishReceipt(ReceiptDoc r, out JObject fiscalParams)
        {
            fiscalParams = null;
            if (ShiftForDocument() != 0)
                return -1;
            if (r.Positions.Count == 0)
                return Fail(85, "Чек не содержит позиций");
            if (r.Payments.Any(p => !PaymentTitles.ContainsKey(p.Item1 ?? "")))
                return Fail(84, "Неверный тип оплаты: " + r.Payments.First(p => !PaymentTitles.ContainsKey(p.Item1 ?? "")).Item1);
            var paid = r.Payments.Sum(p => p.Item2);
            if (paid < r.Sum)
                return Fail(86, $"Сумма оплат ({Device.Money(paid)}) меньше итога чека ({Device.Money(r.Sum)})");
            if (r.Payments.Where(p => p.Item1 != "cash").Sum(p => p.Item2) > r.Sum)
                return Fail(87, "Сумма безналичных оплат превышает итог чека");

            var lines = new List<string>();
            lines.AddRange(r.PreText);
            lines.Insert(0, "КАССОВЫЙ ЧЕК " + DocumentTitles[r.Type]);
            if (!string.IsNullOrEmpty(r.Taxation)) lines.Add("СНО: " + r.Taxation);
            lines.Add("Кассир: " + r.Operator);
            lines.AddRange(r.Client);
            lines.AddRange(r.Positions);
            lines.Add("ИТОГ: " + Device.Money(r.Sum));
            foreach (var p in r.Payments)
                lines.Add($"  {PaymentTitles[p.Item1]}: {Device.Money(p.Item2)}");
            if (paid > r.Sum)
                lines.Add("  СДАЧА: " + Device.Money(paid - r.Sum));
            if (r.Electronically)
                lines.Add("Чек в электронной форме");
            lines.AddRange(r.PostText);
            var fd = device.PrintFiscal(lines, true, out string fp, out DateTime time);
            looseText = false;
            fiscalParams = new JObject
            {
                ["fiscalDocumentNumber"] = fd,
                ["fiscalDocumentSign"] = fp,
                ["fiscalDocumentDateTime"] = time.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["receiptSum"] = r.Sum,
                ["shiftNumber"] = device.ShiftNumber,
            };
            return Ok();
        }

        // ---------------- JSON tasks ----------------

        public int processJson()
        {
            if (!opened) return NotConnected();
            output[LIBFPTR_PARAM_JSON_DATA] = "";
            JObject task;
            try
            {
                task = JObject.Parse(In(LIBFPTR_PARAM_JSON_DATA) ?? "");
            }
            catch (JsonException e)
            {
                return Fail(90, "Ошибка разбора JSON-задания: " + e.Message);
            }
            var type = (string)task["type"];
            if (string.IsNullOrEmpty(type))
                return Fail(91, "В JSON-задании не указан тип (type)");
            if (openedReceipt != null)
                return Fail(80, "Открыт чек - операция невозможна");

            switch (type)
            {
                case "sell":
                case "sellReturn":
                case "buy":
                case "buyReturn":
                    return JsonReceipt(task, type);
                case "sellCorrection":
                case "sellReturnCorrection":
                case "buyCorrection":
                case "buyReturnCorrection":
                    return JsonCorrection(task, type);
                case "nonFiscal":
                    {
                        var lines = new List<string> { Device.Separator, "НЕФИСКАЛЬНЫЙ ДОКУМЕНТ" };
                        foreach (var item in (JArray)task["items"] ?? new JArray())
                            lines.Add((string)item["alignment"] == "center" ? Device.Center((string)item["text"]) : (string)item["text"]);
                        device.Print(lines);
                        looseText = false;
                        return Ok();
                    }
                case "printFnDocument":
                    return PrintCopy((int?)task["fiscalDocumentNumber"] ?? 0);
                case "validateMarks":
                    {
                        var reply = new JArray();
                        foreach (var p in (JArray)task["params"] ?? new JArray())
                        {
                            string code;
                            try { code = Encoding.ASCII.GetString(Convert.FromBase64String((string)p["imc"] ?? "")); }
                            catch (FormatException) { return Fail(92, "Код маркировки не в base64"); }
                            var result = CheckMarkingCode(code);
                            reply.Add(new JObject
                            {
                                ["sentImcRequest"] = false,
                                ["onlineValidation"] = new JObject
                                {
                                    ["itemInfoCheckResult"] = new JObject
                                    {
                                        ["imcCheckFlag"] = (result & 1) != 0,
                                        ["imcCheckResult"] = (result & 2) != 0,
                                        ["imcStatusInfo"] = (result & 4) != 0,
                                        ["imcEstimatedStatusCorrect"] = (result & 8) != 0,
                                        ["ecrStandAloneFlag"] = (result & 16) != 0,
                                    }
                                }
                            });
                        }
                        output[LIBFPTR_PARAM_JSON_DATA] = reply.ToString(Formatting.None);
                        return Ok();
                    }
                default:
                    return Fail(93, "Неизвестный тип JSON-задания: " + type);
            }
        }

        int JsonReceipt(JObject task, string type)
        {
            var r = new ReceiptDoc
            {
                Type = type,
                Taxation = (string)task["taxationType"],
                Operator = (string)task["operator"]?["name"] ?? cashierName,
                Electronically = (bool?)task["electronically"] ?? false,
            };
            var client = task["clientInfo"];
            if (client != null)
            {
                if (client["name"] != null) r.Client.Add("Покупатель: " + client["name"]);
                if (client["vatin"] != null) r.Client.Add("ИНН покупателя: " + client["vatin"]);
                if (client["emailOrPhone"] != null) r.Client.Add("Адрес покупателя: " + client["emailOrPhone"]);
            }
            if ((bool?)task["internet"] == true)
                r.Client.Add("Место расчетов: " + task["paymentsPlace"]);
            foreach (var t in (JArray)task["preItems"] ?? new JArray())
                r.PreText.Add((string)t["alignment"] == "center" ? Device.Center((string)t["text"]) : (string)t["text"]);
            foreach (var t in (JArray)task["postItems"] ?? new JArray())
                r.PostText.Add((string)t["alignment"] == "center" ? Device.Center((string)t["text"]) : (string)t["text"]);

            foreach (var item in (JArray)task["items"] ?? new JArray())
            {
                var itemType = (string)item["type"];
                if (itemType == "additionalAttribute")
                {
                    r.Client.Add("Доп. реквизит чека: " + item["value"]);
                    continue;
                }
                if (itemType != "position")
                    return Fail(94, "Неизвестный тип элемента чека: " + itemType);
                var price = (decimal?)item["price"] ?? 0m;
                var qty = (double?)item["quantity"] ?? 0.0;
                var amount = Math.Round((decimal?)item["amount"] ?? price * (decimal)qty, 2);
                var imc = (string)item["imcParams"]?["imc"];
                if (!string.IsNullOrEmpty(imc))
                {
                    try { imc = Encoding.ASCII.GetString(Convert.FromBase64String(imc)); }
                    catch (FormatException) { return Fail(92, "Код маркировки не в base64"); }
                }
                AddPosition(r, (string)item["name"], price, qty, amount, (string)item["tax"]?["type"], (decimal?)item["tax"]?["sum"],
                    (string)item["paymentMethod"], (string)item["paymentObject"], imc);
                var supplier = item["supplierInfo"];
                if (supplier != null)
                    r.Positions.Add($"   Агент: {string.Join(",", item["agentInfo"]?["agents"] ?? new JArray())}  Поставщик: {supplier["name"]} ИНН {supplier["vatin"]}");
                var uuid = (string)item["industryInfo"]?.FirstOrDefault()?["industryAttribute"];
                if (!string.IsNullOrEmpty(uuid))
                    r.Positions.Add("   Отраслевой реквизит: " + uuid);
            }
            foreach (var p in (JArray)task["payments"] ?? new JArray())
                r.Payments.Add(Tuple.Create((string)p["type"], Math.Round((decimal?)p["sum"] ?? 0m, 2)));

            var rc = FinishReceipt(r, out var fiscalParams);
            if (rc == 0)
                output[LIBFPTR_PARAM_JSON_DATA] = new JObject { ["fiscalParams"] = fiscalParams }.ToString(Formatting.None);
            return rc;
        }

        int JsonCorrection(JObject task, string type)
        {
            if (ShiftForDocument() != 0)
                return -1;
            var payments = ((JArray)task["payments"] ?? new JArray()).Select(p => Tuple.Create((string)p["type"], Math.Round((decimal?)p["sum"] ?? 0m, 2))).ToList();
            if (payments.Count == 0 || payments.Any(p => !PaymentTitles.ContainsKey(p.Item1 ?? "")))
                return Fail(84, "Неверный тип оплаты");
            var sum = payments.Sum(p => p.Item2);
            var lines = new List<string>
            {
                "ЧЕК КОРРЕКЦИИ " + DocumentTitles[type],
                "СНО: " + task["taxationType"],
                "Кассир: " + ((string)task["operator"]?["name"] ?? cashierName),
                "Тип коррекции: " + task["correctionType"],
                "Основание: " + task["correctionBaseName"],
                "Дата документа основания: " + task["correctionBaseDate"],
                "Номер документа основания: " + task["correctionBaseNumber"],
                "ИТОГ: " + Device.Money(sum),
            };
            foreach (var p in payments)
                lines.Add($"  {PaymentTitles[p.Item1]}: {Device.Money(p.Item2)}");
            foreach (var t in (JArray)task["taxes"] ?? new JArray())
                lines.Add($"  НДС {t["type"]}: {Device.Money((decimal?)t["sum"] ?? 0m)}");
            var fd = device.PrintFiscal(lines, true, out string fp, out DateTime time);
            looseText = false;
            var rc = Ok();
            output[LIBFPTR_PARAM_JSON_DATA] = new JObject
            {
                ["fiscalParams"] = new JObject { ["fiscalDocumentNumber"] = fd, ["fiscalDocumentSign"] = fp, ["fiscalDocumentDateTime"] = time.ToString("yyyy-MM-ddTHH:mm:ss") }
            }.ToString(Formatting.None);
            return rc;
        }

        // ---------------- marking codes ----------------

        /// <summary>
        /// No marking server is reachable here, so the register checks the code's form only and
        /// answers as in stand-alone mode: tag 2106 = 19 for a well-formed code, 17 otherwise.
        /// </summary>
        static uint CheckMarkingCode(string code)
        {
            var gs1 = Regex.IsMatch(code ?? "", "^01[0-9]{14}21[\\x21-\\x7E]{1,20}\\x1D9[123]");
            var egais = Regex.IsMatch(code ?? "", "^[0-9A-Z]{68}$|^[0-9A-Z]{150}$");
            return (gs1 || egais) ? 19u : 17u;
        }

        public int clearMarkingCodeValidationResult()
        {
            if (!opened) return NotConnected();
            acceptedCodes.Clear();
            return Ok();
        }

        public int beginMarkingCodeValidation()
        {
            if (!opened) return NotConnected();
            validatingCode = In(ParamMarkingCode);
            if (string.IsNullOrEmpty(validatingCode))
                return Fail(95, "Не задан код маркировки");
            validationResult = CheckMarkingCode(validatingCode);
            output[ParamValidationReady] = false;
            return Ok();
        }

        public int getMarkingCodeValidationStatus()
        {
            if (!opened) return NotConnected();
            if (validatingCode == null)
                return Fail(96, "Проверка кода маркировки не начата");
            output[ParamValidationReady] = true;
            output[ParamTag2106] = validationResult;
            output[ParamSentToServer] = false;
            output[65849] = 0u;
            output[65887] = "";
            output[2109] = 0u;
            output[2005] = 0u;
            output[2105] = 0u;
            return Ok();
        }

        public int cancelMarkingCodeValidation()
        {
            if (!opened) return NotConnected();
            validatingCode = null;
            return Ok();
        }

        public int acceptMarkingCode()
        {
            if (!opened) return NotConnected();
            if (validatingCode == null)
                return Fail(96, "Проверка кода маркировки не начата");
            acceptedCodes.Add(validatingCode);
            validatingCode = null;
            return Ok();
        }

        public int declineMarkingCode()
        {
            if (!opened) return NotConnected();
            validatingCode = null;
            return Ok();
        }

        public int checkMarkingCodeValidationsReady()
        {
            if (!opened) return NotConnected();
            output[ParamValidationReady] = true;
            return Ok();
        }

        /// <summary>
        /// In this stub, pinging the marking server contacts nothing and succeeds whenever the
        /// connection is open.
        /// </summary>
        public int pingMarkingServer() => opened ? Ok() : NotConnected();

        /// <summary>
        /// Fixed answers in this stub: the server is always ready, with error 1 and its text,
        /// instead of the status the driver reads from the register.
        /// </summary>
        public int getMarkingServerStatus()
        {
            if (!opened) return NotConnected();
            output[ParamServerReady] = true;
            output[ParamServerError] = 1u;
            output[ParamServerErrorText] = "Сервер ИСМ не задан в настройках ККТ";
            output[ParamServerTime] = 0u;
            return Ok();
        }
    }
}
