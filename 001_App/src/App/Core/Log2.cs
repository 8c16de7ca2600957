/*
 * Keeps an in-memory collection of recent log rows and forwards messages to Serilog. Initialize
 * must run first: it creates the collection, captures the console colour and starts a background
 * loop that drops old rows each interval. Each logging method writes a Serilog event and adds a
 * row tagged with a type string, echoed to the console in a level colour when enabled. An error
 * that carries an exception is written to Serilog through AesExtensions.EncryptToBase64 with the
 * shared AesCipher instance.
 */
namespace App.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Serilog;
    using Serilog.Events;
    using App.Resources;
    using static DistributedLicense.LogRow;

    internal static class Log2
	{
        /// <summary>
        /// The prune loop replaces the whole bag, so a reference obtained earlier from GetRows can
        /// point to a bag that is no longer updated.
        /// </summary>
        private static ConcurrentBag<DistributedLicense.LogRow> rows;
        private static readonly object rowsLock = new object();
        private static TimeSpan pruneInterval;
        private static bool writeToConsole;
        private static ConsoleColor defaultForegroundColor;

        public static void Initialize(bool consoleEnabled, TimeSpan timeSpan)
        {
            rows = new ConcurrentBag<DistributedLicense.LogRow>();
            writeToConsole = consoleEnabled;
            defaultForegroundColor = Console.ForegroundColor;
            pruneInterval = timeSpan;

            // Started as a long-running task and discarded; it loops without end and is never
            // awaited.
            var _ = Task.Factory.StartNew(PruneAsync, TaskCreationOptions.LongRunning);
        }

        private static bool enabled;

        public static bool GetEnabled()
        {
            return enabled;
        }

        public static void SetEnabled(bool value)
        {
            enabled = value;
        }

        /// <summary>
        /// The row is added either way; with an exception, the Serilog entry is the encrypted
        /// detail text instead of the plain description.
        /// </summary>
        public static void LogError(Exception ex, string description)
        {
            AddRow(ConsoleColor.Red, StringTable.GetString33(), description);

            if (ex == null)
            {
                WriteLog(description);
                return;
            }
            WriteException(ex, description);
        }

        public static void LogWarning(string message)
        {
            WriteLog(message);
            AddRow(ConsoleColor.Magenta, StringTable.GetString34(), message);
        }

        public static void LogInfo(string message)
        {
            WriteLog(message);
            AddRow(ConsoleColor.Green, StringTable.GetString35(), message);
        }

        public static void LogNotice(string message)
        {
            WriteLog(message);
            AddRow(ConsoleColor.DarkYellow, StringTable.GetString36(), message);
        }

        public static void LogDebug(string message)
        {
            WriteLog(message);
            AddRow(ConsoleColor.Cyan, StringTable.GetString37(), message);
        }

        public static void WriteLog(string message)
        {
            // Writes at a level one above Fatal, outside the named LogEventLevel values, with the
            // local time and a separator in front of the message.
            Log.Write(LogEventLevel.Fatal + 1, DateTime.Now + StringTable.GetString38() + message);
        }

        /// <summary>
        /// Returns the current bag itself, not a copy.
        /// </summary>
        public static IEnumerable<DistributedLicense.LogRow> GetRows()
        {
            return rows;
        }

        private static void AddRow(ConsoleColor foreColor, string msgType, string msg)
        {
            var txt = string.Format(StringTable.GetString39(), DateTime.Now, msg);

            lock (rowsLock)
            {
                // rows is null before Initialize, so rows logged earlier are not kept.
                rows?.Add(new DistributedLicense.LogRow(msgType, txt));
            }

            if (writeToConsole)
            {
                Console.ForegroundColor = foreColor;

                Console.WriteLine(txt);

                // Restores the colour captured in Initialize, not the one in effect before this
                // call.
                Console.ForegroundColor = defaultForegroundColor;
            }
        }

        private static void WriteException(Exception ex, string msg)
        {
            // Walks to the innermost exception: for A wrapping B wrapping C, exInner ends as C; it
            // stays null when ex has no inner exception.
            var exInner = ex.InnerException;
            while (exInner?.InnerException != null)
            {
                exInner = exInner.InnerException;
            }

            var txt = DateTime.Now + StringTable.GetString38() + msg + StringTable.GetString38() + ex.Message + StringTable.GetString40() + ex.GetType().Name + StringTable.GetString40();

            if (exInner != null)
            {
                // With an inner exception, its stack trace replaces the outer one in the text.
                txt += StringTable.GetString41() + exInner.Message + StringTable.GetString40() + exInner.GetType().Name + StringTable.GetString40() + exInner.StackTrace;
            }
            else
            {
                txt += ex.StackTrace;
            }

            Log.Write(LogEventLevel.Fatal + 1, AesExtensions.EncryptToBase64(AesCipher.Aes(), txt));
        }

        private static async Task PruneAsync()
        {
            // Example with a 10-minute interval: a row added at 0:05 survives the pass at 0:10
            // (cutoff 0:00) and is dropped at 0:20 (cutoff 0:10).
            var cutoff = DateTime.Now;

            while (true)
            {
                await Task.Delay(pruneInterval);

                try
                {
                    // Keeps only rows newer than the previous pass, so a row lives between one and
                    // two intervals. Rows are added under the same lock, so none is lost in the swap.
                    lock (rowsLock)
                    {
                        rows = new ConcurrentBag<DistributedLicense.LogRow>(rows.Where(x => x.Date > cutoff));
                    }
                    cutoff = DateTime.Now;
                }
                catch (Exception ex)
                {
                    // The loop keeps going after an error, and the cutoff is not advanced when the
                    // swap fails.
                    LogError(ex, StringTable.GetString185());
                }
            }
        }
    }
}
