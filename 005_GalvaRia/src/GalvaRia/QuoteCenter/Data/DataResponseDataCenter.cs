/*
 * Queues push-type quote responses and delivers them, one at a time in arrival order, to the push
 * jobs of subscribed sessions. CachePushDataResponse writes into an unbounded channel. A single
 * long-running loop, started once by StartPushTask, drains that channel through ProcessPush. For a
 * response with a shared push key, an index for each protocol maps the key to session tags. The
 * index is trusted only while its stored routing version equals the dispatcher's current
 * SubscriptionRoutingVersion and every tag still resolves.
 */
using App.QuoteAdapters;
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace GalvaRia.QuoteCenter.Data
{
    /// <summary>
    /// 行情响应数据中心
    /// </summary>
    /// <remarks>
    /// 推送响应采用无界通道串行消费。</remarks>
    public class DataResponseDataCenter
    {
        #region 静态字段

        private static DataResponseDataCenter instance;
        private static object syncRoot = new object();

        #endregion

        #region 静态方法
        /// <summary>
        /// 单例
        /// </summary>
        public static DataResponseDataCenter GetInstance()
        {
            // Double-checked locking takes the lock only while the instance is missing. The inner
            // check stops two threads that both saw null from creating two instances.
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new DataResponseDataCenter();
                    }
                }
            }
            return instance;
        }

        #endregion

        #region 私有字段

        private int pushTaskStarted = 0;
        /// <summary>
        /// SingleReader matches the one consume loop, and any number of threads may write. With
        /// synchronous continuations off, TryWrite never runs the reader's continuation on the
        /// writer's thread.
        /// </summary>
        private readonly Channel<DataResponse> pushChannel = Channel.CreateUnbounded<DataResponse>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        /// <summary>
        /// Maps a shared push key to the tags of the sessions found for it and the routing version
        /// they were found under.
        /// </summary>
        private readonly ConcurrentDictionary<string, PushRouteIndexEntry> v2RouteIndex = new ConcurrentDictionary<string, PushRouteIndexEntry>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, PushRouteIndexEntry> v3RouteIndex = new ConcurrentDictionary<string, PushRouteIndexEntry>(StringComparer.Ordinal);
        #endregion

        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        private DataResponseDataCenter()
        {
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 缓存推送型行情响应
        /// </summary>
        /// <param name="dataResponse">数据响应对象</param>
        public void CachePushDataResponse(DataResponse dataResponse)
        {
            if (dataResponse.IsPushResponse == false)
            {
                return;
            }
            // An unbounded channel rejects a write only after its writer has been completed. In
            // that case the response is logged and lost.
            if (pushChannel.Writer.TryWrite(dataResponse) == false)
            {
                LogHelper.Quote.LogError("DataResponseDataCenter CachePushDataResponse failed: channel write rejected.");
            }
        }

        /// <summary>
        /// 启动推送
        /// </summary>
        public void StartPushTask()
        {
            // Exchange sets the flag and returns the old value in one step, so only one of several
            // concurrent callers sees 0 and starts the loop.
            if (Interlocked.Exchange(ref pushTaskStarted, 1) == 1)
            {
                return;
            }

            // LongRunning gives the loop a dedicated thread. Unwrap turns StartNew's Task<Task>
            // into the loop's own task, which is then discarded.
            _ = Task.Factory.StartNew(RunPushLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }
        #endregion

        #region 私有方法

        private Task RunPushLoop()
        {
            return ConsumePushAsync(pushChannel.Reader);
        }

        private async Task ConsumePushAsync(ChannelReader<DataResponse> reader)
        {
            while (true)
            {
                try
                {
                    while (reader.TryRead(out DataResponse response))
                    {
                        ProcessPush(response);
                    }
                    // WaitToReadAsync returns false only when the channel is completed and empty,
                    // which is the only way out of the loop.
                    if (await reader.WaitToReadAsync().ConfigureAwait(continueOnCapturedContext: false) == false)
                    {
                        break;
                    }
                    while (reader.TryRead(out DataResponse response))
                    {
                        ProcessPush(response);
                    }
                }
                catch (Exception exception)
                {
                    // The exception is logged and the outer loop resumes with the next item, so
                    // one failing response does not stop delivery.
                    LogHelper.Quote.LogFatal("DataCenter PushResponse Error:" + exception.ToString());
                }
            }
        }
        #endregion

        #region 行情推送保证按照顺序到达客户端，使用队列
        /// <summary>
        /// 行情数据推送
        /// </summary>
        private void ProcessPush(DataResponse response)
        {
            if (!response.IsPushResponse)
            {
                return;
            }

            if (response is DataResponseV2 v2)
            {
                PushToSessions(v2);
                return;
            }

            if (response is DataResponseV3 v3)
            {
                PushToSessions(v3);
            }
        }

        /// <summary>
        /// Sessions are tried in ResolveSessions order. The first session with any matching jobs
        /// receives the response, MonitorPushed fires once, and later sessions are skipped. If no
        /// session has jobs, nothing is raised.
        /// </summary>
        private void PushToSessions(DataResponseV2 response)
        {
            IEnumerable<DataSessionV2> enumerable = ResolveSessions(response);
            foreach (DataSessionV2 item in enumerable)
            {
                List<DataPushJob> list = item.FindPushJobs(response);
                if (list.Count > 0)
                {
                    foreach (DataPushJob pushJob in list)
                    {
                        pushJob.RaisePushedEvent(response);
                    }
                    MonitorPushed?.Invoke(response);
                    return;
                }
            }
        }

        private void PushToSessions(DataResponseV3 response)
        {
            IEnumerable<DataSessionV3> enumerable = ResolveSessions(response);
            foreach (DataSessionV3 item in enumerable)
            {
                List<DataPushJob> list = item.FindPushJobs(response);
                if (list.Count > 0)
                {
                    foreach (DataPushJob pushJob in list)
                    {
                        pushJob.RaisePushedEvent(response);
                    }
                    MonitorPushed?.Invoke(response);
                    return;
                }
            }
        }

        private IEnumerable<DataSessionV2> ResolveSessions(DataResponseV2 response)
        {
            string sharedKey = response?.PushKey?.SharedKey;
            // With no shared key there is nothing to index, so every session is a candidate.
            if (string.IsNullOrEmpty(sharedKey))
            {
                return SessionDispatcherV2.GetAllSessions();
            }

            long subscriptionRoutingVersion = SessionDispatcherV2.SubscriptionRoutingVersion;
            // The cached tags are used only if they were built under the current routing version
            // and each tag still names a session. Otherwise the list is rebuilt by scanning.
            if (v2RouteIndex.TryGetValue(sharedKey, out PushRouteIndexEntry entry) && entry.RoutingVersion == subscriptionRoutingVersion && TryResolveSessionTags(entry.SessionTags, out List<DataSessionV2> cachedSessions))
            {
                return cachedSessions;
            }

            List<DataSessionV2> list = new List<DataSessionV2>();
            List<string> sessionTags = new List<string>();
            foreach (DataSessionV2 item in SessionDispatcherV2.GetAllSessions())
            {
                if (item.HasPushSharedKey(sharedKey))
                {
                    list.Add(item);
                    sessionTags.Add(item.TagString);
                }
            }

            // The new entry replaces any older one. An empty tag array is cached too, and it later
            // resolves to an empty list, so nothing is pushed.
            v2RouteIndex[sharedKey] = new PushRouteIndexEntry(subscriptionRoutingVersion, sessionTags.ToArray());
            return list;
        }

        private IEnumerable<DataSessionV3> ResolveSessions(DataResponseV3 response)
        {
            string sharedKey = response?.PushKey?.SharedKey;
            if (string.IsNullOrEmpty(sharedKey))
            {
                return SessionDispatcherV3.GetAllSessions();
            }

            long subscriptionRoutingVersion = SessionDispatcherV3.SubscriptionRoutingVersion;
            if (v3RouteIndex.TryGetValue(sharedKey, out PushRouteIndexEntry entry) && entry.RoutingVersion == subscriptionRoutingVersion && TryResolveSessionTags(entry.SessionTags, out List<DataSessionV3> cachedSessions))
            {
                return cachedSessions;
            }

            List<DataSessionV3> list = new List<DataSessionV3>();
            List<string> sessionTags = new List<string>();
            foreach (DataSessionV3 item in SessionDispatcherV3.GetAllSessions())
            {
                if (item.HasPushSharedKey(sharedKey))
                {
                    list.Add(item);
                    sessionTags.Add(item.TagString);
                }
            }

            v3RouteIndex[sharedKey] = new PushRouteIndexEntry(subscriptionRoutingVersion, sessionTags.ToArray());
            return list;
        }

        /// <summary>
        /// Either every tag resolves or nothing does. On the first missing tag, the partial list is
        /// cleared and false sends the caller to a full rescan.
        /// </summary>
        private bool TryResolveSessionTags(IReadOnlyList<string> sessionTags, out List<DataSessionV2> sessions)
        {
            sessions = new List<DataSessionV2>(sessionTags.Count);
            foreach (string item in sessionTags)
            {
                if (!SessionDispatcherV2.SessionDictionary.TryGetValue(item, out DataSessionV2 value))
                {
                    sessions.Clear();
                    return false;
                }

                sessions.Add(value);
            }
            return true;
        }

        private bool TryResolveSessionTags(IReadOnlyList<string> sessionTags, out List<DataSessionV3> sessions)
        {
            sessions = new List<DataSessionV3>(sessionTags.Count);
            foreach (string item in sessionTags)
            {
                if (!SessionDispatcherV3.SessionDictionary.TryGetValue(item, out DataSessionV3 value))
                {
                    sessions.Clear();
                    return false;
                }

                sessions.Add(value);
            }
            return true;
        }
        #endregion

        #region 内部类型

        private sealed record PushRouteIndexEntry(long RoutingVersion, string[] SessionTags);

        /// <summary>
        /// Push routing and delivery read sessions only through these dispatchers, so replacing one
        /// changes where later pushes look.
        /// </summary>
        internal SessionRouterV2 SessionDispatcherV2 { get; set; } = new SessionRouterV2();
        internal SessionRouterV3 SessionDispatcherV3 { get; set; } = new SessionRouterV3();

        public event ResponsedEventHandler MonitorPushed;

        #endregion
    }

}
