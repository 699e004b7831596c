/*
 * Provides two read-only futures capabilities, spot basis and warehouse receipts, which follow the
 * same flow. Each resolves the request's keyword, code and market to a security through the shared
 * resolver helper, then fetches the dataset from the market-structure port. An "unavailable"
 * status becomes a failure; any other status is wrapped with context metadata.
 * FuturesMarketStructureMetadata builds that metadata for both, deriving coverage from status and
 * point counts and reducing the source URL to an https, path-only form.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.Futures;
using Security = GalvaRia.Model.Security;

/// <summary>
/// Arguments for the warehouse receipts capability. Keyword, or Code with Market, identify the
/// target, and ExecuteAsync passes all three unchanged to the shared resolver.
/// </summary>
public sealed class GetFuturesWarehouseReceiptsCapabilityRequest
{
    [Description("外部 AI 调用必须提供国内商品期货品种或合约关键词，例如螺纹钢主力或 rb2610")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，可选；明确知道市场时建议与 code 一起传入")]
    public string? Market { get; set; }

    /// <summary>
    /// Range allows 1 to 500 here, so zero is outside it; the spot basis request accepts zero.
    /// </summary>
    [DefaultValue(120)]
    [Range(1, 500)]
    [Description("最多返回的最近仓单历史点数，默认 120，最大 500")]
    public int MaxPoints { get; set; } = 120;
}

public sealed class GetFuturesSpotBasisCapabilityRequest
{
    [Description("外部 AI 调用必须提供国内期货品种或明确合约关键词；品种词可由解析器定位当前主力合约")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，可选；明确知道市场时建议与 code 一起传入")]
    public string? Market { get; set; }

    /// <summary>
    /// Passed as-is to GetSpotBasisAsync; a null value leaves the choice of spot index to the port.
    /// </summary>
    [Description("可选现货指数 ID；不传时使用上游默认现货口径，可从 availableSources 查看其他口径")]
    public long? SpotIndexId { get; set; }

    /// <summary>
    /// Range starts at 0 here. When a response has no history points, ExecuteAsync still counts one
    /// returned point.
    /// </summary>
    [DefaultValue(120)]
    [Range(0, 500)]
    [Description("最多返回的最近基差历史点数，默认 120，最大 500；传 0 时只返回当前基差")]
    public int MaxPoints { get; set; } = 120;
}

public sealed class GetFuturesSpotBasisCapability : ClientCapabilityBase<GetFuturesSpotBasisCapabilityRequest>
{
    /// <summary>
    /// JSON Schema for the result payload, published through the descriptor. The status values
    /// listed here are the strings that ExecuteAsync and the metadata builder compare against.
    /// </summary>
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
                "contract": { "type": "string" },
                "spotIndexId": { "type": "integer" },
                "spotIndexName": { "type": ["string", "null"] },
                "dataSource": { "type": ["string", "null"] },
                "spotUpdatedAt": { "type": ["string", "null"] },
                "tradeDate": { "type": ["string", "null"] },
                "spotPrice": { "type": ["number", "null"] },
                "convertedSpotPrice": { "type": ["number", "null"] },
                "futuresClose": { "type": ["number", "null"] },
                "futuresSettlement": { "type": ["number", "null"] },
                "closeBasis": { "type": ["number", "null"] },
                "settlementBasis": { "type": ["number", "null"] },
                "closeBasisPercent": { "type": ["number", "null"] },
                "settlementBasisPercent": { "type": ["number", "null"] },
                "availableSources": { "type": "array", "items": { "type": "object" } },
                "totalPointCount": { "type": "integer" },
                "returnedPointCount": { "type": "integer" },
                "sourceUrl": { "type": "string" },
                "historySourceUrl": { "type": ["string", "null"] }
              }
            },
            "details": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "tradeDate": { "type": "string" },
                  "convertedSpotPrice": { "type": ["number", "null"] },
                  "futuresClose": { "type": ["number", "null"] },
                  "closeBasis": { "type": ["number", "null"] },
                  "closeBasisPercent": { "type": ["number", "null"] }
                }
              }
            },
            "missingFields": { "type": "array", "items": { "type": "string" } },
            "warnings": { "type": "array", "items": { "type": "string" } }
          }
        }
        """;

    /// <summary>
    /// Both ports are injected and used only in ExecuteAsync: the resolver finds the target and the
    /// market-structure port supplies the data.
    /// </summary>
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IFuturesMarketStructurePort _marketStructurePort;

    public GetFuturesSpotBasisCapability(ISecurityResolverPort securityResolverPort, IFuturesMarketStructurePort marketStructurePort)
    {
        _securityResolverPort = securityResolverPort;
        _marketStructurePort = marketStructurePort;
    }

    /// <summary>
    /// Id is the capability key, while the metadata StateKind uses the separate string
    /// commodity.spot_basis.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "futures_get_spot_basis",
        DisplayName: "期货现货与基差",
        Category: "futures",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "读取一个明确国内期货合约的现货指数、可比现货价、期货收盘/结算价、基差、基差率及历史序列。返回可用现货源供调用方选择；不读取 WebView DOM，不混合不同现货口径，也不输出投资结论。",
        Examples: ["查看沪铜主力的现货价格和基差", "查询螺纹钢最近一年的基差率走势"],
        RequiresExplicitSecurityTarget: true,
        OutputSchema: OutputSchema);

    public override async Task<CapabilityResult> ExecuteAsync(GetFuturesSpotBasisCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Resolution goes through the fundamental datasets capability's helper, so keyword, code
        // and market are interpreted the same way there and here.
        var resolved = await ListFuturesFundamentalDatasetsCapability.ResolveAsync(_securityResolverPort, request.Keyword, request.Code, request.Market, cancellationToken).ConfigureAwait(false);
        // A successful resolve can still carry a null or bad security, so both conditions are
        // checked. The resolver's own error code and message take precedence over the local
        // defaults.
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到国内期货目标");
        }

        var result = await _marketStructurePort.GetSpotBasisAsync(resolved.Security, request.SpotIndexId, request.MaxPoints, cancellationToken).ConfigureAwait(false);
        // Only the exact string unavailable fails, and a partial result proceeds as a success. On
        // failure, the first warning becomes the error message and the result is still attached as
        // the payload.
        if (result.Status == "unavailable")
        {
            return CapabilityResult.Fail("spot_basis_unavailable", result.Warnings.Count > 0 ? result.Warnings[0] : "现货与基差数据暂不可用", result);
        }

        // Both counts are floored at 1, so a current-only response counts as one point. For
        // example, with MaxPoints 0, an empty Details and a TotalPointCount of 0, both counts
        // become 1, and coverage then depends only on status.
        var returnedCount = result.Details.Count > 0 ? result.Details.Count : 1;
        var totalCount = result.Summary.TotalPointCount > 0 ? result.Summary.TotalPointCount : 1;
        // SourceRevision prefers the spot update time and falls back to the trade date when that
        // is null.
        return CapabilityResult.Ok("已获取期货现货与基差数据", result, FuturesMarketStructureMetadata.Create(resolved, result.AsOf, result.Status, "commodity.spot_basis", returnedCount, totalCount, result.Summary.SourceUrl, result.Summary.SpotUpdatedAt ?? result.Summary.TradeDate));
    }
}

public sealed class GetFuturesWarehouseReceiptsCapability : ClientCapabilityBase<GetFuturesWarehouseReceiptsCapabilityRequest>
{
    /// <summary>
    /// The schema descriptions state three rules: receipts are commodity-level, a null quantityUnit
    /// means the unit is unknown, and handEquivalent is not the raw receipt count.
    /// </summary>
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
                "name": { "type": ["string", "null"], "description": "上游展示名称，可能包含当前主力月份，不表示仓单归属该合约。" },
                "observationScope": { "type": "string", "const": "commodity", "description": "品种级仓单，不是所解析交割月份独有的仓单。" },
                "tradeDate": { "type": ["string", "null"] },
                "receiptCount": { "type": ["number", "null"], "description": "仓单原始数量；单位以 quantityUnit 为准，缺失时不得补吨、张或手。" },
                "quantityUnit": { "type": ["string", "null"], "description": "上游明确声明的数量单位；null 表示未知，适用于数量及其变化，不能由 handEquivalent 猜测。" },
                "change": { "type": ["number", "null"] },
                "change5d": { "type": ["number", "null"] },
                "handEquivalent": { "type": ["number", "null"], "description": "上游明确提供的折盘面手数；不得称作原始仓单数量或用来标注原始数量的历史变化。" },
                "handEquivalentUnit": { "type": "string", "const": "手" },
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
                  "count": { "type": ["number", "null"] },
                  "change": { "type": ["number", "null"] },
                  "futuresClose": { "type": ["number", "null"] }
                }
              }
            },
            "missingFields": { "type": "array", "items": { "type": "string" } },
            "warnings": { "type": "array", "items": { "type": "string" } }
          }
        }
        """;

    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IFuturesMarketStructurePort _marketStructurePort;

    public GetFuturesWarehouseReceiptsCapability(ISecurityResolverPort securityResolverPort, IFuturesMarketStructurePort marketStructurePort)
    {
        _securityResolverPort = securityResolverPort;
        _marketStructurePort = marketStructurePort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "futures_get_warehouse_receipts",
        DisplayName: "期货仓单",
        Category: "futures",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "读取一个明确国内商品期货品种的交易所仓单当前值、日变化、5 日变化及历史序列。数据直接来自结构化接口，不读取 WebView DOM，不推断接口未声明的计量单位，也不输出投资结论。",
        Examples: ["查看螺纹钢当前仓单和最近三个月变化", "查询沪铜主力对应品种的仓单趋势"],
        RequiresExplicitSecurityTarget: true,
        OutputSchema: OutputSchema);

    public override async Task<CapabilityResult> ExecuteAsync(GetFuturesWarehouseReceiptsCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolved = await ListFuturesFundamentalDatasetsCapability.ResolveAsync(_securityResolverPort, request.Keyword, request.Code, request.Market, cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到国内商品期货目标");
        }

        // Unlike spot basis, this port call takes only the resolved security and MaxPoints.
        var result = await _marketStructurePort.GetWarehouseReceiptsAsync(resolved.Security, request.MaxPoints, cancellationToken).ConfigureAwait(false);
        if (result.Status == "unavailable")
        {
            return CapabilityResult.Fail("warehouse_receipts_unavailable", result.Warnings.Count > 0 ? result.Warnings[0] : "仓单数据暂不可用", result);
        }

        var returnedCount = result.Details.Count > 0 ? result.Details.Count : 1;
        var totalCount = result.Summary.TotalPointCount > 0 ? result.Summary.TotalPointCount : 1;
        // Formatting with the invariant culture keeps the decimal separator independent of thread
        // culture. A null value becomes fixed placeholder text instead of a number.
        var handEquivalent = result.Summary.HandEquivalent is { } value ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "手" : "未取得";
        // A null ReceiptCount interpolates as empty text, so the message then carries no number.
        // SourceRevision here is only the trade date.
        return CapabilityResult.Ok(
            $"品种级仓单（不归属单一交割月份）。原始数量：{result.Summary.ReceiptCount?.ToString(System.Globalization.CultureInfo.InvariantCulture)}（单位未提供）；折盘面手数：{handEquivalent}。原始数量及其增减不能补单位。",
            result,
            FuturesMarketStructureMetadata.Create(resolved, result.AsOf, result.Status, "commodity.warehouse_receipts", returnedCount, totalCount, result.Summary.SourceUrl, result.Summary.TradeDate));
    }
}

/// <summary>
/// Maps a port result onto CapabilityContextMetadata for both capabilities. Only stateKind, the
/// counts, the URL and the revision differ between the two callers.
/// </summary>
internal static class FuturesMarketStructureMetadata
{
    /// <summary>
    /// Coverage is complete only when status is complete and the returned count equals the total.
    /// For example, a total of 300 with 120 returned gives partial even when the status is
    /// complete. Negative counts are clamped to 0 before the ulong cast, which would otherwise wrap
    /// to a huge value.
    /// </summary>
    internal static CapabilityContextMetadata Create(SecurityResolveResult resolved, DateTimeOffset asOf, string status, string stateKind, int returnedCount, int totalCount, string sourceUri, string? sourceRevision)
    {
        return new CapabilityContextMetadata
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
            SourceId = "jalsavan.futures-market-structure",
            ProvenanceKind = "licensed_aggregator",
            SourceUri = ToEvidenceSourceUri(sourceUri),
            SourceRevision = sourceRevision
        };
    }

    /// <summary>
    /// Returns null for relative, non-https or credential-bearing URIs. Otherwise it keeps the
    /// scheme, authority and path and drops the query and fragment, so a URI ending in /a/b?x=1#f
    /// becomes one ending in /a/b.
    /// </summary>
    internal static string? ToEvidenceSourceUri(string sourceUri)
    {
        if (!Uri.TryCreate(sourceUri, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }

        return uri.GetLeftPart(UriPartial.Path);
    }
}
