/*
 * Special horizontal grid lines; PreClose is the default.
 */
namespace GalvaRia.Widgets.Chart;

public enum SpecialGridLineType
{
    PreClose,
    LimitUp,
    LimitDown
}
