// A stand-in for the Shtrih-M cash register behind the DrvFR driver, for running here. It is not a
// rebuilt driver: it keeps the little state the printer code checks (connection, ECR mode, shift
// open/closed and its 24 hours, open receipt, paper, document number and fiscal sign, cash in the
// drawer, device tables), accepts what it is sent, and appends what the device would print (text
// lines, receipt items and totals, reports) to a journal file.
//
// Journal: the file named by the environment variable SHTRIH_JOURNAL, or shtrih-journal.txt beside
// the program. Beside it: <journal>.state (device state, key=value lines, may be edited, e.g.
// paper=0 for "no paper") and <journal>.fn (the fiscal documents archive, one document a line).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DrvFRLib
{
    public class DrvFRClass : DrvFR
    {
        #region коды результата стенда
        const int Ok = 0;
        const int ErrParams = 0x33;         // сравнивается кодом принтера (51)
        const int ErrPaySum = 0x45;
        const int ErrNoCash = 0x46;
        const int ErrReceiptOpen = 0x4A;
        const int Err24Hours = 0x4E;
        const int ErrShiftClosed = 0x16;
        const int ErrShiftOpen = 0x4F;
        const int ErrNoReceipt = 0x58;
        const int ErrNoPaper = 0x6B;
        const int ErrNotFound = 0x08;
        const int ErrTable = 0x5D;
        const int ErrNoLD = -3;

        static readonly Dictionary<int, string> Errors = new Dictionary<int, string>
        {
            { Ok, "Ошибок нет" },
            { ErrParams, "Некорректные параметры в команде" },
            { ErrPaySum, "Сумма всех типов оплаты меньше итога чека" },
            { ErrNoCash, "Не хватает наличности в кассе" },
            { ErrReceiptOpen, "Открыт чек - операция невозможна" },
            { Err24Hours, "Смена превысила 24 часа" },
            { ErrShiftClosed, "Смена закрыта - операция невозможна" },
            { ErrShiftOpen, "Смена открыта - операция невозможна" },
            { ErrNoReceipt, "Чек не открыт - операция невозможна" },
            { ErrNoPaper, "Нет чековой ленты" },
            { ErrNotFound, "Документ не найден" },
            { ErrTable, "Таблица или поле не определены" },
            { ErrNoLD, "Логическое устройство не найдено" },
        };
        #endregion

        #region файлы стенда
        static string JournalPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("SHTRIH_JOURNAL");
                return string.IsNullOrEmpty(p) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shtrih-journal.txt") : p;
            }
        }
        static string StatePath => JournalPath + ".state";
        static string ArchivePath => JournalPath + ".fn";
        #endregion

        #region состояние устройства (хранится в <journal>.state)
        readonly Dictionary<string, string> st = new Dictionary<string, string>();

        string S(string key, string def = "") => st.TryGetValue(key, out var v) ? v : def;
        int I(string key, int def = 0) => int.TryParse(S(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : def;
        decimal M(string key) => decimal.TryParse(S(key), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        bool B(string key, bool def = false) => st.ContainsKey(key) ? S(key) == "1" : def;
        void Set(string key, object v)
        {
            st[key] = v is bool b ? (b ? "1" : "0") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        void LoadState()
        {
            st.Clear();
            if (File.Exists(StatePath))
                foreach (var line in File.ReadAllLines(StatePath, Utf8))
                {
                    var i = line.IndexOf('=');
                    if (i > 0) st[line.Substring(0, i)] = line.Substring(i + 1);
                }
            // Первое включение: заводской номер, РНМ, ставки налогов (таблица 6), клише (таблица 4).
            if (!st.ContainsKey("serial"))
            {
                Set("serial", "0000000000012345");
                Set("t.18.1.1", "0000000000012345");
                Set("t.18.1.3", "0000000001012345");
                Set("t.2.1.22", "0000000001012345");
                Set("t.6.1.1", 2000); Set("t.6.1.2", "НДС 20%");
                Set("t.6.2.1", 1000); Set("t.6.2.2", "НДС 10%");
                Set("t.6.3.1", 0); Set("t.6.3.2", "НДС 0%");
                Set("t.6.4.1", 0); Set("t.6.4.2", "БЕЗ НДС");
                Set("t.6.5.1", 2000); Set("t.6.5.2", "НДС 20/120");
                Set("t.6.6.1", 1000); Set("t.6.6.2", "НДС 10/110");
                Set("t.4.1.1", "ККТ (стенд)");
                Set("paper", true);
                SaveState();
            }
        }

        void SaveState()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(StatePath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(StatePath, st.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value), Utf8);
        }

        bool ShiftOpened => B("shift");
        DateTime ShiftOpenedAt => new DateTime(long.Parse(S("shiftAt", "0"), CultureInfo.InvariantCulture));
        bool ShiftOver24 => ShiftOpened && DateTime.Now - ShiftOpenedAt > TimeSpan.FromHours(24);
        bool ReceiptIsOpen => B("receipt");
        bool Paper => B("paper", true);
        bool ElectronicOnly => I("t.17.1.7") == 1;
        #endregion

        // Открытый чек: позиции, реквизиты, коды маркировки.
        class Line { public string Name; public decimal Price; public double Qty; public decimal Sum; public int Tax; public int Sign1214; public int Sign1212; public List<string> Extra = new List<string>(); }
        readonly List<Line> lines = new List<Line>();
        readonly List<object> flow = new List<object>();   // позиции и строки текста чека по порядку
        readonly List<KeyValuePair<int, string>> docTags = new List<KeyValuePair<int, string>>();
        readonly List<byte> docTlv = new List<byte>();
        readonly Dictionary<int, List<KeyValuePair<int, string>>> stlv = new Dictionary<int, List<KeyValuePair<int, string>>>();
        readonly List<string> checkedCodes = new List<string>();
        readonly List<string> acceptedCodes = new List<string>();
        int nextTagId = 1;
        readonly Dictionary<int, int> stlvNumber = new Dictionary<int, int>();   // номер составного тега по TagID
        object lastField;   // значение поля, заданное последним (строка или число)
        byte[] tlvRead;

        public DrvFRClass()
        {
            LoadState();
            SerialNumber = S("serial");
            DriverVersion = "стенд 1.0";
            Date = DateTime.Today;
            Time = DateTime.Now;
        }

        #region свойства
        public int CalculationSign { get; set; }
        public int CheckType { get; set; }
        public int CorrectionType { get; set; }
        public int DrawerNumber { get; set; }
        public int FieldNumber { get; set; }
        public int FirstLineNumber { get; set; }
        public int LastLineNumber { get; set; }
        public int FontType { get; set; }
        public int ItemStatus { get; set; }
        public int LDIndex { get; set; }
        public int LDNumber { get; set; } = 1;
        public int MeasureUnit { get; set; }
        /// <summary>
        /// Never checked by this stub, so every command runs whatever password is set. The real
        /// device answers a wrong operator or administrator password with an error.
        /// </summary>
        public int Password { get; set; }
        public int RoundingSumm { get; set; }
        public int RowNumber { get; set; }
        public int StringQuantity { get; set; }
        public int TableNumber { get; set; }
        public int TagID { get; set; }
        public int TagNumber { get; set; }
        public int TagType { get; set; }
        public int TagValueInt { get; set; }
        public int Tax1 { get; set; }
        public int Tax2 { get; set; }
        public int Tax3 { get; set; }
        public int Tax4 { get; set; }
        public int TaxType { get; set; }
        int valueOfFieldInteger;
        public int ValueOfFieldInteger { get => valueOfFieldInteger; set { valueOfFieldInteger = value; lastField = value; } }
        string valueOfFieldString;
        public string ValueOfFieldString { get => valueOfFieldString; set { valueOfFieldString = value; lastField = value; } }
        public int DocumentNumber { get; set; }
        public int PaymentItemSign { get; set; }
        public int PaymentTypeSign { get; set; }

        public int CheckItemLocalError { get; private set; }
        public int CheckItemLocalResult { get; private set; }
        public int DataLength { get; private set; }
        public int DocumentType { get; private set; }
        public int ECRAdvancedMode { get; private set; }
        public int ECRMode { get; private set; }
        public int ErrorCode => ResultCode;
        public int KMServerCheckingStatus { get; private set; }
        public int KMServerErrorCode { get; private set; }
        public int LDBaudrate { get; private set; }
        public int LDComNumber { get; private set; }
        public int LDCount { get; private set; }
        public int LDTimeout { get; private set; }
        public int MarkingType2 { get; private set; }
        public int MessageCount { get; private set; }
        public int PrinterStatus { get; private set; }
        public int ResultCode { get; private set; }
        public int TagValueLength { get; private set; }
        public int UModel { get; private set; }

        public decimal Price { get; set; }
        public decimal Summ1 { get; set; }
        public decimal Summ2 { get; set; }
        public decimal Summ3 { get; set; }
        public decimal Summ4 { get; set; }
        public decimal Summ5 { get; set; }
        public decimal Summ6 { get; set; }
        public decimal Summ7 { get; set; }
        public decimal Summ8 { get; set; }
        public decimal Summ9 { get; set; }
        public decimal Summ10 { get; set; }
        public decimal Summ11 { get; set; }
        public decimal Summ12 { get; set; }
        public decimal Summ13 { get; set; }
        public decimal Summ14 { get; set; }
        public decimal Summ15 { get; set; }
        public decimal Summ16 { get; set; }
        public decimal TaxValue1 { get; set; }
        public decimal TaxValue2 { get; set; }
        public decimal TaxValue3 { get; set; }
        public decimal TaxValue4 { get; set; }
        public decimal TaxValue5 { get; set; }
        public decimal TaxValue6 { get; set; }
        public double Quantity { get; set; }

        public bool CarryStrings { get; set; }
        public bool CutType { get; set; }
        public bool DelayedPrint { get; set; }
        public bool UseJournalRibbon { get; set; }
        public bool UseReceiptRibbon { get; set; } = true;
        public bool UseSlipDocument { get; set; }
        public bool IsFM24HoursOver { get; private set; }
        public bool IsFMSessionOpen { get; private set; }
        public bool ReceiptRibbonIsPresent { get; private set; }
        public bool ReceiptRibbonOpticalSensor { get; private set; }

        public string BarcodeHex { get; set; }
        public string CustomerEmail { get; set; }
        public string TLVDataHex { get; set; }
        public string StringForPrinting { get; set; }
        public string TagValueStr { get; set; }
        public string DriverVersion { get; private set; }
        public string ECRAdvancedModeDescription { get; private set; }
        public string ECRModeDescription { get; private set; }
        public string ErrorDescription => ResultCodeDescription;
        public string FieldName { get; private set; }
        public string FiscalSignAsString { get; private set; }
        public string LDComputerName { get; private set; }
        public string LDName { get; private set; }
        public string ResultCodeDescription { get; private set; }
        public string SerialNumber { get; private set; }
        public string TagDescription { get; private set; }
        public string UDescription { get; private set; }

        public DateTime Date { get; private set; }
        public DateTime Time { get; set; }
        public DateTime TagValueDateTime { get; set; }
        public byte[] TLVData { get; private set; }
        public byte[] TagValueBin { get; private set; }
        #endregion

        #region общие помощники
        int R(int code)
        {
            ResultCode = code;
            ResultCodeDescription = Errors.TryGetValue(code, out var d) ? d : "Ошибка " + code;
            return code;
        }

        static string Money(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        void Print(params string[] text)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(JournalPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.AppendAllText(JournalPath, string.Join(Environment.NewLine, text) + Environment.NewLine, Utf8);
        }

        void Refresh()
        {
            LoadState();
            // Only modes 2, 3, 4 and 8 ever come out of this stub, picked from the state file in
            // this priority: open receipt first, then closed shift, then the 24-hour check. The
            // real device also reports other modes, such as waiting for a date confirmation, which
            // the printer code never sees here.
            ECRMode = ReceiptIsOpen ? 8 : !ShiftOpened ? 4 : ShiftOver24 ? 3 : 2;
            switch (ECRMode)
            {
                case 2: ECRModeDescription = "Открытая смена, 24 часа не кончились"; break;
                case 3: ECRModeDescription = "Открытая смена, 24 часа кончились"; break;
                case 4: ECRModeDescription = "Закрытая смена"; break;
                default: ECRModeDescription = "Открытый документ"; break;
            }
            // Only "paper present" (0) and "active lack of paper" (2) are reported. The real
            // device also reports passive lack of paper, and the state after an active lack that
            // waits for ContinuePrint. That state never arises here, so ContinuePrint only
            // rechecks the paper flag.
            ECRAdvancedMode = Paper ? 0 : 2;
            ECRAdvancedModeDescription = Paper ? "Бумага есть" : "Активное отсутствие бумаги";
            IsFMSessionOpen = ShiftOpened;
            IsFM24HoursOver = ShiftOver24;
            ReceiptRibbonIsPresent = Paper;
            ReceiptRibbonOpticalSensor = Paper;
            PrinterStatus = Paper ? 0 : 1;
            SerialNumber = S("serial");
            Date = DateTime.Today;
            Time = DateTime.Now;
        }

        // Общая проверка перед печатью фискального документа.
        int CanPrint(bool needShift, bool receiptMustBeClosed = true)
        {
            Refresh();
            if (!Paper) return R(ErrNoPaper);
            if (receiptMustBeClosed && ReceiptIsOpen) return R(ErrReceiptOpen);
            if (needShift && !ShiftOpened) return R(ErrShiftClosed);
            if (needShift && ShiftOver24) return R(Err24Hours);
            return Ok;
        }

        static string Hex(IEnumerable<byte> b) => string.Concat(b.Select(x => x.ToString("X2")));
        static byte[] FromHex(string h)
        {
            h = (h ?? "").Replace(" ", "");
            var r = new byte[h.Length / 2];
            for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return r;
        }

        static readonly Encoding Utf8 = new UTF8Encoding(false);

        static Encoding Cp866
        {
            get { try { return Encoding.GetEncoding(866); } catch { return Utf8; } }
        }

        static void Tlv(List<byte> to, int tag, byte[] value)
        {
            to.Add((byte)(tag & 0xFF)); to.Add((byte)(tag >> 8));
            to.Add((byte)(value.Length & 0xFF)); to.Add((byte)(value.Length >> 8));
            to.AddRange(value);
        }
        static byte[] U32(long v) => BitConverter.GetBytes((uint)v);
        static byte[] Vln(decimal rub) => BitConverter.GetBytes((long)Math.Round(rub * 100)).Take(6).ToArray();

        // Значение реквизита по его типу: 0 — целое, 6 — дата/время, 7 — строка, прочее — целое.
        string TagText()
        {
            switch (TagType)
            {
                case 6: return TagValueDateTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                case 7: return TagValueStr ?? "";
                default: return TagValueInt.ToString(CultureInfo.InvariantCulture);
            }
        }
        byte[] TagBytes(string text) => TagType == 7 ? Cp866.GetBytes(text) : TagType == 6 ? U32((long)(TagValueDateTime - new DateTime(1970, 1, 1)).TotalSeconds) : U32(TagValueInt);

        static readonly Dictionary<int, string> TagNames = new Dictionary<int, string>
        {
            { 1008, "ТЕЛ./ЭЛ.ПОЧТА ПОКУПАТЕЛЯ" }, { 1021, "КАССИР" }, { 1203, "ИНН КАССИРА" },
            { 1222, "ПРИЗНАК АГЕНТА" }, { 1226, "ИНН ПОСТАВЩИКА" }, { 1224, "ДАННЫЕ ПОСТАВЩИКА" },
            { 1171, "ТЕЛ. ПОСТАВЩИКА" }, { 1225, "ПОСТАВЩИК" }, { 1227, "ПОКУПАТЕЛЬ" }, { 1228, "ИНН ПОКУПАТЕЛЯ" },
            { 1256, "СВЕДЕНИЯ О ПОКУПАТЕЛЕ" }, { 1187, "МЕСТО РАСЧЕТОВ" }, { 1009, "АДРЕС РАСЧЕТОВ" },
            { 1178, "ДАТА ДОК. ОСНОВАНИЯ" }, { 1179, "НОМЕР ДОК. ОСНОВАНИЯ" }, { 1177, "ОПИСАНИЕ КОРРЕКЦИИ" },
            { 1173, "ТИП КОРРЕКЦИИ" }, { 1192, "ДОП. РЕКВИЗИТ ЧЕКА" }, { 1262, "ИД. ФОИВ" }, { 1263, "ДАТА ДОК. ОСНОВАНИЯ" },
            { 1264, "НОМЕР ДОК. ОСНОВАНИЯ" }, { 1265, "ЗНАЧЕНИЕ ОТРАСЛ. РЕКВИЗИТА" }, { 1260, "ОТРАСЛ. РЕКВИЗИТ ПРЕДМЕТА РАСЧЕТА" },
            { 1261, "ОТРАСЛ. РЕКВИЗИТ ЧЕКА" }, { 1125, "ПРИЗНАК РАСЧЕТА В СЕТИ ИНТЕРНЕТ" }, { 1212, "ПРИЗНАК ПРЕДМЕТА РАСЧЕТА" },
            { 1214, "ПРИЗНАК СПОСОБА РАСЧЕТА" }, { 1040, "НОМЕР ФД" }, { 1077, "ФПД" }, { 1020, "ИТОГ" }, { 1055, "СНО" },
            { 1054, "ПРИЗНАК РАСЧЕТА" }, { 1012, "ДАТА, ВРЕМЯ" }, { 1037, "РН ККТ" }, { 1084, "ДОП. РЕКВИЗИТ ПОЛЬЗОВАТЕЛЯ" },
            { 1085, "НАИМ. ДОП. РЕКВИЗИТА" }, { 1086, "ЗНАЧ. ДОП. РЕКВИЗИТА" }, { 1191, "ДОП. РЕКВИЗИТ ПРЕДМЕТА РАСЧЕТА" },
        };
        static readonly int[] StringTags = { 1008, 1021, 1203, 1226, 1171, 1225, 1227, 1228, 1187, 1009, 1179, 1177, 1192, 1262, 1264, 1265, 1037, 1085, 1086, 1191 };
        static readonly int[] DateTags = { 1178, 1263 };

        static readonly string[] CheckTypeNames = { "ПРИХОД", "РАСХОД", "ВОЗВРАТ ПРИХОДА", "ВОЗВРАТ РАСХОДА" };
        // Признак расчета (тег 1054) по типу чека и его название.
        static readonly int[] CalculationSignOfType = { 1, 3, 2, 4 };
        static readonly string[] CalculationSignNames = { "", "ПРИХОД", "ВОЗВРАТ ПРИХОДА", "РАСХОД", "ВОЗВРАТ РАСХОДА" };

        static string SnoName(int mask)
        {
            switch (mask)
            {
                case 1: return "ОСН";
                case 2: return "УСН ДОХОД";
                case 4: return "УСН ДОХОД-РАСХОД";
                case 8: return "ЕНВД";
                case 16: return "ЕСХН";
                case 32: return "ПАТЕНТ";
                default: return "СНО " + mask;
            }
        }

        // Фискальный документ: номер ФД, фискальный признак от содержимого, запись в архив ФН и в журнал.
        void FiscalDocument(int type, string title, List<string> body, List<byte> tlv, decimal total)
        {
            LoadState();
            int number = I("doc") + 1;
            var now = DateTime.Now;
            var text = string.Join("\n", body);
            // The fiscal sign is a hash of the printed body, the document number and the serial,
            // cut to ten digits. The same content and number always give the same sign. It is not
            // the sign a real fiscal storage would compute for the document.
            uint h = 2166136261;
            foreach (var c in text + number + S("serial")) { h ^= c; h *= 16777619; }
            var sign = (h % 4294967291u).ToString("D10", CultureInfo.InvariantCulture);
            Tlv(tlv, 1040, U32(number));
            Tlv(tlv, 1012, U32((long)(now - new DateTime(1970, 1, 1)).TotalSeconds));
            Tlv(tlv, 1037, Cp866.GetBytes(S("t.18.1.3")));
            Tlv(tlv, 1077, BitConverter.GetBytes(ulong.Parse(sign, CultureInfo.InvariantCulture)).Take(6).ToArray());

            Set("doc", number);
            Set("lastSign", sign);
            Set("lastAt", now.Ticks);
            // Таблица 2: данные последнего документа, сформировавшего ФПД.
            Set("t.2.20.2", sign);
            Set("t.2.21.2", now.ToString("ddMMyyyyHHmmss", CultureInfo.InvariantCulture));
            Set("t.2.22.2", S("t.18.1.3"));
            Set("t.2.24.2", "0");
            Set("t.2.25.2", Money(total));
            SaveState();

            var printed = new List<string> { "" };
            if (title.Length > 0) printed.Add("          " + title);
            printed.AddRange(body);
            printed.Add($"РН ККТ: {S("t.18.1.3")}  ЗН ККТ: {S("serial")}");
            printed.Add($"ФД: {number}  ФП: {sign}  {now:dd.MM.yyyy HH:mm}");
            printed.Add("--------------------------------");
            if (type == 3 && ElectronicOnly) printed.Insert(1, "   [только электронная форма: на бумаге не печатается]");
            Print(printed.ToArray());

            File.AppendAllText(ArchivePath, string.Join("\t", number, type, now.Ticks, sign, Money(total), Hex(tlv),
                Convert.ToBase64String(Utf8.GetBytes(string.Join("\n", printed)))) + Environment.NewLine, Utf8);

            DocumentNumber = number;
            FiscalSignAsString = sign;
            DocumentType = type;
            Date = now.Date;
            Time = now;
        }

        // Документ из архива ФН по номеру: тип, дата, ФП, итог, TLV, текст.
        string[] FindDocument(int number)
        {
            if (!File.Exists(ArchivePath)) return null;
            return File.ReadAllLines(ArchivePath, Utf8).Select(l => l.Split('\t'))
                .FirstOrDefault(p => p.Length >= 7 && p[0] == number.ToString(CultureInfo.InvariantCulture));
        }

        bool LoadDocument(int number)
        {
            var d = FindDocument(number);
            if (d == null) return false;
            var at = new DateTime(long.Parse(d[2], CultureInfo.InvariantCulture));
            DocumentNumber = number;
            DocumentType = int.Parse(d[1], CultureInfo.InvariantCulture);
            FiscalSignAsString = d[3];
            Date = at.Date;
            Time = at;
            tlvRead = FromHex(d[5]);
            return true;
        }

        List<string> TagLines() => docTags.Select(t => $"{(TagNames.TryGetValue(t.Key, out var n) ? n : "ТЕГ " + t.Key)}: {t.Value}").ToList();
        #endregion

        #region связь, состояние, логические устройства
        /// <summary>
        /// Always succeeds after rereading the state file. The real driver opens the port or
        /// network connection set in its properties, and returns an error when no device answers.
        /// </summary>
        public int Connect() { Refresh(); return R(Ok); }
        public int GetECRStatus() { Refresh(); return R(Ok); }
        public int GetECRPrinterStatus() { Refresh(); return R(Ok); }
        public int WaitForPrinting() { Refresh(); return R(Paper ? Ok : ErrNoPaper); }
        /// <summary>
        /// Fixed model values. The real command reads the model code and description from the
        /// connected device.
        /// </summary>
        public int GetDeviceMetrics() { UModel = 16; UDescription = "ШТРИХ-М (стенд)"; return R(Ok); }
        /// <summary>
        /// Only one logical device, numbered 1, exists here. GetCountLD always reports one,
        /// SetActiveLD refuses any other number, and EnumLD gives fixed port, speed and timeout
        /// values. The real driver keeps its logical devices in its own saved settings.
        /// </summary>
        public int GetCountLD() { LDCount = 1; return R(Ok); }
        public int GetActiveLD() { LDNumber = I("ld", 1); return R(Ok); }
        public int SetActiveLD() { if (LDNumber != 1) return R(ErrNoLD); Set("ld", LDNumber); SaveState(); return R(Ok); }
        public int EnumLD()
        {
            if (LDIndex < 0 || LDIndex > LDCount) return R(ErrNoLD);
            LDNumber = 1; LDName = "Штрих-М (стенд)"; LDComNumber = 1; LDBaudrate = 115200; LDTimeout = 100;
            LDComputerName = Environment.MachineName;
            return R(Ok);
        }
        /// <summary>
        /// Only stores Time in the state file under clockSet, which nothing in this class reads,
        /// and the device clock is not changed. The next status refresh sets Time back to the
        /// computer's current time. The real command writes Time into the device clock.
        /// </summary>
        public int SetTime() { Set("clockSet", Time.Ticks); SaveState(); return R(Ok); }
        // Окно свойств драйвера стенд не показывает (настраивается файлом состояния).
        public int ShowProperties() { Refresh(); return R(Ok); }
        public int ContinuePrint() { Refresh(); return R(Paper ? Ok : ErrNoPaper); }
        #endregion

        #region таблицы
        bool TableOk => TableNumber >= 1 && TableNumber <= 30 && FieldNumber >= 1 && RowNumber >= 1;
        string FieldKey => $"t.{TableNumber}.{RowNumber}.{FieldNumber}";

        public int GetFieldStruct()
        {
            if (!TableOk) return R(ErrTable);
            // Gives only a made-up name and accepts any row and field number in range. The real
            // command reads the field's name, type and size from the device's table structure.
            FieldName = $"Таблица {TableNumber}, поле {FieldNumber}";
            return R(Ok);
        }
        public int ReadTable()
        {
            if (!TableOk) return R(ErrTable);
            LoadState();
            // A field that was never written reads as an empty string and 0 instead of an error,
            // for any row and field of tables 1..30.
            valueOfFieldString = S(FieldKey);
            int.TryParse(valueOfFieldString, out valueOfFieldInteger);
            return R(Ok);
        }
        public int WriteTable()
        {
            if (!TableOk) return R(ErrTable);
            LoadState();
            // The value written is whichever of ValueOfFieldInteger or ValueOfFieldString was set
            // last. The real driver picks between the two by the field type. So here, setting the
            // string after the integer writes the string even into a numeric field.
            Set(FieldKey, lastField ?? "");
            if (TableNumber == 18 && RowNumber == 1 && FieldNumber == 1) Set("serial", lastField);
            SaveState();
            return R(Ok);
        }
        #endregion

        #region печать текста
        public int PrintString()
        {
            Refresh();
            if (!Paper) return R(ErrNoPaper);
            // Inside an open receipt the line is only queued. It reaches the journal when the
            // receipt closes, in its place among the items, and is dropped if the receipt is
            // cancelled. The real device prints it on the tape at once.
            if (ReceiptIsOpen) flow.Add(StringForPrinting ?? "");   // строка печатается в открытом чеке
            else Print(StringForPrinting ?? "");
            return R(Ok);
        }
        public int FeedDocument()
        {
            Refresh();
            if (!Paper) return R(ErrNoPaper);
            if (StringQuantity > 0) Print(new string[StringQuantity].Select(_ => "").ToArray());
            return R(Ok);
        }
        /// <summary>
        /// Ignores CutType, so full and partial cuts look the same, and the paper flag is not
        /// checked.
        /// </summary>
        public int CutCheck() { Print("~~~~~~~~~~~~~~~~ отрез ~~~~~~~~~~~~~~~~"); return R(Ok); }
        public int Draw()
        {
            Refresh();
            if (!Paper) return R(ErrNoPaper);
            // Writes only a placeholder naming the line range, since no picture is loaded here.
            // The real device prints the graphic lines stored in its memory.
            Print($"[графика: строки {FirstLineNumber}..{LastLineNumber}]");
            return R(Ok);
        }
        public int PrintCliche()
        {
            Refresh();
            if (!Paper) return R(ErrNoPaper);
            var rows = Enumerable.Range(1, 10).Select(r => S($"t.4.{r}.1")).Where(s => s.Length > 0).ToArray();
            Print(rows);
            return R(Ok);
        }
        public int OpenDrawer() { Print($"[денежный ящик {DrawerNumber} открыт]"); return R(Ok); }
        public int RepeatDocument()
        {
            int rc = CanPrint(false);
            if (rc != Ok) return rc;
            var d = FindDocument(I("doc"));
            if (d == null) return R(ErrNotFound);
            Print("", "              КОПИЯ", Utf8.GetString(Convert.FromBase64String(d[6])));
            return R(Ok);
        }
        #endregion

        #region смена, отчеты, внесение/выплата
        public int FNBeginOpenSession() { docTags.Clear(); docTlv.Clear(); int rc = CanPrint(false); if (rc != Ok) return rc; return R(ShiftOpened ? ErrShiftOpen : Ok); }
        public int FNOpenSession()
        {
            int rc = CanPrint(false);
            if (rc != Ok) return rc;
            if (ShiftOpened) return R(ErrShiftOpen);
            int shift = I("shiftNo") + 1;
            Set("shift", true); Set("shiftAt", DateTime.Now.Ticks); Set("shiftNo", shift);
            Set("shiftSale", 0); Set("shiftReturn", 0); Set("shiftReceipts", 0); Set("shiftIn", 0); Set("shiftOut", 0);
            SaveState();
            var body = new List<string> { $"СМЕНА: {shift}" };
            body.AddRange(TagLines());
            FiscalDocument(2, "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", body, new List<byte>(docTlv), 0);
            docTags.Clear(); docTlv.Clear();
            return R(Ok);
        }
        public int FNBeginCloseSession() { docTags.Clear(); docTlv.Clear(); int rc = CanPrint(false); if (rc != Ok) return rc; return R(ShiftOpened ? Ok : ErrShiftClosed); }
        public int FNCloseSession() => CloseShift("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ");
        public int PrintReportWithCleaning() => CloseShift("Z-ОТЧЕТ. ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ");

        List<string> ShiftTotals() => new List<string>
        {
            $"СМЕНА: {I("shiftNo")}",
            $"ЧЕКОВ ЗА СМЕНУ: {I("shiftReceipts")}",
            $"ПРИХОД: ={Money(M("shiftSale"))}",
            $"ВОЗВРАТ ПРИХОДА: ={Money(M("shiftReturn"))}",
            $"ВНЕСЕНИЙ: ={Money(M("shiftIn"))}  ВЫПЛАТ: ={Money(M("shiftOut"))}",
            $"НАЛИЧНОСТЬ В КАССЕ: ={Money(M("cash"))}",
        };

        int CloseShift(string title)
        {
            int rc = CanPrint(false);
            if (rc != Ok) return rc;
            if (!ShiftOpened) return R(ErrShiftClosed);
            var body = ShiftTotals();
            body.AddRange(TagLines());
            Set("shift", false);
            SaveState();
            FiscalDocument(5, title, body, new List<byte>(docTlv), 0);
            docTags.Clear(); docTlv.Clear();
            return R(Ok);
        }

        public int PrintReportWithoutCleaning()
        {
            int rc = CanPrint(false);
            if (rc != Ok) return rc;
            if (!ShiftOpened) return R(ErrShiftClosed);
            var rep = new List<string> { "", "          X-ОТЧЕТ (СУТОЧНЫЙ ОТЧЕТ БЕЗ ГАШЕНИЯ)" };
            rep.AddRange(ShiftTotals());
            rep.Add($"{DateTime.Now:dd.MM.yyyy HH:mm}");
            rep.Add("--------------------------------");
            Print(rep.ToArray());
            return R(Ok);
        }

        public int FNBuildCalculationStateReport()
        {
            int rc = CanPrint(false);
            if (rc != Ok) return rc;
            int unsent = UnsentDocuments(out var first);
            FiscalDocument(21, "ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ",
                new List<string> { $"НЕПЕРЕДАННЫХ ФД: {unsent}", unsent > 0 ? $"ФД НЕ ПЕРЕДАНЫ С: {first:dd.MM.yyyy}" : "", ShiftOpened ? $"СМЕНА {I("shiftNo")} ОТКРЫТА" : "СМЕНА ЗАКРЫТА" },
                new List<byte>(), 0);
            return R(Ok);
        }

        // ОФД здесь нет, поэтому непереданными остаются все документы архива.
        int UnsentDocuments(out DateTime first)
        {
            first = DateTime.MinValue;
            if (!File.Exists(ArchivePath)) return 0;
            var docs = File.ReadAllLines(ArchivePath, Utf8).Where(l => l.Length > 0).ToList();
            if (docs.Count > 0) first = new DateTime(long.Parse(docs[0].Split('\t')[2], CultureInfo.InvariantCulture));
            return docs.Count;
        }

        public int FNGetInfoExchangeStatus()
        {
            MessageCount = UnsentDocuments(out var first);
            Date = first.Date; Time = first;
            return R(Ok);
        }

        public int CashIncome() => CashMove(Summ1, "ВНЕСЕНИЕ", "shiftIn");
        public int CashOutcome() => CashMove(-Summ1, "ВЫПЛАТА", "shiftOut");

        int CashMove(decimal delta, string title, string key)
        {
            int rc = CanPrint(true);
            if (rc != Ok) return rc;
            if (M("cash") + delta < 0) return R(ErrNoCash);
            Set("cash", M("cash") + delta); Set(key, M(key) + Math.Abs(delta));
            SaveState();
            Print("", "          " + title, $"СУММА: ={Money(Math.Abs(delta))}", $"НАЛИЧНОСТЬ В КАССЕ: ={Money(M("cash"))}", $"{DateTime.Now:dd.MM.yyyy HH:mm}", "--------------------------------");
            return R(Ok);
        }
        #endregion

        #region чек
        void BeginReceipt(int type)
        {
            lines.Clear(); flow.Clear(); docTags.Clear(); docTlv.Clear(); acceptedCodes.Clear();
            Set("receipt", true); Set("receiptType", type);
            SaveState();
        }

        public int OpenCheck()
        {
            int rc = CanPrint(true);
            if (rc != Ok) return rc;
            if (CheckType < 0 || CheckType > 3) return R(ErrParams);
            BeginReceipt(CheckType);
            return R(Ok);
        }

        int AddLine(int type)
        {
            Refresh();
            if (!ReceiptIsOpen)
            {
                int rc = CanPrint(true);
                if (rc != Ok) return rc;
                BeginReceipt(type);
            }
            if (Price < 0 || Quantity <= 0) return R(ErrParams);
            flow.Add(new Line
            {
                Name = StringForPrinting ?? "",
                Price = Price,
                Qty = Quantity,
                Sum = Math.Round(Price * (decimal)Quantity, 2, MidpointRounding.AwayFromZero),
                Tax = Tax1,
                Sign1214 = PaymentTypeSign,
                Sign1212 = PaymentItemSign,
            });
            lines.Add((Line)flow[flow.Count - 1]);
            return R(Ok);
        }

        // Сбой по файлу состояния: fail=<команда> — команда отвечает ошибкой, fail=<команда>! —
        // вызов драйвера бросает исключение (FNOperation, Sale, ReturnSale).
        int Fail(string command)
        {
            LoadState();
            if (S("fail") == command + "!") throw new System.Runtime.InteropServices.COMException("Сбой драйвера: " + command);
            return S("fail") == command ? R(ErrParams) : Ok;
        }

        public int FNOperation() => Fail("FNOperation") != Ok ? ResultCode : AddLine(CheckType);
        public int Sale() => Fail("Sale") != Ok ? ResultCode : AddLine(0);
        public int ReturnSale() => Fail("ReturnSale") != Ok ? ResultCode : AddLine(2);

        public int FNSendTag()
        {
            if (TagNumber == 1008) return SendEmail(TagText());
            docTags.Add(new KeyValuePair<int, string>(TagNumber, TagText()));
            Tlv(docTlv, TagNumber, TagBytes(TagText()));
            return R(Ok);
        }

        public int FNSendTagOperation()
        {
            if (!ReceiptIsOpen && lines.Count == 0) return R(ErrNoReceipt);
            if (lines.Count == 0) return R(ErrParams);
            lines[lines.Count - 1].Extra.Add($"{(TagNames.TryGetValue(TagNumber, out var n) ? n : "ТЕГ " + TagNumber)}: {TagText()}");
            return R(Ok);
        }

        public int FNBeginSTLVTag()
        {
            int id = nextTagId++;
            stlv[id] = new List<KeyValuePair<int, string>>();
            stlvNumber[id] = TagNumber;
            TagID = id;
            return R(Ok);
        }

        public int FNAddTag()
        {
            if (!stlv.TryGetValue(TagID, out var list)) return R(ErrParams);
            list.Add(new KeyValuePair<int, string>(TagNumber, TagText()));
            return R(Ok);
        }

        string StlvText(int id) => string.Join(", ", stlv[id].Select(t => $"{(TagNames.TryGetValue(t.Key, out var n) ? n : "ТЕГ " + t.Key)}: {t.Value}"));

        public int FNSendSTLVTag()
        {
            if (!stlv.ContainsKey(TagID)) return R(ErrParams);
            docTags.Add(new KeyValuePair<int, string>(stlvNumber[TagID], StlvText(TagID)));
            var inner = new List<byte>();
            foreach (var t in stlv[TagID]) Tlv(inner, t.Key, Cp866.GetBytes(t.Value));
            Tlv(docTlv, stlvNumber[TagID], inner.ToArray());
            return R(Ok);
        }

        public int FNSendSTLVTagOperation()
        {
            if (!stlv.ContainsKey(TagID)) return R(ErrParams);
            if (lines.Count == 0) return R(ErrNoReceipt);
            lines[lines.Count - 1].Extra.Add($"{(TagNames.TryGetValue(stlvNumber[TagID], out var n) ? n : "ТЕГ " + stlvNumber[TagID])}: {StlvText(TagID)}");
            return R(Ok);
        }

        // Тег 1008: допустим либо e-mail, либо номер телефона.
        int SendEmail(string address)
        {
            address = (address ?? "").Trim();
            bool email = address.Length > 2 && address.IndexOf('@') > 0 && !address.Contains(" ");
            bool phone = address.Length >= 5 && address.TrimStart('+').All(char.IsDigit);
            if (!email && !phone) return R(ErrParams);
            docTags.Add(new KeyValuePair<int, string>(1008, address));
            Tlv(docTlv, 1008, Cp866.GetBytes(address));
            return R(Ok);
        }
        public int FNSendCustomerEmail() => SendEmail(CustomerEmail);

        decimal[] Payments(int count)
        {
            var all = new[] { Summ1, Summ2, Summ3, Summ4, Summ5, Summ6, Summ7, Summ8, Summ9, Summ10, Summ11, Summ12, Summ13, Summ14, Summ15, Summ16 };
            return all.Take(count).ToArray();
        }

        // Названия сумм оплаты Summ1..Summ16 (Summ14 — зачет аванса).
        static readonly string[] PaymentNames = { "НАЛИЧНЫМИ", "БЕЗНАЛИЧНЫМИ", "ПРЕДВАРИТЕЛЬНАЯ ОПЛАТА (АВАНС)", "ПОСЛЕДУЮЩАЯ ОПЛАТА (КРЕДИТ)", "ИНАЯ ФОРМА ОПЛАТЫ", "ЗАЧЕТ",
            "ОПЛАТА 7", "ОПЛАТА 8", "ОПЛАТА 9", "ОПЛАТА 10", "ОПЛАТА 11", "ОПЛАТА 12", "ОПЛАТА 13", "ЗАЧЕТ АВАНСА", "ОПЛАТА 15", "ОПЛАТА 16" };

        int Close(decimal[] pays, bool withSno)
        {
            Refresh();
            if (!ReceiptIsOpen) return R(ErrNoReceipt);
            if (!Paper) return R(ErrNoPaper);
            decimal total = lines.Sum(l => l.Sum);
            decimal paid = pays.Sum();
            if (paid < total) return R(ErrPaySum);
            decimal change = Math.Min(pays[0], paid - total);    // сдача только с наличных
            if (paid - total > change) return R(ErrParams);       // безналичные больше итога

            int type = I("receiptType");
            if (type == 2 && pays[0] - change > M("cash")) return R(ErrNoCash);   // возврат наличными из кассы
            var body = new List<string> { $"КАССОВЫЙ ЧЕК     {CheckTypeNames[type]}", $"СМЕНА: {I("shiftNo")}  ЧЕК: {I("shiftReceipts") + 1}" };
            var vat = new Dictionary<int, decimal>();
            foreach (var f in flow)
            {
                if (f is string text) { body.Add(text); continue; }
                var l = (Line)f;
                body.Add(l.Name);
                var taxName = S($"t.6.{l.Tax}.2");
                body.Add($"   {l.Qty.ToString("0.###", CultureInfo.InvariantCulture)} x {Money(l.Price)} = {Money(l.Sum)}  {taxName}");
                if (l.Sign1214 != 0 || l.Sign1212 != 0) body.Add($"   ППР: {l.Sign1212}  СПР: {l.Sign1214}");
                body.AddRange(l.Extra.Select(e => "   " + e));
                if (l.Tax > 0)
                {
                    decimal rate = I($"t.6.{l.Tax}.1") / 100m;
                    decimal v = Math.Round(l.Sum * rate / (100 + rate), 2, MidpointRounding.AwayFromZero);
                    vat[l.Tax] = (vat.TryGetValue(l.Tax, out var a) ? a : 0) + v;
                }
            }
            body.Add($"ИТОГ: ={Money(total)}");
            for (int i = 0; i < pays.Length; i++)
                if (pays[i] != 0) body.Add($"{PaymentNames[i]}: ={Money(pays[i])}");
            if (change > 0) body.Add($"СДАЧА: ={Money(change)}");
            foreach (var v in vat) body.Add($"СУММА {S($"t.6.{v.Key}.2")}: ={Money(v.Value)}");
            if (withSno && TaxType != 0) body.Add($"СНО: {SnoName(TaxType)}");
            if (acceptedCodes.Count > 0) body.Add($"КОДОВ МАРКИРОВКИ: {acceptedCodes.Count} [М]");
            body.AddRange(TagLines());

            var tlv = new List<byte>(docTlv);
            Tlv(tlv, 1054, new[] { (byte)CalculationSignOfType[type] });
            Tlv(tlv, 1020, Vln(total));
            if (withSno && TaxType != 0) Tlv(tlv, 1055, new[] { (byte)TaxType });

            bool isReturn = type == 2;
            Set(isReturn ? "shiftReturn" : "shiftSale", M(isReturn ? "shiftReturn" : "shiftSale") + total);
            Set("shiftReceipts", I("shiftReceipts") + 1);
            Set("cash", M("cash") + (isReturn ? -1 : 1) * (pays[0] - change));
            Set("receipt", false);
            SaveState();
            FiscalDocument(3, "", body, tlv, total);
            // Флаг «только электронный чек» (таблица 17, поле 7) действует на один чек.
            if (ElectronicOnly) { Set("t.17.1.7", 0); SaveState(); }
            lines.Clear(); flow.Clear(); docTags.Clear(); docTlv.Clear(); acceptedCodes.Clear();
            return R(Ok);
        }

        public int CloseCheck() => Close(Payments(4), false);
        /// <summary>
        /// Of the closing inputs, only Summ1..Summ16 and TaxType are read; TaxValue1..TaxValue6 and
        /// RoundingSumm are ignored. The VAT sums on the receipt are worked out from the rates in
        /// table 6, whereas the real command uses the tax sums it is given.
        /// </summary>
        public int FNCloseCheckEx() => Close(Payments(16), true);

        int Cancel()
        {
            Refresh();
            if (!ReceiptIsOpen) return R(ErrNoReceipt);
            Set("receipt", false);
            SaveState();
            lines.Clear(); flow.Clear(); docTags.Clear(); docTlv.Clear(); acceptedCodes.Clear();
            Print("", "          ЧЕК АННУЛИРОВАН", "--------------------------------");
            return R(Ok);
        }
        public int CancelCheck() => Cancel();
        public int SysAdminCancelCheck() => Cancel();
        #endregion

        #region чек коррекции
        public int FNBeginCorrectionReceipt()
        {
            int rc = CanPrint(true);
            if (rc != Ok) return rc;
            docTags.Clear(); docTlv.Clear();
            Set("correction", true);
            SaveState();
            return R(Ok);
        }

        public int FNBuildCorrectionReceipt2()
        {
            int rc = CanPrint(true);
            if (rc != Ok) return rc;
            if (!B("correction")) return R(ErrNoReceipt);
            // Чек коррекции: Summ1 — итог, Summ2..Summ6 — оплата (наличными, безналичными,
            // предоплатой, постоплатой, встречным предоставлением), Summ7..Summ12 — суммы налогов
            // по ставкам таблицы 6 (строки 1..6).
            var all = Payments(12);
            decimal total = all[0];
            var pays = all.Skip(1).Take(5).ToArray();
            var taxes = all.Skip(6).Take(6).ToArray();
            if (pays.Sum() != total) return R(ErrPaySum);
            var body = new List<string>
            {
                $"ПРИЗНАК РАСЧЕТА: {(CalculationSign >= 1 && CalculationSign <= 4 ? CalculationSignNames[CalculationSign] : CalculationSign.ToString())}",
                $"ТИП КОРРЕКЦИИ: {(CorrectionType == 0 ? "САМОСТОЯТЕЛЬНО" : "ПО ПРЕДПИСАНИЮ")}",
                $"ИТОГ: ={Money(total)}",
            };
            for (int i = 0; i < pays.Length; i++)
                if (pays[i] != 0) body.Add($"{PaymentNames[i]}: ={Money(pays[i])}");
            for (int i = 0; i < taxes.Length; i++)
                if (taxes[i] != 0) body.Add($"СУММА {S($"t.6.{i + 1}.2")}: ={Money(taxes[i])}");
            if (TaxType != 0) body.Add($"СНО: {SnoName(TaxType)}");
            body.AddRange(TagLines());
            var tlv = new List<byte>(docTlv);
            Tlv(tlv, 1054, new[] { (byte)CalculationSign });
            Tlv(tlv, 1173, new[] { (byte)CorrectionType });
            Tlv(tlv, 1020, Vln(total));
            Set("correction", false);
            SaveState();
            FiscalDocument(31, "КАССОВЫЙ ЧЕК КОРРЕКЦИИ", body, tlv, total);
            docTags.Clear(); docTlv.Clear();
            return R(Ok);
        }
        #endregion

        #region архив ФН
        public int FNFindDocument() => R(LoadDocument(DocumentNumber) ? Ok : ErrNotFound);

        public int FNPrintDocument()
        {
            int rc = CanPrint(false);
            if (rc != Ok) return rc;
            if (!LoadDocument(DocumentNumber)) return R(ErrNotFound);
            Print("", "          ДОКУМЕНТ ИЗ АРХИВА ФН", Utf8.GetString(Convert.FromBase64String(FindDocument(DocumentNumber)[6])));
            return R(Ok);
        }

        public int FNRequestFiscalDocumentTLV()
        {
            if (!LoadDocument(DocumentNumber)) return R(ErrNotFound);
            DataLength = tlvRead.Length;
            return R(Ok);
        }

        public int FNReadFiscalDocumentTLV()
        {
            if (tlvRead == null) return R(ErrNotFound);
            // Hands over the whole stored TLV of the document that FNRequestFiscalDocumentTLV
            // found, in one call, and returns it again with success on every later call. The real
            // driver returns one TLV structure per call until the data runs out.
            TLVData = tlvRead;
            return R(Ok);
        }

        public int FNGetTagDescription()
        {
            if (!TagNames.TryGetValue(TagNumber, out var name)) return R(ErrParams);
            TagDescription = name;
            TagType = StringTags.Contains(TagNumber) ? 7 : DateTags.Contains(TagNumber) ? 6 : 0;
            // Значение реквизита — из последнего фискального документа, если он его содержит.
            var d = FindDocument(I("doc"));
            TagValueBin = new byte[0];
            if (d != null)
            {
                var b = FromHex(d[5]);
                for (int i = 0; i + 4 <= b.Length;)
                {
                    int tag = b[i] | b[i + 1] << 8, len = b[i + 2] | b[i + 3] << 8;
                    if (tag == TagNumber) { TagValueBin = b.Skip(i + 4).Take(len).ToArray(); break; }
                    i += 4 + len;
                }
            }
            TagValueLength = TagValueBin.Length;
            TagValueStr = TagType == 7 ? Cp866.GetString(TagValueBin) : "";
            return R(Ok);
        }
        #endregion

        #region коды маркировки
        // Проверка КМ в ФН: стенд проверяет структуру кода (GTIN с контрольной цифрой и серийный
        // номер); ОИСМ у стенда нет, поэтому статус товара у ОИСМ не проверяется.
        public int FNCheckItemBarcode()
        {
            Refresh();
            if (!ShiftOpened) return R(ErrShiftClosed);
            string code;
            try { code = Encoding.ASCII.GetString(FromHex(BarcodeHex)); }
            catch { return R(ErrParams); }
            if (code.Length == 0) return R(ErrParams);
            bool valid = code.Length >= 18 && code.StartsWith("01") && code.Substring(2, 14).All(char.IsDigit)
                && GtinCheckDigitOk(code.Substring(2, 14)) && code.Substring(16, 2) == "21";
            CheckItemLocalResult = valid ? 1 : 0;
            CheckItemLocalError = 0;
            MarkingType2 = code.Contains('\x1D') ? 2 : 1;
            KMServerErrorCode = 0;
            KMServerCheckingStatus = valid ? 3 : 1;
            checkedCodes.Add(code);
            return R(Ok);
        }

        static bool GtinCheckDigitOk(string gtin)
        {
            int sum = 0;
            for (int i = 0; i < 13; i++) sum += (gtin[i] - '0') * (i % 2 == 0 ? 3 : 1);
            return (10 - sum % 10) % 10 == gtin[13] - '0';
        }

        public int FNAcceptMarkingCode()
        {
            if (checkedCodes.Count == 0) return R(ErrParams);
            acceptedCodes.Add(checkedCodes[checkedCodes.Count - 1]);
            return R(Ok);
        }

        public int FNMarkingClearBuffer() { checkedCodes.Clear(); return R(Ok); }

        public int FNSendItemBarcode()
        {
            if (lines.Count == 0) return R(ErrNoReceipt);
            string code;
            try { code = Encoding.ASCII.GetString(FromHex(BarcodeHex)); }
            catch { return R(ErrParams); }
            lines[lines.Count - 1].Extra.Add("КМ: " + code.Replace("\x1D", "<GS>") + " [М]");
            if (!acceptedCodes.Contains(code)) acceptedCodes.Add(code);
            return R(Ok);
        }
        #endregion
    }
}
