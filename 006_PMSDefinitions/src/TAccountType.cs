namespace PMSDefinitions
{
    /// <summary>
    /// Типы оплаты (счета) Galtedor.
    /// </summary>
    public enum TAccountType
    {
        atBankCard = 3,
        atCredit = 4,
        atCash = 5,
        atVouchers = 15,
        atCashLessPayment = 18,
    }
}
