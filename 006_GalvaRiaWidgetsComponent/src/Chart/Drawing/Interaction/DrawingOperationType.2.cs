namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction;

/// <summary>
/// 画线操作类型枚举
/// </summary>
internal enum DrawingOperationType
{
    /// <summary>
    /// 添加
    /// </summary>
    Add,

    /// <summary>
    /// 删除
    /// </summary>
    Remove,

    /// <summary>
    /// 编辑
    /// </summary>
    Modify
}
