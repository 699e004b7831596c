using System.Text.Json.Serialization;

namespace GalvaRia.Widgets.PositionAnalysis;

/// <summary>
/// 持仓分析组件的关注偏好模型。
/// </summary>
internal sealed class PositionAnalysisPreference
{
    /// <summary>
    /// 上次选中的标签标识。
    /// </summary>
    [JsonPropertyName("selectedTab")]
    public string SelectedTab { get; set; } = "track";
}
