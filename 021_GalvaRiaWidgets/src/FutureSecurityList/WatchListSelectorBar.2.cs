/*
 * Header bar for a watch list with two controls. The left pill button shows the current source's
 * label and toggles a popup listing external-label rows, managed-source rows and a manage-entries
 * row. The right funnel toggle opens a check menu of futures categories. The current source,
 * managed list, external labels and active filters live in fields. Every public mutator ends with
 * EnsureCurrentSourceVisible and then UpdateLabel, so the current source stays one the dropdown
 * can show and the pill text matches it. The owner learns of user choices only through the
 * SourceChanged, ManageEntriesClicked and FilterChanged events.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using GalvaRia.Business;
using GalvaRia.Business.Arbitrage;
using GalvaRia.UI;
using GalvaRia.UI.Controls.ContextMenus;
using GalvaRia.Util;
using GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;

namespace GalvaRia.Widgets.FutureSecurityList;

/// <summary>
/// 自选列表来源选择栏。
/// 主按钮右侧带下拉箭头，点击展开下拉；选项含外部来源标签、常驻列表以及常驻列表入口管理。
/// </summary>
public class WatchListSelectorBar : FxBorder
{
    /// <summary>
    /// Gap between the fixed leading icon column and the label column, applied by
    /// CreateDropdownRowContent through SetColumnSpacingMetric to every dropdown row in both menus.
    /// </summary>
    private static readonly string DropdownRowContentGapMetricKey = ComponentMetricKeys.GapSm;
    /// <summary>
    /// Toast text shown when a click would uncheck the last remaining category and leave
    /// _activeFilters empty.
    /// </summary>
    private const string MinimumFilterSelectionWarning = "最少保留一个选项";
    /// <summary>
    /// Page name passed to every Cbas.ReportAction call in this class; the two group names below
    /// separate source picks from filter toggles.
    /// </summary>
    private const string CbasPageName = "自选列表";
    private const string CbasSourceActionGroup = "列表来源";
    /// <summary>
    /// Also used as the funnel button's tooltip text.
    /// </summary>
    private const string CbasFilterActionGroup = "筛选";
    /// <summary>
    /// Fixed width of the border that wraps the source popup, independent of the pill's own width.
    /// </summary>
    private const double SourceDropdownWidth = 192;
    private const double FilterDropdownWidth = 168;
    private const double HeaderActionButtonSize = 28;
    private const double DropdownRowMinWidth = 120;
    private const double SourceDropdownCheckColumnWidth = 16;
    private const double FilterMenuItemCheckColumnWidth = 16;
    /// <summary>
    /// Preferred landing source: GetFirstSelectableSource and SelectDefaultManagedSource pick it
    /// whenever it is among the displayed managed sources.
    /// </summary>
    private const WatchListSource DefaultManagedSource = WatchListSource.FuturesWatchList;
    /// <summary>
    /// Order here is the order of rows in the filter menu; the names are both the row labels and
    /// the values reported to Cbas.
    /// </summary>
    private static readonly (FuturesFilterCategory Category, string Name)[] FilterCategories =
    {
        (FuturesFilterCategory.Futures, "期货"),
        (FuturesFilterCategory.Options, "期权"),
        (FuturesFilterCategory.Overseas, "外盘"),
        (FuturesFilterCategory.Forex, "外汇"),
        (FuturesFilterCategory.Gold, "黄金"),
        (FuturesFilterCategory.Other, "其他"),
    };

    /// <summary>
    /// The only sources treated as managed; the order is the default managed list order and the
    /// order of the available list, and TemplateName is the label GetSourceName returns for each.
    /// </summary>
    private static readonly (WatchListSource Source, string TemplateName)[] ManagedSourceCandidates =
    [
        (WatchListSource.RecentlyViewed, "最近浏览"),
        (WatchListSource.FuturesWatchList, "期货通自选"),
        (WatchListSource.JalsavanWatchList, "同花顺自选"),
    ];

    /// <summary>
    /// Raised only when the user presses a source row, even if that source is already current;
    /// setting CurrentSource or calling the mutators never raises it.
    /// </summary>
    public event Action<WatchListSource>?                         SourceChanged;
    /// <summary>
    /// Raised after the popup is closed and the press is reported to Cbas.
    /// </summary>
    public event Action?                                          ManageEntriesClicked;
    /// <summary>右键功能菜单勾选类目时触发；始终携带完整的活跃筛选集合（空集=透传）。</summary>
    public event Action<HashSet<FuturesFilterCategory>>?          FilterChanged;

    /// <summary>
    /// Ordered managed list shown in the dropdown; SetManagedSources keeps it free of duplicates
    /// and non-managed kinds. If it is ever empty, GetDisplayedManagedSources falls back to all
    /// candidates.
    /// </summary>
    private readonly List<WatchListSource> _managedSources = [];

    private WatchListSource _current;
    /// <summary>
    /// Anchor of the source popup; its trailing caret flips up while the popup is open and down
    /// after it closes.
    /// </summary>
    private FxButton?       _pill;
    /// <summary>
    /// Replaced with a fresh popup on each open, so rows always reflect the current state.
    /// </summary>
    private FxPopup?        _popup;
    /// <summary>
    /// Also rebuilt on every open, so each item's check state is read from _activeFilters at that
    /// moment.
    /// </summary>
    private FxContextMenu?  _filterPopup;
    private FxToggleButton? _filterBtn;
    /// <summary>筛选类目当前激活集合：勾选 → 加入；取消 → 移除。</summary>
    private readonly HashSet<FuturesFilterCategory> _activeFilters = new()
    {
        FuturesFilterCategory.Futures, FuturesFilterCategory.Options,
        FuturesFilterCategory.Overseas, FuturesFilterCategory.Forex,
        FuturesFilterCategory.Gold, FuturesFilterCategory.Other
    };

    /// <summary>
    /// Trimmed label for the AllMain slot, or null when blank; a non-null value is what makes the
    /// external rows appear at all.
    /// </summary>
    private string? _currentExternalSourceName;
    /// <summary>
    /// Trimmed label for the CzceNight slot; shown only when the current label is also present.
    /// </summary>
    private string? _previousExternalSourceName;

    /// <summary>
    /// Style classes that make the filter menu and its items take the combo-box dropdown look; the
    /// selected class is toggled with each item's check state.
    /// </summary>
    private const string ComboBoxDropDownClass = "fx-combobox-dropdown";
    private const string ComboBoxDropDownItemClass = "fx-combobox-dropdown-item";
    private const string ComboBoxDropDownSelectedClass = "fx-selected";

    public WatchListSelectorBar()
    {
        // 基类是 Border；子元素通过 Child 赋值。
        Height = 34;
        Background = Brushes.Transparent;
        this.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm);

        // Pill sized to its text and docked left; its Content is the current source's label, set
        // by UpdateLabel.
        _pill = new FxButton
        {
            Size                = GalvaRiaControlSize.Lg,
            Variant             = GalvaRiaButtonVariant.Secondary,
            TrailingIconKey     = FigmaIconKeys.FillCaretDown24,
            VerticalAlignment   = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor              = new Cursor(StandardCursorType.Hand),
        };
        // The pill borrows brushes and metrics from the module secondary tab bar component's theme
        // tokens, so both controls share one look.
        var sourceButtonComponent = "avalonia.navigation.moduleSecondaryTabBar";
        string sourceButtonBackgroundKey = FxComponentThemeTokens.BrushKey(sourceButtonComponent, "background");
        string sourceButtonForegroundKey = FxComponentThemeTokens.BrushKey(sourceButtonComponent, "activeForeground");
        string sourceButtonBorderKey = FxComponentThemeTokens.BrushKey(sourceButtonComponent, "activeBorder");
        string sourceButtonHeightKey = FxComponentThemeTokens.MetricKey(sourceButtonComponent, "Height");
        string sourceButtonPaddingXKey = FxComponentThemeTokens.MetricKey(sourceButtonComponent, "Padding.X");
        string sourceButtonPaddingYKey = FxComponentThemeTokens.MetricKey(sourceButtonComponent, "Padding.Y");
        string sourceButtonBorderThicknessKey = FxComponentThemeTokens.MetricKey(sourceButtonComponent, "BorderThickness");
        string sourceButtonRadiusKey = FxComponentThemeTokens.MetricKey(sourceButtonComponent, "Radius.Medium");
        string sourceButtonFontSizeKey = FxComponentThemeTokens.MetricKey(sourceButtonComponent, "FontSize");
        _pill.SetBackgroundKey(sourceButtonBackgroundKey);
        _pill.SetForegroundKey(sourceButtonForegroundKey);
        _pill.IconFillColorKey = sourceButtonForegroundKey;
        _pill.SetBorderBrushKey(sourceButtonBorderKey);
        _pill.SetBorderThicknessMetric(sourceButtonBorderThicknessKey);
        _pill.SetPaddingMetrics(sourceButtonPaddingXKey, sourceButtonPaddingYKey, sourceButtonPaddingXKey, sourceButtonPaddingYKey);
        _pill.SetFontSizeKey(sourceButtonFontSizeKey);
        // Re-run when the listed height, radius and font-size tokens change. Pinning Height,
        // MinHeight and MaxHeight to the same evaluated value holds the pill at exactly the token
        // height.
        _pill.BindThemeTokens(() =>
        {
            double sourceButtonHeight = ThemeMetricExtension.EvaluateMetricExpression(sourceButtonHeightKey);
            _pill.Height = sourceButtonHeight;
            _pill.MinHeight = sourceButtonHeight;
            _pill.MaxHeight = sourceButtonHeight;
            _pill.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(sourceButtonRadiusKey));
            _pill.FontSize = ThemeMetricExtension.EvaluateMetricExpression(sourceButtonFontSizeKey);
        }, sourceButtonHeightKey, sourceButtonRadiusKey, sourceButtonFontSizeKey);
        // A click toggles the source popup: it closes an open one, otherwise it builds and opens a
        // new one.
        _pill.Click += (_, _) => OnPillPressed();

        _filterBtn = new FxToggleButton
        {
            Variant             = FxToggleButtonVariant.Square32,
            IconKey             = FigmaIconKeys.CommonFunnel24,
            IconFillColorKey    = "Brush.IconSecondary",
            Width               = HeaderActionButtonSize,
            MinWidth            = HeaderActionButtonSize,
            Height              = HeaderActionButtonSize,
            MinHeight           = HeaderActionButtonSize,
            VerticalAlignment   = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor              = new Cursor(StandardCursorType.Hand),
        };
        // Tooltip reuses the filter action group name.
        ToolTip.SetTip(_filterBtn, CbasFilterActionGroup);
        GalvaRiaAutomation.SetControl(_filterBtn, "行情列表筛选", "打开最近浏览和自选列表右侧筛选功能菜单", AutomationControlType.Button);
        // Marking the click handled stops it bubbling to ancestors before the menu is toggled.
        _filterBtn.Click += (_, e) =>
        {
            e.Handled = true;
            OnFilterPressed(_filterBtn);
        };

        // With LastChildFill off, the pill keeps its natural width instead of stretching across
        // the remaining space; the filter button is added first so it claims the right edge.
        var selectorRow = new FxDockPanel
        {
            LastChildFill = false,
        };
        DockPanel.SetDock(_filterBtn, Dock.Right);
        DockPanel.SetDock(_pill, Dock.Left);
        selectorRow.Children.Add(_filterBtn);
        selectorRow.Children.Add(_pill);
        Child = selectorRow;
        // Fills the managed list with all candidates; EnsureCurrentSourceVisible then moves
        // _current onto a selectable source before the label is first set.
        ResetManagedSourcesToDefault();
        UpdateLabel();
    }

    public WatchListSource CurrentSource
    {
        get => _current;
        // Assigning does not raise SourceChanged. CustomArbitrage is redirected while the feature
        // flag is off, and EnsureCurrentSourceVisible may redirect other values: RecentlyViewed,
        // when absent from the managed list, becomes FuturesWatchList if displayed.
        set
        {
            _current = value == WatchListSource.CustomArbitrage && !ArbitrageFeatureHelper.DiyArbitrageEntryVisible
                ? GetFirstSelectableSource()
                : value;
            EnsureCurrentSourceVisible();
            UpdateLabel();
        }
    }

    /// <summary>当前激活的筛选类目集合。</summary>
    public HashSet<FuturesFilterCategory> ActiveFilters => _activeFilters;

    /// <summary>
    /// Live read-only view of the managed list; it changes when SetManagedSources or
    /// ResetManagedSourcesToDefault runs.
    /// </summary>
    public IReadOnlyList<WatchListSource> ManagedSources => _managedSources;

    /// <summary>
    /// Blank names become null and others are trimmed. A blank current name hides both external
    /// rows even when a previous name is given, because GetDisplayedExternalSources needs the
    /// current one.
    /// </summary>
    public void SetExternalSourceLabels(string? currentName, string? previousName)
    {
        _currentExternalSourceName = string.IsNullOrWhiteSpace(currentName) ? null : currentName.Trim();
        _previousExternalSourceName = string.IsNullOrWhiteSpace(previousName) ? null : previousName.Trim();
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    /// <summary>
    /// If _current was AllMain or CzceNight, EnsureCurrentSourceVisible moves it to the default
    /// managed source, or the first displayed one.
    /// </summary>
    public void ClearExternalSourceLabels()
    {
        _currentExternalSourceName = null;
        _previousExternalSourceName = null;
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    /// <summary>
    /// Labels come from GetSourceName, so external names override template names for the two
    /// external slots.
    /// </summary>
    private void UpdateLabel()
    {
        if (_pill != null)
            _pill.Content = GetSourceName(_current);
    }

    public void ResetManagedSourcesToDefault()
    {
        _managedSources.Clear();
        _managedSources.AddRange(ManagedSourceCandidates.Select(x => x.Source));
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    /// <summary>
    /// Keeps only managed kinds, drops repeats at their first position and puts FuturesWatchList
    /// first if missing. For example, [Jalsavan, Jalsavan, AllMain] becomes [FuturesWatchList,
    /// Jalsavan].
    /// </summary>
    public void SetManagedSources(IEnumerable<WatchListSource> sources)
    {
        _managedSources.Clear();
        foreach (var source in sources)
        {
            if (IsManagedSource(source) && !_managedSources.Contains(source))
                _managedSources.Add(source);
        }
        if (!_managedSources.Contains(WatchListSource.FuturesWatchList))
            _managedSources.Insert(0, WatchListSource.FuturesWatchList);
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    /// <summary>
    /// Unlike GetFirstSelectableSource, this ignores external labels, so it picks the default
    /// managed source even while AllMain is shown. The FirstOrDefault argument is only the fallback
    /// for an empty sequence.
    /// </summary>
    public void SelectDefaultManagedSource()
    {
        var managed = GetDisplayedManagedSources().ToArray();
        _current = managed.Contains(DefaultManagedSource)
            ? DefaultManagedSource
            : managed.FirstOrDefault(GetFirstSelectableSource());
        EnsureCurrentSourceVisible();
        UpdateLabel();
    }

    /// <summary>
    /// Candidates absent from the managed list, in candidate order, for the manage view's
    /// not-displayed list; names are template names.
    /// </summary>
    public IReadOnlyList<ListItemNode> CreateManagedAvailableItems()
    {
        var displayed = new HashSet<WatchListSource>(_managedSources);
        return ManagedSourceCandidates
            .Where(x => !displayed.Contains(x.Source))
            .Select(x => new ListItemNode
            {
                Key = x.Source.ToString(),
                Name = x.TemplateName,
                IsDisplayed = false,
            })
            .ToList();
    }

    /// <summary>
    /// Current managed list in order, with FuturesWatchList pinned to match SetManagedSources
    /// always putting it back.
    /// </summary>
    public IReadOnlyList<ListItemNode> CreateManagedDisplayedItems()
    {
        return _managedSources
            .Select(source => new ListItemNode
            {
                Key = source.ToString(),
                Name = GetSourceName(source),
                IsDisplayed = true,
                IsPinned = source == WatchListSource.FuturesWatchList,
            })
            .ToList();
    }

    // ── 筛选 ──────────────────────────────────────────────────────────────

    private void OnFilterPressed(Control anchor)
    {
        // 已打开则关闭
        if (_filterPopup is { IsOpen: true })
        {
            // A second press on the funnel closes the open menu instead of stacking a new one.
            _filterPopup.Close();
            return;
        }

        // Rebuilt on each open so item checks match _activeFilters; right-aligned under the funnel
        // button.
        _filterPopup = new FxContextMenu
        {
            Placement       = PlacementMode.BottomEdgeAlignedRight,
            Width           = FilterDropdownWidth,
            MinWidth        = FilterDropdownWidth,
            MaxHeight       = 400,
        };
        _filterPopup.SetBorderBrushKey("Brush.Border12");
        _filterPopup.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        // Lets the style, rather than inline values, own the menu's visuals so the combo-box
        // dropdown class can restyle it.
        FxComponentThemeBinder.SetStyleOwnsVisual(_filterPopup, true);
        _filterPopup.Classes.Set(ComboBoxDropDownClass, true);

        // 筛选类目：期货 / 期权 / 外盘 / 外汇 / 黄金 / 其他。
        foreach (var (cat, name) in FilterCategories)
            _filterPopup.Items.Add(BuildFilterMenuItem(cat, name));

        // The toggle's checked state mirrors whether the menu is open, since the toggle itself
        // never opens or closes anything.
        _filterPopup.Opened += (_, _) =>
        {
            if (_filterBtn != null)
                _filterBtn.IsChecked = true;
        };
        _filterPopup.Closed += (_, _) =>
        {
            if (_filterBtn != null)
                _filterBtn.IsChecked = false;
        };

        _filterPopup.Open(anchor);
    }

    private FxMenuItem BuildFilterMenuItem(FuturesFilterCategory cat, string name)
    {
        // The icon is captured by the click handler and hidden with Opacity 0 rather than removed,
        // so the label column keeps its position.
        bool isChecked = _activeFilters.Contains(cat);
        var checkIcon = CreateFilterCheckIcon(isChecked);

        // StaysOpenOnClick lets several categories be toggled in one visit to the menu.
        var menuItem = new FxMenuItem
        {
            Header = CreateFilterMenuItemContent(name, checkIcon),
            IsChecked = isChecked,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            StaysOpenOnClick = true,
        };
        FxComponentThemeBinder.SetStyleOwnsVisual(menuItem, true);
        menuItem.Classes.Set(ComboBoxDropDownItemClass, true);
        menuItem.Classes.Set(ComboBoxDropDownSelectedClass, isChecked);
        ApplyDropdownMenuItemMetrics(menuItem);

        // Toggles this category in _activeFilters. With {Futures} active, clicking Futures only
        // shows the warning. With {Futures, Gold}, clicking Gold removes it and unchecks the row.
        menuItem.Click += (_, _) =>
        {
            // 不能全部不选：最少保留一个选项
            if (_activeFilters.Count == 1 && _activeFilters.Contains(cat))
            {
                ToastService.ShowWarning(MinimumFilterSelectionWarning);
                return;
            }

            bool nowChecked;
            // Remove returns true only when the category was active, which decides the new check
            // state in one lookup.
            if (_activeFilters.Remove(cat))
                nowChecked = false;
            else
            {
                nowChecked = true;
                _ = _activeFilters.Add(cat);
            }
            // Updates the check state, the selected class and the icon opacity together, because
            // the item is not rebuilt until the menu reopens.
            menuItem.IsChecked = nowChecked;
            menuItem.Classes.Set(ComboBoxDropDownSelectedClass, nowChecked);
            checkIcon.Opacity = nowChecked ? 1 : 0;
            Cbas.ReportAction(CbasPageName, CbasFilterActionGroup, name, nowChecked ? "勾选" : "取消");

            // Passes a copy, so a listener that changes the set leaves _activeFilters untouched.
            FilterChanged?.Invoke(new HashSet<FuturesFilterCategory>(_activeFilters));
        };

        return menuItem;
    }

    private static Control CreateFilterMenuItemContent(string text, GalvaRiaIcon checkIcon)
    {
        return CreateDropdownRowContent(text, checkIcon, FilterMenuItemCheckColumnWidth);
    }

    /// <summary>
    /// Shared by filter items and source rows; a fixed 16×16 size keeps the leading column aligned
    /// whether the check is visible or not.
    /// </summary>
    private static GalvaRiaIcon CreateFilterCheckIcon(bool isChecked)
    {
        var checkIcon = new GalvaRiaIcon(FigmaIconKeys.CommonChecked24)
        {
            SizePattern = IconSizePattern.Regular16,
            FillColorKey = "Brush.IconPrimary",
            Width = FilterMenuItemCheckColumnWidth,
            Height = FilterMenuItemCheckColumnWidth,
            Opacity = isChecked ? 1 : 0,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        return checkIcon;
    }

    /// <summary>
    /// Source-popup rows get the same minimum width and padding as filter menu items, so both
    /// dropdowns line up.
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
        // Clearing MinHeight lets padding and content alone decide the item's height.
        menuItem.MinHeight = 0;
        menuItem.HorizontalAlignment = HorizontalAlignment.Stretch;
        menuItem.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
    }

    /// <summary>
    /// Two-column grid: a leading column of fixed width and a star column for the label, trimmed
    /// with an ellipsis when too long. For example, a width of 16 gives the definition "16,*".
    /// </summary>
    private static FxGrid CreateDropdownRowContent(string text, Control leadingVisual, double leadingColumnWidth)
    {
        var label = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.SetForegroundKey("Brush.TextPrimary");
        label.SetFontSizeKey(FontKeys.Smaller);

        var content = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions($"{leadingColumnWidth},*"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.SetColumnSpacingMetric(DropdownRowContentGapMetricKey);

        Grid.SetColumn(leadingVisual, 0);
        content.Children.Add(leadingVisual);
        Grid.SetColumn(label, 1);
        content.Children.Add(label);

        return content;
    }

    // ── 数据源下拉 ────────────────────────────────────────────────────────

    private void OnPillPressed()
    {
        // Same toggle pattern as the filter button; the caret is restored by the popup's Closed
        // handler.
        if (_popup is { IsOpen: true })
        {
            _popup.IsOpen = false;
            return;
        }
        OpenDropdown();
    }

    /// <summary>
    /// Rebuilt on every open, so labels, managed order and the check mark always reflect current
    /// state.
    /// </summary>
    private void OpenDropdown()
    {
        var panel = new FxStackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // Row order is external rows, a separator only when both groups have rows, managed rows, a
        // separator before the manage row, then the manage row.
        var externalSources = GetDisplayedExternalSources().ToList();
        var managedSources = GetDisplayedManagedSources().ToList();

        foreach (var (source, name) in externalSources)
            panel.Children.Add(BuildSourceRow(source, name, source == _current));

        if (externalSources.Count > 0 && managedSources.Count > 0)
            panel.Children.Add(BuildSeparator());

        foreach (var source in managedSources)
            panel.Children.Add(BuildSourceRow(source, GetSourceName(source), source == _current));

        if (externalSources.Count > 0 || managedSources.Count > 0)
            panel.Children.Add(BuildSeparator());

        // The manage row closes the popup, reports its text to Cbas, then raises
        // ManageEntriesClicked.
        panel.Children.Add(BuildManageRow("常驻列表入口管理", FigmaIconKeys.CommonEdit24, hasShadow: false, onClick: () => ManageEntriesClicked?.Invoke()));
        var border = new FxBorder
        {
            Width = SourceDropdownWidth,
            Child = panel,
            ClipToBounds = true,
        };
        border.SetBackgroundKey("Brush.Menu.Background");
        border.SetBorderBrushKey("Brush.Border12");
        border.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        border.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm);
        border.SetShadowMetrics("ShadowMdColor", ComponentMetricKeys.ShadowSmOffsetY, ComponentMetricKeys.ShadowSmBlur, 0, 0);

        // Light dismiss closes the popup on an outside click, which also fires Closed and restores
        // the caret.
        _popup = new FxPopup
        {
            Child = border,
            PlacementTarget = _pill,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled = true,
            WindowManagerAddShadowHint = false,
            HorizontalOffset = 0,
        };

        // Makes the popup's host top level transparent, so only the rounded, shadowed border is
        // drawn rather than an opaque window behind it.
        _popup.Opened += (_, _) =>
        {
            if (_popup.Child is not Control pc) return;
            if (TopLevel.GetTopLevel(pc) is not {} tl) return;
            tl.Background = Brushes.Transparent;
            tl.TransparencyLevelHint = [WindowTransparencyLevel.Transparent, WindowTransparencyLevel.None];
        };

        _popup.Closed += (_, _) =>
        {
            if (_pill != null)
                _pill.TrailingIconKey = FigmaIconKeys.FillCaretDown24;
        };

        // The caret flips up before opening and back down in the Closed handler.
        if (_pill != null) _pill.TrailingIconKey = FigmaIconKeys.FillCaretUp24;
        _popup.Open();
    }

    private FxBorder BuildSourceRow(WatchListSource source, string name, bool isSelected)
    {
        var checkIcon = CreateFilterCheckIcon(isSelected);
        var content = CreateDropdownRowContent(name, checkIcon, SourceDropdownCheckColumnWidth);

        var row = new FxBorder
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content,
        };
        ApplyDropdownRowMetrics(row);
        row.PointerEntered += (_, _) => row.Background = HoverBg;
        row.PointerExited  += (_, _) => row.Background = Brushes.Transparent;
        // Sets _current directly without EnsureCurrentSourceVisible, since rows only list
        // displayed sources. It raises SourceChanged even when the pressed source was already
        // current.
        row.PointerPressed += (_, _) =>
        {
            if (_popup != null)
                _popup.IsOpen = false;
            _current = source;
            UpdateLabel();
            Cbas.ReportAction(CbasPageName, CbasSourceActionGroup, name);
            SourceChanged?.Invoke(source);
        };
        return row;
    }

    /// <summary>
    /// The single call here passes hasShadow false, so the shadow branch is unused in this class.
    /// </summary>
    private FxBorder BuildManageRow(string text, string iconKey, bool hasShadow, Action onClick)
    {
        var icon = new GalvaRiaIcon(iconKey)
        {
            Width = 16,
            Height = 16,
            SizePattern = IconSizePattern.Regular24,
            FillColorKey = "Brush.IconPrimary",
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = true,
        };
        var content = CreateDropdownRowContent(text, icon, 16);

        var row = new FxBorder
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content,
        };
        ApplyDropdownRowMetrics(row);
        if (hasShadow)
            row.SetShadowMetrics("ShadowMdColor", ComponentMetricKeys.ShadowSmOffsetY, ComponentMetricKeys.ShadowSmBlur, 0, 0);
        row.PointerEntered += (_, _) => row.Background = HoverBg;
        row.PointerExited  += (_, _) => row.Background = Brushes.Transparent;
        row.PointerPressed += (_, _) =>
        {
            if (_popup != null)
                _popup.IsOpen = false;
            Cbas.ReportAction(CbasPageName, CbasSourceActionGroup, text);
            onClick.Invoke();
        };
        return row;
    }

    /// <summary>
    /// One-pixel divider; its brush is resolved from the theme each time a separator is built.
    /// </summary>
    private FxBorder BuildSeparator() => new()
    {
        Height = 1,
        Background = DropdownSeparatorBrush,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// Checks run in order and the first match wins. CustomArbitrage falls back while its feature
    /// is off; AllMain or CzceNight fall back without labels; CzceNight becomes AllMain when only
    /// the current label exists; an undisplayed managed source falls back. For example, CzceNight
    /// with labels ("A", null) becomes AllMain.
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

        if (_current == WatchListSource.CzceNight
            && HasExternalSourceLabels
            && string.IsNullOrWhiteSpace(_previousExternalSourceName))
        {
            _current = WatchListSource.AllMain;
            return;
        }

        if (IsManagedSource(_current) && !GetDisplayedManagedSources().Contains(_current))
            _current = GetFirstSelectableSource();
    }

    private static bool IsManagedSource(WatchListSource source) =>
        source is WatchListSource.RecentlyViewed or WatchListSource.FuturesWatchList or WatchListSource.JalsavanWatchList;

    /// <summary>
    /// Falls back to every candidate when the managed list is empty, so this sequence is never
    /// empty.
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
    /// Yields nothing without a current label, AllMain with it, and CzceNight as well only when a
    /// previous label also exists.
    /// </summary>
    private IEnumerable<(WatchListSource Source, string Name)> GetDisplayedExternalSources()
    {
        if (string.IsNullOrWhiteSpace(_currentExternalSourceName))
            yield break;

        yield return (WatchListSource.AllMain, _currentExternalSourceName);
        if (!string.IsNullOrWhiteSpace(_previousExternalSourceName))
            yield return (WatchListSource.CzceNight, _previousExternalSourceName);
    }

    /// <summary>
    /// Matches the name ordinally against displayed managed labels; on failure it returns false and
    /// sets source to AllMain, which is not meaningful to callers.
    /// </summary>
    public bool TryMatchDisplayedManagedSource(string name, out WatchListSource source)
    {
        var matched = FindManagedSourceByName(GetDisplayedManagedSources(), name);
        if (matched != null)
        {
            source = matched.Value;
            return true;
        }

        source = WatchListSource.AllMain;
        return false;
    }

    /// <summary>
    /// First exact ordinal match wins. Managed sources resolve to their template names, so the
    /// input must equal one of those exactly.
    /// </summary>
    private WatchListSource? FindManagedSourceByName(IEnumerable<WatchListSource> managedSources, string name)
    {
        foreach (var source in managedSources)
        {
            if (string.Equals(GetSourceName(source), name, StringComparison.Ordinal))
                return source;
        }

        return null;
    }

    private bool HasExternalSourceLabels => !string.IsNullOrWhiteSpace(_currentExternalSourceName);

    /// <summary>
    /// Priority: AllMain whenever an external label exists, otherwise the default managed source if
    /// displayed, otherwise the first displayed managed source.
    /// </summary>
    private WatchListSource GetFirstSelectableSource()
    {
        if (HasExternalSourceLabels)
            return WatchListSource.AllMain;

        var managed = GetDisplayedManagedSources().ToArray();
        if (managed.Contains(DefaultManagedSource))
            return DefaultManagedSource;

        return managed.FirstOrDefault();
    }

    private static bool IsExternalSlotSource(WatchListSource source) =>
        source is WatchListSource.AllMain or WatchListSource.CzceNight;

    /// <summary>
    /// Resolution order: external labels for the two slots, then template names, then a fallback
    /// for unlabeled slots, then the enum name. For example, AllMain without labels resolves to
    /// FuturesWatchList's template name when it is displayed.
    /// </summary>
    private string GetSourceName(WatchListSource source)
    {
        if (source == WatchListSource.AllMain && !string.IsNullOrWhiteSpace(_currentExternalSourceName))
            return _currentExternalSourceName!;

        if (source == WatchListSource.CzceNight && !string.IsNullOrWhiteSpace(_previousExternalSourceName))
            return _previousExternalSourceName!;

        foreach (var candidate in ManagedSourceCandidates)
        {
            if (candidate.Source == source)
                return candidate.TemplateName;
        }

        if (IsExternalSlotSource(source) && !HasExternalSourceLabels)
        {
            var fallback = GetFirstSelectableSource();
            // The fallback is a managed source, so the recursion resolves at the template-name
            // step; the equality guard stops it calling itself with the same source.
            return fallback != source ? GetSourceName(fallback) : source.ToString();
        }

        return source.ToString();
    }

    /// <summary>
    /// Looked up in Themes.Brushes on every access instead of being cached in a field.
    /// </summary>
    private static Avalonia.Media.IBrush HoverBg =>
        Themes.Brushes["Brush.SurfaceHover"];

    private static Avalonia.Media.IBrush DropdownSeparatorBrush =>
        Themes.Brushes["Brush.Divider08"];
}
