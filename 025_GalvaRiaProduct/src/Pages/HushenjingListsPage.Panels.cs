/*
 * Builds the tab rows, filtered quote tables, panorama, chart, intro and sector/constituent panels
 * of the list page, and routes grid and panorama selections to the analysis charts. A filtered
 * table is built in two stages. BuildFilteredTable snapshots the current filter state and takes a
 * fresh version from _filterVersion. LoadFilteredAsync then narrows the securities asynchronously
 * and posts the outcome to the UI thread, but only if the page is not disposed, the token is not
 * cancelled and the version is still current. Every selection path captures _tableGeneration, so
 * SelectSecurity ignores events from grids of an earlier build.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GalvaRia.UI;
using GalvaRia.Interface;
using GalvaRia.Util;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Logging;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;

using static GalvaRia.Product.HushenjingMarketDisplay;
namespace GalvaRia.Product.Pages;

/// <summary>沪深京列表页。</summary>
internal sealed partial class HushenjingListsPage : UserControl, IDisposable, IMarketNavigationPage
{

    /// <summary>
    /// Builds the fourth-level sector-kind tabs. Picking a kind stores it and rebuilds the page; in
    /// sector rotation the kind is also kept as the rotation kind and persisted before the rebuild.
    /// Outside rotation the bare tabs are returned; inside it they share a dock panel with the
    /// rotation toolbar.
    /// </summary>
    private Control BuildSectorKindRow(double hostInset)
    {
        var tabs = BuildTabs(HushenjingNavModel.SectorKinds, _sectorKind, kind =>
        {
            _sectorKind = kind;
            if (HushenjingNavModel.IsSectorRotation(_sectionId, _tertiary))
            {
                _rotationSectorKind = kind;
                PersistRotationState();
            }
            Rebuild();
        }, NavLevel.Fourth, hostInset);

        if (!HushenjingNavModel.IsSectorRotation(_sectionId, _tertiary))
            return tabs;

        var layout = new FxDockPanel();
        // The toolbar is docked right and added before the tabs, so the tabs are laid out in the
        // space left of it.
        DockPanel.SetDock(_rotationToolbar, Dock.Right);
        layout.Children.Add(_rotationToolbar);
        layout.Children.Add(tabs);
        return layout;
    }

    /// <summary>
    /// Catalogs are cached per filter id, but only when non-empty, so an empty result is fetched
    /// again on the next call.
    /// </summary>
    private async Task<IReadOnlyList<HushenjingFilterItem>> LoadFilterItemsAsync(HushenjingFilter filter)
    {
        if (_filterCatalogs.TryGetValue(filter.Id, out var cached))
            return cached;
        var loaded = await HushenjingFilterData.CatalogAsync(filter);
        if (loaded.Count > 0)
            _filterCatalogs[filter.Id] = loaded;
        return loaded;
    }

    /// <summary>
    /// A null item clears only that filter. A non-null item clears every other selection first, so
    /// this path leaves at most one active filter: choosing an item in filter B while A is set
    /// drops A.
    /// </summary>
    private void OnFilterSelected(HushenjingFilter filter, HushenjingFilterItem? item)
    {
        if (item is null)
            _filterSelection.Remove(filter.Id);
        else
        {
            _filterSelection.Clear();
            _filterSelection[filter.Id] = item;
        }
        RefreshTable();
    }

    /// <summary>
    /// Shows a bottom status line and a placeholder host at once, then starts the load without
    /// awaiting it; LoadFilteredAsync catches its own failures and fills the host later.
    /// </summary>
    private Control BuildFilteredTable(HushenjingTableSpec table)
    {
        var status = new FxTextBlock
        {
            Text = "正在按筛选条件读取成分…",
            Margin = new Thickness(8, 4),
            TextWrapping = TextWrapping.Wrap
        };
        TextBlockExtension.SetFontSizeKey(status, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(status, "Brush.TextTertiary");
        var host = new FxContentControl
        {
            Padding = new Thickness(0),
            Content = new GalvaRiaEmptyStatePanel("正在按筛选条件读取成分…")
        };
        var layout = new FxDockPanel();
        DockPanel.SetDock(status, Dock.Bottom);
        layout.Children.Add(status);
        layout.Children.Add(host);

        // Selected items are collected in HushenjingNavModel.Filters order, not in the order they
        // were picked.
        var selected = HushenjingNavModel.Filters
            .Where(filter => _filterSelection.ContainsKey(filter.Id))
            .Select(filter => _filterSelection[filter.Id])
            .ToList();
        // Each build takes a new version, so a slower earlier load that finishes later is
        // discarded on the UI thread.
        var version = _filterVersion.Next();
        var quoteFilterSupported = HushenjingNavModel.SupportsQuoteFilter(_sectionId, _tertiary);
        // Board and new-listing exclusions apply only where the section supports quote filtering.
        // ToArray copies the boards, so later edits to _excludedBoards do not affect a load
        // already running.
        var boardExclusions = quoteFilterSupported ? _excludedBoards.ToArray() : [];
        var newListingExclusion = quoteFilterSupported && _excludeNewListings;
        _ = LoadFilteredAsync(table, selected, boardExclusions, newListingExclusion, _newListingDays,
            status, host, version, _linkCts.Token);
        return layout;
    }

    /// <summary>
    /// Fetches up to 2000 securities of the table's block and intersects them with each chosen
    /// item's members via FilterSecurities. It then removes the excluded boards and, if asked, new
    /// listings, and logs the counts. Cancellation returns without touching the UI. An
    /// InvalidOperationException message is shown as is, including the one thrown when the quote
    /// service is missing; any other error shows a generic message.
    /// </summary>
    private async Task LoadFilteredAsync(
        HushenjingTableSpec table,
        IReadOnlyList<HushenjingFilterItem> chosen,
        IReadOnlyList<Block> excludedBoards,
        bool excludeNewListings,
        int newListingDays,
        FxTextBlock status,
        FxContentControl host,
        long version,
        CancellationToken token)
    {
        IReadOnlyList<Security>? result = null;
        var error = string.Empty;
        var outsideScope = new List<string>();
        try
        {
            var quote = _hooks.QuoteCore() ?? throw new InvalidOperationException("行情服务不可用");
            var tableSecurities = await HushenjingFilterData.BlockSecuritiesAsync(
                table.Block, table.SortField, table.SortOrder, 2000);
            var tableSet = new HashSet<Security>(tableSecurities);
            var members = new List<IReadOnlySet<Security>>();
            foreach (var item in chosen)
            {
                token.ThrowIfCancellationRequested();
                var memberSet = await HushenjingFilterData.MembersAsync(quote, item, token);
                // Members outside the table are counted for the status line only; e.g. an item
                // with 50 members of which 3 are not in the table adds "…有 3 只成分不在当前列表范围内".
                var missing = memberSet.Count(security => !tableSet.Contains(security));
                if (missing > 0)
                    outsideScope.Add($"“{item.Name}”有 {missing} 只成分不在当前列表范围内");
                members.Add(memberSet);
            }
            result = HushenjingListModel.FilterSecurities(tableSecurities, members);
            foreach (var board in excludedBoards)
            {
                token.ThrowIfCancellationRequested();
                if (board == Blocks.cyb || board == Blocks.KCB)
                {
                    // 创业板/科创板由证券代码前缀唯一确定，直接按代码排除。
                    var prefix = board == Blocks.cyb ? "30" : "68";
                    result = result.Where(security => !security.Code.ToString().StartsWith(prefix, StringComparison.Ordinal)).ToList();
                    continue;
                }
                // Other boards need their own member list, up to 2000 entries, and are removed by
                // set membership.
                var boardSecurities = await HushenjingFilterData.BlockSecuritiesAsync(
                    board, QuoteFields.full_code, SortOrder.None, 2000);
                var excludedSet = new HashSet<Security>(boardSecurities);
                result = result.Where(security => !excludedSet.Contains(security)).ToList();
            }
            if (excludeNewListings)
            {
                result = await ExcludeNewListingsAsync(quote, result, newListingDays, token);
            }
            LogHelper.Quote.LogInfo($"[HushenjingFilter] table={table.Block.id} base={tableSecurities.Count} filters={chosen.Count} " +
                $"excludedBoards={excludedBoards.Count} excludeNewListings={excludeNewListings} days={newListingDays} result={result.Count}");
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            result = null;
            error = ex is InvalidOperationException e ? e.Message : "筛选读取失败，请稍后重试";
            LogHelper.Quote.LogError($"[HushenjingListsPage] 报价表过滤读取失败: {ex}");
        }
        // Checked again after the try, since the token may be cancelled after the work finished
        // but before the UI update.
        if (token.IsCancellationRequested)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            // The same checks are repeated inside the posted action, because disposal,
            // cancellation or a newer build can happen between posting and running.
            if (_disposed || token.IsCancellationRequested || !_filterVersion.IsCurrent(version)) return;
            // On failure the host shows the error with two buttons. Retry reruns RefreshTable;
            // cancel-filter clears filter items, board exclusions and the new-listing flag,
            // persists that and rebuilds.
            if (result is null)
            {
                status.Text = "筛选失败";
                var retry = new FxButton { Content = "重试", Variant = GalvaRiaButtonVariant.Ghost };
                var reset = new FxButton { Content = "取消过滤", Variant = GalvaRiaButtonVariant.Ghost };
                retry.Click += (_, _) => RefreshTable();
                reset.Click += (_, _) =>
                {
                    _filterSelection.Clear();
                    _excludedBoards.Clear();
                    _excludeNewListings = false;
                    PersistQuoteFilter();
                    Rebuild();
                };
                host.Content = new FxStackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new GalvaRiaEmptyStatePanel(error),
                        new FxStackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Children = { reset, retry }
                        }
                    }
                };
                return;
            }

            // E.g. 12 results and one out-of-scope note give "已筛选：12 只；“X”有 3 只成分不在当前列表范围内".
            status.Text = $"已筛选：{result.Count} 只";
            if (outsideScope.Count > 0)
                status.Text += "；" + string.Join("；", outsideScope);
            if (result.Count == 0)
            {
                host.Content = new GalvaRiaEmptyStatePanel("未读到同时属于所选筛选条件的证券");
                return;
            }
            // The filtered grid reuses the table's board type, sort and columns, but on
            // Blocks.local_securities. Its rows are then supplied directly through
            // OutSetLocalSecurities.
            var filtered = Track(new HushenjingTableSpec(
                Blocks.local_securities, table.BoardType, table.SortField, table.SortOrder, table.Columns), ResolveFilterTitle());
            if (filtered.GridControl is ISecurityGrid grid)
                grid.OutSetLocalSecurities(result.ToList());
            host.Content = filtered;
        });
    }

    /// <summary>
    /// Tabs show DisplayLabel text, but callbacks receive the raw title found by index. When
    /// selected is null the first title is preselected, so titles must then be non-empty. The third
    /// level gets the tertiary style; any other level gets the quaternary style.
    /// </summary>
    private Control BuildTabs(
        IReadOnlyList<string> titles, string? selected, Action<string> onSelected, NavLevel level, double hostInset)
    {
        var labels = titles.Select(DisplayLabel).ToArray();
        var tabs = new FxOverflowTabBar
        {
            ItemsSource = labels,
            SelectedItem = DisplayLabel(selected ?? titles[0])
        };
        if (level == NavLevel.Third)
            MarketNavigationTabs.ConfigureHushenjingTertiary(tabs, hostInset);
        else
            MarketNavigationTabs.ConfigureHushenjingQuaternary(tabs, hostInset);

        // The handler is attached after SelectedItem is set, so the initial selection does not
        // fire. Out-of-range indexes and re-picking the current title are ignored.
        tabs.SelectionChanged += (_, _) =>
        {
            var index = tabs.SelectedIndex;
            if (index >= 0 && index < titles.Count && titles[index] != selected)
                onSelected(titles[index]);
        };
        return tabs;
    }

    /// <summary>
    /// With no filter selected this falls back to _tertiary, or empty. Otherwise item names are
    /// joined with "、" in Filters order: items "A" and "B" give "A、B".
    /// </summary>
    private string ResolveFilterTitle()
    {
        if (_filterSelection.Count == 0)
            return _tertiary ?? string.Empty;
        var parts = HushenjingNavModel.Filters
            .Where(filter => _filterSelection.ContainsKey(filter.Id))
            .Select(filter => _filterSelection[filter.Id].Name);
        var joined = string.Join("、", parts);
        return string.IsNullOrWhiteSpace(joined) ? _tertiary ?? string.Empty : joined;
    }

    /// <summary>
    /// Every grid made for the page goes through here, so it is recorded in _views and gets its
    /// selection wiring.
    /// </summary>
    private MarketBoardView Track(HushenjingTableSpec spec, string title)
    {
        var view = _hooks.CreateGrid(spec, title);
        _views.Add(view);
        BindTableSelection(view);
        return view;
    }

    private void BindTableSelection(MarketBoardView view)
    {
        // Grids that do not expose the selection interface get no wiring.
        if (view.GridControl is not ISecurityGridSelectionInterface selection)
            return;
        // The grid must not auto-pick its first row. It may auto-select once only if it starts
        // with no selection.
        selection.AutoSelectedFirstSecurity = false;
        selection.AutoSelectedOnlyOnce = selection.SelectedSecurities.Count == 0;
        // The generation is captured so that selections from a grid of an earlier build are
        // ignored by SelectSecurity. The handlers live on a BoardGridSelection: grids that share
        // the IPO chart clear each other's highlight, and in all-A a left click re-applies the
        // clicked row.
        var generation = _tableGeneration;
        var binding = new BoardGridSelection
        {
            generation = generation,
            page = this,
            selection = selection,
            view = view,
            sharesIpoChart = _sectionId == "hs.ipo"
        };
        EventHandler handler = binding.SecuritySelected;
        selection.SecuritySelectionChanged += handler;
        // This runs on tunnel with handledEventsToo, so it fires even when the grid handles the
        // click.
        EventHandler<PointerReleasedEventArgs> chartFallback = binding.GridPointerReleased;
        view.GridControl.AddHandler(InputElement.PointerReleasedEvent, chartFallback,
            RoutingStrategies.Tunnel, true);
        EventHandler? initialRows = null;
        if (_sectionId == "hs.all-a" && view.GridControl is ISecurityGrid grid)
        {
            // The first row is selected once rows appear: checked on every row-state change and
            // once immediately.
            binding.grid = grid;
            binding.initialRows = initialRows = binding.RowsChanged;
            grid.SecuritiesStateChanged += initialRows;
            binding.SelectInitialRow();
        }
        // The selection source, handler, grid control, pointer fallback and optional row handler
        // are recorded together in _selectionHandlers.
        _selectionHandlers.Add((selection, handler, view.GridControl, chartFallback, initialRows));
        // A selection the grid already has is pushed to the charts at once, under the same
        // generation.
        var current = selection.SelectedSecurities.FirstOrDefault() ?? Security.BadSecurity;
        if (!Security.IsNullOrBad(current))
            SelectSecurity(current, generation);
    }

    /// <summary>
    /// The panorama's sector-list request navigates to the matching sector index list. "行业", "概念"
    /// and "地域" map to their index lists, and any other kind maps to "同花顺指数".
    /// </summary>
    private Control BuildPanorama()
    {
        var panel = _hooks.CreatePanorama();
        _panorama = panel;
        if (panel is AStockPanoramaPanel standardPanel)
            standardPanel.SectorListRequested += kind => Navigate(["A股板块", "A股板块", kind switch
            {
                "行业" => "行业指数",
                "概念" => "概念指数",
                "地域" => "地域指数",
                _ => "同花顺指数"
            }]);
        // The handler and source are kept in fields, and the panorama's current security is
        // applied right away with the captured generation.
        if (panel is ISecuritySelectionObservable selectable)
        {
            var generation = _tableGeneration;
            _panoramaSelection = selectable;
            _panoramaSelectionHandler = (_, e) => SelectSecurity(e.Security, generation);
            selectable.SecuritySelectionChanged += _panoramaSelectionHandler;
            SelectSecurity(selectable.SelectedSecurity, generation);
        }
        return panel;
    }

    /// <summary>
    /// Each chart applies _selectedSecurity when attached, because ApplyChartSecurity only pushes a
    /// security to non-slot charts that are already in the visual tree.
    /// </summary>
    private Control BuildCharts()
    {
        var trend = _hooks.CreateTrendChart();
        var day = _hooks.CreateDayChart();
        _trendChart = trend;
        _dayChart = day;
        trend.AttachedToVisualTree += (_, _) => ApplyChartSecurity(trend, _selectedSecurity);
        day.AttachedToVisualTree += (_, _) => ApplyChartSecurity(day, _selectedSecurity);
        return new MarketAnalysisCharts(trend, day);
    }

    private void ApplyConstituentsVisibility()
    {
        if (_membersHost is not null)
            _membersHost.IsVisible = _showConstituents;
        if (_membersSection is not null)
            _membersSection.IsVisible = _showConstituents;
        if (_membersSplitter is not null)
            _membersSplitter.IsVisible = _showConstituents;
        if (_membersGrid is not null)
        {
            // Row 1 holds the 4-pixel splitter and row 2 the star-sized constituent table; hiding
            // collapses both to zero. The grid must have at least three rows.
            _membersGrid.RowDefinitions[1].Height = _showConstituents
                ? new GridLength(4, GridUnitType.Pixel) : new GridLength(0, GridUnitType.Pixel);
            _membersGrid.RowDefinitions[2].Height = _showConstituents
                ? new GridLength(1, GridUnitType.Star) : new GridLength(0, GridUnitType.Pixel);
        }
    }

    /// <summary>
    /// Does nothing after disposal. Calls off the UI thread are re-posted with the same generation.
    /// A generation that no longer matches _tableGeneration drops the call, while a null generation
    /// always applies. A null or bad security clears the composite charts instead of setting them.
    /// </summary>
    private void SelectSecurity(Security security, int? expectedGeneration = null)
    {
        if (_disposed)
            return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SelectSecurity(security, expectedGeneration));
            return;
        }
        if (expectedGeneration is { } generation && generation != _tableGeneration)
            return;
        _selectedSecurity = security;
        if (Security.IsNullOrBad(security))
            (_charts as MarketAnalysisCharts)?.ClearSecurity();
        else
            (_charts as MarketAnalysisCharts)?.ApplySecurity(security);
        if (_trendChart is not null)
            ApplyChartSecurity(_trendChart, security);
        if (_dayChart is not null)
            ApplyChartSecurity(_dayChart, security);
    }

    /// <summary>
    /// A chart is visible only for a real security.
    /// </summary>
    private static void ApplyChartSecurity(Control chart, Security security)
    {
        var visible = !Security.IsNullOrBad(security);
        chart.IsVisible = visible;
        // Slots take every security, even a bad one, and skip the attachment check.
        if (chart is MarketAnalysisChartSlot slot)
        {
            slot.security = security;
            return;
        }
        // 只有可见且仍在视觉树中的图表需要主动对齐当前证券。
        if (visible && chart.IsAttachedToVisualTree()
            && chart is ISecuritySettable settable && settable.security != security)
            settable.security = security;
    }

    /// <summary>
    /// Shows _linkedSector rather than the selected stock; it is applied immediately and again
    /// whenever the chart is attached.
    /// </summary>
    private Control BuildSectorChart()
    {
        var chart = _hooks.CreateSectorChart();
        chart.AttachedToVisualTree += (_, _) => ApplyChartSecurity(chart, _linkedSector);
        ApplyChartSecurity(chart, _linkedSector);
        return chart;
    }

    /// <summary>
    /// Builds the intro title and text blocks, stores both in fields, and calls SetIntroMissing
    /// after both exist, before the panel is returned inside a scroll viewer.
    /// </summary>
    private Control BuildIntroPanel()
    {
        _introTitle = new FxTextBlock { Margin = new Thickness(8, 0), TextWrapping = TextWrapping.Wrap };
        TextBlockExtension.SetFontSizeKey(_introTitle, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(_introTitle, "Brush.TextPrimary");
        _introTitle.FontWeight = FontWeight.Medium;
        _introText = new FxTextBlock { Margin = new Thickness(8, 4), TextWrapping = TextWrapping.Wrap };
        TextBlockExtension.SetFontSizeKey(_introText, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(_introText, "Brush.TextSecondary");
        var panel = new StackPanel { Children = { _introTitle, _introText } };
        ThemeMetricExtension.SetSpacingMetric(panel, ComponentMetricKeys.GapMd);
        SetIntroMissing();
        return new FxScrollViewer { Content = panel };
    }

    /// <summary>
    /// The sector grid is titled with the current kind, or "同花顺指数" when none is set. The linked
    /// sector is reset to BadSecurity, so each build starts without a linked sector.
    /// </summary>
    private Control BuildSectorSplit(HushenjingListSpec spec)
    {
        var sectors = Track(spec.Primary, _sectorKind ?? "同花顺指数");
        var constituents = Track(spec.Secondary, "板块成分股");
        _sectorGrid = sectors.GridControl as ISecurityGrid;
        _sectorSelection = sectors.GridControl as ISecurityGridSelectionInterface;
        _constituentGrid = constituents.GridControl as ISecurityGrid;
        _linkedSector = Security.BadSecurity;
        if (_sectorSelection is not null)
        {
            var selection = _sectorSelection;
            var generation = _tableGeneration;
            _sectorSelectionHandler = (_, args) =>
            {
                // Once a sector is linked, selections from the security browser, minute tooltips
                // or search are ignored, so they cannot replace it. Any other change passes the
                // first selected security, or BadSecurity, to OnSectorSelected.
                if (!Security.IsNullOrBad(_linkedSector)
                    && args is SelectedSecuritiesArgs { SelectionSource: SecuritySelectionSource.SecurityBrowser or SecuritySelectionSource.MinuteToolTips or SecuritySelectionSource.SearchSelection })
                    return;
                OnSectorSelected(selection.SelectedSecurities.FirstOrDefault() ?? Security.BadSecurity, generation);
            };
            _sectorSelection.SecuritySelectionChanged += _sectorSelectionHandler;
        }
        _constituentTitle = CreateConstituentTitle();
        _membersHost = constituents;
        var layout = SplitTables(sectors, BuildConceptHeader(_constituentTitle), constituents);
        // Visibility is applied after the layout is built, so the newly stored members host
        // follows _showConstituents.
        ApplyConstituentsVisibility();
        return layout;
    }

    /// <summary>
    /// The title ignores hit testing, so clicks pass through to what lies beneath it.
    /// </summary>
    private static FxTextBlock CreateConstituentTitle()
    {
        var title = new FxTextBlock
        {
            Text = HushenjingListModel.ConstituentTitle(),
            Margin = new Thickness(8, 4),
            IsHitTestVisible = false,
            FontSize = 12
        };
        TextBlockExtension.SetForegroundKey(title, "Brush.TextSecondary");
        return title;
    }

}
