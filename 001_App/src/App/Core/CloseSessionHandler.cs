/*
 * Ends one session: it finds the tracker for the optional license id (null when absent), removes
 * the session named in the query and always answers 200 OK.
 */
using System;
using App.Resources;

namespace App.Core
{
    internal class CloseSessionHandler : IRequestProcessor
    {
        private RouteLookup routeLookup;

        public CloseSessionHandler(RouteLookup routeLookup)
        {
            this.routeLookup = routeLookup ?? throw new ArgumentNullException(nameof(routeLookup));
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            var licenseId = request.QueryParameters().ContainsKey(StringTable.GetString204()) ? request.QueryParameters()[StringTable.GetString204()] : null;
            var tracker = routeLookup.FindById(licenseId);
            // False is passed as the second argument here, while GetFeaturesHandler passes true.
            tracker.RemoveSession(request.QueryParameters()[StringTable.GetString157()], false);

            return ApiResponse2.Ok();
        }
    }
}
