/*
 * Loads data for a market panorama view from the quote service, a block-rotation ranks endpoint
 * and a history snapshot service, and turns it into index, trend, sector and flow records.
 * ResolveIndicesAsync maps IndexDefinitions to securities, and IndicesAsync matches securities to
 * definitions by position, so it must receive that array in the same order. SectorsAsync and the
 * same-day branch of FlowAsync share RanksAsync, which returns one trading day's ranking rows.
 * Every method reads quote fields through Number and Name, which give null or a fallback instead
 * of failing on missing values.
 */
using System.Text.Json;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

internal static class PanoramaMarketSource
{
    /// <summary>
    /// Order matters: IndicesAsync labels security i with the name of entry i, so its input must
    /// come from ResolveIndicesAsync over this same list.
    /// </summary>
    internal static readonly PanoramaIndexDefinition[] IndexDefinitions =
    [
        new("上证指数", "USHI", "000001"),
        new("深证成指", "USZI", "399001"),
        new("创业板指", "USZI", "399006"),
        new("科创综指", "USHI", "000680"),
        new("北证50", "USTI", "899050"),
        new("沪深300", "USHI", "000300")
    ];

    internal static async Task<Security[]> ResolveIndicesAsync(IQuoteDataCore quote,
        CancellationToken token)
    {
        // 先在本地代码表中匹配；未唯一命中时再按名称向行情服务查询。
        var codes = await Task.Run(() => CodeDB.QueryAll().ToArray(), token);
        return await Task.WhenAll(IndexDefinitions.Select(async definition =>
        {
            // A local row matches when its market equals the definition's and any one of display
            // code, code or name matches; Distinct merges rows that give the same security.
            var securities = codes.Where(item => item.MarketCode == definition.Market &&
                    (item.DisplayCode == definition.DisplayCode || item.Code == definition.DisplayCode ||
                        item.Name == definition.Name))
                .Select(item => new Security(item.MarketCode, item.Code)).Distinct().ToArray();
            // Zero matches, or several (the name hitting one row and the code another), both fall
            // back to the remote query by name.
            if (securities.Length != 1)
            {
                var legacy = await quote.RequestQuerySecuritiesV2(definition.Name)
                    .WaitAsync(token);
                // The remote rows get the same match plus a validity filter; if the result is
                // still not exactly one, BadSecurity fills this slot so the output keeps one entry
                // per definition.
                securities = legacy.Data
                    .Where(item => item.Market.ToString() == definition.Market &&
                        (item.Name == definition.Name || item.CodeDisplay == definition.DisplayCode ||
                            item.CodeStr == definition.DisplayCode))
                    .Select(item => new Security(item.Market, item.CodeStr))
                    .Distinct().Where(Security.IsGood).ToArray();
            }
            return securities.Length == 1 ? securities[0] : Security.BadSecurity;
        }));
    }

    internal static async Task<IReadOnlyList<PanoramaIndexQuote>> IndicesAsync(IQuoteDataCore quote,
        Security[] securities, CancellationToken token)
    {
        // Bad securities are left out of the request but still get a record below, with an empty
        // field set and so all-null numbers.
        var reply = await quote.RequestRealtimeV2(securities.Where(Security.IsGood),
                new[]
                {
                   QuoteFields.latest, QuoteFields.prev_close, QuoteFields.rise_amount,
                   QuoteFields.rise_percentage, QuoteFields.transaction_amount
                })
            .WaitAsync(token);
        return securities.Select((security, index) =>
        {
            var fields = reply.data.GetValueOrDefault(security) ?? [];
            // index is the position in securities, taken as the position in IndexDefinitions.
            return new PanoramaIndexQuote(security, IndexDefinitions[index].Name,
                Number(fields, QuoteFields.latest), Number(fields, QuoteFields.rise_amount),
                Number(fields, QuoteFields.rise_percentage),
                Number(fields, QuoteFields.transaction_amount));
        }).ToArray();
    }

    internal static async Task<IReadOnlyList<PanoramaPoint>> ReadIndexTrendAsync(IQuoteDataCore quote,
        Security security, CancellationToken token)
    {
        if (!Security.IsGood(security)) return [];
        try
        {
            var data = (await quote.RequestTrendV2(security, "0",
                    [QuoteFields.latest, QuoteFields.date_time]).WaitAsync(token)
                .ConfigureAwait(false));

            // Points from all returned segments are merged and sorted by time; a point whose
            // latest value is missing or not finite keeps its time with a null value.
            return data.SelectMany(item => item.data).OrderBy(item => item.date_time)
                .Select(item => new PanoramaPoint(item.date_time,
                    (item.field_values.TryGetValue(QuoteFields.latest, out var value)
                        ? Number(value)
                        : null))).ToArray();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation from the caller's token propagates; any other failure is logged
            // and yields an empty trend.
            throw;
        }
        catch (Exception exception)
        {
            GalvaRia.Logging.LogHelper.Quote.LogWarn(
                $"[AStockPanorama] 指数缩略分时读取失败: {exception.GetType().Name}");
            return [];
        }
    }

