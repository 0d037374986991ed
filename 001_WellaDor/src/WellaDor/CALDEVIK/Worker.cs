/*
 * Starts a fiscal-printer module. It builds a printer driver chosen by the configured printer
 * type, connects it to a command source chosen by the configured source name, and then starts the
 * source and an optional SBP plugin. The constructor loads SBP plugins through MEF from PluginSBP*
 * subdirectories and keeps the one whose Title matches the configured SBP type. That plugin is
 * passed to the GaltedorSybase source and is started after the source in Go; Out stops the source
 * first and the plugin second. Every setting is read from LoadConfig, and the MEF container and
 * import manager are static, so all Worker instances share them.
 */
using FiscalPrinter;
using FrCmdSource;
using PMSDefinitions;
using SbpContract;
using Serilog;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;

namespace WellaDor.CALDEVIK
{
    /// <summary>
    /// Holds the printer, command source and SBP plugin of one module run. The constructor prepares
    /// the plugin, Go creates and starts everything else, and Out shuts it down.
    /// </summary>
    internal class Worker
    {
        /// <summary>
        /// Assigned only in Go's first switch. It is then passed by ref to the command source, so
        /// that switch must run before the second one.
        /// </summary>
        IFiscalPrinter _printer;

        /// <summary>
        /// Stays null unless the command source is GaltedorSybase or JalrevexWebClient, and each
        /// use checks for null.
        /// </summary>
        ICmdSource _cmdSource;

        /// <summary>
        /// Null when no SBP type is configured or no loaded plugin has a matching Title. Every call
        /// on it is null-conditional, so the module runs without SBP.
        /// </summary>
        ISbpExtension _isbp;

        /// <summary>
        /// A static initializer, evaluated once before the class is first used. InitializeContainer
        /// scans only subdirectories of this path.
        /// </summary>
        static string dirCatalog = LoadConfig.GetPluginPathDir();

        /// <summary>
        /// Rebuilt on each InitializeContainer call, so a later Worker replaces the container that
        /// an earlier one created.
        /// </summary>
        static CompositionContainer container;

        /// <summary>
        /// Filled by ComposeParts in InitializeContainer and read by InitializeSbpPlugins to pick
        /// the plugin. It stays null if the SBP type is empty.
        /// </summary>
        static ImportSpbExtManager _importSpbExt;

        /// <summary>
        /// Any exception from plugin setup is caught and logged here, so construction still
        /// succeeds, _isbp may stay null, and Go can run without SBP.
        /// </summary>
        public Worker()
        {
            // The module-id log line sits inside the try, so it is written only when plugin
            // initialization did not throw.
            try
            {
                InitializeSbpPlugins();

                LoadConfig.Log.Information("Создание экземпляра модуля: {AppModuleId}", LoadConfig.AppModuleId);
            }
            catch (Exception ex)
            {
                LoadConfig.Log.Error(ex, "Ошибка при создании Worker");
            }
        }

        /// <summary>
        /// Инициализация плагинов СБП
        /// </summary>
        public void InitializeSbpPlugins()
        {
            // Инициализация только в случае выбора определенной модели терминала
            if (LoadConfig.GetSBPType().Length == 0) return;

            // Non-ReflectionTypeLoadException failures, such as a missing plugin directory, leave
            // InitializeContainer and reach the constructor's catch. The lines below are then
            // skipped.
            InitializeContainer();

            // SBP
            var plugin = _importSpbExt.ISbpExtCollection.Where(plg => LoadConfig.GetSBPType().Equals(plg.Value?.Title)).FirstOrDefault();
            // When no plugin matched, plugin is null and so is _isbp. Go and Out then skip every
            // SBP call.
            _isbp = plugin?.Value;

            // Простейший тест - вызов: Проброс подстроки через плагин
            var tmp = _isbp?.EasyTest(" СБП ");
            var strInfo = "Результат тестового запроса плагина СБП [" + LoadConfig.GetSBPType() + "]: " + tmp;
            // Written at Debug level, so it shows only when the logger allows that level.
            LoadConfig.Log?.Debug(strInfo);
        }

