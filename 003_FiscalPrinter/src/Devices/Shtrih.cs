/*
 * Sets up a fiscal printer driver and prints 100% prepayment (advance) receipts on it. The
 * constructor opens a named shared-memory block and creates the driver. It then selects the
 * logical device, can write the time zone, and connects. It reads the registration and serial
 * numbers and logs a device summary, and it never throws out. Advance routes a receipt by the
 * configured FFD version string, and AdvanceFn105 does the whole receipt in order: cliche and
 * voucher text, opening a sale check, customer tags, one registered line, payment sums, agent
 * tags, closing, and copying the fiscal data back into the receipt. Every driver call follows one
 * pattern: its input properties are set first, and after the call the return value, ResultCode or
 * ResultCodeDescription is read, so the order of these assignments matters.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using DrvFRLib;
using PMSDefinitions;
using Serilog;


namespace FiscalPrinter.Devices
{
    public partial class  Shtrih: IFiscalPrinter
    {
        #region GlobalVariables

        /// <summary>
        /// Logger passed in by the caller. It is assigned before the try block, so the catch in the
        /// constructor can always use it.
        /// </summary>
        private ILogger Log;
        /// <summary>
        /// Configuration shared with the caller by reference. AdvanceFn105 changes LogoHeight in
        /// it, so that change stays for later receipts and for any other holder of the same object.
        /// </summary>
        ShtrihConfiguration ShtrihConfig;
        /// <summary>
        /// Capacity in bytes of the named shared-memory map created in the constructor.
        /// </summary>
        const int SizeStatusInfo = 4048;
        /// <summary>
        /// Named map that CreateOrOpen either creates or attaches to when another process has
        /// already created it under the same name.
        /// </summary>
        private MemoryMappedFile sharedMemory;
        /// <summary>
        /// View accessor over the whole shared-memory map.
        /// </summary>
        private MemoryMappedViewAccessor writer;
        /// <summary>
        /// Модель Фискального накопителя ККМ короткий вариант - без указанеия случая формирования ФД.
        /// </summary>
        public readonly string ModelKKM;
        /// <summary>
        /// Регистрационный номер Фискального накопителя.
        /// </summary>
        public readonly string ModelRNM;
        /// <summary>
        /// Driver object used by every operation. It stays null when its creation throws in the
        /// constructor, which is why the catch in AdvanceFn105 uses a null-conditional call on it.
        /// </summary>
        private DrvFR Driver;
        #endregion

        /// <summary>
        /// The two configuration assignments run before the try block. Every later step runs inside
        /// it, so a failure of any step is only logged, and the object is still built with whatever
        /// fields were set up to that point.
        /// </summary>
        public Shtrih(ref ILogger aLog, ref ShtrihConfiguration aShtrihConfiguration)
        {
            Log = aLog;
            ShtrihConfig = aShtrihConfiguration;

            try
            {
                #region shared memory access

                // If a map with this name already exists, CreateOrOpen attaches to it instead of
                // creating a new one, so several processes can share one status block.
                sharedMemory = MemoryMappedFile.CreateOrOpen("ShtrihM_FPOnlineInfo", SizeStatusInfo);
                writer = sharedMemory.CreateViewAccessor();
                Log.Debug("Участок разделяемой памяти успешно [для Shtrih] создан!");

                #endregion


                // Creates the driver through its coclass interface. This throws when the driver is
                // not registered on the machine, and the catch at the end of the constructor takes
                // that exception.
                Driver = new DrvFR();
                Driver.Password = 30;   // важно инициализировать переменную до вызова GetCountLD()
                // count keeps the value returned by this first GetCountLD call. Later it decides
                // whether LDIndex is set before EnumLD.
                var count = Driver.GetCountLD();
                // LDCount and DriverVersion are driver properties, read after the call above.
                Log.Debug("Количество ЛУ:{Count} Версия Драйвера ККТ: {V}", Driver.LDCount, Driver.DriverVersion);

                // Device 1 is left as the driver chose it. Only a different number, such as 3, is
                // written to LDNumber and applied with SetActiveLD.
                if (ShtrihConfig.DeviceNumber != 1) //Проверка - что в реальности выбрано стартовое ЛУ из конфигурации.
                {
                    Log.Debug("Попытка назначить ЛУ №: {L}", ShtrihConfig.DeviceNumber);
                    Driver.LDNumber = ShtrihConfig.DeviceNumber;
                    Driver.SetActiveLD();
                }
                // ResultCode holds the outcome of the last driver call: SetActiveLD when it ran,
                // otherwise GetCountLD. A non-zero code is logged and reported through StatusInfo,
                // and the setup goes on.
                if (Driver.ResultCode != 0)
                {
                    var errorInfo = $"Не удалось установить ЛУ №{ShtrihConfig.DeviceNumber} Код ошибки: [{Driver.ResultCode}]  {Driver.ResultCodeDescription}";
                    Log.Warning(errorInfo);
                    StatusInfo(errorInfo);
                }

                if (ShtrihConfig.SetTimeZone)
                {
                    (int TimeZoneNumber, string TimeZoneName) tzInfo = GetRussianTimeZoneNumber();
                    // The zone number is converted to text because it is written through
                    // ValueOfFieldString.
                    string timeZoneNumberString = tzInfo.TimeZoneNumber.ToString();
                    Log.Debug("Назначаем номер часовой зоны = {TimeZone}  инфо: {@TimeZoneInfo}", timeZoneNumberString, tzInfo);

                    Driver.TableNumber = 18;                // Таблица 18 обязательно для версий прошивки 1.9
                    Driver.FieldNumber = 25;                // Номер поля 
                    Driver.RowNumber = 1;                   // Номер строки
                    Driver.ValueOfFieldString = timeZoneNumberString;
                    // WriteTable takes its table, field, row and value from the four properties
                    // set just above, so all four must be assigned before this call.
                    var wtres = Driver.WriteTable();        // Запись значения
                    // A failed time zone write only logs a warning, and the constructor goes on.
                    if (wtres != 0)
                    {
                        Log.Warning("Не удалось назначить номер часовой зоны, причина: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }
                else
                {
                    Log.Debug("Принудительное назначение номера часовой зоны - отключено! (SetTimeZone = false)");
                }


                // A failed Connect is only logged. The reads below still run, and each one reports
                // its own failure.
                if (Driver.Connect() != 0)
                {
                    Log.Warning("Не удалось подключиться к ККМ, код: [{ResultCode}]  причина:  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                }

                // activeLd is only used in the summary logged after the device metrics are read.
                int activeLd = Driver.GetActiveLD();       // получить номер логического устройства
                if (Driver.ResultCode != 0)
                {
                    var errorInfo = $"Не получилось получить номер активного ЛУ: [{Driver.ResultCode}]  {Driver.ResultCodeDescription}";
                    Log.Warning(errorInfo);
                    StatusInfo(errorInfo);
                }

                // The source of the registration number depends on UseWebKassa: table 18 field 3
                // without it, table 2 field 22 with it. Only the path without WebKassa reads the
                // serial number here.
                if (!ShtrihConfig.UseWebKassa)
                {


                    #region RegistrationNumer



                    // Получить регистрационный номер (16 символов string)
                    Driver.TableNumber = 18;
                    Driver.FieldNumber = 3;
                    Driver.RowNumber = 1;

                    // ReadTable reads the cell chosen by the table, field and row set just above
                    // and puts the text in ValueOfFieldString.
                    var readResult = Driver.ReadTable();
                    if (readResult == 0)
                    {
                        var regNumber = Driver.ValueOfFieldString;
                        if (!string.IsNullOrEmpty(regNumber))
                        {
                            ModelRNM = regNumber;
                            Log.Debug("Получен РНМ из Таблицы 18 поле 3 = {T}", regNumber);
                        }
                        else
                        {
                            // When the cell reads fine but is empty, LocalRNM is used as it is,
                            // even if LocalRNM is empty too.
                            ModelRNM = ShtrihConfig.LocalRNM;
                            Log.Debug("Будет использоваться указанный в config файле LocalRNM = {LocalRNM} так как в Таблице 18 поле 3 оно отсутствует!", ShtrihConfig.LocalRNM);
                        }
                    }
                    else
                    {
                        Log.Warning("Не удалось получить РНМ: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        // When the read itself fails, LocalRNM is used only if it is non-empty.
                        // Otherwise ModelRNM keeps its default null.
                        if (!string.IsNullOrEmpty(ShtrihConfig.LocalRNM))
                        {
                            Log.Warning("Будет использоваться указанный в config файле LocalRNM = {LocalRNM}", ShtrihConfig.LocalRNM);
                            ModelRNM = ShtrihConfig.LocalRNM;
                        }
                    }


                    // серийный номер ФР
                    Driver.TableNumber = 18;
                    Driver.FieldNumber = 1;
                    Driver.RowNumber = 1;

                    // The same pattern again: table 18, field 1, row 1 holds the serial number.
                    readResult = Driver.ReadTable();
                    if (readResult == 0)
                    {
                        // frSn is a static member reached through the interface type, so this
                        // value is shared rather than kept per instance.
                        IFiscalPrinter.frSn = Driver.ValueOfFieldString;
                    }
                    else
                    {
                        Log.Warning("Не удалось получить РНМ: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }

                    #endregion

                }
                else
                { //Используется WebKassa.
                    //В этом случае получаем РНМ кассы из таблицы 2 Поле 22

                    // Получить регистрационный номер (16 символов string)
                    Driver.TableNumber = 2;
                    Driver.FieldNumber = 22;
                    Driver.RowNumber = 1;

                    // The same fallback rules as the table 18 path apply. In this branch frSn is
                    // not read, so it keeps whatever value it already had.
                    var readResult = Driver.ReadTable();
                    if (readResult == 0)
                    {
                        var regNumber = Driver.ValueOfFieldString;
                        if (!string.IsNullOrEmpty(regNumber))
                        {
                            ModelRNM = regNumber;
                            Log.Debug("Получен РНМ из Таблицы 2 поле 22 = {T}", regNumber);
                        }
                        else
                        {
                            ModelRNM = ShtrihConfig.LocalRNM;
                            Log.Debug("Будет использоваться указанный в config файле LocalRNM = {LocalRNM} так как в Таблице 2 поле 22 оно отсутствует!", ShtrihConfig.LocalRNM);
                        }
                    }
                    else
                    {
                        Log.Warning("Не удалось получить РНМ: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        if (!string.IsNullOrEmpty(ShtrihConfig.LocalRNM))
                        {
                            Log.Warning("Будет использоваться указанный в config файле LocalRNM = {LocalRNM}", ShtrihConfig.LocalRNM);
                            ModelRNM = ShtrihConfig.LocalRNM;
                        }
                    }
                }
                // ModelRNM can be null here, for example when the read failed and LocalRNM was
                // empty, or when a read threw before this point.
                Log.Debug("РНМ: {R}", ModelRNM);

                // GetDeviceMetrics fills UDescription and UModel. The summary below is logged only
                // when it succeeds, so ModelKKM stays null when it fails.
                Driver.GetDeviceMetrics();
                if (Driver.ResultCode != 0)
                {
                    var status = string.Format("Не удалось получить данные ККТ: [{0}]  {1}", Driver.ResultCode, Driver.ResultCodeDescription);
                    Log.Warning(status);
                    StatusInfo(status);
                }
                else
                {

                    // Only trailing spaces are cut, so "ABC   " becomes "ABC" and leading spaces
                    // stay.
                    ModelKKM = Driver.UDescription.TrimEnd(' ');

                    /* NOTE: DLL flaw: this should not be required, as the currently
                    * selected device by default is determined by local driver settings. */
                    if (count > 0)
                    {
                        // LDIndex is set to 1 only when the first GetCountLD returned a value
                        // above zero.
                        Driver.LDIndex = 1;
                    }
                    Driver.EnumLD();    // Перечислить доступные ЛУ

                    Log.Information(" * ----------------------------- *");

                    // GetCountLD is called again after EnumLD, before LDCount is written to the
                    // summary.
                    Driver.GetCountLD();
                    Log.Information("               Модель ККМ: {M}", ModelKKM);
                    Log.Information("         Номер модели ККМ: {M}", Driver.UModel);
                    Log.Information("          Общее кол-во ЛУ: {LDCount}", Driver.LDCount);
                    Log.Information("              Активное ЛУ: {activeLd}", activeLd);
                    Log.Information("                 LDNumber: {LDNumber}", Driver.LDNumber);
                    Log.Information("                   LDName: {LDName}", Driver.LDName);
                    Log.Information("              LDComNumber: {LDComNumber}", Driver.LDComNumber);
                    Log.Information("               LDBaudrate: {LDBaudrate}", Driver.LDBaudrate);
                    Log.Information("           LDComputerName: {LDComputerName}", Driver.LDComputerName);
                    Log.Information("                LDTimeout: {LDTimeout}", Driver.LDTimeout);
                    Log.Information("       Серийный номер ККМ: {SerialNumber}", IFiscalPrinter.frSn);
                    Log.Information("Регистрационный номер ККМ: {RNM}", ModelRNM);
                    Log.Information(" * ----------------------------- *");
                    // The success message is reported only on this path. Failures reported earlier
                    // through StatusInfo come before it.
                    StatusInfo($"ККМ {ModelKKM} s/n: {IFiscalPrinter.frSn} успешно подключена!");
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failure to create the driver, ends the setup here.
                // The fields not yet assigned keep their default values.
                Log.Error(e, "Ошибка при создании Shtrih()");
            }
        }

        #region OfflineFunctions


        /// <summary>
        /// Dispatch uses an exact string match, so a version such as "1.05 " with a trailing space
        /// falls to the default branch. The default branch logs a warning and returns false without
        /// touching the receipt.
        /// </summary>
        public override bool Advance(ref Receipt receipt)
        {
            bool res = false;
            switch (ShtrihConfig.FFD)
            {
                case "1.0":
                    res = AdvanceFn10(ref receipt);
                    break;
                case "1.05":
                    res = AdvanceFn105(ref receipt);
                    break;
                case "1.1":
                    // For "1.1" the method below always returns false and prints nothing.
                    res = AdvanceFn110(ref receipt);
                    break;
                case "1.2":
                    res = AdvanceFn1_2(ref receipt);
                    break;
                default:
                    Log.Warning("Необрабатываемая версия ФФД {Ffd}", ShtrihConfig.FFD);
                    break;
            }
            return res;
        }

        /// <summary>
        /// Prints a full prepayment sale receipt for FFD 1.05 from Items[0] alone, so any further
        /// items are ignored. Returns false on validation, open or close failure. A failed
        /// FNOperation records JobResult, cancels the open check and returns false.
        /// </summary>
        public bool AdvanceFn105(ref Receipt receipt)
        {
            // res starts true. It turns false only when closing fails or the catch runs. Every
            // other failure returns false directly.
            bool res = true;
            Log.Information("Выполняется операция: Печать Аванса (Предоплаты 100%){NewLine} по ФФД 1.05 {@receipt}", Environment.NewLine, receipt);
            Log.Information("Тип Аванса (Предоплаты 100%): {TypeClosePayment}", receipt.TypeClosePayment);

            try
            {
                // Проверка реквизитов
                if (!CheckReceipt(ref receipt)) return false;
                // Проверка данных
                Log.Debug("{JobResult}", receipt.JobResult);

                // The total to validate is TotalSum, unless UseSno is on and the first item's
                // TotalSumBySno is positive. For example, TotalSum 1000 with TotalSumBySno 800
                // gives 800, and with TotalSumBySno 0 it gives 1000.
                double price = Convert.ToDouble(receipt.TotalSum);
                if (ShtrihConfig.UseSno && receipt.Items[0].TotalSumBySno > 0)
                    price = Convert.ToDouble(receipt.Items[0].TotalSumBySno);

                // A total of zero or less aborts before anything is printed.
                if (price <= 0)
                {
                    receipt.JobResult = $"Получена общая нулевая либо отрицательная цена {price}!";
                    Log.Error("Получена общая нулевая либо отрицательная цена! {price}   Печать невозможна!", price);
                    return false;
                }

                #region PrintImage

                // Подготовка к печати заранее загруженого логотипа отеля. КРИТИЧНО! Заранее должны быть загружены бат файлом в ККТ сжатые изображения логотипа (перезагружаются при обновлении драйвера) - см. ShtrihLoadImage.bat из примеров драйверов
                if (ShtrihConfig.LogoHeight > 0)
                {
                    // The clamp writes back into the shared configuration, so a value of 250
                    // becomes 200 for this receipt and for every later one.
                    if (ShtrihConfig.LogoHeight > 200)  // больше 200 не входит в буфер и ФР генерирует ошибку "O5: Не попал в поле печати". На бумаге 57мм только ок. 180 мм возможно.
                    {
                        ShtrihConfig.LogoHeight = 200;
                    }

                    Driver.FirstLineNumber = 1;   // 1.9 версия не требует
                    Driver.LastLineNumber = ShtrihConfig.LogoHeight;

                    // Draw prints the image lines from FirstLineNumber to LastLineNumber. A
                    // failure only logs a warning, and the receipt goes on.
                    Driver.Draw();        // печать

                    if (Driver.ResultCode != 0)
                    {
                        Log.Warning("Проблемы при печати логотипа: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                    }
                }
                #endregion

                #region PrintCliche

                if (ShtrihConfig.UseCustomCliche)
                {
                    PrintCustomCliche(ref receipt);
                }
                #endregion
                #region PrintVoucher
                // A voucher is printed only when its Number is non-null and non-empty. The
                // null-conditional keeps a null Voucher from throwing.
                if ((receipt.Voucher?.Number != null) && (receipt.Voucher.Number.Length > 0))
                {
                    PrintVoucherInfo(ref receipt);
                    // StringForPrinting is reset after the voucher so that its text does not stay
                    // in the driver property used by later print calls.
                    Driver.StringForPrinting = "";
                }
                #endregion


                #region PrintAdvance

                // The tax system comes from the first item. It falls back to SnoDefault when the
                // item has none or when OperationCode is 1 or 2, even if the item has its own
                // value then. The result is applied at close through TaxType.
                var snoAdvance = receipt.Items[0].TaxSystemNum;
                if ((snoAdvance == (int)TaxSystems.NotSet) || (receipt.Items[0].OperationCode == 1) || (receipt.Items[0].OperationCode == 2))
                {
                    snoAdvance = ShtrihConfig.SnoDefault;
                }

                Driver.CheckType = 0;       // открыть чек   0 - продажа
                var codeOC = Driver.OpenCheck();     // открыть чек    x:=nn:mm;      Где nn – код результата выполнения; mm – код ошибки.
                // No check is open when opening fails, so this return skips CancelCheck. JobResult
                // gets the driver's error description.
                if (codeOC != 0)
                {
                    string strErr = Driver.ResultCodeDescription;

                    string msg = string.Format("Проблемы при открытии чека продажи (Платеж): [{0}]  {1}", Driver.ResultCode, strErr);
                    Log.Warning("Проблемы при открытии чека продажи (Платеж): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, strErr);
                    StatusInfo(msg);
                    receipt.JobResult = strErr;
                    return false;
                }
                else
                {
                    Log.Debug("Чек усппешно открыт!!!");

                    // Тег 1203 – ИНН Кассира.
                    Log.Warning("Попытка присвоить ИНН кассира!");
                    // A null or empty value skips the tag: the null-conditional yields null, and
                    // null > 0 is false. The same rule applies to each optional receipt-level tag
                    // below.
                    if ((receipt.CashierINN?.Length) > 0)
                    {
                        Driver.TagNumber = 1203;
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.CashierINN;
                        // A failed tag is logged and reported through StatusInfo, but the check
                        // stays open and the receipt goes on. The same holds for every tag sent in
                        // this method.
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить ИНН кассира ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }
                    Log.Warning("Попытка присвоить ИНН кассира! - Успешно!");
                    // Note: ФИО пользователя (тег 1021)  - фискализируется по условию. Если указан ИНН в теге 1203 – то указывается и ФИО
                    if ((receipt.CashierFio?.Length) > 0)
                    {
                        Driver.TagNumber = 1021;                                               // указать ФИО кассира
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.CashierFio;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке назначить ФИО кассира ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }

                    // Тег 1228 – ИНН Плательщика
                    if ((receipt.PayerINN?.Length) > 0)
                    {
                        Driver.TagNumber = 1228;        // указать ИНН плательщика
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.PayerINN;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить ИНН плательщика ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }
                    // Note: тег 1227 выводит в чеке Наименование покупателя
                    if ((receipt.PayerName?.Length > 0))
                    {
                        Driver.TagNumber = 1227;                                    // указать ФИО плательщика
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.PayerName;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке назначить ФИО плательщика ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }

                    // Tag 1125 is sent with the byte value 1 only when Internet is true.
                    if (receipt.Internet == true)  // 1125 - тег выводит в чеки продажи признак расчетов в сети «Интернет»
                    {
                        Driver.TagNumber = 1125;                // указать признак расчетов в сети "Интернет"
                        Driver.TagType = (int)FFDTagType.Byte;
                        Driver.TagValueInt = 1;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке установить признак интернет-расчета (тег 1125) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }
                    // The place of settlement is sent only for internet settlements, and only when
                    // PaymentsPlace has text.
                    if (receipt.Internet && (!String.IsNullOrEmpty(receipt.PaymentsPlace)))
                    {
                        Driver.TagNumber = 1187;                // указать место расчетов
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.PaymentsPlace;
                        if (Driver.FNSendTag() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("");
                            Log.Warning("При попытке указать место расчетов (тег 1187) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }

                    // 1008 - телефон или e-mail гостя
                    if (receipt.ConsumerAddress?.Length > 0)
                    {
                        // The whole ConsumerAddress string is sent first. The block below also
                        // holds the electronic-receipt steps, so they run only when a consumer
                        // address is present.
                        Driver.CustomerEmail = receipt.ConsumerAddress;
                        // The retry runs only when the driver returns this specific code and the
                        // receipt is an internet one. If the address holds two space-separated
                        // words, only the first is sent again. A single word gets no retry.
                        if (Driver.FNSendCustomerEmail() == (int)ECRAnswerError.TagMustOnlyPhoneOrEmail && receipt.Internet)  // Error: 33H - Некорректные параметры в команде
                        {
                            string[] arrContacts = receipt.ConsumerAddress.Split(' ');
                            if (arrContacts.Length > 1)
                            {
                                Log.Warning("При заполнении тега 1008 получили ошибку 51, требуется использовать либо номер телефона, либо email");
                                Log.Warning("Будет использован: {X}", arrContacts[0]);
                                Driver.CustomerEmail = arrContacts[0];
                                Driver.FNSendCustomerEmail();
                            }
                        }

                        // For an electronic-only receipt the administrator password from Na is
                        // installed, table 17, field 7 is set to 1, and then the cashier password
                        // from Nu is installed. The cashier password stays active for the rest of
                        // the receipt. A password that does not parse cancels the open check and
                        // aborts.
                        if (receipt.IsEReceipt)
                        {
                            //    * Установить пароль администратора
                            if (int.TryParse(receipt.Na, out var password))
                            {
                                // This password replaces the one set in the constructor for every
                                // driver call that follows.
                                Driver.Password = password;
                            }
                            else
                            {
                                receipt.JobResult = "Некорректный пароль администратора!";
                                Log.Error("Некорректный пароль администратора!");
                                // The check is already open at this point, so each abort from here
                                // on cancels it before returning false.
                                Driver.CancelCheck();   // отменяем открытый чек
                                return false;
                            }

                            // назначаем в системных таблицах передачу только электронного чека при фискализации, значение сохраняется автоматически   Значение 1 = передача чека только в электронный вид в момент пробития

                            Driver.TableNumber = 17;     // тип таблицы (таблица системных установок ККМ)
                            Driver.RowNumber = 1;        // номер строки
                            Driver.FieldNumber = 7;      // номер поля    Поле 7 - Способ передачи чеков.
                            Driver.ValueOfFieldInteger = 1;
                            // A failed GetFieldStruct is only logged, and WriteTable is still
                            // attempted with the same table, row, field and value.
                            if (Driver.GetFieldStruct() != 0)
                            {
                                Log.Warning("Не удалось получить структуру поля: {FieldName}  [{ResultCode}]  {ResultCodeDescription}", Driver.FieldName, Driver.ResultCode, Driver.ResultCodeDescription);
                            }
                            if (Driver.WriteTable() != 0)
                            {
                                Log.Warning("Проблемы при назнаении в системных таблицах передачи только электронного чека: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                            }

                            //    * Установить пароль кассира
                            if (int.TryParse(receipt.Nu, out password))
                            {
                                Driver.Password = password;
                            }
                            else
                            {
                                receipt.JobResult = "Некорректный пароль кассира!";
                                Log.Error("Некорректный пароль кассира!");
                                Driver.CancelCheck();   // отменяем открытый чек
                                return false;
                            }
                        }

                        // ResultCode holds the outcome of the last driver call made in this block:
                        // the email send, or for an electronic receipt the table write.
                        if (Driver.ResultCode != 0)
                        {
                            Log.Warning("Проблемы при передачи в ФР телефона или e-mail гостя: [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, Driver.ResultCodeDescription);
                        }
                    }

                    Log.Debug("Назначаем стоимость!");
                    // The item price is validated separately from the total, so a positive total
                    // with a zero item price still aborts, and the open check is cancelled.
                    decimal iSumm = receipt.Items[0].Price;
                    // The line price is checked apart from the total. A positive total with a zero
                    // Price still aborts here.
                    if (iSumm <= 0)     //   Ошибка при попытке передать нулевую сумму
                    {
                        receipt.JobResult = "Получена нулевая либо отрицательная цена Аванса (Предоплаты 100%)!";
                        Log.Error("Получена отрицательная либо нулевая цена {price} для Аванса (Предоплаты 100%)", iSumm);
                        Driver.CancelCheck();   // отменяем открытый чек
                        return false;
                    }

                    Driver.StringForPrinting = "";
                    // Price and Quantity come only from Items[0]. Any further items in the receipt
                    // are never registered.
                    Driver.Price = iSumm;
                    Driver.Quantity = receipt.Items[0].Quantity;

                    // Only the JalrevexWebClient source can take the tax from the item, through
                    // SetTax. Every other source always uses VatDefault.
                    if (ShtrihConfig.CmdSource.Equals("JalrevexWebClient"))
                    {
                        if (ShtrihConfig.UseJalrevexLocalNDS)
                        {
                            Log.Information("Применяем НДС заданный в модуле. Позиция налога №: {TaxTypeNumber} для Аванса", ShtrihConfig.VatDefault);
                            Driver.Tax1 = ShtrihConfig.VatDefault;   // позиция налога
                        }
                        else
                        {
                            SetTax(receipt.Items[0].NDSPrint, false, true);
                        }
                    }
                    else
                    {
                        Log.Information("Назначаем позицию налога №: {TaxTypeNumber} для Аванса", ShtrihConfig.VatDefault);
                        Driver.Tax1 = ShtrihConfig.VatDefault;   // позиция налога
                    }

                    // PaymentTypeSign and PaymentItemSign are set just before FNOperation, which
                    // reads them along with Price, Quantity and Tax1 to register the line.
                    Driver.PaymentTypeSign = (int)RBSPaymentType.advance;   // 3 - "Полная предварительная оплата до момента передачи предмета расчета"

                    Log.Debug("Назначен Предмета расчета по-умолчанию: {Pm}", ShtrihConfig.PaymentObjectDef);
                    Driver.PaymentItemSign = (int)PaymentItem.AdvancePayment;   // признак предмета расчета - 10 - аванс (1.05)
                    var regResult = Driver.FNOperation();
                    if (regResult != 0)
                    {
                        string strErr = Driver.ResultCodeDescription;
                        string msg = string.Format("Проблемы при регистрации Аванса (Предоплаты 100%): [{0}]  {1}", Driver.ResultCode, strErr);
                        Log.Warning("Проблемы при регистрации Аванса (Предоплаты 100%): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, strErr);
                        StatusInfo(msg);
                        receipt.JobResult = strErr;
                        Driver.CancelCheck();   // отменяем открытый чек
                        return false;
                    }

                    // All sixteen payment sums are zeroed before one is set, so amounts left in
                    // the driver by an earlier receipt do not reach this close.
                    Driver.Summ1 = 0; Driver.Summ2 = 0; Driver.Summ3 = 0; Driver.Summ4 = 0; Driver.Summ5 = 0; Driver.Summ6 = 0; Driver.Summ7 = 0; Driver.Summ8 = 0; Driver.Summ9 = 0;
                    Driver.Summ10 = 0; Driver.Summ11 = 0; Driver.Summ12 = 0; Driver.Summ13 = 0; Driver.Summ14 = 0; Driver.Summ15 = 0; Driver.Summ16 = 0;

                    // cashsumm uses the same rule as the validated total above, but keeps decimal
                    // precision for the driver.
                    decimal cashsumm = receipt.TotalSum;         // Тег 1031
                    if (ShtrihConfig.UseSno && receipt.Items[0].TotalSumBySno > 0)
                        cashsumm = receipt.Items[0].TotalSumBySno;

                    // Only one payment sum gets the amount. For example, TypeClosePayment Cash
                    // puts the whole cashsumm in Summ1. A type not listed here leaves all sixteen
                    // sums at zero.
                    switch (receipt.TypeClosePayment)
                    {
                        case (int)TypeClosePayment.Cash: Driver.Summ1 = cashsumm; break;       // Наличными
                        case (int)TypeClosePayment.Electronically: Driver.Summ2 = cashsumm; break;       // Электронный (сумма по чеку (БСО) электронными
                        case (int)TypeClosePayment.Supply: Driver.Summ3 = cashsumm; break;       // Предварительная оплата (аванс)
                        case (int)TypeClosePayment.Subsequent: Driver.Summ4 = cashsumm; break;       // Последующая оплата (кредит)
                        case (int)TypeClosePayment.Other: Driver.Summ5 = cashsumm; break;       // Иная форма оплаты (встречное предоставление)
                        case (int)TypeClosePayment.Setoff: Driver.Summ6 = cashsumm; break;       // Зачет
                        case (int)TypeClosePayment.CommitmentOfDebt7: Driver.Summ7 = cashsumm; break;
                        case (int)TypeClosePayment.CommitmentOfDebt8: Driver.Summ8 = cashsumm; break;
                        case (int)TypeClosePayment.CommitmentOfDebt9: Driver.Summ9 = cashsumm; break;

                        default: break;
                    }

                    Driver.RoundingSumm = 0;
                    //  * Обязательно установить ставку НДС и СНО
                    Driver.TaxValue1 = 0; Driver.TaxValue2 = 0; Driver.TaxValue3 = 0; Driver.TaxValue4 = 0; Driver.TaxValue5 = 0; Driver.TaxValue6 = 0;

                    // TaxType takes the tax system chosen from the first item or SnoDefault,
                    // mapped by GetShtrihSno.
                    Driver.TaxType = GetShtrihSno(snoAdvance);
                    Driver.StringForPrinting = "";

                    // Agent data comes either from the first item's SupplierInfo or, when it is
                    // null, from the hotel fields on the receipt. The second source needs
                    // JalrevexUseDefaultAgent and a non-empty HotelName, and with neither, no
                    // agent tags are sent.
                    if ((receipt.Items[0].SupplierInfo) != null)
                    {
                        Driver.TagNumber = 1222;    // Тег 1222 (признак агента)
                        Driver.TagType = (int)FFDTagType.Byte;
                        // Any AgentType value other than the exact string "commissionAgent" is
                        // sent as the other agent type.
                        Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another; // 32 = commissionAgent,  64 = paymentAgent;
                        // These tags are sent after FNOperation through the operation-level call,
                        // so they go with the line just registered.
                        if (Driver.FNSendTagOperation() != 0)
                        {        // FNSendTagOperation - Отправляет на фискальный модуль заранее сформированный тег для текущего чека.
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                        // From SupplierInfo, tag 1226 is sent only when Inn has text. The hotel
                        // branch below always sends HotelInn.
                        if (!string.IsNullOrEmpty(receipt.Items[0].SupplierInfo.Inn))
                        {
                            Driver.TagNumber = 1226;            // Тег 1226 (ИНН Поставщика)
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.Items[0].SupplierInfo.Inn;
                            if (Driver.FNSendTagOperation() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        // составной тег 1224	Данные поставщика услуг
                        //			1171	Телефон поставщика
                        //			1225	Поставщик
                        Driver.TagNumber = 1224;
                        // Первый этап - записать начало комплексного тега (открыть)
                        Driver.FNBeginSTLVTag();
                        if (!ShtrihConfig.AgentPrintOnlyINN)
                        {
                            Driver.TagNumber = 1171;            // Тег 1171 (телефон Поставщика)
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.Items[0].SupplierInfo.HotelPhone;
                            if (Driver.FNAddTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        if (!ShtrihConfig.AgentPrintOnlyINN)
                        {
                            Driver.TagNumber = 1225;            // Тег 1225 (наименование поставщика)
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.Items[0].SupplierInfo.Title;
                            if (Driver.FNAddTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        // Второй этап - отсылает на ККТ комплексный тег
                        Driver.TagNumber = 1224;
                        if (Driver.FNSendSTLVTagOperation() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    }
                    else if (ShtrihConfig.JalrevexUseDefaultAgent && (!String.IsNullOrEmpty(receipt.HotelName)))
                    {  // Данные Агента в чек - по умолчанию пишется инфо локальной гостиницы
                        // The same tag sequence as the SupplierInfo branch, filled from HotelInn,
                        // HotelPhone and HotelName on the receipt.
                        Driver.TagNumber = 1222;    // Тег 1222 (признак агента)
                        Driver.TagType = (int)FFDTagType.Byte;
                        Driver.TagValueInt = ShtrihConfig.AgentType.Equals("commissionAgent") ? (int)FFDPaymentAgentType.commissionAgent : (int)FFDPaymentAgentType.another; // 32 = "commissionAgent",  64 = "paymentAgent";
                        if (Driver.FNSendTagOperation() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить тег 1222 (Признак агента) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                        Driver.TagNumber = 1226;            // Тег 1226 (ИНН Поставщика)
                        Driver.TagType = (int)FFDTagType.String;
                        Driver.TagValueStr = receipt.HotelInn;
                        if (Driver.FNSendTagOperation() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке назначить тег 1226 (ИНН поставщика) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                        Driver.TagNumber = 1224;
                        // Первый этап - записать начало комплексного тега (открыть)
                        Driver.FNBeginSTLVTag();
                        if (!ShtrihConfig.AgentPrintOnlyINN)
                        {
                            Driver.TagNumber = 1171;            // Тег 1171 (телефон Поставщика)
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.HotelPhone;
                            if (Driver.FNAddTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1171 (Номер телефона поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        if (!ShtrihConfig.AgentPrintOnlyINN)
                        {
                            Driver.TagNumber = 1225;            // Тег 1225 (наименование поставщика)  Supplier
                            Driver.TagType = (int)FFDTagType.String;
                            Driver.TagValueStr = receipt.HotelName;
                            if (Driver.FNAddTag() != 0)
                            {
                                string info = Driver.ResultCodeDescription;
                                Log.Warning("При попытке назначить тег 1225 (Наименование поставщика) ошибка: {Info}", info);
                                StatusInfo(info);
                            }
                        }
                        // Второй этап - отсылает на ККТ комплексный тег
                        Driver.TagNumber = 1224;
                        if (Driver.FNSendSTLVTagOperation() != 0)
                        {
                            string info = Driver.ResultCodeDescription;
                            Log.Warning("При попытке записать комплексный тег 1224 (Данные поставщика) ошибка: {Info}", info);
                            StatusInfo(info);
                        }
                    Log.Debug("Завершено формирование составного тега 1224 (Данные поставщика / ) для локального Агента.");
                    }
                    // Группа необязательных запросов на печать текста и инф кассира

                    if (ShtrihConfig.PrintGuestInfoOnCheck)
                    {
                        PrintGuestInfoOnCheck(ref receipt);
                    }

                    if (ShtrihConfig.PrintGuestPeriodsInfoOnCheck)
                    {
                        PrintGuestPeriodsInfoOnCheck(ref receipt);
                    }
                    if (receipt.PreItems?.Length > 0)
                    {
                        PrintCustomTextInCheck(ref receipt);
                    }

                    // QR identifiers are printed only when the array has an element and its first
                    // entry is non-empty.
                    if ((receipt.QrCodeID?.Length > 0) && (receipt.QrCodeID[0].Length > 0))
                    {
                        PrintQrIdsInfoOnCheck(ref receipt);
                    }

                    // FNCloseCheckEx uses the payment sums, RoundingSumm, tax values and TaxType
                    // set above.
                    if (Driver.FNCloseCheckEx() != 0)
                    {
                        string strErr = Driver.ResultCodeDescription;
                        string msg = string.Format("Ошибка при закрытии чека Аванса (Предоплаты 100%): [{0}]  {1}", Driver.ResultCode, strErr);
                        Log.Warning("Ошибка при закрытии чека Аванса (Предоплаты 100%): [{ResultCode}]  {ResultCodeDescription}", Driver.ResultCode, strErr);
                        StatusInfo(msg);
                        receipt.JobResult = strErr;
                        // A failed close sets res to false and records the error, but it does not
                        // call CancelCheck.
                        res = false;
                    }
                    else
                    {
                        // The document time comes from the local clock at the moment of the
                        // successful close, not from the device.
                        var dt = DateTime.Now.ToString(IFiscalPrinter.documentDateTimeFormat);
                        Log.Debug("Номер ФПД: {Fp} ФД: {Fd} Дата: {DT}", Driver.FiscalSignAsString, Driver.DocumentNumber, dt);

                        // DocumentNumber and FiscalSignAsString are read right after the close, so
                        // they belong to this document.
                        receipt.FiscalDocNumber = Driver.DocumentNumber;
                        receipt.DocumentFiscalSign = Driver.FiscalSignAsString;
                        receipt.DocumentDateTime = dt;
                        if (ShtrihConfig.UseWebKassa)
                        {
                            // With WebKassa, further fiscal data is read into the receipt by
                            // GetFiscalDataFromTable2 after the local fields are set.
                            GetFiscalDataFromTable2(ref receipt);
                        }
                    }
                }

                #endregion

            }
            catch (Exception e)
            {
                // The exception message is appended so that the calling system sees the cause in
                // JobResult. A check that is already open is cancelled.
                receipt.JobResult = "Сбой при обработке чека Аванса (Предоплаты 100%)! " + e.Message;
                // The null-conditional covers a driver that was never created. CancelCheck is also
                // called when the exception came before the check was opened.
                Driver?.CancelCheck();   // отменяем чек, если он был открыт
                Log.Error(e, "Сбой при обработке чека Аванса (Предоплаты 100%)! {@receipt}", receipt);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Makes no driver calls. It always returns false and sets JobResult and the status text.
        /// </summary>
        public bool AdvanceFn110(ref Receipt receipt)
        {
            bool res = false;
            receipt.JobResult = "ФФД 1.1 в разработке!";
            StatusInfo("ФФД 1.1 в разработке!");
            Log.Warning("ФФД 1.1 в разработке!");
            return res;
        }



        #endregion
    }
}
