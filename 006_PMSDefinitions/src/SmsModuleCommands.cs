/*
 * Integer constants in two groups: command codes numbered 1 to 7, and status codes from -3 to 3.
 * The negative codes name failures, 0 and 1 are queued states, 2 is delivered and 3 is postponed.
 */
namespace PMSDefinitions
{
    /// <summary>
    /// Коды SMS команд.
    /// </summary>
    public class SmsCmdCode
    {
        public const int SendMsg = 1;

        public const int RequestMsgStatus = 2;

        public const int CheckMsgQueue = 3;

        public const int CheckBalance = 4;

        public const int ListSignatures = 5;

        public const int GetVersionApi = 6;

        public const int CheckPhone = 7;
    }

    /// <summary>
    /// Коды статусов
    /// </summary>
    public class SmsStatusCode
    {
        public const int Failed = -3;

        public const int Error = -2;

        public const int NotDelivered = -1;

        /// <summary>
        /// Zero is a real status, so an int field that is never set reads as Queued.
        /// </summary>
        public const int Queued =  0;

        public const int QueuedSubmit = 1;

        public const int Delivered = 2;

        public const int Postponed = 3;
    }
}
