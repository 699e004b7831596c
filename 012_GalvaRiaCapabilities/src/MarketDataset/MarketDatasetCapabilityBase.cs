/*
 * Supplies the shared execution path for dataset-backed capabilities. A subclass names its
 * datasets and routes, extracts the dataset from the request, and fills a parameter dictionary
 * through the Add helpers. ExecuteAsync runs the steps in a fixed order: dataset lookup, parameter
 * collection, rule validation, then the port query. It stops at the first failure, returning
 * invalid_request or the upstream error code. Successful reads are wrapped with the dataset name,
 * raw data, request id and observation time, plus context metadata tagged with the route.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.MarketDataset;

/// <summary>
/// Shared behaviour for the MarketDataset capabilities: dataset validation against
/// the catalog, parameter validation, and a generic read-only invocation wrapper.
/// </summary>
public abstract class MarketDatasetCapabilityBase<TRequest> : ClientCapabilityBase<TRequest>
{
    /// <summary>
    /// Every descriptor built by CreateDescriptor shares this schema, which matches the anonymous
    /// object returned on success.
    /// </summary>
    private const string OutputSchema = """
        {
          "type": "object",
          "properties": {
            "dataset": { "type": "string" },
            "data": { "type": ["object", "array", "null"] },
            "requestId": { "type": ["string", "null"] },
            "observedAtMs": { "type": "integer" }
          }
        }
        """;

    private readonly IMarketDatasetPort _port;

    /// <summary>Dataset name → catalog route, case-sensitive.</summary>
    protected abstract IReadOnlyDictionary<string, string> Datasets { get; }

    protected abstract string? GetDataset(TRequest request);

    protected abstract void CollectParameters(TRequest request, string route, IDictionary<string, object?> values);

    protected MarketDatasetCapabilityBase(IMarketDatasetPort port)
    {
        _port = port;
    }

    protected static CapabilityDescriptor CreateDescriptor(
        string id,
        string displayName,
        string category,
        string description,
        IReadOnlyList<string> examples)
        => new(id, displayName, category, CapabilityRisk.ReadOnly, false, description, examples, OutputSchema, false);

    public override async Task<CapabilityResult> ExecuteAsync(TRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // A null or blank dataset becomes an empty string, which matches none of the shown keys
        // and fails with the valid names joined by slashes, e.g. "snapshot/history".
        var dataset = GetDataset(request)?.Trim() ?? string.Empty;
        if (!Datasets.TryGetValue(dataset, out var route))
        {
            return CapabilityResult.Fail("invalid_request", $"dataset 取值无效，可选：{string.Join("/", Datasets.Keys)}。");
        }

        // Ordinal keys keep parameter names case-exact for validation and the query.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        CollectParameters(request, route, values);

        var validationError = MarketDatasetRules.Validate(route, values);
        if (validationError is not null)
        {
            return CapabilityResult.Fail("invalid_request", validationError);
        }

        // The port is reached only after the dataset and parameters pass. A failed result keeps
        // its own error code, or dataset_unavailable when that is blank. It also passes the
        // upstream HTTP status, business code, request id and retry delay through as details.
        var result = await _port.QueryAsync(new MarketDatasetQuery(route, values), cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            return CapabilityResult.Fail(
                string.IsNullOrWhiteSpace(result.ErrorCode)
                    ? "dataset_unavailable"
                    : result.ErrorCode!,
                result.Message ?? "数据集暂不可用。",
                new { dataset, httpStatus = result.HttpStatus, businessCode = result.BusinessCode, requestId = result.RequestId, retryAfterMs = result.RetryAfterMs });
        }

        // A non-positive observation time from the port is replaced by the current UTC time, so
        // observedAtMs in the result is always a positive timestamp.
        var observedAtMs = result.ObservedAtMs > 0
            ? result.ObservedAtMs
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return CapabilityResult.Ok(
            $"已读取数据集 {dataset}",
            new { dataset, data = result.Data, requestId = result.RequestId, observedAtMs },
            new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = $"market.dataset.{route}",
                ObservedAtMs = observedAtMs,
                Source = "origin_query",
                Freshness = "unknown"
            });
    }

    protected static void AddText(IDictionary<string, object?> values, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            values[name] = value.Trim();
        }
    }

    protected static void AddNumber(IDictionary<string, object?> values, string name, long? value)
    {
        if (value is { } present)
        {
            values[name] = present;
        }
    }

    protected static void AddList(IDictionary<string, object?> values, string name, IEnumerable<string>? items)
    {
        // Null items become empty strings instead of being dropped, so the joined list keeps one
        // slot per input item.
        var cleaned = (items ?? [])
            .Select(item => item?.Trim() ?? string.Empty)
            .ToArray();

        if (cleaned.Length > 0)
        {
            values[name] = string.Join(",", cleaned);
        }
    }
}
