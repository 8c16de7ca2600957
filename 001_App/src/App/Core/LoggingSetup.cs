/*
 * When asked, sets the global Serilog logger to an asynchronous rolling-file sink and a Windows
 * event-log sink; Log2 is initialized in either case.
 */
using App.Resources;
using Serilog;
using Serilog.Sinks.EventLog;
using System;
using System.IO;

namespace App.Core {
  internal static class LoggingSetup
  {
    /// <summary>
    /// Every entry written to the event log gets this one fixed id.
    /// </summary>
    private class FixedEventIdProvider : IEventIdProvider {
      public ushort ComputeEventId(Serilog.Events.LogEvent logEvent)
      {
        return 45247;
      }
    }
    public static void Configure(string eventSource, string dirPathName, bool useSerilog, bool enableLog, string pathDir = null)
    {
      if (useSerilog)
      {
        // The file goes to <pathDir>\Logs\Logs.txt, or to <shared
        // documents>\<dirPathName>\Logs\Logs.txt when pathDir is null or empty.
        Log.Logger = new LoggerConfiguration()
        .WriteTo.Async(sinks => sinks
        .RollingFile(
          Path.Combine(string.IsNullOrEmpty(pathDir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), dirPathName) : pathDir, "Logs", "Logs.txt"),
          Serilog.Events.LogEventLevel.Fatal + 1, StringTable.GetString224(), flushToDiskInterval: TimeSpan.FromSeconds(1)
          ))
        .WriteTo.EventLog(eventSource, machineName: StringTable.GetString71(), outputTemplate: StringTable.GetString72(),
          restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Fatal + 1, eventIdProvider: new FixedEventIdProvider())
        .CreateLogger();
      }

      // Runs even when useSerilog is false.
      Log2.Initialize(enableLog, TimeSpan.FromHours(60));
    }
  }
}
