/*
 * Answers a session-status request with a snapshot of every license tracker plus connection
 * details. Handle reads the fingerprint and last-connection time through the configuration
 * writers. It then builds one SessionStatusResponse per tracker from that tracker's state and
 * feature states, and serializes the wrapper.
 */
using System.Collections.Generic;
using System.Linq;
using App.Core;
using App.Resources;
using DistributedLicense.Configuration;
using DistributedLicense.LicensingAPI;
using DistributedLicense.Session;

namespace Handlers {
    internal class SessionStatusEndpoint : IRequestProcessor {
        private readonly ServerConfiguration _conf;
        private IReadOnlyList<LicenseTracker> _trackers;
        private readonly IConfigurationWriter[] _writers;

        public SessionStatusEndpoint(ServerConfiguration conf, IReadOnlyList<LicenseTracker> trackers, IConfigurationWriter[] writers) {
            _conf = conf ?? throw new System.ArgumentNullException(StringTable.GetString208());
            _trackers = trackers ?? throw new System.ArgumentNullException(StringTable.GetString49());
            _writers = writers ?? throw new System.ArgumentNullException(StringTable.GetString112());
        }
        
        public ApiResponse2 Handle(RequestInfo request) {
            // Reading and then clearing the shared notification link hands it to a single request;
            // later calls see null until it is set again.
            var notificationLink = ApiResponse.LastNotificationLink;
            ApiResponse.LastNotificationLink = null;

            // The latest app version is reported only when the request's remote address equals the
            // configured IP address; other callers get null.
            var wrapper = new SessionStatusResponseWrapper {
                Alias = ConnectionHelpers.ReadFingerPrint(_writers),
                LastOnline = ConnectionHelpers.ReadLastConnection(_writers),
                NotificationLink = notificationLink,
                NewerAppVersion = _conf.IPAddress.Equals(request.RemoteAddress()) ? UpdateChecker.LatestVersion : null,
                Managers = _trackers.Select(v => {
                    // GetState returns version, license and sessions as a tuple, which is repacked
                    // into the shape the response constructor expects.
                    var (version, license, sessions) = v.GetState();
                    return new SessionStatusResponse((version, license, sessions), v.GetFeatureStates());
                }).ToList()
            };

            return ApiResponse2.FromObject(wrapper);
        }
    }
}
