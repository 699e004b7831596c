/*
 * Builds key=value request strings for the V2 quote protocol, sends them through
 * RequestDataV2Async and wraps the raw responses in typed reply objects. The realtime requests
 * first split the requested fields into groups: calculator-resolved groups come first, followed by
 * per-security field groups. They then issue one request per group concurrently and merge the
 * results in group order. Info list requests load the info tree first if none is cached. The two
 * sorted requests append an extra FuncPeriod pair when the sort field appears in coreFields.
 */
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.ReplyData;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.Interface.QuoteResponse;
using App.QuoteAdapters;

using Security = GalvaRia.Model.Security;

namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter
    : GalvaRia.Interface.Quote.IQuoteDataCore
    , Diagnostics.IQuoteDiagnosticsSource
    , GalvaRia.Interface.Quote.IQuoteConnectionSiteService
    , GalvaRia.Interface.Quote.IQuoteReconnectNotificationService
    , GalvaRia.Interface.Quote.IQuoteKickUserNotificationService
    , GalvaRia.Interface.Quote.IQuoteMarketInitializationNotificationService
    , GalvaRia.Interface.Quote.IQuoteMarketCacheInvalidationService
{
    public async Task<IRealTimeReplyData> RequestRealtimeV2(Security security, IEnumerable<QuoteField> fields)
    {
        // Reads the field sequence once, so both grouping calls and the reply see the same order
        // and a sequence that can be read only once is not enumerated twice.
        var orderedFields = fields.ToList();
        var fieldList = new List<QuoteField>(orderedFields);
        // Calculator groups are added before split groups. Task.WhenAll returns results in task
        // order, so the merged response keeps this group order.
        var requestGroups = new List<QuoteFieldGroup>();
        requestGroups.AddRange(ResolveCalculatorFields(orderedFields, false));
        requestGroups.AddRange(SplitFieldGroups(new[] { security }, orderedFields));

        var requestTasks = new List<Task<IEnumerable<DataResponseV2>>>();
        // Groups that carry no securities of their own default to the single requested security.
        var fallbackSecurities = new List<Security> { security };

        foreach (var group in requestGroups)
        {
            requestTasks.Add(InternalRequestRealtimeV2(group.GroupId, group.Securities ?? fallbackSecurities, group.QuoteFields));
        }

        // All group requests run concurrently. If any of them faults, awaiting WhenAll rethrows
        // and no partial reply is returned.
        var requestResults = await Task.WhenAll([.. requestTasks]);
        var response = new List<DataResponseV2>();
        foreach (var requestResult in requestResults)
        {
            response.AddRange(requestResult);
        }

        return new RealtimeReplyData(response, fieldList);
    }

    public async Task<IRealTimeReplyData> RequestRealtimeV2(IEnumerable<Security> securities, IEnumerable<QuoteField> fields)
    {
        var orderedFields = fields.ToList();
        var fieldList = new List<QuoteField>(orderedFields);
        var requestGroups = new List<QuoteFieldGroup>();
        requestGroups.AddRange(ResolveCalculatorFields(orderedFields, false));
        requestGroups.AddRange(SplitFieldGroups(securities, orderedFields));

        var requestTasks = new List<Task<IEnumerable<DataResponseV2>>>();

        foreach (var group in requestGroups)
        {
            // A group with null Securities falls back to the caller's whole sequence, which may
            // then be enumerated once per such group.
            requestTasks.Add(InternalRequestRealtimeV2(group.GroupId, group.Securities ?? securities, group.QuoteFields));
        }

        var requestResults = await Task.WhenAll([.. requestTasks]);
        var response = new List<DataResponseV2>();
        foreach (var requestResult in requestResults)
        {
            response.AddRange(requestResult);
        }

        return new RealtimeReplyData(response, fieldList);
    }

    public async Task<ISortedCollectionData> RequestRelatedSecuritiesV2(Security security, int begin, int count, QuoteField field, SortOrder order)
    {
        var idItem = "id=7";
        var linkCodeItem = $"linkcode={security}";
        var beginItem = $"sortbegin={begin}";
        var countItem = $"sortcount={count}";
        var sortIdItem = $"sortid={field.FieldID}";
        // Descending maps to "D", and every other SortOrder value yields "A".
        var orderItem = "sortorder=" + (order == SortOrder.Descending ? "D" : "A");
        string request;
        // Fields found in coreFields get an extra FuncPeriod pair; other fields are sent without
        // it.
        if (coreFields.IndexOf(field) >= 0)
        {
            var periodItem = BuildPair("FuncPeriod", "28673");
            request = BuildV2Request(new[] { idItem, linkCodeItem, beginItem, countItem, sortIdItem, orderItem, periodItem });
        }
        else
        {
            request = BuildV2Request(new[] { idItem, linkCodeItem, beginItem, countItem, sortIdItem, orderItem });
        }
        var res = await this.RequestDataV2Async(BuildV2Request(new[] { request }));
        return new SortedCollectionReplyData(res);
    }

    public async Task<IDataResponseV2> RequestSecurityBlockNamesV2(Security security)
    {
        return await RequestDataV2Async(ProtocolV2RequestBuilders.SecurityBlockNames(SecurityConverter.ToProtocolRef(security)));
    }

    public async Task<IInfoReplyData> InternalRequestSecurityShortInfoV2(Security security, InfoType type)
    {
        // Loads the info tree before the list request when none is cached yet.
        if (CurrentInfoTree == null)
        {
            await RequestInfoTreeV2();
        }
        return await RequestSecurityInfoListV2(security, type, DateTime.MinValue, 0);
    }

    public async Task<IInfoReplyData> RequestSecurityInfoListV2(Security security, InfoType type, DateTime lastTextTime, int summaryMode = 0)
    {
        if (CurrentInfoTree == null)
        {
            await RequestInfoTreeV2();
        }
        // Only the three listed InfoType values send summary=1; every other type sends 0.
        var summaryOnly = (int)type is 14348 or 14359 or 14371 ? 1 : 0;
        var lastTextTimeItem = "LastTextTime=0";
        // DateTime.MinValue means no time filter and sends LastTextTime=0. Any other time is
        // converted to legacy Unix seconds.
        if (lastTextTime != DateTime.MinValue)
        {
            lastTextTimeItem = $"LastTextTime={TimeHelper.ToLegacyUnixSeconds(lastTextTime)}";
        }
        var request = BuildV2Request(new[]
        {
            "id=1001",
            $"market={security.Market}",
            $"code={security.Code}",
            $"textid={type}",
            lastTextTimeItem,
            $"summary={summaryOnly}",
        });
        var response = await RequestDataV2Async(request);
        return new InfoReplyData(response);
    }

    public async Task<IUnusualEventReplyData> RequestShortTermEventsV2(Market market, int endSeq)
    {
        var resp = await RequestDataV2Async(ProtocolV2RequestBuilders.ShortTermEvents([market.ToString()], endSeq));
        var replyData = new UnusualEventReplyData(resp);
        return replyData;
    }

    public async Task<IDataResponseV2> RequestSortedBlockContentV2(int blockID, int begin, int count, QuoteField field, SortOrder order)
    {
        var idItem = "id=7";
        // The block id is sent as uppercase hexadecimal; for example, 255 becomes "FF".
        var blockItem = "blockid=" + blockID.ToString("X");
        var flagItem = "reqflag=blockserver";
        var beginItem = $"sortbegin={begin}";
        var countItem = $"sortcount={count}";
        var sortIdItem = $"sortid={field.FieldID}";
        var orderItem = "sortorder=" + (order == SortOrder.Descending ? "D" : "A");
        string request;
        if (coreFields.IndexOf(field) >= 0)
        {
            var periodItem = BuildPair("FuncPeriod", "28673");
            request = BuildV2Request(new[] { idItem, blockItem, flagItem, beginItem, countItem, sortIdItem, orderItem, periodItem });
        }
        else
        {
            request = BuildV2Request(new[] { idItem, blockItem, flagItem, beginItem, countItem, sortIdItem, orderItem });
        }
        // Unlike RequestRelatedSecuritiesV2, this returns the raw response without wrapping it in
        // a reply object.
        return await this.RequestDataV2Async(request);
    }

}
