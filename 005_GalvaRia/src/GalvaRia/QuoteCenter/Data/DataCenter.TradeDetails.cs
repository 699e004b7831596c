/*
 * Builds quote-server requests for sorted block and security lists, a stock-link file download,
 * super-cash data, today's time info, trade history and transaction detail. Each request goes
 * through RequestDataV2Async or RequestDataV3Async, and the raw response is wrapped in a
 * reply-data object. Most V2 methods put "key=value" parts into a scratch array and join them with
 * BuildV2Request, storing the finished request in the next free slot of that array. Sort requests
 * add a FuncPeriod pair only when the sort field is in coreFields. Transaction-detail requests
 * convert times to Unix seconds and shift them by 28800 seconds for three foreign-exchange
 * markets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml.Linq;
using App.QuoteAdapters;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCenter.ReplyData;
using GalvaRia.QuoteCore;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase;
using GalvaRia.Util;

using Timer = System.Threading.Timer;
namespace GalvaRia.QuoteCenter.Data;


public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService, IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
{
    /// <summary>
    /// Sorts the members of one block on the server, using the range and order in sort_args. The
    /// block id is written in hexadecimal, so blockId 255 is sent as "blockid=FF". Parts 0 to 6 are
    /// fixed, and the joined request goes into cmds[7].
    /// </summary>
    public async Task<ISortedCollectionData> RequestSortedCollectionV2(int blockId, SortArgs sort_args)
    {
        var sort_by = sort_args.sort_by;
        var rank = sort_args.order;
        string[] cmds = new string[10];
        cmds[0] = ("id=7");
        string blockPart = ($"blockid={blockId:X}");
        cmds[1] = (blockPart);
        string flagPart = ($"reqflag=blockserver");
        cmds[2] = (flagPart);
        string beginPart = ($"sortbegin={sort_args.begin}");
        cmds[3] = (beginPart);
        string countPart = ($"sortcount={sort_args.count}");
        cmds[4] = (countPart);
        string sortIdPart = ($"sortid={sort_by.FieldID}");
        cmds[5] = (sortIdPart);
        // Only SortOrder.Descending sends "D". Every other order value is sent as "A".
        string orderPart = ($"sortorder=" + (rank == SortOrder.Descending ? "D" : "A"));
        cmds[6] = (orderPart);
        // The FuncPeriod pair is appended as the last part only when the sort field is found in
        // coreFields. Fields outside coreFields are sent without it.
        if (coreFields.IndexOf(sort_by) >= 0)
        {
            string periodPair = BuildPair("FuncPeriod", "28673");
            string request = BuildV2Request(cmds[0], cmds[1], cmds[2], cmds[3], cmds[4], cmds[5], cmds[6], periodPair);
            cmds[7] = (request);
        }
        else
        {
            string request = BuildV2Request(cmds[0], cmds[1], cmds[2], cmds[3], cmds[4], cmds[5], cmds[6]);
            cmds[7] = (request);
        }
        // The sort arguments go to the reply object together with the response, so the reply is
        // read against the same range and order that was requested.
        DataResponseV2 response = await RequestDataV2Async(cmds[7]);
        return new SortedCollectionReplyData(response, sort_args, false);
    }

    /// <summary>
    /// Sorts a given list of securities rather than a server block, so there is no blockid or
    /// reqflag part and every later part sits one or two slots earlier. The request ends up in
    /// cmds[6].
    /// </summary>
    public async Task<ISortedCollectionData> RequestSortedSecuritiesV2(IEnumerable<Security> security_list, SortArgs sort_args)
    {
        var sort_by = sort_args.sort_by;
        var rank = sort_args.order;
        string[] cmds = new string[10];
        cmds[0] = ("id=7");
        var groups = security_list.GroupBy(security => security.Market);
        // Groups codes by market. For example, A1 and A2 in market M1 and B1 in market M2 give
        // "M1(A1,A2);M2(B1)". An empty list leaves "blockcodelist=" with nothing after it.
        // ToDictionary cannot meet a duplicate key here because the groups are already keyed by
        // market.
        var dict = groups.ToDictionary(group => group.Key, group => string.Join(",", group.Select(security => security.Code)));
        string codeList = string.Join(";", dict.Select(pair => $"{pair.Key}({pair.Value})"));
        string codeListPart = ($"blockcodelist=" + codeList);
        cmds[1] = (codeListPart);
        string beginPart = ($"sortbegin={sort_args.begin}");
        cmds[2] = (beginPart);
        string countPart = ($"sortcount={sort_args.count}");
        cmds[3] = (countPart);
        string sortIdPart = ($"sortid={sort_by.FieldID}");
        cmds[4] = (sortIdPart);
        string orderPart = ($"sortorder=" + (rank == SortOrder.Descending ? "D" : "A"));
        cmds[5] = (orderPart);
        if (coreFields.IndexOf(sort_by) >= 0)
        {
            string periodPair = BuildPair("FuncPeriod", "28673");
            string request = BuildV2Request(cmds[0], cmds[1], cmds[2], cmds[3], cmds[4], cmds[5], periodPair);
            cmds[6] = (request);
        }
        else
        {
            string request = BuildV2Request(cmds[0], cmds[1], cmds[2], cmds[3], cmds[4], cmds[5]);
            cmds[6] = (request);
        }
        DataResponseV2 response = await RequestDataV2Async(cmds[6]);
        return new SortedCollectionReplyData(response, sort_args, false);
    }

    public async Task<IInfoServerFileReplyData> RequestStockLinkV2()
    {
        string[] cmds = new string[10];
        // A fixed request that takes no arguments and always asks for the same file with
        // downloadcrc=0.
        string request = (("id=103&reqid=19&filename=stocklink.ini&downloadcrc=0"));
        cmds[0] = (request);
        DataResponseV2 response = await RequestDataV2Async(cmds[0]);
        return new InfoServerFileReplyData(response);
    }

    public async Task<IDataResponseV3> TaSuperCashV3Async(Market market, IEnumerable<Code> codes, int period = 31745)
    {
        string[] cmds = new string[10];
        string marketId = (market.Info().OldID.ToString());
        cmds[0] = (marketId);
        // The request comes from the V3 builder, using the protocol form of the market and the
        // code strings. The period is passed through unchanged, and its default is 31745.
        var request = (ProtocolV3RequestBuilders.SuperCash(QuoteProtocolAdapter.ToProtocolMarketRef(market), QuoteProtocolAdapter.ToCodeStrings(codes), period));
        return await RequestDataV3Async(request);
    }

    /// <summary>
    /// Returns the response text as it arrives, with no reply-data wrapper.
    /// </summary>
    public async Task<string> RequestTodayTimeInfoV2(Security security)
    {
        var cmd0 = ProtocolV2RequestBuilders.TodayTimeInfo(SecurityConverter.ToProtocolRef(security));
        var cmd_resp = await RequestDataV2Async(cmd0);
        return cmd_resp.AsString();
    }

    /// <summary>
    /// Converts startOn to Unix seconds using the security's time zone and daylight setting, then
    /// calls the int overload. DateTime.MinValue skips the conversion and sends 0.
    /// </summary>
    public async Task<IHistoryTradeReplyData> RequestTradeHistoryV2(Security security, DateTime startOn, int period = 60, ICollection<QuoteField> fields = null, string market_id = null, bool onlyTradePrice = true, string code = null)
    {
        string[] cmds = new string[10];
        long timestamp = 0;
        int timezone = PublicDictionary.instance.get_time_zone(security);
        bool display_daylights = PublicDictionary.instance.get_time_daylights(security);
        if (!startOn.Equals(DateTime.MinValue))
        {
            timestamp = TimeHelper.ToUnixSeconds(startOn, timezone, display_daylights);
        }
        return await RequestTradeHistoryV2(security, (int)timestamp, period, fields, market_id, onlyTradePrice, code);
    }

    /// <summary>
    /// Passes delta, period, field codes and the optional market_id and code straight to the V2
    /// builder. This overload does no time conversion of its own.
    /// </summary>
    public async Task<IHistoryTradeReplyData> RequestTradeHistoryV2(Security security, int delta, int period = 60, ICollection<QuoteField> fields = null, string market_id = null, bool onlyTradePrice = true, string code = null)
    {
        var cmd0 = ProtocolV2RequestBuilders.TradeHistory(SecurityConverter.ToProtocolRef(security), delta, period, SecurityConverter.ToCodeStrings(fields), market_id, onlyTradePrice, code);
        var cmd_resp = await RequestDataV2Async(cmd0);
        return new TradeHistoryReplyData(cmd_resp);
    }

    /// <summary>
    /// Requests transaction detail between two absolute times, converted with ToLegacyUnixSeconds.
    /// </summary>
    public async Task<ITransactionDetailReplyData> RequestTransactionDetailV2(Security security, IEnumerable<QuoteField> datatype, DateTime startOn, DateTime endOn)
    {
        var sMarket = $"market={security.Market}";
        var sCode = $"code={security.Code}";
        long start = TimeHelper.ToLegacyUnixSeconds(startOn);
        long end = TimeHelper.ToLegacyUnixSeconds(endOn);
        // For the three foreign-exchange markets, both bounds are moved forward by 28800 seconds.
        // For example, a start of 1000 is sent as 29800. Other markets are sent unshifted.
        if (security.Market == Markets.BasicForeignExchange || security.Market == Markets.ReverseForeignExchange || security.Market == Markets.CrossForeignExchange)
        {
            start += 28800;
            end += 28800;
        }
        var sStart = $"start={start}";
        var sEnd = $"end={end}";
        string[] cmds = new string[10];
        string idPart = (("id=220"));
        cmds[0] = (idPart);
        string marketPart = (sMarket);
        cmds[1] = (marketPart);
        string codePart = (sCode);
        cmds[2] = (codePart);
        string startPart = (sStart);
        cmds[3] = (startPart);
        string endPart = (sEnd);
        cmds[4] = (endPart);
        // Sends the FieldID of each requested field under the "datatype" key. The list is built by
        // BuildPairList.
        string datatypePart = (this.BuildPairList("datatype", datatype.Select(field => field.FieldID.ToString())));
        cmds[5] = (datatypePart);
        string request = (this.BuildV2Request(cmds[0], cmds[1], cmds[2], cmds[3], cmds[4], cmds[5]));
        cmds[6] = (request);
        DataResponseV2 response = await RequestDataV2Async(cmds[6]);
        return new TransactionDetailReplyData(response);
    }

    /// <summary>
    /// Requests the last limitCount records up to endOn. The count is sent negated as the start, so
    /// 50 becomes "start=-50".
    /// </summary>
    public async Task<ITransactionDetailReplyData> RequestTransactionDetailV2(Security security, IEnumerable<QuoteField> datatype, int limitCount, DateTime endOn)
    {
        var sMarket = $"market={security.Market}";
        var sCode = $"code={security.Code}";
        var sStart = $"start={-limitCount}";
        string sEnd;
        // DateTime.MinValue is sent as "end=0". Any other time is converted and, for
        // foreign-exchange markets, shifted by 28800 seconds, the same as the range overload.
        if (endOn.Equals(DateTime.MinValue))
        {
            sEnd = ("end=0");
        }
        else
        {
            long end = TimeHelper.ToLegacyUnixSeconds(endOn);
            if (security.Market == Markets.BasicForeignExchange || security.Market == Markets.ReverseForeignExchange || security.Market == Markets.CrossForeignExchange)
            {
                end += 28800;
            }
            sEnd = $"end={end}";
        }
        string[] cmds = new string[10];
        string idPart = (("id=220"));
        cmds[0] = (idPart);
        string marketPart = (sMarket);
        cmds[1] = (marketPart);
        string codePart = (sCode);
        cmds[2] = (codePart);
        string startPart = (sStart);
        cmds[3] = (startPart);
        string endPart = (sEnd);
        cmds[4] = (endPart);
        string datatypePart = (this.BuildPairList("datatype", datatype.Select(field => field.FieldID.ToString())));
        cmds[5] = (datatypePart);
        string request = (this.BuildV2Request(cmds[0], cmds[1], cmds[2], cmds[3], cmds[4], cmds[5]));
        cmds[6] = (request);
        DataResponseV2 response = await RequestDataV2Async(cmds[6]);
        return new TransactionDetailReplyData(response);
    }

    /// <summary>
    /// Sends start and end exactly as given. This overload does no time conversion and no
    /// foreign-exchange shift, so callers must already pass the values the server expects.
    /// </summary>
    public async Task<ITransactionDetailReplyData> RequestTransactionDetailV2(Security security, IEnumerable<QuoteField> datatype, long start, long end)
    {
        var sMarket = $"market={security.Market}";
        var sCode = $"code={security.Code}";
        var sStart = $"start={start}";
        var sEnd = $"end={end}";
        string[] cmds = new string[10];
        string idPart = (("id=220"));
        cmds[0] = (idPart);
        string marketPart = (sMarket);
        cmds[1] = (marketPart);
        string codePart = (sCode);
        cmds[2] = (codePart);
        string startPart = (sStart);
        cmds[3] = (startPart);
        string endPart = (sEnd);
        cmds[4] = (endPart);
        string datatypePart = (this.BuildPairList("datatype", datatype.Select(field => field.FieldID.ToString())));
        cmds[5] = (datatypePart);
        string request = (this.BuildV2Request(cmds[0], cmds[1], cmds[2], cmds[3], cmds[4], cmds[5]));
        cmds[6] = (request);
        DataResponseV2 response = await RequestDataV2Async(cmds[6]);
        return new TransactionDetailReplyData(response);
    }

}
