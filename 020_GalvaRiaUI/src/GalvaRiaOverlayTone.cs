namespace GalvaRia.UI;

/// <summary>
/// Semantic tone for overlay-driven shell panels.
/// </summary>
public enum GalvaRiaOverlayTone
{
    /// <summary>
    /// Neutral is the zero value; the other tones match GalvaRiaToastKind.
    /// </summary>
    Neutral,
    Info,
    Success,
    Warning,
    Error,
}
