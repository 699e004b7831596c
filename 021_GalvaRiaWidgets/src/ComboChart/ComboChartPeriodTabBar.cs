/*
 * Puts a period tab bar and a small row of action buttons side by side, and translates their
 * interactions into chart-level events. SetupTabs takes a list of period tabs and always appends
 * one extra settings entry at the end. That entry is styled differently by the content, tooltip,
 * border, separator and config callbacks handed to the tab bar. Selection is kept in
 * _selectedPeriodKey and synchronised with the tab bar through SelectTab. When the settings entry
 * is invoked, the previous period is reselected and a settings request is raised instead of a
 * period change. The restore, increase and decrease buttons each raise their own event with no
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart;

namespace GalvaRia.Widgets.ComboChart;

/// <summary>
/// Record equality covers Key, Text and the flag, which is what SetupTabs relies on when deciding
/// whether to rebind.
/// </summary>
sealed record ComboChartPeriodTabItem(string Key, string Text, bool IsSettingsCommand = false);

/// <summary>
/// COMBO 图表主周期横栏，样式由 FxOverflowTabBar 控件内部维护，这里负责业务装配。
/// </summary>
sealed class ComboChartPeriodTabBar : Grid
{
    private const double ActionButtonWidth = 14;
    private const double ActionButtonHeight = 14;
    private const double ActionButtonIconSize = 12;
    private const double ActionButtonCornerRadius = 2;
    private const string PeriodSettingsCommandKey = "__period-settings__";
    /// <summary>
    /// A single shared instance is appended to every tab list, so every callback can recognise it
    /// by its IsSettingsCommand flag.
    /// </summary>
    private static readonly ComboChartPeriodTabItem PeriodSettingsCommand =
        new(PeriodSettingsCommandKey, "周期设置", IsSettingsCommand: true);
    /// <summary>
    /// Ordinary periods appear in the overflow list with a leading check and large icons. The
    /// settings entry uses a config with no check mark, since it is never a selected state.
    /// </summary>
    private static readonly FxItemConfig PeriodOverflowItemConfig =
        FxItemConfig.DefaultFor(FxItemVariant.LeadingCheck) with
        {
            IconSizePattern = IconSizePattern.Large
        };
    private static readonly FxItemConfig PeriodSettingsOverflowItemConfig =
        new()
        {
            CheckPlacement = FxItemCheckPlacement.None
        };
    private readonly FxOverflowTabBar _tabBar;
    private readonly List<ComboChartPeriodTabItem> _items;
    private string? _selectedPeriodKey;

    /// <summary>
    /// This is recomputed from the metric key on every read rather than being cached.
    /// </summary>
    internal static double DesignBarHeight =>
        ChartChromeTabMetrics.ResolveBarHeight("avalonia.navigation.moduleSecondaryTabBar");

    public event Action<string>? PeriodInvoked;
    public event Action? RestoreRequested;
    public event Action? IncreaseRequested;
    public event Action? DecreaseRequested;
    public event Action? PeriodSettingsRequested;

    public ComboChartPeriodTabBar()
    {
        // Every callback receives the raw item object, and each one branches only on whether it is
        // the settings entry.
        _tabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.ModuleSecondaryNavigation,
            DisplayMemberPath = nameof(ComboChartPeriodTabItem.Text),
            ItemContentFactory = CreateTabItemContent,
            OverflowItemContentFactory = CreateOverflowTabItemContent,
            ItemToolTipProvider = GetTabItemToolTip,
            ItemBorderVisibilityProvider = ShouldShowTabItemBorder,
            OverflowItemConfigProvider = GetOverflowItemConfig,
            OverflowSeparatorBeforeItemProvider = ShouldInsertOverflowSeparatorBefore,
            OverflowText = "更多",
            UseSelectedOverflowText = true,
            AllowFullCollapse = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0
        };
        _items = [];

        var barHeight = DesignBarHeight;
        // The tab bar takes whatever width remains while the action bar sizes to its content.
        // Together with AllowFullCollapse and MinWidth 0, this lets tabs move into the overflow
        // menu instead of pushing the action buttons out. ClipToBounds hides anything still too
        // wide.
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        ClipToBounds = true;
        Height = barHeight;
        MinHeight = barHeight;
        VerticalAlignment = VerticalAlignment.Center;

        // Only ItemInvoked is handled. Selection changes made by SelectTab go through the same tab
        // bar properties, and the handler below reads the selected item from there.
        _tabBar.ItemInvoked += OnTabBarItemInvoked;
        Children.Add(_tabBar);
        SetColumn(_tabBar, 0);

        Children.Add(CreateActionBar());
    }

    /// <summary>
    /// The bar is placed in column 1, with MarginLg on its left and right and MarginLg between
    /// buttons.
    /// </summary>
    private Control CreateActionBar()
    {
        var actionBar = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        actionBar.SetSpacingMetric(ComponentMetricKeys.MarginLg);
        actionBar.SetMarginMetrics(
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginNone);
        SetColumn(actionBar, 1);
        actionBar.Children.Add(CreateActionButton(IconKeys.CommonSend, "恢复",
            () => RestoreRequested?.Invoke()));
        actionBar.Children.Add(CreateActionButton(IconKeys.CommonAddCircle, "放大或增加",
            () => IncreaseRequested?.Invoke()));
        actionBar.Children.Add(CreateActionButton(IconKeys.CommonMinusCircle, "缩小或减少",
            () => DecreaseRequested?.Invoke()));
        return actionBar;
    }

    /// <summary>
    /// Unlike the chart toolbar, this click is not marked handled; it simply forwards to the
    /// supplied callback.
    /// </summary>
    private Control CreateActionButton(string iconKey, string tooltip, Action onClick)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            Size = GalvaRiaControlSize.Small,
            IconKey = iconKey,
            IconSize = ActionButtonIconSize,
            IconFillColorKey = "Brush.IconSecondary",
            IsIconHighlightEnabled = false,
            Width = ActionButtonWidth,
            Height = ActionButtonHeight,
            MinWidth = ActionButtonWidth,
            MinHeight = ActionButtonHeight,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(ActionButtonCornerRadius),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        AutomationProperties.SetName(button, tooltip);
        button.Click += (_, _) => onClick();
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Only the settings entry gets custom content, a gear icon. Every other item returns null
    /// here.
    /// </summary>
    private static Control? CreateTabItemContent(object? value)
    {
        if (value is not ComboChartPeriodTabItem { IsSettingsCommand: true })
        {
            return null;
        }

        return new GalvaRiaIcon(
            IconKeys.CommonSetting,
            "Brush.IconSecondary",
            "Brush.IconActive")
        {
            SizePattern = IconSizePattern.Large,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// In the overflow list the settings entry shows both the gear icon and its text. Both parts
    /// are excluded from hit testing so clicks reach the item itself.
    /// </summary>
    private static Control? CreateOverflowTabItemContent(object? value)
    {
        if (value is not ComboChartPeriodTabItem { IsSettingsCommand: true } item)
        {
            return null;
        }

        var content = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.SetSpacingMetric(ComponentMetricKeys.GapXs);
        content.Children.Add(new GalvaRiaIcon(
            IconKeys.CommonSetting,
            "Brush.IconSecondary",
            "Brush.IconActive")
        {
            SizePattern = IconSizePattern.Large,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        });
        var textBlock = new FxTextBlock
        {
            Text = item.Text,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18],
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        content.Children.Add(textBlock);
        return content;
    }

    /// <summary>
    /// Every non-settings value, including null, gets the period config.
    /// </summary>
    private static FxItemConfig GetOverflowItemConfig(object? value)
    {
        return value is ComboChartPeriodTabItem { IsSettingsCommand: true }
            ? PeriodSettingsOverflowItemConfig
            : PeriodOverflowItemConfig;
    }

    private static object? GetTabItemToolTip(object? value)
    {
        return value is ComboChartPeriodTabItem { IsSettingsCommand: true }
            ? "周期设置"
            : null;
    }

    /// <summary>
    /// Only the settings entry drops its tab border.
    /// </summary>
    private static bool ShouldShowTabItemBorder(object? value)
    {
        return value is not ComboChartPeriodTabItem { IsSettingsCommand: true };
    }

    /// <summary>
    /// A separator goes only before the settings entry, which splits it from the periods in the
    /// overflow list.
    /// </summary>
    private static bool ShouldInsertOverflowSeparatorBefore(object? value)
    {
        return value is ComboChartPeriodTabItem { IsSettingsCommand: true };
    }

    /// <summary>
    /// 装配周期标签并同步选中态。
    /// </summary>
    public void SetupTabs(IEnumerable<ComboChartPeriodTabItem> items, string selectedKey)
    {
        // For example, inputs 1m and 5m become 1m, 5m and the settings entry, so the list always
        // ends with that entry.
        var periodItems = items.ToList();
        periodItems.Add(PeriodSettingsCommand);

        // SequenceEqual uses record equality, so an unchanged list does not reset ItemsSource.
        // _items keeps its own copy, so later changes to periodItems do not affect it.
        if (!_items.SequenceEqual(periodItems))
        {
            _items.Clear();
            _items.AddRange(periodItems);
            _tabBar.ItemsSource = periodItems;
        }

        // Selection is synchronised even when the items were not rebound. For example, the key
        // "5M" matches a tab keyed "5m".
        SelectTab(selectedKey);
    }

    public void SelectTab(string key)
    {
        // The settings entry is excluded from matching, so it can never become the selection
        // through this method. The key comparison ignores case.
        var item = _items.FirstOrDefault(item =>
            !item.IsSettingsCommand &&
            string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
        _selectedPeriodKey = item?.Key;
        _tabBar.SelectedItem = item;
        // When no tab matches, both SelectedItem and SelectedIndex are cleared to null and -1 and
        // _selectedPeriodKey becomes null. Otherwise the index is the item's position in _items.
        _tabBar.SelectedIndex = item is null ? -1 : _items.IndexOf(item);
    }

    private void OnTabBarItemInvoked(object? sender, EventArgs e)
    {
        // A non-period selection, such as nothing selected, is ignored.
        if (_tabBar.SelectedItem is not ComboChartPeriodTabItem item)
        {
            return;
        }

        if (item.IsSettingsCommand)
        {
            // Reselecting the stored period moves the highlight off the settings entry before the
            // request is raised. When no period was stored, an empty key is passed instead.
            SelectTab(_selectedPeriodKey ?? string.Empty);
            PeriodSettingsRequested?.Invoke();
            return;
        }

        // The key is stored first, so a later settings click restores this period.
        _selectedPeriodKey = item.Key;
        PeriodInvoked?.Invoke(item.Key);
    }
}
