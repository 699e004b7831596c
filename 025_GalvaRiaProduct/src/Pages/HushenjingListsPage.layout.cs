/*
 * Tertiary navigation set-up and the quote list's sort, pin and render path. ApplySort either
 * hands over to a pending sort preview or builds a comparer from ordered predicates. It then sets
 * the sort status, refilters and re-renders. RenderSortedQuotes turns the sorted candidates into
 * numbered client rows and notifies the realtime subscriptions. PinSelected and SyncPinnedSecurity
 * keep a single pinned key in _filterInput and mirror it onto the rows' IsPinned flags.
 * ApplyDisplayRate sets the rate-sort label and re-sorts when the price basis no longer matches
 * the view model.
 */
using Avalonia.Controls.Primitives;
using GalvaRia.Interface.MarketNavigation;
using GalvaRia.Interface.Workbench;
using GalvaRia.UI;
using GalvaRia.ServiceBase;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Util;
using GalvaRia.Business.Formatting;
using Avalonia.Threading;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 表格区
    #endregion

    #region 工作区切换

    /// <summary>
    /// The section comes from _sectionId, or from the list section when the id is null or empty.
    /// _tertiary is kept only when it is valid for that section. When the id matches no section,
    /// the list section's default tertiary is used and the tab selection becomes null.
    /// </summary>
    private void InitTertiaryNav()
    {
        _filterPanel.Clear();
        _ = InitialTertiarySyncCompleted;
        _sectionOrder = HushenjingSectionOrderStore.ResolveWithInitialisedPersistence();
        var section = HushenjingNavModel.FindSectionById(string.IsNullOrEmpty(_sectionId) ? HushenjingNavModel.SectionList : _sectionId);
        _tertiary = section is null
            ? HushenjingNavModel.DefaultTertiary(HushenjingNavModel.SectionList)
            : IsValidSectionTertiary(section.Id, _tertiary) ? _tertiary : HushenjingNavModel.DefaultTertiary(section.Id);
        _filterSelection.Clear();
        // Null-conditional assignment: nothing is set when _sectionTabs is null.
        _sectionTabs?.SelectedItem = section?.Title;
    }

    private void ApplySort(bool force = false)
    {
        List<Func<QuoteFilterService.QuoteCandidate, QuoteFilterService.QuoteCandidate, bool>> orderedFilters =
        [
            ApplyQuoteSort,
        ];
        if (force && orderedFilters.Count == 0)
        {
            _quoteSortComparer = null;
            _strengthSortIndex = 0;
            _sortStatus = null;
            ApplyFilters();
            ReRenderPageOnly();
            return;
        }
        // A pending sort takes precedence. It is scheduled for preview and the selection is
        // remembered, leaving the comparer and status as they were.
        if (TryBuildPendingSort() is { } pending)
        {
            SchedulePendingSortPreview(pending);
            RememberSelectedPendingSort();
            return;
        }
        if (orderedFilters.Count == 0 && !force)
        {
            return;
        }

        // The first filter that orders the pair in either direction decides. When none does,
        // they compare equal.
        Comparison<QuoteFilterService.QuoteCandidate> comparison = (left, right) =>
        {
            // For example, if a filter holds for (a, b), a sorts first (-1). If it holds for (b,
            // a), b sorts first (1). If neither holds for any filter, the pair compares equal (0).
            foreach (var filter in orderedFilters)
            {
                if (filter(left, right))
                {
                    return -1;
                }
                if (filter(right, left))
                {
                    return 1;
                }
            }

            return 0;
        };
        _quoteSortComparer = comparison;
        // The direction is kept only when the last predicate is ApplyQuoteSort, compared by
        // delegate equality; otherwise it is 0.
        int dir = orderedFilters.Count == 0
            ? 0
            : orderedFilters.Last() == ApplyQuoteSort ? _sortDirection : 0;
        // For the continuous-limit-count basis, the strength index is 0 when there is no
        // direction. Otherwise it is -1 when that basis's own direction is 0, and 1 for any other
        // value.
        if (_filterInput.StrengthBasis == StrengthBasisSort.ContinuousLimitCount)
        {
            _strengthSortIndex = dir == 0
                ? 0
                : _filterInput.ContinuousLimitCountSortDirection == 0 ? -1 : 1;
        }

        // With a strength column key set, the status names the basis: TradingVolume gives
        // "volume", TradingAmount "amount" and MarketCap "marketCap". Any other basis gives
        // "strength".
        _sortStatus = string.IsNullOrEmpty(_filterInput.StrengthSortColumnKey)
            ? QuoteFilterService.FormatSortStatus(_filterInput.SortColumnKey, _filterInput.SortDirection)
            : QuoteFilterService.FormatSortStatus(
                _filterInput.StrengthBasis switch
                {
                    StrengthBasisSort.TradingVolume => "volume",
                    StrengthBasisSort.TradingAmount => "amount",
                    StrengthBasisSort.MarketCap => "marketCap",
                    _ => "strength",
                },
                _filterInput.SortDirection);

        ApplyFilters();
        ReRenderPageOnly();
    }

    /// <summary>
    /// Sorts with pins applied, then rebuilds _rawItems in sorted order with both the row index and
    /// MenuIndex counting from 1. So three candidates get 1, 2 and 3. Each row's reference price
    /// depends on the current 涨跌 filter and the market day.
    /// </summary>
    private void RenderSortedQuotes()
    {
        IReadOnlyList<QuoteFilterService.QuoteCandidate> sortedCandidates = ApplySortAndPin(_filteredCandidates);
        _rawItems.Clear();
        int index = 0;
        int menuIndex = 0;
        _filteredCandidates = sortedCandidates;
        // Cleared because the row positions have just changed.
        _quoteIdentityMap = null;
        _rawItems.Clear();
        index = 0;
        menuIndex = 0;
        var adapter = new HushenjingQuoteAdapter(String.Empty);
        for (int quoteIndex = 0; quoteIndex < sortedCandidates.Count; quoteIndex++)
        {
            HushenjingQuoteData quote = sortedCandidates[quoteIndex].Quote;
            var clientData = adapter.ToClientData(
                quote,
                ++index,
                PageDisplayController.ReferencePrice(quote, _activeFilters["涨跌"], _marketDay));
            clientData.MenuIndex = ++menuIndex;
            _rawItems.Add(clientData);
        }
        GridDiagnostics.Info(nameof(HushenjingListsPage), "SortedSecuritiesReady", $"visible={sortedCandidates.Count}");

        _currentFilteredCandidates = sortedCandidates;
        FilteredData!.Clear();
        // On the initial load, capacity is at least InitialOrdinaryMaterializeRows and never
        // shrinks; otherwise it equals the raw row count.
        FilteredData.Capacity = _isInitialDataLoad
            ? Math.Max(FilteredData.Capacity, GridVirtualizationPolicy.InitialOrdinaryMaterializeRows)
            : _rawItems.Count;
        // Rows are keyed by HcqCode. The topic type is null when no realtime members are held.
        GridRealtimeSubscriptionCoordinator.NotifyResolved(
            _activityCoordinator,
            _rawItems,
            _realtimeMembers?.TopicType,
            quote => quote.HcqCode);
    }

    /// <summary>
    /// Works only in quote-sort mode with a quote row selected; otherwise a toast asks the user to
    /// select one.
    /// </summary>
    private void PinSelected()
    {
        HushenjingQuoteData? selectedItem = _isHushenjingQuoteSort && _listTable?.GridControl?.GridView.SelectedDataItem is HushenjingQuoteData selected ? selected : null;
        if (selectedItem == null)
        {
            ShowGridToast("请先选中一只股票，再置顶");
            return;
        }

        string key = HushenjingQuoteData.KeyFor(selectedItem);
        // Toggle: pinning the already pinned key clears it, and any other key replaces it, so at
        // most one security is pinned.
        _filterInput.PinnedSecurityKey = _filterInput.PinnedSecurityKey == key ? string.Empty : key;
        PersistSecurityListSupplementaryState();
        SyncPinnedSecurity();
        MarketNavigationShell.Support.MarkUserSelection(this);
        if (_filterInput.PinnedSecurityKey.Length == 0)
        {
            PreviewQuoteMenuSort();
            ScheduleQuoteFilterRefresh(repaint: true);
            ShowGridToast("已取消置顶");
            return;
        }

        // Selects and scrolls to the first row in FilteredData whose key matches.
        foreach (HushenjingQuoteData item in FilteredData!.OfType<HushenjingQuoteData>())
        {
            if (HushenjingQuoteData.KeyFor(item) == key)
            {
                item.IsSelected = true;
                _listTable!.GridControl.GridView.SelectedDataItem = item;
                _listTable.GridControl.GridView.ScrollToItem(item);
                break;
            }
        }
        // When a pending sort preview was scheduled, a filter refresh follows. Otherwise only the
        // changed cells are repainted, at background priority.
        if (PreviewQuoteMenuSort())
        {
            ScheduleQuoteFilterRefresh(repaint: true);
        }
        else
        {
            Dispatcher.UIThread.Post(MarketNavigationShell.Support.RepaintChangedCells, DispatcherPriority.Background);
        }
        ShowGridToast($"已置顶：{selectedItem.Code} {selectedItem.Name}");
    }

    /// <summary>
    /// Returns true when a pending sort preview was scheduled. It returns false after applying the
    /// quote-sort comparer directly and re-rendering. Any active strength basis is switched off
    /// first.
    /// </summary>
    private bool PreviewQuoteMenuSort()
    {
        // 指标筛选、成分股选择或置顶会替换拆分列；同步重建耐久排序，避免菜单中间态改变真实行顺序。
        BuildQuoteViewCache();
        if (_filterInput.StrengthBasis != StrengthBasisSort.Inactive)
        {
            // 点击左侧状态项等同于回到收盘价优先；强弱排序排入队列，避免逐只流式重绘。
            _filterInput.StrengthBasis = StrengthBasisSort.Inactive;
            _filterInput.StrengthSortColumnKey = string.Empty;
        }
        if (TryBuildPendingSort() is { } pending)
        {
            SchedulePendingSortPreview(pending);
            return true;
        }
        // A comparer built from one predicate: -1 when left comes first, 1 when right does, 0
        // otherwise.
        _quoteSortComparer = (left, right) => ApplyQuoteSort(left, right) ? -1 : ApplyQuoteSort(right, left) ? 1 : 0;
        // The sort is applied directly here, so the pending sort fields are cleared.
        _pendingQuoteCandidates = null;
        _pendingQuoteSortToken = null;
        _pendingQuoteSortComparer = null;
        _sortStatus = QuoteFilterService.FormatSortStatus(_filterInput.SortColumnKey, _filterInput.SortDirection);
        _currentFilteredCandidates = ApplySortAndPin(_filteredCandidates);
        ReRenderPageOnly();
        return false;
    }

    /// <summary>
    /// 涨跌幅模式切换：表头联动「涨跌幅/昨收」，并把 _isRateMode 广播给涨幅速算柱的渲染器。
    /// 速算柱本身不渲染文字，只有涨跌幅列值才会出现 % 或元；另两种渲染器不消费该标记。
    /// </summary>
    private void ApplyRateMode()
    {
        // 列配置里启用了「涨速」时会注册涨跌幅速算柱（公式依赖 IsShowRateOfSecs），用行业列名作判据即可
        var speedColumn = this.GetQuoteTable().GetQuoteColumn("行业");
        (speedColumn?.CellRenderer as IDataGridVisualRenderer)?.Render(new DataGridCellVisualContext(
            (Avalonia.Controls.DataGridColumn)speedColumn!));
    }

    /// <summary>
    /// An empty key clears every flag. A key with no matching raw row is dropped, together with the
    /// sort status. Otherwise IsPinned is set only on the rows whose key matches.
    /// </summary>
    private void SyncPinnedSecurity()
    {
        string key = _filterInput.PinnedSecurityKey;
        if (key.Length == 0)
        {
            foreach (HushenjingQuoteData item in _rawItems)
            {
                item.IsPinned = false;
            }
            return;
        }
        HushenjingQuoteData? pinned = _rawItems.FirstOrDefault(item => HushenjingQuoteData.KeyFor(item) == key);
        if (pinned == null)
        {
            _filterInput.PinnedSecurityKey = string.Empty;
            _sortStatus = null;
            foreach (HushenjingQuoteData item in _rawItems)
            {
                item.IsPinned = false;
            }
            return;
        }
        foreach (HushenjingQuoteData item in _rawItems)
        {
            item.IsPinned = HushenjingQuoteData.KeyFor(item) == key;
        }

        return;
    }

    /// <summary>
    /// The label depends on CurrentRankRatio: -1 interval, -2 from open, -3 five-day, -4 ten-day,
    /// and anything else daily change.
    /// </summary>
    private void ApplyDisplayRate(bool repaint = true, bool force = false)
    {
        // 涨幅基准属于排序后的表内状态，不能拆到表格筛选按钮旁。
        _sortStatus = "入选涨幅排序：" + (PreSortButtonController.CurrentRankRatio switch
        {
            -1 => "区间涨幅",
            -2 => "日开涨幅",
            -3 => "5日涨跌",
            -4 => "10日涨跌",
            _ => "日涨跌幅",
        });
        // The XOR is true when the basis disagrees with the view model. For example, the filter
        // "昨收" with ShowPriceAsPrevClose false forces a re-sort and a cell repaint.
        if (force || (_activeFilters["涨跌"] == "昨收" ^ viewModel.ShowPriceAsPrevClose))
        {
            ApplySort(force: true);
            PageDisplayController.RepaintChangedCells(
                _filteredCandidates,
                HushenjingListModel.IsPreClosePrice(_activeFilters["涨跌"]),
                _marketDay,
                item => HushenjingQuoteData.KeyFor(item));
        }
        RepositionRateSortColumns();
        // A pending sort is previewed in place of the repaint.
        ExplicitChangeSortFilter? pending = TryBuildPendingSort();
        if (pending is not null)
        {
            SchedulePendingSortPreview(pending);
            return;
        }
        if (repaint)
        {
            ReRenderPageOnly();
        }
    }

    #endregion
}
