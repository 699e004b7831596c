/*
 * Context menu styles, with a transparent form and a transparent submenu form.
 */
namespace GalvaRia.UI;

public enum FxContextMenuVariant
{
    Default,
    Transparent,
    TransparentSubmenu,
}
