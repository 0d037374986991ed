using System;
using PMSDefinitions;

namespace PMSDefinitions
{
    /// <summary>
    /// Класс устройства замковой системы (кодирующее, печатающее и.т.д)
    /// </summary>
    public class LockSystemDevice
    {
        #region Свойства устройства
        
        #region 1с - Edelweiss Protocol - Protocol

            /// <summary>
            /// Номер комнаты
            /// </summary>
            public int tn { get; set; }
            /// <summary>
            /// Тип карточки
            /// </summary>
            public string lt { get; set; }
            /// <summary>
            /// Количество ключей который нужно закодировать
            /// </summary>
            public int ea { get; set; }
            /// <summary>
            ///  Ключ карточки
            /// </summary>
            public string kc { get; set; }
            /// <summary>
            /// Дата заезда
            /// </summary>
            public string ci { get; set; }
            /// <summary>
            /// Дата отъезда
            /// </summary>
            public string co { get; set; }
            /// <summary>
            /// Дата начала действия карты
            /// </summary>
            public string bs { get; set; }
            /// <summary>
            /// Дата окончания действия карты
            /// </summary>
            public string bf { get; set; }
            /// <summary>
            /// Группа(тариф) Номера.
            /// </summary>
            public string gr { get; set; }
            /// <summary>
            ///  Категория Номера.
            /// </summary>
            public string nr { get; set; }
            /// <summary>
            /// Схема проживания
            /// </summary>
            public string sc { get; set; }
            /// <summary>
            /// Тип клиента.
            /// </summary>
            public string cr { get; set; }
            /// <summary>
            /// Тип номера.
            /// </summary>
            public string kt { get; set; }
            /// <summary>
            /// Id бронирования. гостя.
            /// </summary>
            public int gid { get; set; }
            /// <summary>
            ///  Компания.
            /// </summary>
            public string ac { get; set; }
            /// <summary>
            /// Имя гостя
            /// </summary>
            public string gn { get; set; }
            /// <summary>
            /// Фамилия гостя.
            /// </summary>
            public string gs { get; set; }
            /// <summary>
            /// Id отеля
            /// </summary>
            public int hid { get; set; }
            /// <summary>
            ///  Серийный номер карточки
            /// </summary>
            public string ksn { get; set; }
            /// <summary>
            /// RFID номер
            /// </summary>
            public string rfid { get; set; }
            /// <summary>
            /// Дата и время заезда гостя
            /// </summary>
            public DateTime CheckInDateTime { get; set; }
            /// <summary>
            /// Дата и время выезда гостя
            /// </summary>
            public DateTime CheckOutDateTime { get; set; }
            /// <summary>
            /// Дата и время когда выдавалась карта гостю (от).
            /// </summary>
            public DateTime?   KeyCardIssueDate { get; set; }
            /// <summary>
            /// This holds free text. The class puts no length or format on it.
            /// </summary>
            public string tk2 { get; set; }
            /// <summary>
            /// Логин оператора.
            /// </summary>
            public string us { get; set; }
            /// <summary>
            /// Логин  оператора в SKD контроллере.
            /// </summary>
            public string us_skd { get; set; }
            /// <summary>
            /// Пароль оператора в SKD контроллере.
            /// </summary>
            public string ps_skd { get; set; } 
            /// <summary>
            /// Признак дубликата.
            /// </summary>
            public int dai { get; set; }
            /// <summary>
            /// Код результата выполнения
            /// </summary>
            public int JobResCode { get; set; }
            /// <summary>
            /// Признак окна подтверждения печати на замковом устройстве.
            /// </summary>
            public int ShowConfirmation { get; set; }
            /// <summary>
            /// Версия протокола.
            /// </summary>
            public string ver { get; set; }
            /// <summary>
            /// Результат выполнения команды.
            /// </summary>
            public string JobResDescription { get; set; }
            /// <summary>
            /// Какое либо дополнительное число.
            /// </summary>
            public int ExtParam_I { get; set; }
            /// <summary>
            /// DateTime. в формате Json.Net.
            /// </summary>
            public string tm { get; set; }
            /// <summary>
            /// Токен авторизации.
            /// </summary>
            public string token { get; set; }
            /// <summary>
            /// Дополнительные параметры.
            /// </summary>
            public string extParams { get; set; }
            /// <summary>
            /// Количество ключей закодированных
            /// </summary>
            public int cardCount { get; set; }
            /// <summary>
            /// Приоретет ключа
            /// </summary>
            public string ascNumber { get; set; }
            /// <summary>
            ///  Порядковый номер устройства в таблице SQL.
            /// </summary>
            public string deviceSeq { get; set; }
            #endregion

            #region Параметры авторизации для главного сервера
            /// <summary>
            /// The access and refresh tokens travel with each device command. When a refreshed pair
            /// comes back, replace both together.
            /// </summary>
            public string api_token { get; set; }
            public string api_token_refresh { get; set; }
            /// <summary>
            /// The PIN is kept as text, so leading zeros survive.
            /// </summary>
            public string pin { get; set; }
            #endregion
            #region TEST
            /// <summary>
            /// Идентификатор действия с устройством.
            /// </summary>
            public Guid? guest_guid { get; set; }
            /// <summary>
            /// Новый идентификатор Guid сервера.
            /// </summary>
            public Guid? arrival_guid { get; set; }
            /// <summary>
            /// The payload can have any shape. After deserialization its runtime type depends on
            /// the serializer, so check the type before casting.
            /// </summary>
            public object payload { get; set; }
            #endregion

        #endregion
        #region EX

        /// <summary>
        /// This sits outside the protocol region, so it is not one of the short protocol fields.
        /// </summary>
        public string CmdSource { get; set; }
        #endregion
    }
}