    internal static async Task<IReadOnlyList<PanoramaSector>> SectorsAsync(IQuoteDataCore quote, string group,
        bool descending, bool money, DateTime date, CancellationToken token)
    {
        // For "综合" the groups "行业", "概念" and "地域" are ranked in parallel, otherwise only the given
        // group; the field is "zljlr" when money is set and "zf" otherwise, four rows per group.
        var ranks = await Task.WhenAll((group == "综合"
                ? new[] { "行业", "概念", "地域" }
                : new[] { group }).Select(item =>
                RanksAsync(item, money ? "zljlr" : "zf", descending, date, 4, token)));
        // Rows without a value are dropped and a sector found in several groups keeps its first
        // row; e.g. 12 candidates from three groups are re-sorted and cut to 4.
        var candidates = ranks.SelectMany(items => items).Where(item => item.Value.HasValue)
            .DistinctBy(item => item.Security);
        var top = (descending
                ? candidates.OrderByDescending(item => item.Value)
                : candidates.OrderBy(item => item.Value))
            .Take(4).ToArray();
        if (top.Length == 0) return [];
        // Up to five related securities per chosen sector, sorted by rise percentage in the same
        // direction; leaders[i] lines up with top[i].
        var leaders = await Task.WhenAll(top.Select(item => quote
            .RequestRelatedSecuritiesV2(item.Security, 0, 5, QuoteFields.rise_percentage,
                descending ? SortOrder.Descending : SortOrder.Ascending)
            .WaitAsync(token)));
        // One realtime request covers sectors and leaders together; Distinct avoids asking twice
        // for a security that is both.
        var securities = top.Select(item => item.Security).Concat(leaders.SelectMany(items => items.securities
            .Take(5))).Distinct().ToArray();
        var reply = await quote.RequestRealtimeV2(securities, new[]
        {
            QuoteFields.security_name, QuoteFields.rise_percentage, QuoteFields.rise_count,
            QuoteFields.fall_count, QuoteFields.DDE_MONEY
        }).WaitAsync(token);
        return top.Select((item, index) =>
        {
            var fields = reply.data.GetValueOrDefault(item.Security) ?? [];
            var leaderItems = leaders[index].securities.Take(5).Select(security =>
            {
                var leader = reply.data.GetValueOrDefault(security) ?? [];
                return new PanoramaLeader(security, Name(leader, security.Code.ToString()),
                    Number(leader, QuoteFields.rise_percentage));
            }).ToArray();
            // The ranked value fills the slot it was ranked on: with money it is the flow and the
            // rise comes from realtime, otherwise it is the rise and the flow comes from
            // DDE_MONEY.
            return new PanoramaSector(item.Security, item.Name, item.Kind,
                money ? Number(fields, QuoteFields.rise_percentage) : item.Value,
                money ? item.Value : Number(fields, QuoteFields.DDE_MONEY),
                Number(fields, QuoteFields.rise_count), Number(fields, QuoteFields.fall_count),
                leaderItems);
        }).ToArray();
    }

