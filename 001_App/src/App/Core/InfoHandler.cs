/*
 * Answers every request with a fixed StringTable string as the plain HTTP response body.
 */
using App.Resources;

namespace App.Core
{
    internal class InfoHandler : IRequestProcessor
    {
        public ApiResponse2 Handle(RequestInfo request)
        {
            return ApiResponse2.FromText(StringTable.GetString197(), AccessLevel.HttpResponse);
        }
    }
}
