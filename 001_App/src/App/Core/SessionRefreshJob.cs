/*
 * Quartz job that prunes expired sessions in every tracker, logging any failure instead of
 * rethrowing it. It always returns a completed task, so the scheduler sees each run as successful.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quartz;

namespace App.Core
{
    internal class SessionRefreshJob : IJob
    {
        private readonly IReadOnlyList<LicenseTracker> licenseTrackers;

        public SessionRefreshJob(IReadOnlyList<LicenseTracker> licenseTrackers)
        {
            this.licenseTrackers = licenseTrackers ?? throw new ArgumentNullException(nameof(licenseTrackers));
        }

        public Task Execute(IJobExecutionContext context)
        {
            // The try wraps the whole loop, so an exception from one tracker skips every tracker
            // after it until the next run.
            try
            {
                foreach (var tracker in licenseTrackers)
                {
                    tracker.RemoveExpiredSessions();
                }
            }
            catch (System.Exception ex)
            {
                Log2.LogError(ex, "Inner error while performing inactive sessions deletion.");
            }

            return Task.CompletedTask;
        }
    }
}
