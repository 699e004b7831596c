/*
 * Mutable model of one indicator notice function, serialized with System.Text.Json under
 * snake_case keys.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Model.Indicator;

/// <summary>
/// 指标通知函数模型。
/// </summary>
public sealed class IndicatorNoticeModel
{
    [JsonPropertyName("line_number")]
    public int LineNumber { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The JSON key for Id is notice_id, not id.
    /// </summary>
    [JsonPropertyName("notice_id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("formula")]
    public string Formula { get; set; } = string.Empty;
}
