/*
 * Runs the license job immediately on the request thread with a null context, blocking until it
 * finishes, then returns a fixed StringTable text.
 */
using App.Resources;

namespace App.Core
{
    internal class TriggerJobHandler : IRequestProcessor
    {
        private readonly ScheduledJobFactory jobFactory;

        public TriggerJobHandler(ScheduledJobFactory jobFactory)
        {
            this.jobFactory = jobFactory;
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            jobFactory.CreateLicenseJob().Execute(null).GetAwaiter().GetResult();

            return ApiResponse2.FromText(StringTable.GetString207(), AccessLevel.HttpResponse);
        }
    }
}
