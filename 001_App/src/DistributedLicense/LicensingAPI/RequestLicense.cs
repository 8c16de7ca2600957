/*
 * Carries the license fields sent inside a request context, copied from a LicenseInfo when one is
 * given.
 */
using System;
using DistributedLicense.License;

namespace DistributedLicense.LicensingAPI
{
    /// <summary>
    /// Request license information data
    /// </summary>
    public class RequestLicense
    {
        /// <inheritdoc />
        public RequestLicense(LicenseInfo license, DateTimeOffset? lastOnline)
        {
            // LastOnline comes from the caller, so it is set even when license is null. In that
            // case Id stays null, ExpirationDate null, NumberOfDaysToReactivation 0 and
            // LicenseNumber null.
            LastOnline = lastOnline;

            if (license != null)
            {
                Id = license.Id;
                ExpirationDate = license.ExpirationDate;
                NumberOfDaysToReactivation = license.NumberOfDaysToReactivationNeeded;
                LicenseNumber = license.Number;
            }
        }

        /// <summary>
        /// The license id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// When license will expire, date can be null for perpetual license expiration date
        /// </summary>
        public DateTimeOffset? ExpirationDate { get; set; }

        /// <summary>
        /// Last time when online license has been verified
        /// </summary>
        public DateTimeOffset? LastOnline { get; set; }

        /// <summary>
        /// Gets the number of days until reactivation to avoid deactivation of all licenses
        /// </summary>
        public int NumberOfDaysToReactivation { get; set; }

        /// <summary>
        /// License number
        /// </summary>
        public int? LicenseNumber { get; set; }
    }
}
