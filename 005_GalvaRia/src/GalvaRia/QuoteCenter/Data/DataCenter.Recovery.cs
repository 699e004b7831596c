/*
 * Recovers quote sessions after the health state drops. RecoverHealthStateAsync refreshes the
 * passport outside auth tests and snapshots the offline V2/V3 counts. It then runs the V2 gap
 * recovery and the general reconnect in parallel, recomputes health and logs a summary.
 * RecoverAfterGapAsync reconnects every offline V2 session and tracks failed attempts per session
 * against its server group's endpoint count. Groups that use up their endpoints fall back to
 * system DNS, and the shared shouldShowTip flag decides the reconnect tip across cycles. The
 * remaining methods forward to the connection controller, the subscription manager, the V3 request
 * path or the session watcher.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using App.QuoteAdapters;
using GalvaRia.AuthCore;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.Util;

namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter :
    IQuoteDataCore,
    IQuoteDiagnosticsSource,
    IQuoteConnectionSiteService,
    IQuoteReconnectNotificationService,
    IQuoteKickUserNotificationService,
    IQuoteMarketInitializationNotificationService,
    IQuoteMarketCacheInvalidationService {

    private async Task RecoverHealthStateAsync(bool forceRefresh, HealthState target)
    {
        if (!this.IsAuthTest) {
            await this.authRuntime.RefreshPassportIfNeededAsync(false);
        }

        LogHelper.Quote.LogInfo($"Start reconnect cycle: health={target}, coreOnline={IsM_hqViceOnlined}, adjunctOffline={AdjunctOfflineSessionCount}, v2Offline={SessionDispatcherV2.OfflinedSessions.Count()}, v3Offline={SessionDispatcherV3.OfflinedSessions.Count()}, shouldShowTip={shouldShowTip}");
        // Offline counts are taken before reconnecting so the batch summary can compare them with
        // the counts afterwards.
        var offlineV2BeforeCount = SessionDispatcherV2.OfflinedSessions.Count();
        var offlineV3BeforeCount = SessionDispatcherV3.OfflinedSessions.Count();
        var stopWatch = Stopwatch.StartNew();
        // Only a CoreUnavailable target runs the core flow; any other target runs the adjunct
        // flow, which logs instead of changing the tip.
        var coreReconnect = target == HealthState.CoreUnavailable;
        // forceRefresh is passed to RecoverAfterGapAsync as its network-available flag. Health is
        // recomputed only after both tasks finish.
        await Task.WhenAll([
            RecoverAfterGapAsync(forceRefresh, coreReconnect),
            ReconnectAsync(forceRefresh)
        ]);

        UpdateHealthState(coreReconnect ? "watchdog-core-reconnect" : "watchdog-adjunct-reconnect", false);

        LogReconnectBatchSummary(offlineV2BeforeCount, offlineV3BeforeCount, stopWatch.Elapsed, target);
    }
    private async Task RecoverAfterGapAsync(bool isNetworkAvailable, bool isCoreFlow)
    {
        string tagName;
        // The offline set is copied so the batch stays fixed while sessions reconnect. An empty
        // batch returns at once, skipping the recovery actions and tip handling.
        var sessionList = SessionDispatcherV2.OfflinedSessions.ToList();
        if (sessionList.Count <= 0) {
            return;
        }

        var coreServerGroup = SelectActiveServerGroup();
        // The disconnect is reported only while the core is offline, and only for a session on the
        // active group that has a tag.
        if (!IsM_hqViceOnlined && coreServerGroup != null) {
            var disconnectSession = sessionList.Find(x => x.CurrentDataServerGroup == coreServerGroup);
            if (disconnectSession != null && !string.IsNullOrEmpty(disconnectSession.TagString)) {
                APMQuoteBusiness.QuoteDisconnect("DataCenterOfflined", disconnectSession.TagString, disconnectSession.ConnectedEndPoint?.ToString());
            }
        }

        tagName = string.Join("; ", sessionList.Select(x => x.TagString));
        LogHelper.Quote.LogInfo($"ReconnectV2 batch start: localNetwork={isNetworkAvailable}, coreFlow={isCoreFlow}, sessionCount={sessionList.Count}, coreTag={JoinServiceTags(coreServerGroup?.ServiceTags)}, sessions={tagName}");
        // Every session in the batch reconnects concurrently.
        var reconnectTasks = sessionList.Select(s => s.ReconnectLogin(isNetworkAvailable)).ToList();
        await Task.WhenAll([.. reconnectTasks]);
        if (isNetworkAvailable) {
            // Sessions still in the offline set after the reconnect count as failed; those that
            // left it have their counters reset below.
            var offlineSessionSet = SessionDispatcherV2.OfflinedSessions.ToHashSet();
            HashSet<QuoteServer> failedServerGroupSet = [];
            foreach (var session2 in sessionList) {
                if (offlineSessionSet.Contains(session2)) {
                    var dataServerGroup = session2.CurrentDataServerGroup;
                    if (dataServerGroup != null && dataServerGroup.EndpointCount != 0) {
                        session2.FailedReconnectAttempts++;
                        // Example: a group with 3 endpoints whose session fails in three cycles
                        // reaches a count of 3 and joins the fallback set. Sessions with a null
                        // group or zero endpoints are never counted.
                        if (session2.FailedReconnectAttempts >= dataServerGroup.EndpointCount) {
                            failedServerGroupSet.Add(dataServerGroup);
                        }
                    }
                } else {
                    session2.FailedReconnectAttempts = 0;
                }
            }

            // After the DNS fallback, counters on every session of that group are reset, so the
            // group gets a full new round before the next fallback.
            foreach (var item in failedServerGroupSet) {
                await item.FallbackToSystemDnsAsync();
                foreach (var session in sessionList.Where((DataSessionV2 x) => x.CurrentDataServerGroup == item)) {
                    session.FailedReconnectAttempts = 0;
                }
            }
        } else {
            // Without a network, failures are not charged to the servers, so all counters restart.
            foreach (var session3 in sessionList) {
                session3.FailedReconnectAttempts = 0;
            }
        }

        InvokeRecoveryAction();
        RaiseAuxiliaryRequestRoutes();

        if (!isCoreFlow) {
            LogHelper.Quote.LogInfo($"ReconnectV2 adjunct flow completed: remainingV2Offline={SessionDispatcherV2.OfflinedSessions.Count()}, adjunctOffline={AdjunctOfflineSessionCount}, coreOnline={IsM_hqViceOnlined}");
        } else {
            // If the core is still offline, the tip is raised with false and the flag is set. If
            // the core is back after a shown tip, false is passed once more and the flag is
            // cleared. Otherwise true is passed, which the log calls a silent hide.
            if (!IsM_hqViceOnlined) {
                if (isNetworkAvailable) {
                    LogHelper.Quote.LogInfo("ViceQuote Disconnected After one Login, Show Failed-ReconnetWindow!");
                }

                RaiseReconnectTip(false);
                shouldShowTip = true;
            } else if (shouldShowTip) {
                LogHelper.Quote.LogInfo($"Trigger reconnect tip success, shouldShowTip={shouldShowTip}");
                RaiseReconnectTip(false);
                shouldShowTip = false;
            } else {
                LogHelper.Quote.LogInfo($"Trigger reconnect tip silent-hide, shouldShowTip={shouldShowTip}");
                RaiseReconnectTip(true);
            }
        }
    }

    /// <summary>
    /// No request gives an empty list and sends nothing.
    /// </summary>
    private async Task<IReadOnlyList<DataResponseV2>> RequestRealtimeBatchAsync(int areaId, Market market, IEnumerable<Code> codes, IEnumerable<QuoteField> fields)
    {
        var requestUrl = BuildRealtimeRequest(areaId, market, codes, fields);
        // A null URL means there is nothing to request.
        if (requestUrl is null) {
            return Array.Empty<DataResponseV2>();
        }

        return await subscriptionManager.RequestV2Batch(requestUrl);
    }

    public async Task<LoginResult> ReconnectDataCenter(string ip, IPEndPoint port)
    {
        return await connectionController.SwitchQuoteServerAsync(ip, port);
    }

    public async Task<string> ModifyDiyArbitrageAsyncV3(
        string code,
        string details,
        string name,
        uint spread)
    {
        // Each parameter is a key=value string; the spread is written as an unsigned decimal. The
        // response body is returned as a string.
        var parameters = BuildV3Request("method=httpagent", "action=modify", "contract_code=" + code, "contract_details=" + details, "contract_name=" + name, $"spread={spread}");
        return (await RequestDataV3Async(parameters)).AsBodyString();
    }

    public async Task PushC8CbasAsync(byte[] payload)
    {
        await sessionWatcher.SendCbasBytesAsync(payload);
    }

    public async Task PushCbasAsync(string text, bool enabled)
    {
        await sessionWatcher.SendCbasStringAsync(text, enabled);
    }

    public async Task PushCbasC13Async(string text)
    {
        await sessionWatcher.SendGbkCbasAsync(text);
    }

    public async Task PushHardwareCbasAsync(string text, bool enabled)
    {
        await sessionWatcher.FlushHardwareCbasAsync(text, enabled);
    }
}
