/*
 * Axis placement options: hidden, left, right or both sides.
 */
namespace GalvaRia.Interface.Chart;

public enum AxisPosition
{
    Hide,
    Left,
    Right,
    DoubleSide
}
