/*
 * Admits client sessions against the license's seat count and per-feature quantities. It keeps the
 * session list, a seat counter, the units still free for each feature id, and a version counter.
 * RegisterSession asks CanAdmit, may evict an expired session to free a seat, then takes one unit
 * of each requested feature. RemoveSession and RemoveExpiredSessions give the seat and units back.
 * SetLicense can swap the license while sessions are live. The lock is reentrant, so
 * RegisterSession can call CanAdmit, FindSession, RefreshSession and RemoveSession while it
 * already holds it.
 */
namespace App.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using App.Resources;
    using DistributedLicense.License;
    using DistributedLicense.Session;

    /// <summary>
    /// Tracks admitted sessions against the license seat count and, per feature id, how much of
    /// that feature is left. Members that change or read state take _sessionLock.
    /// </summary>
    internal class LicenseTracker
    {
        /// <summary>
        /// Bumped on each registration, re-registration of a known id included, and on each
        /// removal. GetState callers can compare it to see whether the session set changed.
        /// </summary>
        private long _sessionsVersion;
        private LicenseInfo _licenseInfo;
        private DateTime? _lastTimeoutRemove;
        /// <summary>
        /// Number of admitted sessions. It is compared with SeatCount on admission and never goes
        /// below zero on removal.
        /// </summary>
        private int _numberOfUses;

        /// <summary>
        /// Holds the units still available for each feature id. Only features whose license entry
        /// has a Quantity appear as keys.
        /// </summary>
        private IDictionary<int, int> _numberOfFeatureUses = new Dictionary<int, int>();
        /// <summary>
        /// Quantity for each feature id from the current license. SetLicense reads it to shift the
        /// remaining counts by the change in quantity.
        /// </summary>
        private IDictionary<int, int> _featureQuantities = new Dictionary<int, int>();

        private readonly List<SessionState> _sessions = new List<SessionState>();
        /// <summary>
        /// Zero when no license is set.
        /// </summary>
        public int SeatCount => _licenseInfo?.NumberOfSeats ?? 0;
        /// <summary>
        /// Set to UTC now each time CanAdmit refuses admission.
        /// </summary>
        public DateTime? LastRejection => _lastTimeoutRemove;
        public int ActiveSessionCount => _numberOfUses;

        private readonly object _sessionLock = new object();

        public LicenseTracker(LicenseInfo licenseInfo)
        {
            SetLicense(licenseInfo);
        }

        public LicenseInfo License()
        {
            return this._licenseInfo;
        }

        /// <summary>
        /// Returns one entry per quantity-limited feature, with its remaining count and the aliases
        /// of the sessions that requested it. The feature object is the first one with that id
        /// found across all products.
        /// </summary>
        public IReadOnlyList<FeatureState> GetFeatureStates()
        {
            lock (this._sessionLock)
            {
                if (_licenseInfo == null || _numberOfFeatureUses == null)
                {
                    return new FeatureState[0];
                }

                var features = _licenseInfo.Products.SelectMany(v => v.Features).ToList();
                return this._numberOfFeatureUses
                    .Select(v =>
                        new FeatureState(
                            features.First(x => x.Id == v.Key), v.Value,
                            this._sessions.Where(x => x.Context.Features.Any(f => f == v.Key))
                                .Select(x => x.Context.Alias).ToArray()))
                    .ToList();
            }
        }

        public void SetLicense(LicenseInfo licenseInfo)
        {
            lock (this._sessionLock)
            {
                _licenseInfo = licenseInfo;
                // Order matters: remaining counts are recomputed while _featureQuantities still
                // holds the previous license's quantities, and only then is that map replaced.
                // Example: old quantity 5 with 2 in use leaves 3; a new quantity of 8 gives 3 + (8 -
                // 5) = 6 left.
                this._numberOfFeatureUses = _licenseInfo?.Products == null
                    ? new Dictionary<int, int>()
                    : _licenseInfo.Products.SelectMany(v => v.Features)
                        .Where(v => v.Quantity.HasValue)
                        .Distinct(new FeatureComparer()).ToList()
                        .Select(v => this.FixFeatureState(v))
                        .ToDictionary(x => x.Item1, x => x.Item2);

                this._featureQuantities = _licenseInfo?.Products == null
                    ? new Dictionary<int, int>()
                    : _licenseInfo.Products.SelectMany(v => v.Features)
                        .Where(v => v.Quantity.HasValue)
                        .Distinct(new FeatureComparer()).ToList()
                        .Select(v => (v.Id, v.Quantity.Value))
                        .ToDictionary(x => x.Item1, x => x.Item2);
            }
        }

        /// <summary>
        /// Both branches give numberOfUsages + (new - old). Example: 3 left, old quantity 5, new
        /// quantity 4 gives 2.
        /// </summary>
        private int FixFeatureState(int numberOfUsages, int oldAllowedFeatures, int newAllowedFeatures)
        {
            if(newAllowedFeatures == oldAllowedFeatures)
            {
                return numberOfUsages;
            }
            else
            {
                var differenceInNumbers = newAllowedFeatures - oldAllowedFeatures;
                return numberOfUsages + differenceInNumbers;
            }
        }

        /// <summary>
        /// A feature not tracked before starts at its full quantity. A tracked feature with no
        /// recorded old quantity keeps its remaining count, because old and new are then equal.
        /// </summary>
        private (int, int) FixFeatureState(Feature feature)
        {
            var quantity = feature.Quantity.Value;
            return (feature.Id, this._numberOfFeatureUses.ContainsKey(feature.Id)
                ? this.FixFeatureState(
                    this._numberOfFeatureUses[feature.Id],
                    this._featureQuantities.ContainsKey(feature.Id) ? this._featureQuantities[feature.Id] : quantity,
                    quantity)
                : quantity);
        }

        /// <summary>
        /// The first item is a counter bumped on every registration and removal. The session list
        /// is a copy taken under the lock.
        /// </summary>
        public (long version, LicenseInfo licenseInfo, List<SessionState> sessions) GetState()
        {
            lock (this._sessionLock)
            {
                return (this._sessionsVersion, this._licenseInfo, this._sessions.ToList());
            }
        }

        /// <summary>
        /// Checks three things: the license is OK, every requested feature has a unit left, and a
        /// seat is free, an expired session exists, or the caller is refreshing a tracked session.
        /// A null features list skips the feature check.
        /// </summary>
        public bool CanAdmit(IReadOnlyCollection<int> features, SessionState refreshSession = null)
        {
            lock (this._sessionLock)
            {
                // Resolves the passed session by id, so only a session tracked here has its units
                // handed back for the check. Giving them back lets a session holding the last unit
                // of a feature ask for that feature again.
                refreshSession = refreshSession == null ? null : this.FindSession(refreshSession.Id);
                refreshSession?.Context.Features.ToList().ForEach(this.DecrementFeature);

                var valid = (this._licenseInfo?.IsOk ?? false) &&
                            (features == null || features.All(FeatureAllowed)) &&
                            (this._numberOfUses < this.SeatCount || this._sessions.Any(v => v.IsExpired()) || refreshSession != null);

                // Takes the units back, so the check leaves the counts as they were.
                refreshSession?.Context.Features.ToList().ForEach(this.IncrementFeature);

                if (valid == false)
                {
                    this._lastTimeoutRemove = DateTime.UtcNow;
                }

                return valid;
            }
        }

        public (string, IReadOnlyList<Product>) RegisterSession(SessionState session)
        {
            lock (this._sessionLock)
            {
                // Incremented before either branch, so refreshing a known session also changes the
                // version.
                this._sessionsVersion += 1;

                var existingSession = this.FindSession(session.Id);
                // For a known id, the old context's units are returned and the new context's units
                // taken. There is no seat check and no change to the seat count.
                if (existingSession != null)
                {
                    existingSession.Context.Features.ToList().ForEach(this.DecrementFeature);
                    session.Context.Features.ToList().ForEach(this.IncrementFeature);

                    existingSession.Context = session.Context;
                    // Updates the refresh time through RefreshSession, whose lookup also requires
                    // the license to be OK.
                    this.RefreshSession(existingSession.Id);

                    session = existingSession;
                }
                else
                {
                    if (this.CanAdmit(session.Context.Features) == false)
                    {
                        throw new InvalidOperationException(
                            "Уже не осталось мест для новых подключений"); //"No more seats left for new connections"
                    }

                    // With seats full and no refreshSession, CanAdmit only passed because some
                    // session is expired, so First finds one. Example: 3 seats and 3 sessions, one
                    // idle longer than MINUTES_TO_DISCONNECT: that one is removed and the new
                    // session takes its seat, leaving 3.
                    if (this._numberOfUses >= this.SeatCount)
                    {
                        var expiredSession = this._sessions.First(v => v.IsExpired());
                        this.RemoveSession(expiredSession.Id, silent: false);
                        Log2.LogDebug(
                            $"Logged out {expiredSession} in favour of newer session. Session timeout = {SessionState.MINUTES_TO_DISCONNECT} min.");
                    }

                    this._sessions.Add(session);
                    session.Context.Features.ToList().ForEach(this.IncrementFeature);
                    this._numberOfUses += 1;
                }

                // Each product is passed through WithExtractedFeatures with the session's feature
                // ids. The list is null when the license has no products. The returned id is that
                // of the stored session.
                var products = this._licenseInfo.Products?.Select(v => v.WithExtractedFeatures(session.Context.Features))
                    .ToList();

                return (session.Id, products);
            }
        }

        public bool HasSession(string sessionId)
        {
            lock (this._sessionLock)
            {
                return this._sessions.Any(v => v.Id == sessionId);
            }
        }

        public void RefreshSession(string sessionId)
        {
            lock (this._sessionLock)
            {
                // Finds the session only while the license is OK. The third argument is a delegate
                // that throws ArgumentException naming the id.
                SafeInvokeExtensions.TryInvoke(
                    this._sessions.FirstOrDefault(v => v.Id == sessionId && this._licenseInfo?.IsOk == true),
                    v => v.Refresh(),
                    () => { throw new ArgumentException(StringTable.GetString210() + sessionId + StringTable.GetString176()); },
                    null);
            }
        }

        public IReadOnlyList<SessionState> RemoveExpiredSessions()
        {
            lock (this._sessionLock)
            {
                // The first ToList snapshots the expired sessions before RemoveSession changes
                // _sessions. The second runs the removals inside the lock and returns the removed
                // sessions.
                return this._sessions.Where(v => v.IsExpired()).ToList().Select(this.DisconnectSession).ToList();
            }
        }

        public SessionState RemoveSession(string sessionId, bool silent = false)
        {
            lock (this._sessionLock)
            {
                // When found, the session's removal bumps the version, frees a seat and returns
                // one unit of each of its features. It is logged unless silent. The third argument
                // throws ArgumentException naming the id.
                return SafeInvokeExtensions.TryInvoke(
                        this._sessions.FirstOrDefault(v => v.Id == sessionId),
                        v =>
                        {
                            this._sessionsVersion += 1;
                            this._sessions.Remove(v);
                            this._numberOfUses = Math.Max(this._numberOfUses - 1, 0);
                            v.Context.Features.ToList().ForEach(this.DecrementFeature);

                            if (!silent)
                            {
                                Log2.LogDebug(
                                    $"Logged out {v}{(v.IsExpired() ? " because the timeout was exceeded." : string.Empty)}");
                            }

                            return v;
                        },
                        () => { throw new ArgumentException("Не удался выйти из сессии. Нода не найдена: " + sessionId + StringTable.GetString176()); },
                        null)
                    ;
            }
        }

        public SessionState FindSession(string sessionId)
        {
            lock (this._sessionLock)
            {
                return this._sessions.FirstOrDefault(v => v.Id == sessionId);
            }
        }

        /// <summary>
        /// Takes one unit from the remaining count. The id must already be a key of the map,
        /// because the indexer is read first.
        /// </summary>
        private void IncrementFeature(int featureId)
        {
            this._numberOfFeatureUses[featureId] -= 1;
        }

        /// <summary>
        /// Gives one unit back to the remaining count.
        /// </summary>
        private void DecrementFeature(int featureId)
        {
            this._numberOfFeatureUses[featureId] += 1;
        }

        private bool FeatureAllowed(int featureId)
        {
            // Features without a licensed quantity have no key, so they are never allowed.
            return this._numberOfFeatureUses.ContainsKey(featureId) && this._numberOfFeatureUses[featureId] > 0;
        }

        private SessionState DisconnectSession(SessionState session)
        {
            return this.RemoveSession(session.Id, false);
        }
    }
}
