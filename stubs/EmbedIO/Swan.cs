// Stand-in for Swan (Unosquare): the console logger level that LicenseServerBase sets. The web server
// stand-in writes no log of its own, so the level is only held.
namespace Swan
{
    // Keeps the Swan namespace, which the callers import.
    internal static class SwanNamespace
    {
    }
}

namespace Swan.Logging
{
    public enum LogLevel
    {
        None,
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }

    public sealed class ConsoleLogger
    {
        public static ConsoleLogger Instance { get; } = new ConsoleLogger();

        public LogLevel LogLevel { get; set; } = LogLevel.Info;
    }
}
