/*
 * Which window edge a drawer is placed along.
 */
namespace GalvaRia.UI;

public enum FxDrawerPlacement
{
    Left,
    Right,
    Top,
    Bottom,
}
