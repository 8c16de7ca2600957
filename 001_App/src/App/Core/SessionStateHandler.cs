/*
 * Reports one summary state across all trackers as text. Each tracker is graded by GetState, and
 * the largest SessionManagerState value wins, so the enum's underlying order decides precedence.
 * With no trackers the result is NoSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DistributedLicense.Configuration;

namespace App.Core
{
    internal class SessionStateHandler : IRequestProcessor
    {
        private IReadOnlyList<LicenseTracker> licenseTrackers;

        public SessionStateHandler(IReadOnlyList<LicenseTracker> licenseTrackers)
        {
            this.licenseTrackers = licenseTrackers ?? throw new ArgumentNullException(nameof(licenseTrackers));
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            var state = (licenseTrackers.Any() ? licenseTrackers.Max(GetState) : SessionManagerState.NoSession).ToString();

            return ApiResponse2.FromText(state, AccessLevel.HttpResponse);
        }

        /// <summary>
        /// A rejection within the last minute gives TooManyDevices. Otherwise the seat counts
        /// decide: 3 of 5 used gives AnySlotUsed, 0 of 5 gives NoSlotUsed and 5 of 5 gives
        /// AllSlotsUsed. Zero seats with zero sessions also gives AllSlotsUsed.
        /// </summary>
        private static SessionManagerState GetState(LicenseTracker tracker)
        {
            var lastRejection = tracker.LastRejection;
            var threshold = DateTime.UtcNow.AddMinutes(-1);

            if (!(lastRejection > threshold))
            {
                if (tracker.ActiveSessionCount != tracker.SeatCount)
                    return tracker.ActiveSessionCount > 0 ? SessionManagerState.AnySlotUsed : SessionManagerState.NoSlotUsed;

                return SessionManagerState.AllSlotsUsed;
            }

            return SessionManagerState.TooManyDevices;
        }
    }
}
