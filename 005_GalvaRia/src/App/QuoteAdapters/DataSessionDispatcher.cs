/*
 * Keeps one data session per distinct comma-joined service-tag string, rebuilt from
 * DataServerGroups on every LoginAllAsync pass. Requests and subscriptions go through the abstract
 * FindSession overloads, which pick the session. When no session is found, the call returns an
 * empty response or a push job marked bad instead of throwing. Events from each session are
 * re-raised through the dispatcher's own events, and every routing change bumps a shared version
 * counter.
 */
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;

namespace App.QuoteAdapters;

internal abstract class DataSessionDispatcher<T, U, R, P, S>
    where T : DataRequest, new()
    where U : DataResponse, new()
    where R : DataSubscription, new()
    where P : DataPushJob, new()
    where S : DataSession<T, U, R, P>, new()
{
    /// <summary>
    /// Replaced as a whole by the DataServerGroups setter; it only takes effect on the next
    /// LoginAllAsync, which reads it to build sessions.
    /// </summary>
    private List<QuoteServer> _dataServerGroups = new();

    /// <summary>
    /// 登录者 Tag集合
    /// </summary>
    private readonly Dictionary<string, S> _sessionDictionary = new();
    /// <summary>
    /// Changed only through Interlocked, so sessions can raise routing changes from any thread;
    /// callers compare two reads to see whether routing changed in between.
    /// </summary>
    private long _subscriptionRoutingVersion;

    /// <summary>
    /// DataRequest Event
    /// </summary>
    internal event RequestedEventHandler? Requested;

    /// <summary>
    /// DataResponse Event
    /// </summary>
    internal event ResponsedEventHandler? Responsed;

    /// <summary>
    /// MarketState Event
    /// </summary>
    internal event MarketInitialEventHandler? MarketInitialed;

    /// <summary>
    /// Kick off User Event
    /// </summary>
    internal event Action<string, string>? KickUsers;

    /// <summary>
    /// ToList copies the filtered sessions, so later changes to the dictionary do not affect the
    /// returned sequence.
    /// </summary>
    internal IEnumerable<S> OfflinedSessions =>
        _sessionDictionary.Where(kv => !kv.Value.IsOnline).Select(kv => kv.Value).ToList();

    internal IEnumerable<S> OnlinedSessions =>
        _sessionDictionary.Where(kv => kv.Value.IsOnline).Select(kv => kv.Value).ToList();

    /// <summary>
    /// Unlike the online and offline views, this is a lazy view over the live dictionary and is not
    /// copied.
    /// </summary>
    internal IEnumerable<S> Sessions => _sessionDictionary.Select(kv => kv.Value);

    internal long SubscriptionRoutingVersion => Interlocked.Read(ref _subscriptionRoutingVersion);

    public List<QuoteServer> DataServerGroups
    {
        get { return _dataServerGroups; }
        set { _dataServerGroups = value; }
    }

    internal Dictionary<string, S> SessionDictionary => _sessionDictionary;

    /// <summary>
    /// The returned result's Session can be null; the string-based request methods below check for
    /// that.
    /// </summary>
    public abstract SessionRouter.SessionRouteResult<S> FindSession(string serviceMarker);

    /// <summary>
    /// Routes a request built by the QuoteCore builders, whose text is not readable here.
    /// </summary>
    public abstract S? FindSession(ProtocolRequest request);

    /// <summary>
    /// The login of each new session starts at once, but only gate sessions are awaited. Example:
    /// with three groups and a predicate true for one, the call waits for that one only. It returns
    /// true only when every awaited login succeeded, and also returns true when there are no
    /// groups.
    /// </summary>
    internal async Task<bool> LoginAllAsync(Func<QuoteServer, bool>? shouldAwaitSessionLogin = null, string label = "startup")
    {
        // Earlier sessions have their event handlers detached before the dictionary is cleared,
        // so they can no longer raise events here.
        foreach (var oldSession in SessionDictionary.Values)
        {
            oldSession.Requested -= OnRequested;
            oldSession.Responsed -= OnResponsed;
            oldSession.MarketInitialed -= OnMarketInitialed;
            oldSession.KickUsers -= OnKickUsers;
            oldSession.SubscriptionRoutingChanged -= OnSubscriptionRoutingChanged;
        }
        SessionDictionary.Clear(); // 清空现有字典

        var loginTasks = new List<Task<LoginResult>>();
        var deferredLoginTasks = new List<Task<LoginResult>>();
        var gateSessionTags = new List<string>();
        var deferredSessionTags = new List<string>();
        foreach (var iDataServer in DataServerGroups)
        {
            // Endpoints are resolved one group at a time, before the group's tags are read. Tags
            // ["A","B"] become the key "A,B".
            await iDataServer.ResolveEndpointsAsync();
            var tagString = string.Join(",", iDataServer.ServiceTags);
            // A later group whose joined tags match an earlier one gets no session of its own.
            if (!SessionDictionary.ContainsKey(tagString))
            {
                var dataSession = new S
                {
                    TagString = tagString,
                    CurrentServerGroup = iDataServer
                };
                dataSession.Requested += OnRequested;
                dataSession.Responsed += OnResponsed;
                dataSession.MarketInitialed += OnMarketInitialed;
                dataSession.KickUsers += OnKickUsers;
                dataSession.SubscriptionRoutingChanged += OnSubscriptionRoutingChanged;
                SessionDictionary.Add(tagString, dataSession);

                // The task is created before the gate decision, so deferred logins run
                // concurrently with gate logins.
                var loginTask = dataSession.LoginNextAsync();
                if (shouldAwaitSessionLogin == null || shouldAwaitSessionLogin(iDataServer))
                {
                    loginTasks.Add(loginTask);
                    gateSessionTags.Add(tagString);
                }
                else
                {
                    deferredLoginTasks.Add(loginTask);
                    deferredSessionTags.Add(tagString);
                }
            }
        }

        // If the predicate rejected every session, all of them become gate sessions, so startup
        // still waits for at least one login.
        if (loginTasks.Count == 0 && deferredLoginTasks.Count > 0)
        {
            LogHelper.Quote.LogWarn(
                $"DataSessionDispatcher startup gate fallback to all sessions: label={label}, deferredSessions={string.Join(";", deferredSessionTags)}");
            loginTasks.AddRange(deferredLoginTasks);
            gateSessionTags.AddRange(deferredSessionTags);
            deferredLoginTasks.Clear();
            deferredSessionTags.Clear();
        }

        // 启动后不等待延迟会话，避免未 ready 时阻塞全局服务端 ready。
        if (deferredLoginTasks.Count > 0)
        {
            LogHelper.Quote.LogInfo(
                $"DataSessionDispatcher startup split: label={label}, gateSessions={string.Join(";", gateSessionTags)}, deferredSessions={string.Join(";", deferredSessionTags)}");
            // Deliberately not awaited; the observer catches and logs every outcome, so failures
            // in deferred logins are not left unobserved.
            _ = ObserveDeferredLoginTasksAsync(deferredLoginTasks, deferredSessionTags, label);
        }

        var loginResults = await Task.WhenAll(loginTasks);
        // A null result counts as a failure, like an unsuccessful one.
        return loginResults.All(p => p?.IsSuccess == true);
    }

    internal async Task<U> RequestAsync(string dataName)
    {
        // Routes by the data name itself; an unknown route yields a fresh default U rather than an
        // error.
        var session = FindSession(dataName).Session;
        if (session == null)
            return new U();
        return await session.RequestDataAsync(dataName);
    }

    internal async Task<IReadOnlyList<U>> RequestBatchAsync(string dataName)
    {
        var session = FindSession(dataName).Session;
        if (session == null)
            return Array.Empty<U>();
        return await session.RequestDataBatchAsync(dataName);
    }

    internal async Task<U> RequestWithArgsAsync(string dataName, string requestArgument)
    {
        var session = FindSession(dataName).Session;
        if (session == null)
            return new U();
        return await session.RequestDataAsync(dataName, requestArgument);
    }

    internal async Task<U> RequestAsync(ProtocolRequest request)
    {
        var session = FindSession(request);
        if (session == null)
            return new U();
        return await session.RequestDataAsync(request);
    }

    internal async Task<IReadOnlyList<U>> RequestBatchAsync(ProtocolRequest request)
    {
        var session = FindSession(request);
        if (session == null)
            return Array.Empty<U>();
        return await session.RequestDataBatchAsync(request);
    }

    internal P SubscribeData(ProtocolRequest request)
    {
        var session = FindSession(request);
        if (session == null)
            return new P { IsBad = true };
        return session.SubscribeDataAsync(request);
    }

    internal P SubscribeData(string sp)
    {
        var session = FindSession(sp).Session;
        if (session == null)
            return new P { IsBad = true };
        return session.SubscribeDataAsync(sp);
    }

    /// <summary>
    /// Snapshots are appended in dictionary enumeration order with no separator between them. With
    /// no sessions the result is an empty string.
    /// </summary>
    public string GetSubscriptionStatus()
    {
        var result = string.Empty;
        foreach (var session in SessionDictionary)
        {
            var snapshot = session.Value.GetSubscriptionStatusSnapshot();
            result += snapshot;
        }
        return result;
    }

    public IEnumerable<S> GetAllSessions()
    {
        return SessionDictionary.Select(item => item.Value); // 提供只读访问
    }

    /// <summary>
    /// Failed count is total minus successes, so null results fall into failed. Example: 3 results
    /// with 2 successes logs successCount=2 and failedCount=1.
    /// </summary>
    private static async Task ObserveDeferredLoginTasksAsync(IReadOnlyCollection<Task<LoginResult>> tasks, IReadOnlyCollection<string> tags, string label)
    {
        try
        {
            var results = await Task.WhenAll(tasks);
            var successCount = results.Count(p => p?.IsSuccess == true);
            var failedCount = results.Length - successCount;
            LogHelper.Quote.LogInfo(
                $"DataSessionDispatcher deferred login completed: label={label}, sessionCount={results.Length}, successCount={successCount}, failedCount={failedCount}, deferredSessions={string.Join(";", tags)}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"DataSessionDispatcher deferred login observe failed: label={label}, error={ex}");
        }
    }

    /// <summary>
    /// Relays a session's event unchanged. Sessions from an earlier login pass are detached first,
    /// so only current sessions reach these handlers.
    /// </summary>
    private void OnRequested(DataRequest dataRequest)
    {
        Requested?.Invoke(dataRequest);
    }

    private void OnResponsed(DataResponse dataResponse)
    {
        Responsed?.Invoke(dataResponse);
    }

    private void OnMarketInitialed(DataResponse dataResponse)
    {
        MarketInitialed?.Invoke(dataResponse);
    }

    private void OnKickUsers(string user, string session)
    {
        KickUsers?.Invoke(user, session);
    }

    private void OnSubscriptionRoutingChanged()
    {
        // Only counts changes; it does not record which session's routing changed.
        Interlocked.Increment(ref _subscriptionRoutingVersion);
    }
}
