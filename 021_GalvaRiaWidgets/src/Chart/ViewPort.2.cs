/*
 * Tracks the horizontal view of a candlestick chart as a fractional start index plus a continuous
 * zoom level; candle width and spacing are looked up from ChartHelpers. Pan, the zoom methods,
 * EnsureVisible and the restore method change _startIndex and then clamp it, so that at least
 * min(totalCount, 5) candles stay in range. ScrollToEnd and ShiftForPrependedData skip that clamp.
 * The zoom methods keep an anchor point steady by recomputing the start from the anchor's position
 * before and after the width change.
 */
namespace GalvaRia.Widgets.Chart;

/// <summary>
/// K线图可见区域管理器，负责维护 K 线宽度、缩放索引、可见起始位置以及不同坐标系之间的换算。
/// </summary>
public class ViewPort
{
    private double _zoomLevel = ChartHelpers.DefaultZoomIndex;
    /// <summary>
    /// Fractional, in candle units, so that sub-candle pans accumulate; its own setter does not
    /// clamp it.
    /// </summary>
    private double _startIndex;

    /// <summary>右侧保留的空白 K 线数量。</summary>
    private const int RightMargin = 5;

    /// <summary>当前 K 线宽度。</summary>
    public double CandleWidth => ChartHelpers.GetStickWidth(_zoomLevel);

    /// <summary>当前相邻 K 线之间的间隔。</summary>
    public double CandleSpacing => ChartHelpers.GetStickInterval(_zoomLevel);

    /// <summary>一个 K 线及其间隔占用的完整宽度。</summary>
    public double CandleUnitWidth => CandleWidth + CandleSpacing;

    /// <summary>当前缩放索引，0 表示最大间隔。</summary>
    public int ZoomIndex
    {
        // Rounds half away from zero, so a level of 2.5 reports index 3.
        get => Math.Clamp((int)Math.Round(_zoomLevel, MidpointRounding.AwayFromZero), 0, MaxZoomIndex);
        set => _zoomLevel = Math.Clamp(value, 0, MaxZoomIndex);
    }

    /// <summary>连续缩放系数，小数部分表示相邻档位之间的过渡。</summary>
    public double ZoomLevel
    {
        get => _zoomLevel;
        set => _zoomLevel = Math.Clamp(value, 0, MaxZoomIndex);
    }

    /// <summary>最大缩放索引。</summary>
    public int MaxZoomIndex => ChartHelpers.StickWidthLength - 1;

    /// <summary>当前可见区域的左侧起始浮点索引。</summary>
    public double StartIndex
    {
        get => _startIndex;
        set => _startIndex = value;
    }

    /// <summary>当前可见区域的左侧起始整数索引。</summary>
    public int VisibleStartIndex => Math.Max(0, (int)_startIndex);

    /// <summary>根据可绘制宽度计算可见 K 线数量。</summary>
    public int GetVisibleCount(double plotWidth)
    {
        var candleUnitWidth = CandleUnitWidth;
        // Partial candles are dropped: a plot width of 300 with a unit width of 10.5 gives 28.
        return candleUnitWidth > 0 ? (int)(plotWidth / candleUnitWidth) : 0;
    }

    /// <summary>计算当前视窗稳定运行所需的历史 K 线数量。</summary>
    public int GetRecommendedRequestCount(double plotWidth, int extraCount)
    {
        return Math.Max(1, GetVisibleCount(plotWidth)) + Math.Max(0, extraCount);
    }

    /// <summary>计算可见范围的右侧结束索引。</summary>
    public int GetVisibleEndIndex(double plotWidth, int totalCount)
    {
        return Math.Min(VisibleStartIndex + GetVisibleCount(plotWidth), totalCount);
    }

    /// <summary>按横向拖拽距离平移当前可见范围。</summary>
    public void Pan(double deltaPixels, int totalCount, double plotWidth)
    {
        var candleUnitWidth = CandleUnitWidth;
        if (candleUnitWidth <= 0)
        {
            return;
        }

        // A positive drag moves the start toward older candles; 50 px at a unit width of 10 shifts
        // it by 5.
        _startIndex -= deltaPixels / candleUnitWidth;
        ClampStartIndex(totalCount, plotWidth);
    }

