namespace PMSDefinitions
{
    /// <summary>
    /// Класс для заполнения настроек  регистрационной карты RegServices.
    /// </summary>
    public class RegService
    {
        /// <summary>
        /// id регистрации
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// id типа регестрации (обьект системы Edelweiss) в (TAB_INTERFACE)
        /// </summary>
        public int InterfaceId { get; set; }
        /// <summary>
        /// уточнение обьекта в (TAB_INTERFACE)
        /// </summary>
        public int SubInterfaceId { get; set; }
        /// <summary>
        /// имя файла регистратора или имя домашней ОС
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// ip адресс.
        /// </summary>
        public string IP { get; set; }
        /// <summary>
        /// локальный порт
        /// </summary>
        public int LocalPort { get; set; }
        /// <summary>
        /// время регистрации
        /// </summary>
        public System.DateTime Registration { get; set; }
        /// <summary>
        /// описание
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// статус регистрации
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// когда был последний вызов регистрации
        /// </summary>
        public System.DateTime? LastUpdate { get; set; }
        /// <summary>
        /// интервал обновления время в секундах PING
        /// </summary>
        public int DbInterval { get; set; }
        /// <summary>
        /// Версия модуля
        /// </summary>
        public string VersionModule { get; set; }
    }
}
