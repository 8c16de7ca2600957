using System;
using System.Collections.Generic;
using System.Net;

namespace DistributedLicense.Configuration
{
    internal class IPAddressComparer : IComparer<IPAddress>
    {
        public int Compare(IPAddress? x, IPAddress? y)
        {
            var compare = x.AddressFamily.CompareTo(y.AddressFamily);
            if (compare != 0)
                return compare;

            var xBytes = x.GetAddressBytes();
            var yBytes = y.GetAddressBytes();

            // Addresses of the same family have the same byte length, so this loop covers every
            // byte and a result of 0 means the addresses are identical.
            var len = Math.Min(xBytes.Length, yBytes.Length);
            for (var i = 0; i < len; i++)
            {
                compare = xBytes[i].CompareTo(yBytes[i]);
                if (compare != 0)
                    return compare;
            }

            return 0;
        }
    }
}
