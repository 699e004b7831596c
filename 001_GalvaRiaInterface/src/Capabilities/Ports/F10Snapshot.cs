namespace GalvaRia.Interface.Capabilities.Ports;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// 已通过值校验、保留关联和来源顺序的 F10 字段。
/// </summary>
public sealed record F10FieldSnapshot(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("unit")] string? Unit = null);

/// <summary>
/// 面向上层标签的 F10 记录。Infrastructure 不选择详情、备注或资料页模式。
/// </summary>
public sealed record F10RecordSnapshot(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("period")] string? Period,
    [property: JsonPropertyName("effectiveDate")] string? EffectiveDate,
    [property: JsonPropertyName("fields")] IReadOnlyList<F10FieldSnapshot> Fields);
