/*
 * Runs single Shtrih fiscal-device operations from the tool's UI and reports each outcome as text
 * in an optional RichTextBox. Every public method follows the same path: it deserializes a JSON
 * device configuration (and usually a JSON receipt), builds a new Shtrih device object for that
 * one call, invokes one operation with the receipt passed by reference, and picks a success or
 * failure message. Failure text comes from the receipt's JobResult as it stands after the call.
 * Exceptions are logged through the static MainToolForm._logger and their message is shown
 * instead. Nothing is kept between calls except the status box.
 */
namespace SyleRio.Controller
{
    using FiscalPrinter;
    using FiscalPrinter.Devices;

    using Newtonsoft.Json;

    using PMSDefinitions;

    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Thin adapter between form input (JSON strings) and the device layer, so each public method
    /// is self-contained and can be called in any order.
    /// </summary>
    public class ShtrihMController
    {
        /// <summary>
        /// Status target; stays null when the parameterless constructor is used, and every status
        /// message is then silently dropped.
        /// </summary>
        private RichTextBox _info;

        /// <summary>
        /// With this constructor no status is displayed at all; only exceptions still reach the
        /// logger.
        /// </summary>
        public ShtrihMController()
        {
        }

        public ShtrihMController(RichTextBox info)
        {
            _info = info;
        }

        /// <summary>
        /// Writes a message to the status box if there is one. Colour is optional, and when it is
        /// omitted the box keeps its current ForeColor.
        /// </summary>
        private void ShowStatus(string msg, Color ? color = default)
        {
            if (_info != null)
            {
                // The colour is only changed when one is given. For example, a DarkRed failure
                // followed by an exception in a later call shows ex.Message in DarkRed, because
                // the catch blocks pass no colour.
                if(color.HasValue)
                {
                    _info.ForeColor = color.Value;
                }

                _info.Text = msg;
            }
        }


        /// <summary>
        /// Link check: asks the device whether it is ready for the given receipt and reports
        /// success in green or the JobResult reason in red.
        /// </summary>
        public void IsReady(string cfg, string receipt)
        {
            // Only null is rejected here; an empty string passes and goes on to deserialization
            // inside the try block.
            if (receipt == null)
            {
                ShowStatus("Тело чека не может отсутствовать или быть пустое!!!", Color.Black);

                return;
            }

            try
            {
                // Newtonsoft throws on a null cfg string and on malformed JSON; both cases end in
                // the catch block below rather than escaping to the form.
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                // A fresh device object per call, so no connection state carries over from earlier
                // operations. Both arguments are passed by ref, which requires the logger to be an
                // assignable field.
                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);
                
                if (_shtrih.IsReady(ref rc, true))
                {
                    ShowStatus("Проверка связи - успешно!", Color.DarkGreen);
                }
                else
                {
                    // rc is passed by reference, so the reason shown is whatever JobResult holds
                    // after the device call returns.
                    ShowStatus($"Проверка связи - ошибка! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch(Exception ex)
            {
                // Logs the full exception first, then shows only its message, without changing the
                // colour.
                MainToolForm._logger.Error(ex, "Сбой при проверке связи!");

                ShowStatus(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as IsReady, but runs an X-report; only null receipt text is rejected up front.
        /// </summary>
        public void PrintXReport(string cfg, string receipt)
        {
            if (receipt == null)
            {
                ShowStatus("Тело чека пустое!!!", Color.Black);

                return;
            }

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.PrintXReport(ref rc))
                {
                    ShowStatus("X-Отчет успешно распечатан", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось распечатать X-отчет! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при печати X-отчета!");

                ShowStatus(ex.Message);
            }
        }

        /// <summary>
        /// Same flow for the Z-report; only null receipt text is rejected up front.
        /// </summary>
        public void PrintZReport(string cfg, string receipt)
        {
            if (receipt == null)
            {
                ShowStatus("Тело чека пустое!!!", Color.Black);

                return;
            }

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.PrintZReport(ref rc))
                {
                    ShowStatus("Z-Отчет успешно распечатан", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось распечатать Z-отчет! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при печати Z-отчета!");

                ShowStatus(ex.Message);
            }
        }

        /// <summary>
        /// Same flow for the authorization check. Here the device is held by its concrete type
        /// rather than through IFiscalPrinter.
        /// </summary>
        public void PrintAuthCheck(string cfg, string receipt)
        {
            if (receipt == null)
            {
                ShowStatus("Тело чека пустое!!!", Color.Black);

                return;
            }

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                var _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.PrintAuthCheck(ref rc))
                {
                    ShowStatus("Авторизационный чек успешно распечатан", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось распечатать авторизационный чек! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при печати авторизационного чека!");

                ShowStatus(ex.Message);
            }
        }

        /// <summary>
        /// From here on, receipt methods reject both null and empty text, and they show the
        /// rejection without a colour, so the previous ForeColor stays.
        /// </summary>
        public void ShiftOpen(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");

                return;
            }

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.ShiftOpen(ref rc))
                {
                    ShowStatus("Смена успешно открыта!", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось открыть смену! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при открытии смены!");

                ShowStatus(ex.Message);
            }
        }

        /// <summary>
        /// Returns the device's answer for a marking code given as a hex string, or an empty string
        /// if the call fails before setting it.
        /// </summary>
        public string ValidateMarkingCode(string cfg, string fullHexMarkCode)
        {
            // Starts empty so the caller gets "" when deserialization or device creation throws.
            string str_answer = "";
            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);
                var _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);
                // The answer comes back through the ref parameter. Because it is by reference,
                // anything assigned before an exception is still returned.
                _shtrih.ValidateMarkingCode(fullHexMarkCode, ref str_answer, true);
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при выполнении проверки кода маркировки!");

                ShowStatus(ex.Message);
            }

            // Errors are only logged and shown; the caller cannot tell a failure from a genuinely
            // empty answer.
            return str_answer;
        }

        /// <summary>
        /// Passes a raw command string to the device's EasyTest and returns its reply, or "" if
        /// anything throws.
        /// </summary>
        public string Lab(string cfg, string cmd)
        {
            string answer = "";
            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                answer = _shtrih.EasyTest(cmd);
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при выполнении тестовой функции!");

                ShowStatus(ex.Message);
            }
            
            return answer;
        }

