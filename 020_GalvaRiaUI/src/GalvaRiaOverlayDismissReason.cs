/*
 * Why an overlay closed, with None as the zero default.
 */
namespace GalvaRia.UI;

public enum GalvaRiaOverlayDismissReason
{
    None = 0,
    Programmatic = 1,
    DismissButton = 2,
    EscapeKey = 3,
    BackdropPressed = 4,
    LightDismiss = 5,
}
