/*
 * Runs GaltedorSybase end to end against a database file that the sqlite3 tool builds from
 * schema.sql, with an AtolXFptr printer whose journal goes into a temporary directory made for
 * each test. Each test inserts JSON rows into FrCommands through AddCommand, then RunUntilDone
 * starts the source, polls every row's Status until it reaches 2 or more, and stops the source.
 * The test then checks the row's columns, the RegServices row or the journal text. The constructor
 * and Dispose bracket every test: the database and the ATOL10_JOURNAL target are new for each
 * test, and the variable's earlier value is restored afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FiscalPrinter;
using FrCmdSource.CALDEVIK;
using iAnywhere.Data.AsaClient;
using Newtonsoft.Json.Linq;
using PMSDefinitions;
using SbpContract;
using SyleRio.Controller;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GaltedorSybase as Worker creates it, on a database made by the README command
    /// (sqlite3 file &lt; 004_FrCmdSource/db/schema.sql) and AtolXFptr on its stand-in.
    /// </summary>
    public class GaltedorSybaseTests : IDisposable
    {
        /// <summary>
        /// Unique for each instance, and xUnit builds a new instance for each test, so every test's
        /// database and journal sit in their own directory, which Dispose deletes recursively.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "galtedor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor overwrites the variable, so Dispose can put back whatever
        /// value the process had, including null.
        /// </summary>
        readonly string journalBefore = Environment.GetEnvironmentVariable("ATOL10_JOURNAL");
        readonly string connectionString;

        public GaltedorSybaseTests()
        {
            Directory.CreateDirectory(dir);
            var db = Path.Combine(dir, "Galtedor32");
            var schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "004_FrCmdSource", "db", "schema.sql");
            // Loads schema.sql into a new database file through sqlite3's .read command. The
            // quotes keep temporary paths that contain spaces as single arguments. sqlite3 is
            // started by name, so the test process must be able to find it.
            var sqlite = Process.Start(new ProcessStartInfo("sqlite3", $"\"{db}\" \".read '{schema}'\"") { UseShellExecute = false });
            sqlite.WaitForExit();
            // A non-zero exit means the schema did not load, and the test stops here before the
            // source meets a half-built database.
            Assert.Equal(0, sqlite.ExitCode);
            // Scalar and NewSource both use this string, so test queries and the source under test
            // read the same file.
            connectionString = $"Data Source={db};POOLING=FALSE";
            // a fresh register for each test
            Environment.SetEnvironmentVariable("ATOL10_JOURNAL", Path.Combine(dir, "journal.txt"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ATOL10_JOURNAL", journalBefore);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds the source with a printer configuration, an AsaConfiguration aimed at this test's
        /// database with InterfaceId 63 and AppModuleId 1, and no SBP extension. Those two ids must
        /// match the values the tests query in RegServices and insert into FrCommands.
        /// </summary>
        GaltedorSybase NewSource()
        {
            Serilog.ILogger log = new Serilog.LoggerConfiguration().CreateLogger();
            var atol = new Atol10XConfiguration { AppModuleId = 1, PortNumber = 1001, CmdSource = "GaltedorSybase", Tax20Pos = 7, Tax10Pos = 2, Tax0Pos = 5, WithoutTaxPos = 4, VatDefault = -1, SnoDefault = -1, PaymentObjectDef = 4, PaymentTypeCreditCard = 3, Freeze = 3000, FFD = "1.05" };
            IFiscalPrinter printer = new FiscalPrinter.Devices.AtolXFptr(ref log, ref atol);
            var asa = new AsaConfiguration { InterfaceId = 63, LockType = "AtolXFptr", AppModuleId = 1, ConnectionString = connectionString, Freeze = 100, LogOnCode = "1", FinishTimeOut = 0, VerificationMarkingCodeMode = true, LocalIp = "127.0.0.1", CurrentUserName = "tester" };
            // Passed as null, because no test here takes an SBP path.
            ISbpExtension sbp = null;
            return new GaltedorSybase(ref printer, ref log, ref asa, ref sbp);
        }

        /// <summary>
        /// Runs one statement on its own connection and returns the first column of the first row.
        /// Every value is bound as VarChar to a ? placeholder, so integers such as IDs travel as
        /// text. All parameters share the name "v" and are matched to the ? marks by their order.
        /// </summary>
        object Scalar(string sql, params object[] values)
        {
            using (var con = new AsaConnection(connectionString))
            {
                con.Open();
                var cmd = new AsaCommand { CommandText = sql, Connection = con };
                foreach (var v in values)
                    cmd.Parameters.Add(new AsaParameter("v", AsaDbType.VarChar)).Value = v;
                return cmd.ExecuteScalar();
            }
        }

        int AddCommand(string json)
        {
            // AppModuleId 1 matches the module that NewSource configures the source for.
            Scalar("insert into FrCommands (AppModuleId, Receipt) values (?, ?)", 1, json);
            // Reads the newest ID back on a second connection. This gives the row just inserted
            // because each test has its own database and the source is not running yet.
            return (int)Scalar("select max(ID) from FrCommands");
        }

        /// <summary>Runs the source until the rows are taken (or 20 s pass), then stops it.</summary>
        void RunUntilDone(GaltedorSybase source, params int[] ids)
        {
            source.Start();
            // One 20-second deadline covers all the IDs together, not 20 seconds for each.
            var until = DateTime.Now.AddSeconds(20);
            // IDs are awaited in the order given. A row below Status 2 is still pending, and once
            // the deadline passes the loops fall through so the test's assertions report the stuck
            // row.
            foreach (var id in ids)
                while ((int)Scalar("select Status from FrCommands where ID = ?", id) < 2 && DateTime.Now < until)
                    Thread.Sleep(50);
            // Stop is called whether the rows finished or the deadline ran out.
            source.Stop();
        }

        /// <summary>
        /// Turns the shared EasyCheck template into a sale row by setting the first item's
        /// OperationCode to 0 and its name.
        /// </summary>
        static string Sale()
        {
            var sale = JObject.Parse(Templates.EasyCheck);
            sale["Items"][0]["OperationCode"] = 0;
            sale["Items"][0]["Item"] = "Проживание";
            return sale.ToString();
        }

        [Fact]
        public void StartMarksTheModuleAndStopMarksItStopped()
        {
            var source = NewSource();
            source.Start();
            // The RegServices row is keyed by the InterfaceId that NewSource configures, and Start
            // must fill its status, IP and module version.
            Assert.Equal("Запущен", Scalar("select Status from RegServices where InterfaceId = 63 and SubInterfaceId = 1"));
            Assert.Equal("127.0.0.1", Scalar("select IP from RegServices where InterfaceId = 63 and SubInterfaceId = 1"));
            Assert.NotNull(Scalar("select VersionModule from RegServices where InterfaceId = 63 and SubInterfaceId = 1"));
            source.Stop();
            Assert.Equal("Остановлен", Scalar("select Status from RegServices where InterfaceId = 63 and SubInterfaceId = 1"));
        }

        [Fact]
        public void SaleRowIsPrintedAndHoldsTheFiscalData()
        {
            var id = AddCommand(Sale());
            RunUntilDone(NewSource(), id);
            // Status 2 is the end state that RunUntilDone waits for, and it is asserted here as
            // printed. The fiscal document number and sign must then be written back into the row.
            Assert.Equal(2, Scalar("select Status from FrCommands where ID = ?", id));
            Assert.True((int)Scalar("select FiscalDocNumber from FrCommands where ID = ?", id) > 0);
            Assert.False(string.IsNullOrEmpty(Scalar("select DocumentFiscalSign from FrCommands where ID = ?", id) as string));
        }

        [Fact]
        public void ZReportRowIsPrinted()
        {
            var sale = AddCommand(Sale());
            // The sale is queued and awaited first, so the Z report runs after a sale on the same
            // register.
            var z = AddCommand(Templates.ZReports);
            RunUntilDone(NewSource(), sale, z);
            Assert.Equal(2, Scalar("select Status from FrCommands where ID = ?", z));
            // The journal is the file that ATOL10_JOURNAL was pointed at in the constructor.
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", File.ReadAllText(Path.Combine(dir, "journal.txt")));
        }

        [Fact]
        public void CorrectionRowIsPrinted()
        {
            var correction = JObject.Parse(Sale());
            // OperationCode 16 at receipt level makes this a correction. ListCheckNum carries the
            // correction details as key:value pairs separated by semicolons.
            correction["OperationCode"] = 16;
            correction["Items"][0]["ListCheckNum"] = "ct:self;cbn:455;cbd:2018-09-27;t:sellCorrection";
            var id = AddCommand(correction.ToString());
            RunUntilDone(NewSource(), id);
            Assert.Equal(2, Scalar("select Status from FrCommands where ID = ?", id));
            Assert.Contains("ЧЕК КОРРЕКЦИИ", File.ReadAllText(Path.Combine(dir, "journal.txt")));
        }

        [Fact]
        public void BrokenJsonRowIsFailedAndTheNextStillRuns()
        {
            // Truncated JSON. The source must give this row Status 3 and a JobResult that starts
            // with the parse-error text, and it must still print the next row.
            var broken = AddCommand("{\"OperationCode\": 4, ");
            var sale = AddCommand(Sale());
            RunUntilDone(NewSource(), broken, sale);
            Assert.Equal(3, Scalar("select Status from FrCommands where ID = ?", broken));
            Assert.StartsWith("Ошибка разбора команды", (string)Scalar("select JobResult from FrCommands where ID = ?", broken));
            Assert.Equal(2, Scalar("select Status from FrCommands where ID = ?", sale));
        }
    }
}
