namespace PMSDefinitions
{
    /// <summary>
    /// Система налогообложения (номер СНО в позиции чека). 99 — не задана, берётся СНО по умолчанию из конфигурации.
    /// </summary>
    public enum TaxSystems
    {
        NotSet = 99,
    }

    /// <summary>
    /// Вид оплаты при закрытии чека: номер суммы оплаты ККТ (Summ1..Summ9).
    /// </summary>
    public enum TypeClosePayment
    {
        Cash = 1,               // Наличными
        Electronically = 2,     // Электронными
        Supply = 3,             // Предварительная оплата (аванс)
        Subsequent = 4,         // Последующая оплата (кредит)
        Other = 5,              // Иная форма оплаты (встречное предоставление)
        Setoff = 6,             // Зачет
        CommitmentOfDebt7 = 7,
        CommitmentOfDebt8 = 8,
        CommitmentOfDebt9 = 9,
    }

    /// <summary>
    /// Признак предмета расчета (тег 1212) для ФФД 1.05.
    /// </summary>
    public enum PaymentItem
    {
        AdvancePayment = 10,    // Платеж (аванс, предоплата)
    }

    /// <summary>
    /// Признак предмета расчета (тег 1212).
    /// </summary>
    public enum FFDPaymentObject
    {
        payment = 10,           // Выплата / платеж
    }

    /// <summary>
    /// Признак способа расчета (тег 1214).
    /// </summary>
    public enum RBSPaymentType
    {
        fullPrepayment = 1,     // Предоплата 100%
        advance = 3,            // Аванс
        partialPayment = 5,     // Частичный расчет и кредит
    }

    /// <summary>
    /// Признак агента (тег 1222), битовая маска.
    /// </summary>
    public enum FFDPaymentAgentType
    {
        commissionAgent = 32,   // Комиссионер
        another = 64,           // Иной агент
    }

    /// <summary>
    /// Тип значения тега, передаваемого в ФН (свойство TagType драйвера ККТ).
    /// </summary>
    public enum FFDTagType
    {
        Byte = 0,               // целое
        String = 7,             // строка
    }

    /// <summary>
    /// Тип значения тега, возвращаемый драйвером ККТ после запроса описания тега.
    /// </summary>
    public enum TTagType
    {
        ttByte = 0,             // целое
        ttString = 7,           // строка
    }

    /// <summary>
    /// Коды ответа ККТ.
    /// </summary>
    public enum ECRAnswerError
    {
        TagMustOnlyPhoneOrEmail = 51,   // 0x33: в теге допустим только телефон или e-mail
    }
}
