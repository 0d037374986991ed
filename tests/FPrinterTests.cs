/*
 * Tests the fiscal-printer driver against a device that writes everything it prints to a per-test
 * journal file and keeps its counters and flags in a ".state" file beside it. The constructor
 * points the environment variable at a fresh journal path before any printer is built. Helpers
 * turn JSON templates into receipts, and each test drives the printer through PrintReceipt or a
 * direct entry point. Assertions then read the result flag, JobResult, the fiscal document numbers
 * and the journal text. Dispose removes both files, so no shift, cash or paper state carries over
 * to the next test.
 */
using System;
using System.IO;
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
    /// FPrinter (ATOL 8, FPrintConfiguration) on the ATOL 8 stand-in. Each test has its own
    /// journal, so each starts with a fresh device (shift closed, no documents).
    /// </summary>
    public class FPrinterTests : IDisposable
    {
        /// <summary>
        /// The file name gets a new GUID in "N" form (32 hex digits, no dashes), so a test never
        /// reads a journal left by another run.
        /// </summary>
        readonly string journal = Path.Combine(Path.GetTempPath(), "atol8-" + Guid.NewGuid().ToString("N") + ".txt");

        public FPrinterTests()
        {
            // This must run before the first Printer() call, so that the device behind the driver
            // opens this test's journal. xUnit builds a new instance per test, so each test gets
            // its own path.
            Environment.SetEnvironmentVariable("ATOL8_JOURNAL", journal);
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so a test that never printed
            // cleans up without error.
            File.Delete(journal);
            // The device stores shift, cash and paper flags in this file;
            // Readiness_WithoutPaperOnlyAnElectronicReceiptPrints writes it before the printer
            // exists to start without paper.
            File.Delete(journal + ".state");
        }

        /// <summary>
        /// Returns an empty string before the first document, so Assert.Contains reports a plain
        /// mismatch instead of a FileNotFoundException. The file is read again on every access, so
        /// take a local copy when asserting many times on one state.
        /// </summary>
        string Journal => File.Exists(journal) ? File.ReadAllText(journal) : "";

        /// <summary>
        /// Each call builds an independent driver from the template configuration. Tests that need
        /// state kept across documents, such as cash in the drawer or an open check, must reuse one
        /// instance.
        /// </summary>
        static FPrinter Printer(Action<FPrintConfiguration> tune = null)
        {
            var cfg = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
            // Freeze is zeroed before tune runs, so only a test that sets it itself (the hang test
            // sets 100) sees another value.
            cfg.Freeze = 0;
            tune?.Invoke(cfg);
            // A logger with no sinks configured, so driver logging produces no output during
            // tests.
            ILogger log = new LoggerConfiguration().CreateLogger();
            // The constructor takes both arguments by ref, so they need locals; the configuration
            // passed is the one tune has already changed.
            return new FPrinter(ref log, ref cfg);
        }

        static Receipt R(string json) => JsonConvert.DeserializeObject<Receipt>(json);

        /// <summary>A command without items, from the X report template.</summary>
        static Receipt Cmd(int operationCode, decimal totalSum = 0)
        {
            // The X-report template supplies the connection and cashier fields; only the operation
            // code and sum change. From the tests: 0 opens a shift, 5 and 11 query properties and
            // state, 6 opens the drawer, 7 and 8 are cash in and out, 10 is a slip, 12 and 13 are
            // reports.
            var r = R(Templates.XReports);
            r.OperationCode = operationCode;
            r.TotalSum = totalSum;
            return r;
        }

        /// <summary>A fiscal document from the EasyCheck template (75.00, SNO 1, cash).</summary>
        static Receipt Doc(int itemOperation, int accountType = 5)
        {
            // Only the first item is changed, so the receipt keeps the template's total of 75.00.
            // The default accountType 5 maps to payment type 0, cash.
            var r = R(Templates.EasyCheck);
            r.Items[0].OperationCode = itemOperation;
            r.Items[0].AccountType = accountType;
            r.Items[0].Item = "Проживание";
            return r;
        }

        /// <summary>
        /// Builds a standalone line for multi-item receipts. Price, price without discount and
        /// total are all set to the same value, so there is no discount. Callers must set the
        /// receipt TotalSum to the sum of their items.
        /// </summary>
        static ReceiptData Item(string name, decimal price, int sno = 1, decimal nds = 20)
        {
            var d = R(Templates.EasyCheck).Items[0];
            // OperationCode is reset to 0 (sale); tests that need refund lines set it again on
            // each item afterwards.
            d.OperationCode = 0;
            d.Item = name;
            d.Price = d.PriceWithoutDiscount = d.TotalSum = price;
            // TotalSumBySno is cleared so the per-tax-system amount does not carry the template's
            // value into a line with a different price.
            d.TotalSumBySno = 0;
            d.TaxSystemNum = sno;
            d.NDSPrint = nds;
            return d;
        }

        /// <summary>A receipt as the web API hands it to the printer: Source "Jalrevex", no AccountType mapping.</summary>
        static Receipt Web(int itemOperation, int typeClosePayment = 0)
        {
            // The receipt-level OperationCode is zeroed because web calls choose the operation by
            // entry point (Advance, PaymentSNO, RefundSNO), not by the command code.
            var r = Doc(itemOperation);
            r.Source = "Jalrevex";
            r.OperationCode = 0;
            // TypeClosePayment replaces the AccountType mapping used by PrintReceipt; the
            // settlement test passes 25 here.
            r.TypeClosePayment = typeClosePayment;
            return r;
        }

        [Fact]
        public void PrintReceipt_SyleRioTemplates_SaleXAndZReports()
        {
            var fp = Printer();
            var sale = R(Templates.EasyCheck);
            // JobResult is the assertion message, so a failure shows the driver's own error text.
            Assert.True(fp.PrintReceipt(ref sale), sale.JobResult);
            Assert.True(sale.FiscalDocNumber > 0);
            Assert.Contains("75.00 x 1 = 75.00", Journal);
            Assert.Contains("ИТОГ =75.00", Journal);
            // The trailing space keeps, for example, document 1 from matching inside "ФД № 12".
            Assert.Contains("ФД № " + sale.FiscalDocNumber + " ", Journal);

            var x = R(Templates.XReports);
            Assert.True(fp.PrintReceipt(ref x), x.JobResult);
            Assert.Contains("X-ОТЧЕТ", Journal);

            var z = R(Templates.ZReports);
            Assert.True(fp.PrintReceipt(ref z), z.JobResult);
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", Journal);
        }
        [Fact]
        public void ShiftOpen_PrintsTheOpeningReportWithTheCashier()
        {
            var r = Cmd(0);
            Assert.True(Printer().PrintReceipt(ref r), r.JobResult);
            Assert.Contains("ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", Journal);
            // Tag 1021 carries the cashier name from the template;
            // ReadAttribute_ReadsWhatTheShiftOpeningWrote reads the same tag back.
            Assert.Contains("[1021] Сист.Администратор", Journal);
        }

        [Fact]
        public void ShiftClose_IsLeftToTheZReport()
        {
            var r = Cmd(1);
            // Code 1 fails on purpose, and the message points the caller to the Z report, which is
            // the path that does close the shift.
            Assert.False(Printer().PrintReceipt(ref r));
            Assert.Contains("Z-отчета", r.JobResult);
        }

        [Fact]
        public void CurrentStateReport_IsPrinted()
        {
            var r = Cmd(12);
            Assert.True(Printer().PrintReceipt(ref r), r.JobResult);
            Assert.Contains("ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ", Journal);
        }

        [Fact]
        public void OfdStatus_SendsTheDiagnosticsCommand()
        {
            var r = Cmd(13);
            Assert.True(Printer().PrintReceipt(ref r), r.JobResult);
            // Code 13 is checked only through the raw command bytes the device logs, because this
            // command prints no report text.
            Assert.Contains("КОМАНДА 82 01 06 00", Journal);
        }

        [Fact]
        public void ShowPropertiesAndStateQuery_Succeed()
        {
            var fp = Printer();
            var props = Cmd(5);
            var state = Cmd(11);
            Assert.True(fp.PrintReceipt(ref props), props.JobResult);
            Assert.True(fp.PrintReceipt(ref state), state.JobResult);
        }

        [Fact]
        public void OpenDrawer_OpensIt()
        {
            var r = Cmd(6);
            Assert.True(Printer().PrintReceipt(ref r), r.JobResult);
            Assert.Equal("Денежный ящик успешно открыт.", r.JobResult);
        }

        [Fact]
        public void CashInAndCashOut_ArePrinted()
        {
            var fp = Printer();
            var cashIn = Cmd(7, 100);
            var cashOut = Cmd(8, 40);
            Assert.True(fp.PrintReceipt(ref cashIn), cashIn.JobResult);
            Assert.True(fp.PrintReceipt(ref cashOut), cashOut.JobResult);
            Assert.Contains("ВНЕСЕНИЕ" + Environment.NewLine + "Сумма: 100.00", Journal);
            Assert.Contains("ВЫПЛАТА" + Environment.NewLine + "Сумма: 40.00", Journal);
        }

        [Fact]
        public void AuthSlip_PrintsBothPartsAndTheHeader()
        {
            var r = Cmd(10);
            r.ConsumerAddress = "ОПЛАТА КАРТОЙ\u0001КОПИЯ КЛИЕНТА";
            Assert.True(Printer().PrintReceipt(ref r), r.JobResult);
            Assert.Contains("ОПЛАТА КАРТОЙ", Journal);
            Assert.Contains("КОПИЯ КЛИЕНТА", Journal);
            Assert.Contains("клише", Journal);
        }

        [Fact]
        public void CorrectionAndUnhandledCodes_AreRefused()
        {
            var fp = Printer();
            var correction = R(Templates.Correction);
            Assert.False(fp.PrintReceipt(ref correction));
            Assert.Equal("В ДТО 8.х не используется!", correction.JobResult);
            // Codes 17, 18 and 21 each give the same refusal, with the code in the message, and
            // the printer stays usable for the next code in the loop.
            foreach (var code in new[] { 17, 18, 21 })
            {
                var r = Cmd(code);
                Assert.False(fp.PrintReceipt(ref r));
                Assert.Contains("необрабатываемый код команды: " + code, r.JobResult);
            }
        }

        [Fact]
        public void Sale_PrintsTheItemWithItsPaymentObjectAndMethod()
        {
            var r = Doc(0);
            Assert.True(Printer().PrintReceipt(ref r), r.JobResult);
            Assert.Contains("Проживание" + Environment.NewLine + "  75.00 x 1 = 75.00", Journal);
            // Item operation 0 with account type 5 prints payment object 4 and payment method 4,
            // while the settlement test prints object 10 and method 2.
            Assert.Contains("ПР 4  СР 4", Journal);
            Assert.Contains("ФД № " + r.FiscalDocNumber + " ", Journal);
        }

        [Theory]
        [InlineData("1.0", 0)]
        [InlineData("1.05", 0)]
        [InlineData("1.0", 1)]
        [InlineData("1.05", 1)]
        [InlineData("1.0", 3)]
        [InlineData("1.05", 3)]
        [InlineData("1.05", 4)]
        [InlineData("1.05", 5)]
        public void Receipt_WithNoBuyerAddress_Prints(string ffd, int itemOperation)
        {
            // Operation 4 is the settlement of an advance, which needs closing type 25; every
            // other case pays by card (account type 3, payment type 1). FFD 1.0 with operations 4
            // and 5 is not among the cases.
            var r = Doc(itemOperation, accountType: itemOperation == 4 ? 25 : 3);
            r.ConsumerAddress = null;
            Assert.True(Printer(c => c.FFD = ffd).PrintReceipt(ref r), r.JobResult);
        }

        [Fact]
        public void Ffd11Sale_IsRefusedNotShownAsPrinted()
        {
            var r = Doc(0);
            // The check is only on the false return: at FFD 1.1 the driver refuses the sale
            // instead of reporting success.
            Assert.False(Printer(c => c.FFD = "1.1").PrintReceipt(ref r));
        }

        [Fact]
        public void Refund_PrintsAReturnCheck()
        {
            var r = Doc(3, accountType: 3);
            Assert.True(Printer().PrintReceipt(ref r), r.JobResult);
            Assert.Contains("КАССОВЫЙ ЧЕК ВОЗВРАТ ПРИХОДА", Journal);
            Assert.Contains("ФД № " + r.FiscalDocNumber + " ", Journal);
        }

        [Fact]
        public void FinalSettlementAndFullPrepayment_CarryTheirPaymentMethod()
        {
            var fp = Printer();
            var settlement = Doc(4, accountType: 25);
            Assert.True(fp.PrintReceipt(ref settlement), settlement.JobResult);
            // Settlement of an advance: payment object 10, method 2, closed as type 25 -> 2.
            Assert.Contains("ПР 10  СР 2", Journal);
            Assert.Contains("ОПЛАТА (тип 2) =75.00", Journal);
            var prepayment = Doc(5);
            Assert.True(fp.PrintReceipt(ref prepayment), prepayment.JobResult);
            // Both documents share one printer, so the prepayment must get a higher fiscal
            // document number than the settlement.
            Assert.True(prepayment.FiscalDocNumber > settlement.FiscalDocNumber);
        }

        [Fact]
        public void Ffd10_RegistersItemsAndRefundsOnlyWhatTheDrawerHolds()
        {
            var fp = Printer(c => c.FFD = "1.0");
            var sale = Doc(0);
            Assert.True(fp.PrintReceipt(ref sale), sale.JobResult);
            Assert.Contains("ИТОГ =75.00", Journal);
            var refund = Doc(3);
            // Both the receipt total and the item's per-tax-system sum are raised to 1000, while
            // the drawer holds only the 75 taken by the sale.
            refund.TotalSum = refund.Items[0].TotalSumBySno = 1000;
            Assert.False(fp.PrintReceipt(ref refund));
            Assert.Contains("В ФР не достаточно наличности! Есть: 75", refund.JobResult);
            // The refund stopped before its check opened leaves no tag 1055 for the next document.
            var cashIn = Cmd(7, 10);
            Assert.True(fp.PrintReceipt(ref cashIn), cashIn.JobResult);
            Assert.Contains("ВНЕСЕНИЕ" + Environment.NewLine + "Сумма: 10.00", Journal);
        }

        [Fact]
        public void Ffd10_SplitCashRefundPaysOutEachGroupsTotal()
        {
            var fp = Printer(c => c.FFD = "1.0");
            var sale = Web(0);
            // The sale puts 100 in cash into the drawer, which is enough for the whole 100 refund
            // below.
            sale.Items = new[] { Item("Проживание", 100) };
            sale.TotalSum = 100;
            Assert.True(fp.PaymentSNO(ref sale), sale.JobResult);
            var refund = Web(3);
            // Tax system 1 gets 75 and tax system 0 gets 25, so the refund is split into two
            // checks.
            refund.Items = new[] { Item("Проживание", 75, sno: 1), Item("Завтрак", 25, sno: 0) };
            refund.TotalSum = 100;
            Assert.True(fp.RefundSNO(ref refund), refund.JobResult);
            // The cash line must equal the total of its own check (75), not the 100 total of the
            // whole refund.
            Assert.Contains("ИТОГ =75.00" + Environment.NewLine + "НАЛИЧНЫМИ =75.00", Journal);
        }

        [Fact]
        public void WebReceipts_AdvancePaymentAndRefund()
        {
            var fp = Printer();
            var advance = Web(1);
            Assert.True(fp.Advance(ref advance), advance.JobResult);
            var settlement = Web(4, typeClosePayment: 25);
            Assert.True(fp.PaymentSNO(ref settlement), settlement.JobResult);
            var refund = Web(3);
            Assert.True(fp.RefundSNO(ref refund), refund.JobResult);
            // The three documents share one printer, so their fiscal numbers must rise in call
            // order.
            Assert.True(advance.FiscalDocNumber > 0 && settlement.FiscalDocNumber > advance.FiscalDocNumber && refund.FiscalDocNumber > settlement.FiscalDocNumber);
            Assert.Contains("ФД № " + refund.FiscalDocNumber + " ", Journal);
        }

        [Fact]
        public void AdminCancelCheck_CancelsTheCheckAFailedPaymentLeftOpen()
        {
            var fp = Printer();
            var underpaid = Web(0);
            // The total of 50 falls short of the item's 75 and TotalSumBySno is cleared, so
            // PaymentSNO fails with the check it opened still open.
            underpaid.TotalSum = 50;
            underpaid.Items[0].TotalSumBySno = 0;
            Assert.False(fp.PaymentSNO(ref underpaid));
            var cancel = new Receipt();
            // A fresh Receipt is enough; the cancel only needs a JobResult to report into.
            Assert.True(fp.AdminCancelCheck(ref cancel), cancel.JobResult);
            Assert.Contains("ЧЕК АННУЛИРОВАН", Journal);
            // A second cancel fails because no check is open any more.
            Assert.False(fp.AdminCancelCheck(ref cancel));
        }

        [Fact]
        public void GetDeviceInfoAndIsReady_Answer()
        {
            var fp = Printer();
            // Nu is taken from the template values as it stands; the test checks only that the
            // driver copies the serial number into both the receipt and the info.
            var r = new Receipt { Nu = "30" };
            var info = new KKMInfo();
            Assert.True(fp.GetDeviceInfo(ref r, ref info), r.JobResult);
            Assert.Contains("ДТО 8", info.description);
            Assert.Equal(r.SerialNumber, info.serialnum);
            Assert.True(fp.IsReady(ref r));
        }

        [Fact]
        public void ReadAttribute_ReadsWhatTheShiftOpeningWrote()
        {
            // As the web API's opensession route calls it: straight on the connected printer.
            var fp = Printer();
            var open = Cmd(0);
            Assert.True(fp.ShiftOpen(ref open), open.JobResult);
            // ResultCode carries the tag number to read; the tag value comes back in JobResult.
            var read = new Receipt { ResultCode = 1021 };
            Assert.True(fp.ReadAttribute(ref read), read.JobResult);
            Assert.Contains("Сист.Администратор", read.JobResult);
        }

        [Fact]
        public void UnsupportedOperations_ReturnFalse()
        {
            var fp = Printer();
            var r = new Receipt();
            Assert.False(fp.MarkingCodePreValidate(ref r));
            Assert.Contains("не поддерживается", r.JobResult);
            // An empty list is passed, so the false here is the unsupported answer, not a result
            // of bad input.
            Assert.False(fp.MarkingCodeProcessing(new System.Collections.Generic.List<ReceiptData>()));
            Assert.False(fp.PrintNonFiscalDocument(ref r));
            Assert.False(fp.PrintFnDocument(ref r));
            Assert.False(fp.PrintLastReceiptCopy(ref r));
        }

        [Fact]
        public void Readiness_WithoutPaperOnlyAnElectronicReceiptPrints()
        {
            // The state file is written before the printer is built, so the device starts with no
            // paper.
            File.WriteAllText(journal + ".state", "Paper=0");
            // CheckReceiptRibbon turns on the paper check before printing, which is what lets the
            // electronic receipt through while paper receipts are refused.
            var fp = Printer(c => c.CheckReceiptRibbon = true);
            var paperReceipt = Doc(0);
            Assert.False(fp.PrintReceipt(ref paperReceipt));
            // With the shift closed the answer asks to open it.
            Assert.Equal((int)DTOErrors.wrnSessionClosed, paperReceipt.ResultCode);
            var eReceipt = Doc(0);
            eReceipt.IsEReceipt = true;
            // An electronic receipt needs a buyer address; it prints as tag 1008.
            eReceipt.ConsumerAddress = "guest@mail.example";
            Assert.True(fp.PrintReceipt(ref eReceipt), eReceipt.JobResult);
            Assert.Contains("КАССОВЫЙ ЧЕК ПРИХОД (электронный)", Journal);
            Assert.Contains("[1008] guest@mail.example", Journal);
            // After the electronic receipt has gone through, the refusal names the empty receipt
            // ribbon instead of asking to open the shift.
            paperReceipt = Doc(0);
            Assert.False(fp.PrintReceipt(ref paperReceipt));
            Assert.Contains("Чековая лента: закончилась", paperReceipt.JobResult);
        }

        [Fact]
        public void PaymentTypeMapping_FromPmsAccountTypes()
        {
            var fp = Printer();
            Assert.Equal(0, fp.GetPaymentType(5));    // наличными
            Assert.Equal(1, fp.GetPaymentType(3));    // картой -> PaymentTypeCreditCard
            Assert.Equal(2, fp.GetPaymentType(6));    // банком -> PaymentTypeBank
            Assert.Equal(25, fp.GetPaymentType(25));  // гашение аванса
            Assert.Equal(99, fp.GetPaymentType(4));   // прочее
            Assert.Equal(1, fp.GetPaymentType(102));  // ручная карта -> FrPaymentTypeCreditCard_I
            // A code with no mapping, such as 150, comes back unchanged, as 25 does above.
            Assert.Equal(150, fp.GetPaymentType(150));
        }

        [Fact]
        public void VatMapping_ToTheDriversTaxNumbers()
        {
            var r = Doc(0);
            // Four items of 10.00, one per VAT rate: 20, 10, 0 and -1.
            r.Items = new[] { Item("a", 10, nds: 20), Item("b", 10, nds: 10), Item("c", 10, nds: 0), Item("d", 10, nds: -1) };
            r.TotalSum = 40;
            Assert.True(Printer().PrintReceipt(ref r), r.JobResult);
            var j = Journal;
            // Each expected string includes the item name and its price line, so each tax number
            // is checked against its own item: 20 → 3, 10 → 2, 0 → 4, -1 → 0.
            Assert.Contains("a" + Environment.NewLine + "  10.00 x 1 = 10.00" + Environment.NewLine + "  налог № 3 ", j);
            Assert.Contains("b" + Environment.NewLine + "  10.00 x 1 = 10.00" + Environment.NewLine + "  налог № 2 ", j);
            Assert.Contains("c" + Environment.NewLine + "  10.00 x 1 = 10.00" + Environment.NewLine + "  налог № 4 ", j);
            Assert.Contains("d" + Environment.NewLine + "  10.00 x 1 = 10.00" + Environment.NewLine + "  налог № 0 ", j);
        }

        [Fact]
        public void PaymentAndRefundSno_SplitIntoOneCheckPerTaxSystem()
        {
            var fp = Printer();
            foreach (var operation in new[] { 0, 3 })
            {
                var r = Doc(operation);
                r.Items = new[] { Item("Проживание", 75, sno: 1), Item("Завтрак", 20, sno: 0), Item("Ужин", 5, sno: 0) };
                // Item() resets OperationCode to 0, so the refund pass sets 3 on every line again.
                foreach (var item in r.Items) item.OperationCode = operation;
                r.TotalSum = 100;
                Assert.True(fp.PrintReceipt(ref r), r.JobResult);
                Assert.Contains("ФД № " + r.FiscalDocNumber + " ", Journal);
            }
            var j = Journal;
            // Tax system 1 prints as tag 1055 value 2 and system 0 as value 1. The two sno-0
            // lines, 20 + 5, form one 25.00 check, and the 75.00 line forms the other. The journal
            // holds both the sale and the refund pass, so these checks match either of them.
            Assert.Contains("[1055] 2" + Environment.NewLine + "Проживание", j);
            Assert.Contains("ИТОГ =75.00", j);
            Assert.Contains("[1055] 1" + Environment.NewLine + "Завтрак", j);
            Assert.Contains("ИТОГ =25.00", j);
        }

        [Fact]
        public void PaymentAndRefundSno_SplitAfterAFailedCommandPrintWithoutHanging()
        {
            // Freeze = 100 replaces the zero set in Printer(); the split runs under this setting.
            var fp = Printer(c => c.Freeze = 100);
            foreach (var refund in new[] { false, true })
            {
                var cancel = new Receipt();
                Assert.False(fp.AdminCancelCheck(ref cancel)); // no open check: the driver's last result code stays nonzero
                var r = Web(refund ? 3 : 0);
                r.Items = new[] { Item("Проживание", 75, sno: 1), Item("Завтрак", 25, sno: 0) };
                r.TotalSum = 100;
                // The split runs on a worker thread so that a hang can be caught by a timeout
                // instead of blocking the test run. r is captured by the lambda, so JobResult is
                // readable here afterwards.
                var job = Task.Run(() => refund ? fp.RefundSNO(ref r) : fp.PaymentSNO(ref r));
                // Result is read only after Wait has returned true, so a hung job fails the
                // assertion instead of blocking the test.
                Assert.True(job.Wait(TimeSpan.FromSeconds(10)), "split " + (refund ? "refund" : "payment") + " hangs");
                Assert.True(job.Result, r.JobResult);
            }
        }
    }
}
