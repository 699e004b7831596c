/*
 * Draws a tower chart (宝塔线). Each candle's close is compared with a running pair of tower prices,
 * a start and an end, and the bar between them is coloured by whether the close breaks past the
 * end or turns back. DrawRange rebuilds its cached output only when the base class marks it
 * invalid. The rebuild runs AccumulateCandle over the visible range in order, which fills rise and
 * fall wick lists for candles one unit wide or less and a body list otherwise, then turns the wick
 * lists into two stream geometries. The tower fields carry over between candles and between
 * rebuilds, so they are seeded first: by Initialize with a previous close or, while the start is
 * still zero, from the first visible candle's open.
 */
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using GalvaRia.Interface.Chart;
namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 宝塔线图策略，一次性初始化
    /// </summary>
    public class TowerKLineStrategy : AbstractCandleStyleStrategy ,IPreCloseInitializable
    {
        public override string Name => "宝塔线图";

        public override CandleDisplayType DisplayType => CandleDisplayType.Tower;

        public override bool RequiresExtraData => true;

        // 用于合批渲染的临时累加容器
        private readonly List<(Point Start, Point End)> _riseWicks = new(512);
        private readonly List<(Point Start, Point End)> _fallWicks = new(512);
        private readonly List<(Rect Rect, bool IsRise)> _bodiesToDraw = new(512);

        // 宝塔线状态追踪字段
        private double _towerStartClose = 0;
        /// <summary>
        /// Together with the start close above, this bounds the current tower segment;
        /// AccumulateCandle reads and moves both for each candle, and a start of zero is treated as
        /// not yet seeded.
        /// </summary>
        private double _towerEndClose = 0;
        /// <summary>
        /// Close of the candle handled before the current one; it decides the tower direction in
        /// the first case of AccumulateCandle and can also be set from outside through
        /// SetPreviousClose.
        /// </summary>
        private double _prevClose = 0;
        private double _prevPrevClose = 0;

        /// <summary>
        /// Each geometry is null when its wick list was empty, which DrawRange takes as nothing to
        /// draw.
        /// </summary>
        private StreamGeometry _riseWicksGeometry;
        private StreamGeometry _fallWicksGeometry;

        public override void DrawRange(DrawingContext dc, IReadOnlyList<CandleItem> candles, int start, int end, ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
            // The start and end arguments only matter on a rebuild; while the cache stays valid,
            // later calls draw the range already built, whatever indices they pass.
            if (!_isGeometryValid)
            {
                RebuildGeometry(candles, start, end, vp, scale, plotArea);
                _isGeometryValid = true;
            }

            // Wicks are drawn before bodies, so a body paints over any wick at the same place.
            if (_riseWicksGeometry != null)
            {
                dc.DrawGeometry(null, context.WickUpPen, _riseWicksGeometry);
            }
            if (_fallWicksGeometry != null)
            {
                dc.DrawGeometry(null, context.WickDownPen, _fallWicksGeometry);
            }

            foreach (var item in _bodiesToDraw)
            {
                var rect = item.Rect;
                bool isRise = item.IsRise;
                if (isRise)
                {
                    dc.DrawRectangle(context.BodyUpBrush, context.BorderUpPen, rect);
                }
                else
                {
                    dc.DrawRectangle(context.BodyDownBrush, context.BorderDownPen, rect);
                }
            }
        }

        public override void DrawSingle(DrawingContext dc, CandleItem candle, int candleIndex, ViewPort vp, YAxis scale, Rect plotArea, CandleStyleContext context)
        {
            // 宝塔线渲染已摒弃逐个绘制，统一于 DrawRange 合批渲染。
        }

        /// <summary>
        /// 包含逐根K线宝塔线核心计算逻辑的渲染合批构建
        /// </summary>
        private void RebuildGeometry(IReadOnlyList<CandleItem> candles, int start, int end, ViewPort vp, YAxis scale, Rect plotArea)
        {
            // Tower fields are not cleared here, so without a Reset or Invalidate in between, a
            // rebuild continues from the tower left by the last candle of the previous build.
            _riseWicks.Clear();
            _fallWicks.Clear();
            _bodiesToDraw.Clear();

            // Clamping keeps the loop inside the list; a start at or past the end gives an empty
            // loop and null geometries.
            int safeStart = Math.Max(0, start);
            int safeEnd = Math.Min(end, candles.Count);

            // 如果尚未初始化，将第一根K线的开盘价作为起点/终点
            if (_towerStartClose == 0 || double.IsNaN(_towerStartClose))
            {
                // Seeding needs at least one candle; with an empty range the start stays zero and
                // a later rebuild tries again.
                if (safeEnd > safeStart)
                {
                    _towerStartClose = candles[safeStart].Open;
                    _towerEndClose = candles[safeStart].Open;
                }
            }

            for (int i = safeStart; i < safeEnd; i++)
            {
                AccumulateCandle(candles[i], i, candles, vp, scale, plotArea);
            }

            _riseWicksGeometry = CreateWicksGeometry(_riseWicks);
            _fallWicksGeometry = CreateWicksGeometry(_fallWicks);
        }

        /// <summary>
        /// 逐根K线计算宝塔线逻辑
        /// </summary>
        private void AccumulateCandle(CandleItem candle, int candleIndex, IReadOnlyList<CandleItem> allCandles, ViewPort vp, YAxis scale, Rect plotArea)
        {
            // The stick X feeds the thin-line path and the body X the rectangle path; candle width
            // alone picks which one is used.
            double candleWidth = vp.CandleWidth;
            double targetX_Stick = GetWickX(candleIndex, vp);
            double targetX_Body = GetCandleX(candleIndex, vp);

            // Measured against the tower start before this candle moves it; only the second and
            // third cases read it.
            bool isRiseK = candle.Close > _towerStartClose;

            // 第一种情况：当前K线收盘价在宝塔线两端之间
            if ((_towerEndClose > _towerStartClose && _towerEndClose < candle.Close) ||
                (_towerEndClose > candle.Close && _towerEndClose < _towerStartClose))
            {
                // The test above holds when the end lies strictly between the start and this
                // close, so the close overshoots the end on the end's side. Example: start 10, end
                // 12, close 13 gives 10 < 12 < 13 and enters here; close 11 does not.
                bool isRisingTower;
                // Direction normally comes from the previous close against the start; when the two
                // are exactly equal, the strict comparison would say falling, so an end above the
                // start decides rising instead.
                if (Math.Abs(_prevClose - _towerStartClose) == 0 && _towerEndClose > _towerStartClose)
                {
                    isRisingTower = true;
                }
                else
                {
                    isRisingTower = _prevClose > _towerStartClose; // 同向塔
                }

                // At one unit or less a rectangle would be no wider than a line, so the candle
                // becomes two vertical segments at the stick X.
                if (candleWidth <= 1)
                {
                    // Rising: the close-to-end segment takes the rise colour and the end-to-start
                    // segment the fall colour; a falling tower swaps both colours.
                    if (isRisingTower)
                    {
                        double y1 = scale.PriceToY(candle.Close);
                        double y2 = scale.PriceToY(_towerEndClose);
                        var (p1, p2) = ChartHelpers.FixStraightLinePoints(new Point(targetX_Stick + plotArea.Left, y1 + plotArea.Top), new Point(targetX_Stick + plotArea.Left, y2 + plotArea.Top), 1);
                        _riseWicks.Add((p1, p2));

                        double y3 = scale.PriceToY(_towerEndClose);
                        double y4 = scale.PriceToY(_towerStartClose);
                        var (p3, p4) = ChartHelpers.FixStraightLinePoints(new Point(targetX_Stick + plotArea.Left, y3 + plotArea.Top), new Point(targetX_Stick + plotArea.Left, y4 + plotArea.Top), 1);
                        _fallWicks.Add((p3, p4));
                    }
                    else
                    {
                        double y5 = scale.PriceToY(_towerEndClose);
                        double y6 = scale.PriceToY(candle.Close);
                        var (p5, p6) = ChartHelpers.FixStraightLinePoints(new Point(targetX_Stick + plotArea.Left, y5 + plotArea.Top), new Point(targetX_Stick + plotArea.Left, y6 + plotArea.Top), 1);
                        _fallWicks.Add((p5, p6));

                        double y7 = scale.PriceToY(_towerStartClose);
                        double y8 = scale.PriceToY(_towerEndClose);
                        var (p7, p8) = ChartHelpers.FixStraightLinePoints(new Point(targetX_Stick + plotArea.Left, y7 + plotArea.Top), new Point(targetX_Stick + plotArea.Left, y8 + plotArea.Top), 1);
                        _riseWicks.Add((p7, p8));
                    }
                }
                else
                {
                    // 拆分双色矩形
                    if (isRisingTower)
                    {
                        // Example with start 10, end 12, close 13 and previous close 12: rising,
                        // so 13 to 12 becomes a rise body and 12 to 10 a fall body; the update
                        // below then moves the start to 13 and keeps the end at 12.
                        AddBody(targetX_Body, scale.PriceToY(candle.Close), scale.PriceToY(_towerEndClose), candleWidth, true, plotArea);
                        AddBody(targetX_Body, scale.PriceToY(_towerEndClose), scale.PriceToY(_towerStartClose), candleWidth, false, plotArea);
                    }
                    else
                    {
                        AddBody(targetX_Body, scale.PriceToY(_towerEndClose), scale.PriceToY(candle.Close), candleWidth, false, plotArea);
                        AddBody(targetX_Body, scale.PriceToY(_towerStartClose), scale.PriceToY(_towerEndClose), candleWidth, true, plotArea);
                    }
                }
                // 更新塔顶/塔底
                if (isRisingTower)
                {
                    if (candle.Close > _towerEndClose) _towerStartClose = candle.Close;
                    else _towerEndClose = candle.Close;
                }
                else
                {
                    if (candle.Close < _towerEndClose) _towerStartClose = candle.Close;
                    else _towerEndClose = candle.Close;
                }
            }
            // 第二种情况：当前K线收盘价不在宝塔线两端之间
            else if (candleWidth <= 1)
            {
                // Reached when the end is not strictly between start and close; the segment always
                // spans start to close, and isRiseK only orders the two Y values.
                double top, bottom;
                if (isRiseK)
                {
                    top = scale.PriceToY(candle.Close);
                    bottom = scale.PriceToY(_towerStartClose);
                }
                else
                {
                    top = scale.PriceToY(_towerStartClose);
                    bottom = scale.PriceToY(candle.Close);
                }
                var (p1, p2) = ChartHelpers.FixStraightLinePoints(new Point(targetX_Stick + plotArea.Left, top + plotArea.Top), new Point(targetX_Stick + plotArea.Left, bottom + plotArea.Top), 1);

                if (isRiseK)
                {
                    // A rising bar is still drawn in the falling colour unless it closes above the
                    // tower end, and then only the end close moves. A rising line drawn as rising
                    // moves the tower start, and the old start becomes the end.
                    if (candle.Close <= _towerEndClose)
                    {
                        _fallWicks.Add((p1, p2));
                        _towerEndClose = candle.Close;
                    }
                    else
                    {
                        _riseWicks.Add((p1, p2));
                        _towerEndClose = _towerStartClose;
                        _towerStartClose = candle.Close;
                    }
                }
                else
                {
                    // A falling close at or above the end is drawn rising and only the end follows
                    // it. Example: start 10, end 8, close 9 gives a rise wick and end 9. Below the
                    // end it draws falling, the old start becomes the end and the close the new
                    // start.
                    if (candle.Close >= _towerEndClose)
                    {
                        _riseWicks.Add((p1, p2));
                        _towerEndClose = candle.Close;
                    }
                    else
                    {
                        _fallWicks.Add((p1, p2));
                        _towerEndClose = _towerStartClose;
                        _towerStartClose = candle.Close;
                    }
                }
            }
            else
            {
                // Same choices as the thin case above, but drawn as a body spanning start to close
                // instead of a wick.
                double top, bottom;
                if (isRiseK)
                {
                    top = scale.PriceToY(candle.Close);
                    bottom = scale.PriceToY(_towerStartClose);
                }
                else
                {
                    top = scale.PriceToY(_towerStartClose);
                    bottom = scale.PriceToY(candle.Close);
                }

                // Example: start 10, end 12, close 11 misses the first case, since 12 is not
                // between 10 and 11. It rises against the start but not above the end, so it is
                // drawn as a fall body and the end becomes 11.
                if (isRiseK)
                {
                    if (candle.Close <= _towerEndClose)
                    {
                        AddBody(targetX_Body, top, bottom, candleWidth, false, plotArea);
                        _towerEndClose = candle.Close;
                    }
                    else
                    {
                        AddBody(targetX_Body, top, bottom, candleWidth, true, plotArea);
                        // The old start becomes the end and the close the new start; the inner
                        // test repeats the enclosing condition, so the start always moves here.
                        double temp = _towerStartClose;
                        if (candle.Close > _towerEndClose)
                        {
                            _towerStartClose = candle.Close;
                        }
                        _towerEndClose = temp;
                    }
                }
                else
                {
                    if (candle.Close >= _towerEndClose)
                    {
                        AddBody(targetX_Body, top, bottom, candleWidth, true, plotArea);
                        _towerEndClose = candle.Close;
                    }
                    else
                    {
                        AddBody(targetX_Body, top, bottom, candleWidth, false, plotArea);
                        double temp = _towerStartClose;
                        if (candle.Close < _towerEndClose)
                        {
                            _towerStartClose = candle.Close;
                        }
                        _towerEndClose = temp;
                    }
                }
            }

            // The history shifts only after every case has read the earlier value.
            _prevPrevClose = _prevClose;
            _prevClose = candle.Close;
        }

        private void AddBody(double stickLeft, double bodyTopY, double bodyBottomY, double candleWidth, bool isRise, Rect plotArea)
        {
            // Height is the signed distance between the two Y values; a near-zero span, such as a
            // close equal to a tower price, becomes 1 so the body still shows.
            double height = bodyBottomY - bodyTopY;
            if (Math.Abs(height) < 0.001) height = 1;

            // Rise bodies sit 0.3 to the right of fall bodies drawn at the same X.
            double bodyX = isRise ? (stickLeft + 0.3) : stickLeft;
            Point startP = new Point(bodyX + plotArea.Left, bodyTopY + plotArea.Top);
            Point endP = new Point(bodyX + plotArea.Left + candleWidth, bodyTopY + height + plotArea.Top);

            startP = new Point(ChartHelpers.fix_delta_value(startP.X), ChartHelpers.fix_delta_value(startP.Y));
            endP = new Point(ChartHelpers.fix_delta_x_value(endP.X), ChartHelpers.fix_delta_value(endP.Y));

            var rect = new Rect(startP, endP);
            // Each body keeps its colour flag, so DrawRange picks brush and pen without
            // recomputing the tower.
            _bodiesToDraw.Add((rect, isRise));
        }

        private static StreamGeometry CreateWicksGeometry(List<(Point Start, Point End)> wicks)
        {
            if (wicks.Count == 0) return null;
            var geom = new StreamGeometry();
            using (var ctx = geom.Open())
            {
                foreach (var wick in wicks)
                {
                    // Each wick is its own open, unfilled figure, so separate segments are never
                    // joined into one path.
                    ctx.BeginFigure(wick.Start, false);
                    ctx.LineTo(wick.End);
                    ctx.EndFigure(false);
                }
            }
            return geom;
        }
        public override void Reset()
        {
            // This calls the base Invalidate, not the override, so the cached wick geometries are
            // kept while the tower state is zeroed; a later rebuild then reseeds from the first
            // visible open.
            base.Invalidate();
            _towerStartClose = 0;
            _towerEndClose = 0;
            _prevClose = 0;
            _prevPrevClose = 0;
        }
        public override void Invalidate()
        {
            base.Invalidate();
            // Unlike Reset, this also drops the wick geometries; any seed from Initialize is
            // zeroed as well, so it has to be called again if the previous close should start the
            // tower.
            _riseWicksGeometry = null;
            _fallWicksGeometry = null;
            _towerStartClose = 0;
            _towerEndClose = 0;
            _prevClose = 0;
            _prevPrevClose = 0;
        }

        public void Initialize(double preClose)
        { 
            // NaN leaves the state as it was, so a rebuild falls back to the first open if nothing
            // else seeded it.
            if (double	.IsNaN(preClose)) return;
            // With start and end equal, the first candle can never meet the first case, so the
            // second or third case opens the tower from this close to the candle's close.
            _towerStartClose = preClose;
            _towerEndClose = preClose;
            _prevClose = preClose;
            _prevPrevClose = preClose;
        }

        public void SetPreviousClose(double prevClose)
        {
            // Only the previous close changes, which affects the direction choice of the first
            // case for the next candle; tower start and end stay as they are.
            this._prevClose = prevClose;
        }
    }
}
