/*
 * Quartz job that passes each run and its context to the wrapped job and awaits it, so the inner
 * job's exceptions reach the scheduler. A null inner job is refused at construction.
 */
using System;
using System.Threading.Tasks;
using Quartz;

namespace DistributedLicense.Session
{
    public class RemoveInactiveSessionsJobWrapper : IJob
    {
        private IJob innerJob;

        public RemoveInactiveSessionsJobWrapper(IJob removeInactiveJob)
        {
            innerJob = removeInactiveJob ?? throw new ArgumentNullException(nameof(removeInactiveJob));
        }

        public async Task Execute(IJobExecutionContext context)
        {
            await innerJob.Execute(context);
        }
    }
}
