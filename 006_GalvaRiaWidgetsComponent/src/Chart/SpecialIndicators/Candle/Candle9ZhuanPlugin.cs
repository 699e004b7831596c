/*
 * Draws nine-reversal counts as text labels on candles in the main chart. Render reads the candles
 * from the data provider and, when the plugin is dirty or the candle count has changed, recomputes
 * the rise and fall count arrays from closing prices through NineReversalAlgorithm. It then walks
 * the visible index range and draws each nonzero count centred on its candle, with rise counts
 * above the high and fall counts below the low. A count of 9 is drawn larger and in the candle
 * rise or fall brush, and other counts share one theme brush.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.SpecialIndicators.Algorithms;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;

/// <summary>
/// K线九转指标插件。
/// 使用 NineReversalAlgorithm 计算上涨/下跌数值，渲染在 K 线蜡烛上。
/// </summary>
public class Candle9ZhuanPlugin : SpecialIndicatorPluginBase
{
    /// <summary>
    /// Rise text is placed with its top 32 units above the high's y so it clears the wick, while
    /// fall text starts 12 units below the low.
    /// </summary>
    private const double RiseOffsetY = 32.0;
    private const double FallOffsetY = 12.0;

    private int[] _riseData = [];
    private int[] _fallData = [];

    public override string IndicatorId => IndicatorIds.Candle9ZhuanIndicatorId;

    public override string IndicatorName => "神奇九转";

    public override bool IsMainIndicator => true;

    /// <summary>
    /// Reports a zero range because the labels are positioned from candle highs and lows on the
    /// existing price axis.
    /// </summary>
    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        min = 0;
        max = 0;
    }

    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        if (!ctx.IsMainChart || ViewContext is null)
        {
            return;
        }

        if (DataProvider is not ICandleDataProvider candleDataProvider)
        {
            return;
        }

        IReadOnlyList<CandleItem> candles = candleDataProvider.Candles;
        if (candles.Count == 0)
        {
            return;
        }

        // This must run before the loop so the count arrays line up index by index with the
        // candles.
        EnsureCalculated(candles);

        int visibleStart = ViewContext.VisibleStartIndex;
        int visibleEnd = ViewContext.VisibleEndIndex;
        double plotLeft = ctx.PlotArea.Left;
        double plotTop = ctx.PlotArea.Top;

        // The loop is bounded by the candle count as well, in case the visible end index lies past
        // the last candle.
        for (int kLineIndex = visibleStart; kLineIndex <= visibleEnd && kLineIndex < candles.Count; kLineIndex++)
        {
            // IndexToX is relative to the plot area, so Left is added, and centres outside the
            // plot are skipped.
            double kCenterX = ViewContext.IndexToX(kLineIndex) + plotLeft;
            if (kCenterX < ctx.PlotArea.Left || kCenterX > ctx.PlotArea.Right)
            {
                continue;
            }

            if (kLineIndex < _riseData.Length && _riseData[kLineIndex] > 0)
            {
                FormattedText rText = CreateText(
                    _riseData[kLineIndex].ToString(),
                    GetFontSize(_riseData[kLineIndex]),
                    GetTextBrush(_riseData[kLineIndex], true));
                double rY = ViewContext.PriceToY(candles[kLineIndex].High) + plotTop - RiseOffsetY;
                // Subtracting half the text width centres the label on the candle.
                dc.DrawText(rText, new Point(kCenterX - rText.Width / 2.0, rY));
            }

            if (kLineIndex < _fallData.Length && _fallData[kLineIndex] > 0)
            {
                FormattedText fText = CreateText(
                    _fallData[kLineIndex].ToString(),
                    GetFontSize(_fallData[kLineIndex]),
                    GetTextBrush(_fallData[kLineIndex], false));
                double fY = ViewContext.PriceToY(candles[kLineIndex].Low) + plotTop + FallOffsetY;
                dc.DrawText(fText, new Point(kCenterX - fText.Width / 2.0, fY));
            }
        }
    }

    private void EnsureCalculated(IReadOnlyList<CandleItem> candles)
    {
        // The arrays are reused only when the plugin is not dirty and their length still matches.
        // Any change in candle count, such as an appended candle, forces a full recompute.
        if (!IsDirty && _riseData.Length == candles.Count)
        {
            return;
        }

        double[] closes = new double[candles.Count];
        for (int index = 0; index < candles.Count; index++)
        {
            closes[index] = candles[index].Close;
        }

        _riseData = NineReversalAlgorithm.CalcRiseData(closes, false);
        _fallData = NineReversalAlgorithm.CalcFallData(closes, false);
        IsDirty = false;
    }

    private static double GetFontSize(int value)
    {
        // Counts are one unit smaller than the theme's smallest font and 9 is two units larger;
        // with a smallest font of 10, counts 1 to 8 use 9 and 9 uses 11.
        double baseFontSize = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.FontKeys.Smallest] - 1;
        return value == 9 ? baseFontSize + 2 : baseFontSize;
    }

    private static IBrush GetTextBrush(int value, bool isRise)
    {
        if (value == 9)
        {
            return isRise
                ? GalvaRia.UI.Themes.Brushes["Brush.CandleRise"]
                : GalvaRia.UI.Themes.Brushes["Brush.CandleFall"];
        }

        return GalvaRia.UI.Themes.Brushes["Brush.NewTrend1"];
    }
}
