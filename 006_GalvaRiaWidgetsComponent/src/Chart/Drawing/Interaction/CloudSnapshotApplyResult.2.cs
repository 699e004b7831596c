using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction;

/// <summary>
/// 图表画线历史快照应用结果枚举
/// </summary>
internal enum CloudSnapshotApplyResult
{
    /// <summary>
    /// 快照与当前状态未发生任何实际变化，无需额外处理
    /// </summary>
    Unchanged,

    /// <summary>
    /// 仅 ProtectionLevel 字段发生变化，需通知调用方落库
    /// </summary>
    PersistenceOnly,

    /// <summary>
    /// 视觉状态已变化，调用方应失效视图并重绘
    /// </summary>
    VisualChanged
}
