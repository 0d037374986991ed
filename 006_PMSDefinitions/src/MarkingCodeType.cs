namespace PMSDefinitions
{
    /// <summary>
    /// Тип кода маркировки (1..8). Второй набор имён — товарные группы Штрих-М над теми же значениями.
    /// </summary>
    public enum MarkingCodeType
    {
        mkaSimple = 1,
        mkaExtCode = 2,
        mkaEgaisAlcomarckingOldC2 = 3,
        mkaOldEgais3 = 4,
        mkaAlcomarkingC3 = 5,
        mkmAlocomarkingByK = 6,
        mkaTobaccoOld = 7,
        mkmShoeShirt = 8,

        Water = 1,
        Milk = 2,
        Beer = 3,
        Liquid = 4,
        Medicine = 5,
        Perfumery = 6,
        Shoes = 7,
        Tires = 8,
    }
}
