/*
 * Drives a fiscal printer from JSON text for a Windows Forms tool and shows each outcome in a
 * RichTextBox. Every receipt-based operation follows one path: reject a null or empty receipt
 * string, deserialize it into a Receipt, build a new printer object whose type depends on
 * MainToolForm.IsDto8, call one printer operation with the Receipt by reference, then show a green
 * success message or a red one carrying rc.JobResult. Exceptions inside that path are logged
 * through the shared MainToolForm._logger, and their message is shown. Each operation works on a
 * newly constructed printer object, so a call never reuses the driver built by an earlier one.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using SyleRio.Properties;
using FiscalPrinter;
using FiscalPrinter.Devices;
using Newtonsoft.Json;
using PMSDefinitions;

namespace SyleRio.Controller
{
    public class FPrintController
    {
        /// <summary>
        /// Target for status text; stays null when the parameterless constructor is used, and then
        /// ShowStatus discards every message.
        /// </summary>
        RichTextBox _info;

        /// <summary>
        /// Holds the printer built by the most recent operation; each operation except
        /// ValidateMarkingCode overwrites it before use, so nothing depends on its earlier value.
        /// </summary>
        IFiscalPrinter _printer;
        
        /// <summary>
        /// Leaves _info null, so operations still run and exceptions are still logged, but nothing
        /// is displayed.
        /// </summary>
        public FPrintController() { }

        public FPrintController(RichTextBox info)
        {
            this._info = info;
        }

        /// <summary>
        /// Replaces, rather than appends to, the whole text of _info. When no color is passed, the
        /// ForeColor from the previous call stays, so an exception message shown after a failure
        /// keeps the earlier red or green.
        /// </summary>
        void ShowStatus(string msg, Color? color = null)
        {
            // Without a target control there is nowhere to write, so the call is a no-op.
            if (this._info == null)
                return;

            if (color != null)
            {
                this._info.ForeColor = color.Value;
            }

            this._info.Text = msg;
        }

        /// <summary>
        /// Opens a fiscal shift using the receipt JSON for its data. The printer configuration
        /// comes from the Templates.FPrintCfg resource, as it does in every operation here except
        /// PrintReceipt and Correction.
        /// </summary>
        public void ShiftOpen(string cfg, string receipt)
        {
            // string.IsNullOrEmpty accepts whitespace, so a receipt of only spaces passes this
            // check and fails later in deserialization or on the device.
            if (string.IsNullOrEmpty(receipt))
            {
                this.ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");
                return;
            }

            try
            {
                // Malformed JSON throws here, inside the try, so it is logged and its message
                // shown. A JSON literal null yields a null Receipt, which is then passed on by
                // reference.
                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);
                // The same resource text is read as FPrintConfiguration for the FPrinter driver or
                // as Atol10XConfiguration for AtolXFptr, so its JSON has to map onto whichever
                // class the flag selects.
                if (MainToolForm.IsDto8)
                {
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
                    // Logger and configuration are passed by reference to the driver constructor.
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }


                // rc is passed by reference, and on failure the message reads rc.JobResult after
                // the call, so the reason is whatever the printer left in the Receipt.
                if (this._printer.ShiftOpen(ref rc))
                    this.ShowStatus("Смена успешно открыта!", Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось открыть смену! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                // Logged with the exception, then only e.Message is shown to the user, without
                // changing the text color.
                MainToolForm._logger.Error(e, "Сбой при открытии смены!");
                this.ShowStatus(e.Message);
            }
        }
        
        /// <summary>
        /// Closes the fiscal shift; identical in flow to ShiftOpen except for the printer call and
        /// the messages.
        /// </summary>
        public void ShiftClose(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                this.ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");
                return;
            }

            try
            {
                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);
                if (MainToolForm.IsDto8)
                {
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }

                // A false return is an ordinary failure shown in red with rc.JobResult; only
                // thrown exceptions reach the catch block.
                if (this._printer.ShiftClose(ref rc))
                    this.ShowStatus("Смена успешно закрыта!", Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось закрыть смену! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                MainToolForm._logger.Error(e, "Сбой при закрытии смены!");
                this.ShowStatus(e.Message);
            }
        }
        
        /// <summary>
        /// Prints an X-report through the selected driver, with the receipt JSON carrying the
        /// request data.
        /// </summary>
        public void PrintXReport(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                this.ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");
                return;
            }

            try
            {
                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);
                if (MainToolForm.IsDto8)
                {
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }    
                
                if (this._printer.PrintXReport(ref rc))
                    this.ShowStatus("X-Отчет успешно распечатан!", Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось распечатать X-отчет! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                MainToolForm._logger.Error(e, "Сбой при печати X-отчета!");
                this.ShowStatus(e.Message);
            }
        }
        
        /// <summary>
        /// Prints a Z-report through the selected driver; same validation, driver choice and result
        /// handling as PrintXReport.
        /// </summary>
        public void PrintZReport(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                this.ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");
                return;
            }

            try
            {
                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);
                if (MainToolForm.IsDto8)
                {
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }
                
                if (this._printer.PrintZReport(ref rc))
                    this.ShowStatus("Z-Отчет успешно распечатан!", Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось распечатать Z-отчет! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                MainToolForm._logger.Error(e, "Сбой при печати Z-отчета!");
                this.ShowStatus(e.Message);
            }
        }
        
        /// <summary>
        /// Forms a payment receipt through the printer's Payment operation.
        /// </summary>
        public void Payment(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                this.ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");
                return;
            }

            try
            {
                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);
                
                if (MainToolForm.IsDto8)
                {
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }
                
                if (this._printer.Payment(ref rc))
                    this.ShowStatus("Чек оплаты успешно сформирован!", Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось сформировать чек оплаты! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                MainToolForm._logger.Error(e, "Сбой при формировании чека оплаты!");
                this.ShowStatus(e.Message);
            }
        }
        
        /// <summary>
        /// Checks a marking code. It always builds AtolXFptr, ignoring MainToolForm.IsDto8, does
        /// not touch _printer, and has no empty check or try block, so a deserialization or driver
        /// exception goes to the caller.
        /// </summary>
        public void ValidateMarkingCode(string cfg, string code)
        {
            var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
            var prt = new AtolXFptr(ref MainToolForm._logger, ref pc);

            var resultString = "";
            int resultCode = 0;
            // The driver writes its result into both locals by reference, and they are shown
            // together, for example a code of 5 with text "abc" displays as "5: abc".
            prt.ValidateMarkingCodeByJson(code, ref resultCode, ref resultString);
            this.ShowStatus($"{resultCode}: {resultString}");
        }

        /// <summary>
        /// Passes labParam unchanged to the driver's EasyTest and shows the returned string. Like
        /// ValidateMarkingCode it always uses AtolXFptr and has no try block, but unlike it this
        /// method stores the driver in _printer.
        /// </summary>
        public void Lab(string cfg, string labParam)
        {
            var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
            this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
            this.ShowStatus(this._printer.EasyTest(labParam));
        }

        /// <summary>
        /// Uses the same printer call as PrintReceipt, but takes configuration from
        /// Templates.FPrintCfg instead of cfg, and shows the payment-receipt messages from Payment.
        /// </summary>
        public void FinalSettlement(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                this.ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");
                return;
            }

            try
            {
                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);
                
                if (MainToolForm.IsDto8)
                {
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }
                
                // Calls the driver's PrintReceipt, not Payment.
                if (this._printer.PrintReceipt(ref rc))
                    this.ShowStatus("Чек оплаты успешно сформирован!", Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось сформировать чек оплаты! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                MainToolForm._logger.Error(e, "Сбой при формировании чека оплаты!");
                this.ShowStatus(e.Message);
            }
        }
        
        /// <summary>
        /// Forms a return receipt through the printer's Refund operation.
        /// </summary>
        public void Refund(string cfg,string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                this.ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");
                return;
            }

            try
            {
                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);
                if (MainToolForm.IsDto8)
                {
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }
                
                if (this._printer.Refund(ref rc))
                    this.ShowStatus("Чек возврата успешно сформирован!", Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось сформировать чек возврата! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                MainToolForm._logger.Error(e, "Сбой при формировании чека возврата!");
                this.ShowStatus(e.Message);
            }
        }
        
        /// <summary>
        /// Reads one attribute from the printer. There is no receipt JSON; the attribute number
        /// travels to the driver in the ResultCode field of an otherwise default Receipt.
        /// </summary>
        public void ReadAttribute(string cfg, string attributeNum)
        {
            // Convert.ToInt32 runs before the try, so a non-numeric string (FormatException) or a
            // value beyond Int32 range (OverflowException) propagates to the caller without being
            // logged. A null string converts to 0. For example "1021" becomes ResultCode 1021.
            var rc = new Receipt {ResultCode = Convert.ToInt32(attributeNum)};

            try
            {
                if (MainToolForm.IsDto8)
                {
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(Templates.FPrintCfg);
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(Templates.FPrintCfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }
                
                // On success rc.JobResult carries the value that was read, so the same field feeds
                // both the green result message and the red failure message.
                if (this._printer.ReadAttribute(ref rc))
                    this.ShowStatus("Реквизит успешно прочитан! Результат: " + rc.JobResult, Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось прочитать реквизит! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                MainToolForm._logger.Error(e, "Сбой при чтении реквизита!");
                this.ShowStatus(e.Message);
            }
        }
        
        /// <summary>
        /// Prints a receipt using the cfg argument as printer configuration instead of the
        /// Templates resource, so cfg must be JSON matching FPrintConfiguration or
        /// Atol10XConfiguration, depending on MainToolForm.IsDto8.
        /// </summary>
        public void PrintReceipt(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                this.ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");
                return;
            }

            try
            {
                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);
                if (MainToolForm.IsDto8)
                {
                    // A null cfg makes JsonConvert throw ArgumentNullException here; it is caught,
                    // logged and its message shown like other failures.
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(cfg);
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(cfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }
                
                if (this._printer.PrintReceipt(ref rc))
                    this.ShowStatus("Печать чека успешно выполнена!", Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось напечатать чек! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                MainToolForm._logger.Error(e, "Сбой при печати чека!");
                this.ShowStatus(e.Message);
            }
        }
        
        /// <summary>
        /// Forms a correction receipt through the printer's CorrectionCheck operation. Like
        /// PrintReceipt it deserializes configuration from the cfg argument rather than from
        /// Templates.FPrintCfg.
        /// </summary>
        public void Correction(string cfg,string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                this.ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");
                return;
            }

            try
            {
                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);
                if (MainToolForm.IsDto8)
                {
                    var pc = JsonConvert.DeserializeObject<FPrintConfiguration>(cfg);
                    this._printer = new FPrinter(ref MainToolForm._logger, ref pc);
                }
                else
                {
                    var pc = JsonConvert.DeserializeObject<Atol10XConfiguration>(cfg);
                    this._printer = new AtolXFptr(ref MainToolForm._logger, ref pc);
                }
                
                // Any reason for a false return reaches the user only through rc.JobResult, shown
                // in red.
                if (this._printer.CorrectionCheck(ref rc))
                    this.ShowStatus("Чек коррекции успешно сформирован!", Color.DarkGreen);
                else
                    this.ShowStatus("Не удалось сформировать чек коррекции! Причина: " + rc.JobResult, Color.DarkRed);
            }
            catch (Exception e)
            {
                MainToolForm._logger.Error(e, "Сбой при формировании чека коррекции!");
                this.ShowStatus(e.Message);
            }
        }
    }
}
