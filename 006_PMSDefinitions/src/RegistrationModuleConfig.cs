namespace PMSDefinitions
{
    /// <summary>
    /// Конфигурация сторонних модулей регистрации
    /// </summary>
    public class RegistrationModuleConfig
    {
        #region Основные параметры

        /// <summary>
        /// Код сборки, реализующей конкретного провайдера модуля регистрации.
        /// </summary>
        public string MMF { get; set; } = "ERegModuleStatusInfo";

        /// <summary>
        /// Тип модуля регистрации
        /// </summary>
		public string RegModuleType { get; set; }

		/// <summary>
		/// Опциональный путь в каталог регистрации
		/// </summary>
		public string DestinationDir { get; set; }

        /// <summary>
        ///  Адрес модуля регистрации
        /// </summary>
        public string RegAddress { get; set; } = "~0";

        /// <summary>
        /// 0 - не включен блок информации, 1 - включен блок информации.
        /// </summary>
        public bool StatusInfoOn { get; set; } = true;

        #endregion
    }
}
