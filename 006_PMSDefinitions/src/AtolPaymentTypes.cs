namespace PMSDefinitions
{
    /// <summary>
    /// Типы оплаты ККТ Атол (0 - наличные, 1 - электронными, 2 - предоплата, 3 - кредит, 4 - иная форма, 5..9 - дополнительные).
    /// </summary>
    public enum AtolPaymentTypes
    {
        cash = 0,
        electronically = 1,
        prepaid = 2,
        credit = 3,
        other = 4,
        payment_5 = 5,
        payment_6 = 6,
        payment_7 = 7,
        payment_8 = 8,
        payment_9 = 9,
    }
}
