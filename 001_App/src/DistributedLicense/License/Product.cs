/*
 * Product entry holding a list of features; Clone copies them deeply and WithExtractedFeatures
 * filters them, and both return a new instance, leaving the original unchanged.
 */
using App.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DistributedLicense.License
{
    public class Product : ICloneable
    {
        private readonly int _id;
        private readonly string _name;
        private readonly IReadOnlyList<Feature> _features;

        public Product(int id, string name)
        {
            _id = id;
            _name = name;
            // Features start as an empty array, never null.
            _features = Array.Empty<Feature>();
        }

        public Product(int id, string name, IReadOnlyList<Feature> features)
            : this(id, name)
        {
            // Runs after the two-argument constructor; a null list is rejected rather than
            // replaced by the empty default.
            _features = features ?? throw new ArgumentNullException(StringTable.GetString109());
        }

        public int Id => _id;

        public string Name => _name;

        public IReadOnlyList<Feature> Features => _features;

        public object Clone() =>
            new Product(Id, Name, Features
                        .Select(x => x.Clone() as Feature)
                        .ToList());

        /// <summary>
        /// Keeps every feature without a quantity, plus quantity features whose Id is listed; kept
        /// features are shared, not cloned. Example: features 1 (no quantity), 2 (quantity 5) and 3
        /// (quantity 2) with list [3] keep 1 and 3.
        /// </summary>
        public Product WithExtractedFeatures(IReadOnlyList<int> quantityFeatures) =>
            new Product(Id, Name, Features
                        .Where(x => !x.Quantity.HasValue || quantityFeatures.Contains(x.Id))
                        .ToList());
    }
}
