/*
 * Provides the chart's period strip: a two-column grid with an overflowing tab bar on the left and
 * three small action buttons on the right. Each action button raises its own parameterless event.
 * SetupTabs loads the period items and always appends one settings entry. A set of per-item
 * provider callbacks gives that entry an icon, a tooltip, no border, no check mark and a separator
 * in the overflow menu. Selection from code goes through SynchronizeSelection, whose flag stops
 * OnTabBarSelectionChanged from echoing it as SelectedKeyChanged. Picking the settings entry
 * restores the previous period and raises PeriodSettingsRequested instead.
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
using GalvaRiaChart = GalvaRia.Widgets.Chart;

namespace GalvaRia.Widgets.ComboChart;

/// <summary>
/// Key drives selection matching and Text is what DisplayMemberPath shows. IsSettingsCommand marks
/// the appended settings entry, which is never treated as a period.
/// </summary>
internal sealed record ComboChartPeriodTabItem(
    string Key,
    string Text,
    bool IsSettingsCommand = false);

internal sealed class ComboChartPeriodTabBar : Grid
{
    private const double ActionButtonWidth = 14;
    private const double ActionButtonHeight = 14;
    private const double ActionButtonIconSize = 12;
    private const double ActionButtonCornerRadius = 2;
    private const string PeriodSettingsCommandKey = "__period-settings__";
    /// <summary>
    /// This value is recomputed from the shared chrome metrics on every access. The constructor
    /// reads it once and uses it for both Height and MinHeight.
    /// </summary>
    internal static double DesignBarHeight =>
        GalvaRiaChart.ChartChromeTabMetrics.ResolveBarHeight(
            "avalonia.navigation.moduleSecondaryTabBar");

    /// <summary>
    /// One shared instance is appended after the periods in every SetupTabs call.
    /// </summary>
    private static readonly ComboChartPeriodTabItem PeriodSettingsCommand =
        new(PeriodSettingsCommandKey, "周期设置", IsSettingsCommand: true);

    /// <summary>
    /// Period entries in the overflow menu are checkable with 12-size icons. The settings entry
    /// uses the config below with no check mark, and GetOverflowItemConfig chooses between the two.
    /// </summary>
    private static readonly FxItemConfig PeriodOverflowItemConfig =
        FxItemConfig.DefaultFor(FxItemVariant.Checkable) with
        {
            IconSizePattern = IconSizePattern.Pattern12
        };


    private static readonly FxItemConfig PeriodSettingsOverflowItemConfig =
        new()
        {
            CheckPlacement = FxItemCheckPlacement.None
        };

    private readonly FxOverflowTabBar _tabBar;
    private readonly List<ComboChartPeriodTabItem> _items;
    /// <summary>
    /// Set to true while selection is applied from code, so OnTabBarSelectionChanged ignores the
    /// change events that result.
    /// </summary>
    private bool _isSyncingSelection;
    /// <summary>
    /// Holds the last real period key, or null when nothing matched. It is used to restore the
    /// selection after the settings entry is picked.
    /// </summary>
    private string? _selectedPeriodKey;

    public event Action<string>? SelectedKeyChanged;
    public event Action? RestoreRequested;
    public event Action? IncreaseRequested;
    public event Action? DecreaseRequested;
    public event Action? PeriodSettingsRequested;

    public ComboChartPeriodTabBar()
    {
        // The tab bar queries these providers for each item, and every one of them special-cases
        // only the settings entry.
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
        _items = new List<ComboChartPeriodTabItem>();

        var barHeight = DesignBarHeight;
        // Column 0 stretches for the tabs, which may collapse fully. Column 1 sizes itself to the
        // action buttons.
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        ClipToBounds = true;
        Height = barHeight;
        MinHeight = barHeight;
        VerticalAlignment = VerticalAlignment.Center;
        _tabBar.SelectionChanged += OnTabBarSelectionChanged;

        Children.Add(_tabBar);
        SetColumn(_tabBar, 0);

        Children.Add(CreateActionBar());
    }

    private Control CreateActionBar()
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.SetSpacingMetric(ComponentMetricKeys.MarginLg);
        panel.SetMarginMetrics(
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginNone);
        // Puts the action panel in the Auto column, while the tab bar stays in column 0.
        SetColumn(panel, 1);

        panel.Children.Add(CreateActionButton(
            FigmaIconKeys.CommonSend24,
            "恢复",
            () => RestoreRequested?.Invoke()));

        panel.Children.Add(CreateActionButton(
            FigmaIconKeys.CommonAddCircle24,
            "放大或增加",
            () => IncreaseRequested?.Invoke()));

        panel.Children.Add(CreateActionButton(
            FigmaIconKeys.CommonMinusCircle24,
            "缩小或减少",
            () => DecreaseRequested?.Invoke()));

        return panel;
    }

    private Control CreateActionButton(string iconKey, string tooltip, Action onClick)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Toolbar,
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
        // Click is forwarded without being marked handled. The callback raises its public event
        // only when that event has subscribers.
        button.Click += (_, _) => onClick();
        ToolTip.SetTip(button, tooltip);
        return button;
    }
    /// <summary>
    /// Returns an icon only for the settings entry and null for every other value.
    /// </summary>
    private static Control? CreateTabItemContent(object value)
    {
        if (value is not ComboChartPeriodTabItem { IsSettingsCommand: true })
        {
            return null;
        }

        return new GalvaRiaIcon(FigmaIconKeys.CommonSetting24, "Brush.IconSecondary", "Brush.IconActive")
        {
            SizePattern = IconSizePattern.Pattern16,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// In the overflow list the settings entry shows a smaller icon next to its text. Every other
    /// value gets null.
    /// </summary>
    private static Control? CreateOverflowTabItemContent(object value)
    {
        if (value is not ComboChartPeriodTabItem { IsSettingsCommand: true } item)
        {
            return null;
        }

        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        panel.Children.Add(new GalvaRiaIcon(FigmaIconKeys.CommonSetting24, "Brush.IconSecondary", "Brush.IconActive")
        {
            SizePattern = IconSizePattern.Pattern12,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        });
        var text = new FxTextBlock
        {
            Text = item.Text,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18],
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        text.SetFontSizeKey(FontKeys.Smaller);
        panel.Children.Add(text);
        return panel;
    }

    private static FxItemConfig GetOverflowItemConfig(object value)
    {
        return value is ComboChartPeriodTabItem { IsSettingsCommand: true }
            ? PeriodSettingsOverflowItemConfig
            : PeriodOverflowItemConfig;
    }

    private static object? GetTabItemToolTip(object value)
    {
        return value is ComboChartPeriodTabItem { IsSettingsCommand: true }
            ? "周期设置"
            : null;
    }

    private static bool ShouldShowTabItemBorder(object value)
    {
        return value is not ComboChartPeriodTabItem { IsSettingsCommand: true };
    }

    private static bool ShouldInsertOverflowSeparatorBefore(object value)
    {
        return value is ComboChartPeriodTabItem { IsSettingsCommand: true };
    }

    /// <summary>
    /// Replaces all items, appends the settings command last, and gives the tab bar a copy so later
    /// edits to _items do not change its source. For example, periods 1m and 5m produce three
    /// entries, with settings at index 2.
    /// </summary>
    public void SetupTabs(
        IEnumerable<ComboChartPeriodTabItem> items,
        string selectedKey)
    {
        _items.Clear();
        _items.AddRange(items);
        _items.Add(PeriodSettingsCommand);
        _tabBar.ItemsSource = _items.ToList();
        SynchronizeSelection(selectedKey);
    }

    public void SelectTab(string key)
    {
        SynchronizeSelection(key);
    }

    /// <summary>
    /// The flag is reset in finally, so an exception in SelectTabCore cannot leave later user
    /// selections ignored.
    /// </summary>
    private void SynchronizeSelection(string? key)
    {
        _isSyncingSelection = true;
        try
        {
            SelectTabCore(key);
        }
        finally
        {
            _isSyncingSelection = false;
        }
    }

    private void SelectTabCore(string? key)
    {
        // The match is case-insensitive and skips the settings entry, and with duplicate keys the
        // first one wins. For example, key "5M" matches an item whose Key is "5m", and
        // _selectedPeriodKey then stores "5m".
        var item = _items.FirstOrDefault(candidate =>
            !candidate.IsSettingsCommand &&
            string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase));
        _selectedPeriodKey = item?.Key;
        _tabBar.SelectedItem = item;
        // An unknown or null key clears the selection with index -1. IndexOf uses record value
        // equality, so it returns the first equal entry.
        _tabBar.SelectedIndex = item is null ? -1 : _items.IndexOf(item);
    }

    private void OnTabBarSelectionChanged(object? sender, EventArgs e)
    {
        // Ignores changes raised by this class's own synchronization and any selection that is not
        // a tab item.
        if (_isSyncingSelection ||
            _tabBar.SelectedItem is not ComboChartPeriodTabItem item)
        {
            return;
        }

        if (item.IsSettingsCommand)
        {
            // Selecting the settings entry first puts the previous period back, using an empty key
            // when none was recorded. PeriodSettingsRequested is raised afterwards, so its
            // handlers see the restored selection.
            SynchronizeSelection(_selectedPeriodKey ?? string.Empty);
            PeriodSettingsRequested?.Invoke();
            return;
        }

        // Only user picks of real periods get here, and the stored key is what later restores use.
        _selectedPeriodKey = item.Key;
        SelectedKeyChanged?.Invoke(item.Key);
    }
}
