/*
 * Builds the option T-board from per-option chain contexts. In temporary mode, each option is
 * first mapped to a target underlying through a locked cache and a batched catalog lookup, and the
 * result is recorded in _chainContextBySecurity. BuildBoardFromChainsAsync then works from those
 * keys. It fills and enriches _dataCache, groups the contracts by expiry and picks the selected
 * month. Next it requests snapshots, creates month panels and subscribes underlying quotes.
 * _loadVersion acts as the cancellation token for all of this: UnloadSecurities increments it, and
 * every step re-checks it after an await and drops stale results. The remaining members react to
 * market-initial events and to month, call/put and moneyness filters, and keep the open-interest
 * summary bar current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Options;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Util;
using SkiaSharp;
using QuoteFields = GalvaRia.ServiceBase.MarketData.QuoteFields;

namespace GalvaRia.Widgets.OptionT
{
    /// <summary>
    /// 期权盘口控件：数据经由 <see cref="IQuoteDataCore"/> 获取后注入 QuoteGrid。
    /// </summary>
    public sealed partial class OptionTBoard : UserControl
    {
        /// <summary>
        /// Flattens each pair into its call and put security and copies the cached fields of every
        /// good security that has a _dataCache entry. Each copy is a new dictionary, so the grid
        /// gets its own entry set rather than the cache's inner dictionary. A security that appears
        /// twice simply overwrites the same key.
        /// </summary>
        private System.Collections.Generic.Dictionary<GalvaRia.Model.Security, System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, object>> BuildInitialGridData(System.Collections.Generic.IEnumerable<GalvaRia.Widgets.OptionT.OptionPairData> pairs)
        {
            var result = new System.Collections.Generic.Dictionary<GalvaRia.Model.Security, System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, object>>();

            foreach (var sec in pairs.SelectMany(pair => new[] { pair.CallSecurity, pair.PutSecurity }))
            {
                // Bad securities and securities with nothing cached are left out, so the result
                // can be smaller than the pair count times two.
                if (GalvaRia.Model.Security.IsNullOrBad(sec) || !_dataCache.TryGetValue(sec, out var fields))
                {
                    continue;
                }

                result[sec] = new System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, object>(fields);
            }

            return result;
        }

        /// <summary>
        /// Works in two passes. The first keeps the rows whose seed date marks a temporary option.
        /// After the targets are resolved, the second writes a chain context for every candidate
        /// whose target matches one of the supplied option kinds. Options that fail any step get no
        /// context, so they never become keys for BuildBoardFromChainsAsync.
        /// </summary>
        private async System.Threading.Tasks.Task BuildTemporaryOptionChainsAsync(System.Collections.Generic.IReadOnlyDictionary<GalvaRia.Model.Security, System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, object>> rows, System.Collections.Generic.IReadOnlyList<GalvaRia.ServiceBase.SecurityData.OptionKind> optionKinds, int loadVersion)
        {
            var candidates = new System.Collections.Generic.List<TemporarySourceCandidate>();
            foreach (var row in rows)
            {
                GalvaRia.Model.Security optionSecurity = row.Key;
                System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, object> fields = row.Value;
                // A superseded load returns before any candidate is collected, which leaves
                // _chainContextBySecurity untouched.
                if (loadVersion != _loadVersion)
                {
                    return;
                }
                // Rows with no usable seed date, or whose expiry is not a temporary option, are
                // skipped rather than failing the whole build.
                if (!TryGetTemporarySeedDate(optionSecurity, fields, out var expiry) || !IsTemporaryOption(expiry))
                {
                    continue;
                }

                candidates.Add(new TemporarySourceCandidate
                {
                    OptionSecurity = optionSecurity,
                    Fields = fields,
                    Expiry = expiry,
                });
            }

            var resolved = await ResolveTemporaryTargetsAsync(candidates, loadVersion);
            // This re-check after the await keeps a superseded load from writing contexts into the
            // dictionary that the newer load is filling.
            if (loadVersion != _loadVersion)
            {
                return;
            }

            foreach (TemporaryResolvedCandidate item in resolved)
            {
                GalvaRia.Model.Security optionSecurity = item.Source.OptionSecurity;
                GalvaRia.Model.Security targetSecurity = item.TargetSecurity;
                // A null kind means the target has no matching entry in optionKinds, so no context
                // is created for that option.
                var optionKind = FindTemporaryOptionKind(targetSecurity, optionKinds);
                if (optionKind == null)
                {
                    continue;
                }

                var isSerial = IsWpfSerialOption(optionSecurity);
                var monthKey = BuildTemporaryMonthKey(targetSecurity, optionSecurity, item.Source.Expiry, optionKind);
                var displayName = OptionChainNameHelper.BuildTargetDisplayName(
                    targetSecurity,
                    monthKey,
                    isSerial,
                    optionKind.display_name,
                    optionKind.futures_code);
                // Assignment by key, so a repeated build replaces any earlier context for the same
                // option instead of throwing.
                _chainContextBySecurity[optionSecurity] = new GalvaRia.Business.Options.OptionChainContext
                {
                    TargetSecurity = targetSecurity,
                    MonthKey = monthKey,
                    DisplayName = displayName,
                    IsSerialOption = isSerial,
                };
            }
        }

        /// <summary>
        /// Looks in the cache first, under _temporaryCacheLock, and sends a single batched catalog
        /// request for the misses only. Every miss is cached afterwards, including failures stored
        /// as BadSecurity. The returned list keeps the candidates' order and holds only those with
        /// a good target.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.List<TemporaryResolvedCandidate>> ResolveTemporaryTargetsAsync(System.Collections.Generic.List<TemporarySourceCandidate> candidates, int loadVersion)
        {
            var targetByOption = new System.Collections.Generic.Dictionary<GalvaRia.Model.Security, GalvaRia.Model.Security>();
            var missing = new System.Collections.Generic.List<GalvaRia.Model.Security>();

            // The lock is taken twice around the await rather than once, because C# does not allow
            // an await inside a lock statement.
            lock (_temporaryCacheLock)
            {
                foreach (TemporarySourceCandidate item in candidates)
                {
                    if (_temporaryTargetCache.TryGetValue(item.OptionSecurity, out GalvaRia.Model.Security cached))
                    {
                        targetByOption[item.OptionSecurity] = cached;
                    }
                    else
                    {
                        missing.Add(item.OptionSecurity);
                    }
                }
            }

            if (missing.Count > 0)
            {
                var resolvedMap = await GalvaRia.Business.Options.OptionSecurityCatalog.GetTargetSecurityMapAsync(missing);
                // A stale result returns an empty list before the cache is touched, so none of the
                // resolved targets are stored.
                if (loadVersion != _loadVersion)
                {
                    return new System.Collections.Generic.List<TemporaryResolvedCandidate>();
                }

                lock (_temporaryCacheLock)
                {
                    foreach (GalvaRia.Model.Security optionSecurity in missing)
                    {
                        // Example: if the catalog omits option X or returns a bad security for it,
                        // X is cached as BadSecurity. A later call then finds X in the cache and
                        // drops it at the IsGood check, without requesting it again.
                        GalvaRia.Model.Security targetSecurity = resolvedMap.TryGetValue(optionSecurity, out GalvaRia.Model.Security resolved) && GalvaRia.Model.Security.IsGood(resolved)
                            ? resolved
                            : GalvaRia.Model.Security.BadSecurity;
                        _temporaryTargetCache[optionSecurity] = targetSecurity;
                        targetByOption[optionSecurity] = targetSecurity;
                    }
                }
            }

            // candidates.Count is an upper bound on the size, since candidates without a good
            // target are dropped.
            var resolvedCandidates = new System.Collections.Generic.List<TemporaryResolvedCandidate>(candidates.Count);
            foreach (TemporarySourceCandidate candidate in candidates)
            {
                if (targetByOption.TryGetValue(candidate.OptionSecurity, out GalvaRia.Model.Security targetSecurity) && GalvaRia.Model.Security.IsGood(targetSecurity))
                {
                    resolvedCandidates.Add(new TemporaryResolvedCandidate
                    {
                        Source = candidate,
                        TargetSecurity = targetSecurity,
                    });
                }
            }

            return resolvedCandidates;
        }

        private async System.Threading.Tasks.Task BuildBoardFromChainsAsync(int loadVersion)
        {
            var quoteCore = ServiceLocator.GetService<IQuoteDataCore>();

            // 1. 收集期权合约
            var securities = _chainContextBySecurity.Keys.ToList();
            // The static cache is set up for every chain security, even those whose light data is
            // already present.
            InitializeStaticDataCache(securities);

            // Only good, supported securities that still lack initial light data are requested.
            // Distinct keeps a duplicate key from being sent twice.
            var initialRequests = securities
                .Where(sec => !GalvaRia.Model.Security.IsNullOrBad(sec)
                          && !sec.isUnsurpport
                          && IsInitialLightDataMissing(sec))
                .Distinct()
                .ToList();
            // When nothing is missing, no network call is made and an empty result is merged
            // instead.
            var gridData = initialRequests.Count == 0
                ? new Dictionary<Security, Dictionary<QuoteField, object>>()
                : (await quoteCore.RequestRealtimeV2(initialRequests, StaticGroupingFields)).data;
            if (loadVersion != _loadVersion) return;

            // The reply is merged and the code-db static and expiry fields are injected into
            // _dataCache before grouping. If grouping yields no groups, the empty message is shown
            // and no snapshot requests follow.
            MergeIntoDataCache(gridData);
            InjectCodeDbOptionStaticFields(_dataCache);
            InjectCodeDbExpiryFields(_dataCache);

            BuildGroups();

            if (_groups.Count == 0)
            {
                ShowEmpty("暂无可显示的合约");
                return;
            }

            // Month selection order: an external focus month is used when it is in the list.
            // Otherwise the current selection is kept if it is in the list; if not, it is cleared
            // and falls back to the main month when that is listed. Example: selection "202406" is
            // not listed and main month "202409" is, so the selection becomes "202409". If neither
            // applies, it stays empty.
            _mainMonthExpiry = ComputeMainMonthExpiry();
            var optionMonths = BuildMonthFilterList();
            // The list always starts with AllMonthsLabel, followed by the option months.
            _cachedMonthList = new List<string> { AllMonthsLabel };
            _cachedMonthList.AddRange(optionMonths);
            if (TryResolveExternalFocusMonthKey(out var externalFocusMonth) &&
                _cachedMonthList.Contains(externalFocusMonth))
            {
                _selectedExpiry = externalFocusMonth;
            }

            if (!string.IsNullOrEmpty(_selectedExpiry) && !_cachedMonthList.Contains(_selectedExpiry))
                _selectedExpiry = string.Empty;
            if (string.IsNullOrEmpty(_selectedExpiry) && !string.IsNullOrEmpty(_mainMonthExpiry) &&
                _cachedMonthList.Contains(_mainMonthExpiry))
                _selectedExpiry = _mainMonthExpiry;

            MonthListChanged?.Invoke(_cachedMonthList, _selectedExpiry, _mainMonthExpiry);
            if (_isTemporaryMode)
            {
                // In temporary mode GroupsChanged fires here, before the panels exist, and fires
                // again after they are built.
                GroupsChanged?.Invoke(_groups);
            }
            // Underlying quotes are primed before the option snapshot is requested, and the
            // version is checked again afterwards.
            await PrimeUnderlyingQuotesForInitialSnapshotAsync(quoteCore, loadVersion);
            if (loadVersion != _loadVersion) return;

            var requestFields = BuildInitialRequestFields();
            var optionArgFields = GetInitialOptionArgFields(requestFields);
            var snapshotRequestSecurities = BuildInitialSnapshotSecurities()
                .Where(sec => !GalvaRia.Model.Security.IsNullOrBad(sec) && !sec.isUnsurpport)
                .Distinct()
                .ToList();
            Dictionary<Security, Dictionary<QuoteField, object>>? optionArgData = null;
            Dictionary<Security, Dictionary<QuoteField, object>> replyData;
            if (snapshotRequestSecurities.Count == 0)
            {
                replyData = new Dictionary<Security, Dictionary<QuoteField, object>>();
            }
            else
            {
                // Both requests are started before either is awaited, so they run concurrently.
                // The option-argument request is made only when there are option-argument fields.
                var replyTask = quoteCore.RequestRealtimeV2(snapshotRequestSecurities, requestFields);
                var optionArgTask = optionArgFields.Count > 0
                    ? quoteCore.RequestOptionArg(snapshotRequestSecurities, optionArgFields)
                    : null;
                replyData = (await replyTask).data;
                optionArgData = optionArgTask == null
                    ? null
                    : (await optionArgTask).data;
            }
            if (loadVersion != _loadVersion) return;
            LogInitialOptionArgCoverage(snapshotRequestSecurities, optionArgFields, optionArgData, "initial-window");
            // The volatility supplement is started here but not awaited.
            // ApplyInitialVolatilitySupplementAsync picks up its result at the end of the build,
            // once the panels exist.
            var supplementalVolatilityTask = RequestInitialVolatilityOptionArgDataAsync(
                quoteCore,
                snapshotRequestSecurities,
                optionArgFields);

            MergeIntoDataCache(replyData);
            MergeIntoDataCache(optionArgData);
            // Yields once, so the rest of the method runs as a rescheduled continuation. The
            // version is then checked again, because a newer load may have started during the
            // yield.
            await Task.Yield();
            if (loadVersion != _loadVersion) return;

            // All panel state from the previous build is discarded before it is rebuilt from
            // _groups.
            _monthsHost.Children.Clear();
            _monthPanels.Clear();
            _monthPanelByGroup.Clear();
            _temporaryPlaceholderGroups.Clear();
            // In temporary mode, only the groups in the initial snapshot set get real panels. The
            // others get placeholders and are not added to _monthPanels or _monthPanelByGroup.
            var initialSnapshotGroups = _isTemporaryMode
                ? new HashSet<ExpiryGroup>(BuildInitialSnapshotGroups())
                : null;

            foreach (var group in _groups)
            {
                if (_isTemporaryMode && initialSnapshotGroups != null && !initialSnapshotGroups.Contains(group))
                {
                    _monthsHost.Children.Add(CreateTemporaryGroupPlaceholder(group));
                    continue;
                }

                var panel = CreateMonthGroupPanel(group);
                _monthPanelByGroup[group] = panel;
                _monthPanels.Add(panel);
                _monthsHost.Children.Add(panel);

                // The pairs are captured per iteration for the posted callback. Outside temporary
                // mode, loadWhenVisible is true.
                var pairsCapture = group.Pairs;
                var loadWhenVisible = !_isTemporaryMode;
                Dispatcher.UIThread.Post(() =>
                {
                    if (loadVersion != _loadVersion) return;
                    // BuildInitialGridData runs inside the callback at Loaded priority, so it
                    // copies the cache as it stands then, after any merges that happened since the
                    // post. The callback also does nothing if the load has become stale.
                    panel.QueueLoadPairs(pairsCapture, BuildInitialGridData(pairsCapture), loadWhenVisible);
                    ReplayUnderlyingQuoteForPanel(panel);
                    if (panel.IsVisible) ReconcileSelectionAfterVisibleRowsChanged();
                }, DispatcherPriority.Loaded);
            }
            // The shared middle header takes its height from the first panel's call grid, and only
            // when at least one real panel exists.
            if (_monthPanels.Count > 0)
                _sharedMiddleHeader.SetGridHeaderHeight(_monthPanels[0].CallGrid.GridHeaderHeight);
            ApplyMonthFilter();
            // Temporary mode flushes the deferred panels that are in the viewport after layout,
            // and queues underlying subscriptions only for groups that have real panels.
            if (_isTemporaryMode)
            {
                Dispatcher.UIThread.Post(() => FlushTemporaryDeferredPanelsInViewport("initial"), DispatcherPriority.Loaded);
            }
            if (_isTemporaryMode)
            {
                QueueSubscribeUnderlyingForGroups(_monthPanels.Select(panel => panel.Group), "initial");
            }
            else
            {
                // Outside temporary mode, the initial snapshot groups are subscribed and awaited.
                // The remaining groups are subscribed in the background without being awaited.
                var initialUnderlyingGroups = BuildInitialSnapshotGroups();
                await SubscribeUnderlyingAsync(quoteCore, loadVersion, groups: initialUnderlyingGroups);
                var deferredUnderlyingGroups = _groups
                    .Where(group => !initialUnderlyingGroups.Contains(group))
                    .ToList();
                if (deferredUnderlyingGroups.Count > 0)
                {
                    _ = SubscribeUnderlyingForGroupsAsync(deferredUnderlyingGroups, loadVersion, "deferred-underlying");
                }
            }

            // The summary bar is first drawn from the cached data, and
            // RefreshSummaryOpenInterestAsync updates it again once position data arrives.
            RefreshSummaryBar();
            _ = RefreshSummaryOpenInterestAsync(quoteCore, loadVersion);

            if (_groups.Count == 0)
            {
                ShowEmpty("暂无可显示的合约");
            }
            else
            {
                HideEmpty();
            }

            GroupsChanged?.Invoke(_groups);
            if (_topFilter != OptionTopFilter.None) ScheduleTopFilterRefresh();
            // The supplement task is applied without being awaited. Any exception it raises is
            // logged inside ApplyInitialVolatilitySupplementAsync.
            _ = ApplyInitialVolatilitySupplementAsync(supplementalVolatilityTask, loadVersion);
        }

        /// <summary>
        /// Requests only the position field for every good, supported security in all groups. If
        /// the load is still current, the data is merged and the summary bar redrawn on the UI
        /// thread. The callers discard this task, so exceptions are logged here rather than
        /// propagated.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshSummaryOpenInterestAsync(IQuoteDataCore quoteCore, int loadVersion)
        {
            try
            {
                var securities = EnumerateGroupSecurities(_groups)
                    .Where(security => !GalvaRia.Model.Security.IsNullOrBad(security) && !security.isUnsurpport)
                    .Distinct()
                    .ToList();
                if (securities.Count == 0)
                {
                    return;
                }

                var response = await quoteCore.RequestRealtimeV2(
                    securities,
                    new[] { QuoteFields.position });
                var positionData = response.data;
                // The version is read with Volatile.Read here, and checked again inside the UI
                // callback, because a new load can start between the two points. An empty reply
                // skips the UI work entirely.
                if (loadVersion != Volatile.Read(ref _loadVersion) || positionData.Count == 0)
                {
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (loadVersion != _loadVersion)
                    {
                        return;
                    }

                    MergeIntoDataCache(positionData);
                    RefreshSummaryBar();
                });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionTBoard] 期权持仓统计全链快照失败：{ex}");
            }
        }

        /// <summary>
        /// ConfigureAwait(false) lets the continuation run off the UI thread. That is why the merge
        /// and the refreshes are marshalled back through Dispatcher.UIThread.InvokeAsync. A null or
        /// empty supplement is ignored.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyInitialVolatilitySupplementAsync(
            System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<GalvaRia.Model.Security, System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, object>>> supplementTask,
            int loadVersion)
        {
            try
            {
                var supplementData = await supplementTask.ConfigureAwait(false);
                if (supplementData == null || supplementData.Count == 0)
                {
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (loadVersion != _loadVersion)
                    {
                        return;
                    }

                    MergeIntoDataCache(supplementData);
                    RefreshSummaryBar();
                    ScheduleVisibleDataRefresh("initial-volatility");
                });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionTBoard] apply initial volatility supplement failed: {ex}");
            }
        }

        /// <summary>
        /// 把当前点穿联动偏好下发到所有月份面板的双边网格。
        /// </summary>
        private void ApplyRowDoubleClickBehaviorToPanels()
        {
            foreach (var p in _monthPanels)
            {
                ApplyRowDoubleClickBehavior(p);
            }
        }

        /// <summary>
        /// 单个月份面板的点穿联动偏好下发。
        /// CallGrid / PutGrid 都需要被显式赋值，因为属性从 OptionTBoard 单向推到 QuoteGrid。
        /// </summary>
        private void ApplyRowDoubleClickBehavior(MonthGroupPanel panel)
        {
            panel.CallGrid.RowDoubleClickBehavior = _rowDoubleClickBehavior;
            panel.PutGrid.RowDoubleClickBehavior = _rowDoubleClickBehavior;
        }

        /// <summary>
        /// Increments _loadVersion first, so every in-flight async step sees a mismatch and drops
        /// its result. It then stops the underlying push subscriptions and clears the board state.
        /// _temporaryTargetCache is not cleared, so resolved temporary targets persist across
        /// unloads. The selection resets to MainMonthLabel, and listeners receive the now-empty
        /// group list.
        /// </summary>
        public void UnloadSecurities()
        {
            _loadVersion++;
            _publishInitialSelectionAfterNavigation = false;
            _initialAutoSelectionPending = false;

            StopUnderlyingPushSubscriptions();
            _underlyingPrice = 0;
            _mainMonthExpiry = string.Empty;
            _underlyingCode = string.Empty;
            _underlyingName = string.Empty;
            _dataCache.Clear();
            _chainContextBySecurity.Clear();
            _temporaryInitialRows = null;
            _lastUnderlyingPriceByGroup.Clear();
            _monthPanelByGroup.Clear();
            _temporaryPlaceholderGroups.Clear();
            // _lastUnderlyingQuoteByGroup is guarded by _underlyingQuoteCacheLock, so it is
            // cleared under that lock.
            lock (_underlyingQuoteCacheLock)
            {
                _lastUnderlyingQuoteByGroup.Clear();
            }
            _codeDbExpiryMap.Clear();
            _groups.Clear();
            _selectedPanel = null;
            _selectedSecurity = GalvaRia.Model.Security.BadSecurity;
            _monthPanels.Clear();
            _monthsHost.Children.Clear();
            _stickySectionHeader.IsVisible = false;
            ResetHorizontalScrollState();
            _pendingInitialReferenceCenter = true;
            _suppressTemporaryBuildVisual = false;
            _suppressTemporarySelectionPublish = false;
            _isTemporaryMode = false;
            _selectedExpiry = MainMonthLabel;
            GroupsChanged?.Invoke(_groups);
        }

        /// <summary>
        /// Accepts only two-character market codes. Returns true when the resolved underlying of at
        /// least one current group matches the market.
        /// </summary>
        public bool ShouldHandleMarketInitial(string market)
        {
            if (string.IsNullOrWhiteSpace(market) || market.Length != 2) return false;

            foreach (var group in _groups)
            {
                if (TryResolveUnderlyingSecurity(group, out var security) &&
                    IsMarketMatchedMarketInitial(security.Market, market))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A security's market matches in three cases: its main market name matches the code; the
        /// commodity initial is given and the market is one of the four commodity futures exchanges
        /// or their six option markets; or the financial initial is given and the market is index
        /// futures or index options. Example: the commodity initial with DLOption gives true.
        /// </summary>
        internal static bool IsMarketMatchedMarketInitial(GalvaRia.Model.Market securityMarket, string market)
        {
            if (GalvaRia.Model.Market.IsNullOrBad(securityMarket) ||
                string.IsNullOrWhiteSpace(market) ||
                market.Length != 2)
            {
                return false;
            }

            if (securityMarket.IsMatchMainMarketName(market))
            {
                return true;
            }

            if (string.Equals(market, CommodityFuturesMarketInitial, StringComparison.Ordinal))
            {
                if (securityMarket == Markets.ShangHaiFutures ||
                    securityMarket == Markets.DaLianFutures ||
                    securityMarket == Markets.ZhengZhouFutures ||
                    securityMarket == Markets.GuangZhouFutures ||
                    securityMarket == Markets.SHOption ||
                    securityMarket == Markets.ZZOption ||
                    securityMarket == Markets.ZZSOption ||
                    securityMarket == Markets.DLOption ||
                    securityMarket == Markets.DLSOption ||
                    securityMarket == Markets.GZOption)
                {
                    return true;
                }
            }

            return string.Equals(market, FinancialFuturesMarketInitial, StringComparison.Ordinal) &&
                   (securityMarket == Markets.IndexFuture || securityMarket == Markets.IndexOption);
        }

        /// <summary>
        /// Checks against the fixed set of temporary option markets rather than the current groups.
        /// </summary>
        internal static bool IsTemporaryMarketInitial(string market)
        {
            if (string.IsNullOrWhiteSpace(market) || market.Length != 2)
            {
                return false;
            }

            return GetTemporaryOptionMarkets().Any(optionMarket => IsMarketMatchedMarketInitial(optionMarket, market));
        }

        /// <summary>
        /// In temporary mode a matching market forces a full reload of the temporary options.
        /// Otherwise only the underlying quote subscriptions are restarted, and the option data is
        /// left as it is.
        /// </summary>
        public void MarketInitial(string market)
        {
            bool shouldHandle = _isTemporaryMode
                ? IsTemporaryMarketInitial(market)
                : ShouldHandleMarketInitial(market);
            if (!shouldHandle)
            {
                return;
            }

            if (_isTemporaryMode)
            {
                LoadTemporaryOptionsAsync(forceRefresh: true);
                return;
            }

            int loadVersion = _loadVersion;
            // Each restart gets a unique version from Interlocked.Increment. Example: two events
            // in quick succession give versions 5 and 6; the restart holding 5 fails its version
            // check and returns, so only the newest restart resubscribes.
            int restartVersion = Interlocked.Increment(ref _underlyingQuoteRestartVersion);
            _ = RestartUnderlyingQuoteAsync(loadVersion, restartVersion);
        }

        private async System.Threading.Tasks.Task RestartUnderlyingQuoteAsync(int loadVersion, int restartVersion)
        {
            try
            {
                if (loadVersion != _loadVersion ||
                    restartVersion != Volatile.Read(ref _underlyingQuoteRestartVersion) ||
                    _groups.Count == 0)
                {
                    return;
                }

                var quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
                // The subscribed groups are copied before StopUnderlyingPushSubscriptions clears
                // the set, so that resubscription covers the same groups. Outside temporary mode,
                // null is passed.
                var subscribedGroups = _isTemporaryMode ? _underlyingSubscribedGroups.ToList() : null;
                StopUnderlyingPushSubscriptions();
                if (loadVersion != _loadVersion ||
                    restartVersion != Volatile.Read(ref _underlyingQuoteRestartVersion))
                {
                    return;
                }

                await SubscribeUnderlyingAsync(
                    quoteCore,
                    loadVersion,
                    restartVersion,
                    subscribedGroups);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionTBoard] Restart underlying quote failed: {ex}");
            }
        }

        private void StopUnderlyingPushSubscriptions()
        {
            _underlyingFeedScope.StopAll();
            _underlyingSubscribedGroups.Clear();
        }

        /// <summary>
        /// Returns early when the month is unchanged. Otherwise it re-applies the filter, flushes
        /// the temporary viewport and refreshes the data.
        /// </summary>
        public void SetMonthFilter(string month)
        {
            if (!TryUpdateMonthFilterState(month))
            {
                return;
            }

            ApplyMonthFilter();
            QueueTemporaryViewportFlush("month");
            RefreshAfterFilterContextChanged("month");
        }

        internal bool TryUpdateMonthFilterState(string month)
        {
            // A null month is treated as empty, and the comparison ignores case, so "ALL" and
            // "all" count as the same filter.
            string nextMonth = month ?? string.Empty;
            if (string.Equals(_selectedExpiry, nextMonth, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            _selectedExpiry = nextMonth;
            _externalFocusSecurity = Security.BadSecurity;
            // Example: the selected security is good, but its panel's group is hidden by the new
            // month. selectionVisible is then false, so a selection is published after navigation.
            bool selectionVisible = Security.IsGood(_selectedSecurity) &&
                _selectedPanel != null &&
                IsGroupVisibleByFilter(_selectedPanel.Group, _mainMonthExpiry);
            _publishInitialSelectionAfterNavigation =
                !selectionVisible && (_autoSelectOnLoad || Security.IsGood(_selectedSecurity));
            return true;
        }

        /// <summary>
        /// visibilityChanged is computed before the side flags are overwritten, and selection is
        /// reconciled only when a side actually flipped. The panels themselves are updated on every
        /// call.
        /// </summary>
        public void SetCpFilter(bool showCall, bool showPut)
        {
            bool nextHideCallSide = !showCall;
            bool nextHidePutSide = !showPut;
            bool visibilityChanged =
                _hideCallSide != nextHideCallSide ||
                _hidePutSide != nextHidePutSide;

            foreach (var p in _monthPanels)
                p.SetSidesVisibility(showCall, showPut);

            _hideCallSide = nextHideCallSide;
            _hidePutSide = nextHidePutSide;
            ApplySymmetricHorizontalColumns(_sharedColumnHeaderHost);
            ApplySymmetricHorizontalColumns(_horizontalScrollHost);
            RefreshSummaryBar();
            // When both sides are shown, the cached horizontal metrics are reset to -1 so they are
            // recomputed. After layout, offsets are applied only if the call scrollbar's maximum
            // is positive; otherwise the sync stays pending.
            if (showCall && showPut)
            {
                _pendingInitialHorizontalSync = true;
                _lastHorizontalTotalWidth = -1;
                _lastHorizontalViewportWidth = -1;
                _lastHorizontalMax = -1;
                Dispatcher.UIThread.Post(() =>
                {
                    var max = (int)Math.Max(0, _callHScrollBar.Maximum);
                    if (max > 0)
                    {
                        _pendingInitialHorizontalSync = false;
                        ApplyHorizontalOffsets(max, 0);
                    }
                }, DispatcherPriority.Loaded);
            }
            if (visibilityChanged)
            {
                ReconcileSelectionAfterVisibleRowsChanged();
            }
            QueueTemporaryViewportFlush("cp");
            RefreshAfterFilterContextChanged("cp");
        }

        private void RefreshSummaryBar()
        {
            double callOi = 0, putOi = 0;

            string mainMonth;
            // When no main month is known, the first group's expiry is used as yyyyMM, or empty
            // when there are no groups.
            mainMonth = !string.IsNullOrEmpty(_mainMonthExpiry)
                ? _mainMonthExpiry
                : _groups.FirstOrDefault()?.ExpireDate.ToString("yyyyMM") ?? string.Empty;

            // Sums call and put open interest over the visible groups only. Example: two visible
            // groups with call OI of 100 and 50 give callOi = 150.
            foreach (var g in _groups.Where(g => IsGroupVisibleByFilter(g, mainMonth)))
            {
                foreach (var pair in g.Pairs)
                {
                    callOi += GetSecurityOpenInterest(pair.CallSecurity);
                    putOi  += GetSecurityOpenInterest(pair.PutSecurity);
                }
            }

            _summaryBar.Update(callOi, putOi, _hideCallSide, _hidePutSide);
        }

        /// <summary>
        /// 虚实度筛选变化：下发到各月份面板并刷新可见数据。
        /// </summary>
        public void SetMoneynessFilter(OptionMoneynessFilter filter)
        {
            // Setting the same filter again is a no-op. Otherwise the panels are updated before
            // selection is reconciled, so the reconcile sees the new visible rows.
            if (_moneynessFilter == filter) return;
            _moneynessFilter = filter;
            foreach (var p in _monthPanels)
                p.SetMoneynessFilter(filter);
            QueueTemporaryViewportFlush("moneyness");
            ReconcileSelectionAfterVisibleRowsChanged();
            RefreshAfterFilterContextChanged("moneyness");
        }

        private void RefreshAfterFilterContextChanged(string reason)
        {
            // An active top filter takes precedence: its refresh replaces the plain visible-data
            // refresh for this reason.
            if (_topFilter != OptionTopFilter.None)
            {
                ScheduleTopFilterRefresh();
                return;
            }

            ScheduleVisibleDataRefresh(reason);
        }

        public OptionTopFilter CurrentTopFilter => _topFilter;

        /// <summary>当前 ATM 档数。</summary>
        public int CurrentAtmWindow => _atmWindow;

        /// <summary>
        /// 顶部过滤切换时触发。
        /// </summary>
        public event Action<OptionTopFilter> TopFilterChanged;

        /// <summary>
        /// ATM 档数变化时触发。
        /// </summary>
        public event Action<int> AtmWindowChanged;
    }
}
