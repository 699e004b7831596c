/*
 * Draws a price label at the highest high and the lowest low among the candles currently visible
 * in the main chart panel. Render first requires the main chart, a view context and a candle data
 * provider. It then scans only the visible index range for both extremes and maps each bar index
 * and price to pixels through the view context, offset by the plot area. A mark is skipped when
 * its x falls outside the plot area. Otherwise the label, an arrow plus the price formatted for
 * the current security, is drawn beside the point and clamped inside the plot area. The plugin
 * keeps no state between renders.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalvaRia.Widgets.Component.Chart
{
    /// <summary>
    /// 봉차트에서 현재 표시 범위의 최고가/최저가 위치에 가격 정보를 표시하는 플러그인
    /// </summary>
    public class CandleMarkPlugin : IChartPlugin
    {
        public ChartPluginType PluginType => ChartPluginType.CandleTitle;
        public IChartDataProvider? DataProvider { get; set; }
        public IChartViewContext? ViewContext { get; set; }
        public IOverlayUIContainer? OverlayUIContainer { get; set; }
        /// <summary>
        /// Declares the main panel as its render scope, but Render still checks ctx.IsMainChart
        /// itself before drawing.
        /// </summary>
        public ChartRenderScope RenderScope => ChartRenderScope.MainPanel;
        /// <summary>
        /// No host events are requested, so ReceiveHostEvent does nothing and both marks are
        /// recomputed from scratch on every Render call.
        /// </summary>
        public IReadOnlyList<ChartEventType> NeededEvents { get; } = [];

        private ChartNotifyHostHandler? _notifyHost;
        public event ChartNotifyHostHandler? NotifyHost { add => _notifyHost += value; remove => _notifyHost -= value; }

        /// <summary>
        /// Horizontal gap in pixels between the extreme's x position and the start of its label.
        /// </summary>
        private const double TextOffset = 6;

        public void OnAttached() { }
        public void OnDetached() { }
        public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args) { }

        public void Render(DrawingContext dc, ChartRenderContext ctx)
        {
            // A view context is needed for index/price to pixel mapping, and only a candle
            // provider exposes High/Low; any other provider draws nothing.
            if (!ctx.IsMainChart || ViewContext is null || DataProvider is not ICandleDataProvider candleProvider)
                return;

            IReadOnlyList<CandleItem> candles = candleProvider.Candles;
            if (candles.Count == 0)
                return;

            // Fails when the visible range does not overlap the candle list, so nothing is drawn.
            if (!TryFindExtremes(candles, out int highIdx, out double highPrice, out int lowIdx, out double lowPrice))
                return;

            // IndexToX and PriceToY results are shifted by PlotArea.Left/Top, so they are treated
            // as positions relative to the plot area.
            double highX = ctx.PlotArea.Left + ViewContext.IndexToX(highIdx);
            double highY = ViewContext.PriceToY(highPrice) + ctx.PlotArea.Top;

            double lowX = ctx.PlotArea.Left + ViewContext.IndexToX(lowIdx);
            double lowY = ViewContext.PriceToY(lowPrice) + ctx.PlotArea.Top;

            // The security is passed through to price formatting so the label uses that
            // instrument's display precision.
            Security security = DataProvider.CurrentSecurity;

            // 최고가 마크: 비봉 점 우측에 가격 텍스트
            if (IsMarkAnchorVisible(ctx, highX))
                DrawPriceMark(dc, ctx, highX, highY, highPrice, security);

            // Each mark is tested on its own, so the low label can be drawn while the high label
            // is off screen, or the reverse.
            if (IsMarkAnchorVisible(ctx, lowX))
                DrawPriceMark(dc, ctx, lowX, lowY, lowPrice, security);
        }

        private static void DrawPriceMark(DrawingContext dc, ChartRenderContext ctx,
            double x, double y, double price, Security? security)
        {
            // The leading arrow points left, back toward the candle, because the text is placed to
            // the right of the anchor point.
            string text = $"← {FormatPrice(price, security!)}";
            var typeface = new Typeface(Themes.Fonts.DefaultFontFamily);
            var font = Themes.Fonts[FontKeys.Smallest];
            var brush = Themes.Brushes["Brush.TextPrimary"]!;
            var ft = new FormattedText(text, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, font, brush);

            // 텍스트 위치: 봉 우측 + 오프셋, 봉 세로 중앙
            double textX = x + TextOffset;
            // Centers the text vertically on the price; for example, with y = 100 and a text
            // height of 14, textY becomes 93.
            double textY = y - ft.Height / 2;

            // 플롯 영역 경계 클램핑
            if (textX < ctx.PlotArea.Left) textX = ctx.PlotArea.Left;
            // Pushes the label left so its right edge meets the boundary. For example, Right =
            // 500, x = 480 and width 60 give textX 486, then 440. Because this runs after the left
            // clamp, a label wider than the plot area ends up aligned to the right edge.
            if (textX + ft.Width > ctx.PlotArea.Right) textX = ctx.PlotArea.Right - ft.Width;
            if (textY < ctx.PlotArea.Top) textY = ctx.PlotArea.Top;
            if (textY + ft.Height > ctx.PlotArea.Bottom) textY = ctx.PlotArea.Bottom - ft.Height;

            dc.DrawText(ft, new Point(textX, textY));
        }

        /// <summary>
        /// 현재 표시 범위 내 최고가/최저가의 봉 인덱스와 가격을 찾음
        /// </summary>
        private bool TryFindExtremes(IReadOnlyList<CandleItem> candles,
            out int highIdx, out double highPrice, out int lowIdx, out double lowPrice)
        {
            // The sentinels ensure that the first in-range candle always replaces them, unless its
            // values are NaN.
            highIdx = lowIdx = -1;
            highPrice = double.MinValue;
            lowPrice = double.MaxValue;

            // Clamps the view's range to valid list indices; for example, a visible range of
            // -5..250 over 200 candles becomes 0..199.
            int startIdx = Math.Max(0, ViewContext!.VisibleStartIndex);
            int endIdx = Math.Min(candles.Count - 1, ViewContext.VisibleEndIndex);
            if (startIdx > endIdx) return false;

            for (int i = startIdx; i <= endIdx; i++)
            {
                var candle = candles[i];
                // Strict comparisons keep the earliest (leftmost) candle when several share the
                // same extreme price.
                if (candle.High > highPrice) { highPrice = candle.High; highIdx = i; }
                if (candle.Low < lowPrice) { lowPrice = candle.Low; lowIdx = i; }
            }

            // If every candle in range has NaN High/Low, no comparison succeeds, the indices stay
            // -1, and the method reports failure.
            return highIdx >= 0 && lowIdx >= 0;
        }

        /// <summary>
        /// 차트가 현재 페인 너비보다 길어 확대된 상태에서는 price view 좌표가 음수가 될 수 있다.
        /// 화면 밖 anchor는 좌표를 음수로 클램핑하지 말고 렌더하지 않아야 0,0 고정선이 생기지 않는다.
        /// </summary>
        private static bool IsMarkAnchorVisible(ChartRenderContext ctx, double x)
        {
            // Both edges are inclusive, so an anchor exactly on the plot boundary is still drawn.
            return x >= ctx.PlotArea.Left && x <= ctx.PlotArea.Right;
        }

        private static string FormatPrice(double price, Security security)
        {
            return CodeDecimalHelper.FormatDisplayPrice(security, price);
        }
    }
}