    /// <summary>按鼠标滚轮缩放，并尽量保持鼠标位置对应的 K 线不变。</summary>
    public void Zoom(double scrollDelta, double mouseX, double plotWidth, int totalCount)
    {
        var oldCandleUnitWidth = CandleUnitWidth;
        // Mouse offset from the left edge in candles at the old width. The start then moves by the
        // change in that offset; for example, mouseX 100 with the width going from 10 to 20 takes
        // the offset from 10 to 5, so the start grows by 5.
        var indexBefore = oldCandleUnitWidth > 0 ? mouseX / oldCandleUnitWidth : 0;
        var startIndexBefore = _startIndex;

        ApplyZoomDelta(scrollDelta);

        var newCandleUnitWidth = CandleUnitWidth;
        var indexAfter = newCandleUnitWidth > 0 ? mouseX / newCandleUnitWidth : 0;
        _startIndex = startIndexBefore + indexBefore - indexAfter;
        ClampStartIndex(totalCount, plotWidth);
    }

    /// <summary>按滚轮方向连续缩放时，使指定的 K 线中心保持在目标 X 坐标。</summary>
    public void ZoomKeepingCandleAtX(double scrollDelta, int anchorCandleIndex, double anchorX, double plotWidth, int totalCount)
    {
        if (CandleUnitWidth <= 0)
        {
            return;
        }

        ApplyZoomDelta(scrollDelta);
        var newCandleUnitWidth = CandleUnitWidth;
        if (newCandleUnitWidth <= 0)
        {
            return;
        }

        // Solves anchorX = (anchor − start) × unit + width / 2 for the start, so the anchor
        // candle's centre lands on anchorX.
        _startIndex = anchorCandleIndex - (anchorX - CandleWidth / 2) / newCandleUnitWidth;
        ClampStartIndex(totalCount, plotWidth);
    }

    /// <summary>
    /// 执行双指触控缩放：将目标单元宽度换算为连续缩放系数，
    /// 并保持锚点位置对应的 K 线不变。
    /// </summary>
    internal bool ZoomByScale(double scale, double anchorX, double plotWidth, int totalCount)
    {
        if (!double.IsFinite(scale) || scale <= 0 || scale == 1
            || !double.IsFinite(anchorX) || !double.IsFinite(plotWidth) || plotWidth <= 0 || totalCount <= 0)
        {
            return false;
        }

        var oldCandleUnitWidth = CandleUnitWidth;
        var maxUnitWidth = ChartHelpers.GetStickWidth(MaxZoomIndex) + ChartHelpers.GetStickInterval(MaxZoomIndex);
        var minUnitWidth = ChartHelpers.GetStickWidth(0) + ChartHelpers.GetStickInterval(0);
        // The clamp bounds assume the unit width shrinks as the index rises: the MaxZoomIndex
        // width is the lower bound and the index-0 width is the upper bound.
        var newUnitWidth = Math.Clamp(oldCandleUnitWidth * scale, maxUnitWidth, minUnitWidth);
        if (newUnitWidth == oldCandleUnitWidth)
        {
            return false;
        }

        anchorX = Math.Clamp(anchorX, 0, plotWidth);
        var startBeforeScale = StartIndex;
        // Computed before ZoomLevel changes, because CandleWidth depends on the level.
        var anchorCandleCenterIndex = startBeforeScale + (anchorX - CandleWidth / 2) / oldCandleUnitWidth;

        // Finds the first pair of neighbouring levels whose widths hold the target and
        // interpolates linearly between them. For example, widths 20 and 16 with a target of 18
        // give level i + 0.5.
        for (var i = 0; i < MaxZoomIndex; i++)
        {
            var currentUnitWidth = ChartHelpers.GetStickWidth(i) + ChartHelpers.GetStickInterval(i);
            var nextUnitWidth = ChartHelpers.GetStickWidth(i + 1) + ChartHelpers.GetStickInterval(i + 1);
            if (newUnitWidth >= nextUnitWidth)
            {
                ZoomLevel = i + (currentUnitWidth - newUnitWidth) / (currentUnitWidth - nextUnitWidth);
                break;
            }
        }

        _startIndex = anchorCandleCenterIndex - (anchorX - CandleWidth / 2) / CandleUnitWidth;
        ClampStartIndex(totalCount, plotWidth);
        return true;
    }

