namespace DistributedLicense.Session
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Holds additional parameters for establishing connection with license server.
    /// </summary>
    public class SessionStateContext
    {
        private readonly string _alias;
        private readonly string _ipAddress;
        private readonly IReadOnlyList<int> _features;
        private readonly string _computerName;
        private readonly string _userName;

        /// <summary>
        /// ipAddress must not be null; it is stored as its string form, which goes into the session
        /// Id. Null features become an empty array, so Features can always be enumerated.
        /// </summary>
        public SessionStateContext(string alias, IPAddress ipAddress, IReadOnlyList<int> features = null, string computerName = null, string userName = null)
        {
            this._alias = alias;
            this._ipAddress = ipAddress.ToString();
            this._features = features ?? new int[0];
            this._computerName = computerName;
            this._userName = userName;
        }

        /// <summary>
        /// Session Alias. Used to generate Session ID.
        /// </summary>
        public string Alias => this._alias;

        /// <summary>
        /// IP Address. Used to generate Session ID.
        /// </summary>
        public string IPAddress => this._ipAddress;

        /// <summary>
        /// Products features.
        /// </summary>
        public IReadOnlyList<int> Features => this._features;

        public string ComputerName => _computerName;

        public string UserName => _userName;
    }
}
