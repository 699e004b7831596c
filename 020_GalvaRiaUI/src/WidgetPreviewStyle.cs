namespace GalvaRia.UI;

/// <summary>
/// Widget icon theme style. Most widgets have both Color and Mono versions;
/// Grid, OptionAnalysis, and OrderEntry are monochrome-only.
/// </summary>
public enum WidgetPreviewStyle
{
    /// <summary>
    /// Color is the zero value; mono-only widgets ignore it.
    /// </summary>
    Color,
    Mono,
}
