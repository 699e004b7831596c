/*
 * Fetches one trading day's historical values for a set of securities and quote fields by posting
 * a JSON metric query and mapping the response back. GetAsync turns each distinct requested field
 * into a supported index entry, throwing on any unsupported field. It then sends queries in
 * batches of 200 distinct securities, keyed as "market:code". Parse keeps only response columns
 * for the requested date and fields, then fills values per row. Securities missing from the
 * response get no entry, and requested fields without a usable value stay null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.Quote;

/// <summary>同花顺历史日线快照查询服务。</summary>
public sealed class SecurityHistorySnapshotService : GalvaRia.Interface.Quote.ISecurityHistorySnapshotService
{
    // 支持的快照指标与字段映射。
    private static readonly Index[] Supported =
    [
        new(QuoteFields.close, "close_price"),
        new(QuoteFields.rise_percentage, "price_change_ratio_pct"),
        new(QuoteFields.turnover_rate, "turnover_ratio_pct"),
        new(QuoteFields.real_turnover_rate, "hq-fncdict-2561"),
        new(QuoteFields.transaction_amount, "turnover"),
        new(QuoteFields.DDE_MONEY, "main_net_inflow"),
        new(QuoteFields.LTSZ, "flow_market_value"),
        new(QuoteFields.market_capitalization, "total_market_value"),
        new(QuoteFields.ZHANGDIFU_5D, "inr-price_change_ratio_pct-sum", "5"),
        new(QuoteFields.ZHANGDIFU_10D, "inr-price_change_ratio_pct-sum", "10"),
        new(QuoteFields.ZHANGDIFU_20D, "inr-price_change_ratio_pct-sum", "20"),
    ];
    /// <summary>
    /// Window tells apart entries that share one Id: the 5-, 10- and 20-day change entries use the
    /// same id and differ only by window. The window is sent as attribute.win_size and matched
    /// again in Parse.
    /// </summary>
    private sealed record Index(QuoteField Field, string Id, string? Window = null);

    /// <summary>查询单日字段快照；当日未返回的数据在结果中保留为 null。</summary>
    public async Task<IReadOnlyDictionary<Security, IReadOnlyDictionary<QuoteField, double?>>> GetAsync(
        DateOnly date,
        IReadOnlyList<Security> securities,
        IReadOnlyList<QuoteField> fields,
        string sourceId,
        CancellationToken cancellationToken = default)
    {
        // Unsupported fields fail here, before any cookie or network call; duplicate fields are
        // requested once.
        var indexes = fields.Distinct().Select(field =>
            Supported.FirstOrDefault(index => index.Field == field) ??
            throw new ArgumentException("历史快照暂不支持该字段", nameof(fields))).ToArray();
        var result = new Dictionary<Security, IReadOnlyDictionary<QuoteField, double?>>();
        // Empty securities or fields return an empty dictionary without contacting the service.
        if (securities.Count == 0 || indexes.Length == 0) return result;

        var cookie = await CookieManager.ForceGetCookie().WaitAsync(cancellationToken).ConfigureAwait(false);
        // The timestamp is midnight of the date at UTC+8, in Unix seconds. For example, midnight
        // at +08:00 equals 16:00 UTC of the previous day.
        var timestamp = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(8))
            .ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

        // 按 200 只标的分块，避免单次响应过大。
        foreach (var batch in securities.Distinct().Chunk(200))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var metrics = indexes.Select(index =>
            {
                var values = new Dictionary<string, object>
                {
                    ["index_id"] = index.Id,
                    ["time_type"] = "DAY_1",
                    ["timestamp"] = timestamp
                };
                // Only the multi-day change entries carry a window attribute.
                if (index.Window != null) values["attribute"] = new { win_size = index.Window };
                return values;
            }).ToArray();
            var body = JsonHelper.SerializeObjectByModelOrThrow(new
            {
                stockcode = new
                {
                    selectors = new[]
                    {
                        new
                        {
                            type = "stock_code",
                            values = batch.Select(Code).ToArray()
                        }
                    }
                },
                metrics,
                trade_date_range = new { date_count = 1, trade_type = 0 }
            });
            var response = await HttpHelper.PostAsync(
                HttpEndpoints.Resolve(UrlType.SecurityHistorySnapshotUrl),
                System.Text.Encoding.UTF8.GetBytes(body), "application/json", 10000, cookie,
                new Dictionary<string, string> { ["Source-Id"] = sourceId, ["Platform"] = "mac" },
                cancellationToken, 4 * 1024 * 1024).ConfigureAwait(false);
            // A failed batch throws and discards values already gathered from earlier batches.
            if (!response.IsSuccess) throw new InvalidOperationException($"历史行情服务暂不可用（HTTP {(int?)response.StatusCode}，{response.ErrorKind}）");
            // Batches come from distinct securities, so entries from different batches do not
            // overwrite each other.
            foreach (var item in Parse(response.GetString(), date, batch, fields)) result[item.Key] = item.Value;
        }
        return result;
    }

    private static string Code(Security security) => $"{MarketEx.GetOldIdOrNewMarket(security.Market)}:{security.Code}";

    internal static IReadOnlyDictionary<Security, IReadOnlyDictionary<QuoteField, double?>> Parse(
        string? json,
        DateOnly date,
        IReadOnlyList<Security> securities,
        IReadOnlyList<QuoteField> fields)
    {
        JsonObject? root = JsonHelper.ParseObject(json);
        if (root is null) throw new FormatException("历史快照响应不是对象");
        // Any status_code other than the string "0", including a missing one, is a failure.
        if (root["status_code"]?.ToString() != "0") throw new InvalidOperationException("历史快照查询失败");
        if (root["data"] is not JsonObject data
            || data["indexes"] is not JsonArray indexValues
            || data["data"] is not JsonArray rows)
            throw new FormatException("历史快照缺少指标或数据");

        // Maps a column's position in the indexes array to its field; row values refer to columns
        // by this position through idx.
        var columns = new Dictionary<int, QuoteField>();
        for (var i = 0; i < indexValues.Count; i++)
        {
            var raw = indexValues[i];
            // A column whose timestamp converts to a different UTC+8 calendar day is skipped. A
            // missing or unparsable timestamp is accepted.
            if (long.TryParse(raw?["timestamp"]?.ToString(), out var timestamp))
            {
                var returnedDate = DateTimeOffset.FromUnixTimeSeconds(timestamp).ToOffset(TimeSpan.FromHours(8));
                if (DateOnly.FromDateTime(returnedDate.DateTime) != date) continue;
            }
            // Entries without a window match only columns lacking win_size, because both sides are
            // null.
            var index = Supported.FirstOrDefault(candidate =>
                candidate.Id == raw?["index_id"]?.ToString() &&
                candidate.Window == raw?["attribute"]?["win_size"]?.ToString());
            // Columns for unrequested or unknown metrics get no mapping, and their values are
            // ignored below.
            if (index != null && fields.Contains(index.Field)) columns[i] = index.Field;
        }

        var bySecurity = securities.Distinct().ToDictionary(Code, StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<Security, IReadOnlyDictionary<QuoteField, double?>>();
        foreach (var row in rows.OfType<JsonObject>())
        {
            // Rows whose code is missing or unknown are skipped. A later row with the same code
            // replaces the earlier one.
            if (!bySecurity.TryGetValue(row["code"]?.ToString() ?? string.Empty, out var security)) continue;
            // Every requested field starts as null, so absent values stay visible as null.
            var values = fields.Distinct().ToDictionary(field => field, _ => (double?)null);
            if (row["values"] is JsonArray metricValues)
            {
                foreach (var value in metricValues.OfType<JsonObject>())
                {
                    if (!int.TryParse(value["idx"]?.ToString(), out var column) || !columns.TryGetValue(column, out var field)) continue;
                    // Non-numeric, NaN and infinite values leave the field null; "1.5e3" parses to
                    // 1500.
                    if (double.TryParse(value["value"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                        && double.IsFinite(number))
                        values[field] = number;
                }
            }
            result[security] = values;
        }
        return result;
    }
}
