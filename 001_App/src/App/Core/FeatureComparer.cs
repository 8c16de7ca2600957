/*
 * Compares features only by Id, so two features with the same Id count as equal.
 */
using DistributedLicense.License;
using System.Collections.Generic;

namespace App.Core
{
    internal class FeatureComparer : IEqualityComparer<Feature>
    {
        public bool Equals(Feature x, Feature y) => x.Id == y.Id;

        public int GetHashCode(Feature feature) => feature.Id;
    }
}
