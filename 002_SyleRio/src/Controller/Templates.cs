/*
 * Holds fixed JSON texts as static strings that other code reads by field name: four receipt or
 * report request bodies and two device settings objects. Each string is built once, when the class
 * is first used, by joining literal fragments with Environment.NewLine. Nothing in this class
 * fills in values, so any field that should vary has to be changed by whoever uses the text. The
 * request bodies are told apart mainly by OperationCode (3, 2, 16 and 4). The two settings objects
 * differ in a single key.
 */
using System;

namespace SyleRio.Controller
{
    /// <summary>
    /// Has no access modifier, so it is internal to its assembly. It declares only static fields,
    /// whose initializers run in the order written, before any of them is first read. Because every
    /// field is an ordinary static field rather than const or readonly, any code with access can
    /// assign a new value, and later readers will see it.
    /// </summary>
    class Templates
    {
        /// <summary>
        /// A request with OperationCode 3 that carries no sale data: the receipt number is blank,
        /// both sums are 0.0, and Items and Payments are null. Apart from OperationCode it matches
        /// XReports text for text, so a key edited here usually needs the same edit there.
        /// Environment.NewLine is "\r\n" on Windows and "\n" elsewhere. A JSON parser reads either
        /// as whitespace, but string length and exact text differ by platform, which matters for
        /// byte comparison or hashing. The inner "GuestInfo" key sits inside the outer GuestInfo
        /// object, so it is not a duplicate. dtCorrectionBaseDate holds the text form of
        /// DateTime.MinValue.
        /// </summary>
        public static String ZReports = "{" + Environment.NewLine +
            "\"AppModuleId\":0," + Environment.NewLine +
            "\"GuestAccountId\":0," + Environment.NewLine +
            "\"OperationCode\":3," + Environment.NewLine +
            "\"OperationType\":null," + Environment.NewLine +
            "\"RequestReceiptNumber\":\"\"," + Environment.NewLine +
            "\"TotalSum\":0.0," + Environment.NewLine +
            "\"Na\":\"30\"," + Environment.NewLine +
            "\"Nu\":\"30\"," + Environment.NewLine +
            "\"CashierFio\":\"Сист.Администратор\"," + Environment.NewLine +
            "\"CashierINN\":\"\"," + Environment.NewLine +
            "\"DeviceNumber\":1," + Environment.NewLine +
            "\"Items\":null," + Environment.NewLine +
            "\"DiscountSum\":0.0," + Environment.NewLine +
            "\"TypeClosePayment\":0," + Environment.NewLine +
            "\"ResultCode\":0," + Environment.NewLine +
            "\"JobResult\":\"Неопределённо\"," + Environment.NewLine +
            "\"FrNativeCommand\":null," + Environment.NewLine +
            "\"ConsumerAddress\":\"\"," + Environment.NewLine +
            "\"GuestInfo\":{\"RoomNumber\":\"-.-\"," + Environment.NewLine +
            "\"GuestInfo\":\"\"," + Environment.NewLine +
            "\"IsGuestAcc\":true}," + Environment.NewLine +
            "\"MillitaryGuestInfo\":null," + Environment.NewLine +
            "\"IsEReceipt\":false," + Environment.NewLine +
            "\"SerialNumber\":\"Empty\"," + Environment.NewLine +
            "\"HotelId\":\"www.hotel.example\"," + Environment.NewLine +
            "\"ScrollingRows\":0," + Environment.NewLine +
            "\"Payments\":null," + Environment.NewLine +
            "\"CorrectionCheckType\":null," + Environment.NewLine +
            "\"CorrectionType\":null," + Environment.NewLine +
            "\"CorrectionBaseDate\":null," + Environment.NewLine +
            "\"dtCorrectionBaseDate\":\"0001-01-01T00:00:00\"," + Environment.NewLine +
            "\"CorrectionBaseNumber\":null}";
        /// <summary>
        /// Same body as ZReports except OperationCode 2, so it parses to the same object with only
        /// that number changed. Like ZReports, it sends empty totals, null Items and null Payments,
        /// and a GuestInfo object marked IsGuestAcc true with a placeholder room number. Keeping
        /// the two in step matters, because nothing here derives one from the other.
        /// </summary>
        public static String XReports = "{" + Environment.NewLine +
            "\"AppModuleId\":0," + Environment.NewLine +
            "\"GuestAccountId\":0," + Environment.NewLine +
            "\"OperationCode\":2," + Environment.NewLine +
            "\"OperationType\":null," + Environment.NewLine +
            "\"RequestReceiptNumber\":\"\"," + Environment.NewLine +
            "\"TotalSum\":0.0," + Environment.NewLine +
            "\"Na\":\"30\"," + Environment.NewLine +
            "\"Nu\":\"30\"," + Environment.NewLine +
            "\"CashierFio\":\"Сист.Администратор\"," + Environment.NewLine +
            "\"CashierINN\":\"\"," + Environment.NewLine +
            "\"DeviceNumber\":1," + Environment.NewLine +
            "\"Items\":null," + Environment.NewLine +
            "\"DiscountSum\":0.0," + Environment.NewLine +
            "\"TypeClosePayment\":0," + Environment.NewLine +
            "\"ResultCode\":0," + Environment.NewLine +
            "\"JobResult\":\"Неопределённо\"," + Environment.NewLine +
            "\"FrNativeCommand\":null," + Environment.NewLine +
            "\"ConsumerAddress\":\"\"," + Environment.NewLine +
            "\"GuestInfo\":{\"RoomNumber\":\"-.-\"," + Environment.NewLine +
            "\"GuestInfo\":\"\"," + Environment.NewLine +
            "\"IsGuestAcc\":true}," + Environment.NewLine +
            "\"MillitaryGuestInfo\":null," + Environment.NewLine +
            "\"IsEReceipt\":false," + Environment.NewLine +
            "\"SerialNumber\":\"Empty\"," + Environment.NewLine +
            "\"HotelId\":\"www.hotel.example\"," + Environment.NewLine +
            "\"ScrollingRows\":0," + Environment.NewLine +
            "\"Payments\":null," + Environment.NewLine +
            "\"CorrectionCheckType\":null," + Environment.NewLine +
            "\"CorrectionType\":null," + Environment.NewLine +
            "\"CorrectionBaseDate\":null," + Environment.NewLine +
            "\"dtCorrectionBaseDate\":\"0001-01-01T00:00:00\"," + Environment.NewLine +
            "\"CorrectionBaseNumber\":null}";

