/*
 * Describes a receipt as plain data. ReceiptData is one line of the receipt and nests optional
 * supplier and tax objects, while Payments and CustomItems describe payments and extra text lines.
 * None of these classes has behaviour, so any check on the values is left to the code that fills
 * or reads them.
 */
namespace PMSDefinitions
{
    /// <summary>
    /// Строка чека.
    /// </summary>
    public class ReceiptData
    {
        /// <summary>
        /// This takes the Fd codes of FpCmdCode, such as FdRefund_3.
        /// </summary>
        public int OperationCode { get; set; }
        public int AccountType { get; set; }
        public int ItemStatus { get; set; }
        public string Item { get; set; }
        /// <summary>
        /// Quantity is a double while Price and the sums are decimal, so C# needs an explicit cast
        /// to multiply them.
        /// </summary>
        public double Quantity { get; set; }
        public decimal Price { get; set; }
        public int IsDiscount { get; set; }
        public decimal NDSPrint { get; set; }
        public int NDSPrintPos { get; set; }
        public decimal TotalSum { get; set; }
        public int Department { get; set; }
        public decimal TotalSumDisc { get; set; }
        public decimal PriceWithoutDiscount { get; set; }
        public string ListCheckNum { get; set; }
        /// <summary>
        /// The value 99 (TaxSystems.NotSet) means the default tax system from the configuration
        /// applies.
        /// </summary>
        public int TaxSystemNum { get; set; }
        public decimal TotalSumBySno { get; set; }
        public int TypeCheck { get; set; }
        public int PaymentMethod { get; set; }
        public string PaymentObject { get; set; }
        public int PaymentObjectId { get; set; }
        public string InvoiceNumber { get; set; }
        public int MeasurementUnit { get; set; }
        public string UnitMeasurementStr { get; set; }
        public string MarkingCode { get; set; }
        public string MarkingCodeHex { get; set; }
        public string MarkingCodeUUID { get; set; }
        /// <summary>
        /// This is an int rather than the MarkingCodeType enum, so comparing it with an enum member
        /// needs a cast.
        /// </summary>
        public int MarkingCodeType { get; set; }
        public int MarkingCodeCheckingStatus { get; set; }

        /// <summary>
        /// Поставщик (агентская схема).
        /// </summary>
        public ReceiptSupplierInfo SupplierInfo { get; set; }

        /// <summary>
        /// Налог по строке чека.
        /// </summary>
        public ReceiptTaxes Taxes { get; set; }
    }

    /// <summary>
    /// SupplierInfo and Taxes stay null until the code that fills the line assigns them.
    /// </summary>
    public class ReceiptSupplierInfo
    {
        public string Inn { get; set; }
        public string HotelPhone { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
    }

    public class ReceiptTaxes
    {
        public string type { get; set; }
        public decimal sum { get; set; }
    }

    /// <summary>
    /// Оплата по чеку.
    /// </summary>
    public class Payments
    {
        public string type { get; set; }
        public decimal sum { get; set; }
    }

    /// <summary>
    /// Строка текста до или после чека.
    /// </summary>
    public class CustomItems
    {
        public string type { get; set; }
        public string alignment { get; set; }
        public string text { get; set; }
    }
}
