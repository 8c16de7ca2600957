/*
 * Shapes license-tracker state into read-only response objects for a status reply.
 * SessionStatusResponseWrapper carries per-request details plus one SessionStatusResponse per
 * manager. Each SessionStatusResponse computes everything in its constructor from a tracker's
 * version, license and sessions, together with the feature states.
 */
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using DistributedLicense.License;

namespace DistributedLicense.Session {
    public class SessionStatusResponseWrapper {
        public System.DateTime? LastOnline { get; set; }
        public string NotificationLink { get; set; }
        public string NewerAppVersion { get; set; }
        public string Alias { get; set; }
        public IReadOnlyList<SessionStatusResponse> Managers { get; set; }
    }
    
    public class SessionStatusResponse {
        private readonly long _version;
        private readonly LicenseInfo _license;
        private readonly string _productName;
        private readonly IReadOnlyList<SessionStateWithFeatures> _sessions;
        private readonly IReadOnlyList<FeatureResponse> _features;
        
        public SessionStatusResponse((long Version, LicenseInfo License, IReadOnlyList<SessionState> sessions) status, IReadOnlyList<FeatureState> features) {
            _version = status.Version;
            _license = status.License;
            // Takes the name of the first product only, and stays null when no license is
            // attached.
            _productName = status.License?.Products[0].Name;
            // ToList materializes each projection once here, so later reads of Features or
            // Sessions don't re-run the queries against the caller's lists. MaxQuantity is read
            // from the feature's configured Quantity value.
            _features = features.Select(v => new FeatureResponse {
                Name = v.Feature.Name,
                Quantity = v.Quantity,
                MaxQuantity = v.Feature.Quantity.Value
            }).ToList();
            // Each session's feature ids are mapped to names by searching the full feature list,
            // then joined with a string-table separator. First throws if an id has no match, so
            // every id in a session context must appear in features.
            _sessions = status.sessions.Select(v => new SessionStateWithFeatures {
                State = v,
                FeaturesStr = string.Join(StringTable.GetString209(), v.Context.Features.Select(q => features.First(f => f.Feature.Id == q).Feature.Name))
            }).ToList();
        }

        public long Version => _version;

        public LicenseInfo License => _license;

        public string ProductName => _productName;

        public IReadOnlyList<SessionStateWithFeatures> Sessions => _sessions;

        public IReadOnlyList<FeatureResponse> Features => _features;

        public class FeatureResponse {
            public string Name { get; set; }
            public int Quantity { get; set; }
            public int MaxQuantity { get; set; }
        }
        
        public class SessionStateWithFeatures {
            public SessionState State { get; set; }
            public string FeaturesStr { get; set; }
        }
    }
}
