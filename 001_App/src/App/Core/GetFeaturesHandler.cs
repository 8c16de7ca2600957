/*
 * Reports feature usage for one license. It first prunes expired sessions, then drops the caller's
 * own session, identified by client id and remote address, and finally maps each FeatureState to a
 * GetFeaturesResponse.
 */
using System;
using System.Linq;
using App.Resources;
using DistributedLicense.Session;

namespace App.Core
{
    internal class GetFeaturesHandler : IRequestProcessor
    {
        private RouteLookup routeLookup;

        public GetFeaturesHandler(RouteLookup routeLookup)
        {
            this.routeLookup = routeLookup ?? throw new ArgumentNullException(nameof(routeLookup));
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            var licenseId = request.QueryParameters().ContainsKey(StringTable.GetString204()) ? request.QueryParameters()[StringTable.GetString204()] : null;

            var tracker = routeLookup.FindById(licenseId);
            tracker.RemoveExpiredSessions();
            // The session id is recomputed from the same client id and address inputs SessionState
            // uses, so the request needs no session id parameter; when no session matches,
            // TryInvoke does nothing.
            tracker.FindSession(SessionState.ComputeSessionId(request.QueryParameters()[StringTable.GetString153()], request.RemoteAddress().ToString())).TryInvoke(session => tracker.RemoveSession(session.Id, true));

            // MaxQuantity comes from the feature's own Quantity, while Quantity is the count held
            // in the FeatureState.
            var features = tracker.GetFeatureStates().Select(state => new GetFeaturesResponse { Id = state.Feature.Id, Name = state.Feature.Name, Quantity = state.Quantity, MaxQuantity = (int)state.Feature.Quantity, Aliases = state.Aliases });

            return ApiResponse2.FromObject(features);
        }
    }
}
