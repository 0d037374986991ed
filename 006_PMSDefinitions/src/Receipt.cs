using System;

namespace PMSDefinitions
{
	/// <summary>
	/// Чек для ККМ.
	/// </summary>
	public class Receipt
	{
		/// <summary>
		/// Source is set here to the system name. Object initializers run after the constructor, so
		/// an initializer that sets Source replaces this value.
		/// </summary>
		public Receipt()
		{
			Source = "Edelweiss";
		}
		/// <summary>
		/// Device 1 is used unless the caller picks another register.
		/// </summary>
		public int        DeviceNumber { get; set; } = 1;
		public string PaymentMethod { get; set; }
		public string JalrevexMethod { get; set; }

		/// <summary>
		/// This starts as a non-empty placeholder, so a null or empty check will not show that the
		/// real serial number was never filled in.
		/// </summary>
		public string SerialNumber { get; set; } = "Empty";
		public int AppModuleId { get; set; }
		public int GuestAccountId { get; set; }
		public string HotelName { get; set; }
		public string HotelInn { get; set; }

		public string HotelPhone { get; set; }
		public string Source { get; set; }
		public int OperationCode { get; set; }

		public string OperationType { get; set; }

		public string RequestReceiptNumber { get; set; }

		/// <summary>
		/// Общая сумма по чеку, в том числе и скидка на чек.
		/// </summary>
		public decimal TotalSum { get; set; }

		public string Na { get; set; }
		public string Nu { get; set; }
		public string CashierFio { get; set; }
		public string CashierINN { get; set; }

		public string PayerINN { get; set; }
        public string PayerName { get; set; }
		public int SupplierId { get; set; }

		/// <summary>
		/// Строки чека.
		/// </summary>
		public ReceiptData[] Items { get; set; }

		public decimal DiscountSum { get; set; }
		public int TypeClosePayment { get; set; }
		public int ResultCode { get; set; }
		public string FrNativeCommand { get; set; }

		public string ConsumerAddress { get; set; }
		public bool Internet { get; set; }
		public string PaymentsPlace { get; set; }

        /// <summary>
        /// Расширенная информация о постояльце 
        /// </summary>
        public CheckGuestInfo GuestInfo { get; set; }

        public CheckMillitaryGuestInfo MillitaryGuestInfo { get; set; }

        public CheckGuestPeriodsInfo[] GuestPeriodsInfo { get; set; }

        public bool IsEReceipt { get; set; }

        public string HotelId { get; set; }

        public int ScrollingRows { get; set; }

        /// <summary>
        /// Payments is an array, so ShallowCopy shares it between the original and the copy, as it
        /// does for Items and the other arrays and objects. Changing an element through one changes
        /// it for both.
        /// </summary>
        public Payments[] Payments { get; set; }

        public string CorrectionCheckType { get; set; }
        public string CorrectionType { get; set; }
        public string CorrectionBaseDate { get; set; }
        /// <summary>
        /// This date is kept apart from the CorrectionBaseDate text. Nothing here keeps the two in
        /// step, so set both when a correction receipt is built.
        /// </summary>
        public DateTime dtCorrectionBaseDate { get; set; }
        public string CorrectionBaseNumber { get; set; }

        public VoucherData Voucher { get; set; }

        public int FiscalDocNumber { get; set; } /* Фискальный номер документа */
        public string DocumentFiscalSign { get; set; } /* Фискальный признак документа */
        public string DocumentDateTime { get; set; } /* Дата и время указанного документа */
        /// <summary>
        /// За этот документ был полный возврат предоплаты
        /// </summary>
        public bool IsRefundFullPrepayment { get; set; }

        public string[] QrCodeID { get; set; }

        public CustomItems[] PreItems { get; set; }

        public CustomItems[] PostItems { get; set; }

        /// <summary>
        /// Вернуть параметр онлайн-кассе из POS-terminal.
        /// </summary>
        public object Payload { get; set; }

        /// <summary>
        /// A new receipt starts with an "undetermined" job result until the device reports back.
        /// </summary>
        public string JobResult { get; set; } = "Неопределённо";

        /// <summary>
        /// Номер РНМ из состава запроса.
        /// </summary>
        public string ConnectedRNM { get; set; }

        /// <summary>
        /// Чек становится копией, которую можно буфферизировать.
        /// </summary>
		/// <returns> Краткая копия. </returns> 
        public Receipt ShallowCopy() => (Receipt) MemberwiseClone();
    }
}
