/*
 * Where an item shows its check mark, if anywhere.
 */
namespace GalvaRia.UI;

public enum FxItemCheckPlacement
{
    None,
    Leading,
    Trailing,
}
