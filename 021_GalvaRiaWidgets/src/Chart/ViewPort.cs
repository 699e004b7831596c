/*
 * Tracks the horizontal view of a candle chart as a fractional start index and a continuous zoom
 * level. Candle width and spacing are read from the ChartHelpers tables at the current zoom, and
 * every pixel-to-index conversion divides by CandleUnitWidth. Panning and each zoom variant first
 * change the zoom, then recompute _startIndex so an anchor stays at the same x, and finish with
 * ClampStartIndex. The inverse-index helpers express the start as a count from the right, so a
 * view can be restored after data is appended.
 */
using System;

namespace GalvaRia.Widgets.Chart
{
    public class ViewPort
    {
        /// <summary>
        /// ScrollToEnd and IsAtEnd add this many empty slots past the last candle. ClampStartIndex
        /// uses it as the minimum number of candles that must stay to the right of the start.
        /// </summary>
        private const int RightMargin = 5;

        /// <summary>
        /// 从ChartHelpers统一读取当前缩放对应的蜡烛宽度，避免ViewPort重复维护一套缩放表。
        /// </summary>
        public double CandleWidth => ChartHelpers.GetStickWidth(_zoomLevel);

        /// <summary>
        /// 从ChartHelpers统一读取当前缩放对应的蜡烛间距。
        /// </summary>
        public double CandleSpacing => ChartHelpers.GetStickInterval(_zoomLevel);

        /// <summary>
        /// 蜡烛单位宽度等于蜡烛长度加上间距，是缩放、平移和可见范围计算共用的几何基准。
        /// </summary>
        public double CandleUnitWidth => CandleWidth + CandleSpacing;

        /// <summary>
        /// 当前离散缩放下标，范围固定在ChartHelpers的蜡烛参数表内。
        /// </summary>
        public int ZoomIndex
        {
            // Rounding away from zero makes a zoom level of 2.5 read as index 3.
            get => Math.Clamp((int)Math.Round(_zoomLevel, MidpointRounding.AwayFromZero), 0, MaxZoomIndex);
            // Setting an index drops any fractional zoom.
            set => _zoomLevel = Math.Clamp(value, 0, MaxZoomIndex);
        }

        /// <summary>
        /// 连续缩放值，可以落在两个离散尺寸之间。
        /// </summary>
        public double ZoomLevel
        {
            get => _zoomLevel;
            set => _zoomLevel = Math.Clamp(value, 0d, MaxZoomIndex);
        }

        public int MaxZoomIndex => ChartHelpers.StickWidthLength - 1;

        private double _startIndex;
        public double StartIndex
        {
            get => _startIndex;
            set => _startIndex = value;
        }

        /// <summary>
        /// 可见起始索引向下取整。
        /// </summary>
        public int VisibleStartIndex => Math.Max(0, (int)_startIndex);

        /// <summary>
        /// 按绘图区宽度推导当前理论可见蜡烛数。
        /// </summary>
        public int GetVisibleCount(double plotWidth)
        {
            double candleUnitWidth = CandleUnitWidth;
            // Truncation drops a partly shown candle: width 805 with unit 10 gives 80.
            return candleUnitWidth <= 0 ? 0 : (int)(plotWidth / candleUnitWidth);
        }

        /// <summary>
        /// 根据可见数量和额外缓冲计算数据请求数量。
        /// </summary>
        public int GetRecommendedRequestCount(double plotWidth, int extraCount)
        {
            // At least one candle is requested, even when the plot width is zero.
            return Math.Max(1, GetVisibleCount(plotWidth)) + Math.Max(0, extraCount);
        }

        /// <summary>
        /// 返回可见区域右侧蜡烛边界，不超过数据总数。
        /// </summary>
        public int GetVisibleEndIndex(double plotWidth, int totalCount)
        {
            double candleUnitWidth = CandleUnitWidth;
            // The ceiling counts a partly shown candle on the right: start 10.4, width 95 and unit
            // 10 give ceil(19.9) = 20.
            return plotWidth <= 0 || candleUnitWidth <= 0
                ? Math.Min(VisibleStartIndex, totalCount)
                : (int)Math.Min(Math.Ceiling(StartIndex + plotWidth / candleUnitWidth), totalCount);
        }

        /// <summary>
        /// 按像素位移平移可见范围，并在平移后立刻执行数据边界的夹取。
        /// </summary>
        public void Pan(double deltaPixels, int totalCount, double plotWidth)
        {
            double candleUnitWidth = CandleUnitWidth;
            if (candleUnitWidth <= 0)
                return;

            // A positive delta moves the start toward lower indexes: 20 pixels at unit 10 subtract
            // 2.
            _startIndex -= deltaPixels / candleUnitWidth;
            ClampStartIndex(totalCount, plotWidth);
        }

