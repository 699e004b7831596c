namespace GalvaRia.CompositeControl.Settings.Chart;

/// <summary>
/// Colour overrides of one candle display type, stored in <see cref="ChartDisplaySettings.CandleStyles"/>.
/// Each value is a brush key or colour text; null means the theme colour is used.
/// </summary>
public sealed class CandleStyleSetting
{
    public string? BodyUpColor { get; set; }
    public string? BodyDownColor { get; set; }
    public string? BorderUpColor { get; set; }
    public string? BorderDownColor { get; set; }
    public string? WickUpColor { get; set; }
    public string? WickDownColor { get; set; }
    public string? LineColor { get; set; }
    public string? AreaFillColor { get; set; }
    public string? BaseLineTopLineColor { get; set; }
    public string? BaseLineBottomLineColor { get; set; }
    public string? BaseLineTopFillColor { get; set; }
    public string? BaseLineBottomFillColor { get; set; }
    public string? BaseLineReferenceColor { get; set; }

    public CandleStyleSetting Clone() => (CandleStyleSetting)MemberwiseClone();

    /// <summary>True when no colour is overridden, so the entry can be dropped.</summary>
    public bool IsEmpty() =>
        string.IsNullOrEmpty(BodyUpColor) && string.IsNullOrEmpty(BodyDownColor)
        && string.IsNullOrEmpty(BorderUpColor) && string.IsNullOrEmpty(BorderDownColor)
        && string.IsNullOrEmpty(WickUpColor) && string.IsNullOrEmpty(WickDownColor)
        && string.IsNullOrEmpty(LineColor) && string.IsNullOrEmpty(AreaFillColor)
        && string.IsNullOrEmpty(BaseLineTopLineColor) && string.IsNullOrEmpty(BaseLineBottomLineColor)
        && string.IsNullOrEmpty(BaseLineTopFillColor) && string.IsNullOrEmpty(BaseLineBottomFillColor)
        && string.IsNullOrEmpty(BaseLineReferenceColor);
}
