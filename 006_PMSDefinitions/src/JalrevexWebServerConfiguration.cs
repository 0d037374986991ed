/*
 * Holds the settings of a web command source: the server URIs, the device numbers, the QR
 * display's port and timeout, and on/off switches. It has no logic of its own, and each value is
 * whatever the loader assigns.
 */
namespace PMSDefinitions
{
    /// <summary>
    /// Entity — конфигурация web-источника команд Jalrevex.
    /// </summary>
    public class JalrevexWebServerConfiguration
    {
        public string Uri { get; set; }
        public bool UseSno { get; set; }
        public int[] DevNums { get; set; }
        public string LogOnCode { get; set; }
        public int CurrDevNum { get; set; }
        public string DeviceTitle { get; set; }
        public int QRDispPortNumber { get; set; }
        /// <summary>
        /// Секунды.
        /// </summary>
        public int QRDispTimeOut { get; set; }
        public bool VerificationMarkingCodeMode { get; set; }
        public bool UseWebKassa { get; set; }
        public bool SetTimeZone { get; set; }
        public string HmaUri { get; set; }
    }
}
