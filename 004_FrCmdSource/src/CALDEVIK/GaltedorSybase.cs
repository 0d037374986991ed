/*
 * Polls a SQL Anywhere database for print commands addressed to this module and runs them on the
 * fiscal printer. Start records the module in RegServices and starts a timer whose ticks call
 * CmdWatcher. Each tick opens one connection and drains all new commands in ID order. Each row
 * moves from new to in-work before printing, then to done or failed, with the printer's result
 * fields written back. A monitor on _sync stops ticks from overlapping and lets Stop wait for the
 * current command before marking the module stopped. Every query uses positional ? parameters
 * built by Command.
 */
using FiscalPrinter;
using iAnywhere.Data.AsaClient;
using Newtonsoft.Json;
using PMSDefinitions;
using SbpContract;
using Serilog;
using System;
using System.Threading;
using System.Timers;

namespace FrCmdSource.CALDEVIK
{
    /// <summary>
    /// Источник команд - база данных (SQL Anywhere). При старте отмечает модуль в регистрационной
    /// карте RegServices, затем каждые Freeze мс забирает новые команды своего AppModuleId из
    /// FrCommands (чек в JSON), печатает их и записывает результат в строку команды.
    /// </summary>
    public class GaltedorSybase : ICmdSource
    {
        // Состояния строки FrCommands.Status
        const int CmdNew = 0;
        /// <summary>
        /// Rows move 0 → 1 before printing, then to 2 or 3. NextCmd selects only 0, so a row left
        /// at 1 by a failure is never picked up again automatically.
        /// </summary>
        const int CmdInWork = 1;
        const int CmdDone = 2;
        const int CmdFailed = 3;
        // Статус модуля в RegServices.Status
        const string StatusStarted = "Запущен";
        const string StatusStopped = "Остановлен";

        IFiscalPrinter _fr;
        Serilog.ILogger _log;
        AsaConfiguration _cfg;
        ISbpExtension _sbp;

        System.Timers.Timer _timer;
        /// <summary>
        /// Read by the timer thread in the drain loop and cleared by Stop on another thread.
        /// Clearing it ends the loop once the current command is done.
        /// </summary>
        volatile bool _running;
        // Один опрос за раз: следующий тик таймера пропускается, пока печатается команда.
        readonly object _sync = new object();

        /// <summary>
        /// The ref arguments are only read; their values are copied into fields, so later
        /// reassignment of the caller's variables does not affect this instance.
        /// </summary>
        public GaltedorSybase(ref IFiscalPrinter printer, ref Serilog.ILogger log, ref AsaConfiguration asaConfiguration, ref ISbpExtension sbp)
        {
            _fr = printer;
            _log = log;
            _cfg = asaConfiguration;
            _sbp = sbp;
        }

        public void Start()
        {
            try
            {
                // EasyTest's reply is used as the device description in RegServices and in the
                // log. If it throws, or MarkStart throws a non-database error, the catch logs it
                // and the timer is never started.
                var res = _fr.EasyTest(@"Используется ФР: ");
                MarkStart(res);

                _running = true;
                // Freeze is the interval in milliseconds. A value of 0 or less makes the Timer
                // constructor throw, which the catch logs. Elapsed fires on thread-pool threads,
                // so a tick can arrive while another is still printing.
                _timer = new System.Timers.Timer(_cfg.Freeze);
                _timer.Elapsed += CmdWatcher;
                _timer.Start();
                _log.Information("Источник GaltedorSybase запущен! {res} Опрос БД каждые {Freeze} мс. СБП: {Sbp}", res, _cfg.Freeze, _sbp?.Title ?? "-");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Ошибка при запуске источника GaltedorSybase");
            }
        }

