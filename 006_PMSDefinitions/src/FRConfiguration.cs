namespace PMSDefinitions
{
    /// <summary>
    /// This is the base settings class for the fiscal register drivers. FPrint and Shtrih settings
    /// derive from it and add their device-specific fields.
    /// </summary>
    public class FRConfiguration
    {
        /// <summary> Внутренний код приложения-управителя для журналирования в настольной
        /// БД в случае выполнения массовых операций регистрации типа Z-reset.</summary>
        public int AppModuleId { get; set; }

        public int PortNumber { get; set; }

        public int DeviceNumber { get; set; }

        /// <summary>
        /// Each TaxNNPos holds the position that this register uses for that VAT rate. The name
        /// gives the rate, and the value depends on how the device is set up, so a wrong value puts
        /// a line under the wrong rate.
        /// </summary>
        public int Tax20Pos { get; set; }
        public int Tax18Pos { get; set; }
        public int Tax12Pos { get; set; }
        public int Tax10Pos { get; set; }
        public int Tax16Pos { get; set; }
        public int Tax0Pos { get; set; }
        public int Tax110Pos { get; set; }
        public int Tax120Pos { get; set; }
        public int Tax5Pos { get; set; }
        public int Tax7Pos { get; set; }
        public int Tax105Pos { get; set; }
        public int Tax107Pos { get; set; }
        public int Tax22Pos { get; set; }
        public int Tax122Pos { get; set; }
        public int WithoutTaxPos { get; set; }

        /// <summary>
        /// Ставка НДС по расшифровке конкретного ККМ для авансовых платежей.
        /// </summary>
        public int TaxAdvance { get; set; }

        //Для чека коррекции
        public int PaymentTypeBank { get; set; }
        /// <summary>
        /// The card payment types come in numbered pairs: PaymentTypeManualCard_N goes with
        /// FrPaymentTypeCreditCard_N. Keep the suffixes matched when you add or move a pair.
        /// </summary>
        public int PaymentTypeManualCard { get; set; }
        public int FrPaymentTypeCreditCard { get; set; }
        public int PaymentTypeManualCard_I { get; set; }
        public int FrPaymentTypeCreditCard_I { get; set; }
        public int PaymentTypeManualCard_II { get; set; }
        public int FrPaymentTypeCreditCard_II { get; set; }
        public int PaymentTypeManualCard_III { get; set; }
        public int FrPaymentTypeCreditCard_III { get; set; }
        public int PaymentTypeCreditCard { get; set; }

        public bool StatusInfoOn { get; set; }

        /// <summary>
        /// The default is the control character U+0001, not a printable symbol.
        /// </summary>
        public char CutChar { get; set; } = '\u0001';

        public bool CheckReceiptRibbon { get; set; } = true;

        /// <summary>
        /// The format version is stored as text, "1.0" by default, so compare it as a string and
        /// not as a number.
        /// </summary>
        public string FFD { get; set; } = "1.0";

        /// <summary>
        /// This is on by default; turn it off to change the Atol behaviour.
        /// </summary>
        public bool UseAtolAuthPrint_50 { get; set; } = true;

        /// <summary>
        /// This defaults to "another" unless the settings say otherwise.
        /// </summary>
        public string AgentType { get; set; } = "another";

        /// <summary>
        /// Документообороты (кол-во строк)
        /// </summary>
        public int ScrollDocument { get; set; }

        /// <summary>
        /// This is off unless configured. It is separate from CutChar and from the CutRows defined
        /// on the derived classes.
        /// </summary>
        public bool UseCheckCut { get; set; }

        /// <summary>
        /// Использовать систему налогообложения (ФФД 1.05 и старше)
        /// </summary>
        public bool UseSno { get; set; }

        /// <summary>
        /// Интервал операций с ККМ
        /// </summary>
        public int Freeze { get; set; }

        /// <summary>
        /// Режим налогообложения по умолчанию (если не указан в чеке)
        /// </summary>
        public int VatDefault { get; set; }

        /// <summary>
        /// СНО по умолчанию (если не указан в чеке)
        /// </summary>
        public int SnoDefault { get; set; }

        /// <summary>
        /// Печатать дополнительные реквизиты в фискальном чеке.
        /// Расширение ФФД 1.05.
        /// </summary>
        /// <value>
        ///     Печатать дополнительные реквизиты в фискальном чеке.
        /// </value>
        public bool PrintGuestInfoOnCheck { get; set; }

        /// <summary>
        /// Печатать информацию о периодах проживания в фискальном чеке.
        /// Расширение ФФД 1.05.
        /// </summary>
        /// <value>
        ///     Печатать даты проживания в фискальном чеке.
        /// </value>
        public bool PrintGuestPeriodsInfoOnCheck { get; set; }

        /// <summary>
        /// Объект признака расчета (по умолчанию)
        /// </summary>
        public int PaymentObjectDef { get; set; }

        /// <summary> Источник команды - поля Edelweiss SalesData, RefundData и т.д </summary>
        public string CmdSource { get; set; }

        /// <summary>
        /// Использовать для чеков тэг 1192.
        /// </summary>
        /// <value>true - использовать тэг 1192 для чеков, false - нет</value>
        public bool Use1192Tag { get; set; }

        /// <summary>
        /// Печатать только ИНН агента, а телефоны игнорировать. ФФД 1.1
        /// </summary>
        public bool AgentPrintOnlyINN { get; set; }

        /// <summary>
        ///  Заголовок над суммой предоплаты
        /// </summary>
        public string SubAdvanceTitle { get; set; }

        /// <summary>
        /// Очищать результат проверки марекирования
        /// </summary>
        public bool ClearMarkingCodeValidationResult { get; set; }

        public bool UseJalrevexLocalNDS { get; set; }

        /// <summary>
        /// Использовать agent по умолчанию для ЕКВАЙРИНГА
        /// </summary>
        public bool JalrevexUseDefaultAgent { get; set; }

        /// <summary>
        /// Использовать ставку НДС из полной полученной предоплаты
        /// </summary>
        public bool UseFullPrepaymentNDS { get; set; }

        /// <summary>
        /// This is a plain flag. This class does not tie it to any other field.
        /// </summary>
        public bool UseWebKassa { get; set; }

        public string RegServiceDescription { get; set; }

        /// <summary>
        /// Номер РНМ.
        /// </summary>
        public string LocalRNM { get; set; }
        
        /// <summary> Установить тайм-зону </summary>
        /// <value>
        ///   <c>true</c> - установить время сразу, <c>false</c> - нет
        /// </value>
        public bool SetTimeZone { get; set; }

        /// <summary>
        /// Таймаут операции проверки кода маркировки (сек)
        /// </summary>
        public int MarkingCodeValidationTimeOut { get; set; } = 40;
    }

    /// <summary>
    /// KKM Info struct
    /// </summary>
    public class KKMInfo
    {
        /// <summary>
        /// Description of this KKM equipment, depends of driver version
        /// </summary>
        public string description { get; set; }

        /// <summary>
        /// Serial number of this KKM equipment
        /// </summary>
        public string serialnum { get; set; }

        /// <summary>
        /// Int model value of this KKM equipment
        /// </summary>
        public int model { get; set; }

        /// <summary>
        /// Connection type to this KKM equipment (COM, USB, e.t.c)
        /// </summary>
        public string connectionType { get; set; }

        /// <summary>
        /// Ready for work or not
        /// </summary>
        public bool isready { get; set; }

        /// <summary>
        /// Describes the status of the hotel module and the status of the last action with the device performed
        /// </summary>
        public string status { get; set; }
    }
}
