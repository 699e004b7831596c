/*
 * Sets up and switches quote server connections for DataCenter, and forwards V2 and V3 protocol
 * requests and subscriptions to the two session dispatchers behind a validation guard.
 * ConnectAsync fills each dispatcher's server groups from the auth bootstrap only when they are
 * empty. It then awaits V2 login to the selected group while V3 login starts in the background.
 * Both switch methods refresh the passport before logging a session off and on again at a new
 * endpoint, then record the outcome in IsManualDisconnectedUnProcessed. Each request and
 * subscription method validates first; on rejection it returns an empty response, an empty list or
 * a push job flagged IsBad instead of sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCenter.Diagnostics;
using App.QuoteAdapters;
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;

namespace GalvaRia.QuoteCenter.Data;

 public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService, IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
 {
 private sealed partial class ConnectionController
 {
 /// <summary>
 /// Returns IsM_hqViceOnlined as read once the V2 login has finished; V3 login may still be running
 /// when this returns.
 /// </summary>
 internal async Task<bool> ConnectAsync()
 {
 QuoteServerBootstrap bootstrap = owner.authRuntime.GetQuoteServerBootstrap();
 string hqdns = bootstrap.RawV2ServerConfig;
 string wg = bootstrap.RawV3ServerConfig;
 // These flags are taken before any group list is assigned, so they record whether the bootstrap
 // config will be parsed; they are only used for logging.
 bool shouldUseAuthV2 = !owner.SessionDispatcherV2.DataServerGroups.Any();
 bool shouldUseAuthV3 = !owner.SessionDispatcherV3.DataServerGroups.Any();
 LogHelper.Quote.LogInfo($"QuoteCenter ConnectAsync start: existingV2Groups={owner.SessionDispatcherV2.DataServerGroups.Count}, existingV3Groups={owner.SessionDispatcherV3.DataServerGroups.Count}, shouldUseAuthV2={shouldUseAuthV2}, shouldUseAuthV3={shouldUseAuthV3}, isSign={owner.isPrimarySiteActive}, M_hqdns={hqdns}, M_wg={wg}");
 // Reusing already-configured V2 groups also sets isPrimarySiteActive to false; parsing fresh
 // groups leaves it unchanged.
 if (owner.SessionDispatcherV2.DataServerGroups.Any())
 {
 owner.isPrimarySiteActive = false;
 LogHelper.Quote.LogInfo("QuoteCenter ConnectAsync: reuse configured V2 groups, groups=" + DescribeServerGroups(owner.SessionDispatcherV2.DataServerGroups));
 }
 else
 {
 owner.SessionDispatcherV2.DataServerGroups = ServerConfigParser.ParseV2Servers(hqdns);
 LogHelper.Quote.LogInfo("QuoteCenter ConnectAsync: parsed auth V2 groups=" + DescribeServerGroups(owner.SessionDispatcherV2.DataServerGroups));
 }
 if (!owner.SessionDispatcherV3.DataServerGroups.Any())
 {
 owner.SessionDispatcherV3.DataServerGroups = ServerConfigParser.ParseV3Servers(wg);
 LogHelper.Quote.LogInfo("QuoteCenter ConnectAsync: parsed auth V3 groups=" + DescribeServerGroups(owner.SessionDispatcherV3.DataServerGroups));
 }
 else
 {
 LogHelper.Quote.LogInfo("QuoteCenter ConnectAsync: reuse configured V3 groups, groups=" + DescribeServerGroups(owner.SessionDispatcherV3.DataServerGroups));
 }
 LogHelper.Quote.LogInfo("QuoteCenter ConnectAsync gate before login: " + owner.DescribeConnectionState());
 // The group is chosen after both lists are set, and only V2 servers in that group take part in
 // the awaited login.
 var groupToMatch = owner.SelectActiveServerGroup();
 Task<bool> loginTask = owner.SessionDispatcherV2.LoginAllAsync(server => IsSameServerGroup(server, groupToMatch), "login-v2-core-gate");
 // This task is deliberately not awaited, so the connect result depends only on the V2 login and
 // V3 sessions log in alongside it.
 owner.SessionDispatcherV3.LoginAllAsync(null, "login-v3-background");
 await loginTask;
 LogHelper.Quote.LogInfo("QuoteCenter ConnectAsync gate after login: " + owner.DescribeConnectionState());
 // Health state, recovery and auxiliary routes are updated only when the check passes; on failure
 // the method just returns false.
 if (owner.IsM_hqViceOnlined)
 {
 owner.UpdateHealthState("connect-async", true);
 owner.InvokeRecoveryAction();
 owner.RaiseAuxiliaryRequestRoutes();
 }
 return owner.IsM_hqViceOnlined;
 }

 /// <summary>
 /// When no session matches sessionTag, no login is attempted and a LoginResult built from null is
 /// returned.
 /// </summary>
 internal async Task<LoginResult> SwitchQuoteServerAsync(string sessionTag, IPEndPoint endPoint)
 {
 await owner.authRuntime.RefreshPassportIfNeededAsync(false);
 LoginResult loginResult = owner.FindSessionByTags(sessionTag) is { } target ? await target.LogoffAndLogin(endPoint) : new LoginResult(null);
 // The flag is set true on any failure, including an unknown tag, and cleared on success.
 owner.IsManualDisconnectedUnProcessed = !loginResult.IsSuccess;
 // Recovery runs whether or not the switch succeeded.
 owner.InvokeRecoveryAction();
 if (loginResult.IsSuccess)
 {
 // The session is looked up again after login rather than reusing the earlier match.
 IDataSession? session = owner.FindSessionByTags(sessionTag);
 if (session != null)
 {
 owner.OnManualSwitchSucceeded(session, endPoint, "manual-switch");
 if (owner.IsCoreSession(session))
 {
 // The reconnect tip is cleared only for core sessions; other sessions switch without touching it.
 owner.RaiseReconnectTip(false);
 }
 }
 }

 return loginResult;
 }

 /// <summary>
 /// Checks run in order and stop at the first failure, so a blank siteId returns -1 even if the
 /// address is also blank; -3 means the address did not resolve and -4 means no session matched
 /// siteId.
 /// </summary>
 internal async Task<QuoteConnectionSiteSwitchResult> SwitchSiteAsync(string siteId, string siteAddress, int port)
 {
 if (string.IsNullOrWhiteSpace(siteId))
 {
 return QuoteConnectionSiteSwitchResult.Failure(-1, "站点标识不能为空");
 }

 if (string.IsNullOrWhiteSpace(siteAddress))
 {
 return QuoteConnectionSiteSwitchResult.Failure(-2, "站点地址不能为空");
 }

 IPEndPoint? resolvedEndPoint = await ResolveEndpointAsync(siteAddress, port);
 if (resolvedEndPoint == null)
 {
 return QuoteConnectionSiteSwitchResult.Failure(-3, $"无法解析站点地址 {siteAddress}:{port}");
 }

 IDataSession? session = owner.ResolveSession(siteId);
 if (session == null)
 {
 return QuoteConnectionSiteSwitchResult.Failure(-4, "未找到站点会话 " + siteId);
 }

 // The passport is refreshed only after all four checks pass, so rejected requests cost no auth
 // work.
 await owner.authRuntime.RefreshPassportIfNeededAsync(false);
 // LogoffAndLogin may return null here; that case falls through to the failure branch.
 LoginResult? loginResult = await session.LogoffAndLogin(resolvedEndPoint);
 owner.InvokeRecoveryAction();
 if (loginResult != null && loginResult.IsSuccess)
 {
 owner.IsManualDisconnectedUnProcessed = false;
 owner.OnManualSwitchSucceeded(session, resolvedEndPoint, "site-switch");
 if (owner.IsCoreSession(session))
 {
 owner.RaiseReconnectTip(false);
 }
 return QuoteConnectionSiteSwitchResult.Success();
 }

 owner.IsManualDisconnectedUnProcessed = true;
 // The error code and message both come from loginResult, which may be null, and the message also
 // includes the resolved endpoint.
 return QuoteConnectionSiteSwitchResult.Failure(GetVerifyCode(loginResult), GetSiteSwitchMessage(loginResult, resolvedEndPoint));
 }
 }

 private sealed partial class ProtocolRequests
 {
 /// <summary>
 /// Owning DataCenter whose two session dispatchers receive every request that passes validation.
 /// </summary>
 private readonly DataCenter dataCenter;

 internal ProtocolRequests(DataCenter dataCenter)
 {
 this.dataCenter = dataCenter;
 }

 internal async Task<DataResponseV2> RequestV22(string request)
 {
 // String overloads call QuoteRequestGuard directly with a context tag, while ProtocolRequest
 // overloads go through request.TryValidate.
 string invalidReason;
 if (!QuoteRequestGuard.TryValidateOutgoingRequest(request, "v2-request", out invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V2 request: reason=" + invalidReason);
 // A rejected request is never sent; callers get an empty response rather than an exception.
 return new DataResponseV2();
 }
 return await dataCenter.SessionDispatcherV2.RequestAsync(request);
 }

 /// <summary>
 /// Requests built by the QuoteCore builders pass the same guard through ProtocolRequest.TryValidate.
 /// </summary>
 internal async Task<DataResponseV2> RequestV22(ProtocolRequest request)
 {
 if (!request.TryValidate("v2-request", out string? invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V2 request: reason=" + invalidReason);
 return new DataResponseV2();
 }
 return await dataCenter.SessionDispatcherV2.RequestAsync(request);
 }

 internal async Task<IReadOnlyList<DataResponseV2>> RequestV2Batch(ProtocolRequest request)
 {
 // The batch tag differs from the single-request tag, so the guard can apply different rules to
 // batches.
 if (!request.TryValidate("v2-batch-request", out string? invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V2 batch request: reason=" + invalidReason);
 return Array.Empty<DataResponseV2>();
 }
 return await dataCenter.SessionDispatcherV2.RequestBatchAsync(request);
 }

 internal async Task<DataResponseV3> RequestV32(ProtocolRequest request)
 {
 if (!request.TryValidate("v3-request", out string? invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V3 request: reason=" + invalidReason);
 return new DataResponseV3();
 }
 return await dataCenter.SessionDispatcherV3.RequestAsync(request);
 }

 internal DataPushJob SubscribeV2(ProtocolRequest request)
 {
 if (!request.TryValidate("v2-subscription", out string? invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V2 subscription: reason=" + invalidReason);
 // Subscriptions return a job marked IsBad instead of null, so callers can always inspect the
 // returned job.
 return new DataPushJob { IsBad = true };
 }
 return dataCenter.SessionDispatcherV2.SubscribeData(request);
 }

 internal DataPushJob SubscribeV3(ProtocolRequest request)
 {
 if (!request.TryValidate("v3-subscription", out string? invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V3 subscription: reason=" + invalidReason);
 return new DataPushJob { IsBad = true };
 }
 return dataCenter.SessionDispatcherV3.SubscribeData(request);
 }

 internal async Task<DataResponseV3> RequestV32(string request)
 {
 string invalidReason;
 if (!QuoteRequestGuard.TryValidateOutgoingRequest(request, "v3-request", out invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V3 request: reason=" + invalidReason);
 return new DataResponseV3();
 }
 return await dataCenter.SessionDispatcherV3.RequestAsync(request);
 }

 /// <summary>
 /// The second argument travels with the request as its JSON body.
 /// </summary>
 internal async Task<DataResponseV3> RequestV3Tagged(string request, string json)
 {
 // The JSON body is not validated; only the request string passes the guard.
 string invalidReason;
 if (!QuoteRequestGuard.TryValidateOutgoingRequest(request, "v3-request", out invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V3 request: reason=" + invalidReason);
 return new DataResponseV3();
 }
 return await dataCenter.SessionDispatcherV3.RequestWithArgsAsync(request, json);
 }

 internal async Task<IReadOnlyList<DataResponseV2>> RequestV2Batch(string request)
 {
 string invalidReason;
 if (!QuoteRequestGuard.TryValidateOutgoingRequest(request, "v2-batch-request", out invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V2 batch request: reason=" + invalidReason);
 return Array.Empty<DataResponseV2>();
 }

 IReadOnlyList<DataResponseV2> responses = await dataCenter.SessionDispatcherV2.RequestBatchAsync(request);
 // A summary is logged only when the dispatcher returned more than one response, that is, when the
 // request was split.
 if (responses.Count > 1)
 {
 IDictionary<string, string> parameters = ProtocolV2Rules.StringToParameterDictionary(request);
 parameters.TryGetValue("id", out string? requestId);
 parameters.TryGetValue("market", out string? market);
 // A null response counts as bad but never as a timeout; for example, [null, timed-out, normal]
 // gives timeoutCount 1 and a badCount that includes the null.
 int badCount = responses.Count(rsp => rsp is null || rsp.IsBad);
 int timeoutCount = responses.Count(rsp => rsp?.IsTimeOutResponse == true);
 LogHelper.Quote.LogInfo($"QuoteCenter split V2 response aggregation completed: requestId={requestId}, market={market}, responseCount={responses.Count}, badCount={badCount}, timeoutCount={timeoutCount}");
 }
 return responses;
 }

 internal DataPushJob SubscribeV2(string request)
 {
 string invalidReason;
 if (!QuoteRequestGuard.TryValidateOutgoingRequest(request, "v2-subscription", out invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V2 subscription: reason=" + invalidReason);
 return new DataPushJob { IsBad = true };
 }
 return dataCenter.SessionDispatcherV2.SubscribeData(request);
 }

 internal DataPushJob SubscribeV3(string request)
 {
 string invalidReason;
 if (!QuoteRequestGuard.TryValidateOutgoingRequest(request, "v3-subscription", out invalidReason))
 {
 LogHelper.Quote.LogError("QuoteCenter request guard rejected V3 subscription: reason=" + invalidReason);
 return new DataPushJob { IsBad = true };
 }
 return dataCenter.SessionDispatcherV3.SubscribeData(request);
 }

 internal string DescribeSubscriptions()
 {
 string v2Subscriptions = dataCenter.SessionDispatcherV2.GetSubscriptionStatus();
 string v3Subscriptions = dataCenter.SessionDispatcherV3.GetSubscriptionStatus();
 // Both dispatcher status strings go into one block, with a leading newline and two trailing ones.
 return $"\nv2 subs : {v2Subscriptions}v3 subs : {v3Subscriptions}\n\n";
 }

 internal static IPushJob<IDataResponseV2> ToV2PushJob(DataPushJob job)
 {
 // The as-cast maps any response that is not IDataResponseV2 to null instead of throwing.
 return new ConvertingPushJob<IDataResponseV2>(job, rsp => rsp as IDataResponseV2);
 }

 internal static IPushJob<IDataResponseV3> ToV3PushJob(DataPushJob job)
 {
 return new ConvertingPushJob<IDataResponseV3>(job, rsp => rsp as IDataResponseV3);
 }

 internal static IPushJob<IHistoryTradeReplyData> ToHistoryTradePushJob(DataPushJob job)
 {
 // Each push is converted through the factory method when it arrives, not when this wrapper is
 // created.
 return new ConvertingPushJob<IHistoryTradeReplyData>(job, ReplyDataFactory.CreateHistoryTradeReply);
 }

 internal static IPushJob<ITrendPushData> ToTrendPushJob(DataPushJob job)
 {
 return new ConvertingPushJob<ITrendPushData>(job, ReplyDataFactory.CreateTrendPushData);
 }

 internal static IPushJob<IRealTimePushData> ToRealTimePushJob(DataPushJob job, ICollection<QuoteField> columns)
 {
 // The lambda captures columns and passes that same collection to the factory on every conversion.
 return new ConvertingPushJob<IRealTimePushData>(job, rsp => ReplyDataFactory.CreateRealTimePushData(rsp, columns));
 }
 }
}