        public void CmdWatcher(object source, ElapsedEventArgs e)
        {
            // TryEnter does not wait: a tick that finds another tick, or Stop, holding _sync
            // returns at once, so ticks do not pile up.
            if (!Monitor.TryEnter(_sync))
                return;
            try
            {
                using (var con = new AsaConnection(_cfg.ConnectionString))
                {
                    con.Open();
                    int id;
                    // Keeps taking the lowest new ID until none is left or Stop clears _running. A
                    // burst of rows is therefore printed within one tick rather than one per
                    // interval.
                    while (_running && (id = NextCmd(con)) > 0)
                        RunCmd(con, id);
                }
            }
            catch (Exception ex)
            {
                // Any error ends this tick, including a SQL failure inside RunCmd. The row
                // involved may stay at status 1, and the next tick moves on to the remaining new
                // rows.
                _log.Error(ex, "Ошибка при получении команд из БД!");
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }

        public void Stop()
        {
            // Order matters. Clearing _running ends the drain loop, stopping the timer prevents
            // new work, and taking _sync waits for a command still printing before RegServices is
            // marked stopped.
            _running = false;
            _timer?.Stop();
            _timer?.Dispose();
            // Дожидаемся окончания текущей команды
            lock (_sync)
            {
                MarkStop();
            }
            _log.Information("Источник GaltedorSybase остановлен!");
        }

        /// <summary>
        /// Отметка данного модуля в RegServices: строка модуля ищется по InterfaceId и AppModuleId
        /// (SubInterfaceId); пишутся хост, адрес, время запуска, описание ФР и версия модуля.
        /// </summary>
        void MarkStart(string description)
        {
            try
            {
                using (var con = new AsaConnection(_cfg.ConnectionString))
                {
                    con.Open();
                    // One timestamp is used for both Registration and LastUpdate, so the two match
                    // on start.
                    var now = DateTime.Now;
                    var version = typeof(GaltedorSybase).Assembly.GetName().Version.ToString();
                    // Freeze divided by 1000, so the row stores the poll interval in seconds.
                    var dbInterval = _cfg.Freeze / 1000;
                    // Update first, and insert only when no row matched. Repeated starts therefore
                    // reuse one row per InterfaceId/AppModuleId pair. Host receives the current
                    // user name.
                    var cmd = Command(con, "update RegServices set Host = ?, IP = ?, Registration = ?, Description = ?, Status = ?, LastUpdate = ?, DbInterval = ?, VersionModule = ? where InterfaceId = ? and SubInterfaceId = ?",
                        _cfg.CurrentUserName, _cfg.LocalIp, now, description, StatusStarted, now, dbInterval, version, _cfg.InterfaceId, _cfg.AppModuleId);
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        Command(con, "insert into RegServices (InterfaceId, SubInterfaceId, Host, IP, Registration, Description, Status, LastUpdate, DbInterval, VersionModule) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                            _cfg.InterfaceId, _cfg.AppModuleId, _cfg.CurrentUserName, _cfg.LocalIp, now, description, StatusStarted, now, dbInterval, version).ExecuteNonQuery();
                    }
                    _log.Information("Модуль {AppModuleId} отмечен в RegServices: {Status}", _cfg.AppModuleId, StatusStarted);
                }
            }
            catch (AsaException ex)
            {
                // Only database errors are caught here; Start still goes on to start the timer.
                _log.Error(ex, "Ошибка при отметке модуля в БД!");
            }
        }

        void MarkStop()
        {
            try
            {
                using (var con = new AsaConnection(_cfg.ConnectionString))
                {
                    con.Open();
                    // Only Status and LastUpdate change, so host, address, version and
                    // registration time from the last start remain. If no row exists, nothing is
                    // inserted.
                    Command(con, "update RegServices set Status = ?, LastUpdate = ? where InterfaceId = ? and SubInterfaceId = ?",
                        StatusStopped, DateTime.Now, _cfg.InterfaceId, _cfg.AppModuleId).ExecuteNonQuery();
                    _log.Information("Модуль {AppModuleId} отмечен в RegServices: {Status}", _cfg.AppModuleId, StatusStopped);
                }
            }
            catch (AsaException ex)
            {
                _log.Error(ex, "Ошибка при отметке остановки модуля в БД!");
            }
        }

        /// <summary>
        /// ID первой новой команды данного модуля, 0 - команд нет.
        /// </summary>
        int NextCmd(AsaConnection con)
        {
            // "select first" returns at most one row, and ordering by ID runs commands in
            // ascending ID order.
            var res = Command(con, "select first ID from FrCommands where AppModuleId = ? and Status = ? order by ID",
                _cfg.AppModuleId, CmdNew).ExecuteScalar();
            // ExecuteScalar gives null when no row matches, which becomes 0. CmdWatcher stops at 0
            // or below, so only positive IDs are ever run.
            return res == null ? 0 : (int)res;
        }

        void RunCmd(AsaConnection con, int id)
        {
            // Команда берётся в работу до печати, чтобы после сбоя документ не напечатался повторно.
            Command(con, "update FrCommands set Status = ? where ID = ?", CmdInWork, id).ExecuteNonQuery();
            // The "as string" cast gives null for a NULL or non-text Receipt. DeserializeObject
            // then throws, and the row is marked failed below. An empty string deserializes to
            // null and is caught by the check after it.
            var json = Command(con, "select Receipt from FrCommands where ID = ?", id).ExecuteScalar() as string;
            // The full JSON is logged only when LogOnCode equals "007"; otherwise only the
            // operation line below is written.
            if ("007".Equals(_cfg.LogOnCode))
                _log.Information("Получена команда {ID}: {Req}", id, json);

            Receipt receipt;
            try
            {
                receipt = JsonConvert.DeserializeObject<Receipt>(json);
                if (receipt == null)
                    throw new JsonSerializationException("пустая команда");
            }
            catch (Exception ex)
            {
                _log.Error("Команда {ID} не разобрана: {Message}", id, ex.Message);
                // ResultCode -1 marks a command that failed before the printer was called.
                Command(con, "update FrCommands set Status = ?, ResultCode = ?, JobResult = ? where ID = ?",
                    CmdFailed, -1, "Ошибка разбора команды: " + ex.Message, id).ExecuteNonQuery();
                return;
            }

            _log.Information("Команда {ID}: {Operation}", id, FpCmdCode.FpCmdCodeDescription(receipt.OperationCode));
            bool fSuccess;
            try
            {
                // The result fields written back below are read from the receipt as it stands
                // after this call.
                fSuccess = _fr.PrintReceipt(ref receipt);
            }
            catch (Exception ex)
            {
                // A thrown exception still ends up in the row: JobResult carries the message, the
                // status becomes failed, and the other fields keep whatever the receipt held.
                receipt.JobResult = "Ошибка при печати чека: " + ex.Message;
                _log.Error(ex, "Проблемы при печати чека");
                fSuccess = false;
            }

            // The status is chosen from fSuccess alone. ResultCode and the fiscal document fields
            // are copied as they are.
            Command(con, "update FrCommands set Status = ?, ResultCode = ?, JobResult = ?, FiscalDocNumber = ?, DocumentFiscalSign = ?, DocumentDateTime = ? where ID = ?",
                fSuccess ? CmdDone : CmdFailed, receipt.ResultCode, receipt.JobResult, receipt.FiscalDocNumber, receipt.DocumentFiscalSign, receipt.DocumentDateTime, id).ExecuteNonQuery();
            // After a successful print, the pause below blocks this tick for FinishTimeOut seconds
            // before the next command, and blocks Stop with it. For example, 3 gives 3000 ms.
            _log.Information("Команда {ID} выполнена: {Success} {JobResult} ФД: {FiscalDocNumber}", id, fSuccess, receipt.JobResult, receipt.FiscalDocNumber);

            // Ожидание после окончания печати документа
            if (fSuccess && _cfg.FinishTimeOut > 0)
                Thread.Sleep(_cfg.FinishTimeOut * 1000);
        }

        /// <summary>
        /// Binds the command to con and adds one parameter per value, named p0, p1 and so on. The ?
        /// placeholders are filled in the order the parameters are added, so values must follow the
        /// placeholder order in the SQL.
        /// </summary>
        static AsaCommand Command(AsaConnection con, string sql, params object[] values)
        {
            var cmd = new AsaCommand
            {
                CommandText = sql,
                Connection = con
            };
            var n = 0;
            foreach (var value in values)
                cmd.Parameters.Add(new AsaParameter("p" + n++, AsaDbTypeOf(value))).Value = value;
            return cmd;
        }

        /// <summary>
        /// int maps to Integer and DateTime to TimeStamp. Any other value, null included, is sent
        /// as VarChar.
        /// </summary>
        static AsaDbType AsaDbTypeOf(object value)
        {
            if (value is int)
                return AsaDbType.Integer;
            if (value is DateTime)
                return AsaDbType.TimeStamp;
            return AsaDbType.VarChar;
        }
    }
}
