/*
 * Lists one GetSessionsResponse for each tracker whose license is present and IsOk; the
 * null-conditional access together with "== true" skips trackers whose License() returns null.
 * ToList builds the list before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DistributedLicense.Session;

namespace App.Core
{
    internal class GetSessionsHandler : IRequestProcessor
    {
        private IReadOnlyList<LicenseTracker> licenseTrackers;

        public GetSessionsHandler(IReadOnlyList<LicenseTracker> licenseTrackers)
        {
            this.licenseTrackers = licenseTrackers ?? throw new ArgumentNullException(nameof(licenseTrackers));
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            return ApiResponse2.FromObject(licenseTrackers.Select(tracker => tracker.License()).Where(license => license?.IsOk == true).Select(license => new GetSessionsResponse(license)).ToList());
        }
    }
}
