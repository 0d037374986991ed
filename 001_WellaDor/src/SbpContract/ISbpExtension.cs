namespace SbpContract
{
    /// <summary>
    /// Контракт модуля расширения СБП. Плагин экспортирует его через MEF ([Export(typeof(ISbpExtension))]),
    /// WellaDor выбирает плагин по Title (параметр SBPType).
    /// </summary>
    public interface ISbpExtension
    {
        string Title { get; }

        string AuthorName { get; }

        string Description { get; }

        string Version { get; }

        /// <summary>
        /// Простейший тест: плагин возвращает ответ на переданную строку.
        /// </summary>
        string EasyTest(string request);

        void Start(ref Serilog.ILogger log, ref EasyConfiguration cfg);

        void Stop(ref Serilog.ILogger log);
    }
}
