/*
 * Where a context menu item shows its check mark, if anywhere.
 */
namespace GalvaRia.UI;

public enum FxContextMenuCheckPlacement
{
    None,
    Leading,
    Trailing,
}
