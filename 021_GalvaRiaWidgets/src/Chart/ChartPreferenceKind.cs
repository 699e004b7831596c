namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Classifies persisted chart concerns without changing the existing preference key formats.
/// </summary>
public enum ChartPreferenceKind
{
    /// <summary>
    /// Time-based line and mountain chart preferences.
    /// </summary>
    Trend,

    /// <summary>
    /// Candlestick chart preferences and candle indicator profiles.
    /// </summary>
    Candle
}