        /// <summary>
        /// Has a different shape from the other request bodies. It starts at GuestAccountId and
        /// lacks AppModuleId, CashierFio and the other reporting keys, and it adds tm and token,
        /// which appear nowhere else. Several values are quoted strings rather than JSON numbers or
        /// booleans: TotalSum "500.00", DeviceNumber "1", and IsEReceipt "False" with a capital F.
        /// Code that reads this next to the other templates has to accept both forms. The amounts
        /// line up: the single cash payment of 500.00 equals TotalSum, and the vat18 tax sum of
        /// 90.00 is 500.00 × 0.18.
        /// </summary>
        public static String Correction =
            "{\"GuestAccountId\":0," + Environment.NewLine +
            "\"OperationCode\":16," + Environment.NewLine +
            "\"CorrectionCheckType\":\"sellCorrection\"," + Environment.NewLine +
            "\"CorrectionType\":\"self\"," + Environment.NewLine +
            "\"CorrectionBaseDate\":\"27.09.2018\"," + Environment.NewLine +
            "\"CorrectionBaseNumber\":\"455\"," + Environment.NewLine +
             "\"TotalSum\":\"500.00\"," + Environment.NewLine +
            "\"Na\":\"30\"," + Environment.NewLine +
            "\"Nu\":\"1\"," + Environment.NewLine +
            "\"DeviceNumber\":\"1\"," + Environment.NewLine +
            "\"Items\":[{\"Item\":\"shuba\"," + Environment.NewLine +
            "\"Quantity\":1," + Environment.NewLine +
            "\"Price\":1," + Environment.NewLine +
            "\"IsDiscount\":0," + Environment.NewLine +
            "\"NDSPrint\":18," + Environment.NewLine +
            "\"Department\":1," + Environment.NewLine +
            "\"PriceWithoutDiscount\":1," + Environment.NewLine +
            "\"Taxes\":{\"type\":\"vat18\",\"sum\":\"90.00\"}}]," + Environment.NewLine +
            "\"TypeClosePayment\":0," + Environment.NewLine +
            "\"Payments\":[{\"type\":\"cash\",\"sum\":\"500.00\"}]," + Environment.NewLine +
            "\"ConsumerAddress\":\"buyer@mail.example 00000000\"," + Environment.NewLine +
            "\"tm\":\"270918132625072\"," + Environment.NewLine +
            "\"token\":\"TOKEN_PLACEHOLDER\"," + Environment.NewLine +
            "\"IsEReceipt\":\"False\"}";


