namespace PMSDefinitions
{
    /// <summary>
    /// Конфиг Телеграм-бота
    /// </summary>
    public class TelegramConfiguration
    {
        /// <summary>
        /// Токен API бота
        /// </summary>
        public string Token { get; set; }
    }
}
