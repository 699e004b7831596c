namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>表示 F10 / 基金固定快照中的单个章节。</summary>
/// <param name="Id">章节标识。</param>
/// <param name="Name">章节名称。</param>
/// <param name="Url">章节页面地址。</param>
/// <param name="Fields">字段级快照列表。</param>
/// <param name="Records">行级记录；可为空。</param>
public sealed record F10SectionSnapshot(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")]
    string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")]
    string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("url")]
    string Url,
    [property: System.Text.Json.Serialization.JsonPropertyName("fields")]
    IReadOnlyList<F10FieldSnapshot> Fields,
    [property: System.Text.Json.Serialization.JsonPropertyName("records")]
    IReadOnlyList<F10RecordSnapshot>? Records = null);

/// <summary>表示一次 F10 / 基金固定快照查询的汇总结果。</summary>
/// <param name="AssetClass">资产类型代码。</param>
/// <param name="RequestedSection">请求章节。</param>
/// <param name="TargetName">目标标的名称。</param>
/// <param name="AvailableSections">当前资产类型可用的章节。</param>
/// <param name="SectionCount">返回章节数。</param>
/// <param name="FieldCount">字段总数。</param>
/// <param name="PageUrl">资产页面地址。</param>
/// <param name="RequestedSections">本次请求的章节集合。</param>
public sealed record F10Summary(
    [property: System.Text.Json.Serialization.JsonPropertyName("assetClass")]
    string AssetClass,
    [property: System.Text.Json.Serialization.JsonPropertyName("requestedSection")]
    string RequestedSection,
    [property: System.Text.Json.Serialization.JsonPropertyName("targetName")]
    string TargetName,
    [property: System.Text.Json.Serialization.JsonPropertyName("availableSections")]
    IReadOnlyList<string> AvailableSections,
    [property: System.Text.Json.Serialization.JsonPropertyName("sectionCount")]
    int SectionCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("fieldCount")]
    int FieldCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("pageUrl")]
    string PageUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("requestedSections")]
    IReadOnlyList<string>? RequestedSections = null);

/// <summary>表示一份完整的期货基础见闻固定快照。</summary>
public sealed record FuturesFundamentalDataset(
    [property: System.Text.Json.Serialization.JsonPropertyName("datasetId")]
    string DatasetId,
    [property: System.Text.Json.Serialization.JsonPropertyName("category")]
    string Category,
    [property: System.Text.Json.Serialization.JsonPropertyName("title")]
    string Title,
    [property: System.Text.Json.Serialization.JsonPropertyName("frequency")]
    string Frequency,
    [property: System.Text.Json.Serialization.JsonPropertyName("updatedAt")]
    string UpdatedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("pointCount")]
    int PointCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("metrics")]
    IReadOnlyList<FuturesFundamentalMetric> Metrics,
    [property: System.Text.Json.Serialization.JsonPropertyName("sourceUrl")]
    string SourceUrl);

/// <summary>表示期货基础见闻中的单个指标定义。</summary>
public sealed record FuturesFundamentalMetric(
    [property: System.Text.Json.Serialization.JsonPropertyName("key")]
    string Key,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")]
    string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("unit")]
    string Unit,
    [property: System.Text.Json.Serialization.JsonPropertyName("precision")]
    int? Precision);
