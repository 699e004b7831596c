/*
 * Declares the request shape for an option-chain query and the summary record returned with it. A
 * request names the instrument by keyword, or by code plus market. It can add filters and a sort,
 * and picks a detail mode with summary and paging sizes. The DataAnnotations and Description
 * attributes carry the allowed ranges and defaults so a schema or validator can read them. The
 * property initializers apply the same defaults when a field is omitted.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities;

/// <summary>
/// Each numeric bound is a nullable double, so an omitted bound (null) stays distinct from an
/// explicit 0. Nothing in this class checks that a minimum does not exceed its maximum.
/// </summary>
public sealed class OptionChainCapabilityFilters
{
    [Description("到期日白名单，使用数据返回中的 yyyy-MM-dd 值；不填表示全部到期日，最多 24 个")]
    [MaxLength(24)]
    public string[]? ExpiryDates { get; set; }

    [Description("成交量下限，可选；设置后缺失成交量的合约不会匹配，0 与缺失值严格区分")]
    public double? MinimumVolume { get; set; }

    [Description("成交量上限，可选；例如查低成交量期权可设置该值，0 与缺失值严格区分")]
    public double? MaximumVolume { get; set; }

    [Description("持仓量下限，可选；设置后缺失持仓量的合约不会匹配")]
    public double? MinimumPosition { get; set; }

    [Description("持仓量上限，可选；设置后缺失持仓量的合约不会匹配")]
    public double? MaximumPosition { get; set; }

    [Description("行权价下限，可选")]
    public double? MinimumStrike { get; set; }

    [Description("行权价上限，可选")]
    public double? MaximumStrike { get; set; }

    [Description("Delta 下限，可选，范围 -1 到 1")]
    [Range(-1d, 1d)]
    public double? MinimumDelta { get; set; }

    [Description("Delta 上限，可选，范围 -1 到 1")]
    [Range(-1d, 1d)]
    public double? MaximumDelta { get; set; }

    [Description("期权方向：all/call/put，默认 all")]
    [DefaultValue("all")]
    public string OptionType { get; set; } = "all";
}

/// <summary>
/// Field and Direction are plain strings whose initializers give liquidity descending when the sort
/// object or either property is absent.
/// </summary>
public sealed class OptionChainCapabilitySort
{
    [Description("排序字段：liquidity/volume/position/strike/delta/implied_volatility；默认 liquidity")]
    [DefaultValue("liquidity")]
    public string Field { get; set; } = "liquidity";

    [Description("排序方向：asc/desc；查低成交量时使用 field=volume、direction=asc，默认 desc")]
    [DefaultValue("desc")]
    public string Direction { get; set; } = "desc";
}

public sealed class GetOptionChainCapabilityRequest
{
    /// <summary>
    /// Keyword, Code and Market are all nullable, so a request with none of them is still a valid
    /// instance of this type.
    /// </summary>
    [Description("外部 AI 调用必须提供期权或标的合约关键词；可带‘期权/期权链’自然语言后缀；内部调用为空时可使用当前工作区合约")]
    public string? Keyword { get; set; }
    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }
    [Description("市场代码，可选")]
    public string? Market { get; set; }

    [Description("明细过滤条件；不填表示不额外过滤")]
    public OptionChainCapabilityFilters? Filters { get; set; }

    [Description("摘要代表项和 query 分页共用的排序口径；不填时按流动性倒序")]
    public OptionChainCapabilitySort? Sort { get; set; }

    [Description("明细模式：summary 按每个到期日和方向返回有界代表项；query 返回过滤后的稳定分页。默认 summary；需要完整或低成交量明细时使用 query")]
    [DefaultValue("summary")]
    public string DetailMode { get; set; } = "summary";

    [Description("summary 模式下每个到期日、每个方向的代表项数，默认 5，最大 20；该上限只控制摘要，不限制 query 模式可分页访问的数据")]
    [DefaultValue(5), Range(1, 20)]
    public int ItemsPerExpiryAndSide { get; set; } = 5;

    [Description("query 模式页码，从 1 开始，默认 1")]
    [DefaultValue(1), Range(1, 10000)]
    public int Page { get; set; } = 1;

    [Description("query 模式单页条数，默认 50，最大 100；完整期权链通过 nextPage 续读")]
    [DefaultValue(50), Range(1, 100)]
    public int PageSize { get; set; } = 50;
}

/// <summary>
/// The property: target puts JsonPropertyName on the generated properties, fixing camelCase keys;
/// ItemsPerExpiryAndSide is nullable so a summary can omit it.
/// </summary>
public sealed record OptionChainCapabilitySummary(
    [property: JsonPropertyName("targetCode")] string TargetCode,
    [property: JsonPropertyName("targetMarket")] string TargetMarket,
    [property: JsonPropertyName("targetName")] string TargetName,
    [property: JsonPropertyName("totalCount")] int TotalCount,
    [property: JsonPropertyName("scannedCount")] int ScannedCount,
    [property: JsonPropertyName("matchedCount")] int MatchedCount,
    [property: JsonPropertyName("unevaluableCount")] int UnevaluableCount,
    [property: JsonPropertyName("returnedCount")] int ReturnedCount,
    [property: JsonPropertyName("zeroVolumeCount")] int ZeroVolumeCount,
    [property: JsonPropertyName("missingVolumeCount")] int MissingVolumeCount,
    [property: JsonPropertyName("callCount")] int CallCount,
    [property: JsonPropertyName("putCount")] int PutCount,
    [property: JsonPropertyName("expiryDates")] IReadOnlyList<string> ExpiryDates,
    [property: JsonPropertyName("detailSelection")] string DetailSelection,
    [property: JsonPropertyName("itemsPerExpiryAndSide")] int? ItemsPerExpiryAndSide);
