namespace PMSDefinitions
{
    /// <summary>
    /// Entity — конфигурация источника команд из БД (SQL Anywhere).
    /// </summary>
    public class AsaConfiguration
    {
        public int InterfaceId { get; set; }
        public string LockType { get; set; }
        public bool LoadExtGuestInfo { get; set; }
        public int AppModuleId { get; set; }
        public string ConnectionString { get; set; }
        /// <summary>
        /// Период опроса БД, мс.
        /// </summary>
        public int Freeze { get; set; }
        public string LogOnCode { get; set; }
        /// <summary>
        /// Пауза после напечатанного документа, секунды.
        /// </summary>
        public int FinishTimeOut { get; set; }
        public int AgentMode { get; set; }
        public bool AgentPrintOnlyINN { get; set; }
        public bool VerificationMarkingCodeMode { get; set; }
        public string LocalIp { get; set; }
        public string CurrentUserName { get; set; }
        public bool UseWebKassa { get; set; }
        public bool SetTimeZone { get; set; }
    }
}
