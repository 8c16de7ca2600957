/*
 * Quartz job that forwards each execution to the job it wraps, rejecting a null inner job at
 * construction.
 */
using App.Resources;
using Quartz;
using System;
using System.Threading.Tasks;

namespace DistributedLicense.CheckLicense
{
    public class CheckLicenseJobWrapper : IJob
    {
        private IJob checkLicenseJob;

        public CheckLicenseJobWrapper(IJob checkLicenseJob)
            => this.checkLicenseJob = checkLicenseJob ?? throw new ArgumentNullException(StringTable.GetString110());

        public async Task Execute(IJobExecutionContext context)
        {
            // Exceptions from the inner job propagate unchanged.
            await this.checkLicenseJob.Execute(context);
        }
    }
}
