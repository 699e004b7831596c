/*
 * Queries the Stock Connect fund service for two things: a current snapshot of one direction, or
 * the intraday trend of one metric, always for the three unit codes in Codes. Each public call
 * builds a JSON body from anonymous objects, posts it through SendAsync with the shared headers,
 * and passes the reply text to a parser. Both parsers pass through Data for the status check. They
 * map each row's indexed values to metric IDs with Fields, and turn a row's code into a channel by
 * its position in Codes. Numbers and timestamps that don't parse become null rather than throwing.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Http;
using GalvaRia.Model.StockConnect;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Business.StockConnect;

public sealed class StockConnectFundService : IStockConnectFundService
{
    /// <summary>
    /// Order matters here: TryChannel casts each code's position in this array to
    /// StockConnectChannel, so reordering the array changes which channel each code maps to.
    /// </summary>
    private static readonly string[] Codes = ["48:883957", "16:1A0001", "32:399001"];
    private static readonly Dictionary<string, string> Headers =
        new()
        {
            ["Accept"] = "application/json",
            ["Source-Id"] = "b2cweb-hsgtconnect",
            ["Platform"] = "mac",
        };
    private static readonly string[] NorthIndexes =
    [
        "lgt_turnover",
        "hsgt_trade_status",
        "hsgt_quota_balance",
        "hsgt_net_inflow",
        "hsgt_trade_status_msg",
        "lgt_turnover_increase",
    ];
    private static readonly string[] SouthIndexes =
    [
        "ggt_net_buy",
        "ggt_buy",
        "ggt_sell",
        "ggt_trade_status",
        "ggt_trade_status_msg",
        "ggt_quota_balance",
        "ggt_turnover",
        "ggt_turnover_increase",
    ];

    public async Task<StockConnectFundSnapshot> GetSnapshotAsync(
        StockConnectDirection direction,
        CancellationToken cancellationToken = default)
    {
        if (!Enum.IsDefined(direction)) throw new ArgumentOutOfRangeException(nameof(direction));
        // Any defined direction other than North uses the southbound list; undefined values were
        // already rejected on the line above.
        string[] indexes = direction is StockConnectDirection.North ? NorthIndexes : SouthIndexes;
        // The snapshot body asks for every metric in the chosen list as SNAPSHOT for all three
        // codes, first page, up to 20 rows.
        string body = JsonHelper.SerializeObjectByModelOrThrow(new
        {
            unities = new[] { new { unities_code = Codes, market_code = "stock_code" } },
            securities = indexes.Select(index => new { security_code = index, type = "SNAPSHOT" }).ToArray(),
            pagination = new { limit = 20, offset = 0 },
            sort = new[] { new { field = 0, direction = "desc" } },
        });
        return ParseSnapshot(await SendAsync(
            UrlType.StockConnectSnapshotUrl, body, cancellationToken).ConfigureAwait(false), direction);
    }

    public Task<StockConnectFundTrend> GetSouthboundTrendAsync(DateOnly date,
        CancellationToken cancellationToken = default) =>
        GetTrendAsync(date, "ggt_net_buy", cancellationToken);

    public Task<StockConnectFundTrend> GetNorthboundConstituentTrendAsync(DateOnly date,
        CancellationToken cancellationToken = default) =>
        GetTrendAsync(date, "hsgt_main_money", cancellationToken);

    private static async Task<StockConnectFundTrend> GetTrendAsync(DateOnly date, string index,
        CancellationToken cancellationToken)
    {
        // The window is the whole calendar day at UTC+8. It starts at local midnight and ends
        // 86,399 seconds later (one day minus one second), and both ends are sent as Unix-second
        // strings.
        DateTimeOffset start = new(date.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(8));
        string body = JsonHelper.SerializeObjectByModelOrThrow(new
        {
            time_range = new
            {
                type = "TREND",
                start = start.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                end = start.AddDays(1).AddSeconds(-1).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            },
            unities = new[]
            {
                new { unities_code = Codes, securities = new[] { new { security_code = index } } },
            },
        });
        return ParseTrend(await SendAsync(
            UrlType.StockConnectIntervalUrl, body, cancellationToken).ConfigureAwait(false), date, index);
    }

    private static async Task<string> SendAsync(UrlType endpoint, string body, CancellationToken token)
    {
        HttpRequestResult response = await HttpHelper.PostAsync(
            HttpEndpoints.Resolve(endpoint), Encoding.UTF8.GetBytes(body), "application/json", 10_000,
            headers: Headers, cancellationToken: token).ConfigureAwait(false);
        // The token is checked again after the POST returns, so a cancelled caller never gets a
        // body; a non-success result becomes InvalidOperationException.
        token.ThrowIfCancellationRequested();
        if (!response.IsSuccess)
            throw new InvalidOperationException("沪深港通资金服务暂不可用");
        return response.GetString();
    }

    /// <summary>
    /// Shared gate for both parsers. A reply that is not an object gives FormatException, and a
    /// status_code other than "0" or a missing data object gives InvalidOperationException. Data
    /// must also hold both an indexes array and a data array, which lets callers cast them without
    /// checking again.
    /// </summary>
    private static JsonObject Data(string json)
    {
        JsonObject root = JsonHelper.ParseObject(json) ??
            throw new FormatException("资金响应不是有效对象");
        if (root["status_code"]?.ToString() != "0" || root["data"] is not JsonObject data)
            throw new InvalidOperationException("沪深港通资金接口未返回成功数据");
        if (data["indexes"] is not JsonArray || data["data"] is not JsonArray)
            throw new FormatException("资金响应缺少指标或数据");
        return data;
    }

    internal static StockConnectFundSnapshot ParseSnapshot(
        string json, StockConnectDirection direction)
    {
        JsonObject data = Data(json);
        JsonArray indexes = (JsonArray)data["indexes"]!;
        // Finds a metric's header entry in indexes by index_id and reads its timestamp; a missing
        // entry or a bad timestamp gives null.
        DateTimeOffset? Time(string field) =>
            Timestamp(indexes.OfType<JsonObject>().FirstOrDefault(
                index => index["index_id"]?.ToString() == field)?["timestamp"]);
        string baseMetric = direction is StockConnectDirection.North ? "lgt_turnover" : "ggt_net_buy";
        string source = direction is StockConnectDirection.North ? "hsgt" : "ggt";
        string turnoverMetric = direction is StockConnectDirection.North
            ? "lgt_turnover" : "ggt_turnover";
        DateTimeOffset? quotaTime = Time(source + "_quota_balance");
        DateTimeOffset? statusTime = Time(source + "_trade_status");
        List<StockConnectFundQuote> quotes = new();
        foreach (JsonObject row in ((JsonArray)data["data"]!).OfType<JsonObject>())
        {
            // Rows whose code is not in Codes are skipped, so the quote list can hold fewer than
            // three entries.
            if (!TryChannel(row["code"]?.ToString(), out StockConnectChannel channel)) continue;
            Dictionary<string, JsonNode?> fields = Fields(row, indexes);
            decimal? Number(string id) => Decimal(fields.GetValueOrDefault(id));
            decimal? rawStatus = Number(source + "_trade_status");
            string quotaMetric = source + "_quota_balance";
            // True only when the status is from 1 to 6, the quota and status timestamps fall on
            // the same UTC+8 date, and the quota field is present but null or empty. A missing
            // quota field leaves it false.
            bool insufficient = rawStatus is >= 1 and <= 6 && quotaTime is not null &&
                statusTime is not null && quotaTime.Value.Date == statusTime.Value.Date &&
                fields.TryGetValue(quotaMetric, out JsonNode? raw) &&
                string.IsNullOrEmpty(raw?.ToString());
            quotes.Add(new StockConnectFundQuote(
                channel,
                Number(turnoverMetric),
                Number(quotaMetric),
                Number("hsgt_net_inflow"),
                Number("ggt_net_buy"),
                Number("ggt_buy"),
                Number("ggt_sell"),
                rawStatus is >= 1 and <= 6 && decimal.Truncate(rawStatus.Value) == rawStatus.Value
                    ? (int)rawStatus.Value : null,
                fields.GetValueOrDefault(source + "_trade_status_msg")?.ToString() ?? string.Empty)
            {
                TurnoverChange = Number(turnoverMetric + "_increase"),
                IsQuotaSufficient = insufficient,
            });
        }
        return new StockConnectFundSnapshot(
            direction, Time(baseMetric), statusTime, quotes)
        {
            QuotaTime = quotaTime,
            TurnoverTime = Time(turnoverMetric),
            TurnoverChangeTime = Time(turnoverMetric + "_increase"),
        };
    }

    internal static StockConnectFundTrend ParseTrend(string json, DateOnly date, string index)
    {
        JsonObject data = Data(json);
        JsonArray timeRange = data["time_range"] as JsonArray ??
            throw new FormatException("资金分时缺少时间轴");
        JsonArray indexes = (JsonArray)data["indexes"]!;
        Dictionary<StockConnectChannel, IReadOnlyList<StockConnectFundPoint>> values = new();
        foreach (JsonObject row in ((JsonArray)data["data"]!).OfType<JsonObject>())
        {
            if (!TryChannel(row["code"]?.ToString(), out StockConnectChannel channel)) continue;
            Dictionary<string, JsonNode?> fields = Fields(row, indexes, "values");
            List<StockConnectFundPoint> points = new();
            // Points pair timeRange[i] with metricValues[i] and stop at the shorter array. A row
            // without the metric yields an empty list, but its channel is still added.
            JsonArray? metricValues = fields.GetValueOrDefault(index) as JsonArray;
            if (metricValues is not null)
                for (int i = 0; i < timeRange.Count && i < metricValues.Count; i++)
                {
                    // Timestamp already shifts times to UTC+8, so the date test compares against
                    // the requested day in that zone; times that fail to parse are dropped.
                    DateTimeOffset? timestamp = Timestamp(timeRange[i]);
                    // Some upstream minutes carry values between sessions; the chart has no slot for them.
                    if (timestamp is { } instant &&
                        DateOnly.FromDateTime(instant.DateTime) == date)
                        points.Add(new StockConnectFundPoint(instant, Decimal(metricValues[i])));
                }
            values[channel] = points;
        }
        return new StockConnectFundTrend(date, values);
    }

    /// <summary>
    /// Builds a map from metric ID to node for one row. Each entry's idx is a position in indexes,
    /// whose index_id names the metric, and the node is read from valueKey: "value" for snapshots,
    /// "values" for trends.
    /// </summary>
    private static Dictionary<string, JsonNode?> Fields(
        JsonObject row, JsonArray indexes, string valueKey = "value")
    {
        Dictionary<string, JsonNode?> result = new();
        if (row["values"] is not JsonArray values) return result;
        foreach (JsonObject item in values.OfType<JsonObject>())
        {
            // Entries with a non-integer or out-of-range idx, or whose header has no index_id, are
            // skipped; if two entries name the same ID, the later one wins.
            if (!int.TryParse(item["idx"]?.ToString(), out int ordinal) ||
                ordinal < 0 || ordinal >= indexes.Count) continue;
            string? id = indexes[ordinal]?["index_id"]?.ToString();
            if (!string.IsNullOrEmpty(id)) result[id] = item[valueKey];
        }
        return result;
    }

    private static decimal? Decimal(JsonNode? value)
    {
        return decimal.TryParse(value?.ToString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out decimal number) ? number : null;
    }

    private static DateTimeOffset? Timestamp(JsonNode? value)
    {
        // Only 0 through 253,402,300,799 seconds are accepted, which is the range
        // DateTimeOffset.FromUnixTimeSeconds allows, so larger values give null instead of
        // throwing. Results carry a fixed +8 offset.
        return long.TryParse(value?.ToString(), out long seconds)
            && seconds is >= 0 and <= 253_402_300_799L
            ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToOffset(TimeSpan.FromHours(8)) : null;
    }

    private static bool TryChannel(string? code, out StockConnectChannel channel)
    {
        // A code not in Codes gives -1; that value is still cast into the out parameter, but the
        // method returns false.
        int ordinal = Array.IndexOf(Codes, code);
        channel = (StockConnectChannel)ordinal;
        return ordinal >= 0;
    }
}
