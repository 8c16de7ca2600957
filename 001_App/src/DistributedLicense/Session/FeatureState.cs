/*
 * Immutable pairing of a Feature with a count and its alias names. GetFeaturesHandler reports this
 * Quantity next to the feature's own Quantity, which it sends as MaxQuantity.
 */
using DistributedLicense.License;

namespace DistributedLicense.Session
{
    public class FeatureState
    {
        private readonly Feature feature;
        private readonly int quantity;
        private readonly string[] aliases;

        public FeatureState(Feature feature, int quantity, string[] aliases)
        {
            this.feature = feature;
            this.quantity = quantity;
            this.aliases = aliases;
        }

        public Feature Feature => feature;

        public int Quantity => quantity;

        public string[] Aliases => aliases;
    }
}
