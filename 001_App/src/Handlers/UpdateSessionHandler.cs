/*
 * Refreshes one session in the tracker for the optional license id and answers 200 OK when that
 * succeeds.
 */
using System;
using System.Net;
using App.Core;
using App.Resources;

namespace Handlers
{
    internal class UpdateSessionHandler : IRequestProcessor
    {
        private RouteLookup routeLookup;

        public UpdateSessionHandler(RouteLookup routeLookup)
        {
            this.routeLookup = routeLookup ?? throw new System.ArgumentNullException(nameof(routeLookup));
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            try
            {
                var sessionId = request.QueryParameters()[StringTable.GetString157()];
                var licenseId = request.QueryParameters().ContainsKey(StringTable.GetString204()) ? request.QueryParameters()[StringTable.GetString204()] : null;

                // A missing license id passes null to FindById, as the other session handlers also
                // do.
                routeLookup.FindById(licenseId).RefreshSession(sessionId);
            }
            catch (ArgumentException)
            {
                return ApiResponse2.WithStatus(HttpStatusCode.BadRequest, null);
            }

            return ApiResponse2.WithStatus(HttpStatusCode.OK, null);
        }
    }
}
