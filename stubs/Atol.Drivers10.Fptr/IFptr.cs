// A stand-in for the ATOL 10 driver interface (a cash register device), for running here.
// Only the members the printer code calls.
using System;

namespace Atol.Drivers10.Fptr
{
    public interface IFptr
    {
        void setSingleSetting(string key, string value);
        int applySingleSettings();
        string getSettings();
        int open();
        bool isOpened();
        string version();
        int showProperties(uint parentType, IntPtr parent);

        int errorCode();
        string errorDescription();

        void setParam(int paramId, uint value);
        void setParam(int paramId, double value);
        void setParam(int paramId, string value);
        void setParam(int paramId, bool value);
        void setParam(int paramId, DateTime value);
        uint getParamInt(int paramId);
        bool getParamBool(int paramId);
        string getParamString(int paramId);
        DateTime getParamDateTime(int paramId);

        int queryData();
        int fnQueryData();
        int processJson();

        int operatorLogin();
        int report();
        int openShift();
        int writeDateTime();
        int cashIncome();
        int cashOutcome();
        int openDrawer();
        int cancelReceipt();
        int checkDocumentClosed();
        int continuePrint();

        int openReceipt();
        int registration();
        int receiptTotal();
        int payment();
        int closeReceipt();

        int beginNonfiscalDocument();
        int endNonfiscalDocument();
        int printText();
        int cut();
        int lineFeed();

        int clearMarkingCodeValidationResult();
        int beginMarkingCodeValidation();
        int getMarkingCodeValidationStatus();
        int cancelMarkingCodeValidation();
        int acceptMarkingCode();
        int declineMarkingCode();
        int checkMarkingCodeValidationsReady();
        int pingMarkingServer();
        int getMarkingServerStatus();
    }
}
