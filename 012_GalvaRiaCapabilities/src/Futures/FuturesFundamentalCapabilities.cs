/*
 * Exposes two read-only capabilities for domestic commodity-futures fundamentals. One lists the
 * datasets available for a contract. The other reads one dataset's series. Both first resolve
 * keyword, code and market through the shared static ResolveAsync, which requires an unambiguous
 * match and rejects any target whose canonical id is not in the FUTURE category. Both then call
 * the fundamental port: a status of exactly "unavailable" becomes a failure carrying the port
 * result, and any other status returns Ok with metadata from the shared CreateMetadata. The series
 * capability passes its DatasetId to the port unchecked, so callers should take it from the
 * listing output.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Futures;
using Security = GalvaRia.Model.Security;

/// <summary>
/// Holds the targeting fields for the listing capability. All three are optional here; whether the
/// combination is enough to identify a target is decided by the resolver.
/// </summary>
public sealed class ListFuturesFundamentalDatasetsCapabilityRequest
{
    [Description("国内商品期货品种或合约关键词，例如沪铜主力、螺纹钢或 cu2610")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，可选；明确知道市场时建议与 code 一起传入")]
    public string? Market { get; set; }
}

/// <summary>
/// Carries the same targeting fields as the listing request, plus the dataset to read and a point
/// limit.
/// </summary>
public sealed class GetFuturesFundamentalSeriesCapabilityRequest
{
    [Description("国内商品期货品种或合约关键词，例如沪铜主力、螺纹钢或 cu2610")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，可选；明确知道市场时建议与 code 一起传入")]
    public string? Market { get; set; }

    /// <summary>
    /// The empty default fails [Required] validation, because that attribute rejects empty strings
    /// by default. ExecuteAsync itself does not check this value and forwards it as-is to the port.
    /// </summary>
    [Required]
    [Description("数据集目录返回的 datasetId；不得自行猜测")]
    public string DatasetId { get; set; } = string.Empty;

    /// <summary>
    /// The range of 1 to 500 is enforced only by this attribute; ExecuteAsync passes the value
    /// straight to GetSeriesAsync.
    /// </summary>
    [DefaultValue(120)]
    [Range(1, 500)]
    [Description("最多返回的最近观测点数，默认 120，最大 500")]
    public int MaxPoints { get; set; } = 120;
}

public sealed class ListFuturesFundamentalDatasetsCapability(
    ISecurityResolverPort securityResolverPort,
    IFuturesFundamentalPort fundamentalPort)
    : ClientCapabilityBase<ListFuturesFundamentalDatasetsCapabilityRequest>
{
    /// <summary>
    /// Describes the anonymous object built in ExecuteAsync, where each dataset is cut down to
    /// these four fields.
    /// </summary>
    private const string OutputSchema = """
    {
      "type": "object",
      "properties": {
        "security": { "type": "object" },
        "asOf": { "type": "string" },
        "status": { "type": "string", "enum": ["complete", "partial", "unavailable"] },
        "source": { "type": "string" },
        "datasets": {
          "type": "array",
          "items": {
            "type": "object",
            "properties": {
              "datasetId": { "type": "string" },
              "category": { "type": "string" },
              "title": { "type": "string" },
              "frequency": { "type": ["string", "null"] }
            }
          }
        },
        "totalDatasetCount": { "type": "integer" },
        "missingFields": { "type": "array", "items": { "type": "string" } },
        "warnings": { "type": "array", "items": { "type": "string" } }
      }
    }
    """;

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "futures_list_fundamental_datasets",
        DisplayName: "期货产业基本面数据集目录",
        Category: "futures",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "发现一个明确国内商品期货品种当前真实可用的供需、产业库存、产量、产能、开工率、利润和进出口数据集，并返回适合后续读取的精简目录及稳定 datasetId。字段口径、单位、更新时间和来源由选定序列返回；调用方不得按关键词猜接口。",
        Examples: ["列出沪铜有哪些产业基本面数据", "螺纹钢可以查询哪些产量、库存、开工率和利润指标"],
        OutputSchema: OutputSchema);

    public override async Task<CapabilityResult> ExecuteAsync(
        ListFuturesFundamentalDatasetsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Resolution goes through the shared helper, so a successfully resolved non-futures target
        // already arrives here as a method_not_applicable failure.
        var resolved = await ResolveAsync(securityResolverPort, request.Keyword, request.Code, request.Market, cancellationToken).ConfigureAwait(false);
        // Fails when resolution failed, when it returned no security, or when Security.IsNullOrBad
        // flags it. Resolver error codes and messages are kept, with fixed fallbacks when they are
        // null.
        if (!resolved.Success || resolved.Security is null || Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到国内商品期货目标");
        }

        var result = await fundamentalPort.ListDatasetsAsync(resolved.Security, cancellationToken).ConfigureAwait(false);
        // Only the exact status "unavailable" is treated as failure, so a "partial" result still
        // returns Ok with its warnings. The failure uses the first warning as its message and
        // attaches the raw result.
        if (result.Status == "unavailable")
        {
            return CapabilityResult.Fail("fundamental_datasets_unavailable", result.Warnings.FirstOrDefault() ?? "产业基本面数据集暂不可用", result);
        }

        // SourceUrl and UpdatedAt are dropped from each dataset and used only in the metadata.
        // Returned and total counts are both the dataset count, so coverage depends on status
        // alone. The source URI comes from the first dataset. The revision is the greatest
        // non-blank UpdatedAt by ordinal string order, which picks the newest only if the
        // timestamps share a sortable format.
        return CapabilityResult.Ok(
            $"已发现 {result.Datasets.Count} 个产业基本面数据集",
            new
            {
                result.Security,
                result.AsOf,
                result.Status,
                result.Source,
                datasets = result.Datasets.Select(item => new
                {
                    item.DatasetId,
                    item.Category,
                    item.Title,
                    item.Frequency
                }).ToArray(),
                totalDatasetCount = result.Datasets.Count,
                result.MissingFields,
                result.Warnings
            },
            CreateMetadata(resolved, result.AsOf, result.Status, "commodity.fundamental_catalog", result.Datasets.Count, result.Datasets.Count, result.Datasets.Count > 0 ? result.Datasets[0].SourceUrl : null, result.Datasets.Select(item => item.UpdatedAt).Where(item => !string.IsNullOrWhiteSpace(item)).OrderByDescending(item => item, StringComparer.Ordinal).FirstOrDefault()));
    }

    /// <summary>
    /// Shared by both capabilities. Resolver failures are returned unchanged. A success is turned
    /// into a failure unless the canonical id's third colon-separated segment equals FUTURE, so
    /// "a:b:FUTURE" passes while "a:b:STOCK", an id with fewer than three segments, or a null id
    /// fails.
    /// </summary>
    internal static async Task<SecurityResolveResult> ResolveAsync(
        ISecurityResolverPort resolver,
        string? keyword,
        string? code,
        string? market,
        CancellationToken cancellationToken)
    {
        var request = new SecurityResolveRequest(keyword, code, market) { RequireUnambiguousMatch = true };
        var result = await resolver.ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        if (result.Success)
        {
            // 期货专属：确认解析目标确属商品期货
            var category = result.CanonicalSecurityId?.Split(':').ElementAtOrDefault(2);
            // The comparison ignores case. A null category never matches, so it also fails.
            if (!string.Equals(category, "FUTURE", StringComparison.OrdinalIgnoreCase))
            {
                return SecurityResolveResult.Fail(
                    "method_not_applicable",
                    $"已解析标的 {result.CanonicalSecurityId} 不是期货；请按已确认资产类型重新选择研究方法，勿重试期货取证。");
            }
        }

        return result;
    }

    /// <summary>
    /// Coverage is "complete" only when status is "complete" and every item was returned. For
    /// example, a complete status with 120 of 300 points gives "partial". Negative counts are
    /// clamped to 0 so the ulong cast cannot wrap to a huge value.
    /// </summary>
    internal static CapabilityContextMetadata CreateMetadata(
        SecurityResolveResult resolved,
        DateTimeOffset asOf,
        string status,
        string stateKind,
        int returnedCount,
        int totalCount,
        string? sourceUri,
        string? sourceRevision)
        => new()
        {
            ResultClass = "ephemeral_evidence",
            StateKind = stateKind,
            ScopeId = resolved.ScopeId,
            ObservedAtMs = asOf.ToUnixTimeMilliseconds(),
            Source = "origin_query",
            Freshness = "unknown",
            Coverage = status == "complete" && returnedCount == totalCount ? "complete" : "partial",
            ReturnedCount = (ulong)Math.Max(returnedCount, 0),
            TotalCount = (ulong)Math.Max(totalCount, 0),
            SourceId = "jalsavan.futures-fundamental",
            ProvenanceKind = "licensed_aggregator",
            SourceUri = FuturesMarketStructureMetadata.ToEvidenceSourceUri(sourceUri),
            SourceRevision = sourceRevision
        };
}

/// <summary>
/// Reads one dataset's series and returns the port result object whole, not a projection.
/// </summary>
public sealed class GetFuturesFundamentalSeriesCapability(
    ISecurityResolverPort securityResolverPort,
    IFuturesFundamentalPort fundamentalPort)
    : ClientCapabilityBase<GetFuturesFundamentalSeriesCapabilityRequest>
{
    private const string OutputSchema = """
    {
      "type": "object",
      "properties": {
        "security": { "type": "object" },
        "asOf": { "type": "string" },
        "status": { "type": "string", "enum": ["complete", "partial", "unavailable"] },
        "source": { "type": "string" },
        "summary": {
          "type": "object",
          "properties": {
            "datasetId": { "type": "string" },
            "category": { "type": "string" },
            "title": { "type": "string" },
            "frequency": { "type": ["string", "null"] },
            "updatedAt": { "type": ["string", "null"] },
            "average": { "type": ["number", "null"] },
            "metrics": { "type": "array", "items": { "type": "object" } },
            "totalPointCount": { "type": "integer" },
            "returnedPointCount": { "type": "integer" },
            "sourceUrl": { "type": "string" }
          }
        },
        "details": {
          "type": "array",
          "items": {
            "type": "object",
            "properties": {
              "date": { "type": "string" },
              "values": { "type": "object" }
            }
          }
        },
        "missingFields": { "type": "array", "items": { "type": "string" } },
        "warnings": { "type": "array", "items": { "type": "string" } }
      }
    }
    """;

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "futures_get_fundamental_series",
        DisplayName: "期货产业基本面序列",
        Category: "futures",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "读取数据集目录已确认的单个期货产业基本面序列，保留日期、指标键、单位、频率、更新时间和来源。用于供需、产业库存、产量、产能、开工率、产业利润及进出口证据，不生成投资结论。",
        Examples: ["读取沪铜全国铜精矿产量序列", "读取螺纹钢高炉产能利用率最近两年数据"],
        OutputSchema: OutputSchema);

    public override async Task<CapabilityResult> ExecuteAsync(
        GetFuturesFundamentalSeriesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Reuses the listing capability's resolver, so the same unambiguous-match and FUTURE
        // checks apply here.
        var resolved = await ListFuturesFundamentalDatasetsCapability.ResolveAsync(securityResolverPort, request.Keyword, request.Code, request.Market, cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || resolved.Security is null || Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到国内商品期货目标");
        }

        // DatasetId and MaxPoints are forwarded unchanged; their validity is left to validation
        // and the port.
        var result = await fundamentalPort.GetSeriesAsync(resolved.Security, request.DatasetId, request.MaxPoints, cancellationToken).ConfigureAwait(false);
        if (result.Status == "unavailable")
        {
            return CapabilityResult.Fail("fundamental_series_unavailable", result.Warnings.FirstOrDefault() ?? "产业基本面序列暂不可用", result);
        }

        // Counts come from the summary's returned and total points, so a series trimmed by
        // MaxPoints is reported with "partial" coverage even when the port status is "complete".
        return CapabilityResult.Ok(
            "已获取期货产业基本面序列",
            result,
            ListFuturesFundamentalDatasetsCapability.CreateMetadata(resolved, result.AsOf, result.Status, "commodity.fundamental_series", result.Summary.ReturnedPointCount, result.Summary.TotalPointCount, result.Summary.SourceUrl, result.Summary.UpdatedAt));
    }
}
