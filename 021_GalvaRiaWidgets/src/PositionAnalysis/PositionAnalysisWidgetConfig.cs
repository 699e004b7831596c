using System.Text.Json.Serialization;

namespace GalvaRia.Widgets.PositionAnalysis;

/// <summary>
/// 持仓分析组件配置模型。
/// </summary>
internal sealed class PositionAnalysisWidgetConfig
{
    /// <summary>
    /// 偏好作用域标识。
    /// </summary>
    [JsonPropertyName("preferenceScopeId")]
    public string PreferenceScopeId { get; set; } = string.Empty;

    /// <summary>
    /// 复制偏好时的来源作用域标识；为空时不写入。
    /// </summary>
    [JsonPropertyName("preferenceCopySourceScopeId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? PreferenceCopySourceScopeId { get; set; }
}
