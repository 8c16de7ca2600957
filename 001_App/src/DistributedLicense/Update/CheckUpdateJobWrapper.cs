/*
 * Quartz job that runs one update check per trigger against the version string given at
 * construction.
 */
using System.Threading.Tasks;
using App.Core;
using Quartz;

namespace DistributedLicense.Update
{
    public class CheckUpdateJobWrapper : IJob
    {
        private readonly string _currentAppVersionStr;

        public CheckUpdateJobWrapper(string currentAppVersionStr)
        {
            _currentAppVersionStr = currentAppVersionStr;
        }

        public Task Execute(IJobExecutionContext context)
        {
            // A fresh UpdateChecker each run is enough, because its result lives in the static
            // LatestVersion.
            var updateChecker = new UpdateChecker();
            return updateChecker.CheckForUpdateAsync(_currentAppVersionStr);
        }
    }
}
