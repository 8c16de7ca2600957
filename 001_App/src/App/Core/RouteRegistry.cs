/*
 * Holds the live list of license trackers that lookups, handlers and jobs all share by reference.
 * SetTrackers must run first: until then the list is null, so AddTracker and RemoveTracker throw
 * NullReferenceException.
 */
using System.Collections.Generic;

namespace App.Core
{
    internal class RouteRegistry
    {
        private List<LicenseTracker> trackers;

        public RouteLookup CreateLookup()
        {
            return new RouteLookup(trackers);
        }

        public IReadOnlyList<LicenseTracker> GetTrackers()
        {
            return trackers;
        }

        public void SetTrackers(List<LicenseTracker> trackers)
        {
            this.trackers = trackers;
        }

        public void AddTracker(LicenseTracker tracker)
        {
            trackers.Add(tracker);
        }

        public void RemoveTracker(LicenseTracker tracker)
        {
            trackers.Remove(tracker);
        }
    }
}
