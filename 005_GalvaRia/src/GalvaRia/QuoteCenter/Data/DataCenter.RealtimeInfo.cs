/*
 * Builds quote and info requests for a market or security, sends them through the V2 or V3 request
 * paths, and wraps each raw response in a typed reply object. Option argument lookups go out as a
 * batch through the subscription manager, while the other calls each send a single request. The
 * three info methods share one precondition: if the static info tree is still null they load it
 * first, then send a key=value request assembled by BuildV2Request.
 */
using GalvaRia.Http;
using GalvaRia.QuoteCenter.ReplyData;
using GalvaRia.Util;
using GalvaRia.QuoteCore.Protocols;
using System.Collections;
using System.Text.Json;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;
using App.QuoteAdapters;

namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService, IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
{
    public async Task<IRealTimeReplyData> RequestOptionArg(Market market, IEnumerable<Code> code, IEnumerable<QuoteField> fields)
    {
        // Copying into a new list enumerates the caller's sequence once and lets full_code be
        // appended without changing the caller's collection.
        List<QuoteField> effectiveFields = fields.ToList();
        // full_code is appended only when absent, so it never appears twice; for example, fields
        // [a, b] become [a, b, full_code]. The same list is used for the request and for building
        // the reply.
        if (effectiveFields.IndexOf(QuoteFields.full_code) < 0)
        {
            effectiveFields.Add(QuoteFields.full_code);
        }

        IReadOnlyList<DataResponseV2> responses = await RequestMarketCodeQuotesAsync(market, code, effectiveFields);
        return new RealtimeReplyData(responses, effectiveFields);
    }

    /// <summary>
    /// Codes and fields are turned into protocol strings and sent as one V2 batch, and the list of
    /// responses is returned unchanged.
    /// </summary>
    private async Task<IReadOnlyList<DataResponseV2>> RequestMarketCodeQuotesAsync(Market market, IEnumerable<Code> code, IEnumerable<QuoteField> fields)
    {
        // Option markets also ask for extended data; the QuoteCore builder adds that part.
        return await subscriptionManager.RequestV2Batch(ProtocolV2RequestBuilders.OptionArguments(market.ToString(),
            QuoteProtocolAdapter.ToCodeStrings(code), QuoteProtocolAdapter.ToFieldIds(fields), market.IsOption()));
    }

    public async Task<IFutureWatchAssistDataV3> RequestWatchAssistData(Market market, string head, string strike, int side)
    {
        string parentId = (MarketEx.IsNewMarket(market) ? market.ToString().Substring(0, 3) : MarketEx.Info(MarketEx.GetParentMarket(market)).OldID.ToString());
        string childId = (MarketEx.IsNewMarket(market) ? market.ToString() : MarketEx.Info(market).OldID.ToString());
        // The request is built from the protocol market reference plus head, strike and side; the
        // single V3 response is wrapped in a one-element array for the reply object.
        var reqV3 = ProtocolV3RequestBuilders.OptionWatchAssist(QuoteProtocolAdapter.ToProtocolMarketRef(market), head, strike, side);
        DataResponseV3 dataResponseV = await RequestDataV3Async(reqV3);
        return new FutureWatchAssistDataV3(new DataResponseV3[1] { dataResponseV });
    }

    public async Task<IPriceVolumeStatusReplyData> RequestPriceVolumeDistributionV2(Security stock, IEnumerable<QuoteField> fields)
    {
        // Both the security and the field list are converted to protocol form before one V2
        // request is sent.
        var str = ProtocolV2RequestBuilders.PriceVolumeDistribution(SecurityConverter.ToProtocolRef(stock), SecurityConverter.ToCodeStrings(fields));
        DataResponseV2 item = await RequestDataV2Async(str);
        return new PriceVolumeStatusReplyData(item);
    }

    public async Task<ICodeListReplyData> RequestQuerySecuritiesV2(string type)
    {
        // The pattern is appended without escaping, so the type string goes into the request
        // exactly as given.
        string v = "id=8";
        string v2 = "pattern=" + type;
        string req_body = BuildV2Request(new[] { v, v2 });
        DataResponseV2 response = await RequestDataV2Async(req_body);
        return new CodeListReplyData(response);
    }

    public async Task<ICodeListReplyData> RequestQuerySecuritiesWithMarketV2(string type, string code)
    {
        var req_body = ProtocolV2RequestBuilders.QuerySecuritiesWithMarket(type, code);
        DataResponseV2 response = await RequestDataV2Async(req_body);
        return new CodeListReplyData(response);
    }

    public async Task<IInfoReplyData> RequestRealtimeInfoMinesDetailsV2(Security code)
    {
        // The info tree is loaded lazily here and in the other two info methods, so the first info
        // call can trigger an extra request before its own.
        if (DataCenter.CurrentInfoTree == null)
        {
            await RequestInfoTreeV2();
        }

        string v = "id=1006";
        string v2 = "infoid=2054";
        string v3 = $"market={code.Market}";
        string v4 = $"code={code.Code}";
        TimeSpan timeSpan = DateTime.Now - new DateTime(1970, 1, 1);
        // The start is the current time in seconds since 1970 minus 86400, which is one day
        // earlier; an end of -1 is sent as given.
        string v5 = $"start={timeSpan.TotalSeconds - 86400.0}";
        string v6 = "end=-1";
        return new InfoReplyData(await RequestDataV2Async(BuildV2Request(new[] { v, v2, v3, v4, v5, v6 })));
    }

    public async Task<IInfoReplyData> RequestRealtimeInfoMinesHistoryV2(Security code)
    {
        if (DataCenter.CurrentInfoTree == null)
        {
            await RequestInfoTreeV2();
        }

        string v = "id=1002";
        string v2 = $"market={code.Market}";
        string v3 = $"code={code.Code}";
        string v4 = "start=-186";
        string v5 = "end=0";
        return new InfoReplyData(await RequestDataV2Async(BuildV2Request(new[] { v, v2, v3, v4, v5 })));
    }

    public async Task<IInfoReplyData> RequestRealtimeInfoMinesV2(Security code)
    {
        if (DataCenter.CurrentInfoTree == null)
        {
            await RequestInfoTreeV2();
        }

        string v = "id=1003";
        string v2 = $"market={code.Market}";
        string v3 = $"code={code.Code}";
        return new InfoReplyData(await RequestDataV2Async(BuildV2Request(new[] { v, v2, v3 })));
    }
}