    private void ApplyZoomDelta(double scrollDelta)
    {
        if (Math.Abs(scrollDelta) < double.Epsilon)
        {
            return;
        }

        // Each event moves at most one level, and a positive delta moves toward index 0.
        var zoomStep = Math.Min(Math.Abs(scrollDelta), 1);
        ZoomLevel = ZoomLevel + (scrollDelta > 0 ? -zoomStep : zoomStep);
    }

    /// <summary>将可见范围滚动到最新 K 线，并保留右侧空白距离。</summary>
    public void ScrollToEnd(int totalCount, double plotWidth)
    {
        var visibleCount = GetVisibleCount(plotWidth);
        // RightMargin leaves empty slots after the newest candle. With 100 candles and 40 visible
        // the start becomes 65, so 35 candles show and 5 slots stay blank.
        _startIndex = Math.Max(0, totalCount - visibleCount + RightMargin);
    }

    public int GetVisibleStartInverseIndex(int totalCount)
    {
        if (totalCount <= 0)
        {
            return ChartHelpers.DefaultFirstKLineIndex;
        }

        var visibleStartIndex = Math.Clamp(VisibleStartIndex, 0, totalCount);
        // Counts from the newest candle: 200 candles with a start of 150 give 50.
        return Math.Max(0, totalCount - visibleStartIndex);
    }

    public bool TryRestoreFromVisibleStartInverseIndex(int totalCount, double plotWidth, int firstVisibleInverseIndex)
    {
        if (totalCount <= 0 || plotWidth <= 0 || firstVisibleInverseIndex < 0)
        {
            return false;
        }

        var visibleStartIndex = Math.Clamp(firstVisibleInverseIndex, 0, totalCount);
        // Reverses GetVisibleStartInverseIndex. Inverse 50 with 230 candles gives a start of 180,
        // so after 30 older candles are prepended the same candle stays first.
        _startIndex = Math.Max(0, totalCount - visibleStartIndex);
        ClampStartIndex(totalCount, plotWidth);
        return true;
    }

    public void ShiftForPrependedData(int prependedCount)
    {
        if (prependedCount > 0)
        {
            // Keeps the same candles in view when older data is inserted at the front.
            _startIndex += prependedCount;
        }
    }

    /// <summary>确保指定 K 线位于可见范围内，靠近边缘时调整可见起始位置。</summary>
    public void EnsureVisible(int candleIndex, double plotWidth, int totalCount, int leftPadding = 1, int rightPadding = 2)
    {
        var visibleCount = Math.Max(1, GetVisibleCount(plotWidth));
        var targetStartForLeftEdge = candleIndex - leftPadding;
        // Places the candle rightPadding slots from the right edge. For example, candle 100 with
        // 40 visible and a padding of 2 gives a start of 63, showing candles 63 through 102.
        var targetStartForRightEdge = candleIndex - visibleCount + rightPadding + 1;

        // The start only moves when the candle lies inside a padding band or outside the view.
        if (candleIndex < VisibleStartIndex + leftPadding)
        {
            _startIndex = targetStartForLeftEdge;
        }
        else if (candleIndex >= VisibleStartIndex + visibleCount - rightPadding)
        {
            _startIndex = targetStartForRightEdge;
        }

        ClampStartIndex(totalCount, plotWidth);
    }

    private void ClampStartIndex(int totalCount, double plotWidth)
    {
        // Scrolling may continue until only the last five candles remain, or all of them if there
        // are fewer; for example, 100 candles give a maximum start of 95.
        var minVisibleCount = Math.Min(totalCount, 5);
        var maxStartIndex = Math.Max(0, totalCount - minVisibleCount);
        _startIndex = Math.Clamp(_startIndex, 0, maxStartIndex);
    }
}
