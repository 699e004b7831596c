/*
 * Shows the available chart indicators as two tab groups, vice indicators on the left and main
 * indicators on the right, and makes each tab an on/off toggle. SetupIndicators rebuilds the item
 * lists and the shared active-id set. RefreshLayout and AllocateGroupWidths then place and size
 * the two bars, and RefreshActiveItems pushes the active set to both bars for highlighting.
 * Selecting a tab toggles its id within a per-group cap, clears the selection and raises
 * IndicatorToggled. The _isSyncingSelection flag keeps these programmatic selection resets from
 * re-entering the toggle path, and a timed overlay reports a rejected activation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 指标选择面板（两组可滚动 TabBar）
/// </summary>
public class IndicatorScalablePanel : Grid
{
    private const double GroupSeparatorWidth = 1;
    private const double GroupSeparatorHeight = 10;
    private const double WidthUpdateTolerance = 0.5;
    /// <summary>
    /// The caps are counted per group, so up to 5 main and 10 vice indicators can be active at the
    /// same time.
    /// </summary>
    private const int MaxMainIndicators = 5;
    private const int MaxViceIndicators = 10;
    private const string MainIndicatorLimitExceededMessage = "主图指标最多支持选择 5 个";
    private const string ViceIndicatorLimitExceededMessage = "副图指标最多支持选择 10 个";
    private const int LimitExceededMessageDurationMs = 3000;

    /// <summary>
    /// The height is resolved from the shared chrome metrics by a key, not fixed here.
    /// </summary>
    internal static double DesignBarHeight => ChartChromeTabMetrics.ResolveBarHeight("avalonia.navigation.moduleTertiaryTabBar");

    /// <summary>
    /// 指标切换事件（外部处理图表加载）
    /// </summary>
    public event Action<string, bool>? IndicatorToggled;

    private readonly ColumnDefinition _viceColumn;
    private readonly ColumnDefinition _separatorColumn;
    private readonly ColumnDefinition _mainColumn;

    private readonly FxOverflowTabBar _viceTabBar;
    private readonly FxOverflowTabBar _mainTabBar;
    private readonly FxBorder _groupSeparator;

    private readonly List<IndicatorTabItem> _viceItems;
    private readonly List<IndicatorTabItem> _mainItems;
    private readonly Dictionary<string, IndicatorTabItem> _itemsById;
    /// <summary>
    /// Holds the ids shown as active in both bars; it may keep ids that have no tab, and
    /// CanActivateMore does not count those.
    /// </summary>
    private readonly HashSet<string> _activeIds;
    private readonly FxBorder _limitMessageHost;
    private readonly FxTextBlock _limitMessageText;
    private readonly DispatcherTimer _limitMessageTimer;

    /// <summary>
    /// Set while selection is changed in code, so ToggleIndicator ignores the SelectionChanged
    /// events that this raises.
    /// </summary>
    private bool _isSyncingSelection;

    public IndicatorScalablePanel()
    {
        _viceColumn = new ColumnDefinition();
        // The separator column is Auto-sized, so it collapses to zero width when the separator is
        // hidden.
        _separatorColumn = new ColumnDefinition(GridLength.Auto);
        _mainColumn = new ColumnDefinition();

        _viceTabBar = CreateTabBar();
        _mainTabBar = CreateTabBar();
        _groupSeparator = new FxBorder
        {
            Width = GroupSeparatorWidth,
            Height = GroupSeparatorHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _viceItems = [];
        _mainItems = [];
        _itemsById = new Dictionary<string, IndicatorTabItem>(StringComparer.Ordinal);
        _activeIds = new HashSet<string>(StringComparer.Ordinal);
        ClipToBounds = true;
        ColumnDefinitions.Add(_viceColumn);
        ColumnDefinitions.Add(_separatorColumn);
        ColumnDefinitions.Add(_mainColumn);
        this.SetBackgroundKey("Brush.SurfaceSecondary");
        _groupSeparator.SetBackgroundKey("Brush.Divider12");
        _groupSeparator.SetMarginMetrics(ComponentMetricKeys.MarginSm, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginSm, ComponentMetricKeys.MarginNone);

        AddTabBar(_viceTabBar, 0);
        Children.Add(_groupSeparator);
        Grid.SetColumn(_groupSeparator, 1);
        AddTabBar(_mainTabBar, 2);

        (_limitMessageHost, _limitMessageText) = CreateLimitMessageHost();
        Children.Add(_limitMessageHost);
        Grid.SetColumnSpan(_limitMessageHost, 3);

        _limitMessageTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(LimitExceededMessageDurationMs),
        };
        _limitMessageTimer.Tick += OnLimitMessageTimerTick;
        _viceTabBar.SelectionChanged += OnViceSelectionChanged;
        _mainTabBar.SelectionChanged += OnMainSelectionChanged;
        SizeChanged += OnPanelSizeChanged;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    /// <summary>
    /// Replaces all items and the active set at once. Unknown ids are dropped, and the active ids
    /// are copied rather than kept by reference and are not checked against the caps.
    /// </summary>
    public void SetupIndicators(IEnumerable<string> indicatorIds, HashSet<string>? activeIds = null)
    {
        var indicatorIdList = indicatorIds.Distinct().ToList();
        var nextActiveIds = activeIds == null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(activeIds, StringComparer.Ordinal);

        _viceItems.Clear();
        _mainItems.Clear();
        _itemsById.Clear();
        _activeIds.Clear();
        _activeIds.UnionWith(nextActiveIds);

        foreach (var indicatorId in indicatorIdList)
        {
            // Ids with no indicator config get no tab, even if they are in the active set.
            var indicator = IndicatorConfig.GetIndicatorById(indicatorId);
            if (indicator == null)
            {
                continue;
            }

            var item = new IndicatorTabItem(
                Id: indicatorId,
                Text: indicator.Name,
                IsMain: IndicatorConfig.IsMainIndicator(indicatorId));
            _itemsById[indicatorId] = item;

            if (item.IsMain)
            {
                _mainItems.Add(item);
            }
            else
            {
                _viceItems.Add(item);
            }
        }

        RefreshLayout();
        RefreshTabSources();
    }

    /// <summary>
    /// Lets the caller sync the checked state from outside; it has no cap check and raises no
    /// event, and ids without a tab are ignored.
    /// </summary>
    public void SetIndicatorChecked(string indicatorId, bool isChecked)
    {
        if (!_itemsById.ContainsKey(indicatorId))
        {
            return;
        }

        if (isChecked)
        {
            _activeIds.Add(indicatorId);
        }
        else
        {
            _activeIds.Remove(indicatorId);
        }

        RefreshActiveItems();
    }

    private static FxOverflowTabBar CreateTabBar()
    {
        return new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Navigation,
            DisplayMemberPath = nameof(IndicatorTabItem.Text),
            OverflowText = "更多",
            UseSelectedOverflowText = true,
            AllowFullCollapse = true,
            StaysOpenOnClick = true,
            ShowSeparators = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
        };
    }

    private static (FxBorder Host, FxTextBlock Text) CreateLimitMessageHost()
    {
        var messageText = new FxTextBlock
        {
            Variant = FxTextBlockVariant.Description,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        messageText.SetFontSizeKey(FontKeys.Smallest);
        messageText.SetForegroundKey("Brush.StatusWarning100");

        var host = new FxBorder
        {
            IsVisible = false,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = messageText,
            MaxWidth = 260,
        };
        host.SetBackgroundKey("Brush.SurfaceSecondary");
        host.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone);

        return (host, messageText);
    }

    /// <summary>
    /// With both groups present, the bars use separate columns. With one group, that bar spans all
    /// three columns and the empty column later gets zero width. With none, the main bar is placed
    /// but stays hidden.
    /// </summary>
    private void RefreshLayout()
    {
        var hasVice = _viceItems.Count > 0;
        var hasMain = _mainItems.Count > 0;

        _viceTabBar.IsVisible = hasVice;
        _mainTabBar.IsVisible = hasMain;
        _groupSeparator.IsVisible = hasVice && hasMain;

        if (hasVice && hasMain)
        {
            Grid.SetColumn(_viceTabBar, 0);
            Grid.SetColumnSpan(_viceTabBar, 1);
            Grid.SetColumn(_groupSeparator, 1);
            Grid.SetColumn(_mainTabBar, 2);
            Grid.SetColumnSpan(_mainTabBar, 1);
            return;
        }

        var onlyTabBar = hasVice ? _viceTabBar : _mainTabBar;
        Grid.SetColumn(onlyTabBar, 0);
        Grid.SetColumnSpan(onlyTabBar, 3);
    }

    private void RefreshTabSources()
    {
        // Replacing ItemsSource and clearing selection can raise SelectionChanged, which must not
        // toggle anything.
        _isSyncingSelection = true;
        // The arrays are snapshots, so later list changes reach the bars only through the next
        // refresh.
        _viceTabBar.ItemsSource = _viceItems.ToArray();
        _mainTabBar.ItemsSource = _mainItems.ToArray();
        _viceTabBar.SelectedItem = null;
        _mainTabBar.SelectedItem = null;
        _viceTabBar.SelectedIndex = -1;
        _mainTabBar.SelectedIndex = -1;
        _isSyncingSelection = false;
        RefreshActiveItems();
        // Widths depend on the new items' expanded widths, so they are recomputed after the
        // sources change.
        AllocateGroupWidths();
    }

    private void OnPanelSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        AllocateGroupWidths();
    }

    private void OnDetachedFromVisualTree(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Stopping here keeps the timer from ticking while the panel is off-screen, and a later
        // re-attach starts with the message hidden.
        _limitMessageTimer.Stop();
        _limitMessageHost.IsVisible = false;
    }

    private void AllocateGroupWidths()
    {
        var hasVice = _viceItems.Count > 0;
        var hasMain = _mainItems.Count > 0;
        // Budgeting only matters when two groups share the width. Otherwise the present group
        // takes a star column and the missing one takes zero. An unlaid-out panel (width 0) also
        // gets the star layout until SizeChanged calls back.
        if (!hasVice || !hasMain || Bounds.Width <= 0)
        {
            SetColumnWidth(_viceColumn, hasVice ? new GridLength(1, GridUnitType.Star) : new GridLength(0));
            SetColumnWidth(_mainColumn, hasMain ? new GridLength(1, GridUnitType.Star) : new GridLength(0));
            return;
        }

        _groupSeparator.Measure(global::Avalonia.Size.Infinity);
        // The separator's own width, including its margins, is taken out before the rest is split.
        var availableWidth = Math.Max(0, Bounds.Width - _groupSeparator.DesiredSize.Width);
        var viceExpandedWidth = _viceTabBar.MeasureExpandedWidth();
        var mainExpandedWidth = _mainTabBar.MeasureExpandedWidth();

        double viceBudget;
        double mainBudget;
        // When both groups fit fully, each column gets exactly its expanded width and any leftover
        // space stays unused on the right.
        if (viceExpandedWidth + mainExpandedWidth <= availableWidth)
        {
            viceBudget = viceExpandedWidth;
            mainBudget = mainExpandedWidth;
            SetColumnWidth(_viceColumn, new GridLength(viceBudget));
            SetColumnWidth(_mainColumn, new GridLength(mainBudget));
            return;
        }

        (viceBudget, mainBudget) = ResolveOverflowBudgets(availableWidth, viceExpandedWidth, mainExpandedWidth);
        SetColumnWidth(_viceColumn, new GridLength(viceBudget));
        SetColumnWidth(_mainColumn, new GridLength(mainBudget));
    }

    private static (double ViceBudget, double MainBudget) ResolveOverflowBudgets(
        double availableWidth,
        double viceExpandedWidth,
        double mainExpandedWidth)
    {
        // Rounding the vice half up gives any odd pixel to vice. For example, with 301 available,
        // vice gets 151 and main gets 150. If vice needs 200 and main needs 80, only vice
        // overflows, so main keeps 80 and vice gets 301 - 80 = 221.
        var halfWidth = Math.Ceiling(availableWidth / 2);
        var compensatedHalfWidth = Math.Max(0, availableWidth - halfWidth);
        var viceNeedsOverflow = viceExpandedWidth > halfWidth;
        var mainNeedsOverflow = mainExpandedWidth > compensatedHalfWidth;

        if (viceNeedsOverflow && mainNeedsOverflow)
        {
            return (halfWidth, compensatedHalfWidth);
        }

        // A group that fits in its half keeps just its expanded width and hands the rest to the
        // other group, which then overflows into the "more" menu.
        if (!mainNeedsOverflow)
        {
            var mainBudget = Math.Min(mainExpandedWidth, compensatedHalfWidth);
            return (Math.Max(0, availableWidth - mainBudget), mainBudget);
        }

        if (!viceNeedsOverflow)
        {
            var viceBudget = Math.Min(viceExpandedWidth, halfWidth);
            return (viceBudget, Math.Max(0, availableWidth - viceBudget));
        }

        return (halfWidth, compensatedHalfWidth);
    }

    /// <summary>
    /// Changes within 0.5 pixels are skipped because each Width assignment triggers a new layout
    /// pass. Each resize already recalculates widths, so this cuts repeat layouts from rounding
    /// noise.
    /// </summary>
    private static void SetColumnWidth(ColumnDefinition column, GridLength width)
    {
        if (column.Width.GridUnitType == width.GridUnitType
            && Math.Abs(column.Width.Value - width.Value) <= WidthUpdateTolerance)
        {
            return;
        }

        column.Width = width;
    }

    private void RefreshActiveItems()
    {
        // The order follows the item lists, not the order in which ids were activated.
        _viceTabBar.ActiveItems = _viceItems.Where(item => _activeIds.Contains(item.Id)).ToArray();
        _mainTabBar.ActiveItems = _mainItems.Where(item => _activeIds.Contains(item.Id)).ToArray();
    }

    private void AddTabBar(FxOverflowTabBar tabBar, int column)
    {
        Children.Add(tabBar);
        Grid.SetColumn(tabBar, column);
    }

    private void OnViceSelectionChanged(object? sender, EventArgs e)
    {
        if (_viceTabBar.SelectedItem is IndicatorTabItem item)
        {
            ToggleIndicator(item, _viceTabBar);
        }
    }

    private void OnMainSelectionChanged(object? sender, EventArgs e)
    {
        if (_mainTabBar.SelectedItem is IndicatorTabItem item)
        {
            ToggleIndicator(item, _mainTabBar);
        }
    }

    /// <summary>
    /// Deactivation is never blocked; only a new activation checks the cap. Selection is cleared
    /// after every toggle, so clicking the same tab again produces a fresh selection change that
    /// turns the indicator back off.
    /// </summary>
    private void ToggleIndicator(IndicatorTabItem item, FxOverflowTabBar source)
    {
        if (_isSyncingSelection)
        {
            return;
        }

        var shouldActivate = !_activeIds.Contains(item.Id);
        // A rejected activation leaves the active set unchanged but still clears the selection, so
        // the tab does not look chosen.
        if (shouldActivate && !CanActivateMore(item))
        {
            ShowLimitExceededMessage(item);
            ResetSingleSelection(source);
            return;
        }

        if (shouldActivate)
        {
            _activeIds.Add(item.Id);
        }
        else
        {
            _activeIds.Remove(item.Id);
        }

        RefreshActiveItems();
        ResetSingleSelection(source);
        // The event is raised last, so handlers see the active set and highlights already updated.
        IndicatorToggled?.Invoke(item.Id, shouldActivate);
    }

    private bool CanActivateMore(IndicatorTabItem item)
    {
        var maxActiveCount = GetMaxActiveCount(item.IsMain);
        // Only active ids that have a tab in the same group are counted. For example, with 5 main
        // indicators active, activating a sixth gives 5 < 5, which is false, so it is rejected.
        return _activeIds.Count(id => _itemsById.TryGetValue(id, out var activeItem) && activeItem.IsMain == item.IsMain) < maxActiveCount;
    }

    private void ShowLimitExceededMessage(IndicatorTabItem item)
    {
        _limitMessageText.Text = BuildLimitExceededMessage(item.IsMain);
        _limitMessageHost.IsVisible = true;
        // Stopping before starting restarts the 3-second countdown, so repeated rejections keep
        // the message visible.
        _limitMessageTimer.Stop();
        _limitMessageTimer.Start();
    }

    internal static string BuildLimitExceededMessage(bool isMain)
    {
        return isMain ? MainIndicatorLimitExceededMessage : ViceIndicatorLimitExceededMessage;
    }

    internal static int GetMaxActiveCount(bool isMain)
    {
        return isMain ? MaxMainIndicators : MaxViceIndicators;
    }

    private void ResetSingleSelection(FxOverflowTabBar source)
    {
        _isSyncingSelection = true;
        source.SelectedItem = null;
        source.SelectedIndex = -1;
        _isSyncingSelection = false;
    }

    private void OnLimitMessageTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped on its first tick, so it acts as a one-shot hide.
        _limitMessageTimer.Stop();
        _limitMessageHost.IsVisible = false;
    }

    /// <summary>
    /// Id is the lookup key, Text is the label shown through DisplayMemberPath, and IsMain picks
    /// the group and which cap applies.
    /// </summary>
    private sealed record IndicatorTabItem(
        string Id,
        string Text,
        bool IsMain);
}