    internal static async Task<IReadOnlyList<PanoramaSectorRank>> FlowAsync(IQuoteDataCore quote, bool fiveDays,
        DateTime date, CancellationToken token)
    {
        // 当日资金只比较同一快照；五日版按交易日回溯行业成员的历史资金。
        if (!fiveDays)
        {
            var sides = await Task.WhenAll(new[] { true, false }.Select(descending =>
                RanksAsync("行业", "zljlr", descending, date, 5, token)));
            // Inflows from the descending side are kept, then outflows from the ascending side
            // reordered, so the list runs from largest inflow to largest outflow.
            return sides[0].Where(item => item.Value > 0)
                .Concat(sides[1].Where(item => item.Value < 0)
                    .OrderByDescending(item => item.Value)).ToArray();
        }
        // Five-day mode uses this response only for its list of dates.
        using var document = JsonHelper.ParseDocument(await AStockPanoramaData.ReadAsync(
            UrlType.BlockRotationRanksUrl, token, "industry_level_2", "zljlr", 5));
        var root = AStockPanoramaData.Success(document.RootElement).GetProperty("data")
            .GetProperty("data_list");
        // Days after the requested date or with unparseable dates are dropped and the latest five
        // kept; ordinal order on yyyy-MM-dd text equals date order.
        var selected = root.EnumerateArray()
            .Where(day => DateTime.TryParse(AStockPanoramaData.Text(day, "date"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var item) && item.Date <= date.Date)
            .OrderByDescending(day => AStockPanoramaData.Text(day, "date"), StringComparer.Ordinal)
            .Take(5).ToArray();
        // Fewer than five days, or a newest day other than the requested date, throws instead of
        // returning a partial sum.
        if (selected.Length != 5 || AStockPanoramaData.Text(selected[0], "date") !=
            date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
            throw new FormatException("行业资金交易日不完整");
        // 先取得行业目录全部成员，避免每日候选列表遗漏板块。
        var members = await quote.RequestSortedCollectionV2(Blocks.hy_index_bk.id,
            new SortArgs(0, 0, SortOrder.Ascending, QuoteFields.full_code)).WaitAsync(token);
        var sectors = members.securities.Distinct().ToArray();
        // A reported total above the distinct securities received means the list was cut short.
        if (sectors.Length == 0 || members.total > sectors.Length)
            throw new FormatException("行业资金目录不完整");
        var names = await quote.RequestRealtimeV2(sectors, new[] { QuoteFields.security_name })
            .WaitAsync(token);
        var service = ServiceLocator.TryGetService<ISecurityHistorySnapshotService>()
            ?? throw new InvalidOperationException("历史行情服务未连接");
        // One snapshot request per selected day, all sectors, only DDE_MONEY.
        var history = await Task.WhenAll(selected.Select(day => service.GetAsync(
            DateOnly.ParseExact(AStockPanoramaData.Text(day, "date"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture), sectors,
            new[] { QuoteFields.DDE_MONEY }, "privotec-block-rotation", token)));
        var ranks = sectors.Select(security =>
        {
            // A sector needs a value on every day; one missing day drops it. E.g. 1.0, -0.5, 2.0,
            // 0 and 0.5 sum to 3.0.
            var values = history.Select(snapshot => snapshot.TryGetValue(security, out var fields)
                ? fields.GetValueOrDefault(QuoteFields.DDE_MONEY) : null).ToArray();
            return new PanoramaSectorRank(security,
                Name(names.data.GetValueOrDefault(security) ?? [], security.Code.ToString()),
                "行业",
                values.All(value => value.HasValue) ? values.Sum(value => value!.Value) : null);
        }).Where(item => item.Value.HasValue).ToArray();
        // Negatives sorted descending and cut with TakeLast keep the five most negative in
        // descending order, e.g. -1 to -7 keeps -3 to -7.
        return ranks.Where(item => item.Value > 0).OrderByDescending(item => item.Value).Take(5)
            .Concat(ranks.Where(item => item.Value < 0).OrderByDescending(item => item.Value)
                .TakeLast(5)).ToArray();
    }

    private static async Task<IReadOnlyList<PanoramaSectorRank>> RanksAsync(string group, string field,
        bool descending, DateTime date, int count, CancellationToken token)
    {
        // Any group other than the three names throws.
        var kind = group switch
        {
            "行业" => "industry_level_2",
            "概念" => "con_all",
            "地域" => "zone_all",
            _ => throw new ArgumentOutOfRangeException(nameof(group))
        };
        // 数量参数带方向：降序为正、升序为负。
        using var document = JsonHelper.ParseDocument(await AStockPanoramaData.ReadAsync(
            UrlType.BlockRotationRanksUrl, token, kind, field, descending ? count : -count));
        var root = AStockPanoramaData.Success(document.RootElement).GetProperty("data")
            .GetProperty("data_list");
        // 只取指定交易日的板块行，保持响应中的顺序。
        var day = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Only the first entry whose date matches is used; no match throws.
        foreach (var item in root.EnumerateArray())
        {
            if (AStockPanoramaData.Text(item, "date") != day) continue;
            var rows = item.GetProperty("block_list");
            return rows.EnumerateArray().Select(row => ParseRank(row, group, field)).ToArray();
        }
        throw new FormatException("未返回该交易日板块排行");
    }

    /// <summary>
    /// A row that does not form a valid security aborts the whole ranking; a missing "info" object
    /// leaves the value null.
    /// </summary>
    private static PanoramaSectorRank ParseRank(JsonElement row, string group, string field)
    {
        var security = new Security(MarketEx.ParseFromOldID(AStockPanoramaData.Text(row, "market")),
            AStockPanoramaData.Text(row, "code"));
        if (!Security.IsGood(security)) throw new FormatException("板块排行包含无效证券");
        return new PanoramaSectorRank(security, AStockPanoramaData.Text(row, "name"), group,
            row.TryGetProperty("info", out var info) ? AStockPanoramaData.Number(info, field) : null);
    }

    /// <summary>
    /// Raw values not already a FieldValue are wrapped before the check.
    /// </summary>
    internal static double? Number(IReadOnlyDictionary<QuoteField, object> fields, QuoteField key) =>
        fields.TryGetValue(key, out var value) ? Number(value is FieldValue typed ? typed : new FieldValue(value))
            : null;

    /// <summary>
    /// Bad fields and NaN or infinity become null, so callers treat them as missing.
    /// </summary>
    private static double? Number(FieldValue field) =>
        field.IsBad || !double.IsFinite(field.ValueAsDouble()) ? null : field.ValueAsDouble();

    /// <summary>
    /// A missing, empty or whitespace-only name falls back, for callers to the security's code
    /// string.
    /// </summary>
    private static string Name(IReadOnlyDictionary<QuoteField, object> fields, string fallback) =>
        fields.TryGetValue(QuoteFields.security_name, out var value) &&
        !string.IsNullOrWhiteSpace(new FieldValue(value).ValueAsString())
            ? new FieldValue(value).ValueAsString() : fallback;
}
