/*
 * Defines the JSON-shaped result records and the request classes for the option chain, option
 * payoff and related news capabilities. Both result records share one envelope: security context,
 * timestamp, status, source, summary, collection info, detail items, missing fields and warnings.
 * The request classes carry Description attributes and property defaults.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities;

/// <summary>
/// Each JsonPropertyName pins the camelCase wire name, whatever naming policy the serializer uses.
/// Query carries the effective query of the chain request.
/// </summary>
public sealed record OptionChainCapabilityResult(
    [property: JsonPropertyName("security")] QuoteSecurityContext Security,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("query")] OptionChainEffectiveQuery Query,
    [property: JsonPropertyName("summary")] OptionChainCapabilitySummary Summary,
    [property: JsonPropertyName("collection")] CapabilityCollectionInfo Collection,
    [property: JsonPropertyName("details")] IReadOnlyList<OptionChainCapabilityItem> Details,
    [property: JsonPropertyName("missingFields")] IReadOnlyList<string> MissingFields,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);

/// <summary>
/// The property initializers set the defaults, so an omitted JSON field keeps IsBuy true and
/// PointCount 41. A contract is named either by Keyword or by Code together with Market.
/// </summary>
public sealed class CalculateOptionPayoffCapabilityRequest
{
    [Description("外部 AI 调用必须提供期权合约关键词；内部调用为空时可使用当前工作区合约")]
    public string? Keyword { get; set; }

    [Description("期权合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，可选")]
    public string? Market { get; set; }

    [Description("标的结算价格，可选；不填时使用实时标的价")]
    public double? UnderlyingPrice { get; set; }

    [Description("是否按买入方向计算，默认 true")]
    public bool IsBuy { get; set; } = true;

    [Description("收益图采样点数，默认 41")]
    public int PointCount { get; set; } = 41;
}

/// <summary>
/// Page and PageSize start at 1 and 8 from their initializers. DefaultValue only describes those
/// defaults. Range is checked only when a DataAnnotations validator runs; for example, PageSize 150
/// fails Range(1, 100).
/// </summary>
public sealed class GetRelatedNewsCapabilityRequest
{
    [Description("外部 AI 调用必须提供品种或合约关键词；内部调用为空时可使用当前工作区合约")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，可选")]
    public string? Market { get; set; }

    [Description("页码，从 1 开始")]
    [DefaultValue(1)]
    [System.ComponentModel.DataAnnotations.Range(1, int.MaxValue)]
    public int Page { get; set; } = 1;

    [Description("单页条数，默认 8，最大 100")]
    [DefaultValue(8)]
    [System.ComponentModel.DataAnnotations.Range(1, 100)]
    public int PageSize { get; set; } = 8;
}

/// <summary>
/// This has the same envelope as the option chain result but has no query member.
/// </summary>
public sealed record RelatedNewsCapabilityResult(
    [property: JsonPropertyName("security")] QuoteSecurityContext Security,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("summary")] RelatedNewsSummary Summary,
    [property: JsonPropertyName("collection")] CapabilityCollectionInfo Collection,
    [property: JsonPropertyName("details")] IReadOnlyList<RelatedNewsItemSnapshot> Details,
    [property: JsonPropertyName("missingFields")] IReadOnlyList<string> MissingFields,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);
