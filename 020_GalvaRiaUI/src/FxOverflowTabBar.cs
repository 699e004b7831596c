/*
 * Implements a horizontal, single-selection tab bar that builds one tab per item in ItemsSource
 * and moves the tabs that do not fit into a popup opened from a trailing overflow button. The bar
 * keeps a list of TabItemHost controls in source order. TabItemsPanel measures and arranges them,
 * decides how many leading tabs are shown, and posts OnVisibleItemsChanged so the overflow button
 * and an open popup follow. SelectedItem and SelectedIndex are kept in step through a shared sync
 * flag, and a source change or a change to a build-affecting property recreates every tab, while
 * style properties only restyle the existing tabs through RefreshAll. Pointer handling turns a
 * click into a selection, or, when reordering is on, a horizontal drag into an ItemReordered event
 * that the owner applies to its own source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalvaRia.UI;

/// <summary>
/// Old and new index of a tab dragged to another place; the owner moves the item in its source.
/// </summary>
public sealed class FxOverflowTabBarItemReorderedEventArgs : EventArgs
{
    public FxOverflowTabBarItemReorderedEventArgs(int oldIndex, int newIndex)
    {
        OldIndex = oldIndex;
        NewIndex = newIndex;
    }

    /// <summary>
    /// Index of the dragged tab in the bar when it was pressed, which is also its position in the
    /// source at the last rebuild.
    /// </summary>
    public int OldIndex { get; }

    /// <summary>
    /// Index of the shown tab under the pointer on release, or the last shown tab when the pointer
    /// is past all of them.
    /// </summary>
    public int NewIndex { get; }
}

/// <summary>
/// 可溢出的页签栏：页签按数据源横向排列，放不下的页签收进末尾的“更多”按钮弹出的列表。
/// 单选（SelectedItem / SelectedIndex），按 Variant 取导航或分段样式的组件主题，
/// 文字、背景、指示条画刷都可按资源键覆盖，页签内容、提示、宽度可由工厂回调提供。
/// </summary>
public class FxOverflowTabBar : Grid
{
    /// <summary>
    /// Horizontal distance, in panel coordinates, that a pressed pointer must move before a press
    /// counts as a drag; for example, a press at x=10 becomes a drag at x=14.5, because 4.5 &gt; 4.
    /// </summary>
    private const double DragThreshold = 4;

    /// <summary>
    /// Changing the source unhooks the previously observed collection, hooks the new one when it
    /// raises change notifications, and rebuilds all tabs.
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, IEnumerable?>(nameof(ItemsSource));

    /// <summary>
    /// Matched to tabs with Equals; a value not found among existing tabs is cleared to null.
    /// </summary>
    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, object?>(nameof(SelectedItem));

    /// <summary>
    /// The default of -1 means nothing is selected; an index set before any tabs exist is kept and
    /// applied when they are built.
    /// </summary>
    public static readonly StyledProperty<int> SelectedIndexProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, int>(nameof(SelectedIndex), -1);

    /// <summary>
    /// Selects the component theme key through ResolveComponentKey; a change re-binds that key and
    /// restyles every tab.
    /// </summary>
    public static readonly StyledProperty<FxOverflowTabBarVariant> VariantProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, FxOverflowTabBarVariant>(nameof(Variant), FxOverflowTabBarVariant.Navigation);

    /// <summary>页签文字取自项的这个属性；为空时用项的 ToString()。</summary>
    public static readonly StyledProperty<string?> DisplayMemberPathProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(DisplayMemberPath));

    /// <summary>
    /// When false, Fit reports every tab as shown even if the row is wider than the space, and the
    /// panel clips what does not fit.
    /// </summary>
    public static readonly StyledProperty<bool> IsOverflowEnabledProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool>(nameof(IsOverflowEnabled), true);

    public static readonly StyledProperty<string?> OverflowTextProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(OverflowText), "更多");

    /// <summary>选中项被收进溢出列表时，溢出按钮显示选中项的文字。</summary>
    public static readonly StyledProperty<bool> UseSelectedOverflowTextProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool>(nameof(UseSelectedOverflowText));

    public static readonly StyledProperty<string?> OverflowIconKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(OverflowIconKey), FigmaIconKeys.CommonArrowDown12);

    /// <summary>
    /// Copied into the popup's ShouldUseOverlayLayer only when this property changes, so the
    /// default false is never written to the popup.
    /// </summary>
    public static readonly StyledProperty<bool> OverflowMenuUsesOverlayLayerProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool>(nameof(OverflowMenuUsesOverlayLayer));

    /// <summary>宽度不够时允许一个页签也不显示，只留溢出按钮。</summary>
    public static readonly StyledProperty<bool> AllowFullCollapseProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool>(nameof(AllowFullCollapse));

    /// <summary>
    /// When true, every tab except the first draws a one-pixel left border as a separator.
    /// </summary>
    public static readonly StyledProperty<bool> ShowSeparatorsProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool>(nameof(ShowSeparators));

    /// <summary>
    /// Also used for the separator lines in the overflow menu; when null, both fall back to
    /// BrushKeys.Divider08.
    /// </summary>
    public static readonly StyledProperty<string?> SeparatorBrushKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(SeparatorBrushKey));

    /// <summary>
    /// When null, ContentMargin is read from the typography tokens instead.
    /// </summary>
    public static readonly StyledProperty<Thickness?> ContentMarginOverrideProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, Thickness?>(nameof(ContentMarginOverride));

    /// <summary>字号、字重与内边距取自这个组件键；为空时用 Variant 对应的组件键。</summary>
    public static readonly StyledProperty<string?> TypographyComponentKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(TypographyComponentKey));

    /// <summary>
    /// This brush key and the ones below override the matching component theme token; when one is
    /// null, TabItemHost.Refresh builds the token key from ColorKey.
    /// </summary>
    public static readonly StyledProperty<string?> ForegroundBrushKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(ForegroundBrushKey));

    public static readonly StyledProperty<string?> HoverForegroundBrushKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(HoverForegroundBrushKey));

    public static readonly StyledProperty<string?> ActiveForegroundBrushKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(ActiveForegroundBrushKey));

    public static readonly StyledProperty<string?> ActiveHoverForegroundBrushKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(ActiveHoverForegroundBrushKey));

    public static readonly StyledProperty<string?> ActiveBackgroundBrushKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(ActiveBackgroundBrushKey));

    public static readonly StyledProperty<string?> BorderBrushKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(BorderBrushKey));

    public static readonly StyledProperty<string?> ActiveIndicatorBrushKeyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, string?>(nameof(ActiveIndicatorBrushKey));

    /// <summary>选中页签画选中背景（分段样式默认开启）。</summary>
    public static readonly StyledProperty<bool?> UseActiveBackgroundProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool?>(nameof(UseActiveBackground));

    /// <summary>
    /// Hover background applies only to tabs that are not drawing an active background.
    /// </summary>
    public static readonly StyledProperty<bool> UseHoverBackgroundProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool>(nameof(UseHoverBackground));

    /// <summary>选中页签下方画指示条（导航样式默认开启）。</summary>
    public static readonly StyledProperty<bool?> ShowActiveBorderProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool?>(nameof(ShowActiveBorder));

    /// <summary>指示条只在页签栏获得键盘焦点时显示。</summary>
    public static readonly StyledProperty<bool> FocusBorderOnlyProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool>(nameof(FocusBorderOnly));

    /// <summary>为 true 时 ItemWidthProvider 给出固定宽度，否则只作最小宽度。</summary>
    public static readonly StyledProperty<bool> UseItemWidthProviderForVisualProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool>(nameof(UseItemWidthProviderForVisual));

    /// <summary>
    /// Applied to each tab's content when the tab is built, so a change rebuilds the tabs.
    /// </summary>
    public static readonly StyledProperty<HorizontalAlignment> ItemContentHorizontalAlignmentProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, HorizontalAlignment>(nameof(ItemContentHorizontalAlignment), HorizontalAlignment.Center);

    /// <summary>允许拖动页签改变顺序；松开时引发 <see cref="ItemReordered"/>。</summary>
    public static readonly StyledProperty<bool> IsReorderEnabledProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, bool>(nameof(IsReorderEnabled));

    /// <summary>除选中项外也按选中样式显示的项（多项同时点亮）。</summary>
    public static readonly StyledProperty<IReadOnlyList<object>?> ActiveItemsProperty =
        AvaloniaProperty.Register<FxOverflowTabBar, IReadOnlyList<object>?>(nameof(ActiveItems));

    /// <summary>
    /// Holds the overflow button plus one TabItemHost per item; the hosts sit before the button
    /// among its children.
    /// </summary>
    private readonly TabItemsPanel _panel;
    /// <summary>
    /// Lives inside _panel and is also the popup's placement target, so the menu opens under it.
    /// </summary>
    private readonly FxButton _overflowButton;
    private readonly Popup _overflowPopup;
    /// <summary>
    /// Emptied and refilled every time the menu opens or the set of visible tabs changes while it
    /// is open.
    /// </summary>
    private readonly FxStackPanel _overflowList;
    /// <summary>
    /// Entry i is the tab for source item i at the last rebuild, and its Index equals i.
    /// </summary>
    private readonly List<TabItemHost> _hosts = new();
    /// <summary>
    /// The collection whose CollectionChanged is hooked; kept so the handler can be removed when
    /// ItemsSource changes.
    /// </summary>
    private INotifyCollectionChanged? _observedCollection;
    /// <summary>
    /// Set while this control writes SelectedItem or SelectedIndex itself, so the change handlers
    /// do not react to those writes and recurse.
    /// </summary>
    private bool _isSyncingSelection;
    /// <summary>
    /// Tab under a left-button press that has not yet been released; null when no press is in
    /// progress.
    /// </summary>
    private TabItemHost? _pressedHost;
    /// <summary>
    /// Press position in panel coordinates, the origin for the drag threshold.
    /// </summary>
    private Point _pressPoint;
    private bool _isDragging;

    /// <summary>
    /// Routes each property change to the cheapest work that keeps the bar correct: a full rebuild,
    /// a restyle of existing tabs, or an overflow button update with a remeasure.
    /// </summary>
    static FxOverflowTabBar()
    {
        ItemsSourceProperty.Changed.AddClassHandler<FxOverflowTabBar>((bar, e) => bar.OnItemsSourceChanged(e.OldValue as IEnumerable));
        SelectedItemProperty.Changed.AddClassHandler<FxOverflowTabBar>((bar, _) => bar.OnSelectedItemChanged());
        SelectedIndexProperty.Changed.AddClassHandler<FxOverflowTabBar>((bar, _) => bar.OnSelectedIndexChanged());
        // The component key must be set before the restyle, because ColorKey reads the bound key
        // first.
        VariantProperty.Changed.AddClassHandler<FxOverflowTabBar>((bar, _) =>
        {
            FxComponentThemeBinder.SetComponentKey(bar, ResolveComponentKey(bar.Variant));
            bar.RefreshAll();
        });

        // These values are read when tabs are created or styled; rebuilding recreates every tab
        // and then refreshes them.
        foreach (var property in new AvaloniaProperty[]
                 {
                     DisplayMemberPathProperty, ShowSeparatorsProperty, SeparatorBrushKeyProperty,
                     ContentMarginOverrideProperty, TypographyComponentKeyProperty,
                     UseItemWidthProviderForVisualProperty, ItemContentHorizontalAlignmentProperty,
                 })
        {
            property.Changed.AddClassHandler<FxOverflowTabBar>((bar, _) => bar.RebuildItems());
        }

        // Only restyling is needed here; IsKeyboardFocusWithin is included so the indicator shown
        // under FocusBorderOnly appears and disappears with keyboard focus.
        foreach (var property in new AvaloniaProperty[]
                 {
                     ForegroundBrushKeyProperty, HoverForegroundBrushKeyProperty, ActiveForegroundBrushKeyProperty,
                     ActiveHoverForegroundBrushKeyProperty, ActiveBackgroundBrushKeyProperty, BorderBrushKeyProperty,
                     ActiveIndicatorBrushKeyProperty, UseActiveBackgroundProperty, UseHoverBackgroundProperty,
                     ShowActiveBorderProperty, FocusBorderOnlyProperty, ActiveItemsProperty, IsKeyboardFocusWithinProperty,
                 })
        {
            property.Changed.AddClassHandler<FxOverflowTabBar>((bar, _) => bar.RefreshAll());
        }

        foreach (var property in new AvaloniaProperty[]
                 {
                     IsOverflowEnabledProperty, AllowFullCollapseProperty, OverflowTextProperty,
                     UseSelectedOverflowTextProperty, OverflowIconKeyProperty,
                 })
        {
            // The button's text or icon can change its width, and overflow settings change how
            // many tabs fit, so the panel is remeasured.
            property.Changed.AddClassHandler<FxOverflowTabBar>((bar, _) =>
            {
                bar.UpdateOverflowButton();
                bar._panel.InvalidateMeasure();
            });
        }

        OverflowMenuUsesOverlayLayerProperty.Changed.AddClassHandler<FxOverflowTabBar>((bar, e) =>
            bar._overflowPopup.ShouldUseOverlayLayer = e.NewValue is true);
    }

    /// <summary>
    /// The overflow button must be created before the panel, because the TabItemsPanel constructor
    /// adds it as the panel's first child.
    /// </summary>
    public FxOverflowTabBar()
    {
        _overflowButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextTrailingIcon,
            Size = GalvaRiaControlSize.Small,
            VerticalAlignment = VerticalAlignment.Center,
            IconSize = 12,
        };
        _overflowButton.Click += (_, _) => OpenOverflowMenu();

        _overflowList = new FxStackPanel { Orientation = Orientation.Vertical };
        var overflowSurface = new FxBorder
        {
            Child = new ScrollViewer { Content = _overflowList, MaxHeight = 360 },
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4),
        };
        overflowSurface.BindBackgroundBrush(BrushKeys.MenuBackground);
        overflowSurface.BindBorderBrush(BrushKeys.Border12);
        _overflowPopup = new Popup
        {
            Child = overflowSurface,
            PlacementTarget = _overflowButton,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            IsLightDismissEnabled = true,
        };

        // Clipping hides the tabs and the overflow button that ArrangeOverride places far to the
        // left when they are hidden.
        _panel = new TabItemsPanel(this) { ClipToBounds = true };
        Children.Add(_panel);
        // The popup is added as a child of the grid so that it is part of this control's tree.
        Children.Add(_overflowPopup);

        // Binds the initial component key; ColorKey later reads the key back from the binder.
        FxComponentThemeBinder.Bind(this, ResolveComponentKey(Variant));
        // RefreshAll is passed as the callback for theme token updates, so tabs and the overflow
        // button are restyled whenever it is invoked.
        this.BindThemeTokens(RefreshAll);
        UpdateOverflowButton();
    }

    /// <summary>
    /// Raised when SelectedItem changes from outside the sync flag, including changes made by
    /// clicking a tab or setting SelectedIndex; it is not raised when a rebuild resets the
    /// selection.
    /// </summary>
    public event EventHandler? SelectionChanged;

    /// <summary>页签被点击（包括点击已选中的页签）。</summary>
    public event EventHandler? ItemInvoked;

    /// <summary>
    /// The bar does not move anything itself; the owner reorders its source, and an observable
    /// source then triggers a rebuild.
    /// </summary>
    public event EventHandler<FxOverflowTabBarItemReorderedEventArgs>? ItemReordered;

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public int SelectedIndex
    {
        get => GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    public FxOverflowTabBarVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public string? DisplayMemberPath
    {
        get => GetValue(DisplayMemberPathProperty);
        set => SetValue(DisplayMemberPathProperty, value);
    }

    public bool IsOverflowEnabled
    {
        get => GetValue(IsOverflowEnabledProperty);
        set => SetValue(IsOverflowEnabledProperty, value);
    }

    public string? OverflowText
    {
        get => GetValue(OverflowTextProperty);
        set => SetValue(OverflowTextProperty, value);
    }

    public bool UseSelectedOverflowText
    {
        get => GetValue(UseSelectedOverflowTextProperty);
        set => SetValue(UseSelectedOverflowTextProperty, value);
    }

    public string? OverflowIconKey
    {
        get => GetValue(OverflowIconKeyProperty);
        set => SetValue(OverflowIconKeyProperty, value);
    }

    public bool OverflowMenuUsesOverlayLayer
    {
        get => GetValue(OverflowMenuUsesOverlayLayerProperty);
        set => SetValue(OverflowMenuUsesOverlayLayerProperty, value);
    }

    /// <summary>When true, picking an item in the overflow menu leaves the menu open.</summary>
    public bool StaysOpenOnClick { get; set; }

    public bool AllowFullCollapse
    {
        get => GetValue(AllowFullCollapseProperty);
        set => SetValue(AllowFullCollapseProperty, value);
    }

    public bool ShowSeparators
    {
        get => GetValue(ShowSeparatorsProperty);
        set => SetValue(ShowSeparatorsProperty, value);
    }

    public string? SeparatorBrushKey
    {
        get => GetValue(SeparatorBrushKeyProperty);
        set => SetValue(SeparatorBrushKeyProperty, value);
    }

    public Thickness? ContentMarginOverride
    {
        get => GetValue(ContentMarginOverrideProperty);
        set => SetValue(ContentMarginOverrideProperty, value);
    }

    public string? TypographyComponentKey
    {
        get => GetValue(TypographyComponentKeyProperty);
        set => SetValue(TypographyComponentKeyProperty, value);
    }

    public string? ForegroundBrushKey
    {
        get => GetValue(ForegroundBrushKeyProperty);
        set => SetValue(ForegroundBrushKeyProperty, value);
    }

    public string? HoverForegroundBrushKey
    {
        get => GetValue(HoverForegroundBrushKeyProperty);
        set => SetValue(HoverForegroundBrushKeyProperty, value);
    }

    public string? ActiveForegroundBrushKey
    {
        get => GetValue(ActiveForegroundBrushKeyProperty);
        set => SetValue(ActiveForegroundBrushKeyProperty, value);
    }

    public string? ActiveHoverForegroundBrushKey
    {
        get => GetValue(ActiveHoverForegroundBrushKeyProperty);
        set => SetValue(ActiveHoverForegroundBrushKeyProperty, value);
    }

    public string? ActiveBackgroundBrushKey
    {
        get => GetValue(ActiveBackgroundBrushKeyProperty);
        set => SetValue(ActiveBackgroundBrushKeyProperty, value);
    }

    public string? BorderBrushKey
    {
        get => GetValue(BorderBrushKeyProperty);
        set => SetValue(BorderBrushKeyProperty, value);
    }

    public string? ActiveIndicatorBrushKey
    {
        get => GetValue(ActiveIndicatorBrushKeyProperty);
        set => SetValue(ActiveIndicatorBrushKeyProperty, value);
    }

    public bool UseActiveBackground
    {
        // When unset, only the Segmented variant draws an active background.
        get => GetValue(UseActiveBackgroundProperty) ?? Variant == FxOverflowTabBarVariant.Segmented;
        set => SetValue(UseActiveBackgroundProperty, value);
    }

    public bool UseHoverBackground
    {
        get => GetValue(UseHoverBackgroundProperty);
        set => SetValue(UseHoverBackgroundProperty, value);
    }

    public bool ShowActiveBorder
    {
        // When unset, every variant except Segmented draws the indicator.
        get => GetValue(ShowActiveBorderProperty) ?? Variant != FxOverflowTabBarVariant.Segmented;
        set => SetValue(ShowActiveBorderProperty, value);
    }

    public bool FocusBorderOnly
    {
        get => GetValue(FocusBorderOnlyProperty);
        set => SetValue(FocusBorderOnlyProperty, value);
    }

    public bool UseItemWidthProviderForVisual
    {
        get => GetValue(UseItemWidthProviderForVisualProperty);
        set => SetValue(UseItemWidthProviderForVisualProperty, value);
    }

    public HorizontalAlignment ItemContentHorizontalAlignment
    {
        get => GetValue(ItemContentHorizontalAlignmentProperty);
        set => SetValue(ItemContentHorizontalAlignmentProperty, value);
    }

    public bool IsReorderEnabled
    {
        get => GetValue(IsReorderEnabledProperty);
        set => SetValue(IsReorderEnabledProperty, value);
    }

    public IReadOnlyList<object>? ActiveItems
    {
        get => GetValue(ActiveItemsProperty);
        set => SetValue(ActiveItemsProperty, value);
    }

    /// <summary>Builds a tab's content; null falls back to the item's text.</summary>
    public Func<object?, Control?>? ItemContentFactory { get; set; }

    /// <summary>Builds an overflow row's content; null falls back to the item's text.</summary>
    public Func<object?, Control?>? OverflowItemContentFactory { get; set; }

    /// <summary>Builds an extra control shown after a tab's content, such as a close button.</summary>
    public Func<object?, Control?>? ItemActionFactory { get; set; }

    /// <summary>
    /// Builds an extra control placed in the second, auto-sized column of an overflow row.
    /// </summary>
    public Func<object?, Control?>? OverflowItemActionFactory { get; set; }

    /// <summary>Item look of an overflow row; null uses the default item look.</summary>
    public Func<object?, FxItemConfig>? OverflowItemConfigProvider { get; set; }

    /// <summary>
    /// Called once when a tab is built and again each time the overflow list is filled; the result
    /// becomes the tooltip.
    /// </summary>
    public Func<object?, object?>? ItemToolTipProvider { get; set; }

    /// <summary>Whether a tab may show its border and active indicator; null shows them.</summary>
    public Func<object?, bool>? ItemBorderVisibilityProvider { get; set; }

    /// <summary>Whether a separator line goes before an overflow row.</summary>
    public Func<object?, bool>? OverflowSeparatorBeforeItemProvider { get; set; }

    /// <summary>
    /// Called on every refresh; only a positive result is applied, as the tab's Width or MinWidth
    /// depending on UseItemWidthProviderForVisual.
    /// </summary>
    public Func<object?, double>? ItemWidthProvider { get; set; }

    /// <summary>The tab control of the selected item while it is shown in the bar.</summary>
    public Control? SelectedItemAnchor =>
        SelectedIndex >= 0 && SelectedIndex < _hosts.Count && _panel.IsItemShown(SelectedIndex)
            ? _hosts[SelectedIndex]
            : null;

    /// <summary>Font weight of an unselected tab, from the typography tokens.</summary>
    public FontWeight FontWeight => ReadFontWeight(nameof(FontWeight), FontWeight.Normal);

    /// <summary>Font weight of the selected tab, from the typography tokens.</summary>
    public FontWeight ActiveFontWeight => ReadFontWeight(nameof(ActiveFontWeight), FontWeight.Medium);

    /// <summary>Padding inside each tab, from the typography tokens.</summary>
    public Thickness Padding => new(ReadMetric("Padding.X"), ReadMetric("Padding.Y"));

    /// <summary>Space between two tabs, from the tokens.</summary>
    public double ItemGap => ReadMetric(nameof(ItemGap));

    /// <summary>Margin around each tab's content: the override, or the tokens.</summary>
    public Thickness ContentMargin => ContentMarginOverride
        ?? new Thickness(ReadMetric("ContentMargin.X"), ReadMetric("ContentMargin.Y"));

    /// <summary>Width the bar needs to show every tab.</summary>
    public double MeasureExpandedWidth()
    {
        // Measures every tab at unlimited size and adds the gaps and the horizontal margin; for
        // example, widths 60, 80 and 50 with a gap of 8 and no margin give 190 + 16 = 206.
        var widths = _panel.MeasureItemWidths();
        return widths.Sum() + ItemGap * Math.Max(0, widths.Count - 1) + Margin.Left + Margin.Right;
    }

    /// <summary>Width the bar takes within <paramref name="availableWidth"/>, overflow button included.</summary>
    public double MeasureOccupiedWidth(double availableWidth)
    {
        // The margin is removed before fitting and added back afterwards; an infinite width
        // returns the full width of all tabs with no overflow button.
        return _panel.Fit(availableWidth - Margin.Left - Margin.Right).Width + Margin.Left + Margin.Right;
    }

    private static string ResolveComponentKey(FxOverflowTabBarVariant variant)
    {
        // The Navigation variant and any value not listed here use the overflow tab bar key.
        return variant switch
        {
            FxOverflowTabBarVariant.Segmented => FxComponentThemeTokens.SelectionSegmentedTabBar,
            FxOverflowTabBarVariant.PageNavigation => FxComponentThemeTokens.NavigationPageTabBar,
            FxOverflowTabBarVariant.ModulePrimaryNavigation => FxComponentThemeTokens.NavigationModulePrimaryTabBar,
            FxOverflowTabBarVariant.ModuleSecondaryNavigation => FxComponentThemeTokens.NavigationModuleSecondaryTabBar,
            FxOverflowTabBarVariant.ModuleTertiaryNavigation => FxComponentThemeTokens.NavigationModuleTertiaryTabBar,
            _ => FxComponentThemeTokens.NavigationOverflowTabBar,
        };
    }

    /// <summary>
    /// The key bound on this control wins; an empty or missing key falls back to the one derived
    /// from Variant.
    /// </summary>
    private string ColorKey => FxComponentThemeBinder.GetComponentKey(this) is { Length: > 0 } key
        ? key
        : ResolveComponentKey(Variant);

    /// <summary>
    /// Typography tokens come from TypographyComponentKey when it is set and not blank, otherwise
    /// from the color key.
    /// </summary>
    private string TypographyKey => string.IsNullOrWhiteSpace(TypographyComponentKey) ? ColorKey : TypographyComponentKey;

    private double ReadMetric(string propertyName)
    {
        // The metric key is built from the typography key and the property name, such as
        // "Padding.X".
        return ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(TypographyKey, propertyName));
    }

    private FontWeight ReadFontWeight(string propertyName, FontWeight fallback)
    {
        var value = ReadMetric(propertyName);
        // A positive metric is rounded and clamped to 1..1000 before conversion, so 599.6 becomes
        // weight 600 and 1500 becomes 1000; zero or a negative value uses the fallback.
        return value > 0 ? (FontWeight)Math.Clamp((int)Math.Round(value), 1, 1000) : fallback;
    }

    /// <summary>
    /// Looks up DisplayMemberPath as a public property by reflection; when no such property exists,
    /// the item's ToString() is used, and a null value gives an empty string.
    /// </summary>
    private string ResolveText(object? item)
    {
        if (item is null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(DisplayMemberPath)
            && item.GetType().GetProperty(DisplayMemberPath) is { } property)
        {
            return property.GetValue(item)?.ToString() ?? string.Empty;
        }

        return item.ToString() ?? string.Empty;
    }

    private void OnItemsSourceChanged(IEnumerable? oldSource)
    {
        if (_observedCollection is not null)
        {
            _observedCollection.CollectionChanged -= OnSourceCollectionChanged;
        }

        _observedCollection = ItemsSource as INotifyCollectionChanged;
        if (_observedCollection is not null)
        {
            _observedCollection.CollectionChanged += OnSourceCollectionChanged;
        }

        RebuildItems();
    }

    /// <summary>
    /// Every kind of change, including a move or a single add, recreates all tabs.
    /// </summary>
    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildItems();
    }

    /// <summary>
    /// Recreates the tab controls for the current source. A selected item still in the source
    /// stays selected; otherwise the selected index is applied to the new items.
    /// </summary>
    private void RebuildItems()
    {
        // Only the tab hosts are removed; the overflow button stays in the panel.
        foreach (var host in _hosts)
        {
            _panel.Children.Remove(host);
        }

        _hosts.Clear();
        var items = ItemsSource?.Cast<object?>().ToList() ?? new List<object?>();
        for (var index = 0; index < items.Count; index++)
        {
            var host = new TabItemHost(this, items[index], index);
            _hosts.Add(host);
            // Inserting at the item's index keeps every host ahead of the overflow button, which
            // was the first child.
            _panel.Children.Insert(index, host);
        }

        // The selection is written under the sync flag so that neither change handler runs and
        // SelectionChanged is not raised.
        _isSyncingSelection = true;
        try
        {
            // A non-null SelectedItem that is still in the source keeps its new position; one that
            // is gone leaves -1, and the selection is then cleared.
            var selectedIndex = SelectedItem is not null ? items.IndexOf(SelectedItem) : -1;
            // The old index is used only when no item was selected; for example, SelectedIndex 2
            // with five new items selects items[2].
            if (selectedIndex < 0 && SelectedIndex >= 0 && SelectedIndex < items.Count && SelectedItem is null)
            {
                selectedIndex = SelectedIndex;
            }

            SetCurrentValue(SelectedIndexProperty, selectedIndex);
            SetCurrentValue(SelectedItemProperty, selectedIndex >= 0 ? items[selectedIndex] : null);
        }
        finally
        {
            _isSyncingSelection = false;
        }

        RefreshAll();
    }

    /// <summary>
    /// Maps the new item to its tab index with Equals, restyles, and then raises SelectionChanged.
    /// </summary>
    private void OnSelectedItemChanged()
    {
        if (_isSyncingSelection)
        {
            return;
        }

        _isSyncingSelection = true;
        try
        {
            var index = _hosts.FindIndex(host => Equals(host.Item, SelectedItem));
            SetCurrentValue(SelectedIndexProperty, index);
            // With no tabs built, an unmatched item is kept with index -1, so a later rebuild can
            // find it.
            if (index < 0 && SelectedItem is not null && _hosts.Count > 0)
            {
                // An item that is not in the source cannot be selected.
                SetCurrentValue(SelectedItemProperty, null);
            }
        }
        finally
        {
            _isSyncingSelection = false;
        }

        RefreshAll();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnSelectedIndexChanged()
    {
        if (_isSyncingSelection)
        {
            return;
        }

        var index = SelectedIndex;
        // An index outside 0..count-1 maps to a null item, which clears SelectedItem.
        var item = index >= 0 && index < _hosts.Count ? _hosts[index].Item : null;
        if (_hosts.Count == 0)
        {
            // Before the items exist the index is kept and applied when they arrive.
            return;
        }

        // Writing SelectedItem outside the sync flag runs OnSelectedItemChanged, which restyles
        // the tabs and raises SelectionChanged.
        SetCurrentValue(SelectedItemProperty, item);
    }

    private void Select(TabItemHost host)
    {
        // Setting the same item again raises no change, so SelectionChanged fires only for a new
        // item, while ItemInvoked below fires on every click.
        SelectedItem = host.Item;
        ItemInvoked?.Invoke(this, EventArgs.Empty);
    }

    private bool IsActive(TabItemHost host)
    {
        // A tab is lit when it holds the selected index or when its item is contained in
        // ActiveItems.
        return host.Index == SelectedIndex || (ActiveItems?.Contains(host.Item!) ?? false);
    }

    /// <summary>
    /// Restyles each tab first, because restyling can change tab widths, and then remeasures so the
    /// visible count and the button are recomputed.
    /// </summary>
    private void RefreshAll()
    {
        foreach (var host in _hosts)
        {
            host.Refresh();
        }

        _panel.InvalidateMeasure();
        UpdateOverflowButton();
    }

    /// <summary>
    /// Shows the selected item's text on the overflow button while that item is hidden, when
    /// asked to; otherwise the overflow text.
    /// </summary>
    private void UpdateOverflowButton()
    {
        // Uses the visible count from the last measure, so it can lag until the panel posts
        // OnVisibleItemsChanged.
        var selectedHidden = SelectedIndex >= 0 && SelectedIndex < _hosts.Count && !_panel.IsItemShown(SelectedIndex);
        _overflowButton.Content = UseSelectedOverflowText && selectedHidden
            ? ResolveText(SelectedItem)
            : OverflowText;
        _overflowButton.TrailingIconKey = OverflowIconKey;
        // The button takes the active foreground whenever the selected tab is hidden, even when it
        // shows the overflow text rather than the selected text.
        _overflowButton.SetForegroundKey(selectedHidden
            ? ActiveForegroundBrushKey ?? FxComponentThemeTokens.BrushKey(ColorKey, "activeForeground")
            : ForegroundBrushKey ?? FxComponentThemeTokens.BrushKey(ColorKey, "foreground"));
    }

    /// <summary>
    /// Posted from MeasureOverride after the visible count changes; it keeps the button and an open
    /// menu in step with the layout.
    /// </summary>
    private void OnVisibleItemsChanged()
    {
        UpdateOverflowButton();
        if (_overflowPopup.IsOpen)
        {
            FillOverflowList();
        }
    }

    private void OpenOverflowMenu()
    {
        FillOverflowList();
        // The popup opens only when at least one tab is hidden.
        _overflowPopup.IsOpen = _overflowList.Children.Count > 0;
    }

    private void FillOverflowList()
    {
        _overflowList.Children.Clear();
        // Rows follow source order and cover exactly the tabs the panel currently hides.
        foreach (var host in _hosts.Where(host => !_panel.IsItemShown(host.Index)))
        {
            var item = host.Item;
            // A separator is never placed as the first entry of the list, even if the provider
            // asks for one there.
            if (OverflowSeparatorBeforeItemProvider?.Invoke(item) == true && _overflowList.Children.Count > 0)
            {
                var separator = new FxBorder { Height = 1, Margin = new Thickness(4, 2) };
                separator.BindBackgroundBrush(SeparatorBrushKey ?? BrushKeys.Divider08);
                _overflowList.Children.Add(separator);
            }

            var text = ResolveText(item);
            var config = OverflowItemConfigProvider?.Invoke(item) ?? new FxItemConfig();
            // Without a factory, each row uses the context-menu item template with a trailing
            // check mark.
            var content = OverflowItemContentFactory?.Invoke(item)
                ?? FxItemTemplateFactory.CreateContentView(
                    FxComponentThemeTokens.PopupContextMenuTransparent,
                    FxItemTemplateFactory.ResolveConfig(FxItemVariant.TrailingCheck, config),
                    text);
            if (content is FxItemContentView view)
            {
                // Only the built-in item view shows the selection check; content from a custom
                // factory is left as it is.
                view.IsItemSelected = host.Index == SelectedIndex;
            }

            var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(content);
            if (OverflowItemActionFactory?.Invoke(item) is { } action)
            {
                Grid.SetColumn(action, 1);
                row.Children.Add(action);
            }

            var button = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Ghost,
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            ToolTip.SetTip(button, ItemToolTipProvider?.Invoke(item));
            // The popup is closed before selecting, so handlers of the selection events see the
            // menu already shut unless StaysOpenOnClick is set.
            button.Click += (_, _) =>
            {
                if (!StaysOpenOnClick)
                    _overflowPopup.IsOpen = false;
                Select(host);
            };
            _overflowList.Children.Add(button);
        }
    }

    private void OnHostPointerPressed(TabItemHost host, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a click or a drag.
        if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _pressedHost = host;
        _pressPoint = e.GetPosition(_panel);
        _isDragging = false;
        // Without reordering, a tab is selected on press rather than on release, and no drag state
        // is kept.
        if (!IsReorderEnabled)
        {
            Select(host);
            _pressedHost = null;
            return;
        }

        // Capturing the pointer keeps move and release events coming to this tab even after the
        // pointer leaves it.
        e.Pointer.Capture(host);
    }

    private void OnHostPointerMoved(TabItemHost host, PointerEventArgs e)
    {
        if (_pressedHost is null || !IsReorderEnabled)
        {
            return;
        }

        // Only horizontal movement counts, and once the threshold is passed the press stays a drag
        // until release.
        if (Math.Abs(e.GetPosition(_panel).X - _pressPoint.X) > DragThreshold)
        {
            _isDragging = true;
        }
    }

    private void OnHostPointerReleased(TabItemHost host, PointerReleasedEventArgs e)
    {
        var pressed = _pressedHost;
        // The press state is cleared first, so a release without a matching press does nothing.
        _pressedHost = null;
        if (pressed is null)
        {
            return;
        }

        e.Pointer.Capture(null);
        if (!_isDragging)
        {
            // A press released within the threshold is a click and selects the tab on release.
            Select(pressed);
            return;
        }

        _isDragging = false;
        // For example, with tabs arranged at 0..60 and 68..148, a release at x=100 gives target 1;
        // a drop on the tab's own position raises nothing.
        var target = _panel.IndexAt(e.GetPosition(_panel).X);
        if (target >= 0 && target != pressed.Index)
        {
            ItemReordered?.Invoke(this, new FxOverflowTabBarItemReorderedEventArgs(pressed.Index, target));
        }
    }

    /// <summary>
    /// One tab: an outer border that draws the separator before it, and an inner border that
    /// draws the background and the active indicator around the content.
    /// </summary>
    private sealed class TabItemHost : Border
    {
        private readonly FxOverflowTabBar _owner;
        private readonly Border _surface;
        private readonly TextBlock? _text;

        public TabItemHost(FxOverflowTabBar owner, object? item, int index)
        {
            _owner = owner;
            Item = item;
            Index = index;
            Cursor = new Cursor(StandardCursorType.Hand);
            // A transparent background makes the whole tab respond to the pointer, not only its
            // content.
            Background = Brushes.Transparent;

            // A missing factory, or one that returns null, falls back to a text block with the
            // resolved item text.
            var content = owner.ItemContentFactory?.Invoke(item);
            if (content is null)
            {
                _text = new TextBlock
                {
                    Text = owner.ResolveText(item),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                content = _text;
            }

            Control child = content;
            // An action control is placed after the content in a horizontal stack with a spacing
            // of 4.
            if (owner.ItemActionFactory?.Invoke(item) is { } action)
            {
                child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children = { content, action },
                };
            }

            child.HorizontalAlignment = owner.ItemContentHorizontalAlignment;
            child.VerticalAlignment = VerticalAlignment.Center;
            _surface = new Border { Child = child };
            Child = _surface;
            ToolTip.SetTip(this, owner.ItemToolTipProvider?.Invoke(item));

            // Hover changes the foreground and may change the background, so the tab is restyled
            // on enter and exit.
            PointerEntered += (_, _) => Refresh();
            PointerExited += (_, _) => Refresh();
            PointerPressed += (_, e) => _owner.OnHostPointerPressed(this, e);
            PointerMoved += (_, e) => _owner.OnHostPointerMoved(this, e);
            PointerReleased += (_, e) => _owner.OnHostPointerReleased(this, e);
        }

        public object? Item { get; }

        public int Index { get; }

        /// <summary>
        /// Applies the current look from the owner's properties and tokens; it is called for every
        /// tab by RefreshAll and for a single tab on hover changes.
        /// </summary>
        public void Refresh()
        {
            var owner = _owner;
            var colorKey = owner.ColorKey;
            var isActive = owner.IsActive(this);
            var isHovered = IsPointerOver && owner.IsEnabled;
            var showBorder = owner.ItemBorderVisibilityProvider?.Invoke(Item) ?? true;

            // An active tab prefers the active-hover key while hovered, then the active key, then
            // the activeForeground token; an inactive hovered tab tries the hover key or the
            // hoverForeground token before the normal foreground.
            string foregroundKey = isActive
                ? (isHovered ? owner.ActiveHoverForegroundBrushKey : null) ?? owner.ActiveForegroundBrushKey ?? FxComponentThemeTokens.BrushKey(colorKey, "activeForeground")
                : (isHovered ? owner.HoverForegroundBrushKey ?? FxComponentThemeTokens.BrushKey(colorKey, "hoverForeground") : null)
                  ?? owner.ForegroundBrushKey ?? FxComponentThemeTokens.BrushKey(colorKey, "foreground");
            this.SetForegroundKey(foregroundKey);
            this.SetFontSizeKey(FxComponentThemeTokens.MetricKey(owner.TypographyKey, "FontSize"));
            TextElement.SetFontWeight(this, isActive ? owner.ActiveFontWeight : owner.FontWeight);

            // An active background takes precedence over a hover background; otherwise the surface
            // is transparent.
            if (isActive && owner.UseActiveBackground)
            {
                _surface.BindBackgroundBrush(owner.ActiveBackgroundBrushKey ?? FxComponentThemeTokens.BrushKey(colorKey, "activeBackground"));
            }
            else if (isHovered && owner.UseHoverBackground)
            {
                _surface.BindBackgroundBrush(FxComponentThemeTokens.BrushKey(colorKey, "hoverBackground"));
            }
            else
            {
                _surface.Background = Brushes.Transparent;
            }

            // The indicator needs an active tab, ShowActiveBorder, the per-item provider allowing
            // it, and, under FocusBorderOnly, keyboard focus inside the bar.
            var showIndicator = isActive && owner.ShowActiveBorder && showBorder
                && (!owner.FocusBorderOnly || owner.IsKeyboardFocusWithin);
            // The indicator is a 2-unit bottom border on the inner surface, and 0 when hidden.
            _surface.BorderThickness = new Thickness(0, 0, 0, showIndicator ? 2 : 0);
            _surface.BindBorderBrush(owner.ActiveIndicatorBrushKey ?? owner.BorderBrushKey ?? FxComponentThemeTokens.BrushKey(colorKey, "activeForeground"));
            _surface.Padding = owner.Padding;
            // Rounding depends on UseActiveBackground for the whole bar, so inactive tabs are
            // rounded too when it is on.
            _surface.CornerRadius = owner.UseActiveBackground
                ? new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(colorKey, "Radius.Medium")))
                : default;
            _surface.Margin = owner.ContentMargin;

            // The separator is a one-unit left border on the outer host and is never drawn before
            // the first tab.
            var showSeparator = owner.ShowSeparators && Index > 0;
            BorderThickness = new Thickness(showSeparator ? 1 : 0, 0, 0, 0);
            this.BindBorderBrush(owner.SeparatorBrushKey ?? BrushKeys.Divider08);

            // A width of zero, a negative width or a null provider changes nothing here.
            var width = owner.ItemWidthProvider?.Invoke(Item);
            if (width is > 0)
            {
                if (owner.UseItemWidthProviderForVisual)
                {
                    Width = width.Value;
                }
                else
                {
                    MinWidth = width.Value;
                }
            }
        }
    }

    /// <summary>
    /// Lays the tabs out in a row; when they do not fit and overflow is on, it shows as many as
    /// fit before the overflow button and moves the rest out of view.
    /// </summary>
    private sealed class TabItemsPanel : Panel
    {
        /// <summary>
        /// Lays out tabs from the owner's host list and the owner's overflow button, which it adds
        /// as its own first child.
        /// </summary>
        private readonly FxOverflowTabBar _owner;
        /// <summary>
        /// Number of leading tabs shown; it starts at int.MaxValue so every tab counts as shown
        /// until the first measure.
        /// </summary>
        private int _shownCount = int.MaxValue;
        /// <summary>
        /// Whether the last measure placed the overflow button in view.
        /// </summary>
        private bool _isOverflowing;

        public TabItemsPanel(FxOverflowTabBar owner)
        {
            _owner = owner;
            Children.Add(owner._overflowButton);
        }

        /// <summary>
        /// Tabs are always hidden from the end: index i is shown only when i is below the shown
        /// count.
        /// </summary>
        public bool IsItemShown(int index) => index < _shownCount;

        /// <summary>
        /// Each tab is measured at unlimited size, so the widths are the natural ones that Fit and
        /// ArrangeOverride rely on.
        /// </summary>
        public List<double> MeasureItemWidths()
        {
            var widths = new List<double>();
            foreach (var host in _owner._hosts)
            {
                host.Measure(Size.Infinity);
                widths.Add(host.DesiredSize.Width);
            }

            return widths;
        }

        /// <summary>
        /// How many tabs fit in <paramref name="availableWidth"/> and the width they take,
        /// overflow button included when some tabs do not fit.
        /// </summary>
        public (int Count, bool Overflow, double Width) Fit(double availableWidth)
        {
            var widths = MeasureItemWidths();
            var gap = _owner.ItemGap;
            var total = widths.Sum() + gap * Math.Max(0, widths.Count - 1);
            // When overflow is off, the space is infinite, or everything fits, all tabs are shown
            // and no button is counted.
            if (!_owner.IsOverflowEnabled || total <= availableWidth || double.IsInfinity(availableWidth))
            {
                return (widths.Count, false, total);
            }

            _owner._overflowButton.Measure(Size.Infinity);
            var buttonWidth = _owner._overflowButton.DesiredSize.Width;
            // Space for tabs is what remains after the button and the gap before it.
            var budget = availableWidth - buttonWidth - gap;
            var count = 0;
            var used = 0d;
            foreach (var width in widths)
            {
                var next = used + (count > 0 ? gap : 0) + width;
                if (next > budget)
                {
                    break;
                }

                used = next;
                count++;
            }

            // Unless full collapse is allowed, the first tab is kept even when it is wider than
            // the budget; with 80 available, 60 + 8 + 40 = 108 is reported, and the excess is
            // clipped.
            if (count == 0 && !_owner.AllowFullCollapse && widths.Count > 0)
            {
                count = 1;
                used = widths[0];
            }

            return (count, true, used + (count > 0 ? gap : 0) + buttonWidth);
        }

        /// <summary>
        /// Returns the first shown tab whose right edge lies past x, so a point left of the row
        /// gives 0; a point past the row gives the last shown tab, and -1 when no tab is shown.
        /// </summary>
        public int IndexAt(double x)
        {
            for (var index = 0; index < _owner._hosts.Count && IsItemShown(index); index++)
            {
                var bounds = _owner._hosts[index].Bounds;
                if (x < bounds.Right)
                {
                    return index;
                }
            }

            return Math.Min(_shownCount, _owner._hosts.Count) - 1;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Fit measures every tab, so each host's DesiredSize is current when the heights are
            // read below.
            var (count, overflow, width) = Fit(availableSize.Width);
            _owner._overflowButton.Measure(Size.Infinity);
            // The row height is the tallest tab, or the button when it is in view; with no tabs
            // and no overflow, the height is 0.
            var height = _owner._hosts.Select(host => host.DesiredSize.Height)
                .Append(overflow ? _owner._overflowButton.DesiredSize.Height : 0)
                .DefaultIfEmpty(0)
                .Max();

            // The visible set is changed during measure, but the owner's update is posted rather
            // than called, so the button's text and an open menu change after this layout pass and
            // may trigger another measure.
            if (count != _shownCount || overflow != _isOverflowing)
            {
                _shownCount = count;
                _isOverflowing = overflow;
                Dispatcher.UIThread.Post(_owner.OnVisibleItemsChanged);
            }

            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var gap = _owner.ItemGap;
            var x = 0d;
            // Shown tabs are placed left to right at their natural widths with the gap after each,
            // which matches the width Fit reported.
            for (var index = 0; index < _owner._hosts.Count; index++)
            {
                var host = _owner._hosts[index];
                if (IsItemShown(index))
                {
                    // Each shown tab takes the full row height, so backgrounds and the bottom
                    // indicator span the bar.
                    host.Arrange(new Rect(x, 0, host.DesiredSize.Width, finalSize.Height));
                    x += host.DesiredSize.Width + gap;
                }
                else
                {
                    // Hidden tabs keep their size so they can be measured, but lie outside the clip.
                    host.Arrange(new Rect(-100_000, 0, host.DesiredSize.Width, finalSize.Height));
                }
            }

            var button = _owner._overflowButton;
            // When overflowing, the button sits right after the last shown tab and its trailing
            // gap; otherwise it is moved out of view with the hidden tabs.
            button.Arrange(_isOverflowing
                ? new Rect(x, 0, button.DesiredSize.Width, finalSize.Height)
                : new Rect(-100_000, 0, button.DesiredSize.Width, finalSize.Height));
            return finalSize;
        }
    }
}
