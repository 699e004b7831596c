using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// K线多图表数据提供者的基础接口。向需要数据的图表插件注入标的、周期和视口游标端的可见数据读取能力，彻底切割对容器行情源的耦合
/// </summary>
public interface IChartDataProvider
{
    /// <summary>
    /// 正在显示的行情标的
    /// </summary>
    Security CurrentSecurity { get; }

    /// <summary>
    /// 更新维度周期
    /// </summary>
    Period CurrentPeriod { get; }

    /// <summary>
    /// 当前可见周期条目总数 (等价容器的 VisibleCount)
    /// </summary>
    int ItemCount { get; }

    /// <summary>
    /// 当前鼠标正贴合对准的逻辑下标
    /// </summary>
    int? HoveredIndex { get; }
}
