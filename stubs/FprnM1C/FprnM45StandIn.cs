// A stand-in for the ATOL 8.x (ДТО 8.х) cash register and its driver object behind
// FprnM1C.FprnM45, for running the module here. It is not the driver: it keeps the little state
// FPrinter reads (connection, mode, shift, open check, document number, cash in the drawer, paper)
// and appends what the device would print to a journal file: $ATOL8_JOURNAL, by default
// atol8-journal.txt beside the program. The device's own memory (shift, last document number,
// cash) and its paper are kept beside the journal in <journal>.state, where Paper=0 makes the
// receipt paper run out. Result codes other than 0, -6 and -11 are the stand-in's own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FprnM1C
{
    public class FprnM45StandIn : FprnM45
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        bool enabled;
        int currentMode;
        int checkState;
        bool electronic;
        bool inItem;
        decimal checkTotal;
        decimal paid;
        readonly List<string> checkPayments = new List<string>();
        decimal cashPaid;
        readonly List<string> pendingAttrs = new List<string>();
        readonly List<string> itemAttrs = new List<string>();
        readonly Dictionary<int, string> attributes = new Dictionary<int, string>();
        int complexDepth;

        // The device's memory, kept in the state file.
        bool sessionOpened;
        int sessionNumber;
        int docNumber;
        decimal cash;
        bool paper = true;

        public FprnM45StandIn()
        {
            SerialNumber = "00000001";
            MachineName = Environment.MachineName;
            PointPosition = 2;
        }

        // ---- settings and inputs: plain values ----
        public int ACKTimeout { get; set; }
        public int Alignment { get; set; }
        public string Caption { get; set; } = "";
        public int CheckType { get; set; }
        public int CheckMode { get; set; } = 1;
        public int CurrentDeviceNumber { get; set; }
        public int CurrentDeviceIndex { get; set; }
        public int Department { get; set; }
        public int DiscountType { get; set; }
        public double DiscountValue { get; set; }
        public int DocNumber { get; set; }
        public string AttrName { get; set; }
        public string AttrValue { get; set; }
        public int AttrNumber { get; set; }
        public bool EnableCheckSumm { get; set; }
        public int ENQTimeout { get; set; }
        public int ItemType { get; set; }
        public string MachineName { get; set; }
        public int Mode { get; set; }
        public string Name { get; set; }
        public string OutboundStream { get; set; }
        public string Password { get; set; }
        public int PointPosition { get; set; }
        public int PortNumber { get; set; }
        public double Price { get; set; }
        public int PaymentMode { get; set; }
        public double Quantity { get; set; }
        public int RegisterNumber { get; set; }
        public int ReportType { get; set; }
        public string SerialNumber { get; set; }
        public int StreamFormat { get; set; }
        public double Summ { get; set; }
        public int TaxTypeNumber { get; set; }
        public int TextWrap { get; set; }
        public int TypeClose { get; set; }
        public int TaxMode { get; set; }
        public double TaxSumm { get; set; }

        // ---- state read back ----
        public int AdvancedMode => 0;
        public int BadParam { get; private set; }
        public string BadParamDescription { get; private set; } = "";
        public bool CheckPaperPresent => paper;
        public bool ControlPaperPresent => true;
        public bool CoverOpened => false;
        public int CheckState => checkState;
        public bool DrawerOpened { get; private set; }
        public string FiscalSign { get; private set; } = "";
        public bool Fiscal => true;
        public string InboundStream { get; private set; } = "";
        public int LogicalNumber => CurrentDeviceNumber;
        public int Operator => int.TryParse(Password, out var n) ? n : 0;
        public int ResultCode { get; private set; }
        public string ResultDescription { get; private set; } = "Ошибок нет";
        public bool SessionOpened => sessionOpened;
        public string UDescription => "ККТ АТОЛ, ДТО 8.х (стенд)";
        public int UModel => 0;

        public bool DeviceEnabled
        {
            get { return enabled; }
            set
            {
                if (value && !enabled)
                {
                    LoadState();
                }
                enabled = value;
                Ok();
            }
        }

        // ---- status ----
        public int GetStatus() => Guard();
        public int GetDeviceMetrics() => Guard();
        /// <summary>
        /// ShowProperties opens no settings dialog in this stub; it only checks that the device is
        /// enabled, while the real driver shows its property page.
        /// </summary>
        public int ShowProperties() => Guard();
        public int NewDocument() => Guard();

        public int SetMode()
        {
            if (Guard() != 0) return ResultCode;
            if (checkState != 0 && Mode != currentMode)
                return Fail(-104, "Открыт чек - операция невозможна");
            currentMode = Mode;
            return Ok();
        }

        public int GetRegister()
        {
            if (Guard() != 0) return ResultCode;
            if (RegisterNumber != 51)
                return Fail(-108, "Регистр " + RegisterNumber + " не поддерживается");
            DocNumber = docNumber;
            return Ok();
        }

        public int GetSumm()
        {
            if (Guard() != 0) return ResultCode;
            Summ = (double)cash;
            return Ok();
        }

        public int ReadAttribute()
        {
            if (Guard() != 0) return ResultCode;
            attributes[1013] = SerialNumber;
            if (!attributes.TryGetValue(AttrNumber, out var value))
                return Fail(-109, "Реквизит " + AttrNumber + " не найден");
            AttrValue = value;
            AttrName = "Реквизит " + AttrNumber;
            return Ok();
        }

        // ---- shift and reports ----
        public int OpenSession()
        {
            if (Guard() != 0) return ResultCode;
            if (currentMode != 1) return Fail(-101, "Неверный режим");
            if (sessionOpened) return Fail(-103, "Смена открыта - операция невозможна");
            OpenShift();
            return Ok();
        }

        public int Report()
        {
            if (Guard() != 0) return ResultCode;
            switch (ReportType)
            {
                case 1:
                    if (currentMode != 3) return Fail(-101, "Неверный режим");
                    if (!sessionOpened) return Fail(-102, "Смена закрыта - операция невозможна");
                    docNumber++;
                    var z = new List<string> { "ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ (Z)", "Смена № " + sessionNumber };
                    z.AddRange(TakePending());
                    z.Add("Наличность в кассе: " + Money(cash));
                    z.Add("ФД № " + docNumber + "   ФП " + Sign());
                    sessionOpened = false;
                    Document(z);
                    break;
                case 2:
                    if (currentMode != 2) return Fail(-101, "Неверный режим");
                    Document(new List<string> { "X-ОТЧЕТ", "Смена № " + sessionNumber + (sessionOpened ? " открыта" : " закрыта"),
                        "Наличность в кассе: " + Money(cash), "Последний ФД № " + docNumber });
                    break;
                case 42:
                    if (currentMode != 2) return Fail(-101, "Неверный режим");
                    docNumber++;
                    Document(new List<string> { "ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ", "Смена " + (sessionOpened ? "открыта" : "закрыта"),
                        "ФД № " + docNumber + "   ФП " + Sign() });
                    break;
                default:
                    return Fail(-108, "Отчет " + ReportType + " не поддерживается");
            }
            DocNumber = docNumber;
            SaveState();
            return Ok();
        }

        // ---- cash ----
        public int CashIncome() => CashMove(+1);
        public int CashOutcome() => CashMove(-1);

        int CashMove(int sign)
        {
            if (Guard() != 0) return ResultCode;
            if (currentMode != 1) return Fail(-101, "Неверный режим");
            if (checkState != 0) return Fail(-104, "Открыт чек - операция невозможна");
            var sum = Round(Summ);
            if (sum <= 0) return BadValue(36, "Summ");
            if (sign < 0 && sum > cash) return Fail(-107, "Недостаточно наличности в кассе");
            if (!sessionOpened) OpenShift();
            cash += sign * sum;
            docNumber++;
            DocNumber = docNumber;
            var lines = new List<string> { sign > 0 ? "ВНЕСЕНИЕ" : "ВЫПЛАТА" };
            lines.AddRange(TakePending());
            lines.Add("Сумма: " + Money(sum));
            lines.Add("ФД № " + docNumber + "   ФП " + Sign());
            Document(lines);
            SaveState();
            return Ok();
        }

        public int OpenDrawer()
        {
            if (Guard() != 0) return ResultCode;
            // OpenDrawer only sets a flag here, and nothing sets DrawerOpened back to false,
            // whereas the real driver sends the open command to the cash drawer.
            DrawerOpened = true;
            return Ok();
        }

        // ---- checks ----
        public int OpenCheck()
        {
            if (Guard() != 0) return ResultCode;
            if (currentMode != 1) return Fail(-101, "Неверный режим");
            if (checkState != 0) return Fail(-104, "Открыт чек - операция невозможна");
            if (CheckType <= 0) return BadValue(32, "CheckType");
            if (CheckMode != 0 && !paper) return Fail(-110, "Нет бумаги");
            // The shift opens by itself with the first check after it was closed.
            if (!sessionOpened) OpenShift();
            checkState = CheckType;
            electronic = CheckMode == 0;
            checkTotal = 0;
            paid = 0;
            cashPaid = 0;
            checkPayments.Clear();
            complexDepth = 0;
            var title = CheckType == 1 ? "КАССОВЫЙ ЧЕК ПРИХОД" : CheckType == 2 ? "КАССОВЫЙ ЧЕК ВОЗВРАТ ПРИХОДА" : "КАССОВЫЙ ЧЕК (тип " + CheckType + ")";
            var lines = new List<string> { title + (electronic ? " (электронный)" : "") };
            lines.AddRange(TakePending());
            Document(lines);
            return Ok();
        }

        public int WriteAttribute()
        {
            if (Guard() != 0) return ResultCode;
            if (AttrNumber <= 0) return BadValue(0, "AttrNumber");
            attributes[AttrNumber] = AttrValue;
            var line = new string(' ', 2 * complexDepth) + "[" + AttrNumber + "] " + AttrValue;
            if (inItem) itemAttrs.Add(line);
            else if (checkState != 0) Print(line);
            else pendingAttrs.Add(line);
            return Ok();
        }

        public int BeginComplexAttribute()
        {
            if (Guard() != 0) return ResultCode;
            var line = new string(' ', 2 * complexDepth) + "[" + AttrNumber + "]";
            if (inItem) itemAttrs.Add(line);
            else if (checkState != 0) Print(line);
            else pendingAttrs.Add(line);
            complexDepth++;
            return Ok();
        }

        public int EndComplexAttribute()
        {
            if (Guard() != 0) return ResultCode;
            if (complexDepth > 0) complexDepth--;
            return Ok();
        }

        public int BeginItem()
        {
            if (Guard() != 0) return ResultCode;
            if (checkState == 0) return Fail(-105, "Чек не открыт - операция невозможна");
            inItem = true;
            itemAttrs.Clear();
            return Ok();
        }

        public int EndItem()
        {
            if (Guard() != 0) return ResultCode;
            if (checkState == 0 || !inItem) return Fail(-105, "Чек не открыт - операция невозможна");
            inItem = false;
            var sum = Summ > 0 ? Round(Summ) : Round(Price * Quantity) - Round(DiscountValue);
            return AddItem(sum, "ПР " + ItemType + "  СР " + PaymentMode);
        }

        public int Registration()
        {
            if (Guard() != 0) return ResultCode;
            if (checkState == 0) return Fail(-105, "Чек не открыт - операция невозможна");
            return AddItem(Round(Price * Quantity) - Round(DiscountValue), null);
        }

        int AddItem(decimal sum, string signs)
        {
            if (Price < 0) return BadValue(8, "Price");
            if (Quantity <= 0) return BadValue(9, "Quantity");
            checkTotal += sum;
            var lines = new List<string>
            {
                Name ?? "",
                "  " + Money((decimal)Price) + " x " + Quantity.ToString("0.###", Inv) + " = " + Money(sum),
            };
            if (DiscountValue > 0) lines.Add("  скидка " + Money(Round(DiscountValue)));
            lines.Add("  налог № " + TaxTypeNumber + (TaxSumm > 0 ? " (" + Money(Round(TaxSumm)) + ")" : "") + "  отдел " + Department + (signs != null ? "  " + signs : ""));
            lines.AddRange(itemAttrs);
            itemAttrs.Clear();
            Print(lines.ToArray());
            return Ok();
        }

        public int Payment()
        {
            if (Guard() != 0) return ResultCode;
            if (checkState == 0) return Fail(-105, "Чек не открыт - операция невозможна");
            var sum = Round(Summ);
            if (sum <= 0) return BadValue(36, "Summ");
            AddPayment(sum);
            return Ok();
        }

        void AddPayment(decimal sum)
        {
            paid += sum;
            if (TypeClose == 0) cashPaid += sum;
            checkPayments.Add((TypeClose == 0 ? "НАЛИЧНЫМИ" : "ОПЛАТА (тип " + TypeClose + ")") + " =" + Money(sum));
        }

        public int CloseCheck()
        {
            if (Guard() != 0) return ResultCode;
            if (checkState == 0) return Fail(-105, "Чек не открыт - операция невозможна");
            // Without a Payment call the check is paid by Summ with TypeClose at closing.
            if (checkPayments.Count == 0 && Round(Summ) > 0) AddPayment(Round(Summ));
            if (paid < checkTotal) return Fail(-106, "Вносимая сумма меньше суммы чека");
            var change = paid - checkTotal;
            var cashPart = Math.Max(0, cashPaid - change);
            var refund = checkState == 2;
            if (refund && cashPart > 0 && EnableCheckSumm && cashPart > cash)
                return Fail(-107, "Недостаточно наличности в кассе");
            cash += refund ? -cashPart : cashPart;
            docNumber++;
            DocNumber = docNumber;
            var lines = new List<string> { "ИТОГ =" + Money(checkTotal) };
            lines.AddRange(checkPayments);
            if (change > 0) lines.Add("СДАЧА =" + Money(change));
            lines.AddRange(TakePending());
            lines.Add("ФД № " + docNumber + "   ФП " + Sign());
            checkState = 0;
            checkPayments.Clear();
            Print(lines.ToArray());
            SaveState();
            return Ok();
        }

        public int CancelCheck()
        {
            if (Guard() != 0) return ResultCode;
            if (checkState == 0) return Fail(-105, "Чек не открыт - операция невозможна");
            checkState = 0;
            inItem = false;
            checkPayments.Clear();
            itemAttrs.Clear();
            Print("ЧЕК АННУЛИРОВАН");
            return Ok();
        }

        // ---- printing ----
        public int PrintString()
        {
            if (Guard() != 0) return ResultCode;
            Print((Caption ?? "").Replace("\r\n", "\n").Split('\n'));
            return Ok();
        }

        public int PrintHeader()
        {
            if (Guard() != 0) return ResultCode;
            Print("------------ клише ------------");
            return Ok();
        }

        public int FullCut()
        {
            if (Guard() != 0) return ResultCode;
            Print("------------ отрез ------------");
            return Ok();
        }

        public int PartialCut()
        {
            if (Guard() != 0) return ResultCode;
            Print("------- частичный отрез -------");
            return Ok();
        }

        /// <summary>
        /// A low-level command, given as hex text (StreamFormat 5). There is no OFD here, so the
        /// device prints the command with that answer.
        /// </summary>
        public int RunCommand()
        {
            if (Guard() != 0) return ResultCode;
            var parts = (OutboundStream ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Any(p => !byte.TryParse(p, NumberStyles.HexNumber, Inv, out _)))
                return BadValue(0, "OutboundStream");
            // InboundStream is always left empty in this stub and no bytes reach any device,
            // unlike the real driver, which sends the command to the register and returns its
            // answer in InboundStream.
            InboundStream = "";
            Document(new List<string> { "КОМАНДА " + string.Join(" ", parts), "Связь с ОФД: ОФД не подключен" });
            return Ok();
        }

        // ---- helpers ----
        void OpenShift()
        {
            sessionOpened = true;
            sessionNumber++;
            docNumber++;
            DocNumber = docNumber;
            var lines = new List<string> { "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", "Смена № " + sessionNumber };
            if (!string.IsNullOrEmpty(Caption)) lines.Add(Caption);
            lines.AddRange(TakePending());
            lines.Add("ФД № " + docNumber + "   ФП " + Sign());
            Document(lines);
            SaveState();
        }

        int Guard()
        {
            return enabled ? Ok() : Fail(-11, "Устройство не включено");
        }

        int Ok()
        {
            BadParam = 0;
            BadParamDescription = "";
            return Fail(0, "Ошибок нет");
        }

        int Fail(int code, string description)
        {
            ResultCode = code;
            ResultDescription = description;
            return code;
        }

        int BadValue(int param, string name)
        {
            Fail(-6, "Недопустимое значение");
            BadParam = param;
            BadParamDescription = name;
            return ResultCode;
        }

        List<string> TakePending()
        {
            var list = new List<string>(pendingAttrs);
            pendingAttrs.Clear();
            return list;
        }

        string Sign()
        {
            // A stand-in fiscal sign: a checksum of the document number and time.
            FiscalSign = ((uint)(docNumber * 2654435761u ^ (uint)DateTime.Now.Ticks)).ToString("D10", Inv);
            return FiscalSign;
        }

        static decimal Round(double value) => Math.Round((decimal)value, 2);

        static string Money(decimal value) => value.ToString("0.00", Inv);

        static string JournalPath()
        {
            var path = Environment.GetEnvironmentVariable("ATOL8_JOURNAL");
            return string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "atol8-journal.txt") : path;
        }

        void Document(List<string> lines)
        {
            lines.Insert(0, "==== " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", Inv) + " ====");
            Print(lines.ToArray());
        }

        void Print(params string[] lines)
        {
            File.AppendAllLines(JournalPath(), lines, Encoding.UTF8);
        }

        void LoadState()
        {
            var path = JournalPath() + ".state";
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                var kv = line.Split(new[] { '=' }, 2);
                if (kv.Length != 2) continue;
                switch (kv[0])
                {
                    case "SessionOpened": sessionOpened = kv[1] == "1"; break;
                    case "SessionNumber": sessionNumber = int.Parse(kv[1], Inv); break;
                    case "DocNumber": docNumber = int.Parse(kv[1], Inv); break;
                    case "Cash": cash = decimal.Parse(kv[1], Inv); break;
                    case "Paper": paper = kv[1] != "0"; break;
                }
            }
        }

        void SaveState()
        {
            File.WriteAllLines(JournalPath() + ".state", new[]
            {
                "SessionOpened=" + (sessionOpened ? "1" : "0"),
                "SessionNumber=" + sessionNumber.ToString(Inv),
                "DocNumber=" + docNumber.ToString(Inv),
                "Cash=" + cash.ToString(Inv),
                "Paper=" + (paper ? "1" : "0"),
            });
        }
    }
}
