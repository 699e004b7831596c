/*
 * Acts as the central quote data hub: it holds one V2 and one V3 session router, forwards their
 * request, response, market-initialization and kick-user events to its own thread-safe events, and
 * builds the list of connection sites for display and switching. The constructor must run after
 * the protocol host services are configured. It then loads the server groups from
 * DataCenterManager into both routers, subscribes to router events, and registers push handlers,
 * in that order. Connecting, site switching and config reload go to ConnectionController.
 * Subscriptions go to ProtocolRequests. Session lookups use tag keys into each router's
 * SessionDictionary.
 */
using App.QuoteAdapters;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using GalvaRia.QuoteCenter.Diagnostics;

namespace GalvaRia.QuoteCenter.Data
{
    public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService, IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
    {
        /// <summary>
        /// Built in the constructor with this instance. Handles connecting, listing and switching
        /// sites, reloading config and checking for a logged-in user.
        /// </summary>
        private readonly ConnectionController connectionController;
        /// <summary>
        /// Built in the constructor. Serves every SubscribeDataV2Async and SubscribeDataV3Async
        /// overload and the subscription status text.
        /// </summary>
        private readonly ProtocolRequests subscriptionManager;
        /// <summary>
        /// Built in the constructor. Its RegisterPushHandlers call is the last step of
        /// construction, after both routers are wired.
        /// </summary>
        private readonly DataPushHandler sessionWatcher;
        private const string GroupTypeV2 = "V2";
        private const string GroupTypeV3 = "V3";
        /// <summary>
        /// Set once in the constructor, which throws ArgumentNullException for null, so it is never
        /// null afterwards.
        /// </summary>
        private readonly GalvaRia.QuoteCenter.Auth.IQuoteAuthRuntime authRuntime;

        /// <summary>
        /// Static, so every DataCenter in the process shares one tree. Only code inside this class
        /// can replace it, through the private setter of CurrentInfoTree.
        /// </summary>
        private static InfoTree infoTree;
        /// <summary>
        /// Backing delegate for the SitesChanged event. It is changed only through the lock-free
        /// add and remove accessors below.
        /// </summary>
        private Action recoveryAction;
        /// <summary>
        /// Backing delegates for the Requested, Responsed, Pushed, MarketInitial, KickUsers and
        /// MarketInitialized events. Each is swapped atomically by its event accessors and read
        /// once per raise.
        /// </summary>
        private RequestedEventHandler requestedHandler;
        private ResponsedEventHandler responsedHandler;
        private ResponsedEventHandler pushedHandler;
        private MarketInitialEventHandler marketInitialHandler;
        private Action<string, string> kickUserAction;
        private Action<QuoteMarketInitializationInfo> marketInitializedHandler;

        private const string PrivotecFutureTag = "hevofuture";
        private const string PrivotecFutureMacTag = "hevofuture_mac";
        private const string NullMarker = "NULL";
        private const string ActionEventKey = "act";
        private const string StaticStatus = "sta";
        private const string ShowEventKey = "show";
        private const string DisabledStatus = "dis";
        private const string EmptyQuadList = "[0,0,0,0]";
        private const string EmptyTripleList = "[0,0,0]";
        private const int LargeLimit = 1000000;
        /// <summary>
        /// Static like infoTree, so the value is shared by all instances rather than kept per
        /// DataCenter.
        /// </summary>
        private static int cbasSequenceNumber;
        private const int BatchFlushThreshold = 20;
        private static int activeSessionCount;
        private const int ConnectTimeoutMs = 3000;
        private const int ReceiveTimeoutMs = 6000;
        private bool shouldShowTip;
        private bool localNetworkPendingOnlined;
        private HealthState lastHealthState;
        private bool hasHealthState;
        private bool isStopAutoConnected;
        private bool isDisposed;
        private Action<bool> connectionStateChanged;
        private Action onlinedCallback;
        private Action kickNotified;
        private Action marketInitNotified;

        /// <summary>
        /// Both routers come from readonly field initializers, which run before the constructor
        /// body, so these properties are non-null from the constructor's first use onward.
        /// </summary>
        internal SessionRouterV2 SessionDispatcherV2 { get { return sessionDispatcherV2; } }
        internal SessionRouterV3 SessionDispatcherV3 { get { return sessionDispatcherV3; } }

        internal static InfoTree CurrentInfoTree
        {
            get { return infoTree; }
            private set
            {
                infoTree = value;
            }
        }

        /// <summary>
        /// Reads the server time from the login result of whichever V2 session the dictionary
        /// enumerates first. Any exception, such as no sessions (First throws) or a session without
        /// a login result, falls back to the local clock.
        /// </summary>
        public DateTime ServerTimeV2
        {
            get
            {
                try
                {
                    KeyValuePair<string, DataSessionV2> serviceKey = SessionDispatcherV2.SessionDictionary.First();

                    return serviceKey.Value.CurrentLoginResult.ServerTime;
                }
                catch (Exception)
                {
                    return DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Returns the router's live list, the same instance SetServerGroupsV2 clears and refills,
        /// so readers see reloads without re-fetching.
        /// </summary>
        List<QuoteServer> ServerGroupsV2 { get { return this.SessionDispatcherV2.DataServerGroups; } }

        /// <summary>
        /// Finds the first V2 group whose ServiceTags has an element equal to "hevofuture". It
        /// joins all of that group's tags with commas to form the session key, e.g. tags
        /// ["hevofuture","b"] give "hevofuture,b", and reports that session's IsOnline. It is false
        /// when no such group or session exists.
        /// </summary>
        public bool IsM_hqMainOnlined
        {
            get
            {
                var server_groups = this.ServerGroupsV2.FirstOrDefault(group => group.ServiceTags.Contains("hevofuture"));
                if (server_groups != null)
                {
                    var tags = String.Join(",", server_groups.ServiceTags);
                    var session = (DataSessionV2)this.FindSessionByTags(tags);
                    if (session != null)
                    {
                        return session.IsOnline;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Prefers the session from GetPrimaryV2Session when there is one. Otherwise it is true
        /// only while isPrimarySiteActive is false and the main line is online.
        /// </summary>
        public bool IsM_hqViceOnlined
        {
            get
            {
                var deputy_session = GetPrimaryV2Session();
                if (deputy_session != null)
                {
                    return deputy_session.IsOnline;
                }

                return !isPrimarySiteActive && IsM_hqMainOnlined;
            }
        }

        /// <summary>
        /// Copies the V2 sessions into a new list at call time, but the V3 part is appended lazily
        /// and is read only when the caller enumerates the result.
        /// </summary>
        public IEnumerable<IDataSession> CurrentAllSessions
        {
            get
            {
                return new List<IDataSession>(SessionDispatcherV2.Sessions).Concat(SessionDispatcherV3.Sessions);
            }
        }

        /// <summary>
        /// Cast is deferred: elements are converted during enumeration, and one of another type
        /// throws InvalidCastException at that point.
        /// </summary>
        public IEnumerable<DataSessionV2> CurrentV2Sessions
        {
            get
            {
                return SessionDispatcherV2.Sessions.Cast<DataSessionV2>();
            }
        }

        public IEnumerable<DataSessionV3> CurrentV3Sessions
        {
            get
            {
                return SessionDispatcherV3.Sessions.Cast<DataSessionV3>();
            }
        }

        /// <summary>
        /// Lock-free subscription: read the current delegate, build a new combined one (delegates
        /// are immutable), and publish it only if the field still holds the value that was read. If
        /// another thread changed it in between, retry with the fresh value. Every event below uses
        /// this same loop on its own backing field.
        /// </summary>
        public event Action SitesChanged
        {
            add
            {
                Action initialHandler;
                Action combinedHandler;

                do
                {
                    initialHandler = recoveryAction;
                    combinedHandler = (Action)Delegate.Combine(initialHandler, value);
                } while (Interlocked.CompareExchange(ref recoveryAction, combinedHandler, initialHandler) != initialHandler);
            }
            remove
            {
                Action initialHandler;
                Action combinedHandler;

                do
                {
                    initialHandler = recoveryAction;
                    combinedHandler = (Action)Delegate.Remove(initialHandler, value);
                } while (Interlocked.CompareExchange(ref recoveryAction, combinedHandler, initialHandler) != initialHandler);
            }
        }

        /// <summary>
        /// Forwards directly to the connection controller. No session or server group state in this
        /// class is touched here.
        /// </summary>
        public void ReloadWorkspaceConfig()
        {
            connectionController.ReloadConfig();
        }

        #region Business logic

        /// <summary>
        /// Raised with values from router events, whose handlers are attached in
        /// SubscribeSessionEventsV2 and SubscribeSessionEventsV3.
        /// </summary>
        public event RequestedEventHandler Requested
        {
            add
            {
                RequestedEventHandler initialHandler;
                RequestedEventHandler combinedHandler;

                do
                {
                    initialHandler = requestedHandler;
                    combinedHandler = (RequestedEventHandler)Delegate.Combine(initialHandler, value);
                } while (Interlocked.CompareExchange(ref requestedHandler, combinedHandler, initialHandler) != initialHandler);
            }

            remove
            {
                RequestedEventHandler initialHandler;
                RequestedEventHandler combinedHandler;

                do
                {
                    initialHandler = requestedHandler;
                    combinedHandler = (RequestedEventHandler)Delegate.Remove(initialHandler, value);
                } while (Interlocked.CompareExchange(ref requestedHandler, combinedHandler, initialHandler) != initialHandler);
            }
        }

        /// <summary>
        /// Shares the ResponsedEventHandler type with Pushed but keeps its own backing field, so
        /// subscribers of one never receive the other.
        /// </summary>
        public event ResponsedEventHandler Responsed
        {
            add
            {
                ResponsedEventHandler initialHandler;
                ResponsedEventHandler combinedHandler;

                do
                {
                    initialHandler = responsedHandler;
                    combinedHandler = (ResponsedEventHandler)Delegate.Combine(initialHandler, value);
                } while (Interlocked.CompareExchange(ref responsedHandler, combinedHandler, initialHandler) != initialHandler);
            }

            remove
            {
                ResponsedEventHandler initialHandler;
                ResponsedEventHandler combinedHandler;

                do
                {
                    initialHandler = responsedHandler;
                    combinedHandler = (ResponsedEventHandler)Delegate.Remove(initialHandler, value);
                } while (Interlocked.CompareExchange(ref responsedHandler, combinedHandler, initialHandler) != initialHandler);
            }
        }

        public event ResponsedEventHandler Pushed
        {
            add
            {
                ResponsedEventHandler initialHandler;
                ResponsedEventHandler combinedHandler;

                do
                {
                    initialHandler = pushedHandler;
                    combinedHandler = (ResponsedEventHandler)Delegate.Combine(initialHandler, value);
                } while (Interlocked.CompareExchange(ref pushedHandler, combinedHandler, initialHandler) != initialHandler);
            }

            remove
            {
                ResponsedEventHandler initialHandler;
                ResponsedEventHandler combinedHandler;

                do
                {
                    initialHandler = pushedHandler;
                    combinedHandler = (ResponsedEventHandler)Delegate.Remove(initialHandler, value);
                } while (Interlocked.CompareExchange(ref pushedHandler, combinedHandler, initialHandler) != initialHandler);
            }
        }

        /// <summary>
        /// Backing field is invoked first in RaiseMarketInitialNotifications, with the raw
        /// response, before any parsing.
        /// </summary>
        public event MarketInitialEventHandler MarketInitial
        {
            add
            {
                MarketInitialEventHandler initialHandler;
                MarketInitialEventHandler combinedHandler;

                do
                {
                    initialHandler = marketInitialHandler;
                    combinedHandler = (MarketInitialEventHandler)Delegate.Combine(initialHandler, value);
                } while (Interlocked.CompareExchange(ref marketInitialHandler, combinedHandler, initialHandler) != initialHandler);
            }

            remove
            {
                MarketInitialEventHandler initialHandler;
                MarketInitialEventHandler combinedHandler;

                do
                {
                    initialHandler = marketInitialHandler;
                    combinedHandler = (MarketInitialEventHandler)Delegate.Remove(initialHandler, value);
                } while (Interlocked.CompareExchange(ref marketInitialHandler, combinedHandler, initialHandler) != initialHandler);
            }
        }

        /// <summary>
        /// Only the V2 router's KickUsers event is wired in SubscribeSessionEventsV2. The V3 wiring
        /// subscribes to no kick event.
        /// </summary>
        public event Action<string, string> KickUsers
        {
            add
            {
                Action<string, string> initialHandler;
                Action<string, string> combinedHandler;

                do
                {
                    initialHandler = kickUserAction;
                    combinedHandler = (Action<string, string>)Delegate.Combine(initialHandler, value);
                } while (Interlocked.CompareExchange(ref kickUserAction, combinedHandler, initialHandler) != initialHandler);
            }

            remove
            {
                Action<string, string> initialHandler;
                Action<string, string> combinedHandler;

                do
                {
                    initialHandler = kickUserAction;
                    combinedHandler = (Action<string, string>)Delegate.Remove(initialHandler, value);
                } while (Interlocked.CompareExchange(ref kickUserAction, combinedHandler, initialHandler) != initialHandler);
            }
        }

        /// <summary>
        /// Receives only responses that TryCreateMarketInitializationInfo could parse into a market
        /// and time index day.
        /// </summary>
        public event Action<QuoteMarketInitializationInfo> MarketInitialized
        {
            add
            {
                Action<QuoteMarketInitializationInfo> initialHandler;
                Action<QuoteMarketInitializationInfo> combinedHandler;

                do
                {
                    initialHandler = marketInitializedHandler;
                    combinedHandler = (Action<QuoteMarketInitializationInfo>)Delegate.Combine(initialHandler, value);
                } while (Interlocked.CompareExchange(ref marketInitializedHandler, combinedHandler, initialHandler) != initialHandler);
            }

            remove
            {
                Action<QuoteMarketInitializationInfo> initialHandler;
                Action<QuoteMarketInitializationInfo> combinedHandler;

                do
                {
                    initialHandler = marketInitializedHandler;
                    combinedHandler = (Action<QuoteMarketInitializationInfo>)Delegate.Remove(initialHandler, value);
                } while (Interlocked.CompareExchange(ref marketInitializedHandler, combinedHandler, initialHandler) != initialHandler);
            }
        }

        #endregion Business logic
        #region Fields

        /// <summary>
        /// Starts true. IsM_hqViceOnlined falls back to the main line only when this is false and
        /// no primary V2 session is found.
        /// </summary>
        bool isPrimarySiteActive = true;
        /// <summary>
        /// Any tag text containing this header is treated by FindSessionByTags as the default V2
        /// session, stored under the empty-string key. Public and mutable, so changing it changes
        /// that matching.
        /// </summary>
        public string V2DefaultHeader = "V2 Default Server";
        /// <summary>
        /// The V3 counterpart: tag text containing it maps to the empty-string key in the V3
        /// dictionary.
        /// </summary>
        public string V3DefaultHeader = "V3 Default Server";
        private readonly SessionRouterV2 sessionDispatcherV2 = new SessionRouterV2();
        private readonly SessionRouterV3 sessionDispatcherV3 = new SessionRouterV3();
        /// <summary>
        /// Volatile, so a write on one thread is seen by reads on other threads without a lock.
        /// </summary>
        private volatile bool isRunning = true;
        readonly List<QuoteField> blockAcceptFields = new List<QuoteField>() { QuoteFields.BLOCK_ACCER };
        readonly List<QuoteField> changeRateFields = new List<QuoteField>() { QuoteFields.ZHANGDIFU_5D, QuoteFields.ZHANGDIFU_10D, QuoteFields.ZHANGDIFU_20D };
        readonly List<QuoteField> industryFields = new List<QuoteField>() { QuoteFields.industry };
        readonly List<QuoteField> positionFields = new List<QuoteField>() { QuoteFields.pre_posistion, QuoteFields.position_increase_daily };
        readonly List<QuoteField> cdrFields = new List<QuoteField>() { QuoteFields.CDR_YJL };
        readonly List<QuoteField> coreFields = new List<QuoteField>() { QuoteFields.NCZJ };
        List<Int32> defaultFieldIds = new List<Int32>() { 200, 201, 202 };
        List<Int32> emFieldIds = new List<Int32>() { 210, 211, 212, 213 };
        List<Int32> enFieldIds = new List<int> { 207, 208, 208 };

        #endregion

        /// <summary>
        /// Runs in the constructor before any helper is created, so a missing bootstrap fails
        /// before any partial state is built.
        /// </summary>
        private void EnsureProtocolHostServicesConfigured()
        {
            if (!ProtocolHostServices.IsConfigured)
            {
                throw new InvalidOperationException("QuoteCore protocol host services are not configured. Call QuoteCenterRuntimeBootstrapper.ConfigureProtocolHostServices(...) from the composition root before creating DataCenter.");
            }
        }

        /// <summary>
        /// Copied once from DataCenterManager in the constructor, after InitConfig.
        /// </summary>
        public bool IsAuthTest;

        /// <summary>
        /// Order matters. Validate the auth runtime, verify host services, create the helpers, load
        /// config, copy the server groups into the routers, subscribe to router events, then
        /// register push handlers.
        /// </summary>
        public DataCenter(GalvaRia.QuoteCenter.Auth.IQuoteAuthRuntime quoteAuthRuntime)
        {
            authRuntime = quoteAuthRuntime ?? throw new ArgumentNullException(nameof(quoteAuthRuntime));
            EnsureProtocolHostServicesConfigured();
            connectionController = new ConnectionController(this);
            subscriptionManager = new ProtocolRequests(this);
            sessionWatcher = new DataPushHandler(this);
            // Must precede the reads of IsAuthTest and the server group lists below, which come
            // from the loaded config.
            DataCenterManager.Instance.InitConfig();
            IsAuthTest = DataCenterManager.Instance.IsAuthTest;
            SetServerGroupsV2(DataCenterManager.Instance.DataServerGroupsV2);
            SetServerGroupsV3(DataCenterManager.Instance.DataServerGroupsV3);
            // Handlers are attached after the groups are set, and push handlers are registered
            // last, once both routers are wired.
            SubscribeSessionEventsV2();
            SubscribeSessionEventsV3();
            sessionWatcher.RegisterPushHandlers();
        }

        /// <summary>
        /// The connection controller logs in the core V2 group and reports whether the vice line
        /// is online.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ConnectAsync()
        {
            return await connectionController.ConnectAsync();
        }

        /// <summary>
        /// Returns whatever list the controller builds. AppendConnectionSites below produces one
        /// entry per server address.
        /// </summary>
        public IReadOnlyList<QuoteConnectionSiteInfo> GetConnectionSites()
        {
            return connectionController.GetConnectionSites();
        }

        /// <summary>
        /// The session key identifies which session moves, and address and port give the target
        /// endpoint. The controller's result is returned unchanged.
        /// </summary>
        public async System.Threading.Tasks.Task<QuoteConnectionSiteSwitchResult> SwitchConnectionSiteAsync(string sessionKey, string address, int port)
        {
            return await connectionController.SwitchSiteAsync(sessionKey, address, port);
        }

        /// <summary>
        /// True when the connection controller reports a logged-in user.
        /// </summary>
        public bool IsLogined()
        {
            return connectionController.HasUser();
        }

        /// <summary>
        /// Returns the DataPushJob itself rather than a Task, so the caller gets the job right
        /// away. This overload takes a raw request string.
        /// </summary>
        public DataPushJob SubscribeDataV2Async(string request_string)
        {
            return subscriptionManager.SubscribeV2(request_string);
        }

        /// <summary>
        /// Same as the string overload, but takes an already built ProtocolRequest.
        /// </summary>
        public DataPushJob SubscribeDataV2Async(ProtocolRequest request)
        {
            return subscriptionManager.SubscribeV2(request);
        }

        /// <summary>
        /// Static adapters that present one DataPushJob as a typed IPushJob view for a given reply
        /// type. The real-time variant also takes the market field set to use.
        /// </summary>
        static IPushJob<IDataResponseV2> ToDataV2PushJob(DataPushJob source)
        {
            return ProtocolRequests.ToV2PushJob(source);
        }

        static IPushJob<IDataResponseV3> ToDataV3PushJob(DataPushJob source)
        {
            return ProtocolRequests.ToV3PushJob(source);
        }

        static IPushJob<IHistoryTradeReplyData> ToHistoryTradePushJob(DataPushJob source)
        {
            return ProtocolRequests.ToHistoryTradePushJob(source);
        }

        static IPushJob<ITrendPushData> ToTrendPushJob(DataPushJob source)
        {
            return ProtocolRequests.ToTrendPushJob(source);
        }

        static IPushJob<IRealTimePushData> ToRealTimePushJob(DataPushJob source, ICollection<QuoteField> marketFieldIds)
        {
            return ProtocolRequests.ToRealTimePushJob(source, marketFieldIds);
        }

        /// <summary>
        /// V3 counterparts of the V2 subscription overloads, served by the same subscription
        /// manager.
        /// </summary>
        public DataPushJob SubscribeDataV3Async(string request_string)
        {
            return subscriptionManager.SubscribeV3(request_string);
        }

        public DataPushJob SubscribeDataV3Async(ProtocolRequest request)
        {
            return subscriptionManager.SubscribeV3(request);
        }

        /// <summary>
        /// Returns the subscription manager's text description of current subscriptions.
        /// </summary>
        public string GetSubscriptionStatus()
        {
            return subscriptionManager.DescribeSubscriptions();
        }

        #region Private North

        /// <summary>
        /// Changes the router's list in place. A null argument leaves it empty rather than keeping
        /// the previous groups.
        /// </summary>
        void SetServerGroupsV2(IEnumerable<QuoteServer> serversGroupsV2)
        {
            SessionDispatcherV2.DataServerGroups.Clear();
            if (serversGroupsV2 != null) { SessionDispatcherV2.DataServerGroups.AddRange(serversGroupsV2); }
        }

        void SetServerGroupsV3(IEnumerable<QuoteServer> serversGroupsV3)
        {
            SessionDispatcherV3.DataServerGroups.Clear();
            if (serversGroupsV3 != null) { SessionDispatcherV3.DataServerGroups.AddRange(serversGroupsV3); }
        }

        /// <summary>
        /// V2 wiring covers four events, including KickUsers. The V3 wiring below covers three, so
        /// kick notifications come only from V2 sessions.
        /// </summary>
        void SubscribeSessionEventsV2()
        {
            SessionDispatcherV2.Requested += RaiseRequest;
            SessionDispatcherV2.Responsed += RaiseResponse;
            SessionDispatcherV2.MarketInitialed += ForwardResponse;
            SessionDispatcherV2.KickUsers += RaiseKickUser;
        }


        void SubscribeSessionEventsV3()
        {
            SessionDispatcherV3.Requested += ForwardRequest;
            SessionDispatcherV3.Responsed += RaiseResponseAlt;
            SessionDispatcherV3.MarketInitialed += ForwardResponseAlt;
        }

        /// <summary>
        /// Accepts only non-blank codes exactly two characters long. For example, "AB" reaches
        /// DataPool.MarketChanged, while "ABC", "A" or null return silently.
        /// </summary>
        public void InvalidateMarketCache(string market)
        {
            if (string.IsNullOrWhiteSpace(market) || market.Length != 2)
            {
                return;
            }

            DataPool.MarketChanged(market);
        }

        /// <summary>
        /// Always raises the raw MarketInitial event first. Only a parsable payload also raises
        /// MarketInitialized and is logged as info. An unparsable but non-blank payload is logged
        /// as an error, with NUL characters replaced by '@' so they show as visible text. A null or
        /// blank payload is dropped silently.
        /// </summary>
        void RaiseMarketInitialNotifications(DataResponse response)
        {
            marketInitialHandler?.Invoke(response);

            QuoteMarketInitializationInfo initializationInfo;
            if (TryCreateMarketInitializationInfo(response, out initializationInfo))
            {
                LogHelper.Quote.LogInfo($"DataCenter.RaiseMarketInitialNotifications: market={initializationInfo.Market}, timeIndexDay={initializationInfo.TimeIndexDay}");
                marketInitializedHandler?.Invoke(initializationInfo);
                return;
            }

            string payload = GetResponsePayloadText(response);
            if (!string.IsNullOrWhiteSpace(payload))
            {
                LogHelper.Quote.LogError($"DataCenter.RaiseMarketInitialNotifications: 市场初始化消息缺少 market/timeindexday。payload={payload.Replace('\0', '@')}");
            }
        }

        /// <summary>
        /// Splits the payload into key/value pairs on '&amp;' and needs non-blank "market" and
        /// "timeindexday" values. The time index day is cut at its first NUL. For example,
        /// "123\0\0" becomes "123", while "\0abc" becomes "" and the method returns false.
        /// </summary>
        static bool TryCreateMarketInitializationInfo(DataResponse response, out QuoteMarketInitializationInfo info)
        {
            info = null;
            string payload = GetResponsePayloadText(response);
            if (string.IsNullOrWhiteSpace(payload))
            {
                return false;
            }

            var parameters = GalvaRia.Util.TextHelper.ParseKeyValuePairs(payload, true, new[] { '&' });
            if (!parameters.TryGetValue("market", out string market) || string.IsNullOrWhiteSpace(market))
            {
                return false;
            }

            if (!parameters.TryGetValue("timeindexday", out string timeIndexDay) || string.IsNullOrWhiteSpace(timeIndexDay))
            {
                return false;
            }

            int nullCharIndex = timeIndexDay.IndexOf('\0');
            if (nullCharIndex >= 0)
            {
                timeIndexDay = timeIndexDay.Substring(0, nullCharIndex);
            }

            if (string.IsNullOrWhiteSpace(timeIndexDay))
            {
                return false;
            }

            info = new QuoteMarketInitializationInfo(market, timeIndexDay, payload);
            return true;
        }

        /// <summary>
        /// Returns the text of a V2 or V3 response, or null for any other response type. Null makes
        /// the parse fail without an error log.
        /// </summary>
        static string GetResponsePayloadText(DataResponse response)
        {
            DataResponseV2 responseV2 = response as DataResponseV2;
            if (responseV2 != null)
            {
                return responseV2.AsString();
            }

            DataResponseV3 responseV3 = response as DataResponseV3;
            if (responseV3 != null)
            {
                return responseV3.AsString();
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Header matches take priority. Text containing the V2 header looks up only the empty key
        /// in the V2 dictionary, and likewise for V3. Any other text is an exact key tried in V2,
        /// then V3, so V2 wins when both hold it. Null is returned when nothing matches.
        /// </summary>
        public IDataSession FindSessionByTags(string session_tags)
        {
            if (session_tags.Contains(V2DefaultHeader))
            {
                session_tags = String.Empty;
                DataSessionV2 session2 = null;
                if (SessionDispatcherV2.SessionDictionary.TryGetValue(session_tags, out session2)) { return session2; }
            }
            else if (session_tags.Contains(V3DefaultHeader))
            {
                session_tags = String.Empty;
                DataSessionV3 session3 = null;
                if (SessionDispatcherV3.SessionDictionary.TryGetValue(session_tags, out session3)) { return session3; }
            }
            else
            {
                DataSessionV2 session2 = null;
                if (SessionDispatcherV2.SessionDictionary.TryGetValue(session_tags, out session2)) { return session2; }
                DataSessionV3 session3 = null;
                if (SessionDispatcherV3.SessionDictionary.TryGetValue(session_tags, out session3)) { return session3; }
            }

            return null;
        }

        /// <summary>
        /// Adds one site per address of each server group. If a group has no addresses but HostOrIp
        /// parses as an IP literal, that single endpoint is used. A host name with no addresses
        /// adds nothing. The session is resolved once per group and shared by all its sites.
        /// </summary>
        void AppendConnectionSites(IEnumerable<QuoteServer> serverGroups, string groupType, List<QuoteConnectionSiteInfo> sites, QuoteServer coreLoginGroup)
        {
            if (serverGroups == null) { return; }

            foreach (var serverGroup in serverGroups)
            {
                bool isCoreLoginGroup = IsSameServerGroup(serverGroup, coreLoginGroup);
                string sessionTag = JoinServiceTags(serverGroup.ServiceTags);
                // Blank tags fall back to a fixed display name. Otherwise the joined tag text is
                // shown.
                string groupDisplayName = string.IsNullOrWhiteSpace(sessionTag) ? "默认站点" : sessionTag;
                string groupKey = BuildIndexedTag(groupType, sessionTag, serverGroup.HostOrIp, serverGroup.Port);
                string groupDisplayText = FormatSiteName(groupDisplayName, serverGroup.HostOrIp, serverGroup.Port);
                // This is the key ResolveSession uses and the one stored as SessionKey, which
                // SwitchConnectionSiteAsync later receives.
                string sessionKey = BuildTag(groupType, sessionTag);
                var session = this.ResolveSession(sessionKey);


                var addresses = serverGroup.AddressList;
                if (addresses.Count == 0 && TryGetEndPoint(serverGroup, out IPEndPoint? currentEndPoint))
                {
                    addresses = new List<IPEndPoint> { currentEndPoint };
                }

                foreach (var ipEndPoint in addresses)
                {
                    sites.Add(new QuoteConnectionSiteInfo
                    {
                        SessionKey = sessionKey,
                        SessionTag = sessionTag,
                        GroupType = groupType,
                        GroupKey = groupKey,
                        GroupDisplayName = groupDisplayText,
                        ServiceTagsText = groupDisplayName,
                        HostOrIp = serverGroup.HostOrIp ?? string.Empty,
                        Address = ipEndPoint.Address.ToString(),
                        Port = ipEndPoint.Port,
                        IsOnline = session != null && IsSessionOnline(session),
                        IsCurrent = IsSessionCurrentEndPoint(session, ipEndPoint),
                        IsCoreLoginGroup = isCoreLoginGroup
                    });
                }
            }
        }

        /// <summary>
        /// Parses only literal IP addresses and performs no DNS lookup. For a host name, endPoint
        /// is null and the result is false.
        /// </summary>
        static bool TryGetEndPoint(QuoteServer serverGroup, out IPEndPoint endPoint)
        {
            if (IPAddress.TryParse(serverGroup.HostOrIp, out IPAddress? ipAddress))
            {
                endPoint = new IPEndPoint(ipAddress, serverGroup.Port);
                return true;
            }

            endPoint = null;
            return false;
        }

        /// <summary>
        /// False for a null session or a session without a connected endpoint. Otherwise address
        /// and port must both match, and the addresses are compared with Equals, not by reference.
        /// </summary>
        static bool IsSessionCurrentEndPoint(IDataSession session, IPEndPoint ipEndPoint)
        {
            IPEndPoint sessionEndPoint = session?.ConnectedEndPoint;
            return sessionEndPoint != null &&
                   Equals(sessionEndPoint.Address, ipEndPoint.Address) &&
                   sessionEndPoint.Port == ipEndPoint.Port;
        }
    }
}