        /// <summary>
        /// A sale request with OperationCode 4 and exactly one item. The amounts trace through as
        /// follows. Quantity 1 × Price 75.00 gives the item TotalSum of 75.00, which also appears
        /// as TotalSumBySno, PriceWithoutDiscount and the top-level TotalSum. TotalTax 12.50 is
        /// 75.00 × 20 / 120, the 20% share already included in a gross price of 75.00, matching
        /// NDSPrint 20.00. The top-level RequestReceiptNumber repeats as the item's RequestNumber,
        /// and 460 appears as both ArtikelId and InvoiceNumber. Payments is null here, unlike
        /// Correction. Keys are written with ": " and a trailing ", " before each newline; parsers
        /// ignore that whitespace. The closing + "" adds no characters.
        /// </summary>
        public static String EasyCheck =
            "{" + Environment.NewLine +
            "\"AppModuleId\": 0, " + Environment.NewLine +
            "\"GuestAccountId\": 1852, " + Environment.NewLine +
            "\"OperationCode\": 4, " + Environment.NewLine +
            "\"OperationType\": null, " + Environment.NewLine +
            "\"RequestReceiptNumber\": \"20190605164816723\", " + Environment.NewLine +
            "\"TotalSum\": 75.00, " + Environment.NewLine +
            "\"Na\": \"30\", " + Environment.NewLine +
            "\"Nu\": \"30\", " + Environment.NewLine +
            "\"CashierFio\": \"Сист.Администратор\", " + Environment.NewLine +
            "\"CashierINN\": \"\", " + Environment.NewLine +
            "\"PayerName\": \"\", " + Environment.NewLine +
            "\"PayerINN\": \"\", " + Environment.NewLine +
            "\"DeviceNumber\": 1, " + Environment.NewLine +
            "\"Items\": [{ " + Environment.NewLine +
                              "\"OperationCode\": 1, " + Environment.NewLine +
                              "\"AccountType\": 5, " + Environment.NewLine +
                              "\"ItemStatus\": 1, " + Environment.NewLine +
                              "\"Item\": \"\", " + Environment.NewLine +
                              "\"Quantity\": 1, " + Environment.NewLine +
                              "\"Price\": 75.00, " + Environment.NewLine +
                              "\"IsDiscount\": 0, " + Environment.NewLine +
                              "\"NDSPrint\": 20.00, " + Environment.NewLine +
                              "\"NDSPrintPos\": 1, " + Environment.NewLine +
                              "\"TotalSum\": 75.00, " + Environment.NewLine +
                              "\"Department\": 5, " + Environment.NewLine +
                              "\"ArtikelId\": 460, " + Environment.NewLine +
                              "\"TotalSumDisc\": 0.00, " + Environment.NewLine +
                              "\"TotalTax\": 12.50, " + Environment.NewLine +
                              "\"PriceWithoutDiscount\": 75.00, " + Environment.NewLine +
                              "\"ListCheckNum\": \"\", " + Environment.NewLine +
                              "\"RequestNumber\": \"20190605164816723\", " + Environment.NewLine +
                              "\"FiscalPrinterNumber\": 1, " + Environment.NewLine +
                              "\"AccountContId\": 0, " + Environment.NewLine +
                              "\"TaxSystemNum\": 1, " + Environment.NewLine +
                              "\"TotalSumBySno\": 75.00, " + Environment.NewLine +
                              "\"TypeCheck\": 0, " + Environment.NewLine +
                              "\"PaymentMethod\": 0, " + Environment.NewLine +
                              "\"PaymentObject\": null, " + Environment.NewLine +
                              "\"PaymentObjectId\": 4, " + Environment.NewLine +
                              "\"InvoiceNumber\": 460, " + Environment.NewLine +
                              "\"Taxes\": null " + Environment.NewLine +
                              "}], " + Environment.NewLine +
                        "\"DiscountSum\": 0.0, " + Environment.NewLine +
                        "\"TypeClosePayment\": 0, " + Environment.NewLine +
                        "\"ResultCode\": 0, " + Environment.NewLine +
                        "\"JobResult\": \"Неопределённо\", " + Environment.NewLine +
                        "\"FrNativeCommand\": null, " + Environment.NewLine +
                        "\"ConsumerAddress\": \"\", " + Environment.NewLine +
                       "\"GuestInfo\": { " + Environment.NewLine +
                                   "\"RoomNumber\": \"101\", " + Environment.NewLine +
                                   "\"GuestInfo\": \"Rrrr\", " + Environment.NewLine +
                                   "\"IsGuestAcc\": true " + Environment.NewLine +
                                        "}, " + Environment.NewLine +
                        "\"MillitaryGuestInfo\": null, " + Environment.NewLine +
                        "\"IsEReceipt\": false, " + Environment.NewLine +
                        "\"SerialNumber\": \"Empty\", " + Environment.NewLine +
                        "\"HotelId\": \"www.hotel.example\", " + Environment.NewLine +
                        "\"ScrollingRows\": 0, " + Environment.NewLine +
                        "\"Payments\": null, " + Environment.NewLine +
                        "\"CorrectionCheckType\": null, " + Environment.NewLine +
                        "\"CorrectionType\": null, " + Environment.NewLine +
                        "\"CorrectionBaseDate\": null, " + Environment.NewLine +
                        "\"dtCorrectionBaseDate\": \"0001-01-01T00:00:00\", " + Environment.NewLine +
                        "\"CorrectionBaseNumber\": null" + Environment.NewLine + "" +
            "}";

