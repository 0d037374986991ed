using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace SbpContract
{
    /// <summary>
    /// Аргументы события ImportSatisfied: состояние импорта плагинов СБП.
    /// </summary>
    public class ImportSatisfiedEventArgs : EventArgs
    {
        public string Status { get; set; }
    }

    /// <summary>
    /// Получатель импорта плагинов СБП: контейнер MEF заполняет ISbpExtCollection
    /// всеми экспортами ISbpExtension из каталогов PluginSBP*.
    /// </summary>
    public class ImportSpbExtManager : IPartImportsSatisfiedNotification
    {
        [ImportMany(typeof(ISbpExtension), AllowRecomposition = true)]
        public IEnumerable<Lazy<ISbpExtension>> ISbpExtCollection { get; set; }

        public event EventHandler<ImportSatisfiedEventArgs> ImportSatisfied;

        public void OnImportsSatisfied()
        {
            ImportSatisfied?.Invoke(this, new ImportSatisfiedEventArgs()
            {
                Status = "Импорт выполнен, модулей СБП: " + (ISbpExtCollection?.Count() ?? 0)
            });
        }
    }
}
