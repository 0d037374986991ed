using System.Collections.Generic;
using PMSDefinitions;

namespace FiscalPrinter.Devices
{
    public class VirtualFiscalPrinter : IFiscalPrinter
    {
        private string ModelRNM;
        public VirtualFiscalPrinter()
        {
        }
        /// <summary>
        /// Returning false reports the operation as not done. The receipt is passed by ref only
        /// because the overridden signature requires it; nothing is written back to it.
        /// </summary>
        public override bool Advance(ref Receipt receipt)
        {
            return false;
        }
        public override bool AdminCancelCheck(ref Receipt receipt)
        {
            return false;
        }
        public override bool ContinuePrint(ref Receipt receipt)
        {
            return false;
        }
        public override bool Payment(ref Receipt receipt)
        {
            return false;
        }
        public override bool CorrectionCheck(ref Receipt receipt)
        {
            return false;
        }
        public override bool ReadAttribute(ref Receipt receipt)
        {
            return false;
        }
        /// <summary>
        /// ReadTlvStructure, FinalSettlement, FullPrepayment and ShowProperty are not overrides, so
        /// calls made through an IFiscalPrinter reference do not reach these bodies.
        /// </summary>
        public bool ReadTlvStructure(ref Receipt receipt)
        {
            return false;
        }
        public bool FinalSettlement(ref Receipt receipt)
        {
            return false;
        }
        public bool FullPrepayment(ref Receipt receipt)
        {
            return false;
        }

        public override bool PaymentSNO(ref Receipt receipt)
        {
            return false;
        }

        public override bool Refund(ref Receipt receipt)
        {
            return false;
        }

        public override bool RefundSNO(ref Receipt receipt)
        {
            return false;
        }

        public override bool PrintXReport(ref Receipt receipt)
        {
            return false;
        }

        public override bool PrintZReport(ref Receipt receipt)
        {
            return false;
        }

        /// <summary>
        /// fLogInfo is ignored, and the result is false whatever the receipt holds.
        /// </summary>
        public override bool IsReady(ref Receipt receipt, bool fLogInfo = false)
        {
            return false;
        }

        public bool ShowProperty(ref Receipt receipt)
        {
            return false;
        }

        public override bool CashIn(ref Receipt receipt)
        {
            return false;
        }

        public override bool CashOut(ref Receipt receipt)
        {
            return false;
        }

        public override bool ShiftOpen(ref Receipt receipt)
        {
            return false;
        }

        public override bool IsBusy(ref Receipt receipt)
        {
            return false;
        }

        /// <summary>
        /// Returns whatever ModelRNM holds. The constructor does not set it, so a new instance
        /// gives the field default, null.
        /// </summary>
        public override string GetConnectedRNM()
        {
            return ModelRNM;
        }

        public override bool ShiftClose(ref Receipt receipt)
        {
            return false;
        }

        public override bool MarkingCodePreValidate(ref Receipt receipt)
        {
            return false;
        }
        /// <summary>
        /// Takes the item list directly rather than a receipt, and likewise returns false without
        /// reading it.
        /// </summary>
        public override bool MarkingCodeProcessing(List<ReceiptData> items)
        {
            return false;
        }
        public override bool PrintReceipt(ref Receipt receipt)
        {
            return false;
        }

        public override bool ShowProperties(ref Receipt check)
        {
            return false;
        }

        public override bool OpenDrawer(ref Receipt check)
        {
            return false;
        }

        public override bool PrintOfdStatus(ref Receipt check)
        {
            return false;
        }

        public override bool PrintNonFiscalDocument(ref Receipt check)
        {
            return false;
        }

        public override bool PrintFnDocument(ref Receipt check)
        {
            return false;
        }

        public override bool PrintLastReceiptCopy(ref Receipt check)
        {
            return false;
        }

        public override bool PrintCurrentStateReport(ref Receipt check)
        {
            return false;
        }

        /// <summary>
        /// Appends a fixed suffix to the caller's text. For example, "Используется ФР: " becomes
        /// "Используется ФР:  VirtualFiscalPrinter!", with two spaces, because both parts carry
        /// one.
        /// </summary>
        public override string EasyTest(string name)
        {
            return name + " VirtualFiscalPrinter!";
        }

        public override void StatusInfo(string info)
        {
        }

        /// <summary>
        /// This is the one operation that reports success. It writes fixed identity values into
        /// both the receipt and kkmInfo: device number and model 0, and a constant serial and
        /// description. Callers therefore receive a device description instead of an error.
        /// </summary>
        public override bool GetDeviceInfo(ref Receipt receipt, ref KKMInfo kkmInfo)
        {
            bool result = true;
            receipt.DeviceNumber = 0;
            receipt.SerialNumber = "VirtualFiscalPrinter";
            kkmInfo.description = "VirtualFiscalPrinter";
            kkmInfo.model = 0;
            kkmInfo.serialnum = "teltatix";
            return result;
        }
    }
}
