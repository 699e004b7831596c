/*
 * Sends quote requests for the data center and returns their responses. The add and delete calls
 * build "key=value" parts and send them through the V3 request path. Realtime queries group
 * securities by market and issue one batch request per market, all at once, then flatten the
 * results. History queries split the requested fields with BuildFieldGroups, send one candle
 * request per group at the same time, and tag only the first response with the requested security.
 */
using App.QuoteAdapters;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter
{
    /// <summary>
    /// The parts go to BuildV3Request in a fixed order: method, action, details, name, spread. The
    /// texts are inserted as given, with no escaping in this method. The spread uses the default
    /// uint text, so 5 becomes "spread=5".
    /// </summary>
    public async Task<string> AddDiyArbitrageAsyncV3(string contractDetails, string contractName, uint spread)
    {
        var model = "method=httpagent";
        var action = "action=add";
        var contract_details = $"contract_details={contractDetails}";
        var contract_name = $"contract_name={contractName}";
        var symbol_spread = $"spread={spread}";
        var model_action = BuildV3Request(new[] { model, action, contract_details, contract_name, symbol_spread });
        return (await RequestDataV3Async(model_action)).AsBodyString();
    }
    /// <summary>
    /// The argument is sent under the key contract_code, not contract_details, together with the
    /// "del" action.
    /// </summary>
    public async Task<string> DeleteDiyArbitrageAsyncV3(string contractDetails)
    {
        var model = "method=httpagent";
        var action = "action=del";
        var contract_code = $"contract_code={contractDetails}";
        var model_action = BuildV3Request(new[] { model, action, contract_code });
        return (await RequestDataV3Async(model_action)).AsBodyString();
    }

    /// <summary>
    /// Asks for the listed quote fields of codes that are all in one market. The request comes from
    /// BuildRealtimeRequest.
    /// </summary>
    internal async Task<DataResponseV2> QueryExactByMarketAsync(int contractNo,
                                                                Market market,
                                                                IEnumerable<Code> codes,
                                                                IEnumerable<QuoteField> quoteFields)
    {
        var model_action = BuildRealtimeRequest(contractNo, market, codes, quoteFields);
        // No request means there is nothing to ask for, so an empty response is
        // returned without a network call.
        if (model_action is null)
            return new DataResponseV2();
        return await RequestDataV2Async(model_action);
    }

    /// <summary>
    /// Example: securities A and C in one market and B in another give two groups, [A, C] and [B],
    /// and so two concurrent batch requests. With no securities there are no tasks, and
    /// Task.WhenAll on an empty array yields an empty result.
    /// </summary>
    public async Task<IEnumerable<DataResponseV2>> QueryExactAsync(IEnumerable<QuoteField> quoteFields, IEnumerable<Security> securitys, int contractNo)
    {
        // The fields are made into an array once so that every market batch shares it and a lazy
        // sequence is not enumerated again for each market.
        QuoteField[] fieldArray = quoteFields as QuoteField[] ?? quoteFields.ToArray();
        var groupedByMarket = new Dictionary<Market, List<Security>>();
        foreach (var security in securitys)
        {
            // When the market has no group yet, TryGetValue leaves marketGroup null, which starts
            // a new list for that market.
            groupedByMarket.TryGetValue(security.Market, out var marketGroup);
            if (marketGroup == null)
            {
                marketGroup = new List<Security>();
                groupedByMarket[security.Market] = marketGroup;
            }
            marketGroup.Add(security);
        }

        // The list is sized for one task per market group.
        var tasks = new List<Task<IReadOnlyList<DataResponseV2>>>(groupedByMarket.Count);
        foreach (var (market, marketSecurities) in groupedByMarket)
        {
            tasks.Add(RequestRealtimeBatchAsync(contractNo,
                                                market,
                                                marketSecurities.Select(static security => security.Code),
                                                fieldArray));
        }

        // If any batch fails, awaiting Task.WhenAll throws. Otherwise each batch's list of
        // responses is joined into one flat sequence.
        return (await Task.WhenAll(tasks.ToArray())).SelectMany(static response => response);
    }

    /// <summary>
    /// Count-based candle request. The count is negated and sent as the start text, so dateCount
    /// 100 with stopDate 20240105 sends "-100" and "20240105". contractNo1 chooses the price
    /// adjustment, and any non-empty contractNo2 turns on the adjusted-volume flag.
    /// </summary>
    private async Task<DataResponseV2> RequestSecurityQuoteDataAsync(int contractNo,
                                                                     Security security,
                                                                     uint precision,
                                                                     long dateCount,
                                                                     long stopDate,
                                                                     IEnumerable<QuoteField> quoteFields,
                                                                     string contractNo1,
                                                                     string contractNo2)
    {
        // Precalculation is asked for only when the market is none of these: future or spot,
        // option, or VIX.
        var needPrecalculate = !security.Market.IsFutureOrSpot() && !security.Market.IsOption() && !security.Market.IsOneOf(Markets.VIX);
        var model_action = ProtocolV2RequestBuilders.Candle(QuoteProtocolAdapter.ToProtocolFieldSource(contractNo), SecurityConverter.ToProtocolRef(security), (-dateCount).ToString(), stopDate.ToString(), precision,
                                                  SecurityConverter.ToCodeStrings(quoteFields), ToProtocolAdjustment(contractNo1), !string.IsNullOrEmpty(contractNo2), needPrecalculate);
        return await RequestDataV2Async(model_action);
    }

    /// <summary>
    /// Date-range candle request. The start and stop texts are passed unchanged. The market check
    /// and the adjustment mapping are the same as in the count-based overload.
    /// </summary>
    private async Task<DataResponseV2> RequestSecurityQuoteDataAsync(int contractNo,
                                                                     Security security,
                                                                     uint precision,
                                                                     string startDate,
                                                                     string stopDate,
                                                                     IEnumerable<QuoteField> quoteFields,
                                                                     string contractNo1,
                                                                     string contractNo2)
    {
        var needPrecalculate = !security.Market.IsFutureOrSpot() && !security.Market.IsOption() && !security.Market.IsOneOf(Markets.VIX);
        var model_action = ProtocolV2RequestBuilders.Candle(QuoteProtocolAdapter.ToProtocolFieldSource(contractNo), SecurityConverter.ToProtocolRef(security), startDate, stopDate, precision,
                                                  SecurityConverter.ToCodeStrings(quoteFields), ToProtocolAdjustment(contractNo1), !string.IsNullOrEmpty(contractNo2), needPrecalculate);
        return await RequestDataV2Async(model_action);
    }

    /// <summary>
    /// The rights text is RightConverter's: "Q" forward, "B" backward, anything else unadjusted.
    /// A non-empty volume text ("V") asks for adjusted volume too.
    /// </summary>
    private static ProtocolAdjustment ToProtocolAdjustment(string rights)
        => rights switch
        {
            "Q" => ProtocolAdjustment.Forward,
            "B" => ProtocolAdjustment.Backward,
            _ => ProtocolAdjustment.None
        };

    /// <summary>
    /// Runs one candle request for each field group, all at once, using the group's id as the
    /// field-source number. Both contract texts default to "", which means no adjustment and no
    /// adjusted volume.
    /// </summary>
    public async Task<IEnumerable<DataResponseV2>> QueryHistoryAsync(IEnumerable<QuoteField> quoteFields,
                                                                     Security security,
                                                                     uint precision,
                                                                     string startDate,
                                                                     string stopDate,
                                                                     string contractNo1 = "",
                                                                     string contractNo2 = "")
    {
        // Legacy mode decides how the fields are split into groups, and each group becomes its own
        // request.
        var fieldGroups = BuildFieldGroups(quoteFields, FetchMode.Legacy);
        var tasks = new List<Task<DataResponseV2>>();
        foreach (var fieldGroup in fieldGroups)
        {
            tasks.Add(RequestSecurityQuoteDataAsync(fieldGroup.GroupId,
                                                    security,
                                                    precision,
                                                    startDate,
                                                    stopDate,
                                                    fieldGroup.QuoteFields,
                                                    contractNo1,
                                                    contractNo2));
        }

        var responses = await Task.WhenAll(tasks.ToArray());
        // This guard keeps an empty result, which happens when there are no field groups, from
        // being indexed. Only the first response carries requestSecurity.
        if (responses.Length >= 1)
            responses[0].requestSecurity = security;
        return responses;
    }

    /// <summary>
    /// Same flow as the date-range overload, but each request asks for dateCount candles that end
    /// at stopDate.
    /// </summary>
    public async Task<IEnumerable<DataResponseV2>> QueryHistoryAsync(IEnumerable<QuoteField> quoteFields,
                                                                     Security security,
                                                                     uint precision,
                                                                     long dateCount,
                                                                     long stopDate,
                                                                     string contractNo1 = "",
                                                                     string contractNo2 = "")
    {
        var fieldGroups = BuildFieldGroups(quoteFields, FetchMode.Legacy);
        var tasks = new List<Task<DataResponseV2>>();
        foreach (var fieldGroup in fieldGroups)
        {
            tasks.Add(RequestSecurityQuoteDataAsync(fieldGroup.GroupId,
                                                    security,
                                                    precision,
                                                    dateCount,
                                                    stopDate,
                                                    fieldGroup.QuoteFields,
                                                    contractNo1,
                                                    contractNo2));
        }

        // The responses come back in the same order as the field groups, because Task.WhenAll
        // keeps the order of the tasks.
        var responses = await Task.WhenAll(tasks.ToArray());
        if (responses.Length >= 1)
            responses[0].requestSecurity = security;
        return responses;
    }
}
