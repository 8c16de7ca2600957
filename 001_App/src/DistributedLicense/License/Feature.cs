/*
 * Immutable licence feature: all five values are fixed at construction and exposed read-only, and
 * Clone builds a new instance with the same values.
 */
using System;

namespace DistributedLicense.License
{
    /// <summary>
    /// Equality is by reference here; FeatureComparer supplies comparison by Id.
    /// </summary>
    public class Feature : ICloneable
    {
        private readonly int _id;
        private readonly string _name;
        private readonly bool _expired;
        private readonly DateTimeOffset? _expirationDate;
        private readonly int? _quantity;

        public Feature(int id, string name, bool expired, DateTimeOffset? expirationDate, int? quantity)
        {
            _id = id;
            _name = name;
            _expired = expired;
            _expirationDate = expirationDate;
            _quantity = quantity;
        }

        public int Id => _id;

        public string Name => _name;

        public bool Expired => _expired;

        public DateTimeOffset? ExpirationDate => _expirationDate;

        /// <summary>
        /// Product.WithExtractedFeatures always keeps a feature whose Quantity has no value.
        /// </summary>
        public int? Quantity => _quantity;

        public object Clone() =>
            new Feature(Id, Name, Expired, ExpirationDate, Quantity);
    }
}
