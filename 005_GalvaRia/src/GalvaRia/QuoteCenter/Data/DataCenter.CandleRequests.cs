/*
 * Sends quote data requests for the DataCenter and wraps the raw replies. Most methods build a
 * protocol request with ProtocolV2RequestBuilders, or as raw key=value strings, and send it
 * through RequestDataV2Async, which hands it to subscriptionManager. They then return the response
 * as is or wrapped in a typed reply object. Candle requests go through QueryHistoryAsync instead,
 * after right arguments are converted to protocol strings. OfflineSessions reconnects every
 * offline session concurrently and then triggers recovery, while ReportCbasEventAsync forwards
 * reports to sessionWatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.QuoteAdapters;
using GalvaRia.Interface.Cbas;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCenter.ReplyData;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Data {

/// <summary>
/// 데이터 핵심
/// </summary>
public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService,
    IQuoteReconnectNotificationService, IQuoteKickUserNotificationService,
    IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
{
public async Task OfflineSessions(bool exceptCandle)
{
// ToList takes the offline sessions once, so the reconnects below work on a fixed list.
var sessions = SessionDispatcherV3.OfflinedSessions.ToList();
// With no offline sessions nothing reconnects and InvokeRecoveryAction is not called.
if(sessions.Count > 0) {
// ToList enumerates the Select at once, so every ReconnectLogin starts before any is awaited;
// exceptCandle is passed unchanged to each session.
var task = sessions.Select(dss => dss.ReconnectLogin(exceptCandle)).ToList();
List<Task<LoginResult>> list = new List<Task<LoginResult>>();
list.AddRange(task);
// Recovery runs only after all logins finish; if any login task faults, WhenAll rethrows and
// InvokeRecoveryAction is skipped.
await Task.WhenAll(list);
InvokeRecoveryAction();
}
}

public async Task ReportCbasEventAsync(CbasEventReport report)
{
await sessionWatcher.ReportCbasAsync2(report);
}

public async Task<IDataResponseV2> RequestAHRelativeSecurityV2(Security security)
{
return await RequestDataV2Async(ProtocolV2RequestBuilders.AhRelativeSecurity(SecurityConverter.ToProtocolRef(security)));
}

public async Task<IAuctionReplyData> RequestAuctionV2(Security security, string auctionType, string orderType,
        IEnumerable<QuoteField> fields)
{
return new AuctionReplyData(
    await RequestDataV2Async(ProtocolV2RequestBuilders.Auction(SecurityConverter.ToProtocolRef(security), auctionType, orderType,
        SecurityConverter.ToCodeStrings(fields))));
}

public async Task<IDataResponseV2> RequestBelongIndustryNameV2(IEnumerable<Security> securities)
{
var dataResponse =
    await RequestDataV2Async(
        ProtocolV2RequestBuilders.BelongIndustryName(SecurityConverter.ToCodeStrings(securities)));
return dataResponse;
}

/// <summary>
/// 순위 데이터
/// </summary>
public async Task<IAllRankOrderReplyDataV2> RequestBidAsk500Rank(Security security)
{
// Unlike the other requests, this one is assembled from raw key=value fields, with market and code
// taken directly from the security.
string json = BuildV2Request(new string[] { "id=226", $"market={security.Market}", $"code={security.Code}" });
return new AllRankOrderReplyDataV2(await RequestDataV2Async(json));
}

public async Task<IDataResponseV2> RequestBlockContentV2(uint blockNumber)
{
return await RequestDataV2Async(ProtocolV2RequestBuilders.BlockContent(blockNumber));
}

public async Task<IDataResponseV2> RequestBlockIDV2(string blockId)
{
return await RequestDataV2Async(ProtocolV2RequestBuilders.BlockId(blockId));
}

public async Task<ICandleReplyData> RequestCandleV2(Security security, Period period, long refYmd, string reqCount,
IEnumerable<QuoteField> fields, RightArgs args)
{
// reqCount must be numeric: "300" becomes 300, a non-numeric string throws FormatException, and
// null yields 0.
var timeBase = Convert.ToInt64(reqCount);
var status = RightConverter.ToProtocolString(args.Status);
var isVolumeExclude = RightConverter.VolumeToProtocolString(args.IsVolumeExclude);
// The period's real id is cast to uint for the history query, and the period itself is kept on the
// reply object.
return new CandleReplyDataV2(await QueryHistoryAsync(fields, security, (uint)period.GetRealId(), refYmd, timeBase, status, isVolumeExclude), period, null);
}

/// <summary>
/// Unlike the overload above, the reference date and count are passed through as strings without
/// numeric conversion.
/// </summary>
public async Task<ICandleReplyData> RequestCandleV2(Security security, Period period, string refDate,
    string reqCount, IEnumerable<QuoteField> fields, RightArgs args)
{
var status = RightConverter.ToProtocolString(args.Status);
var isVolumeExclude = RightConverter.VolumeToProtocolString(args.IsVolumeExclude);
return new CandleReplyDataV2(await QueryHistoryAsync(fields, security, (uint)period.GetRealId(), refDate, reqCount, status, isVolumeExclude), period, null);
}

public async Task<IContributionReplyData> RequestContributionV2(Security security, int maxHogaIndex,
        string protocol, int desc, int targetQuote, long from, long to, IEnumerable<QuoteField> fields)
{
return new ContributionReplyData(
    await RequestDataV2Async(ProtocolV2RequestBuilders.Contribution(SecurityConverter.ToProtocolRef(security), maxHogaIndex, protocol, desc,
        targetQuote, from, to, SecurityConverter.ToCodeStrings(fields))));
}

/// <summary>
/// Both RequestDataV2Async overloads only forward to subscriptionManager.RequestV22; they differ in
/// taking a prebuilt string or a ProtocolRequest.
/// </summary>
public async Task<DataResponseV2> RequestDataV2Async(string request)
{
return await subscriptionManager.RequestV22(request);
}

public async Task<DataResponseV2> RequestDataV2Async(ProtocolRequest request)
{
return await subscriptionManager.RequestV22(request);
}

}
}
