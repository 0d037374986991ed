/*
 * Modal form that shows the details of the receipt a refund is based on and lets the cashier
 * correct them before printing. The constructor copies ReceiptBasisInfo into the controls. Missing
 * or unparsable values fall back to the connected device's RNM, the current time, or an amount of
 * 0. It then lays out one row per field with AddRow. The public properties read the controls live,
 * trimming the two text fields. On close, the confirmed values or the cancellation are logged.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Serilog;

namespace FiscalPrinter.Forms
{
    /// <summary>
    /// Данные чека-основания возврата: кассир подтверждает или исправляет ФБ/ФП, РНМ, дату и время,
    /// сумму исходного чека и признак автономного режима.
    /// </summary>
    public class BaseCheckDialog : Form
    {
        private readonly ILogger Log;
        private readonly TextBox tbFbFp = new TextBox();
        private readonly TextBox tbRnm = new TextBox();
        private readonly DateTimePicker dtpDateTime = new DateTimePicker();
        private readonly NumericUpDown nudAmount = new NumericUpDown();
        private readonly CheckBox cbAutonomy = new CheckBox();

        /// <summary>
        /// ФБ/ФП исходного чека.
        /// </summary>
        public string FBFP => tbFbFp.Text.Trim();
        /// <summary>
        /// Регистрационный номер ККТ исходного чека.
        /// </summary>
        public string RNM => tbRnm.Text.Trim();
        /// <summary>
        /// Дата и время исходного чека.
        /// </summary>
        public DateTime DateTimeValue => dtpDateTime.Value;
        /// <summary>
        /// Сумма исходного чека.
        /// </summary>
        public decimal Amount => nudAmount.Value;
        /// <summary>
        /// Исходный чек сформирован в автономном режиме.
        /// </summary>
        public bool Autonomy => cbAutonomy.Checked;

        public BaseCheckDialog(string modelRnm, ReceiptBasisInfo basisInfo, ILogger log)
        {
            Log = log;
            // A null basisInfo is replaced by an empty one, so the property reads below cannot
            // fail and the fallbacks take over.
            basisInfo = basisInfo ?? new ReceiptBasisInfo();

            Text = "Чек-основание возврата";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 250);

            // The FD number appears in the title only when it is positive; 0 or below gives the
            // plain prompt.
            var lblTitle = new Label
            {
                Text = basisInfo.Fd > 0 ? $"Проверьте данные исходного чека (ФД № {basisInfo.Fd})" : "Проверьте данные исходного чека",
                Location = new Point(12, 12),
                AutoSize = true,
            };
            Controls.Add(lblTitle);

            tbFbFp.Text = basisInfo.Fp ?? "";
            // The basis receipt's RNM is used when it is non-empty. Otherwise modelRnm is used,
            // and "" if that is null too.
            tbRnm.Text = string.IsNullOrEmpty(basisInfo.Rnm) ? modelRnm ?? "" : basisInfo.Rnm;

            dtpDateTime.Format = DateTimePickerFormat.Custom;
            dtpDateTime.CustomFormat = "dd.MM.yyyy HH:mm:ss";
            // The date text is parsed with ru-RU rules first, then with the current culture. If
            // both fail, including on null, the picker shows the current local time.
            dtpDateTime.Value = DateTime.TryParse(basisInfo.DateTime, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var dt)
                || DateTime.TryParse(basisInfo.DateTime, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt) ? dt : DateTime.Now;

            nudAmount.DecimalPlaces = 2;
            // Maximum is set before Value because NumericUpDown throws when Value is outside its
            // range. For the same reason the parsed total is clamped: 150000000 becomes 100000000.
            nudAmount.Maximum = 100000000m;
            nudAmount.ThousandsSeparator = true;
            // The total is parsed with invariant culture, so "1234.50" gives 1234.50. An
            // unparsable or negative total leaves the control at its default of 0.
            if (decimal.TryParse(basisInfo.Total, NumberStyles.Number, CultureInfo.InvariantCulture, out var total) && total >= 0)
                nudAmount.Value = Math.Min(total, nudAmount.Maximum);

            cbAutonomy.Text = "Чек сформирован в автономном режиме";
            cbAutonomy.AutoSize = true;

            // Rows are 32 px apart starting at 44. Each caption sits 3 px lower than its control
            // so the two line up.
            AddRow("ФБ/ФП:", tbFbFp, 44);
            AddRow("РНМ:", tbRnm, 76);
            AddRow("Дата и время:", dtpDateTime, 108);
            AddRow("Сумма:", nudAmount, 140);
            cbAutonomy.Location = new Point(130, 174);
            Controls.Add(cbAutonomy);

            // Each button's DialogResult closes the form with that result. AcceptButton and
            // CancelButton bind Enter and Esc to them.
            var btnOk = new Button { Text = "Печать", DialogResult = DialogResult.OK, Location = new Point(232, 210), Size = new Size(85, 28) };
            var btnCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(323, 210), Size = new Size(85, 28) };
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // Runs on every close path. Any result other than OK, including closing with the
            // window's close box, is logged as a cancellation. The controls are still readable
            // here, so the properties return the entered values.
            FormClosed += (s, e) =>
            {
                if (DialogResult == DialogResult.OK)
                    Log?.Debug("Данные чека-основания подтверждены: ФБ/ФП {FP} РНМ {RNM} Дата {DT} Сумма {Sum} Автономно {Off}", FBFP, RNM, DateTimeValue, Amount, Autonomy);
                else
                    Log?.Debug("Ввод данных чека-основания отменён");
            };
        }

        /// <summary>
        /// Puts a 115 px caption at x 12 and the given control at x 130 on the same row, 278 px
        /// wide, then adds both to the form.
        /// </summary>
        private void AddRow(string caption, Control control, int top)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(12, top + 3), Size = new Size(115, 20) });
            control.Location = new Point(130, top);
            control.Size = new Size(278, 24);
            Controls.Add(control);
        }
    }
}
