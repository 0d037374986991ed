namespace WellaDor
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolShowLofMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItem_RePrintCheckByReqNum = new System.Windows.Forms.ToolStripMenuItem();
            this.toolSbpSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.toolExitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolLMHZSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "Фискальный регистратор OnLine";
            this.notifyIcon.Visible = true;
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolShowLofMenuItem,
            this.ToolStripMenuItem_RePrintCheckByReqNum,
            this.toolSbpSettings,
            this.toolLMHZSettings,
            this.toolExitMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(203, 136);
            // 
            // toolShowLofMenuItem
            // 
            this.toolShowLofMenuItem.Name = "toolShowLofMenuItem";
            this.toolShowLofMenuItem.Size = new System.Drawing.Size(202, 22);
            this.toolShowLofMenuItem.Text = "Показать Log-файл";
            this.toolShowLofMenuItem.Click += new System.EventHandler(this.toolShowLofMenuItem_Click);
            // 
            // ToolStripMenuItem_RePrintCheckByReqNum
            // 
            this.ToolStripMenuItem_RePrintCheckByReqNum.Name = "ToolStripMenuItem_RePrintCheckByReqNum";
            this.ToolStripMenuItem_RePrintCheckByReqNum.Size = new System.Drawing.Size(202, 22);
            this.ToolStripMenuItem_RePrintCheckByReqNum.Text = "Повторная печать чека";
            this.ToolStripMenuItem_RePrintCheckByReqNum.Visible = false;
            this.ToolStripMenuItem_RePrintCheckByReqNum.Click += new System.EventHandler(this.ToolStripMenuItem_RePrintCheckByReqNum_Click);
            // 
            // toolSbpSettings
            // 
            this.toolSbpSettings.Enabled = false;
            this.toolSbpSettings.Image = ((System.Drawing.Image)(resources.GetObject("toolSbpSettings.Image")));
            this.toolSbpSettings.Name = "toolSbpSettings";
            this.toolSbpSettings.Size = new System.Drawing.Size(202, 22);
            this.toolSbpSettings.Text = "СБП Настройки";
            this.toolSbpSettings.Visible = false;
            this.toolSbpSettings.Click += new System.EventHandler(this.toolSbpSettings_Click);
            // 
            // toolExitMenuItem
            // 
            this.toolExitMenuItem.Name = "toolExitMenuItem";
            this.toolExitMenuItem.Size = new System.Drawing.Size(202, 22);
            this.toolExitMenuItem.Text = "Выход";
            this.toolExitMenuItem.Click += new System.EventHandler(this.toolExitMenuItem_Click);
            // 
            // toolLMHZSettings
            // 
            this.toolLMHZSettings.Name = "toolLMHZSettings";
            this.toolLMHZSettings.Size = new System.Drawing.Size(202, 22);
            this.toolLMHZSettings.Text = "Настройки ЛМЧЗ";
            this.toolLMHZSettings.Click += new System.EventHandler(this.toolLMHZSettings_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 264);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Opacity = 0D;
            this.ShowInTaskbar = false;
            this.Text = "Wellador";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem toolShowLofMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolExitMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem_RePrintCheckByReqNum;
        private System.Windows.Forms.ToolStripMenuItem toolSbpSettings;
        private System.Windows.Forms.ToolStripMenuItem toolLMHZSettings;
    }
}