        /// <summary>
        /// Основной метод старта нашего модуля.
        /// </summary>
        public void Go()
        {
            // Stays -1 when the printer type matches no case and the virtual printer is used. In
            // that case GaltedorSybase receives InterfaceId -1.
            int Ifc = -1;

            StringBuilder LogOnTarget = new StringBuilder();

            // 1. Инициализация источника команд.
            //    Он же запускает клиент фискального регистратора.
            if (LoadConfig.GetProcessOwnerLog())
            {
                // Logs, for diagnostics, the accounts that run processes with this image name. It
                // does not change startup.
                GetProcessOwner("WellaDor.exe");
            }

            // The type string must match a case exactly (ordinal), so "fprint" falls to the
            // default and builds the virtual printer.
            switch (LoadConfig.GetFrType())
            {
                case "FPrint":
                    // Each setting is read from LoadConfig when this object is built, so later
                    // configuration changes do not reach the printer.
                    var frconfigfprint = new FPrintConfiguration()
                    {
                        AppModuleId = LoadConfig.GetAppModuleId(),
                        DeviceIndex = LoadConfig.GetCurrentDeviceIndex(),
                        DeviceNumber = LoadConfig.GetCurrentDeviceNumber(),
                        EnableCheckSumm = LoadConfig.GetEnableCheckSumm(),
                        PortNumber = LoadConfig.GetPortNumber(),
                        TaxAdvance = LoadConfig.GetTaxAdvancePos(),
                        Tax0Pos = LoadConfig.GetTax0Pos(),
                        Tax10Pos = LoadConfig.GetTax10Pos(),
                        Tax12Pos = LoadConfig.GetTax12Pos(),
                        Tax16Pos = LoadConfig.GetTax16Pos(),
                        Tax18Pos = LoadConfig.GetTax18Pos(),
                        Tax20Pos = LoadConfig.GetTax20Pos(),
                        Tax110Pos = LoadConfig.GetTax110Pos(),
                        Tax120Pos = LoadConfig.GetTax120Pos(),

                        PaymentTypeBank = LoadConfig.GetPaymentTypeBank(),
                        PaymentTypeManualCard = LoadConfig.GetGaltedorManualCardPaymentType(),
                        FrPaymentTypeCreditCard = LoadConfig.GetFrManualCardPaymentType(),
                        PaymentTypeManualCard_I = LoadConfig.GetGaltedorManualCardPaymentType_I(),
                        FrPaymentTypeCreditCard_I = LoadConfig.GetFrManualCardPaymentType_I(),
                        PaymentTypeManualCard_II = LoadConfig.GetGaltedorManualCardPaymentType_II(),
                        FrPaymentTypeCreditCard_II = LoadConfig.GetFrManualCardPaymentType_II(),
                        PaymentTypeManualCard_III = LoadConfig.GetGaltedorManualCardPaymentType_III(),
                        FrPaymentTypeCreditCard_III = LoadConfig.GetFrManualCardPaymentType_III(),
                        PaymentTypeCreditCard = LoadConfig.GetPaymentTypeCreditCard(),
                        CutChar = LoadConfig.GetCutChar(),
                        CheckReceiptRibbon = LoadConfig.CheckReceiptRibbon(),
                        CutRows = LoadConfig.GetCutRows(),
                        ScrollDocument = LoadConfig.GetScrollDocument(),
                        UseCheckCut = LoadConfig.UseCheckCut(),
                        UseSno = LoadConfig.GetSno(),
                        Freeze = LoadConfig.GetFreeze(),
                        VatDefault = LoadConfig.GetVatDefault(),
                        SnoDefault = LoadConfig.GetSnoDefault(),
                        PaymentObjectDef = LoadConfig.GetPaymentObjectDef(),
                        FFD = LoadConfig.GetFFDVer(),
                        UseFullCutForAuthCheck = LoadConfig.UseFullCutForAuthCheck(),
                        CmdSource = LoadConfig.GetCmdSource(),
                        Use1192Tag = LoadConfig.Use1192Tag(),
                        UseAtolAuthPrint_50 = LoadConfig.UseAtolAuthPrint_50(),
                        SubAdvanceTitle = LoadConfig.SubAdvanceTitle(),
                        MarkingCodeValidationTimeOut = LoadConfig.GetMarkingCodeValidationTimeOut(),
                        ClearMarkingCodeValidationResult = LoadConfig.ClearMarkingCodeValidationResult(),
                        UseJalrevexLocalNDS = LoadConfig.UseJalrevexLocalNDS(),
                        JalrevexUseDefaultAgent = LoadConfig.JalrevexUseDefaultAgent(),
                        UseFullPrepaymentNDS = LoadConfig.UseFullPrepaymentNDS(),
                        UseWebKassa = LoadConfig.UseWebKassa(),
                        LocalRNM = LoadConfig.LocalRNM(),
                        SetTimeZone = LoadConfig.SetTimeZone(),
                        WithoutTaxPos = LoadConfig.GetWithoutTaxPos(),
                    };

                    // Ifc is only read when the command source is GaltedorSybase, where it becomes
                    // InterfaceId.
                    Ifc = 63;
                    // Dumps the whole printer configuration as indented JSON at Verbose level, so
                    // the values actually used can be checked in the log.
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(frconfigfprint, Newtonsoft.Json.Formatting.Indented);
                    LoadConfig.Log.Verbose($"{Environment.NewLine}{json}");
                    var frconfigshtrih = Newtonsoft.Json.JsonConvert.DeserializeObject<ShtrihConfiguration>("{\"DeviceIndex\":0,\"EnableCheckSumm\":false,\"CutRows\":5,\"UseFullCutForAuthCheck\":false,\"AppModuleId\":1,\"PortNumber\":1005,\"DeviceNumber\":1,\"Tax18Pos\":3,\"Tax12Pos\":2,\"Tax10Pos\":2,\"Tax0Pos\":0,\"TaxAdvance\":1,\"PaymentTypeBank\":2,\"PaymentTypeManualCard\":101,\"FrPaymentTypeCreditCard\":3,\"PaymentTypeManualCard_I\":101,\"FrPaymentTypeCreditCard_I\":3,\"PaymentTypeManualCard_II\":101,\"FrPaymentTypeCreditCard_II\":3,\"PaymentTypeManualCard_III\":101,\"FrPaymentTypeCreditCard_III\":3,\"PaymentTypeCreditCard\":3,\"StatusInfoOn\":false,\"CutChar\":\"\\u0001\",\"CheckReceiptRibbon\":false,\"ScrollDocument\":0,\"UseCheckCut\":false,\"UseSno\":true,\"Freeze\":5000,\"VatDefault\":3,\"SnoDefault\":0,\"FFD\":\"1.05\"}");
                    // The logger and configuration are passed by ref into the driver constructor.
                    _printer = new FiscalPrinter.Devices.FPrinter(ref LoadConfig.Log, ref frconfigfprint);
                    break;

                // Besides the shared settings, this configuration adds the Tax5/7/105/107/22/122
                // positions, logo, cliche, font, guest-info and rounding settings.
                case "ShtrihM":
                    // The local is named frconfigshtrih1 to avoid a clash with frconfigshtrih,
                    // which is declared in the FPrint case; all case sections share one switch
                    // scope.
                    var frconfigshtrih1 = new ShtrihConfiguration()
                    {
                        AppModuleId = LoadConfig.GetAppModuleId(),
                        PortNumber = LoadConfig.GetPortNumber(),
                        DeviceNumber = LoadConfig.GetCurrentDeviceNumber(),
                        TaxAdvance = LoadConfig.GetTaxAdvancePos(),
                        Tax0Pos = LoadConfig.GetTax0Pos(),
                        Tax10Pos = LoadConfig.GetTax10Pos(),
                        Tax12Pos = LoadConfig.GetTax12Pos(),
                        Tax16Pos = LoadConfig.GetTax16Pos(),
                        Tax18Pos = LoadConfig.GetTax18Pos(),
                        Tax20Pos = LoadConfig.GetTax20Pos(),
                        Tax110Pos = LoadConfig.GetTax110Pos(),
                        Tax120Pos = LoadConfig.GetTax120Pos(),
                        Tax5Pos = LoadConfig.GetTax5Pos(),
                        Tax7Pos = LoadConfig.GetTax7Pos(),
                        Tax105Pos = LoadConfig.GetTax105Pos(),
                        Tax107Pos = LoadConfig.GetTax107Pos(),
                        Tax22Pos = LoadConfig.GetTax22Pos(),
                        Tax122Pos = LoadConfig.GetTax122Pos(),

                        PaymentTypeBank = LoadConfig.GetPaymentTypeBank(),
                        PaymentTypeManualCard = LoadConfig.GetGaltedorManualCardPaymentType(),
                        FrPaymentTypeCreditCard = LoadConfig.GetFrManualCardPaymentType(),
                        PaymentTypeManualCard_I = LoadConfig.GetGaltedorManualCardPaymentType_I(),
                        FrPaymentTypeCreditCard_I = LoadConfig.GetFrManualCardPaymentType_I(),
                        PaymentTypeManualCard_II = LoadConfig.GetGaltedorManualCardPaymentType_II(),
                        FrPaymentTypeCreditCard_II = LoadConfig.GetFrManualCardPaymentType_II(),
                        PaymentTypeManualCard_III = LoadConfig.GetGaltedorManualCardPaymentType_III(),
                        FrPaymentTypeCreditCard_III = LoadConfig.GetFrManualCardPaymentType_III(),
                        PaymentTypeCreditCard = LoadConfig.GetPaymentTypeCreditCard(),
                        LogoHeight = LoadConfig.GetShtrihLogoHeight(),
                        UseCustomCliche = LoadConfig.UseCustomCliche(),
                        FeedDocumentAmount = LoadConfig.GetFeedDocumentAmount(),
                        PrintGuestInfoOnCheck = LoadConfig.PrintGuestInfoOnCheck(),
                        PrintGuestPeriodsInfoOnCheck = LoadConfig.PrintGuestPeriodsInfoOnCheck(),
                        UseMillitaryPersonRef = LoadConfig.UseMillitaryPersonRef(),
                        CutChar = LoadConfig.GetCutChar(),
                        CheckReceiptRibbon = LoadConfig.CheckReceiptRibbon(),
                        FontType = LoadConfig.GetFontType(),
                        CutRows = LoadConfig.GetCutRows(),
                        ScrollDocument = LoadConfig.GetScrollDocument(),
                        UseCheckCut = LoadConfig.UseCheckCut(),
                        UseSno = LoadConfig.GetSno(),
                        Freeze = LoadConfig.GetFreeze(),
                        VatDefault = LoadConfig.GetVatDefault(),
                        SnoDefault = LoadConfig.GetSnoDefault(),
                        PaymentObjectDef = LoadConfig.GetPaymentObjectDef(),
                        FFD = LoadConfig.GetFFDVer(),
                        CmdSource = LoadConfig.GetCmdSource(),
                        Use1192Tag = LoadConfig.Use1192Tag(),
                        ShtrihRoundingSumm = LoadConfig.GetShtrihRoundingSumm(),
                        UseAtolAuthPrint_50 = LoadConfig.UseAtolAuthPrint_50(),
                        AgentPrintOnlyINN = LoadConfig.AgentPrintOnlyINN(),
                        AgentType = LoadConfig.GetAgentType(),
                        SubAdvanceTitle = LoadConfig.SubAdvanceTitle(),
                        MarkingCodeValidationTimeOut = LoadConfig.GetMarkingCodeValidationTimeOut(),
                        ClearMarkingCodeValidationResult = LoadConfig.ClearMarkingCodeValidationResult(),
                        UseJalrevexLocalNDS = LoadConfig.UseJalrevexLocalNDS(),
                        JalrevexUseDefaultAgent = LoadConfig.JalrevexUseDefaultAgent(),
                        UseFullPrepaymentNDS = LoadConfig.UseFullPrepaymentNDS(),
                        UseWebKassa = LoadConfig.UseWebKassa(),
                        LocalRNM = LoadConfig.LocalRNM(),
                        SetTimeZone = LoadConfig.SetTimeZone(),
                        WithoutTaxPos = LoadConfig.GetWithoutTaxPos(),
                    };

                    // Ifc is only read when the command source is GaltedorSybase, where it becomes
                    // InterfaceId.
                    Ifc = 77;
                    // Same Verbose JSON dump as in the other printer cases, for this configuration
                    // type.
                    string jsonShtrih = Newtonsoft.Json.JsonConvert.SerializeObject(frconfigshtrih1, Newtonsoft.Json.Formatting.Indented);
                    LoadConfig.Log.Verbose($"{Environment.NewLine}{jsonShtrih}");
                    // Built the same way as the FPrint driver, by ref with the Shtrih
                    // configuration.
                    _printer = new FiscalPrinter.Devices.Shtrih(ref LoadConfig.Log, ref frconfigshtrih1);
                    break;

                // This driver also gets connection settings (connection type, remote server
                // address and timeout, IP address and port), which the other two drivers do not.
                case "AtolXFptr":
                    var frconfigatol = new Atol10XConfiguration()
                    {
                        AppModuleId = LoadConfig.GetAppModuleId(),
                        DeviceIndex = LoadConfig.GetCurrentDeviceIndex(),
                        DeviceNumber = LoadConfig.GetCurrentDeviceNumber(),
                        EnableCheckSumm = LoadConfig.GetEnableCheckSumm(),
                        PortNumber = LoadConfig.GetPortNumber(),
                        TaxAdvance = LoadConfig.GetTaxAdvancePos(),
                        Tax0Pos = LoadConfig.GetTax0Pos(),
                        Tax10Pos = LoadConfig.GetTax10Pos(),
                        Tax12Pos = LoadConfig.GetTax12Pos(),
                        Tax16Pos = LoadConfig.GetTax16Pos(),
                        Tax18Pos = LoadConfig.GetTax18Pos(),
                        Tax20Pos = LoadConfig.GetTax20Pos(),
                        PaymentTypeBank = LoadConfig.GetPaymentTypeBank(),
                        PaymentTypeManualCard = LoadConfig.GetGaltedorManualCardPaymentType(),
                        FrPaymentTypeCreditCard = LoadConfig.GetFrManualCardPaymentType(),
                        PaymentTypeManualCard_I = LoadConfig.GetGaltedorManualCardPaymentType_I(),
                        FrPaymentTypeCreditCard_I = LoadConfig.GetFrManualCardPaymentType_I(),
                        PaymentTypeManualCard_II = LoadConfig.GetGaltedorManualCardPaymentType_II(),
                        FrPaymentTypeCreditCard_II = LoadConfig.GetFrManualCardPaymentType_II(),
                        PaymentTypeManualCard_III = LoadConfig.GetGaltedorManualCardPaymentType_III(),
                        FrPaymentTypeCreditCard_III = LoadConfig.GetFrManualCardPaymentType_III(),
                        PaymentTypeCreditCard = LoadConfig.GetPaymentTypeCreditCard(),
                        CutChar = LoadConfig.GetCutChar(),
                        CheckReceiptRibbon = LoadConfig.CheckReceiptRibbon(),
                        CutRows = LoadConfig.GetCutRows(),
                        ScrollDocument = LoadConfig.GetScrollDocument(),
                        UseCheckCut = LoadConfig.UseCheckCut(),
                        UseSno = LoadConfig.GetSno(),
                        Freeze = LoadConfig.GetFreeze(),
                        VatDefault = LoadConfig.GetVatDefault(),
                        SnoDefault = LoadConfig.GetSnoDefault(),
                        PaymentObjectDef = LoadConfig.GetPaymentObjectDef(),
                        FFD = LoadConfig.GetFFDVer(),
                        UseFullCutForAuthCheck = LoadConfig.UseFullCutForAuthCheck(),
                        CmdSource = LoadConfig.GetCmdSource(),
                        PrintGuestInfoOnCheck = LoadConfig.PrintGuestInfoOnCheck(),
                        PrintGuestPeriodsInfoOnCheck = LoadConfig.PrintGuestPeriodsInfoOnCheck(),
                        Use1192Tag = LoadConfig.Use1192Tag(),
                        UseAtolAuthPrint_50 = LoadConfig.UseAtolAuthPrint_50(),
                        ConnectionType = LoadConfig.GetConnectionType(),
                        RemoteServerAddr = LoadConfig.GetRemoteServerAddr(),
                        RemoteServerTimeout = LoadConfig.GetRemoteServerTimeout(),
                        IPAddr = LoadConfig.GetIPAddr(),
                        IPPort = LoadConfig.GetIPPort(),
                        AgentPrintOnlyINN = LoadConfig.AgentPrintOnlyINN(),
                        AgentType = LoadConfig.GetAgentType(),
                        SubAdvanceTitle = LoadConfig.SubAdvanceTitle(),
                        MarkingCodeValidationTimeOut = LoadConfig.GetMarkingCodeValidationTimeOut(),
                        ClearMarkingCodeValidationResult = LoadConfig.ClearMarkingCodeValidationResult(),
                        UseJalrevexLocalNDS = LoadConfig.UseJalrevexLocalNDS(),
                        JalrevexUseDefaultAgent = LoadConfig.JalrevexUseDefaultAgent(),
                        UseFullPrepaymentNDS = LoadConfig.UseFullPrepaymentNDS(),
                        UseWebKassa = LoadConfig.UseWebKassa(),
                        LocalRNM = LoadConfig.LocalRNM(),
                        SetTimeZone = LoadConfig.SetTimeZone(),
                        WithoutTaxPos = LoadConfig.GetWithoutTaxPos(),
                    };

                    // Ifc is only read when the command source is GaltedorSybase, where it becomes
                    // InterfaceId.
                    Ifc = 63;
                    // Same Verbose JSON dump for the AtolXFptr configuration.
                    string jsonAtol = Newtonsoft.Json.JsonConvert.SerializeObject(frconfigatol, Newtonsoft.Json.Formatting.Indented);
                    LoadConfig.Log.Verbose($"{Environment.NewLine}{jsonAtol}");
                    _printer = new FiscalPrinter.Devices.AtolXFptr(ref LoadConfig.Log, ref frconfigatol);
                    break;

                // An unrecognised or empty printer type gets a virtual printer built without
                // configuration, and Ifc stays -1.
                default:
                    _printer = new FiscalPrinter.Devices.VirtualFiscalPrinter();
                    break;
            }

            // Reads the same CmdSource value that the printer configurations above also receive,
            // so the printer and the source see one setting.
            switch (LoadConfig.GetCmdSource())
            {
                // Only this source receives _isbp, so an SBP plugin takes part in command handling
                // only when commands come from the database.
                case "GaltedorSybase":

                    // 2. Отметка данного модуля.
                    //    Записываем в таблицу всяческие сведения:
                    //    имя задачи, используемые интерфейсы, время запуска, версию плагина и др.
                    var asaConfiguration = new AsaConfiguration()
                    {
                        InterfaceId = Ifc,
                        LockType = LoadConfig.GetFrType(),
                        LoadExtGuestInfo = LoadConfig.UseMillitaryPersonRef(),
                        AppModuleId = LoadConfig.AppModuleId,
                        ConnectionString = LoadConfig.GetConnectionString(),
                        Freeze = LoadConfig.GetFreeze(),
                        LogOnCode = LoadConfig.GetLogOnCode(),
                        FinishTimeOut = LoadConfig.GetFinishTimeOut(),
                        AgentMode = LoadConfig.GetAgentMode(),
                        AgentPrintOnlyINN = LoadConfig.AgentPrintOnlyINN(),
                        VerificationMarkingCodeMode = LoadConfig.VerificationMarkingCodeMode(),
                        LocalIp = LoadConfig.GetLocalIp(),
                        CurrentUserName = LoadConfig.GetCurrentUserName(),
                        UseWebKassa = LoadConfig.UseWebKassa(),
                        SetTimeZone = LoadConfig.SetTimeZone(),
                    };
                    // _printer, the logger, the configuration and _isbp are all passed by ref.
                    // _isbp may be null here when SBP is off.
                    _cmdSource = new FrCmdSource.CALDEVIK.GaltedorSybase(ref _printer, ref LoadConfig.Log, ref asaConfiguration, ref _isbp);
                    // Adds this branch's message to LogOnTarget; each source case adds its own
                    // text.
                    LogOnTarget.Append(@"Источник команд БД!");
                    LoadConfig.Log.Information("Источник команд БД!");
                    break;

                // This source is created without _isbp, even when an SBP plugin was loaded.
                case "JalrevexWebClient":
                    var jalrevexWebServerConfiguration = new JalrevexWebServerConfiguration() 
                    { 
                        Uri = LoadConfig.GetJalrevexWebSrvUri(),
                        UseSno = LoadConfig.UseSno(),
                        DevNums = LoadConfig.GetJalrevexAppModuleIds(),
                        LogOnCode = LoadConfig.GetLogOnCode(),
                        CurrDevNum = LoadConfig.GetAppModuleId(),
                        DeviceTitle = LoadConfig.GetFrType(),
                        QRDispPortNumber = LoadConfig.GetQRDispPort(),
                        QRDispTimeOut = LoadConfig.GetQRDispTimeOut(),
                        VerificationMarkingCodeMode = LoadConfig.VerificationMarkingCodeMode(),
                        UseWebKassa = LoadConfig.UseWebKassa(),
                        SetTimeZone = LoadConfig.SetTimeZone(),
                    };
                    // Receives the printer built by the first switch, by ref, together with the
                    // web-server settings.
                    _cmdSource = new FrCmdSource.CALDEVIK.JalrevexWebClient(ref _printer, ref LoadConfig.Log, ref jalrevexWebServerConfiguration);
                    LogOnTarget.Append(@"Источник команд Jalrevex web-client");
                    LoadConfig.Log.Information("Источник команд Jalrevex web-client");
                    break;

                // Only logs. No source object is created here, so _cmdSource stays null and the
                // branch after the switch is taken.
                case "UdpClient":
                    LogOnTarget.Append(@"Источник команд UDP-client");
                    LoadConfig.Log.Information("Источник команд UDP-client");
                    break;

                // An unknown name is logged both as text and as a structured property, and
                // _cmdSource stays null.
                default:
                    LogOnTarget.Append($"Неизвестный источник команд: {LoadConfig.GetCmdSource()}");
                    LoadConfig.Log.Information("Неизвестный источник команд: {CmdSource}", LoadConfig.GetCmdSource());
                    break;
            }

            // Старт нашего модуля.
            if (_cmdSource != null)
            {
                // Started before the SBP plugin below, so command handling is already running when
                // the plugin starts.
                _cmdSource.Start();

                // AppendLine adds to the text that the source switch already appended, which gives
                // one combined message.
                LogOnTarget.AppendLine(String.Format(@"Модуль {0} успешно запущен!", LoadConfig.AppModuleId));
                LoadConfig.Log.Information("Модуль {AppModuleId} успешно запущен!", LoadConfig.AppModuleId);
            }
            else
            {
                // Reached for UdpClient, an unknown source name, or a source constructor that
                // returned without assigning. Startup still continues to the SBP plugin.
                LoadConfig.Log.Information("Неопредлен источник, команды не будут обрабатываться!");
            }


            // Старт плагина СБП
            var _cfg = new EasyConfiguration();
            (_isbp)?.Start(ref LoadConfig.Log, ref _cfg);
        }

