/*
 * Drives the Shtrih fiscal printer class against DrvFRLib.DrvFR, which writes what it prints to
 * the file named by SHTRIH_JOURNAL and keeps device state in a companion .state file. Tests read
 * that file and also append to it. Receipts are built from the shared templates through Cfg,
 * Printer, FromTemplate, Command, Check and WebCheck. They then go through PrintReceipt, which
 * chooses the operation by code, or through named entry points such as PaymentSNO, Advance,
 * RefundSNO, CorrectionCheck and the Dbg_ methods. Most assertions match exact journal text, so
 * they depend on the printed layout, spacing included.
 */
using System;
using System.IO;
using System.Linq;
using FiscalPrinter;
using FiscalPrinter.Devices;
using Newtonsoft.Json;
using PMSDefinitions;
using Serilog;
using SyleRio.Controller;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shtrih on the DrvFRLib stand-in: each test gets its own journal (SHTRIH_JOURNAL) and so a fresh device.
    /// </summary>
    public class ShtrihTests : IDisposable
    {
        /// <summary>
        /// New for each test instance, so the journal and its .state file do not exist when a test
        /// starts.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "shtrih-" + Guid.NewGuid().ToString("N"));
        string JournalFile => Path.Combine(dir, "journal.txt");
        /// <summary>
        /// Returns an empty string until something is printed, so DoesNotContain checks work before
        /// the first print.
        /// </summary>
        string Journal => File.Exists(JournalFile) ? File.ReadAllText(JournalFile) : "";

        // Marking code as the PMS sends it: GTIN (valid check digit), 13-character serial, crypto tail; no GS.
        const string MarkingCode = "0104607000000007215Abc12345678993ABCD";

        public ShtrihTests()
        {
            Directory.CreateDirectory(dir);
            // The variable is process-wide and is set before any Printer call, so the device used
            // next writes into this test's directory.
            Environment.SetEnvironmentVariable("SHTRIH_JOURNAL", JournalFile);
        }

        public void Dispose()
        {
            // The variable is cleared rather than restored, and the delete is best-effort, so a
            // failed delete does not fail the test.
            Environment.SetEnvironmentVariable("SHTRIH_JOURNAL", null);
            try { Directory.Delete(dir, true); } catch { }
        }

        static ShtrihConfiguration Cfg(string ffd = "1.05", string source = "GaltedorSybase")
        {
            // Loads ShtrihCfg and overrides three fields: Freeze 0, the FFD version string and
            // CmdSource. The web adapter tests set CmdSource to "JalrevexWebClient".
            var cfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(Templates.ShtrihCfg);
            cfg.Freeze = 0;
            cfg.FFD = ffd;
            cfg.CmdSource = source;
            return cfg;
        }

        static Shtrih Printer(ShtrihConfiguration cfg)
        {
            ILogger log = new LoggerConfiguration().CreateLogger();
            return new Shtrih(ref log, ref cfg);
        }

        static Receipt FromTemplate(string template) => JsonConvert.DeserializeObject<Receipt>(template);

        // A command with no items (the report template with another operation code).
        static Receipt Command(int operationCode, decimal sum = 0)
        {
            // XReports has no items, so changing OperationCode turns it into any item-less
            // command. TotalSum carries the amount for cash in and cash out.
            var r = FromTemplate(Templates.XReports);
            r.OperationCode = operationCode;
            r.TotalSum = sum;
            return r;
        }

        // EasyCheck as the database sends it (Source "Edelweiss"), with the item's operation code.
        static Receipt Check(int itemOperation, string name = "Проживание")
        {
            var r = FromTemplate(Templates.EasyCheck);
            r.Items[0].OperationCode = itemOperation;
            r.Items[0].Item = name;
            return r;
        }

        // EasyCheck as the web API sends it (Source "Jalrevex"): tag 1214 in the item, payment object by name.
        static Receipt WebCheck(int itemOperation)
        {
            // Starts from Check and adds the fields the web path reads: Source, the receipt's
            // PaymentMethod and TypeClosePayment, a buyer address, and the item's PaymentMethod 4
            // with PaymentObject "service". PaymentObjectId 0 leaves the name as the only source
            // of the payment object, which prints as ППР: 4.
            var r = Check(itemOperation);
            r.Source = "Jalrevex";
            r.PaymentMethod = "fullPayment";
            r.TypeClosePayment = 2;
            r.ConsumerAddress = "guest@mail.example";
            r.Items[0].PaymentMethod = 4;
            r.Items[0].PaymentObject = "service";
            r.Items[0].PaymentObjectId = 0;
            return r;
        }

        /// <summary>
        /// Asserts success and uses JobResult as the failure message, so a failed print shows the
        /// printer's own reason.
        /// </summary>
        static void Run(IFiscalPrinter printer, Receipt r) => Assert.True(printer.PrintReceipt(ref r), r.JobResult);

        [Fact]
        public void PrintReceiptRunsTheSyleRioTemplates()
        {
            // The three templates run unchanged, in order, on one printer: sale, X report, then Z
            // report.
            var printer = Printer(Cfg());

            var sale = FromTemplate(Templates.EasyCheck);
            Assert.True(printer.PrintReceipt(ref sale), sale.JobResult);
            Assert.True(sale.FiscalDocNumber > 0);
            Assert.Contains("ИТОГ: =75.00", Journal);
            // The FiscalDocNumber written back into the receipt must match the number in the
            // journal. The trailing space stops document 1 from matching 12.
            Assert.Contains("ФД: " + sale.FiscalDocNumber + " ", Journal);

            var x = FromTemplate(Templates.XReports);
            Assert.True(printer.PrintReceipt(ref x), x.JobResult);
            Assert.Contains("X-ОТЧЕТ", Journal);

            var z = FromTemplate(Templates.ZReports);
            Assert.True(printer.PrintReceipt(ref z), z.JobResult);
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", Journal);
        }

        // ---- one test per operation kind ----

        [Fact]
        public void ShiftOpenAndClose()
        {
            var printer = Printer(Cfg());
            // Code 0 prints the shift-opening report and code 1 the closing one, and the cashier
            // line must show on the opening report.
            Run(printer, Command(0));
            Assert.Contains("ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", Journal);
            Assert.Contains("КАССИР: Сист.Администратор", Journal);
            Run(printer, Command(1));
            // The leading newline and spaces pin the closing title at its own position in the
            // line.
            Assert.Contains("\n          ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", Journal);
        }

        [Fact]
        public void Ffd11SaleIsRefusedNotShownAsPrinted()
        {
            var r = Check(0);
            // FFD 1.1 is refused: PrintReceipt returns false with a fixed JobResult instead of
            // reporting success.
            Assert.False(Printer(Cfg("1.1")).PrintReceipt(ref r));
            Assert.Equal("ФФД 1.1 в разработке!", r.JobResult);
        }

        [Fact]
        public void StateQueryOpensAClosedShift()
        {
            var printer = Printer(Cfg());
            // Code 11 on a new device, whose shift is closed, prints a shift-opening report as a
            // side effect.
            var q = Command(11);
            Assert.True(printer.PrintReceipt(ref q), q.JobResult);
            Assert.Contains("ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", Journal);
        }

        [Fact]
        public void CashInAndOut()
        {
            var printer = Printer(Cfg());
            Run(printer, Command(0));
            // 500 paid in and then 200 paid out leave 300 in the drawer, and the journal's balance
            // line must show 300.00.
            Run(printer, Command(7, 500m));
            Run(printer, Command(8, 200m));
            // Expected text is written with \r\n and converted to Environment.NewLine, the
            // separator the journal puts between lines.
            Assert.Contains("ВНЕСЕНИЕ\r\nСУММА: =500.00".Replace("\r\n", Environment.NewLine), Journal);
            Assert.Contains("ВЫПЛАТА\r\nСУММА: =200.00\r\nНАЛИЧНОСТЬ В КАССЕ: =300.00".Replace("\r\n", Environment.NewLine), Journal);
        }

        [Theory]
        [InlineData(6, "[денежный ящик 0 открыт]")]
        [InlineData(5, null)]
        [InlineData(12, "ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ")]
        [InlineData(17, null)]
        public void ServiceCommands(int code, string printed)
        {
            var printer = Printer(Cfg());
            Run(printer, Command(0));
            // Codes 5 and 17 only have to succeed after the shift opens, while codes 6 and 12 must
            // also print the given text.
            Run(printer, Command(code));
            if (printed != null) Assert.Contains(printed, Journal);
        }

        [Fact]
        public void OfdStatusTellsUnsentDocuments()
        {
            var printer = Printer(Cfg());
            Run(printer, Command(0));
            // Code 13 reports through JobResult, not the journal. After only the shift-opening
            // report, the count of documents without an acknowledgement must be 1.
            var q = Command(13);
            Assert.True(printer.PrintReceipt(ref q), q.JobResult);
            Assert.Contains("Кол-во ФД на которые нет квитанции: 1", q.JobResult);
        }

        [Fact]
        public void AuthSlipAndNonFiscalDocument()
        {
            var printer = Printer(Cfg());
            var slip = Command(10);
            slip.ConsumerAddress = "ОПЛАТА КАРТОЙ\nСУММА 75.00\nОДОБРЕНО\u0001ОТМЕНА\nСУММА 10.00\nОДОБРЕНО";
            Run(printer, slip);
            Assert.Contains("ОПЛАТА КАРТОЙ\nСУММА 75.00\nОДОБРЕНО".Replace("\n", Environment.NewLine), Journal);
            Assert.Contains("ОТМЕНА", Journal);

            var doc = Command(21);
            // Code 21 takes its printed lines from the items array in the JSON held in
            // FrNativeCommand.
            doc.FrNativeCommand = "{\"items\":[{\"text\":\"Счёт № 15\"},{\"text\":\"Итого 100\"}]}";
            Run(printer, doc);
            Assert.Contains("Счёт № 15", Journal);
        }

        [Fact]
        public void AdminCancelCancelsAnOpenReceipt()
        {
            var printer = Printer(Cfg());
            Run(printer, Command(0));
            // DrvFR reads the same SHTRIH_JOURNAL state as the printer's own driver, so a check
            // opened here is still open when the printer runs the next command.
            DrvFRLib.DrvFR device = new DrvFRLib.DrvFR();   // a receipt left open on the device
            device.CheckType = 0;
            // 0 is the driver's success result for OpenCheck.
            Assert.Equal(0, device.OpenCheck());
            // Code 18 must cancel the check that was left open.
            Run(printer, Command(18));
            Assert.Contains("ЧЕК АННУЛИРОВАН", Journal);
        }

        [Theory]
        [InlineData("1.05")]
        [InlineData("1.2")]
        public void FiscalDocumentsByItemOperation(string ffd)
        {
            var printer = Printer(Cfg(ffd));
            // Item operation codes 0, 1, 2, 4, 5 and then 3 print on one printer, and each
            // receipt's document number and fiscal sign must appear together on one journal line.
            foreach (var op in new[] { 0, 1, 2, 4, 5, 3 })
            {
                var r = Check(op);
                Assert.True(printer.PrintReceipt(ref r), $"{op}: {r.JobResult}");
                Assert.Contains($"ФД: {r.FiscalDocNumber}  ФП: {r.DocumentFiscalSign} ", Journal);
            }
            // Item code 3 gives the refund heading, and the heading words are separated by five
            // spaces in the layout.
            Assert.Contains("КАССОВЫЙ ЧЕК     ВОЗВРАТ ПРИХОДА", Journal);
            Assert.Contains("ППР: 10  СПР: 3", Journal);    // advance: payment object 10, full prepayment
        }

        [Theory]
        [InlineData("1.05")]
        [InlineData("1.2")]
        public void WebReceiptsThroughAdapterMethods(string ffd)
        {
            // WebCheck receipts with CmdSource "JalrevexWebClient" are printed through the adapter
            // methods instead of PrintReceipt, and they must pass for both FFD versions.
            var printer = Printer(Cfg(ffd, "JalrevexWebClient"));
            var sale = WebCheck(0);
            Assert.True(printer.PaymentSNO(ref sale), sale.JobResult);
            Assert.Contains("ТЕЛ./ЭЛ.ПОЧТА ПОКУПАТЕЛЯ: guest@mail.example", Journal);
            Assert.Contains($"ФД: {sale.FiscalDocNumber} ", Journal);

            var advance = WebCheck(1);
            // For the Advance call, the receipt-level PaymentMethod is changed from "fullPayment"
            // to "advance".
            advance.PaymentMethod = "advance";
            Assert.True(printer.Advance(ref advance), advance.JobResult);

            var refund = WebCheck(3);
            Assert.True(printer.RefundSNO(ref refund), refund.JobResult);
            Assert.Contains("ВОЗВРАТ ПРИХОДА", Journal);
            Assert.Contains("ППР: 4  СПР: 4", Journal);     // "service" by name, 1214 from the item
        }

        [Fact]
        public void MarkedItemIsSoldWithItsCode()
        {
            var printer = Printer(Cfg("1.2"));
            Run(printer, Command(0));
            var check = Check(0, "Вода");
            check.Items[0].MarkingCodeType = (int)MarkingCodeType.Water;
            check.Items[0].MarkingCode = MarkingCode;
            // Pre-validation runs on its own and returns ResultCode 3 in the receipt.
            Assert.True(printer.MarkingCodePreValidate(ref check), check.JobResult);
            Assert.Equal(3, check.ResultCode);               // local check passed, no marking operator here

            check = Check(0, "Вода");
            check.Items[0].MarkingCodeType = (int)MarkingCodeType.Water;
            check.Items[0].MarkingCode = MarkingCode;
            Run(printer, check);
            // The printed code has <GS> shown before the 93 tail, so the printer inserts the
            // separator that the input string lacks.
            Assert.Contains("КМ: 0104607000000007215Abc123456789<GS>93ABCD [М]", Journal);

            var refund = Check(3, "Вода");
            refund.Items[0].MarkingCodeType = (int)MarkingCodeType.Water;
            refund.Items[0].MarkingCode = MarkingCode;
            Run(printer, refund);
            Assert.Equal(3, refund.Items[0].MarkingCodeCheckingStatus);
            // Counts marked lines by splitting. One line from the sale and one from the refund
            // give three pieces, so Length - 1 is 2.
            Assert.Equal(2, Journal.Split(new[] { "<GS>93ABCD [М]" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void WebKassaRefundPrintsTheBasisOfTheSale()
        {
            var cfg = Cfg("1.2");
            // With UseWebKassa on, the sale writes a basis string into Payload, and the refund
            // later sends it back.
            cfg.UseWebKassa = true;
            var printer = Printer(cfg);
            var sale = Check(0);
            Run(printer, sale);
            var basis = Assert.IsType<string>(sale.Payload);     // read back from table 2
            // Only the start and end of the basis are fixed, because the DATETIME value in between
            // changes from run to run.
            Assert.StartsWith($"NUM:[{sale.DocumentFiscalSign}];RNM:[0000000001012345];DATETIME:[", basis);
            Assert.EndsWith(";TOTAL:[75.00];ISOFF:[нет]", basis);

            var refund = Check(3);
            refund.Payload = basis;
            Run(printer, refund);
            Assert.Contains("ВОЗВРАТ ПРИХОДА", Journal);
            // On the refund each basis field prints on its own line, just before the total.
            Assert.Contains("TOTAL:[75.00]\nISOFF:[нет]\nИТОГ: =75.00".Replace("\n", Environment.NewLine), Journal);
        }

        [Fact]
        public void DeviceInfoAndReadiness()
        {
            var printer = Printer(Cfg());
            var q = Command(2);
            q.JalrevexMethod = "deviceinfo";                 // the web's device query leaves a closed shift closed
            var info = new KKMInfo();
            // A closed shift makes the device report not ready, with the status text "Закрытая
            // смена", and no shift-opening report may be printed.
            Assert.True(printer.GetDeviceInfo(ref q, ref info));
            Assert.False(info.isready);
            Assert.Equal("Закрытая смена", info.status);
            Assert.DoesNotContain("ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", Journal);

            // Without JalrevexMethod the same code 2 query succeeds, returns the serial number and
            // reports ready, and IsReady then copies the serial number into the receipt.
            q = Command(2);
            info = new KKMInfo();
            Assert.True(printer.GetDeviceInfo(ref q, ref info), q.JobResult);
            Assert.Equal("0000000000012345", info.serialnum);
            Assert.True(info.isready);
            Assert.True(printer.IsReady(ref q));
            Assert.Equal("0000000000012345", q.SerialNumber);

            // Appending paper=0 to the .state file changes the device state mid-test, so IsReady
            // then fails with the driver's paper message in JobResult.
            File.AppendAllText(JournalFile + ".state", "paper=0\n");   // the paper runs out
            q = Command(4);
            Assert.False(printer.IsReady(ref q));
            Assert.Contains("Чековой ленты нет под оптическим датчиком.", q.JobResult);
        }

        [Fact]
        public void FnDocumentAndLastReceiptCopy()
        {
            var printer = Printer(Cfg());
            var sale = Check(0);
            Run(printer, sale);

            var q = Command(22);
            // FiscalDocNumber chooses which archived document to print, and the fiscal sign
            // returned for it must equal the sale's.
            q.FiscalDocNumber = sale.FiscalDocNumber;
            Assert.True(printer.PrintFnDocument(ref q), q.JobResult);
            Assert.Equal(sale.DocumentFiscalSign, q.DocumentFiscalSign);
            Assert.Contains("ДОКУМЕНТ ИЗ АРХИВА ФН", Journal);

            q = Command(22);
            // PrintLastReceiptCopy is given no document number and prints a copy of the latest
            // receipt.
            Assert.True(printer.PrintLastReceiptCopy(ref q), q.JobResult);
            Assert.Contains("КОПИЯ", Journal);
        }

        // ---- rules the receipts rest on ----

        [Fact]
        public void PaymentAndRefundSplitPerTaxSystem()
        {
            var printer = Printer(Cfg());
            var sale = Check(0);
            // Clones the item through a JSON round trip, so the second item is a separate object.
            var second = JsonConvert.DeserializeObject<ReceiptData>(JsonConvert.SerializeObject(sale.Items[0]));
            second.Item = "Ресторан";
            second.Price = 25m;
            second.TotalSum = 25m;
            // TaxSystemNum 0 puts this item in a different tax system from the first, so the sale
            // prints as two receipts, 75.00 and 25.00, each with its own СНО line.
            second.TotalSumBySno = 0;
            second.TaxSystemNum = 0;
            sale.Items = new[] { sale.Items[0], second };
            sale.TotalSum = 100m;
            Run(printer, sale);
            Assert.Contains("ИТОГ: =75.00\r\nНАЛИЧНЫМИ: =75.00".Replace("\r\n", Environment.NewLine), Journal);
            Assert.Contains("ИТОГ: =25.00\r\nНАЛИЧНЫМИ: =25.00".Replace("\r\n", Environment.NewLine), Journal);
            Assert.Contains("СНО: УСН ДОХОД", Journal);
            Assert.Contains("СНО: ОСН", Journal);

            var refund = Check(3);
            refund.Items = new[] { refund.Items[0], second };
            // The second item object is shared with the sale already printed, so changing its code
            // to 3 here only affects the refund.
            refund.Items[1].OperationCode = 3;
            refund.TotalSum = 100m;
            Assert.True(printer.PrintReceipt(ref refund), refund.JobResult);
            // Two refund headings show that the refund was split the same way as the sale.
            Assert.Equal(2, Journal.Split(new[] { "ВОЗВРАТ ПРИХОДА" }, StringSplitOptions.None).Length - 1);
            Assert.Contains($"ФД: {refund.FiscalDocNumber} ", Journal);   // the last part's document comes back
        }

        [Fact]
        public void BuyerDataGoesIntoTag1256()
        {
            var printer = Printer(Cfg("1.2"));
            var sale = Check(0);
            sale.PayerName = "ООО Ромашка";
            sale.PayerINN = "7700000000";
            Run(printer, sale);
            // Under FFD 1.2 the payer name and INN are joined into one buyer-details line.
            Assert.Contains("СВЕДЕНИЯ О ПОКУПАТЕЛЕ: ПОКУПАТЕЛЬ: ООО Ромашка, ИНН ПОКУПАТЕЛЯ: 7700000000", Journal);
        }

        [Fact]
        public void PaymentTypeFollowsAccountType()
        {
            var printer = Printer(Cfg());
            Assert.Equal(1, printer.GetPaymentType(5));
            Assert.Equal(2, printer.GetPaymentType(6));      // PaymentTypeBank
            Assert.Equal(1, printer.GetPaymentType(3));      // PaymentTypeCreditCard
            Assert.Equal(1, printer.GetPaymentType(101));    // manual card -> FrPaymentTypeCreditCard
            Assert.Equal(99, printer.GetPaymentType(7));

            var card = Check(0);
            // AccountType 6 maps to payment type 2, which prints as a non-cash payment.
            card.Items[0].AccountType = 6;
            Run(printer, card);
            Assert.Contains("БЕЗНАЛИЧНЫМИ: =75.00", Journal);
        }

        [Theory]
        [InlineData(20, "НДС 20%", "12.50")]
        [InlineData(10, "НДС 10%", "6.82")]
        public void VatRateMapsToTaxPosition(int rate, string taxName, string vat)
        {
            var printer = Printer(Cfg());
            var sale = Check(0);
            sale.Items[0].NDSPrint = rate;
            Run(printer, sale);
            Assert.Contains($"75.00  {taxName}", Journal);
            Assert.Contains($"СУММА {taxName}: ={vat}", Journal);
        }

        [Fact]
        public void CorrectionFromTheWeb()
        {
            var printer = Printer(Cfg("1.05", "JalrevexWebClient"));
            Run(printer, Command(0));
            var c = FromTemplate(Templates.Correction);
            // The base date is set on the receipt here, and the journal prints it in
            // day.month.year form.
            c.dtCorrectionBaseDate = new DateTime(2018, 9, 27);
            // CorrectionCheck is the web entry point. The description and base number are not set
            // here, so they come from the Correction template.
            Assert.True(printer.CorrectionCheck(ref c), c.JobResult);
            Assert.Contains("КАССОВЫЙ ЧЕК КОРРЕКЦИИ", Journal);
            Assert.Contains("ПРИЗНАК РАСЧЕТА: ПРИХОД", Journal);
            Assert.Contains("ТИП КОРРЕКЦИИ: САМОСТОЯТЕЛЬНО", Journal);
            Assert.Contains("ИТОГ: =500.00\r\nНАЛИЧНЫМИ: =500.00\r\nСУММА НДС 20%: =90.00".Replace("\r\n", Environment.NewLine), Journal);
            Assert.Contains("НОМЕР ДОК. ОСНОВАНИЯ: 455", Journal);
            Assert.Contains("ДАТА ДОК. ОСНОВАНИЯ: 27.09.2018", Journal);
            Assert.Contains("ОПИСАНИЕ КОРРЕКЦИИ: shuba", Journal);
        }

        [Fact]
        public void CorrectionFromTheDatabase()
        {
            var printer = Printer(Cfg());
            Run(printer, Command(0));
            var c = Check(0, "Ошибка кассира");
            c.OperationCode = 16;
            // The same key:value details as the database row in GaltedorSybaseTests, here
            // separated by spaces and in a different order. buyCorrection gives РАСХОД and
            // instruction gives ПО ПРЕДПИСАНИЮ.
            c.Items[0].ListCheckNum = "t:buyCorrection ct:instruction cbn:77 cbd:2018-09-27";
            // AccountType 3 makes the correction print as a non-cash payment.
            c.Items[0].AccountType = 3;
            c.Items[0].NDSPrintPos = 10;
            // For these corrections NDSPrintPos holds the rate and NDSPrint the VAT amount, so 10
            // and 6.82 print as the 10% VAT sum of 6.82.
            c.Items[0].NDSPrint = 6.82m;
            Run(printer, c);
            Assert.Contains("ПРИЗНАК РАСЧЕТА: РАСХОД", Journal);
            Assert.Contains("ТИП КОРРЕКЦИИ: ПО ПРЕДПИСАНИЮ", Journal);
            Assert.Contains("БЕЗНАЛИЧНЫМИ: =75.00\r\nСУММА НДС 10%: =6.82".Replace("\r\n", Environment.NewLine), Journal);
            Assert.Contains("НОМЕР ДОК. ОСНОВАНИЯ: 77", Journal);
        }

        // ---- a receipt that fails once its check is open cancels the check ----

        bool CheckOpen => File.ReadAllLines(JournalFile + ".state").Contains("receipt=1");

        // The web adapter's sale, advance and refund, or the final-settlement and full-prepayment receipts; by card.
        static bool Job(Shtrih p, string job, Receipt r)
        {
            // Every job is paid with TypeClosePayment 2, and the item's operation code is set to
            // match the job before the call.
            r.TypeClosePayment = 2;
            r.Items[0].OperationCode = job == "refund" ? 3 : job == "advance" ? 1 : 0;
            // "final" and "prepay" go to the Dbg_ entry points. Any other job name falls through
            // to PaymentSNO, so "sale" needs no branch of its own.
            return job == "final" ? p.Dbg_FinalSettlement(ref r) : job == "prepay" ? p.Dbg_FullPrepayment(ref r) : job == "advance" ? p.Advance(ref r) : job == "refund" ? p.RefundSNO(ref r) : p.PaymentSNO(ref r);
        }

        [Theory]
        [InlineData("1.0", "advance", "price0")]      // a zero item price
        [InlineData("1.05", "advance", "price0")]
        [InlineData("1.2", "advance", "price0")]
        [InlineData("1.05", "advance", "Na")]         // a password that is not a number
        [InlineData("1.05", "sale", "Na")]
        [InlineData("1.05", "sale", "Nu")]
        [InlineData("1.05", "refund", "Na")]
        [InlineData("1.05", "refund", "Nu")]
        [InlineData("1.05", "final", "Na")]
        [InlineData("1.05", "prepay", "Nu")]
        [InlineData("1.2", "advance", "Nu")]
        [InlineData("1.2", "sale", "Na")]
        [InlineData("1.2", "sale", "Nu")]
        [InlineData("1.2", "sale", "code")]           // a marking code of a bad format
        [InlineData("1.2", "sale", "codehex")]        // the register rejects the marking code
        [InlineData("1.2", "refund", "codehex")]
        [InlineData("1.05", "sale", "FNOperation")]   // the register rejects the item
        [InlineData("1.05", "refund", "FNOperation")]
        [InlineData("1.05", "final", "FNOperation")]
        [InlineData("1.05", "prepay", "FNOperation")]
        [InlineData("1.2", "advance", "FNOperation")]
        [InlineData("1.2", "sale", "FNOperation")]
        [InlineData("1.2", "refund", "FNOperation")]
        [InlineData("1.0", "advance", "Sale!")]       // the driver throws
        [InlineData("1.0", "sale", "Sale!")]
        [InlineData("1.0", "refund", "ReturnSale!")]
        [InlineData("1.05", "advance", "FNOperation!")]
        [InlineData("1.05", "sale", "FNOperation!")]
        [InlineData("1.05", "refund", "FNOperation!")]
        [InlineData("1.05", "final", "FNOperation!")]
        [InlineData("1.05", "prepay", "FNOperation!")]
        [InlineData("1.2", "advance", "FNOperation!")]
        [InlineData("1.2", "sale", "FNOperation!")]
        [InlineData("1.2", "refund", "FNOperation!")]
        public void AFailedReceiptLeavesNoOpenCheck(string ffd, string job, string fault)
        {
            // Each row injects one fault before the job runs: a zero price, Na set, an empty Nu, a
            // marking code that is too short or one the register refuses, or a fail= line that the
            // device reads from .state. The job must return false, and the .state file must not
            // show receipt=1 afterwards.
            var printer = Printer(Cfg(ffd));
            var r = Check(0);
            r.IsEReceipt = true;
            r.ConsumerAddress = "guest@mail.example";
            if (fault == "price0") r.Items[0].Price = 0;
            else if (fault == "Na") r.Na = "admin";
            else if (fault == "Nu") r.Nu = "";
            else if (fault.StartsWith("code")) r.Items[0].MarkingCodeType = (int)MarkingCodeType.Water;
            else File.AppendAllText(JournalFile + ".state", "fail=" + fault + "\n");
            // Both "code" and "codehex" have already set the marking type through the
            // StartsWith("code") branch above, and this line adds the short code for the first of
            // them.
            if (fault == "code") r.Items[0].MarkingCode = "0104607000000007";
            if (fault == "codehex") r.Items[0].MarkingCodeHex = "КМ";
            Assert.False(Job(printer, job, r));
            // If a check was left open, JobResult is shown so the failing step can be seen.
            Assert.False(CheckOpen, r.JobResult);
        }

        [Theory]
        [InlineData("1.0", "advance", "КАССОВЫЙ ЧЕК     ПРИХОД")]
        [InlineData("1.0", "sale", "КАССОВЫЙ ЧЕК     ПРИХОД")]
        [InlineData("1.0", "refund", "ВОЗВРАТ ПРИХОДА")]
        [InlineData("1.05", "advance", "ППР: 10  СПР: 3")]
        [InlineData("1.05", "sale", "ППР: 13  СПР: 4")]
        [InlineData("1.05", "refund", "ППР: 13  СПР: 4")]
        [InlineData("1.05", "final", "ППР: 13  СПР: 4")]
        [InlineData("1.05", "prepay", "ППР: 10  СПР: 1")]
        [InlineData("1.2", "advance", "ППР: 10  СПР: 3")]
        [InlineData("1.2", "refund", "ППР: 13  СПР: 4")]
        public void AReceiptWithNoBuyerAddressPrints(string ffd, string job, string printed)
        {
            var printer = Printer(Cfg(ffd));
            var r = Check(0);
            // With no buyer address and PaymentObject "another" with id 0, every job must still
            // print. The expected text pins the ППР and СПР pair for each FFD and job; for
            // example, 1.05 prepay gives 10 and 1.
            r.ConsumerAddress = null;
            r.Items[0].PaymentObject = "another";
            r.Items[0].PaymentObjectId = 0;
            Assert.True(Job(printer, job, r), r.JobResult);
            Assert.Contains(printed, Journal);
        }

        [Fact]
        public void RefundItemAfterAPartialPaymentIsAFullSettlement()
        {
            var printer = Printer(Cfg("1.2"));
            var refund = Check(3);
            refund.Items[0].TotalSumBySno = 150m;
            refund.Items[0].AccountType = 6;
            var second = JsonConvert.DeserializeObject<ReceiptData>(JsonConvert.SerializeObject(refund.Items[0]));
            // The clone is taken before this line, so only the first item gets PaymentMethod 5.
            // Both items keep TotalSumBySno 150 and AccountType 6.
            refund.Items[0].PaymentMethod = 5;
            refund.Items = new[] { refund.Items[0], second };
            refund.TotalSum = 150m;
            Run(printer, refund);
            // The refund must print the ППР 4 СПР 4 pair, the same pair the web refund prints.
            Assert.Contains("ППР: 4  СПР: 4", Journal);
        }

        [Fact]
        public void CorrectionAt20PercentCarriesItsVat()
        {
            var printer = Printer(Cfg());
            Run(printer, Command(0));
            var c = Check(0, "Ошибка кассира");
            c.OperationCode = 16;
            c.Items[0].ListCheckNum = "t:sellCorrection ct:self cbn:78 cbd:2018-09-27";
            // NDSPrintPos 20 with NDSPrint 12.50 gives a 20% VAT line, and 75 × 20 / 120 = 12.50.
            c.Items[0].NDSPrintPos = 20;
            c.Items[0].NDSPrint = 12.50m;
            Run(printer, c);
            Assert.Contains("НАЛИЧНЫМИ: =75.00\r\nСУММА НДС 20%: =12.50".Replace("\r\n", Environment.NewLine), Journal);

            // A new printer with the web source. Changing the template's tax type from vat18 to
            // vat20 keeps its 90.00 sum but prints it under 20%.
            printer = Printer(Cfg("1.05", "JalrevexWebClient"));
            var w = FromTemplate(Templates.Correction);
            w.Items[0].Taxes.type = "vat20";
            Run(printer, w);
            Assert.Contains("НАЛИЧНЫМИ: =500.00\r\nСУММА НДС 20%: =90.00".Replace("\r\n", Environment.NewLine), Journal);
        }
    }
}