        /// <summary>
        /// 以鼠标位置为锚点缩放，缩放前后尽量保持鼠标下方内容不跳动。
        /// </summary>
        public void Zoom(double scrollDelta, double mouseX, double plotWidth, int totalCount)
        {
            double currentCandleWidth = CandleUnitWidth;
            // This is the mouse position in candle units from the left edge, not an absolute
            // index.
            double anchorIndex = currentCandleWidth > 0 ? mouseX / currentCandleWidth : 0;
            double oldStartIndex = _startIndex;

            ApplyZoomDelta(scrollDelta);

            double newCandleWidth = CandleUnitWidth;
            double anchorIndexAfter = newCandleWidth > 0 ? mouseX / newCandleWidth : 0;
            // Adding the difference keeps the same absolute index under mouseX: at mouseX 100, a
            // unit going from 10 to 20 moves the anchor from 10 to 5, so the start grows by 5.
            _startIndex = oldStartIndex + anchorIndex - anchorIndexAfter;

            ClampStartIndex(totalCount, plotWidth);
        }

        /// <summary>
        /// 按滚轮增量计算缩放目标，并保持指定蜡烛停留在给定横坐标。
        /// </summary>
        public void ZoomKeepingCandleAtX(double scrollDelta, int anchorCandleIndex, double anchorX, double plotWidth, int totalCount)
        {
            SetZoomKeepingCandleAtX(GetWheelZoomTarget(ZoomLevel, scrollDelta), anchorCandleIndex, anchorX, plotWidth, totalCount);
        }

        internal double GetWheelZoomTarget(double currentTarget, double scrollDelta)
        {
            // The delta is limited to ±1, so one wheel event moves at most one table step; a
            // positive delta lowers the level toward index 0.
            return Math.Clamp(currentTarget - Math.Clamp(scrollDelta, -1, 1), 0, MaxZoomIndex);
        }

        internal void SetZoomKeepingCandleAtX(double zoomLevel, int anchorCandleIndex, double anchorX, double plotWidth, int totalCount)
        {
            if (CandleUnitWidth <= 0)
                return;

            ZoomLevel = zoomLevel;
            double newCandleUnitWidth = CandleUnitWidth;
            if (newCandleUnitWidth <= 0)
                return;

            // anchorX is taken at the candle's centre, hence the half-width offset: anchor 50, x
            // 105, width 10 and unit 20 give a start of 45.
            _startIndex = anchorCandleIndex - (anchorX - CandleWidth / 2.0) / newCandleUnitWidth;
            ClampStartIndex(totalCount, plotWidth);
        }

        internal bool ZoomByScale(double scale, double anchorX, double plotWidth, int totalCount)
        {
            if (!double.IsFinite(scale) || scale <= 0 || scale == 1 ||
                !double.IsFinite(anchorX) || !double.IsFinite(plotWidth) || plotWidth <= 0 || totalCount <= 0)
                return false;

            double currentCandleUnitWidth = CandleUnitWidth;
            double targetCandleUnitWidth = currentCandleUnitWidth * scale;
            // Index MaxZoomIndex gives the narrowest unit width and index 0 the widest; the target
            // is clamped between them.
            double minCandleUnitWidth = ChartHelpers.GetStickWidth(MaxZoomIndex) + ChartHelpers.GetStickInterval(MaxZoomIndex);
            double maxCandleUnitWidth = ChartHelpers.GetStickWidth(0) + ChartHelpers.GetStickInterval(0);
            targetCandleUnitWidth = Math.Clamp(targetCandleUnitWidth, minCandleUnitWidth, maxCandleUnitWidth);

            if (targetCandleUnitWidth == currentCandleUnitWidth)
                return false;

            anchorX = Math.Clamp(anchorX, 0, plotWidth);
            // The anchor's absolute index is taken at the old width, before ZoomLevel changes
            // below.
            double anchorIndex = StartIndex + (anchorX - CandleWidth / 2.0) / currentCandleUnitWidth;
            // Picks the first index whose next entry is not wider than the target and interpolates
            // a fractional level: units 12 and 8 at indexes 2 and 3 with target 10 give 2 + 2/4 =
            // 2.5.
            for (int candleIndex = 0; candleIndex < MaxZoomIndex; candleIndex++)
            {
                double candleUnitWidth = ChartHelpers.GetStickWidth(candleIndex) + ChartHelpers.GetStickInterval(candleIndex);
                double nextCandleUnitWidth = ChartHelpers.GetStickWidth(candleIndex + 1) + ChartHelpers.GetStickInterval(candleIndex + 1);
                if (targetCandleUnitWidth >= nextCandleUnitWidth)
                {
                    ZoomLevel = candleIndex + (candleUnitWidth - targetCandleUnitWidth) / (candleUnitWidth - nextCandleUnitWidth);
                    break;
                }
            }

            // CandleWidth and CandleUnitWidth now reflect the new ZoomLevel, so the start is
            // rebuilt to keep anchorIndex at anchorX.
            _startIndex = anchorIndex - (anchorX - CandleWidth / 2.0) / CandleUnitWidth;
            ClampStartIndex(totalCount, plotWidth);
            return true;
        }

