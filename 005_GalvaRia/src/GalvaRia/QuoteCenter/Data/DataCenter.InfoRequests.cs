/*
 * Exposes typed request methods on the data center that turn callers' inputs into V2 or V3
 * protocol commands and await the reply. V3 text or protocol commands go through the subscription
 * manager, and V2 commands go through RequestDataV2Async. Some replies come back as the raw
 * response, others wrapped in reply-data objects built from it. The info-history request may first
 * await an info-tree request, so the two can run in sequence.
 */
using App.QuoteAdapters;
using GalvaRia.Http;
using GalvaRia.Interface;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCenter.ReplyData;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;


namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter : IQuoteDataCore,
                          IQuoteDiagnosticsSource,
                          IQuoteConnectionSiteService,
                          IQuoteReconnectNotificationService,
                          IQuoteKickUserNotificationService,
                          IQuoteMarketInitializationNotificationService,
                          IQuoteMarketCacheInvalidationService
{
    /// <summary>
    /// Passes the tag with the command to the subscription manager's tagged request and returns its
    /// response unchanged.
    /// </summary>
    public async Task<DataResponseV3> RequestDataV3Async(string v3Command, string tag)
    {
        return await subscriptionManager.RequestV3Tagged(v3Command, tag);
    }

    /// <summary>
    /// The untagged string and ProtocolRequest overloads both use the subscription manager's
    /// RequestV32, so every other V3 request in this class goes through this path.
    /// </summary>
    public async Task<DataResponseV3> RequestDataV3Async(string v3Command)
    {
        return await subscriptionManager.RequestV32(v3Command);
    }

    public async Task<DataResponseV3> RequestDataV3Async(ProtocolRequest v3Command)
    {
        return await subscriptionManager.RequestV32(v3Command);
    }

    public async Task<string> RequestDiyArbitrageListAsyncV3()
    {
        string method = "method=httpagent";
        string action = "action=query";
        // The method and action fields are joined in this order by BuildV3Request.
        string request = BuildV3Request(method, action);
        DataResponseV3 response = await RequestDataV3Async(request);
        // Callers receive the response body as a string, not the response object.
        return response.AsBodyString();
    }

    public async Task<IDataResponseV2> RequestFutureLinkedSecuritiesV2(IEnumerable<Security> tgts)
    {
        // Securities are first turned into code strings, which the V2 builder uses as the query
        // targets.
        var v2Command = ProtocolV2RequestBuilders.FutureLinkedSecurities(SecurityConverter.ToCodeStrings(tgts));

        return await RequestDataV2Async(v2Command);
    }

    public async Task<IDataResponseV2> RequestFutureStockRelativeContentV2()
    {
        return await RequestDataV2Async(ProtocolV2RequestBuilders.FutureStockRelativeContent());
    }

    public async Task<IFutureWatchAssistDataV3> RequestFutureWatchAssistDataAsync(Market market, string codeBegin, string codeEnd)
    {
        string marketText;
        if (MarketEx.IsNewMarket(market) == false) {
            short id = MarketEx.Info(market).OldID;
            marketText = id.ToString();
        }
        else {
            marketText = market.ToString().Substring(0, 3);
        }

        // The market is turned into a protocol market reference, and the code range from codeBegin
        // to codeEnd is passed on unchanged.
        var v3Command = ProtocolV3RequestBuilders.FuturesWatchAssist(QuoteProtocolAdapter.ToProtocolMarketRef(market), codeBegin, codeEnd);
        DataResponseV3 response = await RequestDataV3Async(v3Command);

        // The single response is wrapped in a one-element collection for the reply-data
        // constructor.
        return new FutureWatchAssistDataV3([response]);
    }

    public async Task<ISearchLikeSecurityReplyData> RequestFuzzySecurityV2(IEnumerable<string> codes)
    {
        // The codes go to the fuzzy-security builder, and the raw V2 response is wrapped in search
        // reply data.
        DataResponseV2 response = await RequestDataV2Async(ProtocolV2RequestBuilders.FuzzySecurity(codes));
        return new SearchLikeSecurityReplyData(response);
    }

    public async Task<IDataResponseV2> RequestIndustryNameV2(IEnumerable<Security> targets)
    {
        var v2Command = ProtocolV2RequestBuilders.IndustryName(SecurityConverter.ToCodeStrings(targets));
        return await RequestDataV2Async(v2Command);
    }

    public async Task<IInfoReplyData> RequestInfoMinesHistoryDetailV2(Security security, DateTime dateBegin, DateTime dateEnd)
    {
        // When no info tree is held yet, an info-tree request is awaited before the detail request
        // is sent.
        if (CurrentInfoTree is null) {
            await RequestInfoTreeV2();
        }

        string id = "id=1005";
        string infoid = "infoid=2053";
        string market = $"market={security.Market}";
        string code = $"code={security.Code}";
        // Both bounds use yyyyMMdd: four-digit year, two-digit month and two-digit day with no
        // separators.
        string start = $"start={dateBegin.ToString("yyyyMMdd")}";
        string end = $"end={dateEnd.ToString("yyyyMMdd")}";
        // The fields go to BuildV2Request in order: id, infoid, market, code, start, end.
        DataResponseV2 response = await RequestDataV2Async(BuildV2Request(id, infoid, market, code, start, end));

        return new InfoReplyData(response);
    }

    /// <summary>
    /// Uses the same id as the URL overload below but sends the address under the urlbase64 key, so
    /// the caller must supply it already base64-encoded.
    /// </summary>
    public async Task<IInfoServerFileReplyData> RequestInfoServerFileBase64V2(string urlbase64)
    {
        string id = "id=1007";
        string filepath = $"urlbase64={urlbase64}";
        string request = BuildV2Request(id, filepath);
        DataResponseV2 response = await RequestDataV2Async(request);
        return new InfoServerFileReplyData(response);
    }

    /// <summary>
    /// Sends the plain address under the URL key, with the same id and reply type as the base64
    /// overload.
    /// </summary>
    public async Task<IInfoServerFileReplyData> RequestInfoServerFileV2(string url)
    {
        string id = "id=1007";
        string filepath = $"URL={url}";
        string request = BuildV2Request(id, filepath);
        DataResponseV2 response = await RequestDataV2Async(request);
        return new InfoServerFileReplyData(response);
    }

    /// <summary>
    /// Fetches by request number instead of address, using a different id and a downloadcrc field.
    /// </summary>
    public async Task<IInfoServerFileReplyData> RequestInfoServerFileV2(uint reqId)
    {
        string id = "id=101";
        // BuildV2Request receives id, downloadcrc and reqid in that order.
        string downloadcrc = "downloadcrc=0";
        string filepath = $"reqid={reqId}";
        string request = BuildV2Request(id, downloadcrc, filepath);
        DataResponseV2 response = await RequestDataV2Async(request);
        return new InfoServerFileReplyData(response);
    }
}
