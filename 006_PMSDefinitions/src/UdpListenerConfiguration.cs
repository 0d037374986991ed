namespace PMSDefinitions
{
    /// <summary>
    /// Конфигурация для запуска UDP-listner'а.
    /// </summary>
    public class UdpListenerConfiguration
    {
        /// <summary>
        /// Локальный порт приёма запросов.
        /// </summary>
        public int Port { get; set; }
    }
}
