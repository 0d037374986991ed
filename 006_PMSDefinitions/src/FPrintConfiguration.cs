namespace PMSDefinitions
{
    /// <summary>
    /// Entity — сущность «конфигурация» для класса FPrint.
    /// </summary>
    public class FPrintConfiguration : FRConfiguration
    {
        public int DeviceIndex { get; set; }
        /// <summary>
        /// This defaults to empty text rather than null.
        /// </summary>
        public string DeviceDescription { get; set; } = "";
        public bool EnableCheckSumm { get; set; } = false;
        /// <summary>
        /// FPrint and Atol devices feed 2 rows by default. Shtrih declares its own CutRows with a
        /// default of 3, and the two are unrelated because the classes are siblings.
        /// </summary>
        public int CutRows { get; set; } = 2;

        public bool UseFullCutForAuthCheck { get; set; }

        public int DeviceModelNum { get; set; }

        /// <summary>
        /// Коды возврата операций ККМ (0 - успешно).
        /// </summary>
        public enum errGaltedor
        {
            OK = 0,
        }
    }

    /// <summary>
    /// Entity для hotelmodule familty Shtrihfr
    /// </summary>
    public class ShtrihConfiguration : FRConfiguration
    {
        public int FontType { get; set; } = 1;
        /// <summary>
        /// Высота логотипа в точках.
        /// </summary>
        public int LogoHeight { get; set; }
        /// <summary>
        /// This property belongs to Shtrih alone, with a default of 3. It does not share a value
        /// with FPrintConfiguration.CutRows.
        /// </summary>
        public int CutRows { get; set; } = 3;

        public bool UseCustomCliche { get; set; }

        /// <summary>
        /// Добавка к протяжке для учета выдачи в лоток
        /// </summary>
        public int FeedDocumentAmount { get; set; }

        /// <summary>
		/// Округление суммы.
        /// </summary>
        public int ShtrihRoundingSumm { get; set; }

        public bool UseMillitaryPersonRef { get; set; }

		/// <summary>
		/// Нужно ли открывать смену при её истечении?
		/// </summary>
		public bool AutoShiftOpen { get; set; }
    }

    /// <summary>
    /// Because this derives from FPrintConfiguration, it also gets CutRows = 2 and every
    /// FRConfiguration field.
    /// </summary>
    public class Atol10XConfiguration : FPrintConfiguration
    {
        public string ConnectionType { get; set; } = "COM";
        public string RemoteServerAddr { get; set; }
        /// <summary>
        /// The timeout (10000) and the port (5555) are kept as strings, so callers have to parse
        /// them before use.
        /// </summary>
        public string RemoteServerTimeout { get; set; } = "10000";
        public string IPAddr { get; set; }
        public string IPPort { get; set; } = "5555";
        /// <summary>
        /// This is separate from Receipt.SerialNumber, and it defaults to empty text rather than
        /// the "Empty" placeholder.
        /// </summary>
        public string SerialNumber { get; set; } = "";
    }
}
