/*
 * Quartz job that revalidates each tracked licence in turn and stores the outcome. Execute walks
 * the trackers by index. For each one it runs CheckAndUpdate with the machine fingerprint and a
 * licensing client built from that licence, and puts the returned LicenseInfo back in the tracker.
 * It then saves that licence's XML to the licence file slot of the same index when the status is
 * OK, and deletes that slot otherwise. CheckAndUpdate runs local checks first (virtual machine,
 * consistency of the sync stores, clock moved back) and only then asks the server, treating a null
 * reply as offline. The sync stores are read for the last connection time and written after a
 * successful online check.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Resources;
using DistributedLicense.License;
using DistributedLicense.LicensingAPI;
using Handlers;

namespace App.Core
{
    internal class LicenseCheckJob : IJob
    {
        private readonly string _licenseFilePath;
        /// <summary>
        /// Trackers by position; the position is also the licence file slot used to save or delete,
        /// and it appears 1-based in the log messages.
        /// </summary>
        private readonly IReadOnlyList<LicenseTracker> _licenseNumbers;
        /// <summary>
        /// Builds a licensing client for a given licence; called once per licence on every run.
        /// </summary>
        private readonly Func<LicenseInfo, ILicensingApiClient> _checkLicenseAPIProvider;
        /// <summary>
        /// Stores of the last connection record; they are read before the server call and written
        /// after a successful one.
        /// </summary>
        private readonly IConfigurationWriter[] _syncLicenseFiles;

        public LicenseCheckJob(string licenseFilePath, IReadOnlyList<LicenseTracker> licenseNumbers, Func<LicenseInfo, ILicensingApiClient> checkLicenseAPIProvider, IConfigurationWriter[] syncLicenseFiles)
        {
            _licenseFilePath = licenseFilePath;
            _licenseNumbers = licenseNumbers ?? throw new ArgumentNullException(StringTable.GetString49());
            _checkLicenseAPIProvider = checkLicenseAPIProvider ?? throw new ArgumentNullException(StringTable.GetString111());
            _syncLicenseFiles = syncLicenseFiles ?? throw new ArgumentNullException(StringTable.GetString112());
        }

        public async Task Execute(IJobExecutionContext context)
        {
            for (int i = 0; i < _licenseNumbers.Count; i++)
            {
                LicenseInfo licenseInfo = _licenseNumbers[i].License();
                // A tracker with no licence ends the whole pass, so trackers after it are not
                // checked in this run.
                if (licenseInfo == null)
                {
                    break;
                }
                try
                {
                    Log2.LogNotice(string.Format(StringTable.GetString239(), i + 1));
                    licenseInfo = await CheckAndUpdate(i, MachineFingerprint.GetMachineFingerprint(), licenseInfo, _syncLicenseFiles, _checkLicenseAPIProvider(licenseInfo));
                    // The tracker takes the new result whatever its status; only a thrown
                    // exception leaves its previous licence in place, because the catch below only
                    // logs.
                    _licenseNumbers[i].SetLicense(licenseInfo);
                    if (licenseInfo.IsOk)
                    {
                        LicenseStorage.SaveLicense(_licenseFilePath, licenseInfo.XML, i);
                        Log2.LogNotice(string.Format(StringTable.GetString240(), i + 1));
                    }
                    else
                    {
                        LicenseStorage.DeleteLicense(_licenseFilePath, i);
                        Log2.LogWarning(string.Format(StringTable.GetString241(), i + 1, licenseInfo.LicenseStatus, licenseInfo.ErrorReason));
                    }
                }
                catch (Exception exception)
                {
                    // Errors are contained per licence, so one failure does not stop the checks of
                    // the others.
                    Log2.LogError(exception, string.Format(StringTable.GetString242(), i + 1));
                }
            }
        }

        private static async Task<LicenseInfo> CheckAndUpdate(int index, string lockFile, LicenseInfo licenseInfo, IConfigurationWriter[] syncLicenseFiles, ILicensingApiClient checkLicenseAPIService)
        {
            // Local checks come before the network call, so a rejected environment never reaches
            // the server.
            if (!licenseInfo.AllowVirtualMachines && EnvironmentChecker.IsVirtualMachine())
                return licenseInfo.WithStatus(LicenseStatus.InvalidVirtualMachine).WithErrorReason(StringTable.GetString243());

            if (!ConnectionHelpers.HasConsistentPairs(syncLicenseFiles))
                return licenseInfo.WithStatus(LicenseStatus.InvalidRegistryModified).WithErrorReason(StringTable.GetString244());

            // The same writers are read here through their source interface.
            IConfigurationSource[] workingLicenseFiles = syncLicenseFiles;
            DateTime? lastDate = ConnectionHelpers.ReadLastConnection(workingLicenseFiles);
            // A last connection later than the current UTC time means the clock now reads earlier
            // than at the last recorded online check.
            if (lastDate != null && lastDate.Value > DateTime.UtcNow)
                return licenseInfo.WithStatus(LicenseStatus.InvalidDateModified).WithErrorReason(StringTable.GetString245());

            ApiResponse activationResult = await checkLicenseAPIService.RequestLicense(licenseInfo.Number);
            // A null reply is taken as no server contact: the licence stays ValidOffline unless
            // the reactivation window or the expiry grace has passed.
            if (activationResult == null)
            {
                Log2.LogNotice(string.Format(StringTable.GetString246(), index + 1));
                // Example: a last connection 10 days ago with NumberOfDaysToReactivationNeeded 7
                // gives a limit 3 days ago, which is before now, so revalidation is required; with
                // no recorded connection this check is skipped.
                if (lastDate != null)
                    if (lastDate.Value.AddDays(licenseInfo.NumberOfDaysToReactivationNeeded) < DateTime.UtcNow)
                        return licenseInfo.WithStatus(LicenseStatus.RequiresRevalidation).WithErrorReason(StringTable.GetString247());
                if (licenseInfo.ExpirationDate != null)
                {
                    DateTimeOffset dateTimeOffset = licenseInfo.ExpirationDate.Value;
                    // Grace ends at noon the day after the expiry's calendar date: an expiry on
                    // day D at any hour gives midnight of D, plus one day, plus 12 hours, which is
                    // noon of D+1.
                    DateTime accessibleEnd = dateTimeOffset.Date.AddDays(1).Add(TimeSpan.FromHours(12));
                    if (DateTime.UtcNow > accessibleEnd)
                        return licenseInfo.WithStatus(LicenseStatus.InvalidExpired).WithErrorReason(StringTable.GetString248() + licenseInfo.ExpirationDate.Value.Date.ToShortDateString());
                }
                return licenseInfo.WithStatus(LicenseStatus.ValidOffline);
            }
            // Server rejections map to specific invalid statuses; any reason not listed falls
            // through to InvalidUnknownError.
            if (activationResult.Status == ResponseStatus.ERROR)
            {
                switch (activationResult.ErrorReason.Value)
                {
                    case ErrorReason.validation_error:
                    case ErrorReason.wrong_number:
                        return licenseInfo.WithStatus(LicenseStatus.InvalidRegistryModified).WithErrorReason(StringTable.GetString249());
                    case ErrorReason.not_activated:
                        return licenseInfo.WithStatus(LicenseStatus.InvalidNotActive).WithErrorReason(StringTable.GetString250());
                    case ErrorReason.hardware_id_changed:
                        return licenseInfo.WithStatus(LicenseStatus.InvalidHardwareIdChanged).WithErrorReason(StringTable.GetString251());
                    case ErrorReason.license_deleted:
                        return licenseInfo.WithStatus(LicenseStatus.InvalidNotExist).WithErrorReason(StringTable.GetString252());
                    case ErrorReason.single_seat_denied:
                        return licenseInfo.WithStatus(LicenseStatus.Invalid).WithErrorReason(StringTable.GetString253());
                    default:
                        return licenseInfo.WithStatus(LicenseStatus.InvalidUnknownError).WithErrorReason(StringTable.GetString254());
                }
            }
            // On success the licence parsed from the server's XML replaces the local one entirely;
            // a version difference is only logged.
            LicenseInfo License = LicenseStorage.ParseLicense(activationResult.LicenseXML);
            if (licenseInfo.Version != License.Version)
            {
                Log2.LogNotice(string.Format(StringTable.GetString255(), index + 1));
            }
            // The connection time is recorded only after an online success, and it feeds the clock
            // and reactivation checks of later runs.
            ConnectionHelpers.WriteConnectionInfo(syncLicenseFiles, lockFile, DateTime.UtcNow);
            return License;
        }
    }
}
