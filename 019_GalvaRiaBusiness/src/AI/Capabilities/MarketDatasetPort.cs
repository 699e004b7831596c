/*
 * One query becomes one call of the host's tool invoker: the route picks a fixed DataHub path,
 * parameter names are renamed where DataHub differs, and path plus parameters go to the read tool
 * as one JSON argument. The tool's result is unpacked from its envelope into the data, the HTTP
 * status and the arrival time. Each failure, from an unknown route to a missing invoker or a
 * failing tool, comes back as a failed result with a code, except cancellation, which is rethrown.
 */
using System.Text.Json;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Market datasets read through the host's DataHub read tool ("datahub_http_get"): each route is
/// mapped to its DataHub path and the parameters to DataHub's names (symbol to thscode, symbols to
/// thscodes, query to q). The tool carries the signed-in session and its own route checks. The
/// invoker is looked up per call, because the tool invoker itself reaches the capabilities that
/// use this port. Without it, or when the tool fails, the result is a failure with its code.
/// </summary>
public sealed class MarketDatasetPort : IMarketDatasetPort
{
    private const string DatahubTool = "datahub_http_get";

    /// <summary>
    /// Only routes listed here can be queried; route names compare ordinally, so a different letter
    /// case is rejected as invalid_request.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Paths = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [MarketDatasetRoutes.EquityCapitalFlowSnapshot] = "/api/a-share/capital-flow/snapshot",
        [MarketDatasetRoutes.EquityCapitalFlowHistory] = "/api/a-share/capital-flow/historical",
        [MarketDatasetRoutes.EquityBalanceSheet] = "/api/a-share/financials/balance-sheets",
        [MarketDatasetRoutes.EquityCashFlowStatement] = "/api/a-share/financials/cash-flow-statements",
        [MarketDatasetRoutes.EquityIncomeStatement] = "/api/a-share/financials/income-statements",
        [MarketDatasetRoutes.EquityFinancialIndicators] = "/api/a-share/financials/indicators",
        [MarketDatasetRoutes.EquityValuationSnapshot] = "/api/a-share/valuations/snapshot",
        [MarketDatasetRoutes.EquityPriceSnapshot] = "/api/a-share/prices/snapshot",
        [MarketDatasetRoutes.EquityPriceHistory] = "/api/a-share/prices/historical",
        [MarketDatasetRoutes.FundProfile] = "/api/fund/profile/detail",
        [MarketDatasetRoutes.FundNav] = "/api/fund/performance/nav",
        [MarketDatasetRoutes.FundReturns] = "/api/fund/performance/returns",
        [MarketDatasetRoutes.FundDrawdowns] = "/api/fund/performance/drawdowns",
        [MarketDatasetRoutes.FuturesVarieties] = "/api/futures/varieties/list",
        [MarketDatasetRoutes.FuturesContract] = "/api/futures/contracts/detail",
        [MarketDatasetRoutes.FuturesDailyPrices] = "/api/futures/prices/daily",
        [MarketDatasetRoutes.FuturesIntradayPrices] = "/api/futures/prices/intraday",
        [MarketDatasetRoutes.OptionVarieties] = "/api/options/varieties/list",
        [MarketDatasetRoutes.OptionContract] = "/api/options/contracts/detail",
        [MarketDatasetRoutes.OptionDailyPrices] = "/api/options/prices/daily",
        [MarketDatasetRoutes.OptionIntradayPrices] = "/api/options/prices/intraday",
        [MarketDatasetRoutes.InstrumentSearch] = "/api/meta/tickers/search"
    };

    public async Task<MarketDatasetResult> QueryAsync(
        MarketDatasetQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Timestamp for failures that happen before the tool answers; tool results use the
        // envelope's own arrival time instead.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!Paths.TryGetValue(query.Route, out var path))
            return MarketDatasetResult.Fail("invalid_request", "数据集不在只读路由枚举中。", now);
        if (ServiceLocator.TryGetService<IToolInvoker>() is not { } invoker)
            return MarketDatasetResult.Fail("dataset_unavailable", "数据集服务未就绪。", now);

        var parameters = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (name, value) in query.Parameters)
        {
            // Names other than the three are passed through unchanged; if two input names end up
            // as the same DataHub name, the later one overwrites the earlier.
            parameters[name switch
            {
                MarketDatasetParameters.Symbol => "thscode",
                MarketDatasetParameters.Symbols => "thscodes",
                MarketDatasetParameters.Query => "q",
                _ => name
            }] = value;
        }

        // Serializes as {"path": ..., "query": {...}}, the anonymous type's property names
        // becoming the JSON names.
        var arguments = JsonSerializer.Serialize(new { path, query = parameters });
        AICommandResult result;
        try
        {
            // Each call gets a fresh trace id of 32 hex digits without hyphens.
            result = await invoker.InvokeAsync(DatahubTool, arguments, new AIExecutionContext { TraceId = Guid.NewGuid().ToString("N") }, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(MarketDatasetPort)}] route={query.Route} failed: {ex}");
            // Reported without an HTTP status, since no envelope exists when the invoker throws.
            return MarketDatasetResult.Fail("dataset_unavailable", "数据集暂不可用。", now);
        }

        // The tool's data is the DataHub envelope: status code, parsed body ("data"), error code
        // and text, and the time the answer arrived.
        JsonElement? envelope = result.Data is null ? null : JsonSerializer.SerializeToElement(result.Data);
        // Status and arrival time are read before checking success, so a failed tool result still
        // carries them when its envelope has them.
        var httpStatus = ReadInt(envelope, "statusCode");
        // A missing or non-integer arrival time falls back to the current time.
        var observed = ReadLong(envelope, "receivedAtMs") ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!result.Success)
        {
            // A blank error code falls back to dataset_unavailable and a null message to the
            // generic text.
            return MarketDatasetResult.Fail(
                string.IsNullOrWhiteSpace(result.ErrorCode) ? "dataset_unavailable" : result.ErrorCode!,
                result.Message ?? "数据集暂不可用。",
                observed,
                httpStatus);
        }

        // When the envelope is an object with "data", only that body is returned, cloned so it
        // stands apart from the envelope; otherwise the whole envelope, which may be null, is
        // returned as the data.
        JsonElement? data = envelope is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("data", out var inner)
            ? inner.Clone()
            : envelope;
        return new MarketDatasetResult(true, null, null, data, httpStatus, null, null, null, observed);
    }

    /// <summary>
    /// Only a JSON number that fits in an int counts: 200 gives 200, while "200" as a string or a
    /// fraction gives null.
    /// </summary>
    private static int? ReadInt(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : null;

    private static long? ReadLong(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : null;
}
