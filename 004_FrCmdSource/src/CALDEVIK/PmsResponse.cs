/*
 * Response objects returned to callers. Success-style types default code to 200 with a Russian
 * success message, while ResponseError and CmdError default code to 404 with failure messages.
 * UnknowCmd also defaults to 200 but with an unprocessed message. Callers only set the fields that
 * differ, such as fd, fr_num or desc, and keep these defaults otherwise.
 */
using System;

namespace FrCmdSource.CALDEVIK
{
    public class PmsResponse
    {
        public Int32 result { get; set; }
    }

    public class PmsPingResponse
    {
        /// <summary>
        /// The default means a new instance already answers a ping without any setter being called.
        /// </summary>
        public string response { get; set; } = "Pong";
    }


    public class ResponseDeviceInfo
    {
        /// <summary>
        /// An array, so several device numbers can be returned next to one curkkminfo.
        /// </summary>
        public Int32[] devnum { get; set; }
        public PMSDefinitions.KKMInfo curkkminfo { get; set; }
        public Int32 code { get; set; } = 200;
        public string message { get; set; } = "Команда успешно обработана";

    }

    public class ValidateMarkResponse
    {
        public Int32 markStatus { get; set; }
        public string markStatusDescription { get; set; }
        public bool markValidateResult {get;set;}
        public Int32 code { get; set; } = 200;
        public string message { get; set; } = "Команда успешно обработана";

    }

    public class VerificationResponse
    {
        public bool allowed { get; set; }
        public string description { get; set; }
        public string uuid { get; set; }
        public Int32 code { get; set; } = 200;
        public string message { get; set; } = "Команда успешно обработана";
    }

    public class ResponseSuccess
    {
        public Int32 fr_num { get; set; }
        public Int32 fd { get; set; }
        
        public string fiscalReceiptInfo { get; set; }
        public Int32 code { get; set; } = 200;
        public string message { get; set; } = "Команда успешно обработана";

    }
    /// <summary>
    /// Holds the same fields as ResponseSuccess plus the fpd and fdt strings.
    /// </summary>
    public class ResponseFiscalDataSuccess
    {
        public Int32 fr_num { get; set; }
        public Int32 fd { get; set; }
        public string fpd { get; set; }

        public string fdt { get; set; }

        public string fiscalReceiptInfo { get; set; }
        public Int32 code { get; set; } = 200;
        public string message { get; set; } = "Команда успешно обработана";

    }

    public class ResponseError
    {
        /// <summary>
        /// desc has no default and stays null unless set, unlike CmdError, whose desc starts as an
        /// empty string.
        /// </summary>
        public Int32 code { get; set; } = 404;
        public string message { get; set; } = "Команда не выполнена";
        public string desc { get; set; }
    }

    /// <summary>
    /// Reports code 200 together with an unprocessed message, so only message and desc set it apart
    /// from a successful result.
    /// </summary>
    public class UnknowCmd
    {
        public Int32 code { get; set; } = 200;
        public string message { get; set; } = "Необработанно";
        public string desc { get; set; } = "Не обрабатываем код команды";
    }

    public class CmdError
    {
        public Int32 code { get; set; } = 404;
        public string message { get; set; } = "Ошибка";
        public string desc { get; set; } = "";
    }
}
