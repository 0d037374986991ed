/*
 * Plain data holders for receipt printing. Req carries receipt fields plus token and tm, FrCheck
 * holds similar fields plus device number, department, payment close type, result code and a
 * job-result text, and Tax pairs a position with a tax value.
 */
using System;

namespace FrCmdSource.CALDEVIK
{
    public class FrCheck
    {
        /// <summary>
        /// Defaults to device 1 when nothing else is assigned.
        /// </summary>
        public Int32 DeviceNumber { get; set; } = 1;
        public double TotalSum { get; set; }
        public string Na { get; set; }
        public string Nu { get; set; }
        public string Title { get; set; }
        public double Price { get; set; }
        public double Quantity { get; set; }
        public int Department { get; set; }
        /// <summary>
        /// Starts with a placeholder status text until a real job result is written.
        /// </summary>
        public string JobResult { get; set; } = "Неопределённо";
        public Tax[] Taxes { get; set; }
        public double DiscountSum { get; set; }
        public int TypeClosePayment { get; set; }
        public Int32 ResultCode { get; set; }
    }

    public class Req
    {
        public double price { get; set; }
        public double quantity { get; set; }
        public double totaldiscount { get; set; }
        public Int32 paymenttype { get; set; }
        public string title { get; set; }
        public double totalsum { get; set; }
        public Tax[] taxes { get; set; }
        public string token { get; set; }
        public string tm { get; set; }
        public string na { get; set; }
        public string nu { get; set; }

    }

    public class Tax
    {
        /// <summary>
        /// pos is an int while tax is a double, so each position carries one tax value.
        /// </summary>
        public int pos { get; set; }
        public double tax { get; set; }
    }
}
