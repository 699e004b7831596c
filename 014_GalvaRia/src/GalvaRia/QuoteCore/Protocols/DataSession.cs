/*
 * Runs one data connection to a server through a BinaryPackClient, handling login,
 * request/response calls and push subscriptions. A login replaces the client, sends a logon pack
 * and waits on a one-slot semaphore that is released when the logon reply arrives. Requests are
 * registered in a registry before they are sent. Incoming response packs are matched back to their
 * request, which wakes the waiting caller. Subscriptions are recorded as push jobs and passed to a
 * SubscriptionDispatcher, which calls RequestSubscriptionCore to send them. Most changes to the
 * push job store are made under its SyncRoot lock, and both disconnecting and logging off clear
 * every push job.
 */
namespace GalvaRia.QuoteCore.Protocols
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Diagnostics;
    using App.Core;
    using App.Interop;
    using App.Strings;

    /// <summary>
    /// A generic session for handling data communication.
    /// </summary>
    /// <typeparam name="DataRequestT">The type of data request.</typeparam>
    /// <typeparam name="DataResponseT">The type of data response.</typeparam>
    /// <typeparam name="DataSubscriptionT">The type of data subscription.</typeparam>
    /// <typeparam name="DataPushJobT">The type of data push job.</typeparam>
    public class DataSession<DataRequestT, DataResponseT, DataSubscriptionT, DataPushJobT> : IDataSession
        where DataRequestT : DataRequest, new()
        where DataResponseT : DataResponse, new()
        where DataSubscriptionT : DataSubscription, new()
        where DataPushJobT : ProtocolPushJob, new()
    {
        #region Field

        /// <summary>
        /// Dispatches subscriptions to the server.
        /// </summary>
        private readonly SubscriptionDispatcher _SubscriptionLifecycleManager;
        /// <summary>
        /// Holds the requests that are waiting for a reply. A request is added before it is sent
        /// and removed when its reply arrives, when it times out, or when its endpoint id needs no
        /// reply.
        /// </summary>
        private readonly RequestRegistry _RequestManager = new();
        /// <summary>
        /// Holds push jobs and stored subscriptions. Callers in this class lock its SyncRoot before
        /// changing it.
        /// </summary>
        private readonly PushJobRegistry<DataPushJobT> _PushJobStore = new();
        /// <summary>
        /// Starts at 0 with a maximum of 1. ProcessLogOn releases it once per logon reply, and
        /// DoConnectAndLoginAsync waits on it. Calling Release while the count is already 1 throws
        /// SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim _LoginSignal = new SemaphoreSlim(0, 1);
        private string _Tag;

        /// <summary>
        /// Supplies endpoints through PickNextEndpoint. While it is null, the login methods return
        /// a LoginResult built from null and never connect.
        /// </summary>
        private IProtocolSessionTarget _CurrentServerGroup;
        /// <summary>
        /// Each DoConnectAndLoginAsync replaces it. The properties copy it into a local first, so
        /// the null check and the use see the same instance.
        /// </summary>
        private BinaryPackClient _Client;

        #endregion

        public DataSession()
        {
            // The dispatcher gets delegates instead of the session. They read the tag, the online
            // state and the endpoint when called, and give it the method that actually sends a
            // subscription.
            this._SubscriptionLifecycleManager = new SubscriptionDispatcher(LogonTag, HasCurrentQuoteConnection, GetLogonEndPoint, RequestSubscriptionCore);
        }

        #region Property

        public string TagString
        {
            get => this._Tag;
            set => this._Tag = value;
        }

        public bool IsOnline
        {
            get
            {
                var client = this._Client;
                return client != null && client.IsConnected;
            }
        }

        public IProtocolSessionTarget CurrentServerGroup
        {
            get => this._CurrentServerGroup;
            set => this._CurrentServerGroup = value;
        }

        /// <summary>
        /// Starts with an empty map, so callers can read it before any logon. Only ProcessLogOn
        /// replaces it.
        /// </summary>
        public LoginResult CurrentLoginResult { get; private set; } = new LoginResult(new Dictionary<string, string>());

        private SemaphoreSlim LoginSignal
        {
            get => _LoginSignal;
        }

        private BinaryPackClient Client
        {
            get => _Client;
            set => _Client = value;
        }

        /// <summary>
        /// Null until a client exists.
        /// </summary>
        public IPEndPoint ConnectedEndPoint
        {
            get
            {
                var client = this._Client;
                return client == null ? null : client.CurrentEndPoint;
            }
        }

        #endregion

        /// <summary>
        /// Raised before a request or subscription pack is handed to the client.
        /// </summary>
        public event RequestedEventHandler Requested;
        /// <summary>
        /// Raised by the string-based helpers once they hold a response, including time-out and
        /// empty responses.
        /// </summary>
        public event ResponsedEventHandler Responsed;
        /// <summary>
        /// Raised on a thread-pool task for pushes whose shared key matches the market-initial key.
        /// </summary>
        public event MarketInitialEventHandler MarketInitialed;
        /// <summary>
        /// Raised on a thread-pool task with the push text and this session's tag.
        /// </summary>
        public event Action<string, string> KickUsers;
        /// <summary>
        /// Raised outside the store lock after a push job is added, or after a removal that
        /// RemovePushJobCore reports as false.
        /// </summary>
        public event Action SubscriptionRoutingChanged;
        #region Login

        /// <summary>
        /// Logoff the current endpoint server and login to the given endpoint only.
        /// </summary>
        public async Task<LoginResult> LogoffAndLogin(IPEndPoint end_point)
        {
            // LogOff first stops the dispatcher and clears all push jobs, then disconnects. The
            // login that follows creates a new client, so subscriptions have to be made again
            // afterwards.
            LogOff();
            return await DoConnectAndLoginAsync(end_point).ConfigureAwait(true);
        }

        /// <summary>
        /// Next Endpoint of SeedList
        /// Pick, Connect, Login
        /// </summary>
        /// <returns> Login Result </returns>
        public async Task<LoginResult> LoginNextAsync()
        {
            if (this.CurrentServerGroup == null)
                return new LoginResult(null);

            // The joined service tags appear only in log text.
            String connected_ip = string.Join(StringDecoder.GetString69(), CurrentServerGroup.ServiceTags);
            var next_endpoint = this.CurrentServerGroup.PickNextEndpoint();
            if (next_endpoint == null)
                return new LoginResult(null);

            ProtocolLog.WriteInfo($"{StringDecoder.GetString404()}{next_endpoint.Address}{StringDecoder.GetString405()}{connected_ip}");

            var key = await DoConnectAndLoginAsync(next_endpoint).ConfigureAwait(true);
            if (key != null && key.IsSuccess)
                return key;

            ProtocolLog.WriteError($"{StringDecoder.GetString406()}{next_endpoint}{StringDecoder.GetString407()}{connected_ip}{StringDecoder.GetString408()}");

            // For a group of 3 endpoints where the first attempt fails, this calls
            // DoContinueConnecting(2), which allows two more attempts. With one endpoint the
            // failed result is returned as is, and it is null if the attempt threw.
            if (this.CurrentServerGroup.EndpointCount - 1 <= 0)
                return key;

            return await DoContinueConnecting(this.CurrentServerGroup.EndpointCount - 1).ConfigureAwait(true);
        }
        /// <summary>
        /// Connect and login to the next endpoint of the current server group.
        /// On failure try the following endpoints until one succeeds or the tries run out,
        /// then return the last login result.
        /// </summary>
        private async Task<LoginResult> DoContinueConnecting(int remain_try)
        {
            // Makes remain_try attempts in total. With 2, the first failure leaves 1 and recurses,
            // and the second failure leaves 0 and returns that result.
            var result = await DoConnectAndLoginAsync(this.CurrentServerGroup.PickNextEndpoint()).ConfigureAwait(true);
            if (result != null && result.IsSuccess)
                return result;

            remain_try -= 1;
            if (remain_try <= 0)
            {
                return result;
            }

            return await DoContinueConnecting(remain_try).ConfigureAwait(true);

        }
        /// <summary>
        /// Makes one attempt with no retries. Logging is skipped when the caller reports that the
        /// network is unavailable.
        /// </summary>
        public async Task<LoginResult> ReconnectLogin(bool isNetworkAvailable)
        {
            if (this.CurrentServerGroup == null)
                return new LoginResult(null);

            var connected_ip = String.Join(StringDecoder.GetString69(), this.CurrentServerGroup.ServiceTags);
            var next_endpoint = this.CurrentServerGroup.PickNextEndpoint();
            if (next_endpoint == null)
                return new LoginResult(null);

            if (isNetworkAvailable)
                ProtocolLog.WriteInfo($"{StringDecoder.GetString409()}{next_endpoint.Address}{StringDecoder.GetString405()}{connected_ip}");

            var logon_result = await DoConnectAndLoginAsync(next_endpoint).ConfigureAwait(true);
            if (logon_result != null && logon_result.IsSuccess)
                return logon_result;

            if (isNetworkAvailable)
                ProtocolLog.WriteError($"{StringDecoder.GetString410()}{next_endpoint}{StringDecoder.GetString407()}{connected_ip}{StringDecoder.GetString408()}");

            return logon_result;
        }

        #endregion
        #region RequestQuery

        /// <summary>
        /// Send a request and wait for its response.
        /// </summary>
        /// <returns>Data Response</returns>
        public Task<DataResponseT> RequestDataAsync(ProtocolRequest request)
        {
            // The request is checked against DataRequestT, and the resulting text goes through the
            // string path.
            return RequestByStringAsync(request.RequireMatchingVersion<DataRequestT>());
        }

        /// <summary>
        /// Send request for just json string
        /// </summary>
        /// <returns>Data Response</returns>
        public Task<DataResponseT> RequestDataAsync(ProtocolRequest request, string json)
        {
            return RequestJsonAsync(request.RequireMatchingVersion<DataRequestT>(), json);
        }

        /// <summary>
        /// Perform a batch request for the given ProtocolRequest.
        /// </summary>
        /// <param name="request">The ProtocolRequest to process.</param>
        /// <returns>Data Response</returns>
        public Task<IReadOnlyList<DataResponseT>> RequestDataBatchAsync(ProtocolRequest request)
        {
            return RequestBatchByStringAsync(request.RequireMatchingVersion<DataRequestT>());
        }

        /// <summary>
        /// Subscribe to push data for the given request.
        /// </summary>
        /// <param name="request">The ProtocolRequest to subscribe for.</param>
        /// <returns>The DataPushJob for the subscription.</returns>
        public DataPushJobT SubscribeDataAsync(ProtocolRequest request)
        {
            return CreateSubscription(request.RequireMatchingVersion<DataRequestT>());
        }

        // The same four calls for callers that hold the request text itself.
        public Task<DataResponseT> RequestDataAsync(string requestString) => RequestByStringAsync(requestString);

        public Task<DataResponseT> RequestDataAsync(string requestString, string json) => RequestJsonAsync(requestString, json);

        public Task<IReadOnlyList<DataResponseT>> RequestDataBatchAsync(string requestString) => RequestBatchByStringAsync(requestString);

        public DataPushJobT SubscribeDataAsync(string requestString) => CreateSubscription(requestString);
        #region RequestQueryHelper

        /// <summary>
        /// Wraps the text in a new DataRequestT and sends it through the private RequestDataAsync.
        /// A bad response gets the request's InstanceID so it can be tied back to its request.
        /// </summary>
        internal async Task<DataResponseT> RequestByStringAsync(string request)
        {
            var data = new DataRequestT();
            data.RequestString = request;
            var response = await RequestDataAsync(data).ConfigureAwait(true);
            if (response.IsBad)
                response.InstanceID = data.InstanceID;

            Responsed?.Invoke(response);
            return response;
        }

        /// <summary>
        /// Perform a batch request for data by sending multiple requests to the server.
        /// </summary>
        /// <param name="request">The request to process.</param>
        /// <returns>Response</returns>
        internal async Task<IReadOnlyList<DataResponseT>> RequestBatchByStringAsync(string request)
        {
            // Only DataRequestV2 request types are split. Any other type is sent whole and
            // returned as a one-item list.
            if (!typeof(DataRequestV2).IsAssignableFrom(typeof(DataRequestT)))
            {
                var singleResponse = await RequestByStringAsync(request).ConfigureAwait(true);
                return new[] { singleResponse };
            }

            // There are three outcomes. Overflowed sends nothing, not split sends the request
            // whole, and split sends each chunk as its own request.
            var requestInfo = RequestSplitter.Split(request);

            if (requestInfo.Overflowed)
            {
                ProtocolLog.WriteWarn(
                    $"{StringDecoder.GetString411()}{TagString}{StringDecoder.GetString379()}{requestInfo.PrimaryKey}" +
                    $"{StringDecoder.GetString229()}{requestInfo.SecondaryKey}{StringDecoder.GetString384()}{requestInfo.TotalBytes}" +
                    $"{StringDecoder.GetString24()}{192 * 1024}{StringDecoder.GetString412()}{requestInfo.FieldCount}" +
                    $"{StringDecoder.GetString381()}{requestInfo.RowCount}{StringDecoder.GetString413()}{requestInfo.ChunkCount}" +
                    $"{StringDecoder.GetString414()}{8}{StringDecoder.GetString415()}{requestInfo.Note}");

                // On overflow, callers get zero responses rather than an error response.
                return Array.Empty<DataResponseT>();
            }

            if (!requestInfo.IsSplit)
            {
                // A rejected split is only logged, and the whole request is still sent.
                if (requestInfo.IsRejected)
                {
                    ProtocolLog.WriteWarn(
                        $"{StringDecoder.GetString416()}{TagString}{StringDecoder.GetString379()}{requestInfo.PrimaryKey}" +
                        $"{StringDecoder.GetString229()}{requestInfo.SecondaryKey}{StringDecoder.GetString384()}{requestInfo.TotalBytes}" +
                        $"{StringDecoder.GetString417()}{24 * 1024}{StringDecoder.GetString415()}{requestInfo.RejectReason}");
                }

                var singleResponse = await RequestByStringAsync(request).ConfigureAwait(true);
                return new[] { singleResponse };
            }

            // Min and Max throw InvalidOperationException on an empty sequence, so a split result
            // has to carry at least one chunk length.
            var minLength = requestInfo.ChunkLengths.Min();
            var maxLength = requestInfo.ChunkLengths.Max();
            ProtocolLog.WriteInfo(
                $"{StringDecoder.GetString418()}{TagString}{StringDecoder.GetString379()}{requestInfo.PrimaryKey}" +
                $"{StringDecoder.GetString229()}{requestInfo.SecondaryKey}{StringDecoder.GetString384()}{requestInfo.TotalBytes}" +
                $"{StringDecoder.GetString417()}{24 * 1024}{StringDecoder.GetString412()}{requestInfo.FieldCount}" +
                $"{StringDecoder.GetString419()}{requestInfo.Chunks.Count}{StringDecoder.GetString420()}{minLength}" +
                $"{StringDecoder.GetString421()}{maxLength}");
            var stopwatch = Stopwatch.StartNew();
            // All chunks are sent at once. Each one is registered and raises Responsed separately.
            // WhenAll returns the responses in chunk order.
            var responseTasks = requestInfo.Chunks.Select(RequestByStringAsync).ToArray();
            var responses = await Task.WhenAll(responseTasks).ConfigureAwait(true);
            stopwatch.Stop();
            // A null response counts as bad but never as a time-out.
            var timeoutCount = responses.Count(f => f != null && f.IsTimeOutResponse);
            var badCount = responses.Count(f => f == null || f.IsBad);
            ProtocolLog.WriteInfo(
                $"{StringDecoder.GetString422()}{TagString}{StringDecoder.GetString379()}{requestInfo.PrimaryKey}" +
                $"{StringDecoder.GetString229()}{requestInfo.SecondaryKey}{StringDecoder.GetString419()}{responses.Length}" +
                $"{StringDecoder.GetString423()}{badCount}{StringDecoder.GetString424()}{timeoutCount}" +
                $"{StringDecoder.GetString425()}{stopwatch.ElapsedMilliseconds}");
            return responses;
        }

        /// <summary>
        /// Same as RequestByStringAsync with JSON attached, but it does not copy InstanceID onto
        /// bad responses.
        /// </summary>
        internal async Task<DataResponseT> RequestJsonAsync(string request, string additionalJson)
        {
            var data = new DataRequestT();
            data.RequestString = request;
            data.JsonString = additionalJson;
            var response = await RequestDataAsync(data).ConfigureAwait(true);
            Responsed?.Invoke(response);
            return response;
        }

        /// <summary>
        /// Subscribes to data from the server based on the given request.
        /// </summary>
        /// <param name="request">The server request.</param>
        /// <returns>The DataPushJob for the subscribed data.</returns>
        internal DataPushJobT CreateSubscription(string request)
        {
            // Links the subscription and the push job in both directions, then records and submits
            // them. The job is returned at once, and the actual send happens when the dispatcher
            // calls RequestSubscriptionCore.
            var subscription = new DataSubscriptionT();
            subscription.SubscriptionString = request;

            DataSubscription dataSubscription = subscription;
            var dataPushJob = new DataPushJobT();
            dataPushJob.Session = this;
            dataPushJob.Subscription = dataSubscription;
            // The assignment sets the subscription's PushJob and gives back the same job, cast to
            // DataPushJobT.
            DataPushJobT result = (DataPushJobT)(dataSubscription.PushJob = dataPushJob);

            AddPushJobWithSubscribe(dataSubscription, true);

            return result;
        }
        #endregion
        #endregion
        #region Login                
        private async Task<LoginResult> DoConnectAndLoginAsync(IPEndPoint ip_endPoint)
        {
            try
            {
                // The previous map is cleared in place, so anyone still holding the old
                // LoginResult sees it empty.
                if (CurrentLoginResult != null && CurrentLoginResult.ResultMap != null)
                    CurrentLoginResult.ResultMap.Clear();

                // The new client is stored before connecting. A later connect that replaces Client
                // can then be detected after the logon wait.
                Client = new BinaryPackClient();
                var client = Client;

                // The handlers are attached before connecting so the logon reply cannot be missed.
                // ResetDisconnectState detaches them when this client disconnects.
                client.DataPackReceived += ProcessPackReceived;
                client.Disconnected += ResetDisconnectState;

                BinaryPack logon_pack = MakeLogOnPack();
                var logon_request = new DataRequestT();

                await client.ConnectServerAsync(ip_endPoint.Address.ToString(), ip_endPoint.Port);

                if (client.IsConnected)
                {
                    var sendTimeStamps = Client.SendPackAsync(logon_pack);
                    logon_request.Status.BeforeSendDateTime = sendTimeStamps.BeforeSendDateTime;
                    logon_request.Status.AfterSendDateTime = sendTimeStamps.AfterSendDateTime;

                    // Waits up to ResponseTimeout for ProcessLogOn to release the semaphore. A
                    // time-out is only logged, and the code goes on with whatever
                    // CurrentLoginResult holds, possibly the cleared earlier one.
                    if (!await LoginSignal.WaitAsync(BinaryPackClient.ResponseTimeout).ConfigureAwait(true))
                    {
                        ProtocolLog.WriteError(StringDecoder.GetString401());
                    }

                    // If another connect replaced Client during the wait, this client is dropped
                    // and the shared result is returned.
                    if (Client != client)
                    {
                        client.ForceDisconnect();
                        return CurrentLoginResult;
                    }

                    if (CurrentLoginResult != null && CurrentLoginResult.IsSuccess)
                    {
                        // After a successful login, the dispatcher may send subscriptions it held
                        // while offline. A failed login disconnects the client instead.
                        this._SubscriptionLifecycleManager.FlushPending();
                    }
                    else
                    {
                        client.ForceDisconnect();
                    }

                    return CurrentLoginResult;
                }
                // If the connect did not leave the client connected, this returns the result whose
                // map was cleared above.
                return CurrentLoginResult;
            }
            catch (Exception ex)
            {
                // Any exception is logged, the current Client is force-disconnected and null is
                // returned, so callers test for null before IsSuccess.
                ProtocolLog.WriteError($"{StringDecoder.GetString402()}{ip_endPoint}{StringDecoder.GetString403()}{TagString}{StringDecoder.GetString341()}{ex}");
                Client.ForceDisconnect();
            }
            return null;
        }

        /// <summary>
        /// Handles the client's Disconnected event. It stops the dispatcher, clears every push job,
        /// then detaches both handlers so the old client no longer feeds this session.
        /// </summary>
        private void ResetDisconnectState(BinaryPackClient previous_client)
        {
            this.NotifyKickUsers(StringDecoder.GetString367(), previous_client?.CurrentEndPoint);
            if (previous_client != null)
            {
                previous_client.DataPackReceived -= this.ProcessPackReceived;
                previous_client.Disconnected -= this.ResetDisconnectState;
            }
        }

        /// <summary>
        /// Logoff this instance.
        /// </summary>
        public void LogOff()
        {
            // Subscriptions are dropped before the client disconnects.
            this.NotifyKickUsers(StringDecoder.GetString368(), this.ConnectedEndPoint);
            this.Client?.Disconnect();
        }
        public string GetSubscriptionStatusSnapshot()
        {
            return this._PushJobStore.DescribeAll();
        }

        /// <summary>
        /// Takes the removal path of AddPushJobWithSubscribe.
        /// </summary>
        public void StopPushJob(ProtocolPushJob data_push_job)
        {
            AddPushJobWithSubscribe(data_push_job.Subscription, false);
        }

        #endregion
        #region Send Receive Processor

        /// <summary>
        /// The pack kind selects the path. Off means a logon reply and On means a response or push.
        /// Any other kind throws inside the client's receive event.
        /// </summary>
        private void ProcessPackReceived(PackReceivedEventArgs args)
        {
            PackData data_pack = new PackData(args.ReceivedPack);
            var pack_type = data_pack.Kind;

            switch (pack_type)
            {
                case ToggleKind.Off:
                    ProcessLogOn(args);
                    return;
                case ToggleKind.On:
                    AssignResponse(args);
                    return;
            }

            throw new Exception($"{StringDecoder.GetString369()}{pack_type}");
        }

        private void ProcessLogOn(PackReceivedEventArgs args)
        {
            // The body bytes are decoded, one substring is replaced, and the text is parsed into
            // key/value pairs split on CR and LF.
            var body = TextEncodings.Encoding.GetString(args.ReceivedPack.FullBytes, args.ReceivedPack.BodyStartIndex, args.ReceivedPack.BodyLength).Replace(StringDecoder.GetString370(), StringDecoder.GetString71());
            var actual_dict = QueryStringParser.ParseQuery(body, false, new[] { '\r', '\n' });

            // The debug line is written only when both values are present.
            if (actual_dict.TryGetValue(StringDecoder.GetString310(), out var ipAddr) && actual_dict.TryGetValue(StringDecoder.GetString371(), out var sessionId))
            {
                ProtocolLog.WriteDebug(StringDecoder.GetString372() + ipAddr + StringDecoder.GetString373() + sessionId);
            }

            // The result is set before Release, so the waiting login reads the new result once it
            // wakes.
            CurrentLoginResult = new LoginResult(actual_dict);
            this.LoginSignal.Release();
        }

        /// <summary>
        /// BroadCast Determine If It's a Response to a Request Or a Push.
        /// Responsible for Transmitting Push Responses.
        /// </summary>
        private void AssignResponse(PackReceivedEventArgs args)
        {
            // Builds the response from the raw pack and stamps it with the receive time.
            var data_response = new DataResponseT();
            data_response.FromBinaryPack(args.ReceivedPack);
            data_response.ReceiveTime = args.ReceivedTime;

            if (data_response.IsPushResponse)
            {
                // Two reserved shared keys go to events on the thread pool. Every other push goes
                // to the shared handler.
                if (data_response.PushKey.SharedKey == StringDecoder.GetString374())
                {
                    Task.Run(() => this.MarketInitialed?.Invoke(data_response));
                    return;
                }

                string shared_key = data_response.PushKey.SharedKey;
                if (shared_key == StringDecoder.GetString375())
                {
                    Task.Run(() =>
                    {
                        var payload = data_response.AsProtocolString();
                        ProtocolLog.WriteInfo(string.Concat(StringDecoder.GetString399(), payload, StringDecoder.GetString400(), TagString));
                        KickUsers?.Invoke(payload, TagString);
                    });
                    return;
                }
                ResponseHandlers.Handler.Invoke(data_response);
                // The response is reset as soon as the handler returns.
                data_response.Reset();
                return;
            }

            // Find the request and response ID to it's self
            var data_request = GetRequest(data_response);
            if (data_request != null)
            {
                // Unregistering before Release keeps a request from being matched twice and hands
                // the response to the waiting caller.
                RemoveRequest(data_request);
                data_request.Status.Response = data_response;
                data_response.Request = data_request;
                data_request.ResponsedEvent.Release();
            }
        }
        
        #endregion
        #region Request/Subversion Processor
        /// <summary>
        /// Returns the push jobs the store links to this response.
        /// </summary>
        public List<DataPushJobT> FindPushJobs(DataResponseT dataResponse)
        {
            return this._PushJobStore.GetJobsFor(dataResponse);
        }

        /// <summary>
        /// Reports whether the store has any job for this shared key.
        /// </summary>
        protected bool HasPushSharedKeyCore(String sharedKey)
        {
            return this._PushJobStore.HasJobs(sharedKey);
        }
        #region RequestQueryCore(RQ)

        /// <summary>
        /// Send the request and wait for its response.
        /// Returns a time-out response when no response arrives in time.
        /// </summary>
        /// <param name="data">The data request.</param>
        /// <returns>Data Response</returns>
        private async Task<DataResponseT> RequestDataAsync(DataRequestT data)
        {
            try
            {
                var pack = data.ToBinaryPack();

                // A blocked request gets an empty response without being registered or sent.
                if (TryGuardDuplicateSubscriptionContent(pack, data.Parameters, StringDecoder.GetString426()))
                {
                    data.Status.Response = new DataResponseT();
                    return data.Status.Response as DataResponseT;
                }

                // The request is registered before sending, so a fast reply can still find it.
                Add(data);
                Requested?.Invoke(data);

                var sendTimeStamps = Client.SendPackAsync(pack);
                data.Status.BeforeSendDateTime = sendTimeStamps.BeforeSendDateTime;
                data.Status.AfterSendDateTime = sendTimeStamps.AfterSendDateTime;

                var wait_time = BinaryPackClient.ResponseTimeout;
                // Example: an endpoint id of "212" waits 5000 ms, "1505" returns an empty response
                // without waiting, and "abc" fails TryParse and keeps the default timeout.
                if (data.Parameters.ContainsKey(StringDecoder.GetString40()) && int.TryParse(data.Parameters[StringDecoder.GetString40()], out int ep_id))
                {
                    if (ep_id >= 1500 && ep_id <= 1510)
                    {
                        // For 1500 through 1510 no reply is awaited. The request is unregistered
                        // and its semaphore disposed right after the send.
                        this.RemoveRequest(data);
                        data.ResponsedEvent.Dispose();
                        return new DataResponseT();
                    }

                    if (ep_id >= 210 && ep_id <= 213)
                    {
                        wait_time = 5 * 1000;
                    }
                }

                // A time-out with no response unregisters the request and returns a time-out
                // response. If a response arrived despite a time-out, the else branch returns it.
                var is_timeout = !(await data.ResponsedEvent.WaitAsync(wait_time).ConfigureAwait(true));

                // Send Timeout No Response to data
                if (is_timeout && data.Status.Response == null)
                {
                    this.RemoveRequest(data);
                    data.Status.Response = new DataResponseT { IsTimeOutResponse = true };
                }
                else
                {
                    data.ResponsedEvent.Dispose();
                }

                return data.Status.Response as DataResponseT;

            }
            catch (Exception ex)
            {
                // Logs three parameter values, using empty strings when they are missing, and then
                // returns an empty response.
                ProtocolLog.WriteError($"{StringDecoder.GetString427()}{TagString}{StringDecoder.GetString379()}{GetParameterValue(data?.Parameters, StringDecoder.GetString40())}{StringDecoder.GetString229()}{GetParameterValue(data?.Parameters, StringDecoder.GetString80())}{StringDecoder.GetString380()}{GetParameterValue(data?.Parameters, StringDecoder.GetString51())}{StringDecoder.GetString341()}{ex}");
                data.Status.Response = new DataResponseT();
            }
            return data.Status.Response as DataResponseT;
        }

        #endregion
        #endregion
        #region SubscriptionCore(SB)

        #region SubscriptionCoreMath(SM)
        /// <summary>
        /// A flag of true adds the job. A flag of false removes it, and a removal that returns true
        /// ends the call with no event and no submit. The other paths raise the routing event
        /// outside the lock and then submit.
        /// </summary>
        private void AddPushJobWithSubscribe(DataSubscription subscription, bool flag)
        {
            bool isChanged = false;
            lock (this._PushJobStore.SyncRoot)
            {
                if (flag)
                {
                    this.AddPushJobCore(subscription.PushJob);
                    isChanged = true;
                }
                else
                {
                    if (this.RemovePushJobCore(subscription.PushJob)) return;
                    isChanged = true;
                }
            }

            if (isChanged)
            {
                this.SubscriptionRoutingChanged?.Invoke();
            }

            this._SubscriptionLifecycleManager.Submit(subscription);
        }

        /// <summary>
        /// Does nothing while offline. Otherwise it merges the subscription with the one stored
        /// under the same shared key, checks the size limits, sends, raises Requested with a
        /// request carrying the subscription text, and stores the merged subscription.
        /// </summary>
        private Task RequestSubscriptionCore(DataSubscription current_subscription)
        {
            if (IsOnline == false || Client == null)
                return Task.CompletedTask;

            var existingSubscription = FindSubscription(current_subscription.PushKey.SharedKey);
            var normalizedSubscription = AddPushJobWithSubscribeCore(current_subscription, existingSubscription);

            var logon_pack = normalizedSubscription.ToBinaryPack();

            if (TryGuardDuplicateSubscriptionContent(logon_pack, normalizedSubscription.ParameterDictionary, StringDecoder.GetString376()))
                return Task.CompletedTask;

            var requestRecord = new DataRequestT();
            var sendTimeStamps = Client.SendPackAsync(logon_pack);
            requestRecord.Status.BeforeSendDateTime = sendTimeStamps.BeforeSendDateTime;
            requestRecord.Status.AfterSendDateTime = sendTimeStamps.AfterSendDateTime;

            var request = new DataRequestT()
            {
                RequestString = normalizedSubscription.SubscriptionString
            };

            Requested?.Invoke(request);
            StoreSubscription(normalizedSubscription);

            return Task.CompletedTask;
        }

        private bool TryGuardDuplicateSubscriptionContent(BinaryPack pack, IDictionary<string, string> parameters, string requestType)
        {
            // Blocks when a parameter lists more than 50 comma-separated items. For example, 51
            // items are blocked and 50 are allowed.
            var bodyLength = CommaCounter.CountItems(GetParameterValue(parameters, StringDecoder.GetString77()));
            if (bodyLength > 50)
            {
                var standardMessage = $"{StringDecoder.GetString377()}{TagString}{StringDecoder.GetString378()}{requestType}{StringDecoder.GetString379()}{GetParameterValue(parameters, StringDecoder.GetString40())}{StringDecoder.GetString229()}{GetParameterValue(parameters, StringDecoder.GetString80())}{StringDecoder.GetString380()}{GetParameterValue(parameters, StringDecoder.GetString51())}{StringDecoder.GetString381()}{bodyLength}{StringDecoder.GetString382()}{50}";
                ProtocolLog.WriteWarn(standardMessage);
                return true;
            }

            // Blocks a body larger than 192 KiB. For example, 196608 bytes pass and 196609 bytes
            // are blocked and logged.
            if (pack.BodyLength <= 192 * 1024) return false;
            {
                var message = $"{StringDecoder.GetString383()}{TagString}{StringDecoder.GetString378()}{requestType}{StringDecoder.GetString379()}{GetParameterValue(parameters, StringDecoder.GetString40())}{StringDecoder.GetString229()}{GetParameterValue(parameters, StringDecoder.GetString80())}{StringDecoder.GetString380()}{GetParameterValue(parameters, StringDecoder.GetString51())}{StringDecoder.GetString384()}{pack.BodyLength}{StringDecoder.GetString24()}{192 * 1024}";
                ProtocolLog.WriteWarn(message);
                return true;
            }

        }

        /// <summary>
        /// Returns an empty string for a null dictionary or a missing key, so log messages never
        /// fail on absent parameters.
        /// </summary>
        private static string GetParameterValue(IDictionary<string, string> parameters, string key)
        {
            if (parameters != null && parameters.TryGetValue(key, out var value))
                return value;

            return string.Empty;
        }

        /// <summary>
        /// Submits to the dispatcher without touching the store.
        /// </summary>
        private void AddPushJobWithSubscribe(DataSubscription subscription)
        {
            this._SubscriptionLifecycleManager.Submit(subscription);
        }

        /// <summary>
        /// The existing subscription is null when none is stored under the shared key.
        /// </summary>
        private DataSubscription AddPushJobWithSubscribeCore(DataSubscription sub, DataSubscription org = null)
        {
            lock (this._PushJobStore.SyncRoot)
            {
                return this._PushJobStore.MergeSubscriptions<DataSubscriptionT>(sub, org);
            }
        }

        private DataSubscription FindSubscription(string name)
        {
            lock (this._PushJobStore.SyncRoot)
            {
                return this._PushJobStore.FindSubscription(name);
            }
        }

        private void StoreSubscription(DataSubscription sub)
        {
            lock (this._PushJobStore.SyncRoot)
            {
                this._PushJobStore.StoreSubscription(sub);
            }
        }

        /// <summary>
        /// Callers already hold SyncRoot.
        /// </summary>
        private void AddPushJobCore(ProtocolPushJob job)
        {
            this._PushJobStore.AddJob(job);
        }

        /// <summary>
        /// Callers already hold SyncRoot. The boolean decides whether AddPushJobWithSubscribe stops
        /// early.
        /// </summary>
        private bool RemovePushJobCore(ProtocolPushJob push_job)
        {
            return this._PushJobStore.RemoveJob(push_job);
        }
        #endregion

        public List<ProtocolPushJob> GetAllPushjobs()
        {
            return this._PushJobStore.AllJobs();
        }

        /// <summary>
        /// Shared by LogOff and the disconnect handler. The dispatcher stops first with the reason
        /// and endpoint, then all jobs are cleared under the lock.
        /// </summary>
        private void NotifyKickUsers(string reason, IPEndPoint endpoint)
        {
            this._SubscriptionLifecycleManager.Stop(reason, endpoint);
            lock (this._PushJobStore.SyncRoot)
            {
                this._PushJobStore.ClearAll();
            }
        }

        #region Interface Virture Private

        /// <summary>
        /// These callbacks read the live values each time the dispatcher calls them.
        /// </summary>
        private string LogonTag() { return TagString; }

        private bool HasCurrentQuoteConnection() { return IsOnline; }

        private IPEndPoint GetLogonEndPoint() { return ConnectedEndPoint; }

        #endregion

        #endregion
        #region Subscription Bridge

        private BinaryPack MakeLogOnPack()
        {
            // The logon body comes from the EmptyBytesSource delegate.
            var logon_body = EmptyBytesSource.EmptyBytes.Invoke();
            BinaryPack logon_pack = new BinaryPack();
            logon_pack.FillBody(logon_body);
            return logon_pack;
        }

        /// <summary>
        /// Thin wrappers around the request registry used for request/response matching.
        /// </summary>
        private void Add(DataRequest data_request) { this._RequestManager.Register(data_request); }
        private void RemoveRequest(DataRequest data_request) { this._RequestManager.Unregister(data_request); }
        private DataRequest GetRequest(DataResponse data_response) { return this._RequestManager.FindRequest(data_response); }

        #endregion
    }
}
