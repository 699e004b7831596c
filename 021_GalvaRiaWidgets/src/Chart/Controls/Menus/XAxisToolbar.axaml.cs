/*
 * The three adjustment choices; None is zero and so is the default value.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Chart.GridLayout;
using GridLayoutToolbar = GalvaRia.Widgets.Chart.GridLayout.ToolbarView;

namespace GalvaRia.Widgets.Chart.Controls.Menus;

public enum AdjustmentType
{
    None,
    Forward,
    Backward
}
