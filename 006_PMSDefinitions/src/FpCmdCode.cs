/*
 * Holds the integer codes of cash-register commands and of receipt-line operations, and turns a
 * command code into a Russian log message. The first two sets of constants share their values for
 * codes 0 to 16, so fpcsXReport and XReport_2 are the same number and either name works in a
 * comparison. The Fd set is a separate numbering that reuses 0 to 5. FpCmdCodeDescription knows
 * only the first set.
 */
namespace PMSDefinitions
{
    /// <summary>
    /// Коды команд ККМ (Receipt.OperationCode) и коды операций строки чека (ReceiptData.OperationCode).
    /// </summary>
    public class FpCmdCode
    {
        /// <summary>
        /// This is the full command set. Codes 17, 18, 21 and 22 exist only here, and 9, 14, 15, 19
        /// and 20 have no constant anywhere.
        /// </summary>
        public const int fpcsShiftOpen = 0;
        public const int fpcsShiftClose = 1;
        public const int fpcsXReport = 2;
        public const int fpcsZReport = 3;
        public const int fpcsFiscal = 4;
        public const int fpcsFrProperty = 5;
        public const int fpcsDrawerOpen = 6;
        public const int fpcsCashIn = 7;
        public const int fpcsCashOut = 8;
        public const int fpscAuthCheck = 10;
        public const int fpcsShiftStateQuery = 11;
        public const int fpcsCurrentStateReport = 12;
        public const int fpcsOfdStatus = 13;
        public const int fpcsCorrectionCheck = 16;
        public const int fpcsContinuePrint = 17;
        public const int fpcsAdminCancelCheck = 18;
        public const int fpcsNonFiscalDocument = 21;
        public const int fpcsFnDocument = 22;

        /// <summary>
        /// These constants repeat the first set under names that end in their own value, so
        /// OpenShift_0 equals fpcsShiftOpen.
        /// </summary>
        public const int OpenShift_0 = 0;
        public const int CloseShift_1 = 1;
        public const int XReport_2 = 2;
        public const int ZReport_3 = 3;
        public const int FpFiscalDoc_4 = 4;
        public const int ShowProperties_5 = 5;
        public const int OpenDrawer_6 = 6;
        public const int CashIn_7 = 7;
        public const int CashOut_8 = 8;
        public const int PrintAuthCheck_10 = 10;
        /// <summary>
        /// This shares the value 11 with fpcsShiftStateQuery, so describing it returns the
        /// shift-state-query text.
        /// </summary>
        public const int ConnectionCheck_11 = 11;
        public const int PrintCurrentState_12 = 12;
        public const int PrintOfdStatus_13 = 13;
        public const int CorrectionFpFiscalDoc_16 = 16;

        /// <summary>
        /// These are line-operation codes for ReceiptData.OperationCode. They overlap the command
        /// numbers, so a 3 means ZReport_3 as a command but FdRefund_3 as a line operation,
        /// depending on which field it came from.
        /// </summary>
        public const int FdPayment_0 = 0;
        public const int FdAdvance_1 = 1;
        public const int FdPrepayment_2 = 2;
        public const int FdRefund_3 = 3;
        public const int FdFinalSettlement_4 = 4;
        public const int FdFullPrepayment_5 = 5;

        /// <summary>
        /// Описание команды ККМ по её коду.
        /// </summary>
        public static string FpCmdCodeDescription(int code)
        {
            // C# forbids two case labels with the same constant value, so this switch can name
            // each shared value only once and uses the fpcs/fpsc names.
            switch (code)
            {
                case fpcsShiftOpen: return "Получена команда: Открыть смену!";
                case fpcsShiftClose: return "Получена команда: Закрыть смену!";
                case fpcsXReport: return "Получена команда: Печать X-отчета!";
                case fpcsZReport: return "Получена команда: Печать Z-отчета!";
                case fpcsFiscal: return "Получена команда: Печать Фискального документа!";
                case fpcsFrProperty: return "Получена команда: Отобразить свойства драйвера!";
                case fpcsDrawerOpen: return "Получена команда: Открыть денежный ящик!";
                case fpcsCashIn: return "Получена команда: Внесения!";
                case fpcsCashOut: return "Получена команда: Выемки!";
                case fpscAuthCheck: return "Получена команда: Печать чека авторизации!";
                case fpcsShiftStateQuery: return "Получена команда: Запрос текущего состояния ККМ!";
                case fpcsCurrentStateReport: return "Получена команда: Печать отчета о текущем состоянии расчётов!";
                case fpcsOfdStatus: return "Получена команда: Диагностика соединения с ОФД!";
                case fpcsCorrectionCheck: return "Получена команда: Печать чека коррекции!";
                case fpcsContinuePrint: return "Получена команда: Продолжить печать!";
                case fpcsAdminCancelCheck: return "Получена команда: Отмена адм. чека!";
                case fpcsNonFiscalDocument: return "Получена команда: Печать нефискального документа!";
                case fpcsFnDocument: return "Получена команда: Печать документа из ФН по его номеру!";
                // Gaps and unknown values land here. For example, code 9 gives "Получен не
                // обрабатываемый код команды: 9".
                default: return $"Получен не обрабатываемый код команды: {code}";
            }
        }
    }
}
