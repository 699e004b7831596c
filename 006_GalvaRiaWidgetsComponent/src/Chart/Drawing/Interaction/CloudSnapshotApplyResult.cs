namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction;

/// <summary>
/// 表示云图快照应用后的差异结果。
/// </summary>
internal enum CloudSnapshotApplyResult
{
    /// <summary>
    /// 快照与当前状态完全一致。
    /// </summary>
    Unchanged = 0,

    /// <summary>
    /// 锁定状态发生变化，但可见画面未变化。
    /// </summary>
    PersistenceOnly = 1,

    /// <summary>
    /// 可见云图数据或样式发生变化。
    /// </summary>
    VisualChanged = 2
}