        public static String ShtrihCfg =
            "{" + Environment.NewLine +
            "\"DeviceIndex\":0," + Environment.NewLine +
	        "\"EnableCheckSumm\":false," + Environment.NewLine +
        	"\"CutRows\":4," + Environment.NewLine +
        	"\"UseFullCutForAuthCheck\":false," + Environment.NewLine +
        	"\"AppModuleId\":1," + Environment.NewLine +
        	"\"PortNumber\":1005," + Environment.NewLine +
        	"\"DeviceNumber\":1," + Environment.NewLine +
        	"\"Tax20Pos\":1," + Environment.NewLine +
        	"\"Tax18Pos\":3," + Environment.NewLine +
        	"\"Tax12Pos\":2," + Environment.NewLine +
        	"\"Tax10Pos\":2," + Environment.NewLine +
        	"\"Tax0Pos\":4," + Environment.NewLine +
        	"\"WithoutTaxPos\":0," + Environment.NewLine +
            "\"TaxAdvance\":1," + Environment.NewLine +
            "\"PaymentTypeBank\":2," + Environment.NewLine +
        	"\"PaymentTypeManualCard\":101," + Environment.NewLine +
        	"\"FrPaymentTypeCreditCard\":1," + Environment.NewLine +
        	"\"PaymentTypeManualCard_I\":102," + Environment.NewLine +
        	"\"FrPaymentTypeCreditCard_I\":1," + Environment.NewLine +
        	"\"PaymentTypeManualCard_II\":101," + Environment.NewLine +
        	"\"FrPaymentTypeCreditCard_II\":1," + Environment.NewLine +
        	"\"PaymentTypeManualCard_III\":101," + Environment.NewLine +
        	"\"FrPaymentTypeCreditCard_III\":1," + Environment.NewLine +
        	"\"PaymentTypeCreditCard\":1," + Environment.NewLine +
        	"\"StatusInfoOn\":false," + Environment.NewLine +
        	"\"CutChar\":\"\u0001\"," + Environment.NewLine +
        	"\"CheckReceiptRibbon\":false," + Environment.NewLine +
        	"\"ScrollDocument\":0," + Environment.NewLine +
        	"\"UseCheckCut\":false," + Environment.NewLine +
        	"\"UseSno\":true," + Environment.NewLine +
        	"\"Freeze\":5000," + Environment.NewLine +
        	"\"VatDefault\":5," + Environment.NewLine +
        	"\"SnoDefault\":1," + Environment.NewLine +
        	"\"PaymentObjectDef\":1," + Environment.NewLine +
        	"\"FFD\":\"1.05\"," + Environment.NewLine +
        	"\"CmdSource\":\"GaltedorSybase\"}";

