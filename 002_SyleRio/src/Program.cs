using System;
using System.Windows.Forms;

namespace SyleRio
{
    static class Program
    {
        /// <summary>
        /// Точка входа: открывает окно тестовой утилиты.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainToolForm());
        }
    }
}