        /// <summary>
        /// Shift close, with the same null or empty guard and reporting as ShiftOpen.
        /// </summary>
        public void ShiftClose(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");

                return;
            }
            
            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.ShiftClose(ref rc))
                {
                    ShowStatus("Смена успешно закрыта!", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось закрыть смену! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при закрытии смены!");

                ShowStatus(ex.Message);
            }
        }

        /// <summary>
        /// Builds a correction receipt through CorrectionCheck; the reported reason is JobResult
        /// after the call.
        /// </summary>
        public void Correction(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");

                return;
            }

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.CorrectionCheck(ref rc))
                {
                    ShowStatus("Чек коррекции успешно сформирован!", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось сформировать чек коррекции! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при формировании чека коррекции!");

                ShowStatus(ex.Message);
            }
        }
        /// <summary>
        /// Reads one attribute (tag) from the device. No receipt JSON is used; the tag number
        /// travels in to the device in ResultCode, and the result comes back in JobResult for both
        /// success and failure.
        /// </summary>
        public void ReadAttribute(string cfg, string attributeNum)
        {
            // This conversion is outside the try block, so non-numeric text (FormatException) or a
            // value beyond int range (OverflowException) propagates to the caller instead of being
            // logged. A null string converts to 0.
            var rc = new Receipt
            {
                ResultCode = Convert.ToInt32(attributeNum)
            };

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.ReadAttribute(ref rc))
                {
                    ShowStatus($"Тег успешно считан! Результат: {rc.JobResult}", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось прочитать тег! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при чтении тега!");

                ShowStatus(ex.Message);
            }
        }
        /// <summary>
        /// Reads the TLV structure of a fiscal document whose number is carried in ResultCode. As
        /// with ReadAttribute, the conversion sits before the try block, and the output arrives in
        /// JobResult.
        /// </summary>
        public void ReadTlvStructure(string cfg, string fiscalDocNum)
        {
            var rc = new Receipt
            {
                ResultCode = Convert.ToInt32(fiscalDocNum)
            };

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.ReadTlvStructure(ref rc))
                {
                    ShowStatus($"TLV успешно считана! Результат: {rc.JobResult}", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось прочитать TLV! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при чтении TLV!");

                ShowStatus(ex.Message);
            }
        }
        /// <summary>
        /// Forms a sales receipt from the JSON receipt and reports the outcome through JobResult.
        /// </summary>
        public void PrintReceipt(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");

                return;
            }

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.PrintReceipt(ref rc))
                {
                    ShowStatus("Чек оплаты успешно сформирован!", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось сформировать чек оплаты! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при формировании чека оплаты!");

                ShowStatus(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as PrintReceipt but calls the device's Payment operation; the status messages
        /// are identical to PrintReceipt's.
        /// </summary>
        public void Payment(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");

                return;
            }

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.Payment(ref rc))
                {
                    ShowStatus("Чек оплаты успешно сформирован!", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось сформировать чек оплаты! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при формировании чека оплаты!");

                ShowStatus(ex.Message);
            }
        }

        /// <summary>
        /// Uses the same device call as PrintReceipt; only the status and log texts differ, naming
        /// a full-settlement receipt for a 100% prepayment.
        /// </summary>
        public void FinalSettlement(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");

                return;
            }

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.PrintReceipt(ref rc))
                {
                    ShowStatus("Чек Полного расчета Аванса(Предоплаты 100%) успешно сформирован!", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось сформировать чек Полного расчета Аванса(Предоплаты 100%)! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при формировании чека Полного расчета Аванса(Предоплаты 100%)!");

                ShowStatus(ex.Message);
            }
        }

        /// <summary>
        /// Forms a refund receipt through the device's Refund operation, with the same null or
        /// empty guard and reporting as the other receipt methods.
        /// </summary>
        public void Refund(string cfg, string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                ShowStatus("Тело чека не может отсутствовать или быть пустое!!!");

                return;
            }

            try
            {
                var fcCfg = JsonConvert.DeserializeObject<ShtrihConfiguration>(cfg);

                var rc = JsonConvert.DeserializeObject<Receipt>(receipt);

                IFiscalPrinter _shtrih = new Shtrih(ref MainToolForm._logger, ref fcCfg);

                if (_shtrih.Refund(ref rc))
                {
                    ShowStatus("Чек возврата успешно сформирован!", Color.DarkGreen);
                }
                else
                {
                    ShowStatus($"Не удалось сформировать чек возврата! Причина: {rc.JobResult}", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                MainToolForm._logger.Error(ex, "Сбой при формировании чека возврата!");

                ShowStatus(ex.Message);
            }
        }
    }
}
