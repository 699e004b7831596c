namespace GalvaRia.Interface.Chart;

/// <summary>
/// 指定副图绑定插件接口
/// 用于将该图表插件绑定到指定的的副图区域，自动获取相应的数据进行绘制（如指定副图指标）
/// </summary>
public interface IPanelBoundPlugin
{
    /// <summary>
    /// 绑定目标副图集合的起始索引（索引从0开始）
    /// 在多图模式下，将插件绘制裁剪到该索引（从1开始对应 1，2，3 等副图）
    /// </summary>
    int TargetSubIndex { get; }
}
