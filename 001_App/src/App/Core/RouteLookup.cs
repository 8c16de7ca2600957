using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;

namespace App.Core
{
    internal class RouteLookup
    {
        private readonly IReadOnlyList<LicenseTracker> routes;

        public RouteLookup(IReadOnlyList<LicenseTracker> routes)
        {
            this.routes = routes;
        }

        public LicenseTracker FindById(string id)
        {
            LicenseTracker route;

            if (!string.IsNullOrEmpty(id))
                route = routes.FirstOrDefault(x => x.License().Id == id) ??
                        throw new ArgumentException(StringTable.GetString175() + id + StringTable.GetString176());
            else
                route = routes.FirstOrDefault();

            return route;
        }
    }
}
