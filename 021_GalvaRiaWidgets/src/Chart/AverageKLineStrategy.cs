/*
 * Draws a smoothed candle for each bar. Its open is the midpoint of the previous smoothed open and
 * close, and its close is the mean of the bar's four prices. Because each bar depends on the one
 * before it, DrawRange clears the carried state and walks every candle from index 0. The walk
 * updates the state for all bars but adds only those from the visible start to the batch.
 * DrawSingle uses whatever state the last pass left and does not advance it, and HistoricalState
 * lets code in the same assembly read or restore that pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 平均K线策略
    /// 
    /// 平均K线策略是一种简化的K线展示形式，它将每个时间周期内的开盘价、收盘价、最高价和最低价进行平均，形成一个新的K线。
    /// 
    /// </summary>
    public class AverageKLineStrategy : AbstractCandleStyleStrategy
    {
        public override string Name => "平均K线";
        public override CandleDisplayType DisplayType => CandleDisplayType.Average;
        public override bool RequiresExtraData => true;
        #region 平均线数据缓存

        /// <summary>
        /// Smoothed open and close of the last processed bar. A close of zero stands for "no
        /// previous bar".
        /// </summary>
        private double _previewOpenPrice = 0;
        private double _previewClosePrice = 0;

        internal (double OpenPrice, double ClosePrice) HistoricalState
        {
            get => (_previewOpenPrice, _previewClosePrice);
            set
            {
                (_previewOpenPrice, _previewClosePrice) = value;
            }
        }

        #endregion
        public override void DrawRange(DrawingContext dc, IReadOnlyList<CandleItem> candles,
           int start, int end, ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
            _previewOpenPrice = 0;
            _previewClosePrice = 0;

            // The calculation starts at 0 rather than start, so the first visible bar's open
            // reflects all earlier bars.
            DrawRecentRange(dc, candles, 0, start, end, vp, scale, plotArea, context);
        }

        internal void DrawRecentRange(DrawingContext dc, IReadOnlyList<CandleItem> candles,
            int calculationStart, int visibleStart, int end, ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
            using var batch = new CandleGeometryBatch(context, DisplayType);

            int start = Math.Max(0, calculationStart);
            end = Math.Min(end, candles.Count);

            for (int i = start; i < end; i++)
            {
                var candle = candles[i];

                var (open, close) = CalculateAverage(candle);
                // The state is updated before the visibility check, so hidden earlier bars still
                // feed the next bar.
                _previewOpenPrice = open;
                _previewClosePrice = close;

                if (i < Math.Max(0, visibleStart))
                {
                    continue;
                }
                AddAverage(batch, candle, open, close, i, vp, scale, plotArea);
            }
            batch.Draw(dc, context);
        }

        public override void DrawSingle(DrawingContext dc, CandleItem candle, int candleIndex,
            ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
            // The open comes from the state left by the latest range pass or Invalidate, not from
            // the bar before candleIndex.
            var (open, close) = CalculateAverage(candle);
            using var batch = new CandleGeometryBatch(context, DisplayType);
            AddAverage(batch, candle, open, close, candleIndex, vp, scale, plotArea);
            batch.Draw(dc, context);
        }

        /// <summary>
        /// For example, a first bar with O10 H14 L8 C12 gives open 10 (no previous close) and close
        /// 11. A next bar with O11 H13 L10 C12 gives open (10+11)/2 = 10.5 and close 11.5. A real
        /// previous close of exactly 0 is treated like having no previous bar.
        /// </summary>
        private (double Open, double Close) CalculateAverage(CandleItem candle)
        {
            return (
                // 平均K线的开盘价 = (前一周期收盘价 + 前一周期开盘价) / 2
                _previewClosePrice == 0 ? candle.Open : (_previewOpenPrice + _previewClosePrice) / 2,

                // 平均K线的收盘价 = (当前周期开盘价 + 当前周期最高价 + 当前周期最低价 + 当前周期收盘价) / 4
                (candle.Open + candle.Close + candle.High + candle.Low) / 4
            );
        }

        private static void AddAverage(
            CandleGeometryBatch batch,
            CandleItem candle,
            double open,
            double close,
            int index,
            ViewPort vp,
            YAxis scale,
            Rect plotArea)
        {
            // When the smoothed body is flat within CompareOffset, the direction comes from the
            // raw candle's IsUp.
            bool isUp = Math.Abs(close - open) < ChartHelpers.CompareOffset ? candle.IsUp : close > open;
            // 方法3:确保最高价包含平均K线的收盘价和开盘价
            double high = Math.Max(candle.High, Math.Max(open, close));

            // 方法4:确保最低价包含平均K线的收盘价和开盘价
            double low = Math.Min(candle.Low, Math.Min(open, close));

            batch.Add(open, high, low, close, isUp, index, vp, scale, plotArea);
        }

        public override void Invalidate()
        {
            base.Invalidate();
            _previewOpenPrice = 0;
            // With the close at zero, the next bar takes its raw open.
            _previewClosePrice = 0;
        }

        public override void Reset()
        {
            Invalidate();
        }
    }
}
