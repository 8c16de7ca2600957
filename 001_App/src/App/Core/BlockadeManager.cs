/*
 * Keeps blocked IP addresses, each with the alias last seen for it. The list is loaded from
 * blockades.json through the configuration writers when the object is built, and saved back after
 * each Add or Remove.
 */
namespace App.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using DistributedLicense.Session.Blockade;
    using Handlers;

    internal class BlockadeManager
    {
        private static readonly string BLOCKADES_FILENAME = "blockades.json";
        private readonly IConfigurationWriter[] _writers;
        private List<BlockadeModel> _ipBlockades;
        public IReadOnlyList<BlockadeModel> Blockades => this._ipBlockades;

        public BlockadeManager(IConfigurationWriter[] writers)
        {
            this._writers = writers;
            // If nothing can be loaded, an empty list is used.
            this._ipBlockades = ConnectionHelpers.Load<List<BlockadeModel>>(this._writers, BLOCKADES_FILENAME) ?? new List<BlockadeModel>();
        }

        public bool IsBlockaded(string ipAddress)
        {
            return this._ipBlockades.Any(v => v.IpAddress == ipAddress);
        }

        public void Add(string ipAddress, string alias)
        {
            // An address that is already blocked is ignored, so this method never adds a second
            // entry for the same address.
            if (IsBlockaded(ipAddress))
            {
                return;
            }

            this._ipBlockades.Add(new BlockadeModel(ipAddress, alias));
            ConnectionHelpers.Save<List<BlockadeModel>>(this._writers, BLOCKADES_FILENAME, this._ipBlockades);
        }

        public void Remove(string ipAddress)
        {
            // Builds a new list rather than editing in place, so a list taken earlier from
            // Blockades keeps the old entries. It saves even when nothing matched.
            this._ipBlockades = this._ipBlockades.Where(v => v.IpAddress != ipAddress).ToList();
            ConnectionHelpers.Save<List<BlockadeModel>>(this._writers, BLOCKADES_FILENAME, this._ipBlockades);
        }
    }
}
