/*
 * Toast severities, which start at zero, unlike the matching overlay tones.
 */
namespace GalvaRia.UI;

public enum GalvaRiaToastKind
{
    Info,
    Success,
    Warning,
    Error,
}
