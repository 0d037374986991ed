namespace PMSDefinitions
{
    /// <summary>
    /// Структура для записи в лог событий (Satellite.EventLog)
    /// </summary>
    public class GaltedorEventLog
    {
        /// <summary>
        /// Код события (Сателлит.Журнал событий.EVENTID)
        /// </summary>
        public int EVENTID { get; set; }

        /// <summary>
        /// Доп. информация (Сателлит.Журнал событий.ADDITIONAL)
        /// </summary>
        public string ADDITIONAL { get; set; }

        /// <summary>
        /// Доп. информация на иностранном языке (Сателлит.Журнал событий.ForeignADDITIONAL)
        /// </summary>
        public string ForeignADDITIONAL { get; set; }

        /// <summary>
        /// Код пользователя (Сателлит.Журнал событий.USERLOGIN)
        /// </summary>
        public string USERLOGIN { get; set; }

        /// <summary>
        /// Ф.И.О. пользователя (Сателлит.Журнал событий.USERNAME)
        /// </summary>
        public string USERNAME { get; set; }

        /// <summary>
        /// Ф.И.О. гостя (Сателлит.Журнал событий.GUESTNAME)
        /// </summary>
        public string GUESTNAME { get; set; }

        /// <summary>
        /// Id бронирования (Сателлит.Журнал событий.RESERVID)
        /// </summary>
        public int RESERVID { get; set; }

        /// <summary>
        /// Id группы (Сателлит.Журнал событий.GROUPMASTERID)
        /// </summary>
        public int GROUPMASTERID { get; set; }

        /// <summary>
        /// Id банкетного бронирования (Сателлит.Журнал событий.BanqReservID)
        /// </summary>
        public int BANQRESERVID { get; set; }
    }
}
