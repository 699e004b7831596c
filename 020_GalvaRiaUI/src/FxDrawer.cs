/*
 * In-area overlay whose surface is a fixed-width panel docked to the right at full height.
 * DrawerWidth is copied to Surface.Width in the constructor and again on every later change.
 */
using Avalonia;
using Avalonia.Layout;
using GalvaRia.UI.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 区域内抽屉：遮罩盖住所在区域，右侧显示固定宽度的面板；按遮罩不关闭，以免误触丢失编辑内容。
/// </summary>
public class FxDrawer : FxInPlaceOverlay
{
    public static readonly StyledProperty<double> DrawerWidthProperty =
        AvaloniaProperty.Register<FxDrawer, double>(nameof(DrawerWidth), 320d);

    static FxDrawer()
    {
        // The constructor copies only the initial width; this handler keeps Surface.Width
        // following styled or bound changes.
        DrawerWidthProperty.Changed.AddClassHandler<FxDrawer>((drawer, e) => drawer.Surface.Width = (double)e.NewValue!);
    }

    public FxDrawer()
    {
        Surface.Width = DrawerWidth;
        Surface.HorizontalAlignment = HorizontalAlignment.Right;
        Surface.VerticalAlignment = VerticalAlignment.Stretch;
    }

    public double DrawerWidth
    {
        get => GetValue(DrawerWidthProperty);
        set => SetValue(DrawerWidthProperty, value);
    }
}
