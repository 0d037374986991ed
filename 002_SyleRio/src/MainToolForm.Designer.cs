namespace SyleRio
{
    partial class MainToolForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.RichTextBox richTextBox_Status;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabPage_FPrint;
        private System.Windows.Forms.RadioButton radioButton_Dto10x;
        private System.Windows.Forms.RadioButton radioButton_Dto8x;
        private System.Windows.Forms.Button btn_FP_PrintZ;
        private System.Windows.Forms.Button btn_FP_PrintX;
        private System.Windows.Forms.Button btn_FP_ShiftClose;
        private System.Windows.Forms.Button btn_FP_ShiftOpen;
        private System.Windows.Forms.TabPage tabPage_ShtrihM;
        private System.Windows.Forms.Button btn_SM_PrintZ;
        private System.Windows.Forms.Button btn_SM_PrintX;
        private System.Windows.Forms.Button btn_SM_ShiftClose;
        private System.Windows.Forms.Button btn_SM_ShiftOpen;
        private System.Windows.Forms.TabPage tabPage_Configuration;
        private System.Windows.Forms.TabPage tabPage_Receipt;
        private System.Windows.Forms.RichTextBox richTextBox_FP_Configuration;
        private System.Windows.Forms.RichTextBox richTextBox_SM_Configuration;
        private System.Windows.Forms.RichTextBox richTextBox_Receipts;
        private System.Windows.Forms.Button btn_FP_Refund;
        private System.Windows.Forms.Button btn_FP_Payment;
        private System.Windows.Forms.Button btn_SM_Refund;
        private System.Windows.Forms.Button btn_SM_Payment;
        private System.Windows.Forms.Button btn_FP_Correction;
        private System.Windows.Forms.Button btn_SM_Correction;
        private System.Windows.Forms.Button btn_All_Correction;
        private System.Windows.Forms.Button btn_FP_CheckConnection;
        private System.Windows.Forms.Button btn_SM_CheckConnection;
        private System.Windows.Forms.Button btn_PrintZReport;
        private System.Windows.Forms.Button btn_PrintXReport;
        private System.Windows.Forms.Button btn_FP_PrintAuthCheck;
        private System.Windows.Forms.Button btn_SM_PrintAuthCheck;
        private System.Windows.Forms.Button btn_FP_PrintReceipet;
        private System.Windows.Forms.Button btn_SM_PrintReceipet;
        private System.Windows.Forms.Button btn_FP_ReadAttribute;
        private System.Windows.Forms.TextBox textBox_FP_Attribute;
        private System.Windows.Forms.Label lbl_Tag;
        private System.Windows.Forms.Button btn_SH_ReadAttribute;
        private System.Windows.Forms.TextBox textBox_SH_Attribute;
        private System.Windows.Forms.Label lbl_SH_Attribute;
        private System.Windows.Forms.Button btn_FP_FinalSettlement;
        private System.Windows.Forms.Button btn_All_EasyCheck;
        private System.Windows.Forms.Button btn_SM_FinalSettlement;
        private System.Windows.Forms.Button btn_SH_ReadTlv;
        private System.Windows.Forms.TextBox textBox_SH_Tlv;
        private System.Windows.Forms.Label lbl_SH_Tlv;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btn_Lab;
        private System.Windows.Forms.Button btn_FP_Lab;
        private System.Windows.Forms.Button btn_Shtrih_Lab;
        private System.Windows.Forms.TextBox textBox_Shtrih_Lab;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBox_FP_DebugCmd;
        private System.Windows.Forms.Button btn_Shtrih_ValidateMarkingCode;
        private System.Windows.Forms.Button btn_FPrint_ValidateMarkingCode;
        private System.Windows.Forms.TextBox textBox_FPrint_Lab;
        private System.Windows.Forms.Button btn_CheckCIS_LM_CRPT;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.richTextBox_Status = new System.Windows.Forms.RichTextBox();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPage_FPrint = new System.Windows.Forms.TabPage();
            this.btn_CheckCIS_LM_CRPT = new System.Windows.Forms.Button();
            this.btn_FPrint_ValidateMarkingCode = new System.Windows.Forms.Button();
            this.textBox_FPrint_Lab = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBox_FP_DebugCmd = new System.Windows.Forms.TextBox();
            this.btn_FP_Lab = new System.Windows.Forms.Button();
            this.btn_Lab = new System.Windows.Forms.Button();
            this.btn_FP_FinalSettlement = new System.Windows.Forms.Button();
            this.btn_FP_ReadAttribute = new System.Windows.Forms.Button();
            this.textBox_FP_Attribute = new System.Windows.Forms.TextBox();
            this.lbl_Tag = new System.Windows.Forms.Label();
            this.btn_FP_PrintReceipet = new System.Windows.Forms.Button();
            this.btn_FP_PrintAuthCheck = new System.Windows.Forms.Button();
            this.btn_FP_CheckConnection = new System.Windows.Forms.Button();
            this.btn_FP_Correction = new System.Windows.Forms.Button();
            this.btn_FP_Refund = new System.Windows.Forms.Button();
            this.btn_FP_Payment = new System.Windows.Forms.Button();
            this.radioButton_Dto10x = new System.Windows.Forms.RadioButton();
            this.radioButton_Dto8x = new System.Windows.Forms.RadioButton();
            this.btn_FP_PrintZ = new System.Windows.Forms.Button();
            this.btn_FP_PrintX = new System.Windows.Forms.Button();
            this.btn_FP_ShiftClose = new System.Windows.Forms.Button();
            this.btn_FP_ShiftOpen = new System.Windows.Forms.Button();
            this.tabPage_ShtrihM = new System.Windows.Forms.TabPage();
            this.btn_Shtrih_ValidateMarkingCode = new System.Windows.Forms.Button();
            this.textBox_Shtrih_Lab = new System.Windows.Forms.TextBox();
            this.btn_Shtrih_Lab = new System.Windows.Forms.Button();
            this.btn_SH_ReadTlv = new System.Windows.Forms.Button();
            this.textBox_SH_Tlv = new System.Windows.Forms.TextBox();
            this.lbl_SH_Tlv = new System.Windows.Forms.Label();
            this.btn_SM_FinalSettlement = new System.Windows.Forms.Button();
            this.btn_SH_ReadAttribute = new System.Windows.Forms.Button();
            this.textBox_SH_Attribute = new System.Windows.Forms.TextBox();
            this.lbl_SH_Attribute = new System.Windows.Forms.Label();
            this.btn_SM_PrintReceipet = new System.Windows.Forms.Button();
            this.btn_SM_PrintAuthCheck = new System.Windows.Forms.Button();
            this.btn_SM_CheckConnection = new System.Windows.Forms.Button();
            this.btn_SM_Correction = new System.Windows.Forms.Button();
            this.btn_SM_Refund = new System.Windows.Forms.Button();
            this.btn_SM_Payment = new System.Windows.Forms.Button();
            this.btn_SM_PrintZ = new System.Windows.Forms.Button();
            this.btn_SM_PrintX = new System.Windows.Forms.Button();
            this.btn_SM_ShiftClose = new System.Windows.Forms.Button();
            this.btn_SM_ShiftOpen = new System.Windows.Forms.Button();
            this.tabPage_Configuration = new System.Windows.Forms.TabPage();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.richTextBox_SM_Configuration = new System.Windows.Forms.RichTextBox();
            this.richTextBox_FP_Configuration = new System.Windows.Forms.RichTextBox();
            this.tabPage_Receipt = new System.Windows.Forms.TabPage();
            this.btn_All_EasyCheck = new System.Windows.Forms.Button();
            this.btn_PrintZReport = new System.Windows.Forms.Button();
            this.btn_PrintXReport = new System.Windows.Forms.Button();
            this.btn_All_Correction = new System.Windows.Forms.Button();
            this.richTextBox_Receipts = new System.Windows.Forms.RichTextBox();
            this.tabControl.SuspendLayout();
            this.tabPage_FPrint.SuspendLayout();
            this.tabPage_ShtrihM.SuspendLayout();
            this.tabPage_Configuration.SuspendLayout();
            this.tabPage_Receipt.SuspendLayout();
            this.SuspendLayout();
            // 
            // richTextBox_Status
            // 
            this.richTextBox_Status.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBox_Status.Location = new System.Drawing.Point(12, 572);
            this.richTextBox_Status.Name = "richTextBox_Status";
            this.richTextBox_Status.Size = new System.Drawing.Size(776, 133);
            this.richTextBox_Status.TabIndex = 0;
            this.richTextBox_Status.Text = "";
            // 
            // tabControl
            // 
            this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl.Controls.Add(this.tabPage_FPrint);
            this.tabControl.Controls.Add(this.tabPage_ShtrihM);
            this.tabControl.Controls.Add(this.tabPage_Configuration);
            this.tabControl.Controls.Add(this.tabPage_Receipt);
            this.tabControl.Location = new System.Drawing.Point(12, 12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(776, 554);
            this.tabControl.TabIndex = 1;
            // 
            // tabPage_FPrint
            // 
            this.tabPage_FPrint.Controls.Add(this.btn_CheckCIS_LM_CRPT);
            this.tabPage_FPrint.Controls.Add(this.btn_FPrint_ValidateMarkingCode);
            this.tabPage_FPrint.Controls.Add(this.textBox_FPrint_Lab);
            this.tabPage_FPrint.Controls.Add(this.label3);
            this.tabPage_FPrint.Controls.Add(this.textBox_FP_DebugCmd);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_Lab);
            this.tabPage_FPrint.Controls.Add(this.btn_Lab);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_FinalSettlement);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_ReadAttribute);
            this.tabPage_FPrint.Controls.Add(this.textBox_FP_Attribute);
            this.tabPage_FPrint.Controls.Add(this.lbl_Tag);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_PrintReceipet);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_PrintAuthCheck);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_CheckConnection);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_Correction);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_Refund);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_Payment);
            this.tabPage_FPrint.Controls.Add(this.radioButton_Dto10x);
            this.tabPage_FPrint.Controls.Add(this.radioButton_Dto8x);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_PrintZ);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_PrintX);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_ShiftClose);
            this.tabPage_FPrint.Controls.Add(this.btn_FP_ShiftOpen);
            this.tabPage_FPrint.Location = new System.Drawing.Point(4, 22);
            this.tabPage_FPrint.Name = "tabPage_FPrint";
            this.tabPage_FPrint.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_FPrint.Size = new System.Drawing.Size(768, 528);
            this.tabPage_FPrint.TabIndex = 0;
            this.tabPage_FPrint.Text = "FPrint";
            this.tabPage_FPrint.UseVisualStyleBackColor = true;
            this.tabPage_FPrint.Click += new System.EventHandler(this.tabPage_FPrint_Click);
            // 
            // btn_CheckCIS_LM_CRPT
            // 
            this.btn_CheckCIS_LM_CRPT.Location = new System.Drawing.Point(293, 136);
            this.btn_CheckCIS_LM_CRPT.Name = "btn_CheckCIS_LM_CRPT";
            this.btn_CheckCIS_LM_CRPT.Size = new System.Drawing.Size(221, 23);
            this.btn_CheckCIS_LM_CRPT.TabIndex = 27;
            this.btn_CheckCIS_LM_CRPT.Text = "Проверить Код маркировки в ЛМ ЧЗ";
            this.btn_CheckCIS_LM_CRPT.UseVisualStyleBackColor = true;
            this.btn_CheckCIS_LM_CRPT.Click += new System.EventHandler(this.btn_CheckCIS_LM_CRPT_Click);
            // 
            // btn_FPrint_ValidateMarkingCode
            // 
            this.btn_FPrint_ValidateMarkingCode.Location = new System.Drawing.Point(399, 107);
            this.btn_FPrint_ValidateMarkingCode.Name = "btn_FPrint_ValidateMarkingCode";
            this.btn_FPrint_ValidateMarkingCode.Size = new System.Drawing.Size(115, 23);
            this.btn_FPrint_ValidateMarkingCode.TabIndex = 26;
            this.btn_FPrint_ValidateMarkingCode.Text = "Проверить Код маркировки";
            this.btn_FPrint_ValidateMarkingCode.UseVisualStyleBackColor = true;
            this.btn_FPrint_ValidateMarkingCode.Click += new System.EventHandler(this.btn_FPrint_ValidateMarkingCode_Click);
            // 
            // textBox_FPrint_Lab
            // 
            this.textBox_FPrint_Lab.Location = new System.Drawing.Point(209, 81);
            this.textBox_FPrint_Lab.Name = "textBox_FPrint_Lab";
            this.textBox_FPrint_Lab.Size = new System.Drawing.Size(305, 20);
            this.textBox_FPrint_Lab.TabIndex = 25;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(187, 504);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(264, 13);
            this.label3.TabIndex = 19;
            this.label3.Text = "Команда (MarkingCode; CheckMarkingServerReady):";
            // 
            // textBox_FP_DebugCmd
            // 
            this.textBox_FP_DebugCmd.Location = new System.Drawing.Point(457, 501);
            this.textBox_FP_DebugCmd.Name = "textBox_FP_DebugCmd";
            this.textBox_FP_DebugCmd.Size = new System.Drawing.Size(166, 20);
            this.textBox_FP_DebugCmd.TabIndex = 18;
            this.textBox_FP_DebugCmd.Text = "MarkingCode";
            // 
            // btn_FP_Lab
            // 
            this.btn_FP_Lab.Location = new System.Drawing.Point(629, 20);
            this.btn_FP_Lab.Name = "btn_FP_Lab";
            this.btn_FP_Lab.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_Lab.TabIndex = 17;
            this.btn_FP_Lab.Text = "Lab";
            this.btn_FP_Lab.UseVisualStyleBackColor = true;
            this.btn_FP_Lab.Click += new System.EventHandler(this.btn_FP_Lab_Click);
            // 
            // btn_Lab
            // 
            this.btn_Lab.Location = new System.Drawing.Point(629, 499);
            this.btn_Lab.Name = "btn_Lab";
            this.btn_Lab.Size = new System.Drawing.Size(133, 23);
            this.btn_Lab.TabIndex = 16;
            this.btn_Lab.Text = "Lab";
            this.btn_Lab.UseVisualStyleBackColor = true;
            this.btn_Lab.Click += new System.EventHandler(this.btn_Lab_Click);
            // 
            // btn_FP_FinalSettlement
            // 
            this.btn_FP_FinalSettlement.Location = new System.Drawing.Point(20, 252);
            this.btn_FP_FinalSettlement.Name = "btn_FP_FinalSettlement";
            this.btn_FP_FinalSettlement.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_FinalSettlement.TabIndex = 15;
            this.btn_FP_FinalSettlement.Text = "Полный расчет (Аванс)";
            this.btn_FP_FinalSettlement.UseVisualStyleBackColor = true;
            this.btn_FP_FinalSettlement.Click += new System.EventHandler(this.btn_FP_FinalSettlement_Click);
            // 
            // btn_FP_ReadAttribute
            // 
            this.btn_FP_ReadAttribute.Location = new System.Drawing.Point(399, 50);
            this.btn_FP_ReadAttribute.Name = "btn_FP_ReadAttribute";
            this.btn_FP_ReadAttribute.Size = new System.Drawing.Size(115, 23);
            this.btn_FP_ReadAttribute.TabIndex = 14;
            this.btn_FP_ReadAttribute.Text = "Прочитать";
            this.btn_FP_ReadAttribute.UseVisualStyleBackColor = true;
            this.btn_FP_ReadAttribute.Click += new System.EventHandler(this.btn_FP_ReadAttribute_Click);
            // 
            // textBox_FP_Attribute
            // 
            this.textBox_FP_Attribute.Location = new System.Drawing.Point(293, 52);
            this.textBox_FP_Attribute.Name = "textBox_FP_Attribute";
            this.textBox_FP_Attribute.Size = new System.Drawing.Size(100, 20);
            this.textBox_FP_Attribute.TabIndex = 13;
            // 
            // lbl_Tag
            // 
            this.lbl_Tag.AutoSize = true;
            this.lbl_Tag.Location = new System.Drawing.Point(204, 56);
            this.lbl_Tag.Name = "lbl_Tag";
            this.lbl_Tag.Size = new System.Drawing.Size(83, 13);
            this.lbl_Tag.TabIndex = 12;
            this.lbl_Tag.Text = "Реквизит (тег):";
            // 
            // btn_FP_PrintReceipet
            // 
            this.btn_FP_PrintReceipet.Location = new System.Drawing.Point(207, 20);
            this.btn_FP_PrintReceipet.Name = "btn_FP_PrintReceipet";
            this.btn_FP_PrintReceipet.Size = new System.Drawing.Size(307, 23);
            this.btn_FP_PrintReceipet.TabIndex = 11;
            this.btn_FP_PrintReceipet.Text = "Напечатать";
            this.btn_FP_PrintReceipet.UseVisualStyleBackColor = true;
            this.btn_FP_PrintReceipet.Click += new System.EventHandler(this.btn_FP_PrintReceipet_Click);
            // 
            // btn_FP_PrintAuthCheck
            // 
            this.btn_FP_PrintAuthCheck.Location = new System.Drawing.Point(20, 223);
            this.btn_FP_PrintAuthCheck.Name = "btn_FP_PrintAuthCheck";
            this.btn_FP_PrintAuthCheck.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_PrintAuthCheck.TabIndex = 10;
            this.btn_FP_PrintAuthCheck.Text = "Авторизационный чек";
            this.btn_FP_PrintAuthCheck.UseVisualStyleBackColor = true;
            this.btn_FP_PrintAuthCheck.Click += new System.EventHandler(this.btn_FP_PrintAuthCheck_Click);
            // 
            // btn_FP_CheckConnection
            // 
            this.btn_FP_CheckConnection.Location = new System.Drawing.Point(20, 499);
            this.btn_FP_CheckConnection.Name = "btn_FP_CheckConnection";
            this.btn_FP_CheckConnection.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_CheckConnection.TabIndex = 9;
            this.btn_FP_CheckConnection.Text = "Проверка связи";
            this.btn_FP_CheckConnection.UseVisualStyleBackColor = true;
            this.btn_FP_CheckConnection.Click += new System.EventHandler(this.btn_FP_CheckConnection_Click);
            // 
            // btn_FP_Correction
            // 
            this.btn_FP_Correction.Location = new System.Drawing.Point(20, 194);
            this.btn_FP_Correction.Name = "btn_FP_Correction";
            this.btn_FP_Correction.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_Correction.TabIndex = 8;
            this.btn_FP_Correction.Text = "Коррекция";
            this.btn_FP_Correction.UseVisualStyleBackColor = true;
            this.btn_FP_Correction.Click += new System.EventHandler(this.btn_FP_Correction_Click);
            // 
            // btn_FP_Refund
            // 
            this.btn_FP_Refund.Location = new System.Drawing.Point(20, 165);
            this.btn_FP_Refund.Name = "btn_FP_Refund";
            this.btn_FP_Refund.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_Refund.TabIndex = 7;
            this.btn_FP_Refund.Text = "Возврат";
            this.btn_FP_Refund.UseVisualStyleBackColor = true;
            this.btn_FP_Refund.Click += new System.EventHandler(this.btn_FP_Refund_Click);
            // 
            // btn_FP_Payment
            // 
            this.btn_FP_Payment.Location = new System.Drawing.Point(20, 136);
            this.btn_FP_Payment.Name = "btn_FP_Payment";
            this.btn_FP_Payment.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_Payment.TabIndex = 6;
            this.btn_FP_Payment.Text = "Оплата";
            this.btn_FP_Payment.UseVisualStyleBackColor = true;
            this.btn_FP_Payment.Click += new System.EventHandler(this.btn_FP_Payment_Click);
            // 
            // radioButton_Dto10x
            // 
            this.radioButton_Dto10x.AutoSize = true;
            this.radioButton_Dto10x.Location = new System.Drawing.Point(20, 323);
            this.radioButton_Dto10x.Name = "radioButton_Dto10x";
            this.radioButton_Dto10x.Size = new System.Drawing.Size(72, 17);
            this.radioButton_Dto10x.TabIndex = 5;
            this.radioButton_Dto10x.TabStop = true;
            this.radioButton_Dto10x.Text = "ДТО 10.x";
            this.radioButton_Dto10x.UseVisualStyleBackColor = true;
            this.radioButton_Dto10x.CheckedChanged += new System.EventHandler(this.radioButton_Dto10x_CheckedChanged);
            // 
            // radioButton_Dto8x
            // 
            this.radioButton_Dto8x.AutoSize = true;
            this.radioButton_Dto8x.Location = new System.Drawing.Point(20, 300);
            this.radioButton_Dto8x.Name = "radioButton_Dto8x";
            this.radioButton_Dto8x.Size = new System.Drawing.Size(66, 17);
            this.radioButton_Dto8x.TabIndex = 4;
            this.radioButton_Dto8x.TabStop = true;
            this.radioButton_Dto8x.Text = "ДТО 8.x";
            this.radioButton_Dto8x.UseVisualStyleBackColor = true;
            this.radioButton_Dto8x.CheckedChanged += new System.EventHandler(this.radioButton_Dto8x_CheckedChanged);
            // 
            // btn_FP_PrintZ
            // 
            this.btn_FP_PrintZ.Location = new System.Drawing.Point(20, 107);
            this.btn_FP_PrintZ.Name = "btn_FP_PrintZ";
            this.btn_FP_PrintZ.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_PrintZ.TabIndex = 3;
            this.btn_FP_PrintZ.Text = "Напечатать Z-отчет";
            this.btn_FP_PrintZ.UseVisualStyleBackColor = true;
            this.btn_FP_PrintZ.Click += new System.EventHandler(this.btn_FP_PrintZ_Click);
            // 
            // btn_FP_PrintX
            // 
            this.btn_FP_PrintX.Location = new System.Drawing.Point(20, 78);
            this.btn_FP_PrintX.Name = "btn_FP_PrintX";
            this.btn_FP_PrintX.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_PrintX.TabIndex = 2;
            this.btn_FP_PrintX.Text = "Напечатать X-отчет";
            this.btn_FP_PrintX.UseVisualStyleBackColor = true;
            this.btn_FP_PrintX.Click += new System.EventHandler(this.btn_FP_PrintX_Click);
            // 
            // btn_FP_ShiftClose
            // 
            this.btn_FP_ShiftClose.Location = new System.Drawing.Point(20, 49);
            this.btn_FP_ShiftClose.Name = "btn_FP_ShiftClose";
            this.btn_FP_ShiftClose.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_ShiftClose.TabIndex = 1;
            this.btn_FP_ShiftClose.Text = "Закрыть смену";
            this.btn_FP_ShiftClose.UseVisualStyleBackColor = true;
            this.btn_FP_ShiftClose.Click += new System.EventHandler(this.btn_FP_ShiftClose_Click);
            // 
            // btn_FP_ShiftOpen
            // 
            this.btn_FP_ShiftOpen.Location = new System.Drawing.Point(20, 20);
            this.btn_FP_ShiftOpen.Name = "btn_FP_ShiftOpen";
            this.btn_FP_ShiftOpen.Size = new System.Drawing.Size(133, 23);
            this.btn_FP_ShiftOpen.TabIndex = 0;
            this.btn_FP_ShiftOpen.Text = "Открыть смену";
            this.btn_FP_ShiftOpen.UseVisualStyleBackColor = true;
            this.btn_FP_ShiftOpen.Click += new System.EventHandler(this.btn_FP_ShiftOpen_Click);
            // 
            // tabPage_ShtrihM
            // 
            this.tabPage_ShtrihM.Controls.Add(this.btn_Shtrih_ValidateMarkingCode);
            this.tabPage_ShtrihM.Controls.Add(this.textBox_Shtrih_Lab);
            this.tabPage_ShtrihM.Controls.Add(this.btn_Shtrih_Lab);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SH_ReadTlv);
            this.tabPage_ShtrihM.Controls.Add(this.textBox_SH_Tlv);
            this.tabPage_ShtrihM.Controls.Add(this.lbl_SH_Tlv);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_FinalSettlement);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SH_ReadAttribute);
            this.tabPage_ShtrihM.Controls.Add(this.textBox_SH_Attribute);
            this.tabPage_ShtrihM.Controls.Add(this.lbl_SH_Attribute);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_PrintReceipet);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_PrintAuthCheck);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_CheckConnection);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_Correction);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_Refund);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_Payment);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_PrintZ);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_PrintX);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_ShiftClose);
            this.tabPage_ShtrihM.Controls.Add(this.btn_SM_ShiftOpen);
            this.tabPage_ShtrihM.Location = new System.Drawing.Point(4, 22);
            this.tabPage_ShtrihM.Name = "tabPage_ShtrihM";
            this.tabPage_ShtrihM.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_ShtrihM.Size = new System.Drawing.Size(768, 528);
            this.tabPage_ShtrihM.TabIndex = 1;
            this.tabPage_ShtrihM.Text = "Shtrih-M";
            this.tabPage_ShtrihM.UseVisualStyleBackColor = true;
            // 
            // btn_Shtrih_ValidateMarkingCode
            // 
            this.btn_Shtrih_ValidateMarkingCode.Location = new System.Drawing.Point(397, 136);
            this.btn_Shtrih_ValidateMarkingCode.Name = "btn_Shtrih_ValidateMarkingCode";
            this.btn_Shtrih_ValidateMarkingCode.Size = new System.Drawing.Size(115, 23);
            this.btn_Shtrih_ValidateMarkingCode.TabIndex = 24;
            this.btn_Shtrih_ValidateMarkingCode.Text = "Проверить Код маркировки";
            this.btn_Shtrih_ValidateMarkingCode.UseVisualStyleBackColor = true;
            this.btn_Shtrih_ValidateMarkingCode.Click += new System.EventHandler(this.btn_Shtrih_ValidateMarkingCode_Click);
            // 
            // textBox_Shtrih_Lab
            // 
            this.textBox_Shtrih_Lab.Location = new System.Drawing.Point(207, 110);
            this.textBox_Shtrih_Lab.Name = "textBox_Shtrih_Lab";
            this.textBox_Shtrih_Lab.Size = new System.Drawing.Size(305, 20);
            this.textBox_Shtrih_Lab.TabIndex = 23;
            // 
            // btn_Shtrih_Lab
            // 
            this.btn_Shtrih_Lab.Location = new System.Drawing.Point(615, 20);
            this.btn_Shtrih_Lab.Name = "btn_Shtrih_Lab";
            this.btn_Shtrih_Lab.Size = new System.Drawing.Size(133, 23);
            this.btn_Shtrih_Lab.TabIndex = 22;
            this.btn_Shtrih_Lab.Text = "Lab";
            this.btn_Shtrih_Lab.UseVisualStyleBackColor = true;
            this.btn_Shtrih_Lab.Click += new System.EventHandler(this.btn_Shtrih_Lab_Click);
            // 
            // btn_SH_ReadTlv
            // 
            this.btn_SH_ReadTlv.Location = new System.Drawing.Point(397, 79);
            this.btn_SH_ReadTlv.Name = "btn_SH_ReadTlv";
            this.btn_SH_ReadTlv.Size = new System.Drawing.Size(115, 23);
            this.btn_SH_ReadTlv.TabIndex = 21;
            this.btn_SH_ReadTlv.Text = "Прочитать";
            this.btn_SH_ReadTlv.UseVisualStyleBackColor = true;
            this.btn_SH_ReadTlv.Click += new System.EventHandler(this.btn_SH_ReadTlv_Click);
            // 
            // textBox_SH_Tlv
            // 
            this.textBox_SH_Tlv.Location = new System.Drawing.Point(291, 81);
            this.textBox_SH_Tlv.Name = "textBox_SH_Tlv";
            this.textBox_SH_Tlv.Size = new System.Drawing.Size(100, 20);
            this.textBox_SH_Tlv.TabIndex = 20;
            // 
            // lbl_SH_Tlv
            // 
            this.lbl_SH_Tlv.AutoSize = true;
            this.lbl_SH_Tlv.Location = new System.Drawing.Point(202, 85);
            this.lbl_SH_Tlv.Name = "lbl_SH_Tlv";
            this.lbl_SH_Tlv.Size = new System.Drawing.Size(44, 13);
            this.lbl_SH_Tlv.TabIndex = 19;
            this.lbl_SH_Tlv.Text = "ФД №:";
            // 
            // btn_SM_FinalSettlement
            // 
            this.btn_SM_FinalSettlement.Location = new System.Drawing.Point(21, 252);
            this.btn_SM_FinalSettlement.Name = "btn_SM_FinalSettlement";
            this.btn_SM_FinalSettlement.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_FinalSettlement.TabIndex = 18;
            this.btn_SM_FinalSettlement.Text = "Полный расчте (Аванс)";
            this.btn_SM_FinalSettlement.UseVisualStyleBackColor = true;
            this.btn_SM_FinalSettlement.Click += new System.EventHandler(this.btn_SM_FinalSettlement_Click);
            // 
            // btn_SH_ReadAttribute
            // 
            this.btn_SH_ReadAttribute.Location = new System.Drawing.Point(397, 50);
            this.btn_SH_ReadAttribute.Name = "btn_SH_ReadAttribute";
            this.btn_SH_ReadAttribute.Size = new System.Drawing.Size(115, 23);
            this.btn_SH_ReadAttribute.TabIndex = 17;
            this.btn_SH_ReadAttribute.Text = "Прочитать";
            this.btn_SH_ReadAttribute.UseVisualStyleBackColor = true;
            this.btn_SH_ReadAttribute.Click += new System.EventHandler(this.btn_SH_ReadAttribute_Click);
            // 
            // textBox_SH_Attribute
            // 
            this.textBox_SH_Attribute.Location = new System.Drawing.Point(291, 52);
            this.textBox_SH_Attribute.Name = "textBox_SH_Attribute";
            this.textBox_SH_Attribute.Size = new System.Drawing.Size(100, 20);
            this.textBox_SH_Attribute.TabIndex = 16;
            // 
            // lbl_SH_Attribute
            // 
            this.lbl_SH_Attribute.AutoSize = true;
            this.lbl_SH_Attribute.Location = new System.Drawing.Point(202, 56);
            this.lbl_SH_Attribute.Name = "lbl_SH_Attribute";
            this.lbl_SH_Attribute.Size = new System.Drawing.Size(83, 13);
            this.lbl_SH_Attribute.TabIndex = 15;
            this.lbl_SH_Attribute.Text = "Реквизит (тег):";
            // 
            // btn_SM_PrintReceipet
            // 
            this.btn_SM_PrintReceipet.Location = new System.Drawing.Point(207, 20);
            this.btn_SM_PrintReceipet.Name = "btn_SM_PrintReceipet";
            this.btn_SM_PrintReceipet.Size = new System.Drawing.Size(307, 23);
            this.btn_SM_PrintReceipet.TabIndex = 13;
            this.btn_SM_PrintReceipet.Text = "Напечатать";
            this.btn_SM_PrintReceipet.UseVisualStyleBackColor = true;
            this.btn_SM_PrintReceipet.Click += new System.EventHandler(this.btn_SM_PrintReceipt_Click);
            // 
            // btn_SM_PrintAuthCheck
            // 
            this.btn_SM_PrintAuthCheck.Location = new System.Drawing.Point(21, 223);
            this.btn_SM_PrintAuthCheck.Name = "btn_SM_PrintAuthCheck";
            this.btn_SM_PrintAuthCheck.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_PrintAuthCheck.TabIndex = 12;
            this.btn_SM_PrintAuthCheck.Text = "Авторизационный чек";
            this.btn_SM_PrintAuthCheck.UseVisualStyleBackColor = true;
            this.btn_SM_PrintAuthCheck.Click += new System.EventHandler(this.btn_SM_PrintAuthCheck_Click);
            // 
            // btn_SM_CheckConnection
            // 
            this.btn_SM_CheckConnection.Location = new System.Drawing.Point(21, 499);
            this.btn_SM_CheckConnection.Name = "btn_SM_CheckConnection";
            this.btn_SM_CheckConnection.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_CheckConnection.TabIndex = 11;
            this.btn_SM_CheckConnection.Text = "Проверка связи";
            this.btn_SM_CheckConnection.UseVisualStyleBackColor = true;
            this.btn_SM_CheckConnection.Click += new System.EventHandler(this.btn_SM_CheckConnection_Click);
            // 
            // btn_SM_Correction
            // 
            this.btn_SM_Correction.Location = new System.Drawing.Point(21, 194);
            this.btn_SM_Correction.Name = "btn_SM_Correction";
            this.btn_SM_Correction.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_Correction.TabIndex = 10;
            this.btn_SM_Correction.Text = "Коррекция";
            this.btn_SM_Correction.UseVisualStyleBackColor = true;
            this.btn_SM_Correction.Click += new System.EventHandler(this.btn_SM_Correction_Click);
            // 
            // btn_SM_Refund
            // 
            this.btn_SM_Refund.Location = new System.Drawing.Point(21, 165);
            this.btn_SM_Refund.Name = "btn_SM_Refund";
            this.btn_SM_Refund.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_Refund.TabIndex = 9;
            this.btn_SM_Refund.Text = "Возврат";
            this.btn_SM_Refund.UseVisualStyleBackColor = true;
            this.btn_SM_Refund.Click += new System.EventHandler(this.btn_SM_Refund_Click);
            // 
            // btn_SM_Payment
            // 
            this.btn_SM_Payment.Location = new System.Drawing.Point(21, 136);
            this.btn_SM_Payment.Name = "btn_SM_Payment";
            this.btn_SM_Payment.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_Payment.TabIndex = 8;
            this.btn_SM_Payment.Text = "Оплатить";
            this.btn_SM_Payment.UseVisualStyleBackColor = true;
            this.btn_SM_Payment.Click += new System.EventHandler(this.btn_SM_Payment_Click);
            // 
            // btn_SM_PrintZ
            // 
            this.btn_SM_PrintZ.Location = new System.Drawing.Point(21, 107);
            this.btn_SM_PrintZ.Name = "btn_SM_PrintZ";
            this.btn_SM_PrintZ.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_PrintZ.TabIndex = 7;
            this.btn_SM_PrintZ.Text = "Напечатать Z-отчет";
            this.btn_SM_PrintZ.UseVisualStyleBackColor = true;
            this.btn_SM_PrintZ.Click += new System.EventHandler(this.btn_SM_PrintZ_Click);
            // 
            // btn_SM_PrintX
            // 
            this.btn_SM_PrintX.Location = new System.Drawing.Point(21, 78);
            this.btn_SM_PrintX.Name = "btn_SM_PrintX";
            this.btn_SM_PrintX.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_PrintX.TabIndex = 6;
            this.btn_SM_PrintX.Text = "Напечатать X-отчет";
            this.btn_SM_PrintX.UseVisualStyleBackColor = true;
            this.btn_SM_PrintX.Click += new System.EventHandler(this.btn_SM_PrintX_Click);
            // 
            // btn_SM_ShiftClose
            // 
            this.btn_SM_ShiftClose.Location = new System.Drawing.Point(21, 49);
            this.btn_SM_ShiftClose.Name = "btn_SM_ShiftClose";
            this.btn_SM_ShiftClose.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_ShiftClose.TabIndex = 5;
            this.btn_SM_ShiftClose.Text = "Закрыть смену";
            this.btn_SM_ShiftClose.UseVisualStyleBackColor = true;
            this.btn_SM_ShiftClose.Click += new System.EventHandler(this.btn_SM_ShiftClose_Click);
            // 
            // btn_SM_ShiftOpen
            // 
            this.btn_SM_ShiftOpen.Location = new System.Drawing.Point(21, 20);
            this.btn_SM_ShiftOpen.Name = "btn_SM_ShiftOpen";
            this.btn_SM_ShiftOpen.Size = new System.Drawing.Size(133, 23);
            this.btn_SM_ShiftOpen.TabIndex = 4;
            this.btn_SM_ShiftOpen.Text = "Открыть смену";
            this.btn_SM_ShiftOpen.UseVisualStyleBackColor = true;
            this.btn_SM_ShiftOpen.Click += new System.EventHandler(this.btn_SM_ShiftOpen_Click);
            // 
            // tabPage_Configuration
            // 
            this.tabPage_Configuration.Controls.Add(this.label2);
            this.tabPage_Configuration.Controls.Add(this.label1);
            this.tabPage_Configuration.Controls.Add(this.richTextBox_SM_Configuration);
            this.tabPage_Configuration.Controls.Add(this.richTextBox_FP_Configuration);
            this.tabPage_Configuration.Location = new System.Drawing.Point(4, 22);
            this.tabPage_Configuration.Name = "tabPage_Configuration";
            this.tabPage_Configuration.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_Configuration.Size = new System.Drawing.Size(768, 528);
            this.tabPage_Configuration.TabIndex = 2;
            this.tabPage_Configuration.Text = "Configuration";
            this.tabPage_Configuration.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(380, 3);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(45, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "ШТРИХ";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(37, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "АТОЛ";
            // 
            // richTextBox_SM_Configuration
            // 
            this.richTextBox_SM_Configuration.Location = new System.Drawing.Point(383, 22);
            this.richTextBox_SM_Configuration.Name = "richTextBox_SM_Configuration";
            this.richTextBox_SM_Configuration.Size = new System.Drawing.Size(381, 503);
            this.richTextBox_SM_Configuration.TabIndex = 1;
            this.richTextBox_SM_Configuration.Text = "";
            // 
            // richTextBox_FP_Configuration
            // 
            this.richTextBox_FP_Configuration.Location = new System.Drawing.Point(5, 22);
            this.richTextBox_FP_Configuration.Name = "richTextBox_FP_Configuration";
            this.richTextBox_FP_Configuration.Size = new System.Drawing.Size(372, 503);
            this.richTextBox_FP_Configuration.TabIndex = 0;
            this.richTextBox_FP_Configuration.Text = "";
            // 
            // tabPage_Receipt
            // 
            this.tabPage_Receipt.Controls.Add(this.btn_All_EasyCheck);
            this.tabPage_Receipt.Controls.Add(this.btn_PrintZReport);
            this.tabPage_Receipt.Controls.Add(this.btn_PrintXReport);
            this.tabPage_Receipt.Controls.Add(this.btn_All_Correction);
            this.tabPage_Receipt.Controls.Add(this.richTextBox_Receipts);
            this.tabPage_Receipt.Location = new System.Drawing.Point(4, 22);
            this.tabPage_Receipt.Name = "tabPage_Receipt";
            this.tabPage_Receipt.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_Receipt.Size = new System.Drawing.Size(768, 528);
            this.tabPage_Receipt.TabIndex = 3;
            this.tabPage_Receipt.Text = "Receipt";
            this.tabPage_Receipt.UseVisualStyleBackColor = true;
            // 
            // btn_All_EasyCheck
            // 
            this.btn_All_EasyCheck.Location = new System.Drawing.Point(28, 91);
            this.btn_All_EasyCheck.Name = "btn_All_EasyCheck";
            this.btn_All_EasyCheck.Size = new System.Drawing.Size(108, 23);
            this.btn_All_EasyCheck.TabIndex = 8;
            this.btn_All_EasyCheck.Text = "Easy Check";
            this.btn_All_EasyCheck.UseVisualStyleBackColor = true;
            this.btn_All_EasyCheck.Click += new System.EventHandler(this.btn_All_EasyCheck_Click);
            // 
            // btn_PrintZReport
            // 
            this.btn_PrintZReport.Location = new System.Drawing.Point(28, 34);
            this.btn_PrintZReport.Name = "btn_PrintZReport";
            this.btn_PrintZReport.Size = new System.Drawing.Size(108, 23);
            this.btn_PrintZReport.TabIndex = 7;
            this.btn_PrintZReport.Text = "Z Report";
            this.btn_PrintZReport.UseVisualStyleBackColor = true;
            this.btn_PrintZReport.Click += new System.EventHandler(this.btn_PrintZReport_Click);
            // 
            // btn_PrintXReport
            // 
            this.btn_PrintXReport.Location = new System.Drawing.Point(28, 6);
            this.btn_PrintXReport.Name = "btn_PrintXReport";
            this.btn_PrintXReport.Size = new System.Drawing.Size(108, 23);
            this.btn_PrintXReport.TabIndex = 6;
            this.btn_PrintXReport.Text = "X Report";
            this.btn_PrintXReport.UseVisualStyleBackColor = true;
            this.btn_PrintXReport.Click += new System.EventHandler(this.btn_PrintXReport_Click);
            // 
            // btn_All_Correction
            // 
            this.btn_All_Correction.Location = new System.Drawing.Point(28, 62);
            this.btn_All_Correction.Name = "btn_All_Correction";
            this.btn_All_Correction.Size = new System.Drawing.Size(108, 23);
            this.btn_All_Correction.TabIndex = 4;
            this.btn_All_Correction.Text = "Correction";
            this.btn_All_Correction.UseVisualStyleBackColor = true;
            this.btn_All_Correction.Click += new System.EventHandler(this.btn_All_Correction_Click);
            // 
            // richTextBox_Receipts
            // 
            this.richTextBox_Receipts.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBox_Receipts.Location = new System.Drawing.Point(260, 6);
            this.richTextBox_Receipts.Name = "richTextBox_Receipts";
            this.richTextBox_Receipts.Size = new System.Drawing.Size(502, 516);
            this.richTextBox_Receipts.TabIndex = 0;
            this.richTextBox_Receipts.Text = "";
            // 
            // MainToolForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 711);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.richTextBox_Status);
            this.Name = "MainToolForm";
            this.Text = "Galtedor FiscalPrinter Tool";
            this.Load += new System.EventHandler(this.MainToolForm_Load);
            this.tabControl.ResumeLayout(false);
            this.tabPage_FPrint.ResumeLayout(false);
            this.tabPage_FPrint.PerformLayout();
            this.tabPage_ShtrihM.ResumeLayout(false);
            this.tabPage_ShtrihM.PerformLayout();
            this.tabPage_Configuration.ResumeLayout(false);
            this.tabPage_Configuration.PerformLayout();
            this.tabPage_Receipt.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion


    }
}