        private void ApplyZoomDelta(double scrollDelta)
        {
            // Deltas of practically zero leave the zoom unchanged.
            if (Math.Abs(scrollDelta) < double.Epsilon)
                return;

            ZoomLevel = GetWheelZoomTarget(ZoomLevel, scrollDelta);
        }

        /// <summary>
        /// 跳到数据末尾，同时保留固定右边距。
        /// </summary>
        public void ScrollToEnd(int totalCount, double plotWidth)
        {
            int visibleCount = GetVisibleCount(plotWidth);
            // Example: 200 candles with 80 visible give a start of 125, which leaves RightMargin
            // empty slots on the right.
            _startIndex = Math.Max(0, totalCount - visibleCount + RightMargin);
        }

        /// <summary>
        /// 判断当前可见窗口是否已经到达末尾容许误差内。
        /// </summary>
        public bool IsAtEnd(int totalCount, double plotWidth)
        {
            double maxStart = Math.Max(0, totalCount - GetVisibleCount(plotWidth) + RightMargin);
            // With a double.Epsilon tolerance, only a start equal to the end position counts as at
            // the end.
            return Math.Abs(_startIndex - maxStart) <= double.Epsilon;
        }

        /// <summary>
        /// 将可见起点的数组索引换算为从右侧倒数的逆序K线下标。
        /// </summary>
        public int GetVisibleStartInverseIndex(int totalCount)
        {
            // With no data, the ChartHelpers default index is returned instead of a count.
            if (totalCount <= 0)
                return ChartHelpers.DefaultFirstKLineIndex;

            int visibleStartArrayIndex = Math.Clamp(VisibleStartIndex, 0, totalCount);
            // Example: 200 candles with a start of 150 give 50, the number of candles from the
            // start to the right edge.
            return Math.Max(0, totalCount - visibleStartArrayIndex);
        }

        /// <summary>
        /// 将逆序K线下标还原为当前数据量下的可见起点，常用于数据追加后保持用户所见位置。
        /// </summary>
        public bool TryRestoreFromVisibleStartInverseIndex(int totalCount, double plotWidth, int firstVisibleInverseIndex)
        {
            if (totalCount <= 0 || plotWidth <= 0 || firstVisibleInverseIndex < 0)
                return false;

            int restoredStartArrayIndex = Math.Clamp(firstVisibleInverseIndex, 0, totalCount);
            // This reverses GetVisibleStartInverseIndex: after growing to 250 candles, an inverse
            // of 50 restores a start of 200.
            _startIndex = Math.Max(0, totalCount - restoredStartArrayIndex);
            ClampStartIndex(totalCount, plotWidth);
            return true;
        }

        /// <summary>
        /// 前置历史数据插入后，右移可见起点以抵消新增数据带来的左侧偏移。
        /// </summary>
        public void ShiftForPrependedData(int prependedCount)
        {
            // Non-positive counts are ignored, and no clamping is applied here.
            if (prependedCount > 0)
                _startIndex += prependedCount;
        }

        /// <summary>
        /// 将指定数组索引约束进可见窗口，边界附近额外保留几根蜡烛作为视觉缓冲。
        /// </summary>
        public void EnsureVisible(int candleIndex, double plotWidth, int totalCount, int leftPadding = 1, int rightPadding = 2)
        {
            int visibleCount = Math.Max(1, GetVisibleCount(plotWidth));
            int minVisibleIndex = VisibleStartIndex + leftPadding;
            // Example: start 100 with 50 visible and the default padding leaves indexes 101 to 147
            // without scrolling.
            int maxVisibleIndex = VisibleStartIndex + visibleCount - rightPadding;

            if (candleIndex < minVisibleIndex)
            {
                _startIndex = candleIndex - leftPadding;
            }
            else if (candleIndex >= maxVisibleIndex)
            {
                // This places the candle one slot before the new maxVisibleIndex, with
                // rightPadding − 1 candles after it.
                _startIndex = candleIndex - visibleCount + rightPadding + 1;
            }

            ClampStartIndex(totalCount, plotWidth);
        }

        /// <summary>
        /// 将起始索引约束在有效范围内，避免左侧露出负数位置，也避免末尾保留过大空白。
        /// </summary>
        private void ClampStartIndex(int totalCount, double plotWidth)
        {
            // At least min(totalCount, RightMargin) candles stay right of the start: 200 candles
            // allow a start up to 195, and 3 candles only 0.
            int minVisibleCount = Math.Min(totalCount, RightMargin);
            double maxStart = Math.Max(0, totalCount - minVisibleCount);
            _startIndex = Math.Clamp(_startIndex, 0, maxStart);
        }

        /// <summary>
        /// The starting zoom is ChartHelpers.DefaultZoomIndex and is not clamped here.
        /// </summary>
        private double _zoomLevel = ChartHelpers.DefaultZoomIndex;
    }
}
