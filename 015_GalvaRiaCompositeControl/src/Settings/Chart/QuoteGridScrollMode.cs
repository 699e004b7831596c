namespace GalvaRia.CompositeControl.Settings.Chart;

/// <summary>
/// 行情表格滚动模式。
/// </summary>
public enum QuoteGridScrollMode
{
    /// <summary>
    /// 固定显示 3 行。
    /// </summary>
    ThreeRows,

    /// <summary>
    /// 整页滚动。
    /// </summary>
    OnePage
}
