using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 时间序列数据项接口
/// <para>
/// 所有支持时间维度的数据模型均应实现此接口。
/// 用于区分数值计算层级的通用数据结构（如 IndicatorSignal.Values）。
/// </para>
/// </summary>
public interface ITimeSeriesItem
{
    /// <summary>
    /// 数据时间点
    /// </summary>
    DateTime Time { get; }
}
