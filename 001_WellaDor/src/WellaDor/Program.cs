using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace WellaDor
{
    static class Program
    {
        /// <summary>
        /// Точка входа: модуль работает в области уведомлений (форма скрыта, виден только значок).
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new MainForm())
            {
                Application.Run(form);
                // Mono's NotifyIcon(IContainer) does not join the form's container, so the form's Dispose
                // misses the tray icon; it is removed here, on this thread, before the process ends.
                foreach (var icon in typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(NotifyIcon)))
                    ((NotifyIcon)icon.GetValue(form))?.Dispose();
            }
        }
    }
}
