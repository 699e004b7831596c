/*
 * Enums for mouse wheel direction and left-button action kinds.
 */
namespace GalvaRia.Interface.Cbas;

public enum CbasMouseWheelDirection
{
    None,
    Down,
    Up
}

public enum CbasMouseLeftAction
{
    None,
    Click,
    DoubleClick,
    ContinuousRoll,
    Hover
}
