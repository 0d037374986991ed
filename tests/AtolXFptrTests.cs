using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FiscalPrinter.Devices;
using Newtonsoft.Json;
using PMSDefinitions;
using Serilog;
using SyleRio.Controller;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AtolXFptr (ATOL 10, Atol10XConfiguration) on the ATOL 10 stand-in. Each test has its own
    /// journal, so each starts with a fresh device (shift closed, no documents).
    /// </summary>
    public class AtolXFptrTests : IDisposable
    {
        /// <summary>
        /// Galtedor and Jalrevex are the two CmdSource values the printer config is given; receipts
        /// themselves carry Source "Jalrevex" (see Web), not the config's value.
        /// </summary>
        const string Galtedor = "GaltedorSybase", Jalrevex = "JalrevexWebClient";
        /// <summary>
        /// Used as given or, in the hex and separator tests, with a group separator put in after
        /// its first 31 characters.
        /// </summary>
        const string MarkCode = "010465998522302521jKM33GA=6*lWF93dGVz";
        /// <summary>
        /// A fresh file name per test instance, so no test sees documents or shift state left by
        /// another.
        /// </summary>
        readonly string journal = Path.Combine(Path.GetTempPath(), "atol10-" + Guid.NewGuid().ToString("N") + ".txt");

        public AtolXFptrTests()
        {
            // Set before any printer is made. The variable is process-wide, so this depends on the
            // tests of this class running one at a time, as xUnit runs the tests of one class.
            Environment.SetEnvironmentVariable("ATOL10_JOURNAL", journal);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ATOL10_JOURNAL", null);
            // File.Delete does nothing when the file was never written.
            File.Delete(journal);
        }

        /// <summary>
        /// The journal text, or empty before the first document. Document, below, splits it on the
        /// separator line and takes the last block holding "ФД: &lt;fd&gt;  " that does not start
        /// with "КОПИЯ"; the two trailing spaces keep fd 3 from matching a block with ФД: 30.
        /// </summary>
        string Journal => File.Exists(journal) ? File.ReadAllText(journal) : "";

        /// <summary>The journal's document with fiscal number fd (the original, not a copy).</summary>
        string Document(int fd) => Journal.Split(new[] { "==========================================" }, StringSplitOptions.None)
            .Last(b => b.Contains("ФД: " + fd + "  ") && !b.TrimStart().StartsWith("КОПИЯ"));

        /// <summary>
        /// Every test goes through here, so the config always starts from the same template; tune
        /// runs last and can override any of the fixed settings.
        /// </summary>
        static AtolXFptr Printer(string ffd = "1.05", string source = Galtedor, Action<Atol10XConfiguration> tune = null)
        {
            var cfg = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
            cfg.FFD = ffd;
            cfg.CmdSource = source;
            cfg.Freeze = 0;
            // The Templates test expects "1. Аванс" in the sale, which rests on this title.
            cfg.SubAdvanceTitle = "Аванс";
            tune?.Invoke(cfg);
            // A logger with no sinks: the printer's log output is dropped.
            ILogger log = new LoggerConfiguration().CreateLogger();
            return new AtolXFptr(ref log, ref cfg);
        }

        /// <summary>
        /// All receipts come from JSON templates, so each call gets a new object the test can
        /// change freely.
        /// </summary>
        static Receipt R(string json) => JsonConvert.DeserializeObject<Receipt>(json);

        static Receipt Cmd(int operationCode)
        {
            // The X report template serves only as a base; the operation code alone chooses what
            // PrintReceipt does.
            var r = R(Templates.XReports);
            r.OperationCode = operationCode;
            return r;
        }

        /// <summary>A fiscal document from the database (EasyCheck: 75.00, SNO 1, cash), typed as a sale for the proxies.</summary>
        static Receipt Gal(int itemOperation, int accountType = 5)
        {
            // The caller's item operation and account type replace the template's; the sum
            // (75.00), SNO and payment come from the template.
            var r = R(Templates.EasyCheck);
            r.Items[0].OperationCode = itemOperation;
            r.Items[0].AccountType = accountType;
            r.Items[0].Item = "Проживание";
            r.OperationType = "sell";
            return r;
        }

        /// <summary>A fiscal document as the web API hands it over: Source "Jalrevex", rate as NDSPrint, tag 1214 per item.</summary>
        static Receipt Web(int itemOperation, int paymentMethod = 4, int typeClosePayment = 1)
        {
            // Builds on Gal, so the 75.00 item stays, with the web-only fields set on top.
            var r = Gal(itemOperation);
            r.Source = "Jalrevex";
            r.TypeClosePayment = typeClosePayment;
            r.Items[0].PaymentMethod = paymentMethod;
            r.Items[0].PaymentObject = "service";
            return r;
        }

        /// <summary>
        /// Takes the first item of a Gal(0) receipt and overwrites price, total and SNO, so several
        /// items can share one receipt with different tax systems.
        /// </summary>
        static ReceiptData Item(string name, decimal price, int sno)
        {
            var d = Gal(0).Items[0];
            d.Item = name;
            d.Price = d.TotalSum = price;
            d.TotalSumBySno = 0;
            d.TaxSystemNum = sno;
            d.PaymentObject = "service";
            return d;
        }

        // ---------------- issue 3: the SyleRio templates ----------------

        [Theory]
        [InlineData("1.05")]
        [InlineData("1.2")]
        public void Templates_SaleXAndZ_PrintOnTheStandIn(string ffd)
        {
            // No shift is opened first, yet the sale must succeed; the X and Z reports then run in
            // the shift the sale left open.
            var p = Printer(ffd);
            var sale = R(Templates.EasyCheck);
            Assert.True(p.PrintReceipt(ref sale), sale.JobResult);
            Assert.True(sale.FiscalDocNumber > 0);
            var doc = Document(sale.FiscalDocNumber);
            Assert.Contains("1. Аванс", doc);
            Assert.Contains("75.00 x 1 = 75.00", doc);
            Assert.Contains("ИТОГ: 75.00", doc);
            Assert.Contains("ФП: " + sale.DocumentFiscalSign, doc);

            var x = R(Templates.XReports);
            Assert.True(p.PrintReceipt(ref x), x.JobResult);
            var z = R(Templates.ZReports);
            Assert.True(p.PrintReceipt(ref z), z.JobResult);
            Assert.Contains("X-ОТЧЕТ", Journal);
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", Journal);
            // The Z report counts the one sale: one sale for 75.00.
            Assert.Contains("ПРИХОД: 1 на сумму 75.00", Journal);
        }

        // ---------------- issue 4: each operation kind ----------------

        [Fact]
        public void ShiftOpenAndClose()
        {
            // Operation 0 opens the shift and 1 closes it; a second open and a second close must
            // each fail with their own message.
            var p = Printer();
            var open = Cmd(0);
            Assert.True(p.PrintReceipt(ref open), open.JobResult);
            var again = Cmd(0);
            Assert.False(p.PrintReceipt(ref again));
            Assert.Contains("Смена уже открыта", again.JobResult);
            var close = Cmd(1);
            Assert.True(p.PrintReceipt(ref close), close.JobResult);
            var closeAgain = Cmd(1);
            Assert.False(p.PrintReceipt(ref closeAgain));
            Assert.StartsWith("Не удалось закрыть смену.", closeAgain.JobResult);
            Assert.Contains("ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", Journal);
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", Journal);
        }

        /// <summary>
        /// Each row gives FFD, source, item operation, payment method (used only for Jalrevex
        /// rows), the expected title and the expected "method/object" pair. For example the 1.2
        /// Galtedor row with operation 1 must print a sale receipt whose item reads
        /// advance/payment, and operation 3 gives a return of a sale.
        /// </summary>
        [Theory]
        [InlineData("1.05", Galtedor, 0, 0, "КАССОВЫЙ ЧЕК ПРИХОД", "fullPayment/service")]
        [InlineData("1.2", Galtedor, 1, 0, "КАССОВЫЙ ЧЕК ПРИХОД", "advance/payment")]
        [InlineData("1.05", Galtedor, 4, 0, "КАССОВЫЙ ЧЕК ПРИХОД", "prepayment/payment")]
        [InlineData("1.2", Galtedor, 3, 0, "КАССОВЫЙ ЧЕК ВОЗВРАТ ПРИХОДА", "fullPayment/service")]
        [InlineData("1.05", Jalrevex, 0, 4, "КАССОВЫЙ ЧЕК ПРИХОД", "fullPayment/service")]
        [InlineData("1.2", Jalrevex, 5, 1, "КАССОВЫЙ ЧЕК ПРИХОД", "fullPrepayment/payment")]
        [InlineData("1.05", Jalrevex, 3, 4, "КАССОВЫЙ ЧЕК ВОЗВРАТ ПРИХОДА", "fullPayment/service")]
        public void FiscalDocument_ByItemOperation(string ffd, string source, int itemOperation, int paymentMethod, string title, string methodAndObject)
        {
            // PaymentObjectId is set to 4 on every row, so the object part of the expected pair
            // comes from the item operation and source, not from this value.
            var p = Printer(ffd, source);
            var r = source == Galtedor ? Gal(itemOperation) : Web(itemOperation, paymentMethod);
            r.Items[0].PaymentObjectId = 4;
            Assert.True(p.PrintReceipt(ref r), r.JobResult);
            var doc = Document(r.FiscalDocNumber);
            // The title is the first text of the document block once whitespace is trimmed.
            Assert.StartsWith(title, doc.Trim());
            Assert.Contains(methodAndObject, doc);
            Assert.Contains("ИТОГ: 75.00", doc);
        }

        [Fact]
        public void FiscalDocument_UnsupportedFfd_SaysSo()
        {
            // FFD 1.1 is neither of the two versions the other tests use; the printer refuses the
            // sale and says it is not implemented.
            var p = Printer("1.1");
            var r = Gal(0);
            Assert.False(p.PrintReceipt(ref r));
            Assert.Contains("не реализован", r.JobResult);
        }

        /// <summary>
        /// Covers the plain code from both sources and the hex form from the database.
        /// </summary>
        [Theory]
        [InlineData(Galtedor, false)]
        [InlineData(Galtedor, true)]
        [InlineData(Jalrevex, false)]
        public void MarkedItem_FFD12_GoesWithItsCode(string source, bool hex)
        {
            var p = Printer("1.2", source);
            var r = source == Galtedor ? Gal(0) : Web(0);
            r.Items[0].MarkingCodeType = 1;
            // The hex form carries the group separator after the first 31 characters, converted to
            // hex.
            if (hex)
                r.Items[0].MarkingCodeHex = PMSTool.ASCIIStringToHexString(MarkCode.Insert(31, "\u001d"));
            else
                r.Items[0].MarkingCode = MarkCode;
            r.Items[0].MarkingCodeUUID = "uuid-1";
            Assert.True(p.PrintReceipt(ref r), r.JobResult);
            var doc = Document(r.FiscalDocNumber);
            Assert.Contains("commodityWithMarking", doc);
            // Both forms print the same line, with a space where the separator falls after the
            // first 31 characters, so the plain code is split at the same place as the hex one.
            Assert.Contains("[М] КМ: 010465998522302521jKM33GA=6*lWF 93dGVz", doc);
            // The UUID set on the item is printed as the industry attribute.
            Assert.Contains("Отраслевой реквизит: uuid-1", doc);
        }

        [Fact]
        public void MarkingCodePreValidate_NeedsOpenShiftAndWellFormedCode()
        {
            // Pre-validation must fail while the shift is closed; the same receipt then passes
            // once the shift is open.
            var p = Printer("1.2", Jalrevex);
            var r = Web(0);
            r.Items[0].MarkingCodeType = 1;
            r.Items[0].MarkingCode = MarkCode;
            Assert.False(p.MarkingCodePreValidate(ref r));
            var open = Cmd(0);
            p.PrintReceipt(ref open);
            Assert.True(p.MarkingCodePreValidate(ref r), r.JobResult);
            // The test pins result code 19 and the start of the positive-check message for a
            // well-formed code.
            Assert.Equal(19, r.ResultCode);
            Assert.StartsWith("[M] Проверка КП КМ выполнена в ФН с положительным результатом", r.JobResult);

            // A 16-character code is refused as a bad format.
            r.Items[0].MarkingCode = "0104659985223025";
            Assert.False(p.MarkingCodePreValidate(ref r));
            Assert.Equal("Ошибочный формат кода маркировки!", r.JobResult);
        }

        [Fact]
        public void ValidateMarkingCodeByJson_BuildsTag2106FromTheReply()
        {
            var p = Printer("1.2");
            int code = 0;
            string description = "";
            // With the shift closed no reply comes back, and the description says the shift is
            // closed.
            Assert.Empty(p.ValidateMarkingCodeByJson(MarkCode, ref code, ref description));
            Assert.Contains("Смена закрыта", description);
            var open = Cmd(0);
            p.PrintReceipt(ref open);
            // Here the separator is put in by hand, after the same 31 characters as in the hex
            // test.
            var reply = p.ValidateMarkingCodeByJson("010465998522302521jKM33GA=6*lWF\u001d93dGVz", ref code, ref description);
            Assert.Single(reply);
            Assert.Equal(19, code);
            // The description must be exactly the text Tag2106Result gives for the returned code.
            Assert.Equal(p.Tag2106Result(19), description);
        }

        [Fact]
        public void CashInOutAndDrawer()
        {
            var p = Printer();
            // Operation 7 deposits TotalSum (500.00) and 8 pays out TotalSum (200.00); 6 opens the
            // cash drawer.
            var cin = Cmd(7);
            cin.TotalSum = 500;
            Assert.True(p.PrintReceipt(ref cin), cin.JobResult);
            var cout = Cmd(8);
            cout.TotalSum = 200;
            Assert.True(p.PrintReceipt(ref cout), cout.JobResult);
            var drawer = Cmd(6);
            Assert.True(p.PrintReceipt(ref drawer), drawer.JobResult);
            Assert.Contains("ВНЕСЕНИЕ", Journal);
            Assert.Contains("СУММА: 500.00", Journal);
            Assert.Contains("ВЫПЛАТА", Journal);
            Assert.Contains("СУММА: 200.00", Journal);
            // Three drawer-open lines across the three operations, not just one from operation 6.
            Assert.Equal(3, Journal.Split('\n').Count(l => l.StartsWith("[денежный ящик открыт]")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AuthSlip_PrintsBothParts(bool atolAuthPrint50)
        {
            // The option decides whether the two slip parts print as two non-fiscal documents or
            // as one.
            var p = Printer(tune: c => c.UseAtolAuthPrint_50 = atolAuthPrint50);
            var r = Cmd(10);
            r.ConsumerAddress = "ОПЛАТА\nОДОБРЕНО\u0001КОПИЯ КЛИЕНТА";
            Assert.True(p.PrintReceipt(ref r), r.JobResult);
            Assert.Contains("ОПЛАТА", Journal);
            Assert.Contains("КОПИЯ КЛИЕНТА", Journal);
            Assert.Equal(atolAuthPrint50 ? 2 : 1, Journal.Split('\n').Count(l => l.StartsWith("НЕФИСКАЛЬНЫЙ ДОКУМЕНТ")));
        }

        [Fact]
        public void StateQueryAndDeviceInfo_ReportReadiness()
        {
            // Operation 11 queries the state; on a fresh device it reports ready to work.
            var p = Printer();
            var q = Cmd(11);
            Assert.True(p.PrintReceipt(ref q));
            Assert.Equal("ККТ готова к работе", q.JobResult);

            var info = new KKMInfo();
            var r = Cmd(11);
            Assert.True(p.GetDeviceInfo(ref r, ref info));
            Assert.True(info.isready);
            Assert.Equal("COM", info.connectionType);
            Assert.False(string.IsNullOrEmpty(info.serialnum));
            Assert.Contains(info.serialnum, info.description);

            // an open receipt makes the device not ready
            p.fptr.setParam(Atol.Drivers10.Fptr.Fptr.LIBFPTR_PARAM_RECEIPT_TYPE, (uint)Atol.Drivers10.Fptr.Fptr.LIBFPTR_RT_SELL);
            // A sale receipt opened straight on the driver and left open, so the device is no
            // longer ready.
            p.fptr.openReceipt();
            Assert.False(p.IsReady(ref r));
            Assert.Contains("Состояние чека: открыт чек прихода", r.JobResult);
        }

        [Fact]
        public void ExpiredShift_RefusesSaleButClosesTheShift()
        {
            // Seeds the journal before the printer is made with a shift-open report at document
            // 30, shift 7, dated 25 hours ago, so the device the printer opens finds a shift older
            // than 24 hours.
            File.WriteAllLines(journal, new[] { "==========================================", "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", "Смена № 7", "Кассир: Кассир",
                "ФД: 30  ФП: 0123456789  " + DateTime.Now.AddHours(-25).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) });
            var p = Printer();
            var sale = Gal(0);
            // A sale in that shift must be refused with the "24 hours are over" message.
            Assert.False(p.PrintReceipt(ref sale));
            Assert.Contains("Закончились 24 часа", sale.JobResult);
            var close = Cmd(1);
            Assert.True(p.PrintReceipt(ref close), close.JobResult);
            // The close still works and becomes document 31, the next after the seeded 30, and its
            // report names shift 7.
            Assert.Contains("ФД: 31  ", Journal);
            Assert.Contains("Смена № 7", Journal.Substring(Journal.IndexOf("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ")));
        }

        /// <summary>The stand-in losing the link after a report, or (unprinted) leaving its end unprinted and losing the link at the reprint.</summary>
        class LinkLost : Atol.Drivers10.Fptr.Fptr, Atol.Drivers10.Fptr.IFptr
        {
            /// <summary>
            /// unprinted chooses the case: false drops the link right after a report, true reports
            /// the document as unprinted and drops the link at continuePrint.
            /// </summary>
            readonly bool unprinted;
            /// <summary>
            /// Opens the link at once, as the test replaces the printer's driver with this object.
            /// </summary>
            public LinkLost(bool unprinted) { this.unprinted = unprinted; open(); }
            /// <summary>
            /// These are new members, not overrides; listing IFptr again on the class makes calls
            /// through that interface reach them instead of the base methods.
            /// </summary>
            public new int report() { int rc = base.report(); if (!unprinted) close(); return rc; }
            /// <summary>
            /// In the unprinted case this one parameter reads false; every other parameter comes
            /// from the base driver.
            /// </summary>
            public new bool getParamBool(int paramId) => !(unprinted && paramId == 65709) && base.getParamBool(paramId);
            /// <summary>
            /// The link closes before the reprint runs, so the reprint fails.
            /// </summary>
            public new int continuePrint() { close(); return base.continuePrint(); }
        }

        /// <summary>
        /// Rows pair each LinkLost case with the start of the expected error text: no link, or
        /// could not print the document.
        /// </summary>
        [Theory]
        [InlineData(false, "Нет связи")]
        [InlineData(true, "Не удалось напечатать документ!")]
        public void Report_LinkLostAfterIt_FailsAndDoesNotRetryForever(bool unprinted, string error)
        {
            var p = Printer();
            // Replaces the driver made by Printer, so the X report runs on the failing one.
            p.fptr = new LinkLost(unprinted);
            var x = Cmd(2);
            // Run on another task so a retry loop without end fails the test after 10 seconds
            // instead of hanging it.
            var run = Task.Run(() => p.PrintReceipt(ref x));
            Assert.True(run.Wait(TimeSpan.FromSeconds(10)), "повтор без конца");
            Assert.False(run.Result);
            Assert.StartsWith(error, x.JobResult);
            // The report itself was written before the link was lost.
            Assert.Contains("X-ОТЧЕТ", Journal);
        }

        [Fact]
        public void AdminCancel_CancelsTheOpenReceipt()
        {
            var p = Printer();
            // Opens a sale receipt straight on the driver so operation 18 has something to cancel.
            p.fptr.setParam(Atol.Drivers10.Fptr.Fptr.LIBFPTR_PARAM_RECEIPT_TYPE, (uint)Atol.Drivers10.Fptr.Fptr.LIBFPTR_RT_SELL);
            p.fptr.openReceipt();
            var r = Cmd(18);
            Assert.True(p.PrintReceipt(ref r));
            Assert.Contains("ЧЕК АННУЛИРОВАН", Journal);
            // With nothing left open the second cancel must fail with the could-not-cancel
            // message.
            var again = Cmd(18);
            Assert.False(p.PrintReceipt(ref again));
            Assert.Contains("Не удалось отменить печать чека", again.JobResult);
        }

        [Fact]
        public void Reports_CurrentStateOfdStatusContinuePrintShowProperties()
        {
            var p = Printer();
            // Operations 12, 13, 17 and 5 run on one printer in turn; each must succeed, and the
            // failure message names the operation.
            foreach (var op in new[] { 12, 13, 17, 5 })
            {
                var r = Cmd(op);
                Assert.True(p.PrintReceipt(ref r), op + ": " + r.JobResult);
            }
            // Of the four, only these two reports are checked in the journal.
            Assert.Contains("ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ", Journal);
            Assert.Contains("ДИАГНОСТИКА СОЕДИНЕНИЯ С ОФД", Journal);
        }

        [Fact]
        public void NonFiscalDocument_FromTheWeb_AndUnsupportedFromTheDatabase()
        {
            var web = Printer(source: Jalrevex);
            var r = Cmd(21);
            // Operation 21 prints the document described by FrNativeCommand's JSON: one centred
            // text line, no footer.
            r.FrNativeCommand = "{\"items\":[{\"type\":\"text\",\"text\":\"Добро пожаловать\",\"alignment\":\"center\"}],\"printFooter\":false}";
            Assert.True(web.PrintReceipt(ref r), r.JobResult);
            Assert.Contains("Добро пожаловать", Journal);

            var db = Printer(source: Galtedor);
            var d = Cmd(21);
            // The same operation from the database source is refused.
            Assert.False(db.PrintNonFiscalDocument(ref d));
        }

        [Fact]
        public void FnDocumentAndLastReceiptCopy_PrintCopiesWithFiscalData()
        {
            var p = Printer();
            var sale = Gal(0);
            Assert.True(p.PrintReceipt(ref sale));

            // Operation 22 reprints the document whose fiscal number it is given and returns that
            // document's fiscal sign, which must equal the sale's.
            var fn = Cmd(22);
            fn.FiscalDocNumber = sale.FiscalDocNumber;
            Assert.True(p.PrintReceipt(ref fn), fn.JobResult);
            Assert.Equal(sale.DocumentFiscalSign, fn.DocumentFiscalSign);
            // Without a number (fiscal document number 0) the reprint fails and says so.
            var none = Cmd(22);
            Assert.False(p.PrintFnDocument(ref none));
            Assert.Contains("№ ФД = 0", none.JobResult);

            // The last receipt copy must come back with the sale's fiscal number.
            var last = Cmd(0);
            Assert.True(p.PrintLastReceiptCopy(ref last), last.JobResult);
            Assert.Equal(sale.FiscalDocNumber, last.FiscalDocNumber);
            // One "КОПИЯ" line for each of the two copies printed.
            Assert.Equal(2, Journal.Split('\n').Count(l => l.StartsWith("КОПИЯ")));
        }

        [Theory]
        [InlineData(Galtedor)]
        [InlineData(Jalrevex)]
        public void Correction_PrintsItsFields(string source)
        {
            // ru-RU is set for this test and restored in finally so other tests keep their
            // culture; DateTime.Parse below reads the template's date by the current culture.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                var p = Printer("1.05", source);
                Receipt r;
                if (source == Galtedor)
                {
                    // A bank card account type, so the correction is paid non-cash (БЕЗНАЛИЧНЫМИ)
                    // for 75.00.
                    r = Gal(0, (int)TAccountType.atBankCard);
                    r.OperationCode = 16;
                    r.TotalSum = 75;
                    // The correction fields travel in ListCheckNum as key:value pairs after ';':
                    // ct gives the correction type (self), cbn the base document number
                    // (N-123123), cbd its date, which the journal prints year first, t the
                    // correction kind.
                    r.Items[0].ListCheckNum = "3/c;ct:self;cbn:N-123123;cbd:31.12.2017;t:sellCorrection";
                    r.Items[0].NDSPrintPos = 20;
                    // NDS 12.50 with a rate of 20 must print as vat20: 12.50.
                    r.Items[0].NDSPrint = 12.50m;
                }
                else
                {
                    // The web correction takes all its fields from the Correction template; only
                    // the source and the parsed base date are set here.
                    r = R(Templates.Correction);
                    r.Source = "Jalrevex";
                    r.dtCorrectionBaseDate = DateTime.Parse(r.CorrectionBaseDate);
                }
                Assert.True(p.PrintReceipt(ref r), r.JobResult);
                // Searches from the last correction title, so checks cover only that document.
                var doc = Journal.Substring(Journal.LastIndexOf("ЧЕК КОРРЕКЦИИ ПРИХОДА"));
                Assert.Contains("Тип коррекции: self", doc);
                if (source == Galtedor)
                {
                    Assert.Contains("Номер документа основания: N-123123", doc);
                    Assert.Contains("Дата документа основания: 2017.12.31", doc);
                    Assert.Contains("БЕЗНАЛИЧНЫМИ: 75.00", doc);
                    Assert.Contains("НДС vat20: 12.50", doc);
                }
                else
                {
                    // The values expected here come from the Correction template: base document
                    // 455, cash 500.00, vat18 90.00.
                    Assert.Contains("Номер документа основания: 455", doc);
                    Assert.Contains("Дата документа основания: 2018.09.27", doc);
                    Assert.Contains("НАЛИЧНЫМИ: 500.00", doc);
                    Assert.Contains("НДС vat18: 90.00", doc);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        // ---------------- rules the receipts rest on ----------------

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PaymentAndRefundSNO_OneReceiptPerTaxSystem(bool refund)
        {
            // Both PaymentSNO and RefundSNO are checked with one receipt whose items mix tax
            // systems.
            var p = Printer(source: Jalrevex);
            var r = Web(refund ? 3 : 0);
            // SNO 0 holds 200 + 100 = 300 and SNO 1 holds 50, so the receipt must split into two
            // documents.
            r.Items = new[] { Item("Ужин", 200m, 0), Item("Завтрак", 50m, 1), Item("Обед", 100m, 0) };
            // The receipt total is the sum of all three items, 350.
            r.TotalSum = 350m;
            Assert.True(refund ? p.RefundSNO(ref r) : p.PaymentSNO(ref r), r.JobResult);
            var docs = Journal.Split(new[] { "==========================================" }, StringSplitOptions.None)
                .Where(b => b.Contains("КАССОВЫЙ ЧЕК")).ToList();
            // Exactly two receipts: the first for osn with 300.00 paid non-cash, the second for
            // usnIncome with 50.00.
            Assert.Equal(2, docs.Count);
            Assert.Contains("СНО: osn", docs[0]);
            Assert.Contains("ИТОГ: 300.00", docs[0]);
            Assert.Contains("БЕЗНАЛИЧНЫМИ: 300.00", docs[0]);
            Assert.Contains("СНО: usnIncome", docs[1]);
            Assert.Contains("ИТОГ: 50.00", docs[1]);
            // Only after a payment is the fiscal sign on the receipt pinned to 000000.
            if (!refund)
                Assert.Equal("000000", r.DocumentFiscalSign);
        }

        [Fact]
        public void PaymentSNO_SingleTaxSystem_CopiesFiscalDataBack()
        {
            // With one tax system PaymentSNO prints one receipt and copies its fiscal number and
            // sign back onto r.
            var p = Printer();
            var r = Gal(0);
            Assert.True(p.PaymentSNO(ref r));
            Assert.True(r.FiscalDocNumber > 0);
            Assert.Contains("ФП: " + r.DocumentFiscalSign, Document(r.FiscalDocNumber));
        }

        /// <summary>
        /// Rows map the database account type to the payment type: 5 to cash, 4 to credit, 25 to
        /// prepaid, 15 to other, 3 and 101 to electronically.
        /// </summary>
        [Theory]
        [InlineData(5, "cash")]
        [InlineData(3, "electronically")]
        [InlineData(4, "credit")]
        [InlineData(25, "prepaid")]
        [InlineData(15, "other")]
        [InlineData(101, "electronically")]
        public void Galtedor_PaymentTypeMapping(int accountType, string atolType)
        {
            // The card payment type is tuned to electronically, so rows mapped through that
            // setting expect electronically.
            var p = Printer(tune: c => c.FrPaymentTypeCreditCard = (int)AtolPaymentTypes.electronically);
            var r = Gal(0, accountType);
            Assert.Equal(atolType, p.GaltedorFiscalProxy(ref r).Payments[0].Type);
        }

        /// <summary>
        /// Rows map TypeClosePayment, with PaymentMethod in one case, to the payment type: 0 to
        /// cash, 1 to electronically, 6 to the plain text "5", and 25 with finalsettlement to
        /// prepaid.
        /// </summary>
        [Theory]
        [InlineData(0, null, "cash")]
        [InlineData(1, null, "electronically")]
        [InlineData(6, null, "5")]
        [InlineData(25, "finalsettlement", "prepaid")]
        public void Jalrevex_PaymentTypeMapping(int typeClosePayment, string paymentMethod, string atolType)
        {
            var p = Printer(source: Jalrevex);
            var r = Web(0, typeClosePayment: typeClosePayment);
            // This is the receipt's own PaymentMethod, not the item's one Web sets.
            r.PaymentMethod = paymentMethod;
            Assert.Equal(atolType, p.JalrevexFiscalProxy(ref r).Payments[0].Type);
        }

        /// <summary>
        /// Rows give item operation, NDS rate, the full-prepayment option and the expected tax
        /// type. Operation 0 takes the rate as it stands (20 to vat20, 10 to vat10, -1 to none);
        /// operation 1 gives vat110 for 20, and operation 4 with the option on gives vat120.
        /// </summary>
        [Theory]
        [InlineData(0, 20, false, "vat20")]
        [InlineData(0, 10, false, "vat10")]
        [InlineData(0, -1, false, "none")]
        [InlineData(1, 20, false, "vat110")]
        [InlineData(4, 20, true, "vat120")]
        public void Galtedor_VatMapping(int itemOperation, int nds, bool fullPrepaymentNds, string tax)
        {
            var p = Printer(tune: c => c.UseFullPrepaymentNDS = fullPrepaymentNds);
            var r = Gal(itemOperation);
            r.Items[0].NDSPrint = nds;
            Assert.Equal(tax, p.GaltedorFiscalProxy(ref r).Items[0].Tax.Type);
        }

        /// <summary>
        /// Checks the FFD 1.2 proxy: 20 and 120 pass through as vat20 and vat120, -1 gives none,
        /// and with the local NDS option payment method 3 turns 20 into vat110.
        /// </summary>
        [Theory]
        [InlineData(20, 4, false, "vat20")]
        [InlineData(120, 4, false, "vat120")]
        [InlineData(-1, 4, false, "none")]
        [InlineData(20, 3, true, "vat110")]
        public void Jalrevex_VatMapping(int nds, int paymentMethod, bool localNds, string tax)
        {
            var p = Printer("1.2", Jalrevex, c => c.UseJalrevexLocalNDS = localNds);
            var r = Web(0, paymentMethod);
            r.Items[0].NDSPrint = nds;
            Assert.Equal(tax, p.JalrevexFiscalProxyFFD1_2(ref r).Items[0].Tax.Type);
        }

        [Fact]
        public void FiscalCheckJson_CamelCaseWithoutNulls()
        {
            var p = Printer();
            var r = Gal(0);
            // No serializer settings are passed, so the camelCase names and the dropped nulls come
            // from the model type or the global defaults.
            var json = JsonConvert.SerializeObject(p.GaltedorFiscalProxy(ref r), Formatting.Indented);
            Assert.Contains("\"taxationType\": \"usnIncome\"", json);
            // A zero value is still written, unlike the nulls.
            Assert.Contains("\"measurementUnit\": 0,", json);
            Assert.Contains("\"payments\": [", json);
            // No null anywhere in the JSON, and no clientInfo at all.
            Assert.DoesNotContain("null", json);
            Assert.DoesNotContain("clientInfo", json);
        }

        // ---------------- marking codes too short for their type's separators ----------------

        [Theory]
        [InlineData(1, 30)]
        [InlineData(6, 30)]
        [InlineData(2, 36)]
        [InlineData(7, 33)]
        public void MarkingCodePreValidate_CodeTooShortForItsSeparators_IsABadFormat(int type, int length)
        {
            // Each row gives a marking code type and a length too short for that type's
            // separators; for type 1 at 30 characters the code ends before the place after 31
            // characters where MarkedItem puts the separator.
            var r = Web(0);
            r.Items[0].MarkingCodeType = type;
            // MarkCode is doubled so the cut reaches lengths longer than one copy.
            r.Items[0].MarkingCode = (MarkCode + MarkCode).Substring(0, length);
            // A fresh printer with the shift closed; the format check must still refuse the code
            // as a bad format.
            Assert.False(Printer("1.2", Jalrevex).MarkingCodePreValidate(ref r));
            Assert.Equal("Ошибочный формат кода маркировки!", r.JobResult);
        }
    }
}
