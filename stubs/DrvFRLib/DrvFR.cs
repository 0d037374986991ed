// A stand-in for the Shtrih-M DrvFR driver interop (DrvFRLib), for running here: the coclass
// interface with only the members the Shtrih printer code calls. `new DrvFR()` makes the plain
// managed DrvFRClass here; with the real interop on Windows the same line makes the COM driver.
using System;
using System.Runtime.InteropServices;

namespace DrvFRLib
{
    [ComImport, Guid("E187099F-8C5C-4723-8866-D8DBB6353ADE"), CoClass(typeof(DrvFRClass))]
    public interface DrvFR
    {
        // --- параметры команд (int) ---
        int CalculationSign { get; set; }
        int CheckType { get; set; }
        int CorrectionType { get; set; }
        int DrawerNumber { get; set; }
        int FieldNumber { get; set; }
        int FirstLineNumber { get; set; }
        int LastLineNumber { get; set; }
        int FontType { get; set; }
        int ItemStatus { get; set; }
        int LDIndex { get; set; }
        int LDNumber { get; set; }
        int MeasureUnit { get; set; }
        int Password { get; set; }
        int RoundingSumm { get; set; }
        int RowNumber { get; set; }
        int StringQuantity { get; set; }
        int TableNumber { get; set; }
        int TagID { get; set; }
        int TagNumber { get; set; }
        int TagType { get; set; }
        int TagValueInt { get; set; }
        int Tax1 { get; set; }
        int Tax2 { get; set; }
        int Tax3 { get; set; }
        int Tax4 { get; set; }
        int TaxType { get; set; }
        int ValueOfFieldInteger { get; set; }
        int DocumentNumber { get; set; }
        int PaymentItemSign { get; set; }
        int PaymentTypeSign { get; set; }

        // --- результаты (int) ---
        int CheckItemLocalError { get; }
        int CheckItemLocalResult { get; }
        int DataLength { get; }
        int DocumentType { get; }
        int ECRAdvancedMode { get; }
        int ECRMode { get; }
        int ErrorCode { get; }
        int KMServerCheckingStatus { get; }
        int KMServerErrorCode { get; }
        int LDBaudrate { get; }
        int LDComNumber { get; }
        int LDCount { get; }
        int LDTimeout { get; }
        int MarkingType2 { get; }
        int MessageCount { get; }
        int PrinterStatus { get; }
        int ResultCode { get; }
        int TagValueLength { get; }
        int UModel { get; }

        // --- суммы ---
        decimal Price { get; set; }
        decimal Summ1 { get; set; }
        decimal Summ2 { get; set; }
        decimal Summ3 { get; set; }
        decimal Summ4 { get; set; }
        decimal Summ5 { get; set; }
        decimal Summ6 { get; set; }
        decimal Summ7 { get; set; }
        decimal Summ8 { get; set; }
        decimal Summ9 { get; set; }
        decimal Summ10 { get; set; }
        decimal Summ11 { get; set; }
        decimal Summ12 { get; set; }
        decimal Summ13 { get; set; }
        decimal Summ14 { get; set; }
        decimal Summ15 { get; set; }
        decimal Summ16 { get; set; }
        decimal TaxValue1 { get; set; }
        decimal TaxValue2 { get; set; }
        decimal TaxValue3 { get; set; }
        decimal TaxValue4 { get; set; }
        decimal TaxValue5 { get; set; }
        decimal TaxValue6 { get; set; }
        double Quantity { get; set; }

        // --- флаги ---
        bool CarryStrings { get; set; }
        bool CutType { get; set; }
        bool DelayedPrint { get; set; }
        bool UseJournalRibbon { get; set; }
        bool UseReceiptRibbon { get; set; }
        bool UseSlipDocument { get; set; }
        bool IsFM24HoursOver { get; }
        bool IsFMSessionOpen { get; }
        bool ReceiptRibbonIsPresent { get; }
        bool ReceiptRibbonOpticalSensor { get; }

        // --- строки ---
        string BarcodeHex { get; set; }
        string CustomerEmail { get; set; }
        string TLVDataHex { get; set; }
        string StringForPrinting { get; set; }
        string TagValueStr { get; set; }
        string ValueOfFieldString { get; set; }
        string DriverVersion { get; }
        string ECRAdvancedModeDescription { get; }
        string ECRModeDescription { get; }
        string ErrorDescription { get; }
        string FieldName { get; }
        string FiscalSignAsString { get; }
        string LDComputerName { get; }
        string LDName { get; }
        string ResultCodeDescription { get; }
        string SerialNumber { get; }
        string TagDescription { get; }
        string UDescription { get; }

        // --- дата, время, двоичные данные ---
        DateTime Date { get; }
        DateTime Time { get; set; }
        DateTime TagValueDateTime { get; set; }
        byte[] TLVData { get; }
        byte[] TagValueBin { get; }

        // --- команды: каждая возвращает код результата (0 — без ошибок) ---
        int CancelCheck();
        int CashIncome();
        int CashOutcome();
        int CloseCheck();
        int Connect();
        int ContinuePrint();
        int CutCheck();
        int Draw();
        int EnumLD();
        int FeedDocument();
        int OpenCheck();
        int OpenDrawer();
        int PrintCliche();
        int PrintReportWithCleaning();
        int PrintReportWithoutCleaning();
        int PrintString();
        int ReadTable();
        int RepeatDocument();
        int ReturnSale();
        int Sale();
        int SetTime();
        int ShowProperties();
        int SysAdminCancelCheck();
        int WriteTable();
        int WaitForPrinting();
        int GetActiveLD();
        int GetCountLD();
        int GetDeviceMetrics();
        int GetECRPrinterStatus();
        int GetECRStatus();
        int GetFieldStruct();
        int SetActiveLD();
        int FNAcceptMarkingCode();
        int FNAddTag();
        int FNBeginCloseSession();
        int FNBeginCorrectionReceipt();
        int FNBeginOpenSession();
        int FNBeginSTLVTag();
        int FNBuildCalculationStateReport();
        int FNBuildCorrectionReceipt2();
        int FNCheckItemBarcode();
        int FNCloseCheckEx();
        int FNCloseSession();
        int FNFindDocument();
        int FNGetInfoExchangeStatus();
        int FNGetTagDescription();
        int FNMarkingClearBuffer();
        int FNOpenSession();
        int FNOperation();
        int FNPrintDocument();
        int FNReadFiscalDocumentTLV();
        int FNRequestFiscalDocumentTLV();
        int FNSendCustomerEmail();
        int FNSendItemBarcode();
        int FNSendSTLVTag();
        int FNSendSTLVTagOperation();
        int FNSendTag();
        int FNSendTagOperation();
    }
}
