using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FiscalPrinter.Devices
{
    /// <summary>
    /// JSON-задание ДТО 10.x: фискальный чек (приход, возврат прихода и т.д.).
    /// Имена - camelCase, пустые (null) поля в задание не попадают.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class AtolXFiscalCheck
    {
        public string Type { get; set; }
        public string TaxationType { get; set; }
        public bool IgnoreNonFiscalPrintErrors { get; set; }
        public Operator Operator { get; set; }
        public ClientInfo ClientInfo { get; set; }
        [JsonProperty("electronically")]
        public bool Electronically { get; set; }
        public bool Internet { get; set; }
        public string PaymentsPlace { get; set; }
        public TextItems[] PreItems { get; set; }
        public AtolXItems[] Items { get; set; }
        [JsonProperty("payments")]
        public Payments[] Payments { get; set; }
        public decimal Total { get; set; }
        public TextItems[] PostItems { get; set; }
    }

    /// <summary>
    /// Позиция чека (type = "position") или дополнительный реквизит (type = "additionalAttribute").
    /// measurementUnit пишется всегда (в т.ч. 0) и не последним полем: для ФФД ниже 1.2 его вырезают из текста задания.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class AtolXItems
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public double Quantity { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include)]
        public int MeasurementUnit { get; set; }
        public decimal Amount { get; set; }
        public decimal InfoDiscountAmount { get; set; }
        public string PaymentMethod { get; set; }
        public string PaymentObject { get; set; }
        public Tax Tax { get; set; }
        public string Value { get; set; }
        public AgentInfo AgentInfo { get; set; }
        public SupplierInfo SupplierInfo { get; set; }
        public ImcParams ImcParams { get; set; }
        public IndustryInfo[] IndustryInfo { get; set; }
    }

    /// <summary>
    /// Налог позиции. Сумма налога передаётся только когда задана.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Tax
    {
        public string Type { get; set; }
        public decimal? Sum { get; set; }
    }

    /// <summary>
    /// Оплата чека (тип оплаты Атол и сумма).
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Payments
    {
        public string Type { get; set; }
        public decimal Sum { get; set; }
    }

    /// <summary>
    /// Налог чека коррекции.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Taxes
    {
        public string Type { get; set; }
        public decimal Sum { get; set; }
    }

    /// <summary>
    /// Кассир (теги 1021, 1203).
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Operator
    {
        public string Name { get; set; }
        public string Vatin { get; set; }
    }

    /// <summary>
    /// Покупатель (клиент): наименование, ИНН, телефон или e-mail.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ClientInfo
    {
        public string Name { get; set; }
        public string Vatin { get; set; }
        public string EmailOrPhone { get; set; }
    }

    /// <summary>
    /// Признаки агента (тег 1222).
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class AgentInfo
    {
        public string[] Agents { get; set; }
    }

    /// <summary>
    /// Данные поставщика (тег 1224).
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class SupplierInfo
    {
        public string[] Phones { get; set; }
        public string Name { get; set; }
        public string Vatin { get; set; }
        public bool SupplierPrint { get; set; }
    }

    /// <summary>
    /// Текстовая строка до или после чека; без явного типа - "text".
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class TextItems
    {
        public string Type { get; set; } = "text";
        public string Alignment { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Код маркировки позиции (base64) и результат его проверки.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ImcParams
    {
        public string Imc { get; set; }
        public ItemInfoCheckResult ItemInfoCheckResult { get; set; }
    }

    /// <summary>
    /// Отраслевой реквизит предмета расчета (значение - тег 1265).
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class IndustryInfo
    {
        [JsonProperty("industryAttribute")]
        public string IndustryAttribute_tag1265 { get; set; }
    }

    /// <summary>
    /// JSON-задание ДТО 10.x: чек коррекции. Дата документа основания - "yyyy.MM.dd".
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class CorrectionCheck
    {
        public string Type { get; set; }
        public string TaxationType { get; set; }
        public string CorrectionType { get; set; }
        public string CorrectionBaseDate { get; set; }
        public string CorrectionBaseNumber { get; set; }
        public string CorrectionBaseName { get; set; }
        public Operator Operator { get; set; }
        public Payments[] Payments { get; set; }
        public Taxes[] Taxes { get; set; }
    }

    /// <summary>
    /// JSON-задание ДТО 10.x: нефискальный документ.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class AtolXNonFiscalDoc
    {
        public string type { get; set; }
        public List<NonFiscalItem> items { get; set; }
        public bool printFooter { get; set; }
    }

    /// <summary>
    /// Строка нефискального документа.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class NonFiscalItem
    {
        public string type { get; set; }
        public string text { get; set; }
        public string alignment { get; set; }
    }

    /// <summary>
    /// JSON-задание ДТО 10.x: проверка кодов маркировки.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ValidateMarks
    {
        public string type { get; set; } = "validateMarks";
        [JsonProperty("params")]
        public List<KmParam> KmParams { get; set; }
    }

    /// <summary>
    /// Код маркировки для проверки (base64).
    /// </summary>
    public class KmParam
    {
        public string imc { get; set; }
    }

    /// <summary>
    /// Ответ на задание проверки одного кода маркировки.
    /// </summary>
    public class ValidateMarksResp
    {
        public bool sentImcRequest { get; set; }
        public OnlineValidation onlineValidation { get; set; }
    }

    /// <summary>
    /// Результат онлайн-проверки кода маркировки.
    /// </summary>
    public class OnlineValidation
    {
        public ItemInfoCheckResult itemInfoCheckResult { get; set; }
    }

    /// <summary>
    /// Результат проверки сведений о товаре (биты тега 2106).
    /// </summary>
    public class ItemInfoCheckResult
    {
        public bool imcCheckFlag { get; set; }
        public bool imcCheckResult { get; set; }
        public bool imcStatusInfo { get; set; }
        public bool imcEstimatedStatusCorrect { get; set; }
        public bool ecrStandAloneFlag { get; set; }
    }
}
