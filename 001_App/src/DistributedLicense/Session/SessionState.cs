namespace DistributedLicense.Session
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Holds session information. Uses alias and IP address to get session identifier.
    /// </summary>
    public class SessionState
    {
        /// <summary>
        /// Amount of minutes what Session State will be left in memory before getting disconnected.
        /// </summary>
        public const int MINUTES_TO_DISCONNECT = 2;
        private readonly string _id;
        private SessionStateContext _context;
        private readonly DateTime _startDate;
        private DateTime _lastRefreshDate;

        /// <summary>
        /// Both times are UTC because IsExpired compares against UtcNow.
        /// </summary>
        public SessionState(SessionStateContext context)
        {
            this.Context = context;
            this._id = ComputeSessionId(context.Alias, context.IPAddress);
            this._startDate = DateTime.UtcNow;
            this.LastRefreshDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Current session ID
        /// </summary>
        public string Id => this._id;

        /// <summary>
        /// Current session context. E.g. Application Features, Name, IP address, etc
        /// </summary>
        public SessionStateContext Context {
            get => this._context;
            set => this._context = value;
        }

        /// <summary>
        /// Date when session was established first time.
        /// </summary>
        public DateTime StartDate => this._startDate;

        /// <summary>
        /// The latest date when session state has been refreshed.
        /// </summary>
        public DateTime LastRefreshDate {
            get => this._lastRefreshDate;
            private set => this._lastRefreshDate = value;
        }

        internal void Refresh()
        {
            this.LastRefreshDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Expired once the last refresh is older than MINUTES_TO_DISCONNECT minutes: refreshed 3
        /// minutes ago counts as expired, 1 minute ago does not.
        /// </summary>
        internal bool IsExpired()
        {
            return this.LastRefreshDate < DateTime.UtcNow.AddMinutes(-MINUTES_TO_DISCONNECT);
        }

        public override string ToString()
        {
            return this.Context.Alias + " @ " + this.Context.IPAddress;
        }

        /// <summary>
        /// Dash-separated hex of the MD5 of alias followed by IP. The same alias and IP always give
        /// the same Id, which is how RegisterSession recognizes a returning client.
        /// </summary>
        internal static string ComputeSessionId(string alias, string ipAddress)
        {
            var stringToHash = alias + ipAddress;
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(stringToHash)));
        }
    }
}
