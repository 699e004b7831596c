using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 走势图数据提供者的强类型特征接口
/// </summary>
public interface ITrendDataProvider : IChartDataProvider
{
    /// <summary>
    /// 业务解析后的内存形态列表数据串
    /// 来源为实时分时、日五或多日叠加的合成列表
    /// </summary>
    IReadOnlyList<TrendItem> TrendItems { get; }

    /// <summary>
    /// 获取给定逻辑序列下标处的解析实例
    /// </summary>
    TrendItem? GetTrendItemAtIndex(int index);

    /// <summary>
    /// 处于意向位置的瞳孔日/分游标条目
    /// </summary>
    TrendItem? HoveredTrendItem { get; }

    /// <summary>
    /// 对应意向位置时间字段与时间戳对象
    /// </summary>
    DateTime? HoveredTime { get; }

    /// <summary>
    /// 对账书昨结基准
    /// </summary>
    double PreClose { get; }

    /// <summary>
    /// 跨盘昨收叠加时返回，按每一天切分处于各条日上的单列序列
    /// </summary>
    IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>> MultipleTrendDays { get; }

    /// <summary>
    /// 跨天叠加看图时的每一天老读取位置
    /// </summary>
    IReadOnlyDictionary<DateTime, double> MultipleTrendPreCloses { get; }

    /// <summary>
    /// 将所有的分组的单列塌平合并并打磨为符合绘图引擎的平面横坐标
    /// </summary>
    IReadOnlyList<TrendItem> GetCombinedMultiDayItems();
}
