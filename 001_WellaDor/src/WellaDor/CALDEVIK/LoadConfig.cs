/*
 * Reads application settings from the app config and returns each through a static getter with a
 * fixed default. The static constructor builds the shared Serilog logger on the first use of the
 * class. It does this before any other code here can log: it reads the module id, token, level and
 * file settings, and, when the command source is the database, it queries a hotel name. That name
 * and the process file version go into every event through ServiceDetailsEnricher. Most getters
 * read AppSettings on each call and cache nothing, and their TryParse calls turn a malformed value
 * into 0 or false rather than the default. The VAT and SNO defaults and the SNO flag can fall back
 * to CfgDict queries, each over a fresh connection, and report AsaException through Log.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Management;
using Serilog;
using Serilog.Core;
using iAnywhere.Data.AsaClient;
using Serilog.Events;

namespace WellaDor.CALDEVIK
{
    public class LoadConfig
    {

        /// <summary>
        /// Null until the static constructor assigns it. The helpers that constructor calls
        /// (connection string, token, level, directory, FR type, retained count) run before it
        /// exists and must not log through it.
        /// </summary>
        public static Serilog.ILogger Log = null;             //Логгер работы плагина
        /// <summary>
        /// Assigned once in the static constructor from GetAppModuleId: 1 when the key is absent, 0
        /// when it is present but not an integer.
        /// </summary>
        public static readonly int AppModuleId;

        /// <summary>
        /// Shared printer slot that nothing in this class assigns, so it holds null until it is set
        /// from outside.
        /// </summary>
        public static FiscalPrinter.IFiscalPrinter _printer;
        /// <summary>
        /// Also never assigned here; it stays null until set from outside.
        /// </summary>
        public static FrCmdSource.ICmdSource _cmdSource;       //Источник команд для Мануала, сделал так потому что принтер виден в Мануале тоже


        // сделал подготовку конфигурации статическим методом, так как нужно 
        // вывести инфу о загрузке в лог еще до загрузки всех плагинов
        public static int GetAppModuleId()
        {
            // The default 1 survives only when the key is missing, because TryParse writes 0 into
            // ret on failure. So "abc" or an empty value yields 0.
            int ret = 1;
            // This local string shares its name with the static AppModuleId field and shadows it
            // inside the method.
            string AppModuleId = ConfigurationManager.AppSettings["AppModuleId"];
            if (AppModuleId != null)
                Int32.TryParse(AppModuleId, out ret);
            return ret;
        }

        /// <summary>
        /// Runs once, before the first access to any static member, so a getter call or a read of
        /// Log from outside first builds the logger. The helpers it calls run while Log is still
        /// null, which is why the database error below is kept in logmessage and written only after
        /// the logger exists.
        /// </summary>
        static LoadConfig()
        {
            AppModuleId = LoadConfig.GetAppModuleId();

            // Log still holds null from its field initializer at this point, so this branch runs
            // on the single pass of the constructor.
            if (Log == null)
            {
                string LogToken = LoadConfig.GetLogToken();
                var LogLevel = LoadConfig.GetLogLevel();
                // "-" stays as the hotel label when the command source is not the database or when
                // the lookup fails.
                var deviceHotel = "-";
                string logmessage = "";
                // The match is exact and case-sensitive; any other CmdSource skips the database
                // query.
                if (LoadConfig.GetCmdSource().Equals("GaltedorSybase"))
                {
                    // Only AsaException is caught here. Any other exception leaves the static
                    // constructor and appears as a TypeInitializationException on this access and
                    // every later one.
                    try
                    {
                        using AsaConnection con = new AsaConnection(GetConnectionString());
                        con.Open();

                        AsaCommand cmd = new AsaCommand
                        {
                            CommandText = "select first HOTELWEB from INITINFO",
                            Connection = con
                        };

                        // The first HOTELWEB value becomes the Hotel property on every log event
                        // for the rest of the process.
                        deviceHotel = (string)cmd.ExecuteScalar();

                        con.Close();
                    }
                    catch (AsaException e)
                    {
                        // The message is deferred rather than logged, because Log is not built
                        // yet.
                        logmessage = "Ошибка при получении HotelWeb информации: " + e.Message;
                    }
                }
                // Both values stay fixed for the process lifetime. The enricher attaches them to
                // each event as Hotel and Version, which both output templates print.
                var deviceEnricher = new ServiceDetailsEnricher()
                {
                    ServiceHotel = deviceHotel,
                    ServiceVersion = "ver. " + Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion
                };

                // When the LUID key is absent, GetLogToken returns its non-empty default, so this
                // branch is taken. Only a LUID set to an empty string selects the file-only logger
                // below.
                if (LogToken.Length > 0)
                {

                    // The logger lets every level through and each sink filters on its own.
                    // Logentries receives only events at or above GetLogLevel, while the rolling
                    // file takes everything from Verbose up. The file name is the log directory
                    // plus "i", FRType and "-{Date}.log", and up to GetRetainedCount files are
                    // kept.
                    Log = new LoggerConfiguration()
                        .MinimumLevel.Verbose()

                        .Enrich.With(deviceEnricher)
                        .Enrich.With(new Serilog.Enrichers.MachineNameEnricher())
                        .Enrich.With(new Serilog.Enrichers.EnvironmentUserNameEnricher())

                        .WriteTo.Logentries(LogToken, true, 50,
                                    null,
                                     restrictedToMinimumLevel: LogLevel
                                    , outputTemplate: "{Timestamp:dd.MM.yyyy HH:mm:ss.fff} ({Version}) <{Hotel}> [{Level}]  {EnvironmentUserName} {MachineName} {Message}{NewLine}{Exception}"
                                    )
                        .WriteTo.RollingFile(LoadConfig.GetLogFileDir() + "i" + LoadConfig.GetFrType() + "-{Date}.log", LogEventLevel.Verbose,
                                    "{Timestamp:dd.MM.yyyy HH:mm:ss.fff} ({Version}) <{Hotel}> [{Level}] {EnvironmentUserName} {MachineName} {Message}{NewLine}{Exception}"
                                    , retainedFileCountLimit: LoadConfig.GetRetainedCount()

                        )

                        .CreateLogger();
                }
                else
                { // Если LUID не указан, отправлять в logentries не будем
                    // Same enrichers and rolling file as the branch above, without the Logentries
                    // sink. The directory is joined with no separator, so a FileLogDir of
                    // "D:\Logs" without its trailing backslash produces
                    // D:\LogsiVirtualFiscalPrinter-<date>.log.
                    Log = new LoggerConfiguration()
                        .MinimumLevel.Verbose()

                         .Enrich.With(deviceEnricher)
                        .Enrich.With(new Serilog.Enrichers.MachineNameEnricher())
                        .Enrich.With(new Serilog.Enrichers.EnvironmentUserNameEnricher())

                        .WriteTo.RollingFile(LoadConfig.GetLogFileDir() + "i" + LoadConfig.GetFrType() + "-{Date}.log", LogEventLevel.Verbose,
                                    "{Timestamp:dd.MM.yyyy HH:mm:ss.fff}  ({Version}) <{Hotel}> [{Level}] {EnvironmentUserName} {MachineName} {Message}{NewLine}{Exception}"
                                    , retainedFileCountLimit: LoadConfig.GetRetainedCount()

                        )

                        .CreateLogger();
                }


                // These start-up lines go straight to the sinks just configured, so they show
                // which sinks are live.
                Log.Information("...");
                Log.Information("Create LoadConfig()!");
                // Writes the deferred hotel lookup error now that Log exists.
                if (logmessage.Length > 0)
                {
                    Log.Error(logmessage);
                }
                // ON reflects a non-empty token, and that includes the built-in default used when
                // LUID is absent.
                string LUIDStatus = LogToken.Length > 0 ? " ON!" : " OFF!";
                Log.Information("LUID " + LUIDStatus);

            }

        }

        public static string GetLogFileDir()
        {
            // The value is used directly as a prefix of the log file name, so a configured
            // directory needs its trailing backslash.
            string ret = @"C:\Galtedor\Logs\";
            string FileLogDir = ConfigurationManager.AppSettings["FileLogDir"];
            if (FileLogDir != null)
                ret = FileLogDir;

            return ret;
        }
        /// <summary>
        /// Falls back to the built-in data source when the "GaltedorConnStr" connection string
        /// entry is absent. That case is reported only through Trace, because this method can run
        /// before Log exists.
        /// </summary>
        public static string GetConnectionString()
        {
            string ret = @"Data Source=Galtedor32;POOLING=FALSE";
            // The ?. yields null when the named entry is missing, and null selects the default
            // above.
            string connectionstring = ConfigurationManager.ConnectionStrings["GaltedorConnStr"]?.ConnectionString;
            if (connectionstring != null)
                ret = connectionstring;
            else
                Trace.WriteLine(" Файл конфигурации отсутствует, или не настроен! Будут использоваться настройки по умолчанию");
            return ret;
        }

        public static string GetLogToken()
        {
            // Returned as it stands when LUID is missing; its length decides whether the
            // Logentries sink is built.
            string ret = "YOUR_LOGENTRIES_TOKEN";
            string LogToken = ConfigurationManager.AppSettings["LUID"];
            if (LogToken != null)
                ret = LogToken;
            return ret;
        }

        public static string GetViewerFileName()
        {
            string ret = "File.log";
            string ViewerFileName = ConfigurationManager.AppSettings["ViewerFileName"];
            if (ViewerFileName != null)
                ret = ViewerFileName;
            return ret;
        }

        public static string GetViewLogFileName()
        {
            // Rebuilds today's rolling log name from the same "i" + FRType prefix as the file
            // sink, with the date in yyyyMMdd form to match the sink's {Date}. For example:
            // iVirtualFiscalPrinter-yyyyMMdd.log. It uses local time and has no directory part.
            string ret = "i" + LoadConfig.GetFrType() + "-" + System.DateTime.Now.ToString("yyyyMMdd") + ".log";
            return ret;
        }

        public static int GetRetainedCount()
        {
            // 31 files are kept when the key is absent; a non-numeric value becomes 0 through
            // TryParse.
            int ret = 31;
            string RetainedFileCountLimit = ConfigurationManager.AppSettings["RetainedFileCountLimit"];
            if (RetainedFileCountLimit != null)
                Int32.TryParse(RetainedFileCountLimit, out ret);
            return ret;
        }

        public static Serilog.Events.LogEventLevel GetLogLevel()
        {
            int ret = 1; //Take all messages with level Debug or higher
            string LogLevel = ConfigurationManager.AppSettings["LogLevel"];
            // A TryParse failure gives 0, which casts to Verbose. No range check is made, so the
            // integer is cast to LogEventLevel as it is; for example "3" gives Warning.
            if (LogLevel != null)
                Int32.TryParse(LogLevel, out ret);
            return (Serilog.Events.LogEventLevel)(ret);
        }

        public static long GetLogMaxSize()
        {
            // The configured number is multiplied by 1000 in long arithmetic. The default 10485760
            // returns 10485760000, and a configured 5000 returns 5000000, with no int overflow.
            int ret = 10485760;
            string LogMaxSize = ConfigurationManager.AppSettings["LogMaxSize"];
            if (LogMaxSize != null)
                Int32.TryParse(LogMaxSize, out ret);
            return ret * 1000L;
        }

        /// <summary>
        /// The string "GaltedorSybase" selects the database paths in this class, both in the
        /// constructor and in the VAT and SNO defaults. The comparison is case-sensitive.
        /// </summary>
        public static string GetCmdSource()
        {
            string ret = "GaltedorSybase";     //По умолчанию источник - база данных
            string CmdSource = ConfigurationManager.AppSettings["CmdSource"];
            // Any present value, even an empty one, replaces the default and so turns off every
            // "GaltedorSybase" branch.
            if (CmdSource != null)
                ret = CmdSource;

            return ret;
        }

        public static string GetFrType()
        {
            // FRType is also part of the log file name, both in the static constructor and in
            // GetViewLogFileName, so the two names stay in step.
            string ret = "VirtualFiscalPrinter";
            string FRType = ConfigurationManager.AppSettings["FRType"];
            if (FRType != null)
                ret = FRType;

            return ret;
        }

        public static int[] GetJalrevexAppModuleIds()
        {
            // With this initial "0", an absent key returns a one-element array holding 0.
            string JalrevexAppModuleIds = "0";
            if (ConfigurationManager.AppSettings["JalrevexAppModuleIds"] != null)
                JalrevexAppModuleIds = ConfigurationManager.AppSettings["JalrevexAppModuleIds"];

            // Each comma-separated piece is parsed on its own. "3, 5,x" gives [3, 5, 0], because
            // TryParse accepts surrounding spaces and a failed piece becomes 0; an empty value
            // gives [0].
            string[] JalrevexAppSplited = JalrevexAppModuleIds.Split(',');
            int[] ret = new int[JalrevexAppSplited.Length];

            for (int i = 0; i < ret.Length; i++)
            {
                if (Int32.TryParse(JalrevexAppSplited[i], out var v))
                    ret[i] = v;
                else
                    ret[i] = 0;
            }
            return ret;
        }

        /// <summary>
        /// The tax position getters from here on share one shape: a fixed default, replaced by the
        /// integer under their own key. A key that is present but not numeric yields 0 rather than
        /// the default.
        /// </summary>
        public static int GetWithoutTaxPos() //NO_TAX = 4 // Параметр не облагается налогом
        {
            int ret = 4;

            if (ConfigurationManager.AppSettings["WithoutTax"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["WithoutTax"], out ret);

            return ret;
        }

        public static int GetTax20Pos() //TAX_20 = 7 // Параметр облагается НДС 20%
        {
            int ret = 7;

            if (ConfigurationManager.AppSettings["Tax20"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax20"], out ret);

            return ret;
        }

        public static int GetTax120Pos() //TAX_20_120 = 5 // Параметр облагается НДС 20/120
        {
            int ret = 5;

            if (ConfigurationManager.AppSettings["Tax120"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax120"], out ret);

            return ret;
        }

        public static int GetTax110Pos() //TAX_10_110 = 6 // Параметр облагается НДС 10/110
        {
            int ret = 6;

            if (ConfigurationManager.AppSettings["Tax110"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax110"], out ret);

            return ret;
        }
        public static int GetTax18Pos() //TAX_18 = 1 // Параметр облагается НДС 18%
        {
            int ret = 1;

            if (ConfigurationManager.AppSettings["Tax18"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax18"], out ret);

            return ret;
        }

        public static int GetTax10Pos() //TAX_10 = 2 // Параметр облагается НДС 10% 
        {
            int ret = 2;

            if (ConfigurationManager.AppSettings["Tax10"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax10"], out ret);

            return ret;
        }
        public static int GetTax0Pos() // Параметр облагается НДС 0%
        {
            int ret = 5;

            if (ConfigurationManager.AppSettings["Tax0"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax0"], out ret);

            return ret;
        }
        public static int GetTax12Pos() // Параметр облагается НДС 12% 
        {
            int ret = 1;

            if (ConfigurationManager.AppSettings["Tax12"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax12"], out ret);
            return ret;
        }

        public static int GetTax16Pos() // Параметр облагается НДС 16% 
        {
            int ret = 1;

            if (ConfigurationManager.AppSettings["Tax16"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax16"], out ret);
            return ret;
        }

        public static int GetTax5Pos() // Параметр облагается НДС 5% 
        {
            int ret = 7;

            if (ConfigurationManager.AppSettings["Tax5"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax5"], out ret);
            return ret;
        }

        public static int GetTax7Pos() // Параметр облагается НДС 7% 
        {
            int ret = 8;

            if (ConfigurationManager.AppSettings["Tax7"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax7"], out ret);
            return ret;
        }

        public static int GetTax105Pos() // Параметр облагается НДС 10/105 
        {
            int ret = 9;

            if (ConfigurationManager.AppSettings["Tax105"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax105"], out ret);
            return ret;
        }

        public static int GetTax107Pos() //TAX_10_107 = 10 // Параметр облагается НДС 10/107 
        {
            int ret = 10;

            if (ConfigurationManager.AppSettings["Tax107"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax107"], out ret);
            return ret;
        }

        public static int GetTax22Pos() //TAX_22 = 11 // Параметр облагается НДС 22% 
        {
            int ret = 11;

            if (ConfigurationManager.AppSettings["Tax22"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax22"], out ret);
            return ret;
        }

        public static int GetTax122Pos() //TAX_22_122 = 12 // Параметр облагается НДС 22/122 
        {
            int ret = 12;

            if (ConfigurationManager.AppSettings["Tax122"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Tax122"], out ret);
            return ret;
        }

        public static int GetTaxAdvancePos() //TAX_FROM_ADVANCE = 1 // Параметр значения НДС полученный из аванса
        {
            int ret = 1;

            if (ConfigurationManager.AppSettings["TaxAdvance"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["TaxAdvance"], out ret);
            return ret;
        }

        public static int GetVatDefault()
        {
            // -1 marks "not configured". Only that value, from an absent key or an explicit "-1",
            // lets the database be asked; a non-numeric value becomes 0 and is returned without
            // the lookup.
            int ret = -1;

            if (ConfigurationManager.AppSettings["VatDefault"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["VatDefault"], out ret);

            // On the database path, GetVatDefaultFromDb returns the CfgDict value, 0 for a NULL
            // IntVal, or -1 again when the row is missing or the query fails.
            if (ret == (-1) && LoadConfig.GetCmdSource().Equals("GaltedorSybase"))
                ret = LoadConfig.GetVatDefaultFromDb();


            return ret;
        }

        public static bool GetUseSnoFromDb()
        {
            // Stays false when the query fails, and also when no row exists, since
            // Convert.ToBoolean of a null object is false.
            bool ret = false;
            try
            {
                using AsaConnection con = new AsaConnection(GetConnectionString());
                // Opens a fresh connection on each call; nothing is kept between calls.
                con.Open();

                AsaCommand cmd = new AsaCommand
                {
                    CommandText = "select isnull(IntVal,0) from CfgDict where Title = ?",
                    Connection = con
                };

                // The value is bound to the single ? placeholder in CommandText.
                cmd.Parameters.Add(new AsaParameter("Title", AsaDbType.VarChar)).Value = "UseSNO";
                // Any non-zero IntVal gives true; 0, or NULL turned into 0 by isnull, gives false.
                ret = Convert.ToBoolean(cmd.ExecuteScalar());

                con.Close();
            }
            catch (AsaException e)
            {
                // Log is built by the static constructor before this method can run, so the error
                // reaches the configured sinks.
                LoadConfig.Log.Error(e, "Ошибка при получении признака использования СНО из БД!");
            }

            return ret;
        }

        public static int GetVatDefaultFromDb()
        {
            // -1 comes back unchanged when the query fails, and GetVatDefault then passes it on as
            // the unset value.
            int ret = -1;
            try
            {
                using AsaConnection con = new AsaConnection(GetConnectionString());
                con.Open();

                AsaCommand cmd = new AsaCommand
                {
                    CommandText = "select isnull(IntVal,0) from CfgDict where Title = ?",
                    Connection = con
                };

                cmd.Parameters.Add(new AsaParameter("Title", AsaDbType.VarChar)).Value = "VatDefault";
                // The unboxing cast expects the scalar to be a 32-bit integer. A row with NULL
                // IntVal yields 0 through isnull; no row keeps -1.
                ret = (int?)cmd.ExecuteScalar() ?? ret;

                con.Close();
            }
            catch (AsaException e)
            {
                LoadConfig.Log.Error(e, "Ошибка при получении ставки НДС по-умолчанию из БД!");
            }

            return ret;
        }

        public static int GetSnoDefault()
        {
            // The same sentinel rule as GetVatDefault: only -1 consults the database, here through
            // GetSnoDefaultFromDb.
            int ret = -1;

            if (ConfigurationManager.AppSettings["SnoDefault"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["SnoDefault"], out ret);

            if (ret == (-1) && LoadConfig.GetCmdSource().Equals("GaltedorSybase"))
                ret = LoadConfig.GetSnoDefaultFromDb();

            return ret;
        }

        public static int GetPaymentObjectDef()
        {
            // 4 when PaymentObjectDefault is absent; a non-numeric value gives 0.
            int ret = 4;

            if (ConfigurationManager.AppSettings["PaymentObjectDefault"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["PaymentObjectDefault"], out ret);

            return ret;
        }


        public static int GetSnoDefaultFromDb()
        {
            int ret = -1;
            try
            {
                using AsaConnection con = new AsaConnection(GetConnectionString());
                con.Open();

                AsaCommand cmd = new AsaCommand
                {
                    CommandText = "select isnull(IntVal,0) from CfgDict where Title = ?",
                    Connection = con
                };

                cmd.Parameters.Add(new AsaParameter("Title", AsaDbType.VarChar)).Value = "SnoDefault";
                // The same unboxing cast and fallback as GetVatDefaultFromDb: a missing row leaves
                // -1, and a NULL IntVal gives 0.
                ret = (int?)cmd.ExecuteScalar() ?? ret;

                con.Close();
            }
            catch (AsaException e)
            {
                LoadConfig.Log.Error(e, "Ошибка при получении СНО по-умолчанию из БД!");
            }

            return ret;
        }


        public static int GetCurrentDeviceIndex()
        {
            int ret = 0;

            if (ConfigurationManager.AppSettings["CurrentDeviceIndex"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["CurrentDeviceIndex"], out ret);
            return ret;
        }

        public static string GetLogOnCode()
        {
            // An empty string when LogOnCode is absent; a present value is returned unchanged,
            // empty or not.
            string ret = "";

            if (ConfigurationManager.AppSettings["LogOnCode"] != null)
                ret = ConfigurationManager.AppSettings["LogOnCode"];
            return ret;
        }

        public static int GetCurrentDeviceNumber()
        {
            int ret = 0;

            if (ConfigurationManager.AppSettings["CurrentDeviceNumber"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["CurrentDeviceNumber"], out ret);
            return ret;
        }

        public static int GetAgentMode()
        {
            int ret = 0;

            if (ConfigurationManager.AppSettings["AgentMode"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["AgentMode"], out ret);
            return ret;
        }

        public static bool GetEnableCheckSumm()
        {
            // Boolean.TryParse accepts only true or false, in any letter case, so values such as
            // "1" or "yes" leave ret false. The boolean getters below follow the same rule.
            bool ret = false;

            if (ConfigurationManager.AppSettings["EnableCheckSumm"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["EnableCheckSumm"], out ret);
            return ret;
        }

        public static bool ClearMarkingCodeValidationResult()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["ClearMarkingCodeValidationResult"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["ClearMarkingCodeValidationResult"], out ret);
            return ret;
        }

        public static bool JalrevexUseDefaultAgent()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["JalrevexUseDefaultAgent"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["JalrevexUseDefaultAgent"], out ret);
            return ret;
        }

        public static bool UseFullPrepaymentNDS()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["UseFullPrepaymentNDS"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["UseFullPrepaymentNDS"], out ret);
            return ret;
        }

        public static bool UseJalrevexLocalNDS()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["UseJalrevexLocalNDS"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["UseJalrevexLocalNDS"], out ret);
            return ret;
        }

        public static int GetMarkingCodeValidationTimeOut()
        {
            // 40 when absent; no unit conversion happens here.
            int ret = 40;

            if (ConfigurationManager.AppSettings["MarkingCodeValidationTimeOut"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["MarkingCodeValidationTimeOut"], out ret);
            return ret;
        }

        public static bool GetProcessOwnerLog()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["ProcessOwnerLog"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["ProcessOwnerLog"], out ret);
            return ret;
        }

        public static bool Use1192Tag()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["Use1192Tag"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["Use1192Tag"], out ret);
            return ret;
        }

        public static bool GetStatusInfoOn() //Включение запроса расширенного статуса фискального регистратора и флажка
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["StatusInfoON"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["StatusInfoON"], out ret);
            return ret;
        }

        public static int GetPortNumber() // № COM порта
        {
            int ret = 1;

            if (ConfigurationManager.AppSettings["PortNumber"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["PortNumber"], out ret);

            // The configured number is offset by 1000. The default 1 returns 1001, PortNumber 3
            // returns 1003, and a non-numeric value returns 1000.
            return 1000 + ret;
        }

        public static int GetPaymentTypeBank()
        {
            // 2 when Bank is absent; a non-numeric value gives 0.
            int ret = 2;

            if (ConfigurationManager.AppSettings["Bank"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Bank"], out ret);

            return ret;
        }


        public static int GetGaltedorManualCardPaymentType()
        {
            // The CreditCard setting (default 3) is the fallback for each manual card type, so
            // changing CreditCard moves every manual type that has no key of its own.
            int ret = LoadConfig.GetPaymentTypeCreditCard();

            // A present key replaces that fallback; a non-numeric one gives 0, not the credit card
            // type.
            if (ConfigurationManager.AppSettings["ManualCreditCard"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["ManualCreditCard"], out ret);

            return ret;
        }

        public static int GetFrManualCardPaymentType()
        {
            // Reads FRManualCreditCard, with the same CreditCard fallback.
            int ret = LoadConfig.GetPaymentTypeCreditCard(); ;

            if (ConfigurationManager.AppSettings["FRManualCreditCard"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["FRManualCreditCard"], out ret);

            return ret;
        }

        /// <summary>
        /// The _I, _II and _III variants repeat this pattern, each pair with its own
        /// ManualCreditCard_N and FRManualCreditCard_N keys.
        /// </summary>
        public static int GetGaltedorManualCardPaymentType_I()
        {
            int ret = LoadConfig.GetPaymentTypeCreditCard();

            if (ConfigurationManager.AppSettings["ManualCreditCard_I"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["ManualCreditCard_I"], out ret);

            return ret;
        }

        public static int GetFrManualCardPaymentType_I()
        {
            int ret = LoadConfig.GetPaymentTypeCreditCard(); ;

            if (ConfigurationManager.AppSettings["FRManualCreditCard_I"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["FRManualCreditCard_I"], out ret);

            return ret;
        }

        public static int GetGaltedorManualCardPaymentType_II()
        {
            int ret = LoadConfig.GetPaymentTypeCreditCard();

            if (ConfigurationManager.AppSettings["ManualCreditCard_II"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["ManualCreditCard_II"], out ret);

            return ret;
        }

        public static int GetFrManualCardPaymentType_II()
        {
            int ret = LoadConfig.GetPaymentTypeCreditCard(); ;

            if (ConfigurationManager.AppSettings["FRManualCreditCard_II"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["FRManualCreditCard_II"], out ret);

            return ret;
        }

        public static int GetGaltedorManualCardPaymentType_III()
        {
            int ret = LoadConfig.GetPaymentTypeCreditCard();

            if (ConfigurationManager.AppSettings["ManualCreditCard_III"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["ManualCreditCard_III"], out ret);

            return ret;
        }

        public static int GetFrManualCardPaymentType_III()
        {
            int ret = LoadConfig.GetPaymentTypeCreditCard(); ;

            if (ConfigurationManager.AppSettings["FRManualCreditCard_III"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["FRManualCreditCard_III"], out ret);

            return ret;
        }
        public static char GetCutChar()
        {
            char ret = (char)0x01;               //Символ переноса строки при печати многострочного текста в описании товара и т.п.

            if (ConfigurationManager.AppSettings["CutChar"] != null)
                ret = (Char)Byte.Parse(ConfigurationManager.AppSettings["CutChar"], System.Globalization.NumberStyles.HexNumber);

            return ret;
        }

        public static bool CheckReceiptRibbon() //Проверять обнаружен ли орпкиматель ЧЛ и в случае ошибки прекращать печать фискального документа
        {
            // True by default, but a malformed value such as "1" turns the check off, because
            // Boolean.TryParse writes false on failure.
            bool ret = true;

            if (ConfigurationManager.AppSettings["CheckReceiptRibbon"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["CheckReceiptRibbon"], out ret);

            return ret;
        }

        public static int GetCutRows() //Количество отступов перед полной отрезкой чека
        {
            int ret = 2;

            if (ConfigurationManager.AppSettings["CutRows"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["CutRows"], out ret);

            return ret;
        }


        public static int GetPaymentTypeCreditCard() //Тип оплаты Кредитная карта
        {
            // Also the fallback for every manual card payment type above.
            int ret = 3;

            if (ConfigurationManager.AppSettings["CreditCard"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["CreditCard"], out ret);

            return ret;
        }

        public static int GetFontType() //Номер шрифта
        {
            int ret = 1;

            if (ConfigurationManager.AppSettings["FontType"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["FontType"], out ret);

            return ret;
        }

        public static int GetFreeze() //Период ожидания (в секундах) гашения сообщения в диалоге
        {
            int ret = 3;

            if (ConfigurationManager.AppSettings["Freeze"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["Freeze"], out ret);

            // Seconds from the config are returned as milliseconds: the default 3 gives 3000.
            return ret * 1000;
        }

        public static int GetFinishTimeOut() //Ожидание после окончания печати документов для проверки нормального нового запроса (в секундах)
        {
            int ret = 0;

            if (ConfigurationManager.AppSettings["FinishTimeOut"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["FinishTimeOut"], out ret);

            // Returned as configured, without the millisecond scaling GetFreeze applies.
            return ret;
        }

        public static int GetQRDispPort() //Номер порта дисплея покупателя
        {
            int ret = 1;

            if (ConfigurationManager.AppSettings["QRDispPort"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["QRDispPort"], out ret);

            return ret;
        }

        public static int GetQRDispTimeOut() //Период ожидания (в секундах) перед гашением QR кода на дисплее покупателя
        {
            int ret = 5;

            if (ConfigurationManager.AppSettings["QRDispTimeOut"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["QRDispTimeOut"], out ret);

            // Returned as configured, not converted to milliseconds.
            return ret;
        }

        public static string GetWorkDir() //текущий каталог 
        {
            string[] s = Process.GetCurrentProcess().MainModule.FileName.Split('\\');

            // Returns the second-to-last path segment, the name of the folder holding the
            // executable: C:\Apps\Desk\app.exe yields "Desk". A path with no backslash would index
            // -1 and throw.
            return s[s.Length - 2];
        }

        public static string GetTrayTitle()
        {
            string ret = "";

            if (ConfigurationManager.AppSettings["TrayTitle"] != null)
                ret = ConfigurationManager.AppSettings["TrayTitle"];

            return ret;
        }

        public static string GetAgentType() // Тип агента
        {
            string ret = "another";

            if (ConfigurationManager.AppSettings["AgentType"] != null)
                ret = ConfigurationManager.AppSettings["AgentType"];
            return ret;
        }

        public static string GetConnectionType()
        {
            string ret = "COM";

            if (ConfigurationManager.AppSettings["ConnectionType"] != null)
                ret = ConfigurationManager.AppSettings["ConnectionType"];
            return ret;
        }

        public static string GetRemoteServerAddr() // адрес Remote сервера Windows Oracle
        {
            string ret = "";

            if (ConfigurationManager.AppSettings["RemoteServerAddr"] != null)
                ret = ConfigurationManager.AppSettings["RemoteServerAddr"];
            return ret;
        }

        public static string GetRemoteServerTimeout() // Timeout для соединения с Remote сервером Windows Oracle
        {
            // Kept as text, so the default "10000" has to be parsed wherever it is used.
            string ret = "10000";

            if (ConfigurationManager.AppSettings["RemoteServerTimeout"] != null)
                ret = ConfigurationManager.AppSettings["RemoteServerTimeout"];
            return ret;
        }

        public static string GetIPAddr()
        {
            string ret = "";

            if (ConfigurationManager.AppSettings["IPAddress"] != null)
                ret = ConfigurationManager.AppSettings["IPAddress"];
            return ret;
        }

        public static string GetIPPort()
        {
            // Also returned as text, "5555" by default.
            string ret = "5555";

            if (ConfigurationManager.AppSettings["IPPort"] != null)
                ret = ConfigurationManager.AppSettings["IPPort"];
            return ret;
        }

        public static string GetFFDVer()
        {
            string ret = "1.0";

            if (ConfigurationManager.AppSettings["FFD"] != null)
                ret = ConfigurationManager.AppSettings["FFD"];
            return ret;
        }

        public static string SubAdvanceTitle()
        {
            string ret = "";

            if (ConfigurationManager.AppSettings["SubAdvanceTitle"] != null)
                ret = ConfigurationManager.AppSettings["SubAdvanceTitle"];
            return ret;
        }

        public static string CountryCodeAlpha3()
        {
            string ret = "";

            if (ConfigurationManager.AppSettings["CountryCodeAlpha3"] != null)
                ret = ConfigurationManager.AppSettings["CountryCodeAlpha3"];
            return ret;
        }

        public static bool UseWebKassa()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["UseWebKassa"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["UseWebKassa"], out ret);

            return ret;
        }

        public static bool SetTimeZone()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["SetTimeZone"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["SetTimeZone"], out ret);

            return ret;
        }

        public static string LocalRNM()
        {
            string ret = "";

            if (ConfigurationManager.AppSettings["LocalRNM"] != null)
                ret = ConfigurationManager.AppSettings["LocalRNM"];
            return ret;
        }


        //Фискальный драйвер
        public static int GetScrollDocument()
        {
            int ret = 0;

            if (ConfigurationManager.AppSettings["ScrollDocument"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["ScrollDocument"], out ret);

            return ret;
        }

        public static int GetShtrihLogoHeight()
        {
            int ret = 0;

            if (ConfigurationManager.AppSettings["ShtrihLogoHeight"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["ShtrihLogoHeight"], out ret);

            return ret;
        }

        public static int GetShtrihRoundingSumm() //Округление сумм кассового чека при печати
        {
            int ret = 0;

            if (ConfigurationManager.AppSettings["ShtrihRoundingSumm"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["ShtrihRoundingSumm"], out ret);
            return ret;
        }

        public static bool UseCheckCut() //Обрезка кассового чека при печати
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["FPrintCheckCut"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["FPrintCheckCut"], out ret);


            return ret;
        }

        public static bool UseFullCutForAuthCheck()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["UseFullCutForAuthCheck"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["UseFullCutForAuthCheck"], out ret);
            return ret;
        }

        public static bool UseSno() //Включает приказ для ККМ на печать СНО
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["UseSno"] != null)
               Boolean.TryParse(ConfigurationManager.AppSettings["UseSno"], out ret);

            return ret;
        }

        //Если мы перешли на СНО - то должны по умолчанию печатать это приказом
        public static bool GetSno()
        {
            // Ignores UseSno and the database flag. It logs a Debug line on every call and returns
            // true.
            LoadConfig.Log.Debug("Признак использования СНО = true  ВСЕГДА! ");
            return true;
        }

        public static bool UseCustomCliche() //Использовать клише из конфига
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["UseCustomCliche"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["UseCustomCliche"], out ret);

            return ret;
        }

        public static bool PrintGuestInfoOnCheck() //Печатать информацию о личности гостя
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["PrintGuestInfoOnCheck"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["PrintGuestInfoOnCheck"], out ret);
            return ret;

        }

        public static bool PrintGuestPeriodsInfoOnCheck() //Печатать даты пребывания гостя
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["PrintGuestPeriodsInfoOnCheck"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["PrintGuestPeriodsInfoOnCheck"], out ret);
            return ret;
        }

        public static bool UseMillitaryPersonRef()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["UseMillitaryPersonRef"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["UseMillitaryPersonRef"], out ret);
            return ret;

        }

        public static bool UseAtolAuthPrint_50()
        {
            // True when absent; as with the other true-by-default flags, a malformed value turns
            // it off.
            bool ret = true;

            if (ConfigurationManager.AppSettings["UseAtolAuthPrint_50"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["UseAtolAuthPrint_50"], out ret);
            return ret;
        }

        public static bool AgentPrintOnlyINN()
        {
            bool ret = false;

            if (ConfigurationManager.AppSettings["AgentPrintOnlyINN"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["AgentPrintOnlyINN"], out ret);
            return ret;
        }

        public static bool VerificationMarkingCodeMode()     // Запрос статуса проверки кода товара при добавлении позиции в чек
        {
            // True when absent; a value Boolean.TryParse rejects yields false.
            bool ret = true;

            if (ConfigurationManager.AppSettings["VerificationMarkingCodeMode"] != null)
                Boolean.TryParse(ConfigurationManager.AppSettings["VerificationMarkingCodeMode"], out ret);
            return ret;
        }

        public static int GetFeedDocumentAmount()
        {
            int ret = 0;

            if (ConfigurationManager.AppSettings["FeedDocumentAmount"] != null)
                Int32.TryParse(ConfigurationManager.AppSettings["FeedDocumentAmount"], out ret);

            return ret;
        }

        #region local functions
        public static string GetLocalIp()
        {
            // Takes the last IPv4 address in the host entry's address list. With no IPv4 address,
            // FindLast returns null and ToString throws.
            return Array.FindLast(System.Net.Dns.GetHostEntry(string.Empty).AddressList, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString(); ;
        }

        public static string GetCurrentUserName()
        {
            System.Security.Principal.WindowsIdentity currentUsr = System.Security.Principal.WindowsIdentity.GetCurrent();

            if (currentUsr == null)
                return "Unknown";

            return currentUsr.Name;
        }
        #endregion

        /// <summary>
        /// Methods GetJalrevexWebSrvUri return WebService URI for current iAnyWhere WEB server  
        /// </summary>
        /// <returns></returns>

        public static string GetJalrevexWebSrvUri()
        {
            // Default endpoint used when JalrevexWebSrvUri is not configured.
            string ret = @"http://localhost:4216/";
            // A present value replaces the default without any check that it is a well-formed URI.
            string uri = ConfigurationManager.AppSettings["JalrevexWebSrvUri"];

            if (uri != null)
                ret = uri;

            return ret;
        }


        public static string GetSBPType() //битовая маска выбора диалога СБП
        {
            // The mask comes back as unparsed text, empty when SBPType is absent.
            string ret = "";

            if (ConfigurationManager.AppSettings["SBPType"] != null)
                ret = ConfigurationManager.AppSettings["SBPType"];

            return ret;
        }

        public static string GetPluginPathDir()
        {
            // The default is relative, so file APIs resolve it against the process's current
            // directory rather than the executable's folder.
            string ret = @".\SBPPlugIn\";
            string PluginPathDir = ConfigurationManager.AppSettings["PluginPathDir"];
            if (PluginPathDir != null)
                ret = PluginPathDir;

            return ret;
        }

    }

}
