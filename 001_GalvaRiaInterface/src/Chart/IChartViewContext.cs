using System;
using System.Collections.Generic;
using Avalonia;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 坐标映射接口。插件通过此接口获取 K 线 ↔ 坐标的双向转换能力。
/// </summary>
public interface IChartViewContext
{
    // 视口状态

    /// <summary>可见区间起始索引。</summary>
    int VisibleStartIndex { get; }

    /// <summary>可见区间结束索引。</summary>
    int VisibleEndIndex { get; }

    /// <summary>可见 K 线数量。</summary>
    int VisibleCount { get; }

    /// <summary>K线实体宽度（不含间距）。</summary>
    double CandleWidth { get; }

    /// <summary>K线间距（不含实体）。</summary>
    double CandleSpacing { get; }

    /// <summary>单根 K 线占用槽位宽度。</summary>
    double CandleUnitWidth { get; }

    /// <summary>总 K 线数量。</summary>
    int TotalCandleCount { get; }

    // 坐标转换

    /// <summary>
    /// 价格 → 画布 Y 坐标。
    /// </summary>
    /// <param name="price">价格值。</param>
    /// <returns>画布 Y 坐标。</returns>
    double PriceToY(double price);

    /// <summary>
    /// 画布 Y → 价格。
    /// </summary>
    /// <param name="y">画布 Y 坐标。</param>
    /// <returns>价格值。</returns>
    double YToPrice(double y);

    /// <summary>
    /// K 线索引 → 画布 X 坐标。
    /// </summary>
    /// <param name="candleIndex">K 线在数据集中的索引。</param>
    /// <returns>画布 X 坐标。</returns>
    double IndexToX(int candleIndex);

    /// <summary>
    /// 画布 X → K 线索引。
    /// </summary>
    /// <param name="x">画布 X 坐标。</param>
    /// <returns>对应的 K 线索引。</returns>
    int XToIndex(double x);

    // 时间轴映射

    /// <summary>
    /// 时间 → 画布 X 坐标。
    /// </summary>
    /// <param name="time">目标时间。</param>
    /// <returns>画布 X 坐标。</returns>
    double TimeToX(DateTime time);

    /// <summary>
    /// The default claims every time is displayable. A host whose time axis has gaps should
    /// override this so TimeToX is not used for times it cannot show.
    /// </summary>
    bool ContainsDisplayTime(DateTime time) => true;

    /// <summary>
    /// 画布 X → 时间。
    /// </summary>
    /// <param name="x">画布 X 坐标。</param>
    /// <returns>对应的时间戳。</returns>
    DateTime XToTime(double x);

    // 视口几何

    /// <summary>
    /// 主图绘图区 Rect。
    /// </summary>
    Rect MainPlotArea { get; }

    /// <summary>
    /// 副图绘图区列表。
    /// </summary>
    IReadOnlyList<Rect> SubPlotAreas { get; }

    /// <summary>
    /// 主图右轴刻度区 Rect。
    /// </summary>
    Rect RightAxisArea { get; }

    /// <summary>
    /// 各副图右轴刻度区列表。
    /// </summary>
    IReadOnlyList<Rect> SubRightAxisAreas { get; }

    /// <summary>
    /// 底部时间轴刻度区 Rect。
    /// </summary>
    Rect BottomAxisArea { get; }

    /// <summary>
    /// 当前图表总高度。
    /// </summary>
    double TotalChartHeight { get; }

    // 交互状态

    /// <summary>十字光标可见性。</summary>
    bool IsCrosshairVisible { get; }

    /// <summary>十字光标坐标。</summary>
    Point? CrosshairPosition { get; }

    /// <summary>当前十字光标对齐规则。</summary>
    YAxisCoordinateType CoordinateType { get; }
}
