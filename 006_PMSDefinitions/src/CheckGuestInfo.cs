/*
 * Data holders for guest details on a receipt: basic guest info, stay periods with arrival and
 * departure kept as strings, a military variant adding voucher fields, and voucher data with
 * DateTime bounds.
 */
namespace PMSDefinitions
{
    /// <summary>
    /// Информация о госте для печати на чеке.
    /// </summary>
    public class CheckGuestInfo
    {
        public string RoomNumber { get; set; }
        public string GuestInfo { get; set; }
        public bool IsGuestAcc { get; set; }
        public int PersonId { get; set; }
    }

    public class CheckGuestPeriodsInfo
    {
        public int R_PeriodId { get; set; }
        public string R_RoomNumber { get; set; }
        public string R_Arrival { get; set; }
        public string R_Departure { get; set; }
    }

    /// <summary>
    /// As a subclass it also carries RoomNumber, GuestInfo, IsGuestAcc and PersonId.
    /// </summary>
    public class CheckMillitaryGuestInfo : CheckGuestInfo
    {
        public string VoucherNum { get; set; }
        public string VoucherFrom { get; set; }
        public string VoucherTo { get; set; }
        public int RegNum { get; set; }
        public string RoomType { get; set; }
        public string MilitaryCategory { get; set; }
    }

    public class VoucherData
    {
        public string Number { get; set; }
        public string Fio { get; set; }
        public System.DateTime Dfrom { get; set; }
        public System.DateTime Dto { get; set; }
        /// <summary>
        /// Days is set on its own, and nothing here derives it from Dfrom and Dto.
        /// </summary>
        public int Days { get; set; }
    }
}
