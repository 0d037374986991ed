// A stand-in SBP (fast payment system) plug-in, for running here: the payment service is not
// rebuilt. It exports ISbpExtension so WellaDor's MEF import finds it (SBPType=SbpStub).
using System;
using System.ComponentModel.Composition;
using SbpContract;

namespace PluginSBPStub
{
    [Export(typeof(ISbpExtension))]
    public class SbpStubExtension : ISbpExtension
    {
        bool _started;

        public string Title => "SbpStub";

        public string AuthorName => "stand-in";

        public string Description => "Заглушка плагина СБП";

        public string Version => typeof(SbpStubExtension).Assembly.GetName().Version.ToString();

        public string EasyTest(string request)
        {
            return "[" + Title + "] " + request + (_started ? "(запущен)" : "(остановлен)");
        }

        public void Start(ref Serilog.ILogger log, ref EasyConfiguration cfg)
        {
            _started = true;
            log?.Information("Плагин СБП {Title} запущен", Title);
        }

        public void Stop(ref Serilog.ILogger log)
        {
            _started = false;
            log?.Information("Плагин СБП {Title} остановлен", Title);
        }
    }
}
