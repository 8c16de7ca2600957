/*
 * Resolves a license id to its tracker in a shared list. A null or empty id picks the first
 * tracker, or null when the list is empty, and an unknown id throws ArgumentException carrying
 * that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;

namespace App.Core
{
    internal class RouteLookup
    {
        private readonly IReadOnlyList<LicenseTracker> trackers;

        public RouteLookup(IReadOnlyList<LicenseTracker> trackers)
        {
            this.trackers = trackers;
        }

        public LicenseTracker FindById(string id)
        {
            LicenseTracker tracker;

            if (!string.IsNullOrEmpty(id))
                tracker = trackers.FirstOrDefault(x => x.License().Id == id) ??
                        throw new ArgumentException(StringTable.GetString175() + id + StringTable.GetString176());
            else
                tracker = trackers.FirstOrDefault();

            return tracker;
        }
    }
}
