/*
 * Wires the main window to two fiscal printer controllers. On load it creates a Serilog logger and
 * one FPrintController and one ShtrihMController, each given the status box, and fills the two
 * configuration boxes from templates. Each button handler reads the relevant configuration text
 * and the shared receipt box (or a tag, document number or code field) at click time and passes
 * the raw strings to a controller. Template buttons overwrite the receipt box, so the payload is
 * whatever template was last loaded and then edited. The logger and the IsDto8 flag are public
 * static, so other code can read them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using SyleRio.Controller;
using FiscalPrinter;
using FrCmdSource;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SyleRio
{
    public partial class MainToolForm : Form
    {
        /// <summary>
        /// Set only in Init; the FPrint and Shtrih handlers below use these without a null check,
        /// so Init must have completed before any of those buttons is clicked.
        /// </summary>
        private FPrintController fprint;
        private ShtrihMController shtrih;
        /// <summary>
        /// Created in Init and also handed to LocalModuleCrpt by the marking-code check.
        /// </summary>
        public static ILogger _logger;
        /// <summary>
        /// The constructor sets it to false; after that, only the two radio button handlers change
        /// it.
        /// </summary>
        public static bool IsDto8;

        public MainToolForm()
        {
            InitializeComponent();
            IsDto8 = false;
        }

        #region Startup & Shutdown

        private void tabPage_FPrint_Click(object sender, EventArgs e)
        {

        }

        private void MainToolForm_Load(object sender, EventArgs e)
        {
            // Called before Init; Init itself does not touch the radio buttons or IsDto8.
            radioButton_Dto8x.Select();
            Init();
        }

        private void Init()
        {
            try
            {
                // The logger is built first so the catch below can log a controller failure.
                // 1073741824 bytes is 1 GiB, the cap on each log file, and the {Date} placeholder
                // starts one file per day.
                _logger = new LoggerConfiguration()
                 .MinimumLevel.Verbose()
                 .WriteTo.RollingFile(@"C:\GALTEDOR\LOGS\SyleRio-{Date}.log", fileSizeLimitBytes: 1073741824)
                 .CreateLogger();

                // Both controllers get the same status box.
                fprint = new FPrintController(richTextBox_Status);
                shtrih = new ShtrihMController(richTextBox_Status);

                // Loaded only once. Every click reads these boxes fresh, so edits take effect on
                // the next operation without a restart.
                richTextBox_FP_Configuration.Text = Templates.FPrintCfg;
                richTextBox_SM_Configuration.Text = Templates.ShtrihCfg;
            }
            catch (Exception ex)
            {
                richTextBox_Status.AppendText("Проблемы при инициализации FPrint: " + ex.Message);
                // The null-conditional call is needed because the exception may come from building
                // the logger itself, which leaves _logger null.
                _logger?.Debug(ex, "Проблемы при инициализации FPrint");
            }
        }
        #endregion

        #region FPrint

        private void btn_FP_ReadAttribute_Click(object sender, EventArgs e)
        {
            // The configuration and tag text are passed unparsed; any conversion or validation
            // happens inside the controller.
            fprint.ReadAttribute(richTextBox_FP_Configuration.Text, textBox_FP_Attribute.Text);
        }

        private void btn_FP_PrintReceipet_Click(object sender, EventArgs e)
        {
            // The shared receipt box is the payload for this and the FPrint operations below, so
            // the template loaded last is what gets sent.
            fprint.PrintReceipt(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_FP_PrintX_Click(object sender, EventArgs e)
        {
            fprint.PrintXReport(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_FP_ShiftOpen_Click(object sender, EventArgs e)
        {
            fprint.ShiftOpen(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_FP_ShiftClose_Click(object sender, EventArgs e)
        {
            fprint.ShiftClose(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_FP_PrintZ_Click(object sender, EventArgs e)
        {
            fprint.PrintZReport(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_FP_Payment_Click(object sender, EventArgs e)
        {
            fprint.Payment(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_FP_Refund_Click(object sender, EventArgs e)
        {
            fprint.Refund(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_FP_Correction_Click(object sender, EventArgs e)
        {
            fprint.Correction(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_FP_FinalSettlement_Click(object sender, EventArgs e)
        {
            fprint.FinalSettlement(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }

        #endregion

        #region Shtrih

        private void btn_SH_ReadTlv_Click(object sender, EventArgs e)
        {
            // The document number stays a string here; the controller does any conversion.
            shtrih.ReadTlvStructure(richTextBox_SM_Configuration.Text, textBox_SH_Tlv.Text);
        }

        private void btn_SH_ReadAttribute_Click(object sender, EventArgs e)
        {
            shtrih.ReadAttribute(richTextBox_SM_Configuration.Text, textBox_SH_Attribute.Text);
        }

        private void btn_SM_PrintReceipt_Click(object sender, EventArgs e)
        {
            shtrih.PrintReceipt(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }


        private void btn_SM_CheckConnection_Click(object sender, EventArgs e)
        {
            shtrih.IsReady(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_SM_PrintX_Click(object sender, EventArgs e)
        {
            shtrih.PrintXReport(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_SM_PrintZ_Click(object sender, EventArgs e)
        {
            shtrih.PrintZReport(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_SM_ShiftOpen_Click(object sender, EventArgs e)
        {
            shtrih.ShiftOpen(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_SM_PrintAuthCheck_Click(object sender, EventArgs e)
        {
            // The receipt box text goes into ConsumerAddress, after a leading space, as a JSON string.
            // The doubled quotes and doubled braces are the escapes of a verbatim interpolated
            // string, so the JSON itself has single quotes and braces.
            string authData = $@"{{""AppModuleId"":0,""GuestAccountId"":0,""OperationCode"":3,""OperationType"":null,""RequestReceiptNumber"":"""",""TotalSum"":0.0,""Na"":""30"",""Nu"":""30"",""CashierFio"":""Сист.Администратор"",""CashierINN"":"""",""DeviceNumber"":1,""Items"":null,""DiscountSum"":0.0,""TypeClosePayment"":0,""ResultCode"":0,""JobResult"":""Неопределённо"",""FrNativeCommand"":null,""ConsumerAddress"":{JsonConvert.ToString(" " + richTextBox_Receipts.Text)}, ""GuestInfo"":{{""RoomNumber"":""-.-"",""GuestInfo"":"""",""IsGuestAcc"":true}},""IsEReceipt"":false,""SerialNumber"":""Empty"",""HotelId"":""www.fiscal-vendor.example"",""ScrollingRows"":0}}";
            // The JSON built above is sent, not the raw receipt box. Example: receipt text abc
            // becomes the value " abc" in ConsumerAddress. JsonConvert.ToString adds the
            // surrounding quotes and escapes any quotes or line breaks typed in the box.
            shtrih.PrintAuthCheck(richTextBox_SM_Configuration.Text, authData);
        }

        private void btn_SM_Correction_Click(object sender, EventArgs e)
        {
            shtrih.Correction(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }
        private void btn_SM_ShiftClose_Click(object sender, EventArgs e)
        {
            shtrih.ShiftClose(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_SM_Payment_Click(object sender, EventArgs e)
        {
            shtrih.Payment(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_SM_Refund_Click(object sender, EventArgs e)
        {
            shtrih.Refund(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }

        private void btn_SM_FinalSettlement_Click(object sender, EventArgs e)
        {
            shtrih.FinalSettlement(richTextBox_SM_Configuration.Text, richTextBox_Receipts.Text);
        }

        #endregion

        #region Receipts

        private void btn_All_Correction_Click(object sender, EventArgs e)
        {
            // The template buttons replace the whole receipt box and discard any edits. The same
            // box feeds both printer tabs.
            richTextBox_Receipts.Text = Templates.Correction;
        }

        private void radioButton_Dto8x_CheckedChanged(object sender, EventArgs e)
        {
            // Both handlers ignore the sender's Checked value, so an uncheck event also writes the
            // flag, and the last event raised decides IsDto8.
            IsDto8 = true;
        }

        private void radioButton_Dto10x_CheckedChanged(object sender, EventArgs e)
        {
            IsDto8 = false;
        }

        private void btn_PrintXReport_Click(object sender, EventArgs e)
        {
            richTextBox_Receipts.Text = Templates.XReports;
        }

        private void btn_PrintZReport_Click(object sender, EventArgs e)
        {
            richTextBox_Receipts.Text = Templates.ZReports;
        }

        #endregion

        private void btn_FP_CheckConnection_Click(object sender, EventArgs e)
        {
        }


        private void btn_All_EasyCheck_Click(object sender, EventArgs e)
        {
            richTextBox_Receipts.Text = Templates.EasyCheck;
        }

        private void btn_Lab_Click(object sender, EventArgs e)
        {
            fprint.Lab(richTextBox_FP_Configuration.Text, textBox_FP_DebugCmd.Text);
        }

        private void btn_FP_Lab_Click(object sender, EventArgs e)
        {
        }

        private void btn_Shtrih_Lab_Click(object sender, EventArgs e)
        {
            string lab = textBox_Shtrih_Lab.Text;
            // Unlike the FPrint calls, this controller method returns its answer, and the form
            // appends it to the status box after a line break.
            string answer = shtrih.Lab(richTextBox_SM_Configuration.Text, lab);
            richTextBox_Status.AppendText(Environment.NewLine);
            richTextBox_Status.AppendText(answer);
        }

        private void btn_Shtrih_ValidateMarkingCode_Click(object sender, EventArgs e)
        {
            // Shares the Lab text box with the Lab button, so the same field holds either a lab
            // command or a marking code.
            string cisCode = textBox_Shtrih_Lab.Text;
            string answer = shtrih.ValidateMarkingCode(richTextBox_SM_Configuration.Text, cisCode);
            richTextBox_Status.AppendText(Environment.NewLine);
            richTextBox_Status.AppendText(answer);
        }
        private void btn_FPrint_ValidateMarkingCode_Click(object sender, EventArgs e)
        {
            // Берем код маркировки из текстового поля для лаборатории
            string markingCode = textBox_FPrint_Lab.Text;

            // Вызываем метод проверки кода маркировки из контроллера FPrint
            fprint.ValidateMarkingCode(richTextBox_FP_Configuration.Text, markingCode);
        }
        
        private void btn_CheckCIS_LM_CRPT_Click(object sender, EventArgs e)
        {
            // Reads the FPrint tab's Lab field but talks to the local module directly through
            // LocalModuleCrpt, not through either printer controller.
            try
            {
                // Получаем код маркировки из текстового поля
                string cisCode = textBox_FPrint_Lab.Text.Trim();
                
                // After trimming, input that is empty or only whitespace stops here with a status
                // message, and the module is never created.
                if (string.IsNullOrEmpty(cisCode))
                {
                    richTextBox_Status.AppendText(Environment.NewLine);
                    richTextBox_Status.AppendText("Ошибка: Не введен код маркировки для проверки!");
                    return;
                }

                // Создаем экземпляр класса для работы с ЛМ ЧЗ
                var lmCrpt = new FrCmdSource.CALDEVIK.LocalModuleCrpt(_logger);
                
                // Проверяем доступность ЛМ ЧЗ
                if (!lmCrpt.LocalModuleStatus())
                {
                    richTextBox_Status.AppendText(Environment.NewLine);
                    richTextBox_Status.AppendText("Ошибка: Локальный модуль ЧЗ недоступен или не готов к работе!");
                    return;
                }

                // Создаем список кодов для проверки
                var cisCodes = new List<string> { cisCode };
                
                // Выполняем проверку
                var result = lmCrpt.CheckCisCodes(cisCodes);
                
                // A null result is reported as a failure. A non-null result is first printed whole
                // and then listed item by item.
                if (result != null)
                {
                    // Выводим результат в лог
                    richTextBox_Status.AppendText(Environment.NewLine);
                    richTextBox_Status.AppendText($"Результат проверки кода маркировки: {result.ToString()}");
                    
                    // Если есть результаты проверки, выводим их подробнее
                    if (result["results"] != null)
                    {
                        foreach (var resultItem in result["results"])
                        {
                            // Missing keys print as empty text, because ?.ToString yields null and
                            // interpolation renders null as nothing.
                            string reqId = resultItem["reqId"]?.ToString();
                            string description = resultItem["description"]?.ToString();
                            string code = resultItem["code"]?.ToString();
                            
                            richTextBox_Status.AppendText(Environment.NewLine);
                            richTextBox_Status.AppendText($"ReqId: {reqId}, Описание: {description}, Код: {code}");
                            
                            // Если есть коды в результате, выводим информацию о них
                            if (resultItem["codes"] != null)
                            {
                                foreach (var codeItem in resultItem["codes"])
                                {
                                    // sold and isBlocked are shown as whatever text the module
                                    // returned, with no conversion to bool.
                                    string cis = codeItem["cis"]?.ToString();
                                    string sold = codeItem["sold"]?.ToString();
                                    string isBlocked = codeItem["isBlocked"]?.ToString();
                                    string gtin = codeItem["gtin"]?.ToString();
                                    
                                    richTextBox_Status.AppendText(Environment.NewLine);
                                    richTextBox_Status.AppendText($"Код маркировки: {cis}, Продан: {sold}, Заблокирован: {isBlocked}, GTIN: {gtin}");
                                }
                            }
                        }
                    }
                }
                else
                {
                    richTextBox_Status.AppendText(Environment.NewLine);
                    richTextBox_Status.AppendText("Ошибка: Не удалось получить результат проверки от ЛМ ЧЗ!");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the module call or from indexing the result is shown in the
                // status box and logged at Error level.
                richTextBox_Status.AppendText(Environment.NewLine);
                richTextBox_Status.AppendText($"Ошибка при проверке кода маркировки: {ex.Message}");
                _logger.Error(ex, "Ошибка при проверке кода маркировки через ЛМ ЧЗ");
            }
        }

        private void btn_FP_PrintAuthCheck_Click(object sender, EventArgs e)
        {
            fprint.PrintReceipt(richTextBox_FP_Configuration.Text, richTextBox_Receipts.Text);
        }
    }
}
