/*
 * Manages the option T-board's toolbar filters and cross-panel selection. It handles the top
 * filter, the ATM window, the month filter and grouping of cached option quotes into expiry
 * groups. The top filter and the ATM window exclude each other: a non-None top filter widens the
 * window to int.MaxValue, and a finite window resets the filter to None. Async work (top-filter
 * snapshots, debounced visible-data refreshes) captures version counters and _loadVersion at start
 * and drops its result if any of them moved. Only one MonthGroupPanel at a time owns the selection
 * and auto selection. _applyingGlobalSelection stops panel callbacks from re-entering while that
 * ownership is being rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Options;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using QF = GalvaRia.ServiceBase.MarketData.QuoteFields;

namespace GalvaRia.Widgets.OptionT
{
    public sealed partial class OptionTBoard
    {
        /// <summary>
        /// A repeated filter raises no events. A non-None filter first lifts any ATM window limit,
        /// then fetches a snapshot asynchronously. None restores every panel synchronously from the
        /// full _dataCache and cancels pending snapshots by bumping the request version.
        /// </summary>
        public void SetTopFilter(OptionTopFilter filter)
        {
            if (_topFilter == filter)
            {
                return;
            }

            _topFilter = filter;
            // Top filter and ATM window are mutually exclusive, so panels and listeners are told
            // the window is now unbounded before TopFilterChanged fires.
            if (filter != OptionTopFilter.None && _atmWindow != int.MaxValue)
            {
                _atmWindow = int.MaxValue;
                foreach (MonthGroupPanel panel in _monthPanels)
                {
                    panel.SetAtmWindow(int.MaxValue);
                }
                AtmWindowChanged?.Invoke(int.MaxValue);
            }
            TopFilterChanged?.Invoke(filter);
            // Queued before the None/non-None branch so both paths get it; it does nothing outside
            // temporary mode.
            QueueTemporaryViewportFlush("top");

            if (filter == OptionTopFilter.None)
            {
                // Any RefreshTopFilterAsync still awaiting its reply will now fail
                // IsTopFilterRequestCurrent, so a late snapshot cannot reapply the old filter.
                Interlocked.Increment(ref _topFilterRequestVersion);
                foreach (MonthGroupPanel panel in _monthPanels)
                {
                    panel.SetTopFilter(OptionTopFilter.None, _dataCache);
                }
                ReconcileSelectionAfterVisibleRowsChanged();
                ScheduleVisibleDataRefresh("top");
                return;
            }

            ScheduleTopFilterRefresh();
        }

        /// <summary>
        /// Nothing is requested while the board is detached from the visual tree. Filter, request
        /// version and load version are captured now so the result can later be checked for
        /// staleness; the task is deliberately not awaited.
        /// </summary>
        private void ScheduleTopFilterRefresh()
        {
            if (_topFilter == OptionTopFilter.None || !this.IsAttachedToVisualTree())
            {
                return;
            }

            // Interlocked.Increment returns the new value, which becomes this request's token; any
            // later increment makes it stale.
            int requestVersion = Interlocked.Increment(ref _topFilterRequestVersion);
            int loadVersion = _loadVersion;
            OptionTopFilter filter = _topFilter;
            _ = RefreshTopFilterAsync(filter, requestVersion, loadVersion);
        }

        /// <summary>
        /// Candidates come only from visible panels. A failed request still applies the filter with
        /// an empty snapshot, provided the request is current. Staleness is checked after the await
        /// because SetTopFilter, SetAtmWindow or a reload can run while the reply is pending.
        /// </summary>
        private async Task RefreshTopFilterAsync(
            OptionTopFilter filter,
            int requestVersion,
            int loadVersion)
        {
            List<MonthGroupPanel> visiblePanels = _monthPanels.Where(panel => panel.IsVisible).ToList();
            if (visiblePanels.Count == 0)
            {
                return;
            }

            // Distinct ensures a security listed by several visible panels is requested once.
            List<Security> candidates = visiblePanels
                .SelectMany(panel => panel.GetTopFilterCandidateSecurities())
                .Distinct()
                .ToList();

            Dictionary<Security, Dictionary<QuoteField, object>> snapshotBySecurity;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the panel and cache
                // updates below run where the refresh started.
                snapshotBySecurity = await RequestTopFilterDataAsync(filter, candidates).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A failure for a superseded request is dropped without logging.
                if (!IsTopFilterRequestCurrent(filter, requestVersion, loadVersion))
                {
                    return;
                }

                LogHelper.Quote.LogError(
                    $"[OptionTBoard] Top5 snapshot refresh failed filter={filter} candidates={candidates.Count}: {ex}");
                snapshotBySecurity = new Dictionary<Security, Dictionary<QuoteField, object>>();
            }

            if (!IsTopFilterRequestCurrent(filter, requestVersion, loadVersion))
            {
                return;
            }

            // Merging before applying keeps the snapshot in _dataCache, which is what panels are
            // restored from when the filter later returns to None.
            MergeIntoDataCache(snapshotBySecurity);
            foreach (MonthGroupPanel panel in visiblePanels)
            {
                // Only panels visible at the start of the refresh receive the filter; hidden
                // panels are not touched here.
                panel.SetTopFilter(filter, snapshotBySecurity);
            }
            ReconcileSelectionAfterVisibleRowsChanged();
            ScheduleVisibleDataRefresh("top");
        }

        /// <summary>
        /// Requests just the one quote field that ranks the chosen filter. Implied volatility goes
        /// through RequestOptionArg and every other field through RequestRealtimeV2. An empty
        /// candidate list returns an empty map without resolving the quote service.
        /// </summary>
        private static async Task<Dictionary<Security, Dictionary<QuoteField, object>>> RequestTopFilterDataAsync(
            OptionTopFilter filter,
            IReadOnlyList<Security> candidates)
        {
            if (candidates.Count == 0)
            {
                return new Dictionary<Security, Dictionary<QuoteField, object>>();
            }

            IQuoteDataCore quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
            QuoteField field = MonthGroupPanel.GetTopFilterField(filter);
            QuoteField[] fields = [field];

            IRealTimeReplyData reply;
            if (field.Equals(QF.implied_volatility))
            {
                reply = await quoteDataCore.RequestOptionArg(candidates, fields).ConfigureAwait(true);
            }
            else
            {
                reply = await quoteDataCore.RequestRealtimeV2(candidates, fields).ConfigureAwait(true);
            }

            return reply.data;
        }

        /// <summary>
        /// All three must match. Example: a request issued with version 5 is stale once another
        /// SetTopFilter bumps the counter to 6, even if the filter value is the same.
        /// </summary>
        private bool IsTopFilterRequestCurrent(
            OptionTopFilter filter,
            int requestVersion,
            int loadVersion)
            => requestVersion == Volatile.Read(ref _topFilterRequestVersion) &&
               loadVersion == _loadVersion &&
               filter == _topFilter;

        /// <summary>
        /// Values of zero or below are clamped to 1, so -3 becomes 1. int.MaxValue means no window
        /// limit. Any finite window clears an active top filter before panels receive the new
        /// window.
        /// </summary>
        public void SetAtmWindow(int window)
        {
            if (window <= 0)
            {
                window = 1;
            }

            if (_atmWindow == window)
            {
                return;
            }

            _atmWindow = window;
            if (window != int.MaxValue && _topFilter != OptionTopFilter.None)
            {
                _topFilter = OptionTopFilter.None;
                // Bumping the version discards any in-flight top-filter snapshot, and panels are
                // restored from the full cache.
                Interlocked.Increment(ref _topFilterRequestVersion);
                foreach (MonthGroupPanel panel in _monthPanels)
                {
                    panel.SetTopFilter(OptionTopFilter.None, _dataCache);
                }
                TopFilterChanged?.Invoke(OptionTopFilter.None);
            }
            foreach (MonthGroupPanel panel in _monthPanels)
            {
                panel.SetAtmWindow(window);
            }

            AtmWindowChanged?.Invoke(window);
            QueueTemporaryViewportFlush("atm-window");
            // Changing the window changes which rows are visible, so the selection is re-checked
            // before the debounced data refresh.
            ReconcileSelectionAfterVisibleRowsChanged();
            ScheduleVisibleDataRefresh("atm-window");
        }

        /// <summary>
        /// Runs only in temporary mode. The flush is posted at Loaded priority instead of running
        /// inline, so it happens after the current call returns.
        /// </summary>
        private void QueueTemporaryViewportFlush(string reason)
        {
            if (!_isTemporaryMode)
            {
                return;
            }

            Dispatcher.UIThread.Post(
                () => FlushTemporaryDeferredPanelsInViewport(reason),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Each call bumps _visibleDataRefreshVersion, so calls made within
        /// ToolbarRefreshDebounceMs of each other collapse into one refresh. For example,
        /// SetAtmWindow followed quickly by SetTopFilter refreshes once.
        /// </summary>
        private void ScheduleVisibleDataRefresh(string reason)
        {
            if (_monthPanels.Count == 0)
            {
                return;
            }

            int requestVersion = Interlocked.Increment(ref _visibleDataRefreshVersion);
            int loadVersion = _loadVersion;
            _ = RefreshVisibleDataAfterToolbarChangeAsync(reason, requestVersion, loadVersion);
        }

        private async Task RefreshVisibleDataAfterToolbarChangeAsync(
            string reason,
            int requestVersion,
            int loadVersion)
        {
            try
            {
                await Task.Delay(ToolbarRefreshDebounceMs).ConfigureAwait(true);
                // Only the newest request survives the debounce delay, and a reload in between
                // also cancels it.
                if (requestVersion != Volatile.Read(ref _visibleDataRefreshVersion) ||
                    loadVersion != _loadVersion)
                {
                    return;
                }

                List<MonthGroupPanel> visiblePanels = _monthPanels.Where(panel => panel.IsVisible).ToList();
                if (visiblePanels.Count == 0)
                {
                    return;
                }

                // Visible panels refresh in parallel; any exception, including one from a panel,
                // is logged with the reason tag instead of propagating.
                await Task.WhenAll(visiblePanels.Select(panel => panel.ForceRefreshDisplayedDataAsync())).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[OptionTBoard] toolbar data refresh failed reason={reason}: {ex}");
            }
        }

        /// <summary>
        /// An empty selection or AllMonthsLabel shows every group. MainMonthLabel shows the group
        /// whose key equals mainMonth. Any other value must equal the group's month key exactly.
        /// </summary>
        private bool IsGroupVisibleByFilter(ExpiryGroup group, string mainMonth)
        {
            string monthKey = GetMonthFilterKey(group);
            if (!string.IsNullOrEmpty(_selectedExpiry) && _selectedExpiry != AllMonthsLabel)
            {
                if (_selectedExpiry == MainMonthLabel && monthKey == mainMonth)
                {
                    return true;
                }

                return _selectedExpiry == monthKey;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 for a bad security, an uncached security or a missing or unreadable position
        /// field. Absent data therefore ranks the same as zero open interest.
        /// </summary>
        private double GetSecurityOpenInterest(Security security)
        {
            if (Security.IsNullOrBad(security) || !_dataCache.TryGetValue(security, out Dictionary<QuoteField, object>? values))
            {
                return 0;
            }

            return TryGetDouble(values, QF.position, out double openInterest) ? openInterest : 0;
        }

        /// <summary>
        /// When no main month is known, the yyyyMM of the first group's ExpireDate is used, or an
        /// empty string when there are no groups.
        /// </summary>
        private void ApplyMonthFilter()
        {
            string mainMonth = !string.IsNullOrEmpty(_mainMonthExpiry)
                ? _mainMonthExpiry
                : _groups.FirstOrDefault()?.ExpireDate.ToString("yyyyMM") ?? string.Empty;

            foreach (MonthGroupPanel panel in _monthPanels)
            {
                bool visible = IsGroupVisibleByFilter(panel.Group, mainMonth);
                panel.IsVisible = visible;
            }
            // Temporary placeholder controls follow the same visibility rule as real panels, so
            // the visible count below includes them.
            foreach (var (control, group) in _temporaryPlaceholderGroups.ToList())
            {
                control.IsVisible = IsGroupVisibleByFilter(group, mainMonth);
            }

            int visibleCount = _monthsHost.Children
                .OfType<Control>()
                .Count(control => control.IsVisible);

            // Single-month mode applies only outside temporary mode, and only when exactly one
            // child control of the host is visible.
            bool singleMonthMode = !_isTemporaryMode && visibleCount == 1;
            foreach (MonthGroupPanel panel in _monthPanels)
            {
                panel.SetSingleMonthMode(singleMonthMode);
            }

            ReplayUnderlyingQuoteForVisiblePanels();
            UpdatePanelSelectionScope();
            RefreshSummaryBar();
            // Reapplies the current call and put scroll positions so newly shown panels line up
            // with the shared scrollbars.
            ApplyHorizontalOffsetsToVisiblePanels((int)_callHScrollBar.Value, (int)_putHScrollBar.Value);
            if (_pendingInitialHorizontalSync)
            {
                SchedulePendingInitialHorizontalSync();
            }
            // With no selection, a located external-focus security takes over the centering;
            // otherwise the first visible reference row is centered.
            if (Security.IsNullOrBad(_selectedSecurity) && TryLocateExternalFocusSecurity())
            {
                return;
            }

            CenterFirstVisibleReferenceRowAsync();
        }

        /// <summary>
        /// Posted at Loaded priority and tagged with the load version, so a build superseded by a
        /// reload is ignored when it runs.
        /// </summary>
        private void ScheduleCompleteTemporaryInitialBuild(int loadVersion)
        {
            Dispatcher.UIThread.Post(
                () => CompleteTemporaryInitialBuild(loadVersion),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Clears the visual and selection-publish suppression set for the temporary build. It then
        /// either publishes the selection made during the build or picks the first visible
        /// security.
        /// </summary>
        private void CompleteTemporaryInitialBuild(int loadVersion)
        {
            if (loadVersion != _loadVersion || !_isTemporaryMode)
            {
                return;
            }

            SetTemporaryBuildVisualSuppressed(false);
            _suppressTemporarySelectionPublish = false;
            if (Security.IsNullOrBad(_selectedSecurity))
            {
                TrySelectTemporaryFirstVisibleSecurity();
            }
            else
            {
                PublishSecuritySelection(_selectedSecurity);
            }
        }

        /// <summary>
        /// Ignored while a global selection is being applied, for unknown or filtered-out panels,
        /// for bad securities and for re-selecting the current pair. The visibility check uses
        /// _mainMonthExpiry directly, without the first-group fallback used by ApplyMonthFilter.
        /// </summary>
        private void OnPanelSecuritySelected(
            MonthGroupPanel panel,
            Security security,
            SecuritySelectionSource selectionSource)
        {
            if (_applyingGlobalSelection ||
                panel == null ||
                !_monthPanels.Contains(panel) ||
                !IsGroupVisibleByFilter(panel.Group, _mainMonthExpiry) ||
                Security.IsNullOrBad(security))
            {
                return;
            }

            if (ReferenceEquals(_selectedPanel, panel) && Security.Equals(_selectedSecurity, security))
            {
                return;
            }

            // Must be computed before _selectedSecurity is overwritten below, because it depends
            // on there being no prior selection.
            bool wasInitialFallback = _initialAutoSelectionPending &&
                                      selectionSource == SecuritySelectionSource.AutoSelectFirstRow &&
                                      Security.IsNullOrBad(_selectedSecurity);
            try
            {
                // Set so that ClearPanelSelection calls on other panels, which may raise selection
                // callbacks, return at the guard above.
                _applyingGlobalSelection = true;
                _selectedPanel = panel;
                _selectedSecurity = security;
                foreach (MonthGroupPanel item in _monthPanels)
                {
                    // Only the selecting panel keeps auto selection; every other panel is cleared
                    // so one selection exists across the board.
                    item.EnableAutoSelection = ReferenceEquals(item, panel);
                    if (!ReferenceEquals(item, panel))
                    {
                        item.ClearPanelSelection();
                    }
                }

                // A broadcastable source publishes normally. An auto first-row pick also publishes
                // once when a navigation asked for it. Either way both one-shot flags are cleared.
                if (SecuritySelectionSourceHelper.CanBroadcast(selectionSource) ||
                    (_publishInitialSelectionAfterNavigation &&
                     selectionSource == SecuritySelectionSource.AutoSelectFirstRow))
                {
                    _publishInitialSelectionAfterNavigation = false;
                    _initialAutoSelectionPending = false;
                    PublishSecuritySelection(security);
                }
                else if (wasInitialFallback)
                {
                    _initialAutoSelectionPending = false;
                    InitialSecuritySelectionReady?.Invoke(security);
                }
            }
            finally
            {
                _applyingGlobalSelection = false;
            }
        }

        /// <summary>
        /// Publishing stays suppressed during a temporary build until CompleteTemporaryInitialBuild
        /// clears the flag.
        /// </summary>
        private void PublishSecuritySelection(Security security)
        {
            if (_isTemporaryMode && _suppressTemporarySelectionPublish)
            {
                return;
            }

            SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(security));
        }

        /// <summary>
        /// Tries in order: first visible security in temporary mode with no focus; external focus
        /// when auto select is off; the selected security in its own panel; then any other visible
        /// panel. If all fail, the selection is cleared.
        /// </summary>
        private void ReconcileSelectionAfterVisibleRowsChanged()
        {
            if (_isTemporaryMode &&
                Security.IsNullOrBad(_selectedSecurity) &&
                Security.IsNullOrBad(_externalFocusSecurity))
            {
                TrySelectTemporaryFirstVisibleSecurity();
                return;
            }

            if (!_autoSelectOnLoad && Security.IsNullOrBad(_selectedSecurity))
            {
                TryLocateExternalFocusSecurity();
                return;
            }

            MonthGroupPanel? preferredPanel = _selectedPanel != null && _selectedPanel.IsVisible
                ? _selectedPanel
                : null;
            if (preferredPanel != null && TrySelectPanelVisibleSecurity(preferredPanel, _selectedSecurity))
            {
                return;
            }

            foreach (MonthGroupPanel panel in _monthPanels.Where(panel => panel.IsVisible && !ReferenceEquals(panel, preferredPanel)))
            {
                if (TrySelectPanelVisibleSecurity(panel, _selectedSecurity))
                {
                    return;
                }
            }

            // No visible panel could select the security or a nearby one, so the board drops its
            // selection state.
            _selectedPanel = null;
            _selectedSecurity = Security.BadSecurity;
        }

        /// <summary>
        /// An option focus matches the panel holding that contract. A non-option focus matches the
        /// panel whose underlying is that security. Success means the first matching visible panel
        /// whose reference row could be centered.
        /// </summary>
        private bool TryLocateExternalFocusSecurity()
        {
            if (Security.IsNullOrBad(_externalFocusSecurity))
            {
                return false;
            }

            foreach (MonthGroupPanel panel in _monthPanels.Where(panel => panel.IsVisible))
            {
                bool matches = _externalFocusSecurity.Market.IsOption()
                    ? TryFindPairIndexBySecurity(panel.Group.Pairs, _externalFocusSecurity, out _)
                    : IsExternalFocusUnderlyingGroup(panel.Group);
                if (!matches)
                {
                    continue;
                }

                if (CenterReferenceRowAsync(panel))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The selected panel is kept, but its security is cleared. That panel regains auto
        /// selection only when _autoSelectOnLoad is set; all others lose it.
        /// </summary>
        private void ClearSelectionForExternalFocusReset()
        {
            _selectedSecurity = Security.BadSecurity;
            foreach (MonthGroupPanel panel in _monthPanels)
            {
                panel.EnableAutoSelection = _autoSelectOnLoad && ReferenceEquals(panel, _selectedPanel);
                panel.ClearPanelSelection();
            }
        }

        private bool TrySelectTemporaryFirstVisibleSecurity()
        {
            foreach (MonthGroupPanel panel in _monthPanels.Where(panel => panel.IsVisible))
            {
                if (TrySelectPanelFirstVisibleSecurity(panel))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The guard flag is set before asking the panel, so the panel's own selection callback is
        /// ignored. State and auto-selection ownership are then set here directly and published.
        /// </summary>
        private bool TrySelectPanelFirstVisibleSecurity(MonthGroupPanel panel)
        {
            try
            {
                _applyingGlobalSelection = true;
                bool selected = panel.TrySelectFirstVisibleSecurity(out Security security, out _);
                if (!selected)
                {
                    return false;
                }

                _selectedPanel = panel;
                _selectedSecurity = security;
                foreach (MonthGroupPanel item in _monthPanels)
                {
                    bool selectedPanel = ReferenceEquals(item, panel);
                    item.EnableAutoSelection = selectedPanel;
                    if (!selectedPanel)
                    {
                        item.ClearPanelSelection();
                    }
                }

                PublishSecuritySelection(security);
                return true;
            }
            finally
            {
                _applyingGlobalSelection = false;
            }
        }

        /// <summary>
        /// The panel selects the preferred security or the nearest visible one. The view centers on
        /// that row's position only when it is exactly the external focus; otherwise it centers on
        /// the reference row.
        /// </summary>
        private bool TrySelectPanelVisibleSecurity(MonthGroupPanel panel, Security preferredSecurity)
        {
            if (!panel.TrySelectVisibleSecurityOrNearest(
                    preferredSecurity,
                    out double relativeTop,
                    out bool isPreferredSelection))
            {
                return false;
            }

            if (isPreferredSelection && IsExternalFocusSecurity(preferredSecurity))
            {
                CenterPanelRowAsync(panel, relativeTop);
            }
            else
            {
                CenterReferenceRowAsync(panel);
            }
            return true;
        }

        /// <summary>
        /// Returns false when no month key resolves, when the key is not in the cached month list,
        /// or when it is already selected (case-insensitive). Otherwise the month switches,
        /// listeners are notified and the filter is reapplied.
        /// </summary>
        private bool TryApplyExternalFocusMonthFilter()
        {
            if (!TryResolveExternalFocusMonthKey(out string monthKey) ||
                !_cachedMonthList.Contains(monthKey) ||
                string.Equals(_selectedExpiry, monthKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            _selectedExpiry = monthKey;
            MonthListChanged?.Invoke(_cachedMonthList, _selectedExpiry, _mainMonthExpiry);
            ApplyMonthFilter();
            return true;
        }

        /// <summary>
        /// Uses the first group in _groups order that matches the focus. A blank month key for that
        /// group yields false without trying later groups.
        /// </summary>
        private bool TryResolveExternalFocusMonthKey(out string monthKey)
        {
            monthKey = string.Empty;
            if (Security.IsNullOrBad(_externalFocusSecurity))
            {
                return false;
            }

            foreach (ExpiryGroup group in _groups)
            {
                bool matches = _externalFocusSecurity.Market.IsOption()
                    ? TryFindPairIndexBySecurity(group.Pairs, _externalFocusSecurity, out _)
                    : IsExternalFocusUnderlyingGroup(group);
                if (!matches)
                {
                    continue;
                }

                monthKey = GetMonthFilterKey(group);
                return !string.IsNullOrWhiteSpace(monthKey);
            }

            return false;
        }

        /// <summary>
        /// Both securities must be good; a bad focus never equals anything, even another bad
        /// security.
        /// </summary>
        private bool IsExternalFocusSecurity(Security security)
            => Security.IsGood(_externalFocusSecurity)
               && Security.IsGood(security)
               && _externalFocusSecurity.Equals(security);

        /// <summary>
        /// Option focuses never match here. A non-option focus matches by case-insensitive code
        /// against the group's UnderlyingKey, or else against its TargetSecurity code.
        /// </summary>
        private bool IsExternalFocusUnderlyingGroup(ExpiryGroup group)
        {
            if (Security.IsNullOrBad(_externalFocusSecurity) || _externalFocusSecurity.Market.IsOption())
            {
                return false;
            }

            string targetCode = _externalFocusSecurity.Code.ToString() ?? string.Empty;
            if (string.Equals(group.UnderlyingKey, targetCode, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return group.TargetSecurity != null
                   && Security.IsGood(group.TargetSecurity)
                   && string.Equals(
                       group.TargetSecurity.Code.ToString() ?? string.Empty,
                       targetCode,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Activating a panel's underlying row dispatches a user-interaction selection aimed at the
        /// main page, with the combo chart as the preferred contract widget.
        /// </summary>
        private void OnPanelUnderlyingReferenceActivated(MonthGroupPanel panel, ExpiryGroup group)
        {
            if (!TryResolveUnderlyingSecurity(group, out Security security))
            {
                return;
            }

            _securitySelectionDispatcher.Dispatch(new SecuritySelectionRequest
            {
                SourceControl = panel,
                Security = security,
                PreferredScope = SecuritySelectionScopeKind.MainPage,
                SelectionSource = SecuritySelectionSource.UserInteraction,
                PreferredContractPageWidgetKey = WidgetKeys.ComboChart
            });
        }

        /// <summary>
        /// The active panel is the selected one if still visible, otherwise the first visible
        /// panel. With no visible panel, selection is cleared.
        /// </summary>
        private void UpdatePanelSelectionScope()
        {
            if (_isTemporaryMode &&
                Security.IsNullOrBad(_selectedSecurity) &&
                Security.IsNullOrBad(_externalFocusSecurity))
            {
                TrySelectTemporaryFirstVisibleSecurity();
                return;
            }

            MonthGroupPanel? activePanel = _selectedPanel != null && _selectedPanel.IsVisible
                ? _selectedPanel
                : _monthPanels.FirstOrDefault(panel => panel.IsVisible);

            if (activePanel == null)
            {
                _selectedPanel = null;
                _selectedSecurity = Security.BadSecurity;
                return;
            }

            // Example: _autoSelectOnLoad false and no selection gives false, so no panel
            // auto-selects and only the external focus is located.
            bool autoSelectionActive = _autoSelectOnLoad || Security.IsGood(_selectedSecurity);
            bool panelChanged = !ReferenceEquals(_selectedPanel, activePanel);
            _selectedPanel = activePanel;
            foreach (MonthGroupPanel panel in _monthPanels)
            {
                bool selectedPanel = ReferenceEquals(panel, activePanel);
                panel.EnableAutoSelection = autoSelectionActive && selectedPanel;
                if (!selectedPanel)
                {
                    panel.ClearPanelSelection();
                }
            }

            if (!autoSelectionActive)
            {
                TryLocateExternalFocusSecurity();
            }
            else if (panelChanged || Security.IsNullOrBad(_selectedSecurity))
            {
                _selectedSecurity = Security.BadSecurity;
                activePanel.EnsureAutoSelection();
            }
        }

        /// <summary>
        /// Rebuilds _groups from _dataCache. Entries lacking a strike or a resolvable expiry are
        /// skipped, as are non-temporary options in temporary mode. The rest are bucketed into
        /// groups and strike pairs.
        /// </summary>
        private void BuildGroups()
        {
            _groups.Clear();

            Dictionary<string, ExpiryGroup> groupMap = new();
            foreach (var (security, values) in _dataCache)
            {
                if (!TryGetDouble(values, QF.option_exercise_price, out double strike))
                {
                    continue;
                }

                // Temporary mode resolves the date from the security, its values and its chain
                // context (null when absent); normal mode reads it from the quote values only.
                if (_isTemporaryMode
                    ? !TryGetTemporaryGroupDate(
                        security,
                        values,
                        _chainContextBySecurity.TryGetValue(security, out OptionChainContext? temporaryContext)
                            ? temporaryContext
                            : null,
                        out DateTime expireDate)
                    : !TryGetExpireDate(values, out expireDate))
                {
                    continue;
                }

                if (_isTemporaryMode && !IsTemporaryOption(expireDate))
                {
                    continue;
                }

                values.TryGetValue(QF.option_callput_flag, out object? callPutFlagObj);
                string? callPutFlag = callPutFlagObj?.ToString();
                bool isCall = IsCallFlag(callPutFlag);

                _chainContextBySecurity.TryGetValue(security, out OptionChainContext? chainContext);
                // Without a chain context, the option's own code becomes the underlying key, so
                // each such option can land in its own group.
                string underlyingKey = chainContext?.TargetSecurity.Code.ToString()
                                       ?? security.Code.ToString()
                                       ?? string.Empty;
                string monthKey = chainContext?.MonthKey ?? expireDate.ToString("yyyyMM");
                bool isSerial = chainContext?.IsSerialOption ?? false;
                string underlyingName = chainContext?.DisplayName ?? underlyingKey;

                // Normal mode keys by target, exact expiry day and serial flag, so serial and
                // non-serial contracts with the same expiry stay in separate groups. Temporary
                // mode uses a seed key built from target, month and serial flag.
                string key = !_isTemporaryMode
                    ? $"{chainContext?.TargetSecurity?.ToString() ?? underlyingKey}|{expireDate:yyyyMMdd}|{isSerial}"
                    : BuildTemporarySeedKey(chainContext?.TargetSecurity ?? security, monthKey, isSerial);
                if (!groupMap.TryGetValue(key, out ExpiryGroup? group))
                {
                    group = new ExpiryGroup
                    {
                        ExpireDate = expireDate,
                        UnderlyingKey = underlyingKey,
                        UnderlyingName = underlyingName,
                        TargetSecurity = chainContext?.TargetSecurity,
                        IsSerialOption = isSerial,
                        MonthKey = monthKey,
                        IsExpanded = !_isTemporaryMode,
                        UseCollapsedPairFilter = _isTemporaryMode
                    };
                    groupMap[key] = group;
                }

                // Strikes closer than UnderlyingPriceEpsilon share one pair, so a call and a put
                // at the same strike meet in one row.
                OptionPairData? pair = group.Pairs.Find(p => Math.Abs(p.StrikePrice - strike) < UnderlyingPriceEpsilon);
                if (pair == null)
                {
                    pair = new OptionPairData { StrikePrice = strike };
                    group.Pairs.Add(pair);
                }

                if (isCall)
                {
                    pair.CallSecurity = security;
                }
                else
                {
                    pair.PutSecurity = security;
                }
            }

            // Temporary mode orders by expiry first; normal mode groups by underlying first. Both
            // place serial groups before non-serial ones on ties.
            List<ExpiryGroup> sorted = _isTemporaryMode
                ? groupMap.Values
                    .OrderBy(g => g.ExpireDate)
                    .ThenBy(g => g.UnderlyingKey, StringComparer.OrdinalIgnoreCase)
                    .ThenByDescending(g => g.IsSerialOption)
                    .ToList()
                : groupMap.Values
                    .OrderBy(g => g.UnderlyingKey, StringComparer.OrdinalIgnoreCase)
                    .ThenByDescending(g => g.IsSerialOption)
                    .ThenBy(g => g.ExpireDate)
                    .ToList();
            foreach (ExpiryGroup group in sorted)
            {
                // Strikes within each group are sorted ascending before the groups are published
                // to _groups.
                group.Pairs.Sort((a, b) => a.StrikePrice.CompareTo(b.StrikePrice));
            }

            _groups.AddRange(sorted);
        }

        /// <summary>
        /// The main month comes from the group whose underlying is link_code, else the main
        /// contract for futures_code, else the first group. It is empty when there are no groups.
        /// </summary>
        private string ComputeMainMonthExpiry()
        {
            string linkCode = _currentKind?.link_code ?? string.Empty;
            string futuresCode = _currentKind?.futures_code ?? string.Empty;

            ExpiryGroup? targetGroup = null;
            if (!string.IsNullOrEmpty(linkCode))
            {
                targetGroup = _groups.FirstOrDefault(g => string.Equals(g.UnderlyingKey, linkCode, StringComparison.OrdinalIgnoreCase));
            }

            if (targetGroup == null && !string.IsNullOrEmpty(futuresCode))
            {
                Security mainSecurity = MainContractClass.Getinstance().GetMainSecurityByKind(futuresCode);
                if (!Security.IsNullOrBad(mainSecurity))
                {
                    string mainCode = mainSecurity.Code.ToString() ?? string.Empty;
                    targetGroup = _groups.FirstOrDefault(g => string.Equals(g.UnderlyingKey, mainCode, StringComparison.OrdinalIgnoreCase));
                }
            }

            targetGroup ??= _groups.FirstOrDefault();
            if (targetGroup == null)
            {
                return string.Empty;
            }

            return GetMonthFilterKey(targetGroup);
        }

        /// <summary>
        /// Returns the first group whose month key equals the main month (case-insensitive),
        /// falling back to the first group, or null when there are none.
        /// </summary>
        private ExpiryGroup? ResolveMainGroupForUnderlying()
        {
            if (!string.IsNullOrEmpty(_mainMonthExpiry))
            {
                ExpiryGroup? mainGroup = _groups.FirstOrDefault(g => string.Equals(GetMonthFilterKey(g), _mainMonthExpiry, StringComparison.OrdinalIgnoreCase));
                if (mainGroup != null)
                {
                    return mainGroup;
                }
            }

            return _groups.FirstOrDefault();
        }
    }
}