        /// <summary>
        /// Метод, корректно завершающий работу нашего модуля.
        /// </summary>
        public void Out()
        {
            // Null-conditional, so Out also works when Go never ran or created no source. The
            // source is stopped before the plugin.
            _cmdSource?.Stop();

            (_isbp)?.Stop(ref LoadConfig.Log);

            // Logged even when nothing was started, because it does not depend on either null
            // check.
            LoadConfig.Log.Information("Модуль {AppModuleId} завершил работу!", LoadConfig.AppModuleId);
        }

        public void GetProcessOwner(string processName)
        {
            // Doubles backslashes and escapes double quotes so the name fits inside the quoted WQL
            // literal. For example, a"b becomes a\"b, and "WellaDor.exe" passes through unchanged.
            var safeName = (processName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            var query = $"Select * from Win32_Process Where Name = \"{safeName}\"";
            // Both the searcher and the result collection are disposed by using declarations when
            // the method returns.
            using var searcher = new ManagementObjectSearcher(query);
            using var processList = searcher.Get();

            // The header is written only when at least one matching process exists. With no match,
            // nothing is logged.
            if (processList.Count > 0)
            {
                LoadConfig.Log.Debug(Environment.NewLine);
                LoadConfig.Log.Debug("Обнаружены запущенные модули под следующими пользователями:");
            }

            foreach (ManagementObject obj in processList)
            {
                // Two out slots for the WMI GetOwner method, which fills index 0 with the user
                // name and index 1 with the domain.
                var argList = new string[] { string.Empty, string.Empty };
                // GetOwner returns a numeric status code; 0 means the owner was read, and any
                // other value skips the entry silently.
                var returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                if (returnVal == 0)
                {
                    string Name = argList[1] + "\\" + argList[0];
                    LoadConfig.Log.Debug("    ***    " + Name);
                }
                // Each ManagementObject is disposed as soon as it has been read, not left until
                // the collection is disposed.
                obj.Dispose();
            }
        }

        /// <summary>
        /// Builds a MEF container from every DLL in the top-level subdirectories of dirCatalog
        /// whose names start with PluginSBP. It then composes those parts into a new import manager
        /// and logs what was found.
        /// </summary>
        static void InitializeContainer()
        {
            try
            {
                var _aggregateCatalog = new AggregateCatalog();

                // Only direct subdirectories are scanned. DLLs placed directly in dirCatalog or
                // nested deeper are not loaded, and with no match the catalog is empty.
                foreach (var item in Directory.EnumerateDirectories(dirCatalog, "PluginSBP*", SearchOption.TopDirectoryOnly))
                {
                    // Each matching subdirectory adds its own catalog, so plugins in several
                    // PluginSBP* folders are all offered together.
                    _aggregateCatalog.Catalogs.Add(new DirectoryCatalog(item, "*.dll"));
                }

                // Create the CompositionContainer with the parts in the catalog
                container = new CompositionContainer(_aggregateCatalog);

                // Fill the imports of this object
                _importSpbExt = new ImportSpbExtManager();
                // Attached before ComposeParts runs, so the handler is already in place during
                // composition.
                _importSpbExt.ImportSatisfied += (sender, e) =>
                {
                    LoadConfig.Log?.Information($"Статус PluginSBP*: " + e.Status);
                };

                // Fills the imports of _importSpbExt from the catalog parts. The resulting
                // collection is what InitializeSbpPlugins filters by Title.
                container.ComposeParts(_importSpbExt);

                // With an empty collection, only the "not found" message is logged, and _isbp
                // later ends up null.
                if (_importSpbExt.ISbpExtCollection.Any())
                {
                    LoadConfig.Log?.Information("Путь к директории PluginSBP*: {X}", dirCatalog);
                    LoadConfig.Log?.Information("Обнаружены следующие модули расширений:");
                    foreach (var item in _importSpbExt.ISbpExtCollection)
                    {
                        // Null entries are reported and skipped. The selection in
                        // InitializeSbpPlugins ignores them too, because their Title is null.
                        if (item.Value == null)
                        {
                            LoadConfig.Log?.Information("Что-то не так с PluginSBP*!!!");
                            continue;
                        }
                        // Logs title, author, description and version for each loaded plugin, so
                        // the configured SBP type can be compared with the available Titles.
                        LoadConfig.Log?.Information($"{item.Value.Title} [{item.Value.AuthorName}] ({item.Value.Description}) ver. {item.Value.Version}");
                    }

                }
                else
                {
                    LoadConfig.Log?.Information($"PluginSBP* не обнаружены!");
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Only type-load failures are caught here, one log entry per loader exception; any
                // other exception leaves the method.
                foreach (var l in ex.LoaderExceptions)
                {
                    // Each loader exception is logged with the same message, so the exception text
                    // tells the entries apart.
                    LoadConfig.Log?.Error(l, "Сбой при загрузке плагинов PluginSBP*");
                }
            }
        }
    }
}
