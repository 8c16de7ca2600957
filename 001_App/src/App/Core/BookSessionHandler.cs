/*
 * Admits a client to a license seat. It first turns away blockaded remote addresses, then reads
 * the client, feature and license parameters from the query string and builds a SessionState. It
 * asks the LicenseTracker found for the license id whether that session may join. An admitted
 * session is registered and its id and products are returned; anything else gets 403 Forbidden.
 */
using System.Linq;
using System.Net;
using App.Resources;
using DistributedLicense.License;
using DistributedLicense.Session;
using System.Web;

namespace App.Core
{
    internal class BookSessionHandler : IRequestProcessor
    {
        private readonly RouteLookup routeLookup;
        private readonly BlockadeManager blockadeManager;

        public BookSessionHandler(RouteLookup routeLookup, BlockadeManager blockadeManager)
        {
            this.routeLookup = routeLookup ?? throw new System.ArgumentNullException(nameof(routeLookup));
            this.blockadeManager = blockadeManager ?? throw new System.ArgumentNullException(nameof(blockadeManager));
        }

        public ApiResponse2 Handle(RequestInfo request)
        {
            var clientId = GetParameter(request, StringTable.GetString153());

            // The blockade check runs before any parameter is parsed, so a blocked address gets
            // 403 even when its other parameters are malformed.
            if (blockadeManager.IsBlockaded(request.RemoteAddress().ToString()))
            {
                Log2.LogDebug("Client " + clientId + " ip belongs to black list. Removed from whitelist.");

                return ApiResponse2.WithStatus(HttpStatusCode.Forbidden, null);
            }

            // Feature ids arrive as a semicolon list: "1;;3" yields [1, 3] because empty entries
            // are dropped, and a missing parameter yields an empty list. A non-numeric entry makes
            // int.Parse throw FormatException.
            var featureIds = GetParameter(request, StringTable.GetString109())?.Split(';', System.StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();

            var clientName = GetParameter(request, StringTable.GetString202());
            var clientInfo = GetParameter(request, StringTable.GetString203());
            var licenseId = GetParameter(request, StringTable.GetString204());
            var tracker = routeLookup.FindById(licenseId);
            var session = new SessionState(new SessionStateContext(clientId, request.RemoteAddress(), featureIds, clientName, clientInfo));

            // CanAdmit is asked before RegisterSession, and the tuple that registration returns is
            // what BookSessionResponse wraps.
            if (tracker.CanAdmit(featureIds, session))
            {
                Log2.LogDebug(string.Format("New session added {0}", session));

                return ApiResponse2.FromObject(new BookSessionResponse(tracker.RegisterSession(session)));
            }

            Log2.LogDebug("Client " + clientId + " is not whitelisted yet. Tried to extend license for 10 minutes with failure.");

            return ApiResponse2.WithStatus(HttpStatusCode.Forbidden, null);
        }

        /// <summary>
        /// Returns the URL-decoded value, or an empty string when the key is absent.
        /// </summary>
        private static string GetParameter(RequestInfo request, string key)
        {
            return HttpUtility.UrlDecode(request.QueryParameters().ContainsKey(key) ? request.QueryParameters()[key] : string.Empty);
        }
    }
}
