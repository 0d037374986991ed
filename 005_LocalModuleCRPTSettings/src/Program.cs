using System;
using System.Windows.Forms;

namespace LocalModuleCRPTSettings
{
    static class Program
    {
        /// <summary>
        /// WellaDor starts the program with one argument (its logon code); the form reads none.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LocalModuleCRPTSettingsForm());
        }
    }
}
