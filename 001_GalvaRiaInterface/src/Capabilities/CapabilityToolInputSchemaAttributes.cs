/*
 * Declares the input shapes and schema annotations used to describe capability tool arguments.
 * CollectionItemRangeAttribute checks its bounds in the constructor. Security targets, resolvable
 * targets and the collection selector carry Required, Description and MaxLength annotations, and
 * the selector's Kind defaults to "watchlist". CapabilityCollectionScopeIdentity fixes the JSON
 * names for a frozen collection scope.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class CollectionItemRangeAttribute(double minimum, double maximum) : Attribute
{
    /// <summary>
    /// Throws on construction for NaN or infinity; Maximum also throws when below Minimum, so (5,
    /// 1) fails while (1, 1) is allowed.
    /// </summary>
    public double Minimum { get; } = double.IsFinite(minimum) ? minimum : throw new ArgumentOutOfRangeException(nameof(minimum));

    public double Maximum { get; } = double.IsFinite(maximum) && maximum >= minimum
        ? maximum
        : throw new ArgumentOutOfRangeException(nameof(maximum));
}

public sealed class CapabilityCollectionSecurityTarget
{
    [Required]
    [Description("证券或合约代码，必须与 market 一起提供")]
    public string Code { get; set; } = string.Empty;

    [Required]
    [Description("GalvaRia 市场代码，必须与 code 一起提供")]
    public string Market { get; set; } = string.Empty;
}

public sealed class CapabilityResolvableSecurityTarget
{
    [Description("自然语言品种名、公司名或代码关键词；与 code+market 二选一")]
    public string? Keyword { get; set; }

    [Description("明确证券或合约代码；需与 market 一起提供")]
    public string? Code { get; set; }

    [Description("GalvaRia 内部市场代码；只使用证券解析回执返回的 market，不根据交易所名称推断 SH/SZ。尚无已解析代码和市场时仅填写 keyword，由本工具解析标的")]
    public string? Market { get; set; }
}

public sealed class CapabilityCollectionSelector
{
    [Required]
    [Description("集合类型：watchlist=调用开始时冻结当前自选；explicit=使用 securities 中的明确标的")]
    public string Kind { get; set; } = "watchlist";

    /// <summary>
    /// Limits the explicit list to 100 entries; the default is an empty list rather than null.
    /// </summary>
    [MaxLength(100)]
    [Description("明确标的列表；仅 kind=explicit 时使用，最多 100 项")]
    public IReadOnlyList<CapabilityCollectionSecurityTarget> Securities { get; set; } = [];
}

/// <summary>
/// JsonPropertyName pins these camelCase names whatever naming policy the serializer uses.
/// </summary>
public sealed record CapabilityCollectionScopeIdentity(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("selectorKind")] string SelectorKind,
    [property: JsonPropertyName("requestedCount")] int RequestedCount,
    [property: JsonPropertyName("frozenCount")] int FrozenCount);
