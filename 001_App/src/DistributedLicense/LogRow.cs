/*
 * Immutable log entry stamped at creation with a process-wide increasing id and the local time;
 * Log2's prune loop selects rows by Date.
 */
using System;
using System.Threading;

namespace DistributedLicense
{
    public class LogRow
    {
        private static long lastId;

        private readonly long id;
        private readonly DateTime date;
        private readonly string hexColor;
        private readonly string msg;

        public LogRow(string hexColor, string msg)
        {
            // Interlocked keeps ids unique across threads; the first row gets 1 and each later row
            // gets the next number.
            id = Interlocked.Increment(ref lastId);
            date = DateTime.Now;
            this.hexColor = hexColor;
            this.msg = msg;
        }

        public long Id
        {
            get { return id; }
        }

        public DateTime Date
        {
            get { return date; }
        }

        public string HexColor
        {
            get { return hexColor; }
        }

        public string Msg
        {
            get { return msg; }
        }
    }
}
