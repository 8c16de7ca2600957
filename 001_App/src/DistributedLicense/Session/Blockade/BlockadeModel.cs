/*
 * Holds a blocked IP address and the alias last recorded for it. Both properties can be set after
 * construction.
 */
namespace DistributedLicense.Session.Blockade
{
    public class BlockadeModel
    {
        private string _ipAddress;
        private string _lastAlias;

        public BlockadeModel(string ipAddress, string lastAlias)
        {
            this.IpAddress = ipAddress;
            this.LastAlias = lastAlias;
        }

        public string IpAddress
        {
            get => this._ipAddress;
            set => this._ipAddress = value;
        }

        public string LastAlias
        {
            get => this._lastAlias;
            set => this._lastAlias = value;
        }
    }
}