        /// <summary>
        /// Identical to ShtrihCfg except Tax20Pos is 3, the same value as Tax18Pos, so both rates
        /// resolve to one position in this variant. Every other key, including the raw U+0001
        /// CutChar and the quoted FFD, is copied unchanged. A change to any shared key therefore
        /// has to be repeated in both settings strings to keep them differing in that one place
        /// only.
        /// </summary>
        public static String FPrintCfg =
            "{" + Environment.NewLine +
            "\"DeviceIndex\":0," + Environment.NewLine +
            "\"EnableCheckSumm\":false," + Environment.NewLine +
            "\"CutRows\":4," + Environment.NewLine +
            "\"UseFullCutForAuthCheck\":false," + Environment.NewLine +
            "\"AppModuleId\":1," + Environment.NewLine +
            "\"PortNumber\":1005," + Environment.NewLine +
            "\"DeviceNumber\":1," + Environment.NewLine +
            "\"Tax20Pos\":3," + Environment.NewLine +
            "\"Tax18Pos\":3," + Environment.NewLine +
            "\"Tax12Pos\":2," + Environment.NewLine +
            "\"Tax10Pos\":2," + Environment.NewLine +
            "\"Tax0Pos\":4," + Environment.NewLine +
            "\"WithoutTaxPos\":0," + Environment.NewLine +
            "\"TaxAdvance\":1," + Environment.NewLine +
            "\"PaymentTypeBank\":2," + Environment.NewLine +
            "\"PaymentTypeManualCard\":101," + Environment.NewLine +
            "\"FrPaymentTypeCreditCard\":1," + Environment.NewLine +
            "\"PaymentTypeManualCard_I\":102," + Environment.NewLine +
            "\"FrPaymentTypeCreditCard_I\":1," + Environment.NewLine +
            "\"PaymentTypeManualCard_II\":101," + Environment.NewLine +
            "\"FrPaymentTypeCreditCard_II\":1," + Environment.NewLine +
            "\"PaymentTypeManualCard_III\":101," + Environment.NewLine +
            "\"FrPaymentTypeCreditCard_III\":1," + Environment.NewLine +
            "\"PaymentTypeCreditCard\":1," + Environment.NewLine +
            "\"StatusInfoOn\":false," + Environment.NewLine +
            "\"CutChar\":\"\u0001\"," + Environment.NewLine +
            "\"CheckReceiptRibbon\":false," + Environment.NewLine +
            "\"ScrollDocument\":0," + Environment.NewLine +
            "\"UseCheckCut\":false," + Environment.NewLine +
            "\"UseSno\":true," + Environment.NewLine +
            "\"Freeze\":5000," + Environment.NewLine +
            "\"VatDefault\":5," + Environment.NewLine +
            "\"SnoDefault\":1," + Environment.NewLine +
            "\"PaymentObjectDef\":1," + Environment.NewLine +
            "\"FFD\":\"1.05\"," + Environment.NewLine +
            "\"CmdSource\":\"GaltedorSybase\"}";

    }
}
