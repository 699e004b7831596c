/*
 * A header bar that lets the user pick which watch-list source is shown and toggle futures filter
 * categories. The pill button on the left opens a source dropdown, and the funnel toggle on the
 * right opens a separate filter menu. State lives in `_current`, the ordered managed-source list,
 * two optional external labels and the active filter set. Every public mutator runs
 * `EnsureCurrentSourceVisible` and then `UpdateLabel`, so `_current` stays selectable and the pill
 * text matches it. Both popups rebuild their rows from this state each time they open. User
 * choices are reported through `SourceChanged`, `FilterChanged` and `ManageEntriesClicked`.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.Arbitrage;
using GalvaRia.UI;
using GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalvaRia.Widgets.FutureSecurityList;

public class WatchListSelectorBar : FxBorder
{
    /// <summary>
    /// Toast text shown when the user tries to uncheck the only remaining filter category.
    /// </summary>
    private const string MinimumFilterSelectionWarning = "最少保留一个选项";
    private const string CbasPageName = "自选列表";
    private const string CbasSourceActionGroup = "列表来源";
    private const string CbasFilterActionGroup = "筛选";
    private const double SourceDropdownWidth = 192;
    private const double FilterDropdownWidth = 168;
    private const double HeaderActionButtonSize = 28;
    private const double DropdownRowMinWidth = 120;
    private const double SourceDropdownCheckColumnWidth = 16;
    private const double FilterMenuItemCheckColumnWidth = 16;
    /// <summary>
    /// Preferred source whenever a fallback has to be chosen among the managed sources.
    /// </summary>
    private const WatchListSource DefaultManagedSource = WatchListSource.JalsavanWatchList;

    /// <summary>
    /// Starts at `AllMain`, but the constructor's `ResetManagedSourcesToDefault` runs
    /// `EnsureCurrentSourceVisible` with no external labels. `AllMain` is then an external slot
    /// without a label, so it becomes `JalsavanWatchList`, which is in the default displayed list.
    /// </summary>
    private WatchListSource _current = WatchListSource.AllMain;
    private FxButton? _pill;
    /// <summary>
    /// One popup instance is reused for every open; `OpenDropdown` assigns a fresh child and the
    /// `Closed` handler clears it.
    /// </summary>
    private readonly FxPopup _popup = new() { Placement = PlacementMode.BottomEdgeAlignedLeft, IsLightDismissEnabled = true, ShouldUseOverlayLayer = true };
    /// <summary>
    /// Replaced with a newly built menu on each open, so its check states always come from
    /// `_activeFilters`.
    /// </summary>
    private FxContextMenu? _filterPopup;
    private FxToggleButton? _filterBtn;
    /// <summary>
    /// Order here is the order of the managed rows in the dropdown and in
    /// `CreateManagedDisplayedItems`.
    /// </summary>
    private readonly List<WatchListSource> _managedSources = [];

    /// <summary>
    /// When set, the current name labels the `AllMain` slot and the previous name labels the
    /// `CzceNight` slot.
    /// </summary>
    private string? _currentExternalSourceName;
    private string? _previousExternalSourceName;

    /// <summary>
    /// All six categories start active; the menu click handler refuses to remove the last one, so
    /// the set never becomes empty through the menu.
    /// </summary>
    private readonly HashSet<FuturesFilterCategory> _activeFilters = new()
    {
        FuturesFilterCategory.Futures, FuturesFilterCategory.Options,
        FuturesFilterCategory.Overseas, FuturesFilterCategory.Forex,
        FuturesFilterCategory.Gold, FuturesFilterCategory.Other
    };

    /// <summary>
    /// Array order is the row order of the filter menu; the names are the row texts.
    /// </summary>
    private static readonly (FuturesFilterCategory Category, string Name)[] FilterCategories =
    [
        (FuturesFilterCategory.Futures, "期货"),
        (FuturesFilterCategory.Options, "期权"),
        (FuturesFilterCategory.Overseas, "外盘"),
        (FuturesFilterCategory.Forex, "外汇"),
        (FuturesFilterCategory.Gold, "黄金"),
        (FuturesFilterCategory.Other, "其他")
    ];

    /// <summary>
    /// Supplies display names for the managed sources, the default order, and the fallback list
    /// used when `_managedSources` is empty.
    /// </summary>
    private static readonly (WatchListSource Source, string Name)[] ManagedSourceCandidates =
    [
        (WatchListSource.RecentlyViewed, "最近浏览"),
        (WatchListSource.JalsavanWatchList, "自选")
    ];

    /// <summary>
    /// Looked up from the theme brush table on every access instead of being cached in a field.
    /// </summary>
    private static IBrush HoverBg =>
        Themes.Brushes["Brush.SurfaceHover"];

    private static IBrush DropdownSeparatorBrush =>
        Themes.Brushes["Brush.Divider08"];

    private const string ComboBoxDropDownClass = "fx-combobox-dropdown";
    private const string ComboBoxDropDownItemClass = "fx-combobox-dropdown-item";
    private const string ComboBoxDropDownSelectedClass = "fx-selected";
    private static readonly string DropdownRowContentGapMetricKey = ComponentMetricKeys.GapSm;

    public event Action<WatchListSource>? SourceChanged;
    public event Action? ManageEntriesClicked;
    public event Action<HashSet<FuturesFilterCategory>>? FilterChanged;

    /// <summary>
    /// Goes through `GetSourceName`, so an external label replaces the built-in name when one is
    /// set.
    /// </summary>
    public string CurrentSourceTitle => GetSourceName(_current);

    public WatchListSource CurrentSource
    {
        get => _current;
        set
        {
            // `CustomArbitrage` is swapped for the first selectable source while the arbitrage
            // entry is hidden; `EnsureCurrentSourceVisible` then applies the remaining rules.
            _current = value == WatchListSource.CustomArbitrage && !ArbitrageFeatureHelper.DiyArbitrageEntryVisible
                ? GetFirstSelectableSource()
                : value;
            EnsureCurrentSourceVisible();
            UpdateLabel();
        }
    }

    /// <summary>
    /// Returns the internal set itself, whereas `FilterChanged` hands out a copy.
    /// </summary>
    public HashSet<FuturesFilterCategory> ActiveFilters => _activeFilters;
    public IReadOnlyList<WatchListSource> ManagedSources => _managedSources;

    public void SetExternalSourceLabels(string? currentName, string? previousName)
    {
        // Blank or whitespace names become null and the others are trimmed, e.g. "  A " becomes
        // "A"; only the current name decides `HasExternalSourceLabels`.
        _currentExternalSourceName = string.IsNullOrWhiteSpace(currentName) ? null : currentName.Trim();
        _previousExternalSourceName = string.IsNullOrWhiteSpace(previousName) ? null : previousName.Trim();
        // May move `_current`, e.g. from `CzceNight` to `AllMain` when only a current name is
        // given.
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    public void ClearExternalSourceLabels()
    {
        // Without labels, `AllMain` and `CzceNight` are no longer selectable, so the next call
        // moves `_current` to a managed fallback.
        _currentExternalSourceName = null;
        _previousExternalSourceName = null;
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    public WatchListSelectorBar()
    {
        // Runs before `_pill` exists, so its `UpdateLabel` does nothing; the label is set at the
        // end of the constructor.
        ResetManagedSourcesToDefault();
        Height = 34;
        Background = Brushes.Transparent;
        this.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm);

        // Source pill; its caret points up while the dropdown is open.
        const string sourceButtonComponentKey = "avalonia.navigation.moduleSecondaryTabBar";
        var backgroundKey = FxComponentThemeTokens.BrushKey(sourceButtonComponentKey, "background");
        var foregroundKey = FxComponentThemeTokens.BrushKey(sourceButtonComponentKey, "activeForeground");
        var borderKey = FxComponentThemeTokens.BrushKey(sourceButtonComponentKey, "activeBorder");
        var borderThicknessKey = FxComponentThemeTokens.MetricKey(sourceButtonComponentKey, "BorderThickness");
        var sourceButtonRadiusKey = FxComponentThemeTokens.MetricKey(sourceButtonComponentKey, "Radius.Medium");

        _pill = new FxButton
        {
            Size = GalvaRiaControlSize.Small,
            Variant = GalvaRiaButtonVariant.Ghost,
            TrailingIconKey = IconKeys.FillCaretDown,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        _pill.SetBackgroundKey(backgroundKey);
        _pill.SetForegroundKey(foregroundKey);
        _pill.IconFillColorKey = foregroundKey;
        _pill.SetBorderBrushKey(borderKey);
        _pill.SetBorderThicknessMetric(borderThicknessKey);
        _pill.Padding = new Thickness(8, 0);
        _pill.SetFontSizeKey(FontKeys.Smaller);

        // The callback pins the pill height at 24 by setting `Height`, `MinHeight` and
        // `MaxHeight`, and re-reads the corner radius and font size from the listed theme keys.
        _pill.BindThemeTokens(() =>
        {
            var height = 24d;
            _pill.Height = height;
            _pill.MinHeight = height;
            _pill.MaxHeight = height;
            _pill.CornerRadius = new CornerRadius(
                ThemeMetricExtension.EvaluateMetricExpression(sourceButtonRadiusKey));
            _pill.FontSize = Themes.Fonts[FontKeys.Smaller];
        }, sourceButtonRadiusKey, FontKeys.Smaller);
        _pill.Click += (_, _) => OnPillPressed();

        // Filter button — header 级功能入口，独立于 pill（pill 是 source-only 切换）
        _filterBtn = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.Toggle,
            IconKey = IconKeys.CommonFunnel,
            IconFillColorKey = "Brush.IconSecondary",
            Width = HeaderActionButtonSize,
            MinWidth = HeaderActionButtonSize,
            Height = HeaderActionButtonSize,
            MinHeight = HeaderActionButtonSize,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(_filterBtn, CbasFilterActionGroup);
        GalvaRiaAutomation.SetControl(_filterBtn, "行情列表筛选", "打开最近浏览和自选列表右侧筛选功能菜单", AutomationControlType.Button);
        _filterBtn.Click += (_, e) =>
        {
            // Marking the click handled keeps it from bubbling to ancestors of the bar.
            e.Handled = true;
            OnFilterPressed(_filterBtn);
        };

        // With `LastChildFill` off, the pill keeps its own width at the left instead of stretching
        // to the filter button.
        var panel = new FxDockPanel { LastChildFill = false };
        DockPanel.SetDock(_filterBtn, Dock.Right);
        DockPanel.SetDock(_pill, Dock.Left);
        panel.Children.Add(_filterBtn);
        panel.Children.Add(_pill);

        // Popup lives outside the control chrome; _pill is the popup anchor target.
        _popup.PlacementTarget = _pill;
        // The popup is added to the panel so it joins the control tree; `PlacementTarget`
        // positions it under the pill.
        panel.Children.Add(_popup);

        // Restore the pill affordance when the dropdown closes for any reason
        // (selection, dismiss-by-light, keyboard escape, etc.) rather than
        // toggling the caret in the click handler.
        _popup.Closed += (_, _) =>
        {
            _pill.TrailingIconKey = IconKeys.FillCaretDown;
            // Dropping the child makes the next open build a fresh row list from current state.
            _popup.Child = null;
        };

        Child = panel;
        UpdateLabel();
    }

    /// <summary>
    /// The null check covers calls made during construction before the pill is created.
    /// </summary>
    private void UpdateLabel()
    {
        if (_pill != null)
            _pill.Content = GetSourceName(_current);
    }

    public void ResetManagedSourcesToDefault()
    {
        // Restores both candidates in table order, then revalidates `_current` against the new
        // list.
        _managedSources.Clear();
        _managedSources.AddRange(ManagedSourceCandidates.Select(x => x.Source));
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    /// <summary>
    /// Drops sources that `IsManagedSource` rejects and duplicates, keeping first occurrences. E.g.
    /// [`Jalsavan`, `RecentlyViewed`, `Jalsavan`, `AllMain`] gives [`Jalsavan`, `RecentlyViewed`],
    /// [`RecentlyViewed`] gives [`Jalsavan`, `RecentlyViewed`], and an empty input gives
    /// [`Jalsavan`].
    /// </summary>
    public void SetManagedSources(IEnumerable<WatchListSource> sources)
    {
        _managedSources.Clear();
        foreach (var source in sources)
        {
            if (!IsManagedSource(source))
                continue;
            if (!_managedSources.Contains(source))
                _managedSources.Add(source);
        }

        // JalsavanWatchList is always kept; if missing it goes to the front. This matches IsPinned in
        // CreateManagedDisplayedItems.
        if (!_managedSources.Contains(WatchListSource.JalsavanWatchList))
            _managedSources.Insert(0, WatchListSource.JalsavanWatchList);
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    public void SelectDefaultManagedSource()
    {
        // Snapshot of the displayed managed sources, which come from `_managedSources` or the
        // candidate table when it is empty.
        var displayed = GetDisplayedManagedSources().ToArray();
        // The fallback argument is evaluated even when unused. This picks JalsavanWatchList if
        // displayed, else the first displayed source, and ignores external labels;
        // EnsureCurrentSourceVisible then applies the slot rules.
        _current = displayed.Contains(DefaultManagedSource) ? DefaultManagedSource : displayed.FirstOrDefault(GetFirstSelectableSource());
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    /// <summary>
    /// Lists the candidates not currently displayed, with `IsDisplayed` false; with the default
    /// list this is empty.
    /// </summary>
    public IReadOnlyList<ListItemNode> CreateManagedAvailableItems()
    {
        var displayed = new HashSet<WatchListSource>(_managedSources);
        return ManagedSourceCandidates
            .Where(x => !displayed.Contains(x.Source))
            .Select(x => new ListItemNode { Key = x.Source.ToString(), Name = x.Name, IsDisplayed = false })
            .ToList();
    }

    /// <summary>
    /// Marks `JalsavanWatchList` as pinned, which matches the rule in `SetManagedSources` that
    /// always keeps it.
    /// </summary>
    public IReadOnlyList<ListItemNode> CreateManagedDisplayedItems()
        => _managedSources
            .Select(source => new ListItemNode
            {
                Key = source.ToString(),
                Name = GetSourceName(source),
                IsDisplayed = true,
                IsPinned = source == WatchListSource.JalsavanWatchList
            })
            .ToList();

    // ─── 筛选菜单（从 header 筛选按钮打开）────────────────────────────────────

    private void OnFilterPressed(Control anchor)
    {
        // A press while the menu is open closes it, so the funnel button acts as a toggle.
        if (_filterPopup != null && _filterPopup.IsOpen)
        {
            _filterPopup.Close();
            return;
        }

        _filterPopup = new FxContextMenu
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Width = FilterDropdownWidth,
            MinWidth = FilterDropdownWidth,
            MaxHeight = 400
        };
        _filterPopup.SetBorderBrushKey("Brush.Border12");
        _filterPopup.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        // The style owns the menu's visuals and the combobox dropdown class is applied, so the
        // menu looks like the source dropdown.
        FxComponentThemeBinder.SetStyleOwnsVisual(_filterPopup, true);
        _filterPopup.Classes.Set(ComboBoxDropDownClass, true);
        foreach (var (cat, name) in FilterCategories)
            _filterPopup.Items.Add(BuildFilterMenuItem(cat, name));

        // `Opened` and `Closed` keep the toggle button's checked state matching whether the menu
        // is showing.
        _filterPopup.Opened += (_, _) =>
        {
            if (_filterBtn != null) _filterBtn.IsChecked = true;
        };
        _filterPopup.Closed += (_, _) =>
        {
            if (_filterBtn != null) _filterBtn.IsChecked = false;
        };
        _filterPopup.Open(anchor);
    }

    /// <summary>
    /// Builds one checkable row whose click toggles the category in `_activeFilters`.
    /// `StaysOpenOnClick` lets several categories be toggled in one visit.
    /// </summary>
    private FxMenuItem BuildFilterMenuItem(FuturesFilterCategory cat, string name)
    {
        bool isChecked = _activeFilters.Contains(cat);

        var checkIcon = CreateFilterCheckIcon(isChecked);
        var menuItem = new FxMenuItem
        {
            Header = CreateFilterMenuItemContent(name, checkIcon),
            IsChecked = isChecked,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            StaysOpenOnClick = true
        };
        FxComponentThemeBinder.SetStyleOwnsVisual(menuItem, true);
        menuItem.Classes.Set(ComboBoxDropDownItemClass, true);
        menuItem.Classes.Set(ComboBoxDropDownSelectedClass, isChecked);
        ApplyDropdownMenuItemMetrics(menuItem);

        menuItem.Click += (_, _) =>
        {
            // Blocks removing the last active category, e.g. with only Gold active a click on Gold
            // shows the warning for 3000 ms and changes nothing.
            if (_activeFilters.Count == 1 && _activeFilters.Contains(cat))
            {
                ToastService.ShowWarning(MinimumFilterSelectionWarning, 3000);
                return;
            }

            bool nowChecked;
            // `Remove` returns true when the category was active, which means the click unchecks
            // it; otherwise the click adds it.
            if (_activeFilters.Remove(cat))
                nowChecked = false;
            else
            {
                nowChecked = true;
                _activeFilters.Add(cat);
            }

            menuItem.IsChecked = nowChecked;
            menuItem.Classes.Set(ComboBoxDropDownSelectedClass, nowChecked);
            // The check mark is hidden through opacity, so the row layout does not shift.
            checkIcon.Opacity = nowChecked ? 1 : 0;
            // Reports the toggle under the page name and filter group, together with the row text
            // and the new state.
            Cbas.ReportAction(CbasPageName, [CbasFilterActionGroup, name, nowChecked ? "勾选" : "取消"]);
            // Passes a copy so handlers cannot alter the bar's own set.
            FilterChanged?.Invoke(new HashSet<FuturesFilterCategory>(_activeFilters));
        };

        return menuItem;
    }

    private static Control CreateFilterMenuItemContent(string text, GalvaRiaIcon checkIcon)
        => CreateDropdownRowContent(text, checkIcon, FilterMenuItemCheckColumnWidth);

    /// <summary>
    /// Also used by the source rows, where it marks the selected source; hit testing is off so
    /// clicks reach the row.
    /// </summary>
    private static GalvaRiaIcon CreateFilterCheckIcon(bool isChecked)
    {
        var icon = new GalvaRiaIcon(IconKeys.CommonChecked)
        {
            SizePattern = IconSizePattern.Large,
            FillColorKey = "Brush.IconPrimary",
            Width = FilterMenuItemCheckColumnWidth,
            Height = FilterMenuItemCheckColumnWidth,
            Opacity = isChecked ? 1 : 0,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        return icon;
    }

    /// <summary>
    /// Source rows and filter menu items get the same minimum width and paddings, so both dropdowns
    /// line up.
    /// </summary>
    private static void ApplyDropdownRowMetrics(FxBorder row)
    {
        row.MinWidth = DropdownRowMinWidth;
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.ClipToBounds = true;
        row.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
    }

    private static void ApplyDropdownMenuItemMetrics(FxMenuItem menuItem)
    {
        menuItem.MinWidth = DropdownRowMinWidth;
        // Zero `MinHeight` lets the padding metrics alone decide the item height.
        menuItem.MinHeight = 0;
        menuItem.HorizontalAlignment = HorizontalAlignment.Stretch;
        menuItem.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
    }

    /// <summary>
    /// Two-column grid with a fixed leading column and a star column for the label, e.g. a width of
    /// 16 gives the definition "16,*". Long text is trimmed with an ellipsis.
    /// </summary>
    private static FxGrid CreateDropdownRowContent(string text, Control leadingVisual, double leadingColumnWidth)
    {
        var label = new FxTextBlock
        {
            Text = text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left
        };
        label.SetForegroundKey("Brush.TextPrimary");
        label.SetFontSizeKey(FontKeys.Smaller);
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions($"{leadingColumnWidth},*"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        grid.SetColumnSpacingMetric(DropdownRowContentGapMetricKey);

        Grid.SetColumn(leadingVisual, 0);
        grid.Children.Add(leadingVisual);

        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        return grid;
    }

    // ─── 源选择 dropdown ───────────────────────────────────

    private void OnPillPressed()
    {
        // A second press on the pill closes the open dropdown instead of rebuilding it.
        if (_popup.IsOpen)
        {
            _popup.IsOpen = false;
            return;
        }

        OpenDropdown();
    }

    /// <summary>
    /// Row order is: external rows, a separator only when both groups have rows, managed rows, a
    /// separator if any source rows exist, and finally the management entry.
    /// </summary>
    private void OpenDropdown()
    {
        var content = new FxStackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        var displayedExternalSources = GetDisplayedExternalSources().ToList();
        var displayedManagedSources = GetDisplayedManagedSources().ToList();

        foreach (var (source, name) in displayedExternalSources)
        {
            // The check mark shows on the row whose source equals `_current`.
            content.Children.Add(BuildSourceRow(source, name, source == _current));
        }

        if (displayedExternalSources.Count > 0 && displayedManagedSources.Count > 0)
            content.Children.Add(BuildSeparator());

        foreach (var source in displayedManagedSources)
        {
            content.Children.Add(BuildSourceRow(source, GetSourceName(source), source == _current));
        }

        if (displayedExternalSources.Count > 0 || displayedManagedSources.Count > 0)
            content.Children.Add(BuildSeparator());
        content.Children.Add(BuildManageRow("常驻列表入口管理", IconKeys.CommonEdit, false, () => ManageEntriesClicked?.Invoke()));

        var panel = new FxBorder
        {
            Width = SourceDropdownWidth,
            Child = content,
            ClipToBounds = true
        };
        panel.SetBackgroundKey("Brush.Menu.Background");
        panel.SetBorderBrushKey("Brush.Border12");
        panel.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        panel.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        panel.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm);
        panel.SetShadowMetrics("ShadowMdColor", ComponentMetricKeys.ShadowSmOffsetY, ComponentMetricKeys.ShadowSmBlur, 0, 0);

        // The dropdown panel uses a fixed 192 width, menu background, border, radius and a small
        // shadow.
        _popup.Child = panel;
        // Show the up caret while the popup is open; _popup.Closed restores it.
        _pill!.TrailingIconKey = IconKeys.FillCaretUp;
        _popup.Open();
    }

    private FxBorder BuildSourceRow(WatchListSource source, string name, bool isSelected)
    {
        var checkIcon = CreateFilterCheckIcon(isSelected);
        var label = CreateDropdownRowContent(name, checkIcon, SourceDropdownCheckColumnWidth);

        var row = new FxBorder
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = label
        };
        ApplyDropdownRowMetrics(row);
        row.PointerEntered += (_, _) => row.Background = HoverBg;
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        // Sets `_current` directly, without `EnsureCurrentSourceVisible`; the rows only offer
        // displayed sources. The popup closes first, then the label updates, the choice is
        // reported and `SourceChanged` fires.
        row.PointerPressed += (_, _) =>
        {
            _popup.IsOpen = false;
            _current = source;
            UpdateLabel();
            Cbas.ReportAction(CbasPageName, [CbasSourceActionGroup, name]);
            SourceChanged?.Invoke(source);
        };

        return row;
    }

    private FxBorder BuildManageRow(string text, string iconKey, bool hasShadow, Action onClick)
    {
        var icon = new GalvaRiaIcon(iconKey)
        {
            Width = SourceDropdownCheckColumnWidth,
            Height = SourceDropdownCheckColumnWidth,
            SizePattern = IconSizePattern.Middle,
            FillColorKey = "Brush.IconPrimary",
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = true
        };
        var label = CreateDropdownRowContent(text, icon, SourceDropdownCheckColumnWidth);
        var row = new FxBorder
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = label
        };
        ApplyDropdownRowMetrics(row);

        if (hasShadow)
            row.SetShadowMetrics("ShadowMdColor", ComponentMetricKeys.ShadowSmOffsetY, ComponentMetricKeys.ShadowSmBlur, 0, 0);

        row.PointerEntered += (_, _) => row.Background = HoverBg;
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        // Closes the dropdown before reporting and running the callback, so the callback opens
        // nothing on top of a live dropdown.
        row.PointerPressed += (_, _) =>
        {
            _popup.IsOpen = false;
            Cbas.ReportAction(CbasPageName, [CbasSourceActionGroup, text]);
            onClick();
        };

        return row;
    }

    private FxBorder BuildSeparator() => new()
    {
        Height = 1,
        Background = DropdownSeparatorBrush,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>
    /// Rules are checked in order and the first match wins. A hidden `CustomArbitrage` falls back.
    /// `AllMain` or `CzceNight` without labels falls back. `CzceNight` with a current name but no
    /// previous name becomes `AllMain`. A managed source missing from the displayed list falls
    /// back.
    /// </summary>
    private void EnsureCurrentSourceVisible()
    {
        if (_current == WatchListSource.CustomArbitrage && !ArbitrageFeatureHelper.DiyArbitrageEntryVisible)
        {
            _current = GetFirstSelectableSource();
            return;
        }

        if (!HasExternalSourceLabels && IsExternalSlotSource(_current))
        {
            _current = GetFirstSelectableSource();
            return;
        }

        if (_current == WatchListSource.CzceNight && HasExternalSourceLabels && string.IsNullOrWhiteSpace(_previousExternalSourceName))
        {
            _current = WatchListSource.AllMain;
            return;
        }

        if (IsManagedSource(_current) && !GetDisplayedManagedSources().Contains(_current))
            _current = GetFirstSelectableSource();
    }

    /// <summary>
    /// Only `RecentlyViewed` and `JalsavanWatchList` count as managed; `SetManagedSources` discards
    /// anything else.
    /// </summary>
    private static bool IsManagedSource(WatchListSource source)
        => source == WatchListSource.RecentlyViewed
           || source == WatchListSource.JalsavanWatchList;

    /// <summary>
    /// Lazy iterator that yields `_managedSources` when it has entries, otherwise the candidate
    /// table in its order.
    /// </summary>
    private IEnumerable<WatchListSource> GetDisplayedManagedSources()
    {
        if (_managedSources.Count > 0)
        {
            foreach (var source in _managedSources)
                yield return source;
            yield break;
        }

        foreach (var candidate in ManagedSourceCandidates)
            yield return candidate.Source;
    }

    /// <summary>
    /// Yields nothing without a current name, and the previous slot only alongside it. E.g. "A" and
    /// "B" give (`AllMain`, "A") then (`CzceNight`, "B").
    /// </summary>
    private IEnumerable<(WatchListSource Source, string Name)> GetDisplayedExternalSources()
    {
        if (string.IsNullOrWhiteSpace(_currentExternalSourceName))
            yield break;

        yield return (WatchListSource.AllMain, _currentExternalSourceName!);

        if (!string.IsNullOrWhiteSpace(_previousExternalSourceName))
            yield return (WatchListSource.CzceNight, _previousExternalSourceName!);
    }

    /// <summary>
    /// Matches a display name against the displayed managed sources; on failure it reports false
    /// with `AllMain` as the out value.
    /// </summary>
    public bool TryMatchDisplayedManagedSource(string? name, out WatchListSource source)
    {
        var matchedSource = FindManagedSourceByName(GetDisplayedManagedSources(), name);
        if (matchedSource.HasValue)
        {
            source = matchedSource.Value;
            return true;
        }

        source = WatchListSource.AllMain;
        return false;
    }

    private WatchListSource? FindManagedSourceByName(
        IEnumerable<WatchListSource> managedSources,
        string? name)
    {
        foreach (var source in managedSources)
        {
            // Exact ordinal comparison of display names; a null name matches nothing, because
            // `GetSourceName` returns no null.
            if (string.Equals(GetSourceName(source), name, StringComparison.Ordinal))
                return source;
        }

        return null;
    }

    private bool HasExternalSourceLabels => !string.IsNullOrWhiteSpace(_currentExternalSourceName);

    /// <summary>
    /// With external labels, AllMain comes first. Otherwise prefer JalsavanWatchList, else the first
    /// displayed managed source. The displayed list falls back to the candidates, so it is not
    /// empty here.
    /// </summary>
    private WatchListSource GetFirstSelectableSource()
    {
        // `AllMain` is the first external row whenever labels exist.
        if (HasExternalSourceLabels)
            return WatchListSource.AllMain;

        var displayed = GetDisplayedManagedSources().ToArray();
        return displayed.Contains(DefaultManagedSource)
            ? DefaultManagedSource
            : displayed.FirstOrDefault();
    }

    private static bool IsExternalSlotSource(WatchListSource source)
        => source is WatchListSource.AllMain or WatchListSource.CzceNight;

    /// <summary>
    /// Resolves names in this order: an external label for its slot, then the candidate table, then
    /// the fallback's name for an unlabeled external slot, and last the enum name.
    /// </summary>
    private string GetSourceName(WatchListSource source)
    {
        if (source == WatchListSource.AllMain && !string.IsNullOrWhiteSpace(_currentExternalSourceName))
            return _currentExternalSourceName!;
        if (source == WatchListSource.CzceNight && !string.IsNullOrWhiteSpace(_previousExternalSourceName))
            return _previousExternalSourceName!;

        foreach (var candidate in ManagedSourceCandidates)
        {
            (var candidateSource, var candidateName) = candidate;
            if (candidateSource == source)
                return candidateName;
        }

        // An external slot with no labels takes the name of its fallback, e.g. "自选" when
        // JalsavanWatchList is displayed. The fallback is then a managed source named by the candidate
        // table, so the recursion stops after one step. The guard blocks self-recursion.
        if (IsExternalSlotSource(source) && !HasExternalSourceLabels)
        {
            var fallbackSource = GetFirstSelectableSource();
            if (fallbackSource != source)
                return GetSourceName(fallbackSource);
        }

        // Last resort, e.g. `CustomArbitrage` is shown as "CustomArbitrage".
        return source.ToString();
    }
}
