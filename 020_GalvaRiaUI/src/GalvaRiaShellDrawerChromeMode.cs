/*
 * Drawer chrome: a standard title bar, or content only.
 */
namespace GalvaRia.UI;

public enum GalvaRiaShellDrawerChromeMode
{
    StandardTitleBar,
    ContentOnly,
}
