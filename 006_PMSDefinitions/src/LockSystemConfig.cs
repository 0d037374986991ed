namespace PMSDefinitions
{
    /// <summary>
    /// Файл конфигурации работы замковой системы.
    /// </summary>
    public class LockSystemConfiguration
    {
        #region Основные параметры

        /// <summary>
        /// Код сборки замковой системы конкретного провайдера.
        /// </summary>
        public virtual string MMF { get; set; } = "ELockSystemInfo";

        /// <summary>
        /// Тип устройства, используемый в замковой системе. 
        /// Выбор программы шифрования карт-ключей.
        /// </summary>
        public string LockType { get; set; }

        public bool UseLockNo { get; set; }

        /// <summary>
        /// Тип дверных замков отеля.
        /// </summary>
        public string DoorLockType { get; set; }


        /// <summary>
        /// This is off by default. When it is on, a check-out is expected before another check-in
        /// on the same lock.
        /// </summary>
        public bool   CheckOutBeforeNewCheckIn { get; set; }
        
        /// <summary>
        /// As a byte, this only holds values from 0 to 255.
        /// </summary>
        public byte   FUsb { get; set; }
        
        #endregion
        #region  Пороты и форматирование 

        /// <summary>
        /// Порт, к которому подключен кодировщик ключей-карточек.
        /// </summary>
        public int  SerialPortNumber { get; set; } = 1;

        /// <summary>
        /// Форматировать номер комнаты
        /// </summary>
        /// <remarks>
        /// 0 - не форматировать 
        /// 1 - назначать первый номер комнаты 
        /// 2 - назначать длину     
        /// </remarks>
        public int FormatRoomNum { get; set; }

        /// <summary>
        /// Формирование номера комнаты с физического/логического
        /// </summary>
        public string FormatRoomNumMask { get; set; }

        #endregion

        /// <summary>
        /// Номер кодировщика ключей-карточек.
        /// </summary>
        public int  EncoderNumber { get; set; } = 1;
        
        #region Настройки для отоборажения текущего состояния кодировщика

        /// <summary>
        ///  0 - не включен блок информации, 1 - включен блок информации.
        /// </summary>
        public bool  StatusInfoOn { get; set; } = true;

        #endregion
        #region Аудио-визуальное оформление

        public string LogOnCode { get; set; }

        #endregion
        #region Кодирование ключей-карточек

        /// <summary>
        /// Отпирать все замки этажа электронным ключом или низкочастотной карточкой.
        /// </summary>
        public bool    UnlockDeadboltForAll { get; set; }

        #endregion
    }

    /// <summary>
    /// Конфигурация IronLock
    /// </summary>
    public class IronLockConfiguration : LockSystemConfiguration
    {
        #region Параметры оборудования EM-Marine

        /// <summary>
        /// (keep) - Не меняется значение BAFE01, soft – Меняется BAFE01 на 0x0F, hard - Меняется BAFE01 на 0x10
        /// </summary>
        public string EmMarine { get; set; } = "keep";

        #endregion

        #region Настройки сокетов и сообщения

        /// <summary>
        /// Порт, на котором принимаются команды к замковой системе.
        /// </summary>
        public int   ServerPort { get; set; } = 9999;

        /// <summary>
        /// Ip (кодирующей) замковой системы.
        /// </summary>
        public string   ServerIp { get; set; } = "127.0.0.1";

        /// <summary>
        /// В секундах. Время в течении которого мы ждем ответа от замковой системы.
        /// </summary>
        public int ReceivedTimeOut { get; set; } = 25;

        /// <summary>
        /// В байтах. Данный буффер задает размер принимаемого сообщения, если такая возможность поддерживается клиентом и базовыми службами протокола транспортного уровня. 
        /// </summary>
        public int ReceivedBufferSize { get; set; } = 8192;

        /// <summary>
        /// SendBufferSize - В байтах. Данный буфер задает размер передаваемого сообщения, если такая возможностт поддерживается протоколом транспортного уровня
        /// </summary>
        public int SendBufferSize { get; set; } = 8192;

        #endregion
    }

    /// <summary>
    /// Конфигурация OmniTec замковой системы
    /// </summary>
    public class OmniTecConfiguration : LockSystemConfiguration
    {
        /// <summary>
        /// Версия InterGH, для проверок наличия/доступности функций
        /// </summary>
        public string InterGHVersion { get; set; } = "2.0.0.10";

        /// <summary>
        /// Маска для зон общего пользования
        /// </summary>
        public string CommonAreasMask { get; set; } = "00000001";
    }

    /// <summary>
    /// Конфигурация замковой системы Orbita
    /// </summary>
    public class OrbitaConfiguration : LockSystemConfiguration
    {
        /// <summary>
        /// Код сборки замковой системы конкретного провайдера.
        /// </summary>
        public override string MMF { get; set; } = "OrbitaStatusInfo";

        /// <summary>
        /// (OrbitaLock) код доступа к номерам 
        /// </summary>
        public string AuthCode { get; set; } = "";
    }

    /// <summary>
    /// Конфигурация RFL
    /// </summary>
    public class ProRFLConfiguration : LockSystemConfiguration
    {
        /// <summary>
        /// Требуется инициализировать USB модуль.
        /// </summary>
        public bool InintUSBMod { get; set; } = true;

        /// <summary>
        /// Код отеля
        /// </summary>
        public int HotelId { get; set; }
    }
}
