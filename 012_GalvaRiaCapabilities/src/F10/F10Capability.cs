/*
 * Defines the input and output shapes for comparing structured F10 data across several securities.
 * The request class declares its bounds through data-annotation attributes, and the records
 * serialize under the camel-case JSON names set on each property. The query record keeps only the
 * settings every security shares: sections, periods, fields, currency and unit. Each item pairs
 * one security with its list of cells and its missing items.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.F10;

public sealed class CompareStructuredF10CapabilityRequest
{
    /// <summary>
    /// These limits exist only as attributes, so they take effect only where a validator reads
    /// them; the default empty list passes Required but fails MinLength(2).
    /// </summary>
    [Description("需要比较的明确证券列表，2 到 20 家；每项必须同时提供 code 和 market")]
    [Required]
    [MinLength(2)]
    [MaxLength(20)]
    public IReadOnlyList<CapabilityResolvableSecurityTarget> Securities { get; set; } = [];

    [Description("所有证券共用的 F10 栏目，1 到 3 个；财务比较通常使用 finance-periods")]
    [Required]
    [MinLength(1)]
    [MaxLength(3)]
    public IReadOnlyList<string> Sections { get; set; } = [];

    /// <summary>
    /// Unlike Sections and Fields, this list has no Required or MinLength, so an empty list passes
    /// validation.
    /// </summary>
    [Description("需要比较的明确报告期；为空时只返回各证券共同存在的报告期")]
    [MaxLength(8)]
    public IReadOnlyList<string> ReportPeriods { get; set; } = [];

    [Description("需要比较的结构化字段 key，所有证券共用，1 到 30 个")]
    [Required]
    [MinLength(1)]
    [MaxLength(30)]
    public IReadOnlyList<string> Fields { get; set; } = [];

    /// <summary>
    /// Currency stays null when it is not given, and no attribute limits its format.
    /// </summary>
    [Description("可选的明确币种，如 CNY；来源未声明或不一致时字段会标记为不可比，不做换算")]
    public string? Currency { get; set; }

    [Description("可选的明确单位；来源单位缺失或不一致时字段会标记为不可比，不做换算")]
    public string? Unit { get; set; }
}

public sealed record F10ComparisonQuery(
    [property: JsonPropertyName("sections")] IReadOnlyList<string> Sections,
    [property: JsonPropertyName("reportPeriods")] IReadOnlyList<string> ReportPeriods,
    [property: JsonPropertyName("fields")] IReadOnlyList<string> Fields,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("unit")] string? Unit);

/// <summary>
/// Comparable and NonComparableReason are separate fields, so a cell can hold a value and still be
/// marked not comparable; Period is nullable.
/// </summary>
public sealed record F10ComparisonCell(
    [property: JsonPropertyName("section")] string Section,
    [property: JsonPropertyName("period")] string? Period,
    [property: JsonPropertyName("field")] string Field,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("value")] string? Value,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("unit")] string? Unit,
    [property: JsonPropertyName("comparable")] bool Comparable,
    [property: JsonPropertyName("nonComparableReason")] string? NonComparableReason);

/// <summary>
/// AsOf is a DateTimeOffset, so the timestamp keeps its UTC offset when serialized.
/// </summary>
public sealed record F10ComparisonItem(
    [property: JsonPropertyName("security")] CapabilityCollectionSecurity Security,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("cells")] IReadOnlyList<F10ComparisonCell> Cells,
    [property: JsonPropertyName("missingItems")] IReadOnlyList<string> MissingItems);
