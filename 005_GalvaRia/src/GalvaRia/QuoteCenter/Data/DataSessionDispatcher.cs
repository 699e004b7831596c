using System.Collections.Concurrent;
using System.Net;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Data;

/// <summary>
/// 协议会话分发基类。
/// 提供会话创建、路由、重连、登录和订阅状态聚合等通用能力。
/// </summary>
/// <typeparam name="DataRequestT">请求类型。</typeparam>
/// <typeparam name="DataResponseT">响应类型。</typeparam>
/// <typeparam name="DataSubscriptionT">订阅类型。</typeparam>
/// <typeparam name="DataPushJobT">推送类型。</typeparam>
/// <typeparam name="DataSessionT">会话类型。</typeparam>
internal abstract class DataSessionDispatcher<DataRequestT, DataResponseT, DataSubscriptionT, DataPushJobT, DataSessionT>
   where DataRequestT : DataRequest, new()
   where DataResponseT : DataResponse, new()
   where DataSubscriptionT : DataSubscription, new()
   where DataPushJobT : DataPushJob, new()
   where DataSessionT : DataSession<DataRequestT, DataResponseT, DataSubscriptionT, DataPushJobT>, new()
{
   /// <summary>
   /// 线程安全的会话集合
   /// </summary>
   internal ConcurrentDictionary<string, DataSessionT> SessionDictionary { get; } = new(StringComparer.Ordinal);

   /// <summary>
   /// 数据服务器组列表（主/备服务器配置）
   /// </summary>
   public List<App.QuoteAdapters.QuoteServer> DataServerGroups { get; set; } = [];

   /// <summary>
   /// Acquires request session.
   /// 获取请求连接SESSION
   /// </summary>
   /// <param name="request_string">request_string</param>
   /// <returns></returns>
   public abstract QuoteSessionRoutingPolicy.SessionRouteResult<DataSessionT> PickSession(ProtocolRequest request_string);

   /// <summary>
   /// 请求数据
   /// </summary>
   /// <param name="request_string">请求数据</param>
   /// <returns>响应数据报文</returns>
   internal async Task<DataResponseT> DispatchRequestAsync(ProtocolRequest request_string)
   {
      var route = PickSession(request_string);
      var session = route.Session;

      // With no routable session the caller gets an empty response rather than an exception.
      if (session == null)
      {
         return new DataResponseT();
      }

      // Records the selected session for request route capture.
      if (session is DataSessionV2 v2Diag)
      {
         QuoteRequestRouteCapture.RecordSelection(v2Diag.TagString);
      }

      var result = await session.RequestDataAsync(request_string);
      return result;
   }

   /// <summary>
   /// 批量请求数据
   /// </summary>
   /// <param name="requestString">请求数据</param>
   /// <returns>批量响应数据报文</returns>
   internal async Task<IReadOnlyList<DataResponseT>> DispatchBatchRequestAsync(ProtocolRequest requestString)
   {
      var route = PickSession(requestString);
      var session = route.Session;

      // With no routable session the batch result is an empty list.
      if (session == null)
      {
         return [];
      }

      // Records the selected session for request route capture.
      if (session is DataSessionV2 v2Diag)
      {
         QuoteRequestRouteCapture.RecordSelection(v2Diag.TagString);
      }

      var result = await session.RequestDataBatchAsync(requestString);
      return result;
   }

   /// <summary>
   /// 请求数据(已经有序列化好的Json)
   /// </summary>
   /// <param name="request_string">请求数据</param>
   /// <param name="JsonString">序列化好的Json</param>
   /// <returns>响应数据报文</returns>
   internal async Task<DataResponseT> DispatchRequestAsync(ProtocolRequest request_string, string JsonString)
   {
      var route = PickSession(request_string);
      var session = route.Session;

      if (session == null)
      {
         return new DataResponseT();
      }

      var result = await session.RequestDataAsync(request_string, JsonString);
      return result;
   }

   /// <summary>
   /// 订阅数据
   /// </summary>
   /// <param name="request_string">订阅请求</param>
   /// <returns>推送任务；无可用会话时标记为无效</returns>
   internal virtual DataPushJobT DispatchSubscriptionAsync(ProtocolRequest request_string)
   {
      var route = PickSession(request_string);
      var session = route.Session;

      // The push job is marked bad instead of returning null.
      if (session == null)
      {
         var pushJob = new DataPushJobT();
         pushJob.IsBad = true;
         return pushJob;
      }

      return session.SubscribeDataAsync(request_string);
   }

   /// <summary>
   /// Routing-table membership per session. Sessions registered without
   /// routing live in <see cref="SessionDictionary"/> only. Swapped with
   /// volatile writes so readers see a coherent snapshot without locking.
   /// </summary>
   private IReadOnlyDictionary<string, DataSessionT> _routingSessions = new Dictionary<string, DataSessionT>();
   /// <summary>
   /// Keyed by session instance, not by tag.
   /// </summary>
   private readonly ConcurrentDictionary<DataSessionT, QuoteReconnectSchedule> _reconnectSchedules = new();

   /// <summary>First session in the routing table.</summary>
   internal DataSessionT? FirstRoutingSession => RoutingSessions.Values.FirstOrDefault();

   protected IReadOnlyDictionary<string, DataSessionT> RoutingSessions =>
      Volatile.Read(ref _routingSessions);

   /// <summary>
   /// ToList takes a snapshot, so later online or offline changes do not alter the returned
   /// sequence.
   /// </summary>
   internal IEnumerable<DataSessionT> OfflinedSessions =>
      SessionDictionary.Where(kv => !kv.Value.IsOnline).Select(kv => kv.Value).ToList();

   internal IEnumerable<DataSessionT> OnlinedSessions =>
      SessionDictionary.Where(kv => kv.Value.IsOnline).Select(kv => kv.Value).ToList();

   /// <summary>
   /// Lazy: enumerates the live concurrent dictionary each time it is read.
   /// </summary>
   internal IEnumerable<DataSessionT> Sessions => SessionDictionary.Select(kv => kv.Value);

   private long _subscriptionRoutingVersion;
   private int _sessionGeneration;

   /// <summary>
   /// 公共事件
   /// </summary>
   internal event RequestedEventHandler? Requested;
   internal event ResponsedEventHandler? Responsed;
   internal event MarketInitialEventHandler? MarketInitialed;
   internal event Action<string, string>? KickUsers;

   /// <summary>
   /// Raised after a session has logged in successfully and is the active routing session for its tag.
   /// </summary>
   internal event Action<DataSessionT>? SessionConnected;

   /// <summary>
   /// Version number for the aggregate subscription routing of all sessions.
   /// Incremented whenever any session's subscription routing changes, a
   /// session is registered or removed, or sessions are restarted.
   /// </summary>
   internal long SubscriptionRoutingVersion => Interlocked.Read(ref _subscriptionRoutingVersion);

   protected DataSessionDispatcher()
   {
   }

   /// <summary>
   /// 获取所有会话
   /// </summary>
   /// <returns></returns>
   public IEnumerable<DataSessionT> GetAllSessions()
   {
      return SessionDictionary.Select(item => item.Value);
   }

   /// <summary>
   /// 获取订阅状态
   /// </summary>
   /// <returns></returns>
   public string GetSubscriptionStatus()
   {
      // Empty string when there are no sessions.
      var subscriptionStatusString = string.Empty;

      foreach (var keyValuePair in SessionDictionary)
      {
         var curSessionString = keyValuePair.Value.GetSubscriptionStatusSnapshot();


         subscriptionStatusString += curSessionString;
      }


      return subscriptionStatusString;
   }

   /// <summary>
   /// 启动 DataSessions
   /// </summary>
   internal async Task<bool> TryStartAllSessionsAsync(
      Func<App.QuoteAdapters.QuoteServer, bool>? shouldAwaitSessionLogin = null,
      string startupLabel = "startup")
   {
      // Close first: CloseSessions logs off whatever is still in SessionDictionary. Clearing first
      // would leave the old sessions connected.
      CloseSessions();
      SessionDictionary.Clear();
      Volatile.Write(ref _routingSessions, new Dictionary<string, DataSessionT>());

      OnSessionsStarting();
      // Bump the version so readers notice the reset even if no group registers a session.
      HandleSessionSubscriptionRoutingChanged();

      var gateLoginTasks = new List<Task<LoginResult>>();
      var deferredLoginTasks = new List<Task<LoginResult>>();
      var gateSessionTags = new List<string>();
      var deferredSessionTags = new List<string>();
      foreach (var serverGroup in DataServerGroups)
      {
         // The identity is the comma-joined service tags. A later group with identical tags is
         // skipped and shares the first session.
         var identity = string.Join(",", serverGroup.ServiceTags);
         if (!SessionDictionary.ContainsKey(identity))
         {
            var session = new DataSessionT
            {
               TagString = identity,
               CurrentServerGroup = serverGroup
            };

            RegisterSession(identity, session);
            var loginTask = _reconnectSchedules[session].ConnectInitiallyAsync(
               () => ConnectRoundAsync(session, CancellationToken.None),
               static result => result?.IsSuccess == true);
            // With no predicate, every group gates startup.
            var awaitSessionLogin = shouldAwaitSessionLogin is null || shouldAwaitSessionLogin(serverGroup);
            if (awaitSessionLogin)
            {
               gateLoginTasks.Add(loginTask);
               gateSessionTags.Add(identity);
            }
            else
            {
               deferredLoginTasks.Add(loginTask);
               deferredSessionTags.Add(identity);
            }
         }
      }

      if (deferredLoginTasks.Count > 0)
      {
         LogHelper.Quote.LogInfo(
            $"DataSessionDispatcher startup split: label={startupLabel}, gateSessions={string.Join(";", gateSessionTags)}, deferredSessions={string.Join(";", deferredSessionTags)}");
         // Fire-and-forget. The observer catches and logs its own exceptions, so a faulted
         // deferred login is not left unobserved.
         _ = ObserveDeferredLoginTasksAsync(deferredLoginTasks, deferredSessionTags, startupLabel);
      }

      // False when no group gates startup, including an empty DataServerGroups, even if deferred
      // logins later succeed.
      var allSuccessful = gateLoginTasks.Count > 0;
      if (allSuccessful)
      {
         // Waits for every gating login; a single failed or null result makes startup report
         // false.
         allSuccessful = (await Task.WhenAll(gateLoginTasks)).All(static result => result?.IsSuccess == true);
      }

      return allSuccessful;
   }

   /// <summary>
   /// Requests a switch of the session to the given endpoint through its reconnect schedule.
   /// Returns a failed login result when the session has no schedule.
   /// </summary>
   internal Task<LoginResult> SwitchSessionAsync(DataSessionT session, IPEndPoint endpoint)
   {
      // The generation is read when the switch is requested, not when the schedule runs it. A
      // switch queued before a restart is therefore refused.
      var generation = Volatile.Read(ref _sessionGeneration);
      if (!_reconnectSchedules.TryGetValue(session, out var schedule))
      {
         // No schedule means the session was unregistered or all sessions were closed.
         return Task.FromResult(new LoginResult(null));
      }

      return schedule.SwitchAsync(
         () => ConnectAtEndpointAsync(session, endpoint, generation, CancellationToken.None),
         static () => new LoginResult(null));
   }

   /// <summary>
   /// Whether the session may be reconnected. Derived dispatchers may restrict this.
   /// </summary>
   protected virtual bool CanReconnectSession(DataSessionT session)
   {
      return true;
   }

   private async Task<LoginResult> ConnectRoundAsync(DataSessionT session, CancellationToken token)
   {
      var group = session.CurrentServerGroup as App.QuoteAdapters.QuoteServer;
      if (group is null)
      {
         return new LoginResult(null);
      }

      var generation = Volatile.Read(ref _sessionGeneration);
      await group.GetDnsHostAddressesAsync(token);
      // Copy the resolved addresses so the loop walks a fixed list.
      var candidates = group.AddressList.ToArray();
      var lastResult = new LoginResult(null);
      foreach (var endpoint in candidates)
      {
         token.ThrowIfCancellationRequested();
         // Stop between endpoints once a restart has invalidated this round.
         if (generation != Volatile.Read(ref _sessionGeneration))
         {
            return new LoginResult(null);
         }

         lastResult = await ConnectAtEndpointAsync(session, endpoint, generation, token);
         if (lastResult?.IsSuccess == true)
         {
            return lastResult;
         }
      }

      // With no resolved addresses the loop never runs and the initial failed result is returned.
      return lastResult ?? new LoginResult(null);
   }

   /// <summary>
   /// Logs the session in at the given endpoint. A login that finishes after the
   /// sessions were restarted is logged off and reported as failed.
   /// </summary>
   private async Task<LoginResult> ConnectAtEndpointAsync(
      DataSessionT session,
      IPEndPoint endpoint,
      int generation,
      CancellationToken token)
   {
      token.ThrowIfCancellationRequested();
      if (generation != Volatile.Read(ref _sessionGeneration))
      {
         return new LoginResult(null);
      }

      var result = await LoginAtEndpointAsync(session, endpoint, token);
      // The sessions were restarted while this login was in flight. Log the session off so a
      // pre-restart connection cannot stay online, and report failure.
      if (generation != Volatile.Read(ref _sessionGeneration))
      {
         session.LogOff();
         return new LoginResult(null);
      }

      // SessionConnected fires only when the routing table maps this tag to this exact instance.
      // Sessions registered without routing never raise it, and neither does an instance that has
      // since been replaced under the same tag.
      if (result?.IsSuccess == true &&
          session.IsOnline &&
          !token.IsCancellationRequested &&
          RoutingSessions.TryGetValue(session.TagString, out var activeSession) &&
          ReferenceEquals(activeSession, session))
      {
         SessionConnected?.Invoke(session);
      }

      return result;
   }

   /// <summary>
   /// 通过指定端点开始连接并登录
   /// </summary>
   protected virtual Task<LoginResult> LoginAtEndpointAsync(DataSessionT session, IPEndPoint endpoint, CancellationToken token)
   {
      return session.LogoffAndLogin(endpoint);
   }

   private static async Task ObserveDeferredLoginTasksAsync(
      IReadOnlyCollection<Task<LoginResult>> deferredTasks,
      IReadOnlyCollection<string> deferredSessionTags,
      string startupLabel)
   {
      try
      {
         var deferredResults = await Task.WhenAll(deferredTasks);
         var successCount = deferredResults.Count(static result => result?.IsSuccess == true);
         var failedCount = deferredResults.Length - successCount;
         LogHelper.Quote.LogInfo(
            $"DataSessionDispatcher deferred login completed: label={startupLabel}, sessionCount={deferredResults.Length}, successCount={successCount}, failedCount={failedCount}, deferredSessions={string.Join(";", deferredSessionTags)}");
      }
      catch (Exception ex)
      {
         LogHelper.Quote.LogError($"DataSessionDispatcher deferred login observe failed: label={startupLabel}, error={ex}");
      }
   }


   /// <summary>
   /// Register session to hot structures (SessionDictionary + RoutingSessions volatile swap).
   /// </summary>
   protected void RegisterSession(string identity, DataSessionT session, bool includeInRouting = true)
   {
      session.Requested += (DataRequest request) => { Requested?.Invoke(request); };
      session.Responsed += (DataResponse response) => { Responsed?.Invoke(response); };
      session.MarketInitialed += (DataResponse response) => { MarketInitialed?.Invoke(response); };
      session.KickUsers += (message, tag) =>
      {
         // Reports the joined service tags of the session's current group, falling back to the tag
         // the session supplied.
         KickUsers?.Invoke(message, session.CurrentServerGroup?.ServiceTags != null
            ? string.Join(",", session.CurrentServerGroup.ServiceTags)
            : tag);
      };
      session.SubscriptionRoutingChanged += HandleSessionSubscriptionRoutingChanged;
      // The schedule must exist before TryStartAllSessionsAsync indexes
      // _reconnectSchedules[session]; that indexer throws for an unknown key.
      _reconnectSchedules[session] = new QuoteReconnectSchedule(null);

      SessionDictionary[identity] = session;

      if (includeInRouting)
      {
         // Copy-on-write: build a new dictionary from the current snapshot and publish it in one
         // volatile write. Readers holding the old snapshot keep a consistent view.
         var routingSessions = new Dictionary<string, DataSessionT>(RoutingSessions)
         {
            [identity] = session,
         };
         Volatile.Write(ref _routingSessions, routingSessions);
      }

      OnSessionRegistered(session);
      HandleSessionSubscriptionRoutingChanged();
   }

   /// <summary>
   /// Resets the session's reconnect schedule so that it does not reconnect on its own.
   /// </summary>
   protected void SuspendSessionReconnect(DataSessionT session)
   {
      if (_reconnectSchedules.TryGetValue(session, out var schedule))
      {
         schedule.Reset();
      }
   }

   /// <summary>
   /// Remove an auxiliary session from the session dictionary, close its reconnect schedule and log it off.
   /// Does not rebuild the routing table.
   /// </summary>
   protected void UnregisterAuxiliarySession(DataSessionT session)
   {
      // Removes only if the tag still maps to this instance. If another session holds the tag,
      // nothing else is done.
      if (!SessionDictionary.TryRemove(new KeyValuePair<string, DataSessionT>(session.TagString, session)))
      {
         return;
      }

      if (_reconnectSchedules.TryRemove(session, out var schedule))
      {
         schedule.Close();
      }

      session.SubscriptionRoutingChanged -= HandleSessionSubscriptionRoutingChanged;
      // Removing a session counts as a routing change.
      HandleSessionSubscriptionRoutingChanged();

      session.LogOff();
   }

   internal void ScheduleReconnects(
      Func<App.QuoteAdapters.QuoteServer, bool> isMainGroup,
      Func<bool> canReconnect,
      Func<CancellationToken, Task> refreshPassport,
      Action onRoundCompleted)
   {
      foreach (var item in _reconnectSchedules)
      {
         var session = item.Key;
         var schedule = item.Value;
         // Only offline sessions that this dispatcher allows to reconnect get a schedule started.
         if (session.IsOnline || !CanReconnectSession(session))
         {
            continue;
         }

         if (session.CurrentServerGroup is not App.QuoteAdapters.QuoteServer group)
         {
            continue;
         }

         schedule.StartIfNeeded(
            isMainGroup(group),
            () => !session.IsOnline && canReconnect() && CanReconnectSession(session),
            async (previousRoundFailed, token) =>
            {
               // The passport is refreshed before every round, not only after failures.
               await refreshPassport(token);
               token.ThrowIfCancellationRequested();

               // After a failed round the group's V2 system is resolved again
               // before the next connect; subscription lanes skip this.
               if (previousRoundFailed && session is not DataSessionV2 { IsSubscriptionLane: true })
               {
                  await group.ResolveV2SystemAfterFailedRoundAsync(token);
               }

               var result = await ConnectRoundAsync(session, token);
               // A cancelled round skips onRoundCompleted.
               token.ThrowIfCancellationRequested();
               onRoundCompleted();
               // A null result counts as a failed round.
               return result?.IsSuccess == true;
            },
            delay => LogHelper.Quote.LogInfo(
               $"Quote reconnect round failed: tag={session.TagString}, nextDelayMs={(long)delay.TotalMilliseconds}"),
            ex => LogHelper.Quote.LogError($"Quote reconnect failed: tag={session.TagString}, error={ex.GetType().Name}: {ex.Message}"));
      }
   }

   internal void ResetReconnects()
   {
      foreach (var schedule in _reconnectSchedules.Values)
      {
         schedule.Reset();
      }
   }

   /// <summary>
   /// Derived classes add their own resets here (subscriptions, push jobs).
   /// </summary>
   protected virtual void OnSessionsStarting()
   {
   }

   /// <summary>
   /// Derived classes hook after a session has been registered.
   /// </summary>
   protected virtual void OnSessionRegistered(DataSessionT session)
   {
   }

   /// <summary>
   /// Invalidates the current session generation, closes all reconnect schedules
   /// and logs off every session. Derived dispatchers may override for extra cleanup.
   /// </summary>
   internal virtual void CloseSessions()
   {
      // Bump the generation before closing anything. Rounds and endpoint logins already running
      // captured the old value, so they stop trying endpoints, and a login that finishes during or
      // after this close is logged off instead of staying online.
      Interlocked.Increment(ref _sessionGeneration);
      foreach (var schedule in _reconnectSchedules.Values)
      {
         schedule.Close();
      }

      _reconnectSchedules.Clear();

      foreach (var session in GetAllSessions())
      {
         session.LogOff();
      }
   }

   private void HandleSessionSubscriptionRoutingChanged()
   {
      // Interlocked so concurrent routing-change notifications never lose an increment.
      Interlocked.Increment(ref _subscriptionRoutingVersion);
   }
}
