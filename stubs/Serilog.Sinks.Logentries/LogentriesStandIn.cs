// A stand-in for the Logentries sink of Serilog (a hosted log service is not rebuilt), for running
// here. It keeps the call LoadConfig makes: events at or above the level are rendered with the
// output template and written, tagged with the token's first characters, to System.Diagnostics.Trace
// (shown with MONO_TRACE_LISTENER=Console.Out) instead of being sent to the service.
using System;
using System.Diagnostics;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Serilog
{
    public static class LoggerConfigurationLogentriesExtensions
    {
        public static LoggerConfiguration Logentries(this LoggerSinkConfiguration sinkConfiguration, string token,
            bool useSsl, int batchPostingLimit, TimeSpan? period,
            LogEventLevel restrictedToMinimumLevel, string outputTemplate)
        {
            if (sinkConfiguration == null) throw new ArgumentNullException(nameof(sinkConfiguration));
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentNullException(nameof(token));
            return sinkConfiguration.Sink(new LogentriesTraceSink(token, new MessageTemplateTextFormatter(outputTemplate, null)), restrictedToMinimumLevel);
        }
    }

    class LogentriesTraceSink : ILogEventSink
    {
        readonly string _tag;
        readonly MessageTemplateTextFormatter _formatter;

        public LogentriesTraceSink(string token, MessageTemplateTextFormatter formatter)
        {
            _tag = "logentries " + (token.Length > 8 ? token.Substring(0, 8) : token) + ": ";
            _formatter = formatter;
        }

        public void Emit(LogEvent logEvent)
        {
            var text = new StringWriter();
            _formatter.Format(logEvent, text);
            Trace.Write(_tag + text);
        }
    }
}
