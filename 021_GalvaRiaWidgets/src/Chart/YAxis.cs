/*
 * Maps prices or volumes to vertical pixel positions on a chart pane and picks the prices where
 * grid lines are drawn. A range setter runs first: AutoScale, AutoScaleVolume, SetRange,
 * SetTrendRange, SetZeroBasedRange or SetOrdinaryCandleDisplayRange. It stores MinPrice, MaxPrice
 * and PlotHeight, and either builds or clears a segmented linear layout. PriceToY, YToPrice and
 * the grid methods then read that shared state. CoordinateType chooses both the mapping and the
 * grid generator, and some setters rewrite it to Ordinary when a log scale cannot hold the data.
 * The GridLineInfo builders pair each grid price with a rise, fall or flat brush by comparing it
 * to a reference price.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Platform;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Holds the current range and scale mode. Conversions are only meaningful after one of the range
/// setters has run, because the defaults leave MinPrice and MaxPrice at 0 and PlotHeight at 0.
/// </summary>
public class YAxis : IYAxisConverter
{
    /// <summary>
    /// Step size chosen by the most recent CalcAxisLayout call.
    /// </summary>
    private double _interval;
    /// <summary>
    /// Lower and upper bounds after widening, written by CalcAxisLayout and copied into MinPrice
    /// and MaxPrice. The other setters overwrite these two fields with their own bounds.
    /// </summary>
    private double _calcMinPrice;
    private double _calcMaxPrice;

    /// <summary>
    /// 坐标轴位置
    /// </summary>
    public AxisPosition Position { get; set; } = AxisPosition.Left;

    /// <summary>
    /// 坐标轴底部标签价格
    /// </summary>
    public double MinPrice { get; private set; }

    /// <summary>
    /// 坐标轴顶部标签价格
    /// </summary>
    public double MaxPrice { get; private set; }

    /// <summary>
    /// 绘图区域总高度
    /// </summary>
    public double PlotHeight { get; private set; } = 0;

    /// <summary>
    /// 是否反转坐标轴（向下增长）
    /// </summary>
    public bool IsInverted { get; set; } = false;

    /// <summary>
    /// 坐标轴类型
    /// </summary>
    public YAxisCoordinateType CoordinateType { get; set; } = YAxisCoordinateType.Ordinary;

    /// <summary>
    /// 基准价格（昨收价/锚定价）
    /// </summary>
    public double BasePrice { get; set; } = double.NaN;

    /// <summary>
    /// 涨停价
    /// </summary>
    public double UpperLimit { get; set; } = double.NaN;

    /// <summary>
    /// 跌停价
    /// </summary>
    public double LowerLimit { get; set; } = double.NaN;

    /// <summary>
    /// 百分比模式下的基准价格（通常是可见范围内的最低价）
    /// 用于将百分比坐标映射为实际价格
    /// </summary>
    public double PercentBasePrice { get; set; } = double.NaN;

    /// <summary>
    /// 价格小数位数
    /// </summary>
    public int PriceDecimal { get; set; } = 2;

    /// <summary>
    /// Segment heights in price units, from the lowest segment (the first entry) to the gap above
    /// the highest step multiple (the last entry). CalcAxisLayout builds it, and every other setter
    /// empties it.
    /// </summary>
    private List<double> _userLayout = new List<double>();
    /// <summary>
    /// A leading 0 followed by each segment of _userLayout divided by their total. GetGridPrices
    /// uses this stepped layout only when it holds more than two entries; otherwise it falls back
    /// to nice-interval ticks.
    /// </summary>
    private List<double> _normalizedRatios = new List<double>();
    
    /// <summary>
    /// 根据可见K线数据自动计算价格范围
    /// </summary>
    /// <param name="visibleCandles">可见K线列表</param>
    /// <param name="plotHeight">绘图区域高度</param>
    /// <param name="padding">上下边距比例（默认5%）</param>
    public void AutoScale(IReadOnlyList<CandleItem> visibleCandles, double plotHeight, double padding = 0.05)
    {
        // Scans the whole list with no base price, so the log-trend branch of the main overload
        // never runs from here.
        AutoScale(visibleCandles, 0, visibleCandles.Count, plotHeight, padding, double.NaN);
    }

    /// <summary>
    /// 根据连续可见K线区间自动计算价格范围，避免为Y轴重新生成切片集合。
    /// </summary>
    /// <param name="candles">完整K线列表</param>
    /// <param name="startIndex">起始索引</param>
    /// <param name="count">数量</param>
    /// <param name="plotHeight">绘图区域高度</param>
    /// <param name="padding">上下边距比例（默认5%）</param>
    /// <param name="basePrice">主图基准价；为 NaN 时沿用 SetRange 的传统边距</param>
    public void AutoScale(IReadOnlyList<CandleItem> candles, int startIndex, int count, double plotHeight, double padding = 0.05, double basePrice = double.NaN)
    {
        // Clamps the requested window into the list. A negative start becomes 0, and a count past
        // the end is cut at candles.Count.
        int begin = Math.Max(0, startIndex);
        int end = Math.Min(candles.Count, begin + count);
        // With no candle in view, the axis falls back to a fixed 1..2 range with no padding. In
        // Percent mode the base is cleared first, so SetRange cannot take the percent path.
        if (begin >= end)
        {
            if (CoordinateType == YAxisCoordinateType.Percent)
                PercentBasePrice = double.NaN;
            SetRange(1, 2, plotHeight, 0);
            return;
        }

        // Sentinels chosen so that the first candle always replaces both values.
        double minLow = double.MaxValue;
        double maxHigh = double.MinValue;

        for (int i = begin; i < end; i++)
        {
            var candle = candles[i];
            if (candle.Low < minLow) minLow = candle.Low;
            if (candle.High > maxHigh) maxHigh = candle.High;
        }

        // Percent mode anchors the percent base at the lowest visible low. SetRange then reaches
        // SetPercentRange, unless that low is zero or not finite.
        if (CoordinateType == YAxisCoordinateType.Percent)
        {
            PercentBasePrice = minLow;
            SetRange(minLow, maxHigh, plotHeight, padding);
            return;
        }

        // Only a log axis with a known base price and strictly positive extremes uses the trend
        // layout. Any other case gets the padded linear layout.
        if (!double.IsNaN(basePrice) && CoordinateType == YAxisCoordinateType.Logarithmic && minLow > 0 && maxHigh > 0)
        {
            SetTrendRange(minLow, maxHigh, plotHeight, CoordinateType, basePrice);
            return;
        }

        SetRange(minLow, maxHigh, plotHeight, padding);
    }

    /// <summary>
    /// Same as the overload without outputs, and also gives the lowest low and highest high of the
    /// visible candles; with no visible candle they are the axis range that was set.
    /// </summary>
    public void AutoScale(IReadOnlyList<CandleItem> candles, int startIndex, int count, double plotHeight, double padding, double basePrice, out double visibleLow, out double visibleHigh)
    {
        // Sets the axis first, so that the empty-window branch below can report the range that was
        // just applied.
        AutoScale(candles, startIndex, count, plotHeight, padding, basePrice);
        int begin = Math.Max(0, startIndex);
        int end = Math.Min(candles.Count, begin + count);
        if (begin >= end)
        {
            visibleLow = MinPrice;
            visibleHigh = MaxPrice;
            return;
        }

        // Repeats the low/high scan from the main overload, because that overload does not return
        // its extremes.
        visibleLow = double.MaxValue;
        visibleHigh = double.MinValue;
        for (int i = begin; i < end; i++)
        {
            var candle = candles[i];
            if (candle.Low < visibleLow) visibleLow = candle.Low;
            if (candle.High > visibleHigh) visibleHigh = candle.High;
        }
    }

    /// <summary>
    /// 根据可见K线数据自动计算成交量Y轴范围 (0 ~ 最大成交量)
    /// </summary>
    public void AutoScaleVolume(IReadOnlyList<CandleItem> visibleCandles, double plotHeight, double padding = 0.05)
    {
        AutoScaleVolume(visibleCandles, 0, visibleCandles.Count, plotHeight, padding);
    }

    /// <summary>
    /// 根据连续可见K线区间自动计算成交量Y轴范围 (0 ~ 最大成交量)
    /// </summary>
    public void AutoScaleVolume(IReadOnlyList<CandleItem> candles, int startIndex, int count, double plotHeight, double padding = 0.05)
    {
        int begin = Math.Max(0, startIndex);
        int end = Math.Min(candles.Count, begin + count);
        if (begin >= end)
        {
            // An empty window gives a 0..1 axis with no headroom.
            SetZeroBasedRange(1, plotHeight, 0);
            return;
        }

        // Starts at 0, so negative volumes never lower the maximum. A window of zero volumes
        // reaches SetZeroBasedRange with 0, which raises the maximum to 1.
        double maxVolume = 0;
        for (int i = begin; i < end; i++)
        {
            var candle = candles[i];
            if (candle.Volume > maxVolume) maxVolume = candle.Volume;
        }

        SetZeroBasedRange(maxVolume, plotHeight, padding);
    }

    /// <summary>
    /// 设置价格范围
    /// </summary>
    /// <param name="min">最低价</param>
    /// <param name="max">最高价</param>
    /// <param name="plotHeight">绘图区域高度</param>
    /// <param name="padding">上下边距比例（默认5%）</param>
    public void SetRange(double min, double max, double plotHeight, double padding = 0.05)
    {
        // The percent path requires a finite, non-zero PercentBasePrice. Otherwise Percent mode
        // falls through to the ordinary padded layout below.
        if (CoordinateType == YAxisCoordinateType.Percent && !double.IsNaN(PercentBasePrice) && IsFiniteNonZeroPrice(PercentBasePrice))
        {            
            SetPercentRange(max, plotHeight, padding);
            return;
        }
        
        // A non-positive bound cannot be placed on a log scale, so CoordinateType itself is
        // switched to Ordinary. The switch persists after this call.
        if (CoordinateType == YAxisCoordinateType.Logarithmic)
        {
            if (min <= 0 || max <= 0)
                CoordinateType = YAxisCoordinateType.Ordinary;
        }

        PlotHeight = plotHeight;

        // A flat range is widened before padding is applied. For min = max = 10, usableRange
        // becomes 0.1 and padding 0.05 gives 9.995..10.005. For min = max = 0 the range falls back
        // to 1.
        double usableRange = max - min;
        if (usableRange < 1e-10) usableRange = Math.Abs(max) * 0.01;
        if (usableRange < 1e-10) usableRange = 1;

        double newMin = min - usableRange * padding;
        double newMax = max + usableRange * padding;

        // CalcAxisLayout widens the bounds again by one fifth of its chosen step and rebuilds the
        // segment layout that GetGridPrices reads.
        CalcAxisLayout(newMin, newMax);

        MinPrice = _calcMinPrice;
        MaxPrice = _calcMaxPrice;
    }


    /// <summary>
    /// 百分比模式范围设置
    /// </summary>
    /// <param name="max">最高价</param>
    /// <param name="plotHeight">绘图区域高度</param>
    /// <param name="padding">上下边距比例（默认5%）</param>
    private void SetPercentRange(double max, double plotHeight, double padding)
    {
        // The bottom of the axis is pinned to the percent base, and only the top gets headroom. A
        // max below the base is lifted to the base, so the range cannot invert.
        PlotHeight = plotHeight;
        
        // 使用基础价格作为百分比基准
        var basePercentPrice = PercentBasePrice;
        
        // 计算可见范围的最大值
        double maxPercent = Math.Max(max, basePercentPrice);
        // The same flat-range fallbacks as SetRange. For example, base 10 and max 12 give a range
        // of 2, and padding 0.05 sets MaxPrice to 12.1.
        double usableRange = maxPercent - basePercentPrice;
        if (usableRange < 1e-10) usableRange = Math.Abs(maxPercent) * 0.01;
        if (usableRange < 1e-10) usableRange = 1;
        
        // 边界从基础价格开始
        MinPrice = basePercentPrice;
        MaxPrice = maxPercent + usableRange * padding;
        
        _calcMinPrice = MinPrice;
        _calcMaxPrice = MaxPrice;
        
        // Clearing the layout makes any later Ordinary grid request use the nice-interval branch
        // instead of stale segments.
        _userLayout.Clear();
        _normalizedRatios.Clear();
    }

    /// <summary>
    /// 设置涨跌对称价格范围（仅分时图使用，限制模式）
    /// 涨跌停价到顶部和底部各有一个阈值的距离
    /// </summary>
    /// <param name="min">当前最低价</param>
    /// <param name="max">当前最高价</param>
    /// <param name="plotHeight">绘图区域高度</param>
    /// <param name="coordinateType">坐标轴类型</param>
    /// <param name="basePrice">基准价格（昨收价）</param>
    /// <param name="upperLimit">涨停价</param>
    /// <param name="lowerLimit">跌停价</param>
    public void SetTrendRange(double min, double max, double plotHeight, YAxisCoordinateType coordinateType, double basePrice, double upperLimit = double.NaN, double lowerLimit = double.NaN)
    {
        // Stores the mode, base and limits before the switch runs. Some branches later overwrite
        // CoordinateType with Ordinary.
        PlotHeight = plotHeight;
        CoordinateType = coordinateType;
        BasePrice = basePrice;
        UpperLimit = upperLimit;
        LowerLimit = lowerLimit;

        switch (coordinateType)
        {
            case YAxisCoordinateType.LimitUpDown:
                // 限制模式：沪深涨停/跌停对称 Y 轴
                // 有涨跌幅时固定涨停/跌停到昨收的距离等于昨收到边界的距离；
                // 无涨跌幅时回退到普通模式。
                if (IsValidLimitRange(upperLimit, lowerLimit) && IsFinitePrice(basePrice)) {
                    // The half-range is the larger distance from the base to either limit, so the
                    // limits sit on or inside the axis edges. Base 10 with limits 11 and 9 gives
                    // radius 1 and an axis of 9..11. If both distances are zero, the distance to
                    // the visible extremes is used instead.
                    double limitRadius = Math.Max(
                        Math.Abs(upperLimit - basePrice),
                        Math.Abs(basePrice - lowerLimit));
                    if (limitRadius < 1e-10)
                        limitRadius = Math.Max(Math.Abs(max - basePrice), Math.Abs(min - basePrice));
                    if (limitRadius < 1e-10) limitRadius = Math.Abs(basePrice) * 0.01;
                    if (limitRadius < 1e-10) limitRadius = 1;
                    MinPrice = basePrice - limitRadius;
                    MaxPrice = basePrice + limitRadius;
                    _userLayout.Clear();
                    _normalizedRatios.Clear();
                    break;
                }

                // Invalid limits or a non-finite base drop to the symmetric ordinary layout. The
                // stored mode is changed as well.
                CoordinateType = YAxisCoordinateType.Ordinary;
                goto default;

            case YAxisCoordinateType.Full:
                // 全模式：沪深全模式 Y 轴（可见区间涨跌幅对称）
                // 传入的min/max已经是计算好的可见范围中点±半跨度
                MinPrice = min;
                MaxPrice = max;
                _userLayout.Clear();
                _normalizedRatios.Clear();
                break;

            default:
                // 非模式：沪深普通模式 Y 轴
                // 计算围绕昨收价的对称范围
                double symmetricRange = Math.Max(Math.Abs(max - basePrice), Math.Abs(min - basePrice));
                if (symmetricRange < 1e-10) symmetricRange = Math.Abs(basePrice) * 0.01;
                if (symmetricRange < 1e-10) symmetricRange = 1;
                
                double defaultMin = basePrice - symmetricRange;
                double defaultMax = basePrice + symmetricRange;
                
                CalcAxisLayout(defaultMin, defaultMax);

                MinPrice = _calcMinPrice;
                MaxPrice = _calcMaxPrice;
                break;

            case YAxisCoordinateType.Percent:
                // Sets the percent base here, so that the SetRange call below takes the
                // SetPercentRange path whenever that base is finite and non-zero.
                PercentBasePrice = basePrice;
                // When the base equals the visible low, the axis starts at the base with top
                // padding only. Otherwise it is symmetric around the base. For example, base 10
                // with min 9 and max 10.5 gives 1 × 1.1 and an axis of 8.9..11.1.
                if (Math.Abs(basePrice - min) < 1e-10)
                {
                    SetRange(min, max, plotHeight, 0.05);
                }
                else
                {
                    double pRange = Math.Max(Math.Abs(max - basePrice), Math.Abs(min - basePrice));
                    if (pRange < 1e-10) pRange = Math.Abs(basePrice) * 0.01;
                    if (pRange < 1e-10) pRange = 1;
                    // 百分比模式预留 10% 视觉边距
                    pRange *= 1.1;
                    MinPrice = basePrice - pRange;
                    MaxPrice = basePrice + pRange;
                }
                _userLayout.Clear();
                _normalizedRatios.Clear();
                break;

            case YAxisCoordinateType.Logarithmic:
                // Any non-positive input switches to the ordinary symmetric layout and stores
                // Ordinary as the mode.
                if (min <= 0 || max <= 0 || basePrice <= 0)
                {
                    CoordinateType = YAxisCoordinateType.Ordinary;
                    goto default;
                }
                // Pads 5% of the log span on each side. For min 10 and max 100 the span is 1,
                // giving about 8.91..112.2.
                double logMin = Math.Log10(min);
                double logMax = Math.Log10(max);
                double logRange = logMax - logMin;
                if (logRange < 1e-10) logRange = 0.01;

                MinPrice = Math.Pow(10, logMin - logRange * 0.05);
                MaxPrice = Math.Pow(10, logMax + logRange * 0.05);
                BasePrice = basePrice;
                _userLayout.Clear();
                _normalizedRatios.Clear();
                break;
        }
    }

    /// <summary>
    /// Both limits must be finite and strictly ordered. Equal limits are rejected.
    /// </summary>
    private static bool IsValidLimitRange(double upperLimit, double lowerLimit) {
        return double.IsFinite(upperLimit) && double.IsFinite(lowerLimit) && upperLimit > lowerLimit;
    }

    /// <summary>
    /// 设置从0开始的线性范围 (用于成交量等)
    /// </summary>
    /// <param name="max">最大值</param>
    /// <param name="plotHeight">绘图区域高度</param>
    /// <param name="padding">上边距比例（默认5%）</param>
    public void SetZeroBasedRange(double max, double plotHeight, double padding = 0.05)
    {
        // A zero or negative maximum becomes 1, so the axis always has positive height. Max 100
        // with padding 0.05 gives 0..105.
        if (max < 1e-10) max = 1;
        PlotHeight = plotHeight;

        MinPrice = 0;
        MaxPrice = max * (1 + padding);
        _calcMinPrice = MinPrice;
        _calcMaxPrice = MaxPrice;
        
        _userLayout.Clear();
        _normalizedRatios.Clear();
    }

    /// <summary>
    /// 判断价格是否在当前范围
    /// </summary>
    public bool IsPriceWithinCurrentRange(double high, double low)
    {
        // Inclusive test against the current bounds, for example to decide whether the visible
        // data still fits without rescaling.
        return high <= MaxPrice && low >= MinPrice;
    }

    /// <summary>
    /// 价格转换为Y像素坐标
    /// </summary>
    public double PriceToY(double price)
    {
        // A zero-height range maps every price to the top pixel instead of dividing by zero.
        double dRange = MaxPrice - MinPrice;
        if (dRange < 1e-10) return 0;

        if (CoordinateType == YAxisCoordinateType.Logarithmic)
        {
            // Log mode sends non-positive prices, or an axis with a non-positive bound, to the
            // bottom edge when inverted and to the top edge otherwise.
            if (price <= 0 || MinPrice <= 0 || MaxPrice <= 0)
                return IsInverted ? PlotHeight : 0;

            double logPrice = Math.Log10(price);
            double logMin = Math.Log10(MinPrice);
            double logMax = Math.Log10(MaxPrice);
            double logRange = logMax - logMin;
            if (logRange < 1e-10) return 0;

            // Distance in log units, scaled to pixels. On a 10..100 axis with height 200 and no
            // inversion, price 31.6 (log 1.5) maps to about y = 100.
            if (IsInverted)
                return ((logPrice - logMin) / logRange) * PlotHeight;
            else
                return ((logMax - logPrice) / logRange) * PlotHeight;
        }

        // Linear case. With 9..11, height 200 and no inversion, price 10.5 gives (11 - 10.5) / 2 ×
        // 200 = 50. Inverted mode measures from the bottom instead.
        if (IsInverted)
            return ((price - MinPrice) / dRange) * PlotHeight;
        else
            return ((MaxPrice - price) / dRange) * PlotHeight;
    }

    /// <summary>
    /// Y像素坐标转换为价格
    /// </summary>
    public double YToPrice(double y)
    {
        double dRange = MaxPrice - MinPrice;
        // With no plot height the position cannot be scaled, so MinPrice is returned.
        if (PlotHeight < 1e-10) return MinPrice;

        if (CoordinateType == YAxisCoordinateType.Logarithmic)
        {
            if (MinPrice <= 0 || MaxPrice <= 0)
                return MinPrice;

            double logMin = Math.Log10(MinPrice);
            double logMax = Math.Log10(MaxPrice);
            double logRange = logMax - logMin;
            if (logRange < 1e-10) return MinPrice;

            double logPrice;
            // The exact inverse of the log branch of PriceToY for the same MinPrice, MaxPrice,
            // PlotHeight and IsInverted.
            if (IsInverted)
                logPrice = logMin + (y / PlotHeight) * logRange;
            else
                logPrice = logMax - (y / PlotHeight) * logRange;

            return Math.Pow(10, logPrice);
        }

        // The linear inverse of PriceToY. With 9..11 and height 200, y = 50 gives 10.5.
        if (IsInverted)
            return MinPrice + (y / PlotHeight) * dRange;
        else
            return MaxPrice - (y / PlotHeight) * dRange;
    }

    /// <summary>
    /// 获取网格价格点
    /// </summary>
    /// <param name="maxLines">最大网格线数</param>
    /// <param name="minPixelSpacing">最小网格线像素间距</param>
    /// <returns>价格点列表（降序）</returns>
    public List<double> GetGridPrices(int maxLines = 6, double minPixelSpacing = 10)
    {
        // Returns an empty list for a flat range or a non-positive line budget. Mode-specific
        // generators take over before the Ordinary logic below.
        var result = new List<double>();
        double dRange = MaxPrice - MinPrice;
        
        if (dRange < 1e-10 || maxLines <= 0) 
            return result;

        // 限制模式：整数等距刻度逻辑
        if (CoordinateType == YAxisCoordinateType.LimitUpDown)
        {
            return GetLimitUpDownGridPrices(maxLines, minPixelSpacing);
        }

        // 全模式：可见区间等距刻度
        if (CoordinateType == YAxisCoordinateType.Full)
        {
            return GetFullGridPrices(maxLines, minPixelSpacing);
        }

        // 百分比模式：基于百分比刻度值生成网格线
        if (CoordinateType == YAxisCoordinateType.Percent)
        {
            return GetPercentGridPrices(maxLines, minPixelSpacing);
        }

        // 对数模式：几何等分
        if (CoordinateType == YAxisCoordinateType.Logarithmic)
        {
            return GetLogGridPrices(maxLines, minPixelSpacing);
        }

        // Stepped layout from CalcAxisLayout. Ratios are accumulated from index 1 and measured
        // down from MaxPrice. With layout [0.14, 0.2, 0.2, 0.2, 0.2, 0.14] on 9.46..10.54, the
        // candidates are 10.40, 10.20, 10.00, 9.80, 9.60 and 9.46.
        if (_normalizedRatios.Count > 2)
        {
            double cumulativeRatio = 0;
            double lastY = 0;
            for (int i = 1; i < _normalizedRatios.Count; i++)
            {
                cumulativeRatio += _normalizedRatios[i];
                double y = cumulativeRatio * PlotHeight;
                
                // Skips a line whose gap from the last kept line is positive but below the pixel
                // minimum. lastY starts at 0, so the top edge counts as the first kept position.
                if (!(y - lastY < minPixelSpacing && y - lastY > 0))
                {
                    double price = MaxPrice - cumulativeRatio * dRange;
                    result.Add(price);
                    lastY = y;
                }
            }

            // Drops end lines within 1% of the range from either bound, so that no label sits on
            // the axis edge. In the example above, 9.46 is removed, leaving five lines.
            if (result.Count > 0 && Math.Abs(result[result.Count - 1] - MinPrice) < dRange * 0.01)
                result.RemoveAt(result.Count - 1);
            
            if (result.Count > 0 && Math.Abs(result[0] - MaxPrice) < dRange * 0.01)
                result.RemoveAt(0);

            // Keeps every step-th line to respect maxLines. Thirteen lines with maxLines 6 give
            // step 3 and keep indices 0, 3, 6, 9 and 12.
            if (result.Count > maxLines)
            {
                int step = (int)Math.Ceiling((double)result.Count / maxLines);
                var filteredResult = new List<double>();
                for (int i = 0; i < result.Count; i += step)
                {
                    filteredResult.Add(result[i]);
                }
                result = filteredResult;
            }

            return result;
        }
        else
        {
            // Nice-interval fallback. For 0..105 with maxLines 6, the rough step 21 becomes 50, so
            // the candidates are 100, 50 and 0, in descending order.
            double interval = FindNiceInterval(dRange / Math.Max(maxLines - 1, 2));
            
            double startPrice = Math.Floor(MaxPrice / interval) * interval;
            for (double price = startPrice; price >= MinPrice; price -= interval)
            {
                result.Add(price);
            }

            // Compares each candidate with the last kept line, not the previous candidate, so a
            // run of close lines collapses to its first member.
            if (PlotHeight > 0 && result.Count > 1)
            {
                var filtered = new List<double> { result[0] };
                for (int i = 1; i < result.Count; i++)
                {
                    double prevY = PriceToY(filtered[filtered.Count - 1]);
                    double currY = PriceToY(result[i]);
                    
                    if (Math.Abs(currY - prevY) >= minPixelSpacing)
                    {
                        filtered.Add(result[i]);
                    }
                }
                result = filtered;
            }

            if (result.Count > maxLines)
            {
                int step = (int)Math.Ceiling((double)result.Count / maxLines);
                var filteredResult = new List<double>();
                for (int i = 0; i < result.Count; i += step)
                {
                    filteredResult.Add(result[i]);
                }
                result = filteredResult;
            }

            return result;
        }
    }

    /// <summary>
    /// 获取限制模式的等距刻度价格
    /// 刻度不会超过价格小数最大的位数
    /// </summary>
    private List<double> GetLimitUpDownGridPrices(int maxLines, double minPixelSpacing)
    {
        // The result is returned in ascending order, unlike the other grid generators.
        var result = new List<double>();
        
        // 计算价格范围（已经通过SetTrendRange设置为围绕昨收价的对称范围）
        double priceRange = MaxPrice - MinPrice;
        
        if (priceRange < 1e-10)
            return result;
        
        // 计算刻度精度：基于价格小数位数
        // PriceDecimal是小数位数（如2表示保留2位小数）
        double minInterval = Math.Pow(10, -PriceDecimal);
        
        // 根据价格范围计算合理的刻度数量
        double priceRangeSteps = priceRange / minInterval;
        // Uses at least 3 divisions and at most maxLines. With 9..11, two decimals and maxLines 6,
        // this gives 6 evenly spaced prices 0.4 apart: 9, 9.4, 9.8, 10.2, 10.6 and 11.
        int numDivisions = Math.Min(maxLines, Math.Max(3, (int)priceRangeSteps + 1));
        if (numDivisions < 2) numDivisions = 2;
        
        // 计算等分间隔
        double divisionInterval = priceRange / (numDivisions - 1);
        
        // 生成网格价格：基于实际范围，从MinPrice到MaxPrice等分
        for (int i = 0; i < numDivisions; i++)
        {
            double price = MinPrice + i * divisionInterval;
            // 四舍五入到价格精度
            price = Math.Round(price / minInterval) * minInterval;
            if (!result.Contains(price))
            {
                result.Add(price);
            }
        }
        
        // 确保最低价和最高价也显示
        if (!result.Contains(MinPrice))
            result.Insert(0, MinPrice);
        if (!result.Contains(MaxPrice))
            result.Add(MaxPrice);
        
        // 排序并返回
        result.Sort();
        return result;
    }

    /// <summary>
    /// 获取全模式的等距刻度价格
    /// 以整数化间隔生成刻度，并确保包含最高价和最低价
    /// </summary>
    private List<double> GetFullGridPrices(int maxLines, double minPixelSpacing)
    {
        // Nice multiples inside the range, plus both exact bounds, sorted high to low and thinned.
        var result = new List<double>();
        
        double priceRange = MaxPrice - MinPrice;
        if (priceRange < 1e-10)
            return result;
        
        // 计算一个合理的间隔（整数化）
        double interval = FindNiceInterval(priceRange / Math.Max(maxLines - 1, 2));
        
        // 生成网格价格
        double startPrice = Math.Floor(MaxPrice / interval) * interval;
        // The loop bound is half a step under the lowest multiple, so floating-point drift does
        // not drop that multiple. Values outside the bounds are filtered inside the loop.
        double endPrice = Math.Ceiling(MinPrice / interval) * interval;
        
        for (double price = startPrice; price >= endPrice - interval / 2; price -= interval)
        {
            if (price <= MaxPrice && price >= MinPrice)
            {
                result.Add(price);
            }
        }
        
        // 检查是否已经包含最高价和最低价（考虑浮点数精度）
        bool hasMin = false;
        bool hasMax = false;
        foreach (double p in result)
        {
            // Bounds already present within a millionth of the range are not added twice.
            if (Math.Abs(p - MinPrice) < priceRange * 0.000001) hasMin = true;
            if (Math.Abs(p - MaxPrice) < priceRange * 0.000001) hasMax = true;
        }
        
        if (!hasMin)
            result.Insert(0, MinPrice);
        if (!hasMax)
            result.Add(MaxPrice);
        
        // 排序（从高到低）
        result.Sort((a, b) => b.CompareTo(a));
        
        // 像素间距过滤
        if (PlotHeight > 0 && result.Count > 1)
        {
            // Walks the list from the top bound downward and drops any line closer than
            // minPixelSpacing to the last kept line.
            var filtered = new List<double> { result[0] };
            for (int i = 1; i < result.Count; i++)
            {
                double prevY = PriceToY(filtered[filtered.Count - 1]);
                double currY = PriceToY(result[i]);
                if (Math.Abs(currY - prevY) >= minPixelSpacing)
                {
                    filtered.Add(result[i]);
                }
            }
            result = filtered;
        }
        
        // 如果超过maxLines，按比例抽取
        if (result.Count > maxLines)
        {
            // Thinning by step can skip the lowest line, so it is appended again. The top line is
            // always index 0 and is kept.
            int step = (int)Math.Ceiling((double)result.Count / maxLines);
            var filteredResult = new List<double>();
            for (int i = 0; i < result.Count; i += step)
            {
                filteredResult.Add(result[i]);
            }
            // 确保包含首尾
            if (filteredResult[filteredResult.Count - 1] != result[result.Count - 1])
            {
                filteredResult.Add(result[result.Count - 1]);
            }
            result = filteredResult;
        }
        
        return result;
    }

    /// <summary>
    /// 获取百分比模式的网格价格
    /// 基于百分比刻度值生成均匀分布的网格线
    /// </summary>
    private List<double> GetPercentGridPrices(int maxLines, double minPixelSpacing)
    {
        // Lines sit at evenly spaced fractions strictly inside the range, never on the bounds. A
        // missing or zero percent base gives no lines.
        var result = new List<double>();
        
        double basePercentPrice = PercentBasePrice;
        if (!IsFiniteNonZeroPrice(basePercentPrice))
            return result;

        double percentRange = MaxPrice - MinPrice;
        if (percentRange < 1e-10)
            return result;

        // Linear interpolation down from MaxPrice. The maxLines count is already honoured here, so
        // no thinning follows.
        AddEvenlySpacedInteriorGridPrices(result, maxLines, ratio => MaxPrice - percentRange * ratio);

        // 像素间距过滤
        if (PlotHeight > 0 && result.Count > 1)
        {
            var filtered = new List<double> { result[0] };
            for (int i = 1; i < result.Count; i++)
            {
                double prevY = PriceToY(filtered[filtered.Count - 1]);
                double currY = PriceToY(result[i]);
                if (Math.Abs(currY - prevY) >= minPixelSpacing)
                {
                    filtered.Add(result[i]);
                }
            }
            result = filtered;
        }
        
        return result;
    }

    /// <summary>
    /// 获取对数模式的网格价格
    /// </summary>
    private List<double> GetLogGridPrices(int maxLines, double minPixelSpacing)
    {
        // A non-positive bound or a flat log span gives no lines.
        var result = new List<double>();
        if (MinPrice <= 0 || MaxPrice <= 0)
            return result;

        double logMin = Math.Log10(MinPrice);
        double logMax = Math.Log10(MaxPrice);
        double logRange = logMax - logMin;
        if (logRange < 1e-10)
            return result;

        // Fractions are spaced evenly in log space. On 10..1000 with maxLines 1, the only line is
        // at ratio 1/2, which is price 100.
        AddEvenlySpacedInteriorGridPrices(result, maxLines, ratio => Math.Pow(10, logMax - logRange * ratio));

        if (PlotHeight > 0 && result.Count > 1)
        {
            var filtered = new List<double> { result[0] };
            for (int i = 1; i < result.Count; i++)
            {
                double prevY = PriceToY(filtered[filtered.Count - 1]);
                double currY = PriceToY(result[i]);
                if (Math.Abs(currY - prevY) >= minPixelSpacing)
                {
                    filtered.Add(result[i]);
                }
            }
            result = filtered;
        }

        if (result.Count > maxLines)
        {
            int step = (int)Math.Ceiling((double)result.Count / maxLines);
            var filteredResult = new List<double>();
            for (int i = 0; i < result.Count; i += step)
            {
                filteredResult.Add(result[i]);
            }
            if (filteredResult[filteredResult.Count - 1] != result[result.Count - 1])
            {
                filteredResult.Add(result[result.Count - 1]);
            }
            result = filteredResult;
        }

        return result;
    }

    /// <summary>
    /// Adds maxLines prices at ratios i / (maxLines + 1). With maxLines 6 the ratios run from 1/7
    /// to 6/7, so both ends are excluded. The results are in descending price order only if
    /// priceFactory decreases.
    /// </summary>
    private static void AddEvenlySpacedInteriorGridPrices(List<double> prices, int maxLines, Func<double, double> priceFactory)
    {
        if (maxLines <= 0)
            return;

        double divisions = maxLines + 1;
        for (int i = 1; i <= maxLines; i++)
            prices.Add(priceFactory(i / divisions));
    }

    // ==================== 特殊网格线 ====================

    /// <summary>
    /// 获取特殊网格线（昨收价、涨停价、跌停价）
    /// </summary>
    public List<SpecialGridLine> GetSpecialGridLines(IBrush? riseBrush, IBrush? fallBrush, IBrush? flatBrush, double? preCloseLinePriceOverride = null)
    {
        var result = new List<SpecialGridLine>();
        // An explicit override replaces BasePrice as the pre-close price. Each special line is
        // added only when its price lies within the current bounds.
        var preCloseLinePrice = preCloseLinePriceOverride ?? BasePrice;
        
        // 添加昨收价线
        if (IsFinitePrice(preCloseLinePrice))
        {
            if (preCloseLinePrice >= MinPrice && preCloseLinePrice <= MaxPrice)
            {
                result.Add(new SpecialGridLine
                {
                    Price = preCloseLinePrice,
                    LineType = SpecialGridLineType.PreClose,
                    Brush = flatBrush
                });
            }
        }

        // 添加涨停价线（在限制模式下）
        if (CoordinateType == YAxisCoordinateType.LimitUpDown)
        {
            // Limit lines are produced only in LimitUpDown mode, and only for finite limits that
            // lie within the current bounds.
            if (double.IsFinite(UpperLimit) && UpperLimit >= MinPrice && UpperLimit <= MaxPrice)
            {
                result.Add(new SpecialGridLine
                {
                    Price = UpperLimit,
                    LineType = SpecialGridLineType.LimitUp,
                    Brush = riseBrush
                });
            }

            // 添加跌停价线
            if (double.IsFinite(LowerLimit) && LowerLimit >= MinPrice && LowerLimit <= MaxPrice)
            {
                result.Add(new SpecialGridLine
                {
                    Price = LowerLimit,
                    LineType = SpecialGridLineType.LimitDown,
                    Brush = fallBrush
                });
            }
        }

        return result;
    }

    /// <summary>
    /// 获取历史 K 线页面需要绘制的横坐标网格线列表（使用向后兼容的三刷版本）
    /// </summary>
    public List<GridLineInfo> GetGridLineInfos(double basePrice, IBrush? riseBrush, IBrush? fallBrush, IBrush? flatBrush, int maxLines = 6, double minPixelSpacing = 10)
    {
        // Each returned line carries the brush for its side of basePrice. The branches below
        // differ only in how the prices are chosen.
        var result = new List<GridLineInfo>();

        // 统一处理 LimitUpDown 和 Full 模式
        if (CoordinateType == YAxisCoordinateType.LimitUpDown || CoordinateType == YAxisCoordinateType.Full)
        {
            // These two modes use boundary-aware evenly spaced lines when the base is finite. A
            // non-finite base falls through to the generic path at the end.
            if (IsFinitePrice(basePrice))
            {
                AddBoundaryAwareGridLineInfos(result, basePrice, riseBrush, fallBrush, flatBrush, maxLines);
                return result;
            }
        }

        // 非模式：优先保证昨收价居中与左右刻度数量对称，同时允许边界处是比例线而不是 nice price。
        if (CoordinateType == YAxisCoordinateType.Ordinary && IsFinitePrice(basePrice) && basePrice >= MinPrice && basePrice <= MaxPrice)
        {
            // Divides the range into 2 × maxLines + 1 equal steps and walks outward from the base
            // in both directions. For 9..11 around base 10 with maxLines 6, the step is 2/13 ≈
            // 0.154, giving 13 lines from about 9.077 to 10.923.
            double symmetricInterval = (MaxPrice - MinPrice) / (maxLines * 2 + 1);
            if (symmetricInterval <= 0) symmetricInterval = 1;

            for (int i = maxLines; i >= -maxLines; i--)
            {
                double price = basePrice + i * symmetricInterval;
                if (price < MinPrice || price > MaxPrice) continue;
                if (Math.Abs(price - basePrice) > 1e-10 && Math.Abs(price - basePrice) < (symmetricInterval * 0.5)) continue;

                IBrush? brush;
                if (Math.Abs(price - basePrice) < 1e-10)
                    brush = flatBrush;
                else if (price > basePrice)
                    brush = riseBrush;
                else
                    brush = fallBrush;

                result.Add(new GridLineInfo(price, brush));
            }

            return result;
        }

        // 其他模式：使用现有逻辑并判断涨跌
        foreach (var price in GetGridPrices(maxLines, 10))
        {
            IBrush? brush;
            if (Math.Abs(price - basePrice) < 1e-10)
            {
                brush = flatBrush;
            }
            else if (price > basePrice)
            {
                brush = riseBrush;
            }
            else
            {
                brush = fallBrush;
            }
            result.Add(new GridLineInfo(price, brush));
        }

        return result;
    }

    /// <summary>
    /// Draws 2 × sideLineCount + 1 evenly spaced lines, including both bounds, from top to bottom.
    /// With sideLineCount 6 there are 13 lines at ratios i/12.
    /// </summary>
    private void AddBoundaryAwareGridLineInfos(List<GridLineInfo> result, double basePrice, IBrush? riseBrush, IBrush? fallBrush, IBrush? flatBrush, int sideLineCount)
    {
        double range = MaxPrice - MinPrice;
        if (range < 1e-10 || sideLineCount <= 0)
            return;

        int lineCount = Math.Max(2, sideLineCount * 2 + 1);
        for (int i = 0; i < lineCount; i++)
        {
            double ratio = lineCount == 1 ? 0 : (double)i / (lineCount - 1);
            double price = MaxPrice - range * ratio;
            result.Add(new GridLineInfo(price, ResolveGridLineBrush(price, basePrice, riseBrush, fallBrush, flatBrush)));
        }
    }

    private static IBrush? ResolveGridLineBrush(double price, double basePrice, IBrush? riseBrush, IBrush? fallBrush, IBrush? flatBrush)
    {
        // A non-finite base, or a price within 1e-10 of it, gets the flat brush.
        if (!IsFinitePrice(basePrice) || Math.Abs(price - basePrice) < 1e-10)
            return flatBrush;
        return price > basePrice ? riseBrush : fallBrush;
    }

    /// <summary>
    /// 计算价格轴布局
    /// </summary>
    private void CalcAxisLayout(double x0, double xn)
    {
        // A NaN bound leaves the previous layout and bounds untouched, so SetRange would copy
        // stale values.
        if (double.IsNaN(x0) || double.IsNaN(xn)) return;

        const int MAX_TICKS = 5;

        // Equal bounds become 0..xn, so the step search still has a non-zero span to work with.
        if (Math.Abs(x0 - xn) < 1e-15)
            x0 = 0;

        var init_interval = (xn - x0) / 5;

        double interval = 0;
        int interval_list_j = 0;

        // Chooses the largest table step no greater than one fifth of the span. The small epsilon
        // lets an exact match count. For 9.5..10.5 the fifth is 0.2, so the step becomes 0.2.
        foreach (double intervalListItem in PriceIntervals)
        {
            if (Math.Abs(init_interval) + 1e-6 < intervalListItem)
                break;
            interval = intervalListItem;
            interval_list_j++;
        }

        // A span smaller than the first entry falls back to that first entry.
        if (interval_list_j == 0)
            interval = PriceIntervals[0];

        _interval = interval;

        // Highest step multiple not above xn. Both bounds are then widened by a fifth of the step.
        // For 9.5..10.5 with step 0.2, this gives 10.4 and bounds 9.46..10.54.
        double nmaxvalue = Math.Floor(xn / interval) * interval;
        _calcMaxPrice = xn + interval / 5;
        _calcMinPrice = x0 - interval / 5;

        _userLayout = new List<double>();
        // The gap above the highest multiple (0.14 in the example) becomes the last segment. Full
        // steps, then the leftover, are prepended below it, giving [0.14, 0.2, 0.2, 0.2, 0.2,
        // 0.14].
        double lastLayout = _calcMaxPrice - nmaxvalue;
        _userLayout.Add(lastLayout);

        double LeftValue = _calcMaxPrice - _calcMinPrice - lastLayout;
        while (LeftValue > 0 && interval > 0)
        {
            if (LeftValue > interval)
            {
                _userLayout.Insert(0, interval);
                LeftValue -= interval;
            }
            else
            {
                _userLayout.Insert(0, LeftValue);
                LeftValue = 0;
            }

            // Caps the layout at 50 segments so that a tiny step on a wide span cannot loop
            // without end.
            if (_userLayout.Count > MAX_TICKS * 10) break;
        }

        _normalizedRatios = NormalizeLayout(_userLayout);
    }

    /// <summary>
    /// Also rejects double.MinValue, the sentinel that AutoScale's high scans start from.
    /// </summary>
    private static bool IsFinitePrice(double price)
    {
        return !double.IsNaN(price) && !double.IsInfinity(price) && price != double.MinValue;
    }

    private static bool IsFiniteNonZeroPrice(double price)
    {
        // Zero, and values within double.Epsilon of zero, fail. This keeps the percent base usable
        // as a divisor.
        return IsFinitePrice(price) && Math.Abs(price) > double.Epsilon;
    }

    private static List<double> NormalizeLayout(List<double> userLayout)
    {
        double sum = 0;
        foreach (double d in userLayout)
            sum += d;

        // The leading 0 makes ratio index i line up with the end of segment i - 1 when
        // GetGridPrices sums from index 1. An empty or zero-sum layout yields only [0], which
        // selects the nice-interval fallback.
        var result = new List<double> { 0 };
        if (sum < 1e-15) return result;

        foreach (double d in userLayout)
            result.Add(d / sum);

        return result;
    }

    /// <summary>
    /// Candidate steps in ascending order, shared by CalcAxisLayout (largest not above the rough
    /// step) and FindNiceInterval (smallest not below it). The search loops depend on this order.
    /// </summary>
    private static readonly double[] PriceIntervals = new double[]
    {
        0.0001, 0.0002, 0.0003, 0.0004, 0.0005, 0.0006, 0.0007, 0.0008, 0.0009,
        0.001, 0.002, 0.003, 0.004, 0.005, 0.006, 0.007, 0.008, 0.009,
        0.01, 0.015, 0.02, 0.025, 0.03, 0.035, 0.04, 0.045, 0.05, 0.055,
        0.06, 0.065, 0.07, 0.075, 0.08, 0.085, 0.09, 0.095,
        0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9,
        1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000,
        20000, 50000, 100000, 200000
    };

    /// <summary>
    /// Returns the first table step at or above the rough step. For example, 21 gives 50 and 0.16
    /// gives 0.2. Steps beyond the last entry go to NiceNumber.
    /// </summary>
    private static double FindNiceInterval(double roughStep)
    {
        foreach (var interval in PriceIntervals)
        {
            if (interval >= roughStep) return interval;
        }
        // Rounding up is used here, so the result is never smaller than the rough step. For
        // example, 340000 has fraction 3.4, which becomes 5 and yields 500000.
        return NiceNumber(roughStep, false);
    }

    private static double NiceNumber(double range, bool round)
    {
        // Splits the value into a fraction in [1, 10) and a power of ten, then snaps the fraction
        // to 1, 2, 5 or 10. Rounding mode picks the nearest of these, and the other mode picks the
        // next one up.
        double exponent = Math.Floor(Math.Log10(range));
        double fraction = range / Math.Pow(10, exponent);
        double niceFraction;

        if (round)
        {
            if (fraction < 1.5) niceFraction = 1;
            else if (fraction < 3) niceFraction = 2;
            else if (fraction < 7) niceFraction = 5;
            else niceFraction = 10;
        }
        else
        {
            if (fraction <= 1) niceFraction = 1;
            else if (fraction <= 2) niceFraction = 2;
            else if (fraction <= 5) niceFraction = 5;
            else niceFraction = 10;
        }

        return niceFraction * Math.Pow(10, exponent);
    }

    /// <summary>
    /// Shows exactly min..max on a plain price axis (a damped candle range); no padding or nice-step
    /// widening is applied, and the stale linear layout is cleared.
    /// </summary>
    public void SetOrdinaryCandleDisplayRange(double min, double max)
    {
        // Setting both the public and the computed bounds, and clearing the layout, makes
        // GetGridPrices use nice intervals for this exact range.
        MinPrice = min;
        MaxPrice = max;
        _calcMinPrice = min;
        _calcMaxPrice = max;
        _userLayout.Clear();
        _normalizedRatios.Clear();
    }

    /// <summary>
    /// Grid lines of a plain candle price axis: the usual grid prices, coloured by their side of the
    /// reference price. A NaN reference, or a price on it, gets the label brush.
    /// </summary>
    public IReadOnlyList<GridLineInfo> GetOrdinaryCandleGridLines(double referencePrice, IBrush? riseBrush,
        IBrush? fallBrush, IBrush? labelBrush, int maxLines = 6, double minPixelSpacing = 10)
    {
        var result = new List<GridLineInfo>();
        // Unlike GetGridLineInfos, this passes minPixelSpacing through and treats a NaN reference
        // as neutral. With reference 10, grid price 10.5 gets riseBrush and 9.5 gets fallBrush.
        foreach (var price in GetGridPrices(maxLines, minPixelSpacing))
        {
            IBrush? brush = double.IsNaN(referencePrice) || Math.Abs(price - referencePrice) < 1e-10
                ? labelBrush
                : price > referencePrice ? riseBrush : fallBrush;
            result.Add(new GridLineInfo(price, brush));
        }

        return result;
    }
}
