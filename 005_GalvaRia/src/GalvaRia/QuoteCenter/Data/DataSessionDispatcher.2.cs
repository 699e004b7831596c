/*
 * Splits realtime quote subscriptions for the V2 protocol across a primary session and extra
 * "realtime-N" lane sessions, within a field budget per server group and market.
 * DispatchRealtimeSubscription reserves that budget, sends one request per fragment, tracks each
 * job by lane and keeps its request so it can be resent after a reconnect. It returns one
 * composite lease whose stop undoes the reservation. A close flag and a generation counter, both
 * read under one gate, let logins and group switches that finish after a close or restart log off
 * their sessions and report failure. The V3 dispatcher only routes requests.
 */
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.Logging;
using GalvaRia.Util;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace GalvaRia.QuoteCenter.Data
{
    internal class DataSessionDispatcherV2 : DataSessionDispatcher<DataRequestV2, DataResponseV2, DataSubscriptionV2, DataPushJob, DataSessionV2>
    {
        /// <summary>
        /// Guards every field below; the gate is re-entered by nested calls such as
        /// IsRequiredSession and ReplayRealtimeSubscriptions.
        /// </summary>
        private readonly Lock _allocationGate = new();
        /// <summary>
        /// One budget per (server group, market), created on first use and dropped on close.
        /// </summary>
        private readonly Dictionary<(App.QuoteAdapters.QuoteServer Group, string Market), RealtimeSessionFieldBudget> _budgets = new();
        private readonly HashSet<DataPushJob> _leases = [];
        /// <summary>
        /// Fragment jobs per session, the primary included. A lane session counts as required only
        /// while it has an entry here.
        /// </summary>
        private readonly Dictionary<DataSessionV2, HashSet<DataPushJob>> _laneJobs = new();
        /// <summary>
        /// Holds the validated request behind each job in _laneJobs. Both maps gain and lose a job
        /// together, which the indexer lookup in ReplayRealtimeSubscriptions relies on.
        /// </summary>
        private readonly Dictionary<DataPushJob, ProtocolRequest> _laneRequests = new();
        private bool _closed;
        /// <summary>
        /// Raised by every close, so async work that captured an older value can tell it is stale.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Invoked for each fragment job before its IsBad check, so it also sees jobs that fail.
        /// </summary>
        internal Action<DataPushJob>? RealtimeFragmentRegistered { get; set; }
        internal DataPushJob DispatchRealtimeSubscription(ProtocolRequest request, IReadOnlyList<string> codes, IEnumerable<uint> fieldIds)
        {
            using (_allocationGate.EnterScope())
            {
                var primary = PickSession(request).Session;
                // Fails when the dispatcher is closed, routing finds no primary, the primary has
                // no data server group, or the request has no market.
                if (_closed || primary?.CurrentDataServerGroup is not { } group || !request.HasMarket)
                    return new DataPushJob { IsBad = true };

                string market = request.Market;
                var budgetKey = (group, market);
                if (!_budgets.TryGetValue(budgetKey, out var budget))
                    _budgets[budgetKey] = budget = new RealtimeSessionFieldBudget();
                // A null reservation means the field ids do not fit the budget. Each fragment
                // pairs a lane index (0 is the primary) with the fields sent on that lane.
                var reservation = budget.Reserve(fieldIds);
                if (reservation is null)
                {
                    LogHelper.Quote.LogError($"Realtime session budget exhausted: market={market}, maxSessions={4}");
                    return new DataPushJob { IsBad = true };
                }

                var jobs = new List<DataPushJob>();
                // Every return before this becomes true, including validation failures and bad
                // jobs, makes the finally block stop the fragments created so far and release the
                // reservation.
                bool accepted = false;
                try
                {
                    foreach (var fragment in reservation)
                    {
                        var fragmentRequest = ProtocolV2SubscriptionBuilders.Realtime(market, codes, fragment.Value);
                        // A rejected fragment is recorded with no job and a false outcome. Any
                        // fragments already sent are undone by the finally block.
                        if (!fragmentRequest.TryValidate("v2-subscription", out var validationError))
                        {
                            LogHelper.Quote.LogError($"QuoteCenter realtime subscription rejected: reason={validationError}");
                            RealtimeSubscriptionDiagnostics.RecordProtocol(fragmentRequest, codes, fragment.Value, null, false);
                            return new DataPushJob { IsBad = true };
                        }
                        var lane = GetOrCreateLane(primary, group, fragment.Key, out bool created);
                        var job = lane.SubscribeDataAsync(fragmentRequest);
                        jobs.Add(job);
                        _laneRequests.Add(job, fragmentRequest);
                        if (!_laneJobs.TryGetValue(lane, out var laneJobs))
                            _laneJobs[lane] = laneJobs = [];
                        laneJobs.Add(job);
                        RealtimeFragmentRegistered?.Invoke(job);
                        RealtimeSubscriptionDiagnostics.RecordProtocol(fragmentRequest, codes, fragment.Value, job, true);
                        // The bad job is already in jobs and both maps, so the cleanup stops it
                        // and removes its entries.
                        if (job.IsBad)
                            return new DataPushJob { IsBad = true };
                        // Only a newly made lane is logged in here, using the primary's endpoint.
                        // Otherwise it waits for the reconnect path, which CanReconnectSession
                        // allows only while a primary of the same group is online.
                        if (created && primary.IsOnline)
                            _ = LoginLaneAsync(lane, primary.ConnectedEndPoint!, _generation);
                    }

                    // Declared first so the stop callback can refer to the lease it belongs to.
                    DataPushJob? lease = null;
                    lease = new CompositeDataPushJob(jobs, () =>
                    {
                        using (_allocationGate.EnterScope())
                        {
                            // Releases into the captured budget object, which works even after
                            // CloseSessions has cleared _budgets.
                            budget.Release(reservation);
                            _leases.Remove(lease!);
                            RemoveFragments(jobs);
                        }
                    });
                    _leases.Add(lease);
                    accepted = true;
                    return lease;
                }
                finally
                {
                    if (!accepted)
                    {
                        foreach (var job in jobs)
                            job.Stop();
                        budget.Release(reservation);
                        RemoveFragments(jobs);
                    }
                }
            }
        }

        /// <summary>
        /// Lane 0 is the primary itself. For lane 2 of a primary tagged "sh" the tag is
        /// "sh/realtime-2". An existing lane with tracked jobs, or one online or connecting, is
        /// reused. Any other existing lane is unregistered and replaced by a new unpersisted
        /// session, with created set.
        /// </summary>
        private DataSessionV2 GetOrCreateLane(DataSessionV2 primary, App.QuoteAdapters.QuoteServer group, int lane, out bool created)
        {
            created = false;
            if (lane == 0) return primary;
            var tag = $"{primary.TagString}/realtime-{lane}";
            if (SessionDictionary.TryGetValue(tag, out var existing))
            {
                if (_laneJobs.ContainsKey(existing) || existing.IsOnline || existing.IsConnecting)
                    return existing;
                UnregisterAuxiliarySession(existing);
            }
            var session = new DataSessionV2
            {
                TagString = tag,
                CurrentServerGroup = group,
                IsSubscriptionLane = true
            };
            RegisterSession(tag, session, persist: false);
            created = true;
            return session;
        }

        /// <summary>
        /// Runs without being awaited. On success it resends the lane's tracked requests. The
        /// finally block logs the lane off if a close happened, the generation moved on, or the tag
        /// now maps to a different session.
        /// </summary>
        private async Task LoginLaneAsync(DataSessionV2 session, IPEndPoint endpoint, int generation)
        {
            try
            {
                var result = await session.ConnectManagedAsync(endpoint);
                if (result?.IsSuccess == true)
                    ReplayRealtimeSubscriptions(session);
                LogHelper.Quote.LogInfo($"Realtime session lane login: lane={session.TagString}, success={result?.IsSuccess ?? false}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Realtime session lane login failed: lane={session.TagString}, error={ex.GetType().Name}");
            }
            finally
            {
                using (_allocationGate.EnterScope())
                    if (_closed || generation != _generation || !IsRegisteredLane(session))
                        session.LogOff();
            }
        }

        protected override void OnSessionsStarting()
        {
            using (_allocationGate.EnterScope())
                _closed = false;
        }

        internal override void CloseSessions()
        {
            DataPushJob[] leases;
            using (_allocationGate.EnterScope())
            {
                // Flags and maps are reset under the gate, while leases are stopped after it is
                // released. Their stop callbacks then find empty maps and only release
                // reservations.
                _closed = true;
                _generation++;
                leases = _leases.ToArray();
                _leases.Clear();
                _budgets.Clear();
                _laneJobs.Clear();
                _laneRequests.Clear();
            }
            foreach (var lease in leases)
                lease.Stop();
            base.CloseSessions();
        }

        /// <summary>
        /// Switches every session sharing the primary's server group to the endpoint. Idle lanes
        /// are unregistered instead of switched.
        /// </summary>
        internal async Task<LoginResult> SwitchGroupAsync(DataSessionV2 primary, IPEndPoint endpoint)
        {
            DataSessionV2[] sessions;
            int generation;
            using (_allocationGate.EnterScope())
            {
                if (_closed)
                    return new LoginResult(null);
                generation = _generation;
                var group = GetAllSessions()
                    .Where(session => ReferenceEquals(session.CurrentServerGroup, primary.CurrentServerGroup))
                    .ToArray();
                sessions = group.Where(IsRequiredSession).ToArray();
                foreach (var auxiliary in group.Where(session => !IsRequiredSession(session)))
                    UnregisterAuxiliarySession(auxiliary);
            }
            // All switches run at once, outside the gate.
            var results = await Task.WhenAll(sessions.Select(session => SwitchSessionAsync(session, endpoint)));
            using (_allocationGate.EnterScope())
            {
                if (_closed || generation != _generation)
                    return new LoginResult(null);
                // A lane that lost its jobs during the switch no longer counts. The first failure
                // among the sessions still required is returned, and a null result becomes an
                // empty LoginResult.
                for (int i = 0; i < sessions.Length; i++)
                    if (IsRequiredSession(sessions[i]) && results[i]?.IsSuccess != true)
                        return results[i] ?? new LoginResult(null);
                return primary.CurrentLoginResult;
            }
        }

        /// <summary>
        /// When a lane's last job goes, its map entry is removed. A subscription lane that is
        /// online and not connecting has reconnects suspended; any other lane is unregistered. The
        /// primary is never removed here.
        /// </summary>
        private void RemoveFragments(IEnumerable<DataPushJob> jobs)
        {
            foreach (var job in jobs)
            {
                _laneRequests.Remove(job);
                if (job.Session is DataSessionV2 lane && _laneJobs.TryGetValue(lane, out var laneJobs))
                {
                    laneJobs.Remove(job);
                    if (laneJobs.Count == 0)
                    {
                        _laneJobs.Remove(lane);
                        if (lane.IsSubscriptionLane)
                        {
                            if (lane.IsOnline && !lane.IsConnecting)
                                SuspendSessionReconnect(lane);
                            else
                                UnregisterAuxiliarySession(lane);
                        }
                    }
                }
            }
        }

        internal bool IsRequiredSession(DataSessionV2 session)
        {
            if (!session.IsSubscriptionLane)
                return true;
            using (_allocationGate.EnterScope())
                return _laneJobs.ContainsKey(session);
        }

        /// <summary>
        /// True only when the tag still maps to this exact instance, so a replaced lane with the
        /// same tag fails.
        /// </summary>
        private bool IsRegisteredLane(DataSessionV2 session)
            => SessionDictionary.TryGetValue(session.TagString, out var existing) && ReferenceEquals(existing, session);

        /// <summary>
        /// Primaries may always reconnect. A lane may reconnect only when it is not already
        /// connecting, still has jobs, and some routing session of the same group is online.
        /// </summary>
        protected override bool CanReconnectSession(DataSessionV2 session)
            => !session.IsSubscriptionLane ||
               (!session.IsConnecting && IsRequiredSession(session) && RoutingSessions.Values.Any(primary =>
                   ReferenceEquals(primary.CurrentServerGroup, session.CurrentServerGroup) && primary.IsOnline));

        protected override async Task<LoginResult> LoginAtEndpointAsync(
            DataSessionV2 session,
            IPEndPoint endpoint,
            CancellationToken token)
        {
            int generation;
            Task<LoginResult> connection;
            using (_allocationGate.EnterScope())
            {
                // Starts the connect under the gate so a close cannot slip in between the check
                // and the start. The await happens outside the gate.
                if (_closed || !IsRequiredSession(session))
                    return new LoginResult(null);
                generation = _generation;
                connection = session.ConnectManagedAsync(endpoint, token);
            }
            var result = await connection;
            using (_allocationGate.EnterScope())
            {
                // A login that finishes after a close, a restart or a lane replacement is logged
                // off and reported as a failure.
                if (_closed || generation != _generation || (session.IsSubscriptionLane && !IsRegisteredLane(session)))
                {
                    session.LogOff();
                    return new LoginResult(null);
                }
                if (result?.IsSuccess == true)
                    ReplayRealtimeSubscriptions(session);
            }
            return result;
        }

        /// <summary>
        /// Resends one request per distinct shared push key among the session's tracked jobs. The
        /// job returned by each resend is stopped right away, and the tracked jobs stay those the
        /// leases hold.
        /// </summary>
        private void ReplayRealtimeSubscriptions(DataSessionV2 session)
        {
            using (_allocationGate.EnterScope())
            {
                if (_closed || !_laneJobs.TryGetValue(session, out var jobs))
                    return;
                foreach (var request in jobs
                    .DistinctBy(job => job.Subscription.PushKey.SharedKey)
                    .Select(job => _laneRequests[job])
                    .ToArray())
                {
                    session.SubscribeDataAsync(request).Stop();
                }
            }
        }

        public override QuoteSessionRoutingPolicy.SessionRouteResult<DataSessionV2> PickSession(ProtocolRequest request_string)
            => QuoteSessionRoutingPolicy.PickV2(request_string, RoutingSessions);
    }

    internal class DataSessionDispatcherV3 : DataSessionDispatcher<DataRequestV3, DataResponseV3, DataSubscriptionV3, DataPushJob, DataSessionV3>
    {
        public override QuoteSessionRoutingPolicy.SessionRouteResult<DataSessionV3> PickSession(ProtocolRequest request_string)
            => QuoteSessionRoutingPolicy.PickV3(request_string, RoutingSessions);
    }
}
