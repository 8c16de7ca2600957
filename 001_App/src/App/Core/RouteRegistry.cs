using System.Collections.Generic;

namespace App.Core
{
    internal class RouteRegistry
    {
        private List<LicenseTracker> routes;

        public RouteLookup CreateLookup()
        {
            return new RouteLookup(routes);
        }

        public IReadOnlyList<LicenseTracker> GetRoutes()
        {
            return routes;
        }

        public void SetRoutes(List<LicenseTracker> routes)
        {
            this.routes = routes;
        }

        public void AddRoute(LicenseTracker route)
        {
            routes.Add(route);
        }

        public void RemoveRoute(LicenseTracker route)
        {
            routes.Remove(route);
        }
    }
}
