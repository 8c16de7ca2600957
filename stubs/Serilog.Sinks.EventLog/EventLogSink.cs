// Stand-in for Serilog.Sinks.EventLog: there is no Windows event log here, so each event is rendered
// with the output template and its event id and handed to System.Diagnostics.Trace.
using System.Diagnostics;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.EventLog;

namespace Serilog.Sinks.EventLog
{
    public interface IEventIdProvider
    {
        ushort ComputeEventId(LogEvent logEvent);
    }

    internal class EventLogSink : ILogEventSink
    {
        private readonly string source;
        private readonly MessageTemplateTextFormatter formatter;
        private readonly IEventIdProvider? eventIdProvider;

        public EventLogSink(string source, string outputTemplate, IEventIdProvider? eventIdProvider)
        {
            this.source = source;
            formatter = new MessageTemplateTextFormatter(outputTemplate, null);
            this.eventIdProvider = eventIdProvider;
        }

        public void Emit(LogEvent logEvent)
        {
            var text = new StringWriter();
            formatter.Format(logEvent, text);
            Trace.WriteLine($"{eventIdProvider?.ComputeEventId(logEvent) ?? 0}: {text}", source);
        }
    }
}

namespace Serilog
{
    public static class EventLogLoggerConfigurationExtensions
    {
        /// <summary>
        /// machineName is ignored, and with no provider the id is 0; the Serilog sink writes to the
        /// named machine's event log and derives an id from the template.
        /// </summary>
        public static LoggerConfiguration EventLog(this LoggerSinkConfiguration sinkConfiguration, string source,
            string machineName = ".", string outputTemplate = "{Message}{NewLine}{Exception}",
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose, IEventIdProvider? eventIdProvider = null)
            => sinkConfiguration.Sink(new EventLogSink(source, outputTemplate, eventIdProvider), restrictedToMinimumLevel);
    }
}
