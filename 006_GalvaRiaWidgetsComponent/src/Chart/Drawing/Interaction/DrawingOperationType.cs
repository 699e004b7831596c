namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction;

/// <summary>
/// 向绘图工具请求的操作类型枚举
/// </summary>
internal enum DrawingOperationType
{
    /// <summary>
    /// 添加新的线条
    /// </summary>
    Add,

    /// <summary>
    /// 删除现有线条
    /// </summary>
    Remove,

    /// <summary>
    /// 修改现有线条属性
    /// </summary>
    Modify
}
