/*
 * Gives drawing code one chart view's geometry. The visible range and candle widths come from the
 * ViewPort, price/y conversion from the YAxis, index/x conversion from the TimeScale, and
 * rectangles from the PlotArea. Nothing is cached: every member queries its source when read, so
 * values follow scrolling, zooming and resizing without a refresh step. Crosshair visibility and
 * position are plain state that callers set.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart
{
    public class CandleViewContext : IChartViewContext
    {
        private readonly CandleDataSource _dataSource;
        private readonly ViewPort _viewPort;
        private readonly YAxis _yAxis;
        private readonly PlotArea _layout;
        private readonly TimeScale _timeScale;

        public CandleViewContext(CandleDataSource dataSource, ViewPort viewPort, YAxis mainPriceScale, PlotArea layout, TimeScale timeScale)
        {
            _dataSource = dataSource;
            _viewPort = viewPort;
            _yAxis = mainPriceScale;
            _layout = layout;
            _timeScale = timeScale;
        }

        public int VisibleStartIndex => _viewPort.VisibleStartIndex;

        /// <summary>
        /// The end index depends on both the main plot width and the number of candles, so it is
        /// recomputed whenever either changes.
        /// </summary>
        public int VisibleEndIndex => _viewPort.GetVisibleEndIndex(_layout.MainPlotArea.Width, _dataSource.Count);

        /// <summary>
        /// Count comes from the width alone, so it can exceed the candles actually available.
        /// </summary>
        public int VisibleCount => _viewPort.GetVisibleCount(_layout.MainPlotArea.Width);

        public double CandleWidth => _viewPort.CandleWidth;

        public double CandleSpacing => _viewPort.CandleSpacing;

        public double CandleUnitWidth => _viewPort.CandleUnitWidth;

        public int TotalCandleCount => _dataSource.Count;

        public double PriceToY(double price) => _yAxis.PriceToY(price);

        public double YToPrice(double y) => _yAxis.YToPrice(y);

        public double IndexToX(int candleIndex) => _timeScale.IndexToX(candleIndex, _viewPort);

        public int XToIndex(double x) => _timeScale.XToIndex(x, _viewPort);

        /// <summary>
        /// A time the TimeScale cannot find maps to x = 0 instead of an error.
        /// </summary>
        public double TimeToX(DateTime time)
        {
            int index = _timeScale.FindIndexByTime(time, _viewPort, _dataSource.Candles);
            if (index < 0) return 0;
            return _timeScale.IndexToX(index, _viewPort);
        }

        /// <summary>
        /// Returns DateTime.MinValue when x falls outside the data or the candle slot is empty.
        /// </summary>
        public DateTime XToTime(double x)
        {
            int index = _timeScale.XToIndex(x, _viewPort);
            if (index < 0 || index >= _dataSource.Count) return DateTime.MinValue;
            return _dataSource[index]?.Time ?? DateTime.MinValue;
        }

        public bool ContainsDisplayTime(DateTime time)
        {
            // DateTime.MinValue, the value XToTime returns for a miss, always counts as contained.
            if (time == DateTime.MinValue) return true;
            if (_dataSource.Count == 0) return false;
            // Assumes the candles are in ascending time order. The bounds are inclusive, so the
            // exact first or last candle time counts as inside.
            var first = _dataSource.Candles[0].Time;
            var last = _dataSource.Candles[_dataSource.Count - 1].Time;
            return time >= first && time <= last;
        }

        public Rect MainPlotArea => _layout.MainPlotArea;

        public IReadOnlyList<Rect> SubPlotAreas => _layout.SubPlotAreas;

        public Rect RightAxisArea => _layout.RightAxisArea;

        public IReadOnlyList<Rect> SubRightAxisAreas => _layout.SubRightAxisAreas;

        public Rect BottomAxisArea => _layout.BottomAxisArea;

        public double TotalChartHeight => _layout.TotalChartHeight;

        public bool IsCrosshairVisible { get; set; }

        public Point? CrosshairPosition { get; set; }

        public YAxisCoordinateType CoordinateType => _yAxis.CoordinateType;
    }
}
