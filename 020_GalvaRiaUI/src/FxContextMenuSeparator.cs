/*
 * Draws a thin, non-interactive divider line as the header of a menu item, inset from the menu
 * edges.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia;

namespace GalvaRia.UI;

public class FxContextMenuSeparator : FxMenuItem
{
    /// <summary>分隔线左右内缩，与菜单内容区落点对齐。</summary>
    private const double LineHorizontalMargin = 12;

    /// <summary>分隔线上下内缩，避免贴住相邻选项。</summary>
    private const double LineVerticalMargin = 6;

    /// <summary>分隔线线宽。</summary>
    private const double LineHeight = 0.5;

    public FxContextMenuSeparator()
    {
        Classes.Add(SeparatorHostClass);
        // Hit testing, focus and the enabled state are all turned off, so pointer and keyboard
        // navigation pass over the separator, and StaysOpenOnClick keeps the menu open.
        IsHitTestVisible = false;
        Focusable = false;
        IsEnabled = false;
        StaysOpenOnClick = true;
        Padding = new Thickness(0);
        MinHeight = 0;
        MinWidth = 0;
        Header = CreateLine();
    }

    private static Border CreateLine()
    {
        var border = new Border
        {
            Height = LineHeight,
            // 左右统一内缩 12dp、上下 6dp，与菜单内容区/选项文字落点对齐。
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(LineHorizontalMargin, LineVerticalMargin)
        };
        // The line colour comes from a binding to the Brush.Divider08 resource.
        border.BindBackgroundBrush("Brush.Divider08");
        return border;
    }
}
