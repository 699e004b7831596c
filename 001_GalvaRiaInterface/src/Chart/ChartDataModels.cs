/*
 * Immutable value carriers passed between chart components: grid-line prices, per-candle basis
 * snapshots and their spot data sources, price summaries and tick float-window rows, none of which
 * holds any logic.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Interface.Chart;

public readonly struct GridLineInfo
{
    public double Price { get; init; }
    public IBrush? LabelBrush { get; init; }
    /// <summary>
    /// When labelBrush is omitted, LabelBrush stays null; object-initializer construction is also
    /// possible, leaving both values at 0 and null.
    /// </summary>
    public GridLineInfo(double price, IBrush? labelBrush = null) { Price = price; LabelBrush = labelBrush; }
}

/// <summary>
/// 基差逐根 K 线快照。
/// </summary>
public readonly record struct CandleBasisPoint(
    int CandleIndex,
    double BasisValue,
    double BasisRate,
    DateTime Time,
    double ClosePrice = 0,
    double FuturesConvertPrice = 0);

/// <summary>基差商品数据源项。</summary>
public sealed class CandleCommoditySpotItem
{
    /// <summary>
    /// Every string defaults to empty rather than null, so readers can format them directly unless
    /// a caller assigns null.
    /// </summary>
    public string SpotIndexId { get; init; } = string.Empty;
    public string DataSource { get; init; } = string.Empty;
    public string Measure { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
}

/// <summary>价格汇总：最新价 + 均价。</summary>
public readonly record struct ChartPriceSummary(double LatestPrice, double AveragePrice);

/// <summary>
/// 用于浮窗 View 渲染的只读数据结构体。
/// </summary>
public readonly record struct TickFloatWindowData(
    DateTime Time,
    double Price,
    double Change,
    double Volume,
    double PositionIncrease,
    string OpenCloseText,
    string DirectionBrushKey,
    string VolumeBrushKey,
    string OpenCloseBrushKey
);
