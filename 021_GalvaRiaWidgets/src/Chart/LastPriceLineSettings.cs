/*
 * Copies the last-price-line options from a ChartDisplaySettings object into an init-only object
 * exposed through ILastPriceLineSettings, so later edits to the source do not reach it.
 */
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 最新价线不可变设置快照，避免引用会被设置页原地修改的 UI settings 对象。
/// </summary>
internal sealed class LastPriceLineSettings : ILastPriceLineSettings
{
    public bool ShowLastPriceLine { get; init; }
    public string LastPriceLineColorKey { get; init; }
    public double LastPriceLineWidth { get; init; }
    public DrawingDashStyle LastPriceLineDashStyle { get; init; }
    public double LastPriceLineOpacity { get; init; }

    public static LastPriceLineSettings FromDisplaySettings(ChartDisplaySettings settings)
    {
        return new LastPriceLineSettings
        {
            ShowLastPriceLine = settings.ShowLastPriceLine,
            LastPriceLineColorKey = string.IsNullOrWhiteSpace(settings.LastPriceLineColorKey)
                ? "Brush.Cyan5"
                : settings.LastPriceLineColorKey,
            LastPriceLineWidth = settings.LastPriceLineWidth,
            LastPriceLineDashStyle = settings.LastPriceLineDashStyle,
            LastPriceLineOpacity = settings.LastPriceLineOpacity
        };
    }
}
