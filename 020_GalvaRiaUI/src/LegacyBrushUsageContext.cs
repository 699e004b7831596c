namespace GalvaRia.UI;

/// <summary>
/// Semantic context used when mapping a legacy brush to a GalvaRia color token.
/// </summary>
public enum LegacyBrushUsageContext
{
    /// <summary>
    /// Default is the zero value.
    /// </summary>
    Default,
    Icon,
    Protocol,
}
