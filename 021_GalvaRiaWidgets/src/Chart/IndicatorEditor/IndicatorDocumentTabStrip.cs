/*
 * Lays out a tab bar with a trailing action control placed directly after the tabs, reserving the
 * action's width first so that the tabs only get whatever width remains. While the panel is
 * attached to the visual tree, it listens to tab bar property changes and starts a new layout pass
 * when the tab bar's desired size, items or selection change. Measure and arrange both re-measure
 * the two children using the same width split, so the arranged layout follows the final size
 * rather than the earlier measure constraint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标文档响应式标签框架
/// </summary>
/// <remarks>
/// 用法：将运行标签与尾部“+”按钮组合在同一条标题栏内。
/// 逻辑：预留尾部操作按钮宽度后先测量标签内容，再使用剩余宽度显示标签；溢出时由标签栏生成更多菜单。
/// 优化：保留长度塌陷后的布局尺寸刷新，确保菜单项与标签重新出现时整条标题栏同步更新。
/// </remarks>
internal sealed class IndicatorDocumentTabStrip : Panel
{
    private readonly FxOverflowTabBar _tabBar;
    private readonly Control _trailingAction;

    /// <summary>
    /// 创建指标文档标题栏
    /// </summary>
    internal IndicatorDocumentTabStrip(
        FxOverflowTabBar tabBar,
        Control trailingAction)
    {
        _tabBar = tabBar ?? throw new ArgumentNullException(nameof(tabBar));
        _trailingAction = trailingAction ?? throw new ArgumentNullException(nameof(trailingAction));
        // Clipping keeps any child content drawn beyond the panel's bounds from spilling into
        // neighbouring controls when the strip is squeezed.
        ClipToBounds = true;
        // The tab bar is added before the trailing action, and both must be children so that they
        // take part in measure and arrange.
        Children.Add(_tabBar);
        Children.Add(_trailingAction);
    }

    /// <summary>
    /// 接入标签栏布局变化
    /// </summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The handler is added on attach and removed on detach, so the subscription exists only
        // while the panel is in the visual tree and is not stacked on repeated attaches.
        _tabBar.PropertyChanged += OnTabBarPropertyChanged;
    }

    /// <summary>
    /// 释放标签栏布局监听
    /// </summary>
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _tabBar.PropertyChanged -= OnTabBarPropertyChanged;
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// 响应标签栏内容与尺寸变化
    /// </summary>
    private void OnTabBarPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // The panel's own desired width is derived from the tab bar's desired width, so changes to
        // its size, items or selection need a fresh measure and arrange of the whole strip.
        if (e.Property == Layoutable.DesiredSizeProperty ||
            e.Property == FxOverflowTabBar.ItemsSourceProperty ||
            e.Property == FxOverflowTabBar.SelectedItemProperty ||
            e.Property == FxOverflowTabBar.SelectedIndexProperty)
        {
            InvalidateMeasure();
            InvalidateArrange();
        }
    }

    /// <summary>
    /// 按操作按钮与标签布局测量标题栏
    /// </summary>
    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Infinite width lets the action report its natural width, which is then reserved before
        // the tabs are measured.
        _trailingAction.Measure(new Avalonia.Size(double.PositiveInfinity, availableSize.Height));
        double actionWidth = ResolveTrailingActionWidth();
        // For example, 300 available with a 40-wide action leaves 260 for the tabs; an infinite
        // width stays infinite, and an action wider than the space leaves the tabs 0.
        double tabWidth = double.IsPositiveInfinity(availableSize.Width)
            ? double.PositiveInfinity
            : Math.Max(0, availableSize.Width - actionWidth);
        _tabBar.Measure(new Avalonia.Size(tabWidth, availableSize.Height));

        double desiredWidth = _tabBar.DesiredSize.Width + actionWidth;
        if (!double.IsPositiveInfinity(availableSize.Width))
        {
            // The sum of the tab and action widths is capped so that the strip never asks for more
            // than a finite available width.
            desiredWidth = Math.Min(desiredWidth, availableSize.Width);
        }

        return new Avalonia.Size(
            desiredWidth,
            Math.Max(_tabBar.DesiredSize.Height, _trailingAction.DesiredSize.Height));
    }

    /// <summary>
    /// 保证尾部操作按钮固定显示并放置标签内容
    /// </summary>
    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        _trailingAction.Measure(new Avalonia.Size(double.PositiveInfinity, finalSize.Height));
        // The action width is capped at the final width, so for a final width of 30 and a 40-wide
        // action, the action gets 30 and the tabs get 0.
        double actionWidth = Math.Min(ResolveTrailingActionWidth(), finalSize.Width);
        double tabWidth = Math.Max(0, finalSize.Width - actionWidth);
        _tabBar.Measure(new Avalonia.Size(tabWidth, finalSize.Height));
        // Tabs are arranged at their desired width when it is smaller than their slot, so the
        // action follows the last tab: for 300 final, 40 action and 120 desired, tabs take 0 to
        // 120 and the action takes 120 to 160.
        double renderedTabWidth = Math.Min(tabWidth, Math.Max(0, _tabBar.DesiredSize.Width));
        _tabBar.Arrange(new Avalonia.Rect(0, 0, renderedTabWidth, finalSize.Height));
        _trailingAction.Arrange(new Avalonia.Rect(
            renderedTabWidth,
            0,
            actionWidth,
            finalSize.Height));
        // The full final size is reported even when the children use less width.
        return finalSize;
    }

    /// <summary>
    /// 解析尾部操作按钮布局宽度
    /// </summary>
    private double ResolveTrailingActionWidth()
    {
        // A hidden action reserves no width, so the tabs may use the entire strip.
        return _trailingAction.IsVisible
            ? _trailingAction.DesiredSize.Width
            : 0;
    }
}
