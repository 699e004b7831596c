/*
 * Runs one client connection to a quote server. It logs in over a BinaryPackClient, sends requests
 * and waits for their matching responses, and queues push subscriptions. Login creates a fresh
 * client, sends an auth pack, then waits on a semaphore that the receive handler releases once the
 * Auth pack has been parsed into CurrentLoginResult. Normal packs either go to push caching and
 * events or, through the request tracker, back to the SendRequestAsync call that is waiting for
 * them. Subscriptions are kept in the registry under its SyncRoot lock and sent by the
 * subscription sender, which starts after a successful login and is stopped on disconnect or
 * log-off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.QuoteCore.Protocols
{
	/// <summary>
	/// The new() constraints are needed because the session builds its own requests, responses,
	/// subscriptions and push jobs, both for normal traffic and for empty or timeout results.
	/// </summary>
	public class DataSession<DataRequestT, DataResponseT, DataSubscriptionT, DataPushJobT> : IDataSession
	where DataRequestT : DataRequest, new()
	where DataResponseT : DataResponse, new()
	where DataSubscriptionT : DataSubscription, new()
	where DataPushJobT : ProtocolPushJob, new()
	{
		private readonly ProtocolSubscriptionSender _subscriptionSender;
		private readonly ProtocolRequestTracker _requestTracker = new ProtocolRequestTracker();
		private readonly ProtocolSubscriptionRegistry<DataPushJobT> _subscriptionRegistry = new ProtocolSubscriptionRegistry<DataPushJobT>();

		public DataSession()
		{
			// The sender gets delegates rather than values, so at send time it reads the current
			// tag, online state and endpoint, which change each time a login replaces PackClient.
			_subscriptionSender = new ProtocolSubscriptionSender(
				() => TagString,
				() => IsOnline,
				() => ConnectedEndPoint,
				SendSubscriptionAsync);
		}

		public string TagString { get; set; }

		public bool IsOnline => PackClient != null && PackClient.IsConnected;

		public IProtocolSessionTarget? CurrentServerGroup
		{
			// LoginNextAsync and ReconnectLogin return a failed LoginResult with a null map while
			// this is unset, so it must be assigned before either is used.
			get; set;
		}

		public LoginResult CurrentLoginResult { get; private set; } = new LoginResult(new Dictionary<string, string>());

		private BinaryPackClient? PackClient { get; set; }

		public IPEndPoint? ConnectedEndPoint => PackClient?.CurrentEndPoint;

		private SemaphoreSlim LoginResponsedEvent { get; } = new SemaphoreSlim(0, 1);

		public event RequestedEventHandler? Requested;
		public event ResponsedEventHandler? Responsed;
		public event MarketInitialEventHandler? MarketInitialed;
		public event Action<string, string>? KickUsers;
		public event Action? SubscriptionRoutingChanged;

		public async Task<LoginResult> LogoffAndLogin(IPEndPoint end_point)
		{
			// The current client is stopped before LoginAsync assigns a new one to PackClient, so
			// the old connection does not keep feeding packs into this session.
			LogOff();

			return await LoginAsync(end_point);
		}

		public async Task<LoginResult> LoginNextAsync()
		{
			if ( CurrentServerGroup is null )
			{
				// A null result map makes IsSuccess false, so callers get a failed result instead
				// of null.
				return new LoginResult(null);
			}

			var tagString = string.Join(",", CurrentServerGroup.ServiceTags);

			// PickNextEndpoint moves through the group's endpoints, and a null here means there is
			// nothing to try.
			var ipPort = CurrentServerGroup.PickNextEndpoint();
			if ( ipPort is null )
			{
				return new LoginResult(null);
			}

			ProtocolLog.LogInfo($"Start Connect IP: {ipPort.Address}|{tagString}");

			var loginResult = await LoginAsync(ipPort);
			if ( loginResult != null && loginResult.IsSuccess )
			{
				return loginResult;
			}
			else
			{
				ProtocolLog.LogError($"Connect Failed. IP:{ipPort} ServiceTag:{tagString}  ");
				// The first endpoint has already failed, so the rest of the group is tried. With
				// EndpointCount 3, TryNextLoginAsync(2) makes up to two more attempts and returns
				// the last failed result if none succeeds.
				if ( CurrentServerGroup.EndpointCount - 1 > 0 )
				{
					return await TryNextLoginAsync(CurrentServerGroup.EndpointCount - 1);
				}
				else
				{
					return loginResult;
				}
			}
		}

		public async Task<LoginResult> ReconnectLogin(bool isNetworkAvailable)
		{
			// Only one endpoint is tried, unlike LoginNextAsync, which walks the rest of the
			// group. isNetworkAvailable only decides whether the attempt and the failure are
			// logged.
			if ( CurrentServerGroup is null )
			{
				return new LoginResult(null);
			}

			var tagString = string.Join(",", CurrentServerGroup.ServiceTags);

			var nextPoint = CurrentServerGroup.PickNextEndpoint();
			if ( nextPoint is null )
			{
				return new LoginResult(null);
			}

			if ( isNetworkAvailable )
			{
				ProtocolLog.LogInfo($"Start ReConnecting to {nextPoint.Address}|{tagString}");
			}

			var loginResult = await LoginAsync(nextPoint);
			if ( loginResult != null && loginResult.IsSuccess )
			{
				return loginResult;
			}

			if ( isNetworkAvailable )
			{
				ProtocolLog.LogError($"ReConnect Failed. IP:{nextPoint} ServiceTag:{tagString}  ");
			}

			return loginResult;
		}

		private async Task<LoginResult> TryNextLoginAsync(int Count)
		{
			// Each call makes one attempt and then decrements Count. For Count 2: attempt, Count
			// becomes 1, recurse, attempt, Count becomes 0, return that result.
			var point = CurrentServerGroup!.PickNextEndpoint();
			var loginResult = await LoginAsync(point);

			if ( loginResult != null && loginResult.IsSuccess )
			{
				return loginResult;
			}

			if ( --Count <= 0 )
			{
				return loginResult;
			}
			else
			{
				return await TryNextLoginAsync(Count);
			}
		}

		public async Task<DataResponseT> RequestDataAsync(string requestString)
		{
			var request = new DataRequestT { RequestString = requestString };

			var response = await SendRequestAsync(request);
			// A bad response is stamped with the request's InstanceID, so Responsed listeners can
			// still link it to its request.
			if ( response.IsBad )
			{
				response.InstanceID = request.InstanceID;
			}

			Responsed?.Invoke(response);

			return response;
		}

		public async Task<IReadOnlyList<DataResponseT>> RequestDataBatchAsync(string requestString)
		{
			// Only request types derived from DataRequestV2 are planned and split. Any other type
			// goes out as one request and comes back in a one-element array.
			if ( !typeof(DataRequestV2).IsAssignableFrom(typeof(DataRequestT)) )
			{
				var response = await RequestDataAsync(requestString);
				return new[] { response };
			}

			var plan = ProtocolV2RequestBatcher.CreatePlan(requestString);
			if ( plan.WasRejected )
			{
				ProtocolLog.LogWarn(
					$"QuoteCore V2 logical request rejected by safety guard: " +
					$"tag={TagString}, requestId={plan.RequestId}, market={plan.Market}, " +
					$"payloadBytes={plan.OriginalPayloadBytes}, limitBytes={196608}, " +
					$"codeCount={plan.CodeCount}, fieldCount={plan.FieldCount}, " +
					$"estimatedBatchCount={plan.EstimatedBatchCount}, maxBatchCount={8}, reason={plan.RejectionReason}");
				// A rejected plan sends nothing and returns an empty list, not a bad response.
				return Array.Empty<DataResponseT>();
			}

			// An unsplit plan sends the original string unchanged. Being oversized only adds a
			// warning.
			if ( !plan.WasSplit )
			{
				if ( plan.WasOversized )
				{
					ProtocolLog.LogWarn(
						$"QuoteCore oversized V2 request sent without split: " +
						$"tag={TagString}, requestId={plan.RequestId}, market={plan.Market}, " +
						$"payloadBytes={plan.OriginalPayloadBytes}, thresholdBytes={24576}, reason={plan.UnsplitReason}");
				}

				var response = await RequestDataAsync(requestString);
				return new[] { response };
			}

			var minBatchBytes = plan.BatchPayloadBytes.Min();
			var maxBatchBytes = plan.BatchPayloadBytes.Max();
			ProtocolLog.LogInfo(
				$"QuoteCore oversized V2 request split: tag={TagString}, requestId={plan.RequestId}, market={plan.Market}, " +
				$"payloadBytes={plan.OriginalPayloadBytes}, thresholdBytes={24576}, " +
				$"codeCount={plan.CodeCount}, batchCount={plan.RequestStrings.Count}, minBatchBytes={minBatchBytes}, maxBatchBytes={maxBatchBytes}");

			var stopwatch = Stopwatch.StartNew();
			// The batches are sent at the same time. Each goes through RequestDataAsync, so each
			// raises Responsed and has its own timeout, and Task.WhenAll returns the responses in
			// the order of plan.RequestStrings.
			var responses = await Task.WhenAll(
				plan.RequestStrings.Select(RequestDataAsync).ToArray());
			stopwatch.Stop();

			// Timeouts are counted on their own for the completion log, next to the count of null
			// or bad responses.
			var timeoutCount = responses.Count(response =>
			{
				var dataResponse = response as DataResponse;
				return dataResponse is not null && dataResponse.IsTimeOutResponse;
			});

			var badCount = responses.Count(response => response is null || response.IsBad);
			ProtocolLog.LogInfo(
				$"QuoteCore oversized V2 request batches completed: tag={TagString}, requestId={plan.RequestId}, " +
				$"market={plan.Market}, batchCount={responses.Length}, badCount={badCount}, timeoutCount={timeoutCount}, elapsedMs={stopwatch.ElapsedMilliseconds}");

			return responses;
		}

		public async Task<DataResponseT> RequestDataAsync(string requestString, string ExtraJsonString)
		{
			// Unlike the single-argument overload, this one does not copy the request's InstanceID
			// onto a bad response.
			var request = new DataRequestT { RequestString = requestString, JsonString = ExtraJsonString };

			var response = await SendRequestAsync(request);

			Responsed?.Invoke(response);

			return response;
		}

		public DataPushJobT SubscribeDataAsync(string subscription_string)
		{
			// The subscription and its push job are linked to each other before registration,
			// because ChangeSubscription reaches the job through user_subscription.PushJob.
			var data_subscription = new DataSubscriptionT { SubscriptionString = subscription_string };
			var data_push_job = new DataPushJobT { Session = (IDataSession)this, Subscription = (DataSubscription)data_subscription };

			data_subscription.PushJob = data_push_job;

			// The push job is returned as soon as it is registered and queued, before anything is
			// sent, since the sender does the sending later.
			ChangeSubscription(data_subscription, true);

			return data_push_job;
		}

		private async Task<LoginResult> LoginAsync(IPEndPoint end_point)
		{
			try
			{
				// The previous result's map is cleared in place, so any code still holding that
				// LoginResult sees its keys disappear. HandleAuthDataPack later assigns a new
				// object.
				if ( CurrentLoginResult != null && CurrentLoginResult.ResultMap != null )
				{
					CurrentLoginResult.ResultMap.Clear();
				}

				// The local packClient keeps this attempt's client, because PackClient can be
				// replaced by another login while this one waits, which is checked after the wait.
				var packClient = PackClient = new BinaryPackClient();

				PackClient.DataPackReceived += OnDataPackReceived;
				PackClient.Disconnected += HandlePackClientDisconnected;

				var auth_pack = MakeAuthRequestPack();
				var dataRequest = new DataRequestT();

				// Both handlers are attached before connecting so that no pack or disconnect from
				// the new client is missed.
				await PackClient.ConnectServerAsync(end_point.Address.ToString(), end_point.Port);

				if ( packClient.IsConnected is true )
				{
					var stamp = PackClient.SendPackAsync(auth_pack);

					dataRequest.Status.BeforeSendDateTime = stamp.BeforeSendDateTime;
					dataRequest.Status.AfterSendDateTime = stamp.AfterSendDateTime;

					// The wait ends when HandleAuthDataPack releases the semaphore or when
					// ResponseTimeout runs out. After a timeout, CurrentLoginResult is normally
					// still the cleared map with no VerifyCode, so IsSuccess is false and the
					// client is dropped below.
					if ( await LoginResponsedEvent.WaitAsync(BinaryPackClient.ResponseTimeout) is false )
					{
						ProtocolLog.LogError("Login is not responded.");
					}

					// If another login replaced PackClient during the wait, this attempt's client
					// is closed and the shared current result is returned.
					if ( !ReferenceEquals(PackClient, packClient) )
					{
						packClient.ForceDisconnect();
						return CurrentLoginResult;
					}

					if ( CurrentLoginResult != null && CurrentLoginResult.IsSuccess )
					{
						// Subscription sending starts only after a successful auth reply. A failed
						// reply closes the connection instead.
						_subscriptionSender.TryStartAfterLogin();
					}
					else
					{
						packClient.ForceDisconnect();
					}

					return CurrentLoginResult;
				}

				// If the connect did not leave the client connected, no auth pack is sent and the
				// current result is returned as it is.
				return CurrentLoginResult;
			}
			catch ( Exception ex )
			{
				ProtocolLog.LogError(
					$"QuoteCore LoginAsync failed: endpoint={end_point}, tag={TagString}, ex={ex}");
				PackClient.ForceDisconnect();

			}
			return null;
		}


		private void HandlePackClientDisconnected(BinaryPackClient pack)
		{
			// Runs once for each client that disconnects. Removing both handlers afterwards means
			// a dead client no longer calls into this session.
			StopSubscriptionSenderOnDisconnect("tcp-disconnected", pack?.CurrentEndPoint);

			if ( pack is not null )
			{
				pack.DataPackReceived -= OnDataPackReceived;
				pack.Disconnected -= HandlePackClientDisconnected;
			}
		}

		public void LogOff()
		{
			StopSubscriptionSenderOnDisconnect("manual-logoff", ConnectedEndPoint);
			PackClient?.Disconnect();
		}

		public string GetSubscriptionStatusSnapshot()
			=> _subscriptionRegistry.GetStatusSnapshot();

		public void StopPushJob(ProtocolPushJob data_push_job)
		{
			ChangeSubscription(data_push_job.Subscription, false);
		}

		public List<ProtocolPushJob> GetAllPushjobs()
			=> _subscriptionRegistry.GetAllPushJobs();

		private void StopSubscriptionSenderOnDisconnect(string reason, IPEndPoint? endpoint)
		{
			_subscriptionSender.StopOnDisconnect(reason, endpoint);

			// Clearing the mirrored server state means that after a reconnect,
			// SendSubscriptionAsync finds no server subscription and merges against an empty
			// server side.
			lock ( _subscriptionRegistry.SyncRoot )
			{
				_subscriptionRegistry.ClearMirroredServerState();
			}
		}

		private void AddSubscriptionToDequeue(DataSubscription subscription)
			=> _subscriptionSender.Add(subscription);

		private void OnDataPackReceived(PackReceivedEventArgs e)
		{
			var layout = new BinaryPackLayout(e.ReceivedPack);
			switch ( layout.PackType )
			{
				case PackType.Auth:
					HandleAuthDataPack(e);
					break;
				case PackType.Normal:
					HandleNormalDataPack(e);
					break;
				default:
					// An unknown pack type throws out of the receive handler and is not ignored.
					throw new Exception($"Bad Response Type : {layout.PackType}");
			}
		}

		private void HandleAuthDataPack(PackReceivedEventArgs e)
		{
			// The body is decoded as GBK, and its NUL separators become line breaks so the
			// key/value parser can split on CR and LF.
			var eStr = ProtocolEncodingHelper.GbkEncoding.GetString(e.ReceivedPack.FullBytes, e.ReceivedPack.BodyStartIndex, e.ReceivedPack.BodyLength).Replace("\0", "\r\n");
			var dict = ProtocolTextHelper.ParseKeyValuePairs(eStr, false, new[] { '\r', '\n' });

			if ( dict.TryGetValue("VerifyCode", out var str_verifycode) && dict.TryGetValue("S-Name", out var str_SY) )
			{
				ProtocolLog.LogDebug("认证: VerifyCode:" + str_verifycode + ", SeverName:" + str_SY);
			}

			CurrentLoginResult = new LoginResult(dict);

			// The semaphore's maximum count is 1, so a second release before LoginAsync takes the
			// first one throws SemaphoreFullException.
			LoginResponsedEvent.Release();
		}

		private void HandleNormalDataPack(PackReceivedEventArgs e)
		{
			var data_response = new DataResponseT();
			data_response.FromBinaryPack(e.ReceivedPack);
			data_response.ReceiveTime = e.ReceivedTime;

			if ( data_response.IsPushResponse )
			{
				// Market-init and kick pushes run their events on the thread pool, so slow
				// handlers do not hold up the receive path. All other pushes are cached and the
				// response object is reset.
				if ( data_response.PushKey.SharedKey == "MarketAutoPush" )
				{
					Task.Run(() => MarketInitialed?.Invoke(data_response));
				}
				else if ( data_response.PushKey.SharedKey == "KickUsers" )
				{
					Task.Run(() =>
					{
						var kickMessage = data_response.AsProtocolString();

						ProtocolLog.LogInfo("Kick Message:" + kickMessage + ", TagString:" + TagString);
						KickUsers?.Invoke(kickMessage, TagString);
					});
				}
				else
				{
					ProtocolPushDispatcher.CachePushResponse(data_response);
					data_response.Reset();
				}
			}
			else
			{
				// A non-push reply is matched to its waiting request through the tracker. A reply
				// with no match, for example one that arrives after its request timed out, is
				// dropped.
				var data_response_key_request = FindActiveRequest(data_response);

				if ( data_response_key_request is not null )
				{
					// The request is untracked and given its response before Release, so the
					// waiter in SendRequestAsync always finds Status.Response set when it wakes.
					RemoveActiveRequest(data_response_key_request);

					data_response_key_request.Status.Response = data_response;
					data_response.Request = data_response_key_request;
					data_response_key_request.ResponsedEvent.Release();
				}
			}
		}

		public List<DataPushJobT> FindPushJobs(DataResponseT dataResponse)
			=> _subscriptionRegistry.FindPushJobs(dataResponse);

		protected bool HasPushSharedKeyCore(string sharedKey)
			=> _subscriptionRegistry.HasPushJobs(sharedKey);

		private async Task<DataResponseT> SendRequestAsync(DataRequestT request)
		{
			try
			{
				var send_pack = request.ToBinaryPack();

				// A rejected payload is neither tracked nor sent, and the caller gets an empty
				// DataResponseT.
				if ( TryRejectUnsafePayload(send_pack, request.Parameters, "request") )
				{
					request.Status.Response = new DataResponseT();
					return request.Status.Response as DataResponseT;
				}

				// The request is tracked before it is sent, so a reply that arrives quickly can
				// still be matched.
				AddActiveRequest(request);
				Requested?.Invoke(request);

				var stamp = PackClient.SendPackAsync(send_pack);
				request.Status.BeforeSendDateTime = stamp.BeforeSendDateTime;
				request.Status.AfterSendDateTime = stamp.AfterSendDateTime;

				var timeout = BinaryPackClient.ResponseTimeout;
				// Requests with id 1500–1510 do not wait at all: they are untracked and return an
				// empty response. Ids 210–213 wait 5,000 ms instead of the default
				// ResponseTimeout.
				if ( request.Parameters.ContainsKey("id")
					&& int.TryParse(request.Parameters["id"], out var id) )
				{
					// 公共连接/非本机连接命令
					if ( id >= 1500 && id <= 1510 )
					{
						RemoveActiveRequest(request);
						request.ResponsedEvent.Dispose();
						return new DataResponseT();
					}

					// 所有大量数据同步命令
					if ( id >= 210 && id <= 213 )
					{
						timeout = 5_000;
					}
				}

				// A timeout creates the timeout response only if the receive handler has not set
				// one already. A reply that arrives just after the wait ends is therefore kept.
				if ( await request.ResponsedEvent.WaitAsync(timeout) is false
					&& request.Status.Response is null )
				{
					RemoveActiveRequest(request);
					request.Status.Response = new DataResponseT { IsTimeOutResponse = true };
				}
				else
				{
					request.ResponsedEvent.Dispose();
				}

				return request.Status.Response as DataResponseT;
			}
			catch ( Exception ex )
			{
				ProtocolLog.LogError(
					$"QuoteCore SendRequestAsync failed: tag={TagString}, requestId={GetProtocolParameter(request?.Parameters, "id")}, market={GetProtocolParameter(request?.Parameters, "market")}, method={GetProtocolParameter(request?.Parameters, "method")}, ex={ex}");
				// Any exception is logged with the request's id, market and method, and the caller
				// gets an empty response instead of an exception.
				request.Status.Response = new DataResponseT();
				return request.Status.Response as DataResponseT;
			}
		}

		private DataSubscription MergeSubscription(DataSubscription user_subscription, DataSubscription? server_subscription = null)
		{
			// Merging is done under the registry lock because the registry is shared with
			// ChangeSubscription and the disconnect cleanup.
			lock ( _subscriptionRegistry.SyncRoot )
			{
				return _subscriptionRegistry.MergeSubscription<DataSubscriptionT>(user_subscription, server_subscription);
			}
		}

		private DataSubscription FindActiveServerSubscription(string key)
		{
			lock ( _subscriptionRegistry.SyncRoot )
			{
				return _subscriptionRegistry.FindServerSubscription(key);
			}
		}

		private void AddActiveServerSubscription(DataSubscription sub)
		{
			lock ( _subscriptionRegistry.SyncRoot )
			{
				_subscriptionRegistry.AddServerSubscription(sub);
			}
		}

		private Task SendSubscriptionAsync(DataSubscription user_subscription)
		{
			// When offline, the subscription is not sent and the returned task has already
			// completed.
			if ( !IsOnline || PackClient is null )
			{
				return Task.CompletedTask;
			}

			// The user subscription is merged with whatever this session has already sent under
			// the same shared key, so one pack carries the combined subscription.
			var server_subscription = FindActiveServerSubscription(user_subscription.PushKey.SharedKey);
			var merged_subscription = MergeSubscription(user_subscription, server_subscription);

			var send_pack = merged_subscription.ToBinaryPack();
			if ( TryRejectUnsafePayload(send_pack, merged_subscription.ParameterDictionary, "subscription") )
			{
				return Task.CompletedTask;
			}

			var dataRequest = new DataRequestT();
			var stamp = PackClient.SendPackAsync(send_pack);

			dataRequest.Status.BeforeSendDateTime = stamp.BeforeSendDateTime;
			dataRequest.Status.AfterSendDateTime = stamp.AfterSendDateTime;

			var request = new DataRequestT { RequestString = merged_subscription.SubscriptionString };
			Requested?.Invoke(request);

			// The merged subscription is recorded as the server's state so that the next merge for
			// this key builds on it.
			AddActiveServerSubscription(merged_subscription);

			return Task.CompletedTask;
		}
		private bool TryRejectUnsafePayload(BinaryPack binaryPack, IDictionary<string, string>? parameters, string requestKind)
		{
			// The field guard runs first. A "datatype" with more than 50 separated values is
			// rejected, and a missing parameter is counted as an empty string.
			var fieldCount = ProtocolRequestSafetyLimits.CountSeparatedValues(GetProtocolParameter(parameters, "datatype"));
			if ( fieldCount > 50 )
			{
				ProtocolLog.LogWarn(
					$"QuoteCore final payload rejected by field-count guard: " +
					$"tag={TagString}, kind={requestKind}, requestId={GetProtocolParameter(parameters, "id")}, " +
					$"market={GetProtocolParameter(parameters, "market")}, method={GetProtocolParameter(parameters, "method")}, " +
					$"fieldCount={fieldCount}, fieldLimit={50}");
				return true;
			}

			// A body of exactly 196608 bytes is still sent. Only larger bodies are rejected.
			if ( binaryPack.BodyLength <= 196608 )
			{
				return false;
			}

			ProtocolLog.LogWarn(
				$"QuoteCore final payload rejected by safety guard: " +
				$"tag={TagString}, kind={requestKind}, requestId={GetProtocolParameter(parameters, "id")}, " +
				$"market={GetProtocolParameter(parameters, "market")}, method={GetProtocolParameter(parameters, "method")}, " +
				$"payloadBytes={binaryPack.BodyLength}, limitBytes={196608}");
			return true;
		}

		private static string GetProtocolParameter(IDictionary<string, string>? parameters, string key)
			=> parameters is not null && parameters.TryGetValue(key, out var value) ? value : string.Empty;

		private void ChangeSubscription(DataSubscription user_subscription, bool Isadd)
		{
			// Adding always raises SubscriptionRoutingChanged and queues the subscription.
			// Removing returns early, with no event and nothing queued, when RemoveActivePushJob
			// returns true.
			var needDebounce = false;

			lock ( _subscriptionRegistry.SyncRoot )
			{
				if ( Isadd )
				{
					AddActivePushJob(user_subscription.PushJob);
					needDebounce = true;
				}
				else
				{
					if ( RemoveActivePushJob(user_subscription.PushJob) )
					{
						return;
					}

					needDebounce = true;
				}
			}

			// The event is raised outside the lock, so handlers that go back into the registry
			// cannot deadlock on SyncRoot.
			if ( needDebounce )
			{
				SubscriptionRoutingChanged?.Invoke();
			}

			// Removals are queued as well as additions, so the sender can send a new merged
			// subscription after a job is dropped.
			AddSubscriptionToDequeue(user_subscription);
		}

		private BinaryPack MakeAuthRequestPack()
		{
			// The token bytes come from ProtocolAuth's replaceable factory, which returns an empty
			// array unless it has been set.
			var auth_token_pack = ProtocolAuth.GetAuthTokenPack();

			var bPack = new BinaryPack();
			bPack.FillBody(auth_token_pack);
			return bPack;
		}


		private void AddActiveRequest(DataRequest request)
			=> _requestTracker.Add(request);

		private void RemoveActiveRequest(DataRequest request)
			=> _requestTracker.Remove(request);

		private DataRequest? FindActiveRequest(DataResponse response)
			=> _requestTracker.Find(response);

		private void AddActivePushJob(ProtocolPushJob push_job)
			=> _subscriptionRegistry.AddPushJob(push_job);

		private bool RemoveActivePushJob(ProtocolPushJob push_job)
			=> _subscriptionRegistry.RemovePushJob(push_job);
	}
}
