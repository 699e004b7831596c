/*
 * Adjustment choices; None is first and so is the default.
 */
namespace GalvaRia.Widgets.Chart.Controls.Menus;

public enum AdjustmentType
{
    None,
    Forward,
    Backward
}
