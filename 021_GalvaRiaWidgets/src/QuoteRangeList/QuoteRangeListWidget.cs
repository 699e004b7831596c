/*
 * Shows a row of configurable quote-range tabs above a security grid and loads the securities of
 * the selected range into that grid. Ranges come from persisted JSON, the settings dialog or a
 * catalog refresh, and all of them go through NormalizeRanges and ApplyConfiguredRanges, which
 * keep the current selection when an equal range still exists. Every load captures a version
 * counter and drops its result if a newer load, StopDataFeed or Dispose has bumped the counter
 * since. Industry and variety loads go through a request-recovery helper whose callback can run
 * the load once more. The constructor starts an async catalog build, and once it finishes the
 * current ranges are resolved again by Id on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.MarketData;
using GalvaRia.Widgets.SecurityPaintGrid;
using InterfaceSortedCollectionData = GalvaRia.Interface.QuoteResponse.ISortedCollectionData;

namespace GalvaRia.Widgets.QuoteRangeList
{
    /// <summary>
    /// 统一列表组件。
    /// 承载范围：沪深、港美股、期货、主力合约、行业/品种等。
    /// </summary>
    public sealed class QuoteRangeListWidget : Widget, IWidgetPersistentConfigurable
    {
        /// <summary>
        /// Fallback button size, used when the theme height metric is not positive and when the
        /// button has not been measured yet.
        /// </summary>
        private const double SettingsButtonSize = 22;
        private const double ModuleSecondaryLeftInset = 13;
        private const double ModuleSecondaryBottomInset = 8;
        /// <summary>
        /// The three metric keys below are read in ApplySettingsButtonAlignmentMetrics and are
        /// passed to BindThemeTokens along with that method.
        /// </summary>
        private static readonly string ModuleSecondaryHeightMetricKey =
            FxComponentThemeTokens.MetricKey(
                "avalonia.navigation.moduleSecondaryTabBar",
                "Height");
        private static readonly string ModuleSecondaryContentMarginTopMetricKey =
            FxComponentThemeTokens.MetricKey(
                "avalonia.navigation.moduleSecondaryTabBar",
                "ContentMargin.Top");
        private static readonly string ModuleSecondaryContentMarginBottomMetricKey =
            FxComponentThemeTokens.MetricKey(
                "avalonia.navigation.moduleSecondaryTabBar",
                "ContentMargin.Bottom");
        /// <summary>
        /// Load token: each LoadRangeAsync call and each StopDataFeed increments it, and a load
        /// whose captured value no longer matches discards its result and skips its failure
        /// handling.
        /// </summary>
        private int _loadVersion;
        private readonly QuoteListRequestRecovery _requestRecovery;
        /// <summary>
        /// Range whose securities were last pushed into the grid successfully; the failure path
        /// uses it to decide whether stale rows must be cleared.
        /// </summary>
        private QuoteRange _loadedRange;
        private bool _disposed;

        // ---- 布局 ----
        private readonly Grid _rootGrid;
        private readonly Border _tabBarHost;
        private readonly Grid _tabRow;
        private readonly FxOverflowTabBar _rangeTabBar;
        private readonly FxButton _settingsButton;
        private readonly ContentControl _gridHost;

        // ---- 数据 ----
        private IReadOnlyList<QuoteRange> _ranges;
        private QuoteRange _currentRange;
        private readonly IQuoteDataCore _quoteDataCore;
        private ISecurityGrid _grid;
        /// <summary>
        /// Keeps a second RefreshCatalogAndReloadAsync from overlapping one that is still running.
        /// </summary>
        private bool _isRefreshingCatalog;
        /// <summary>
        /// Raised while code itself writes ItemsSource or SelectedItem, so
        /// OnRangeTabSelectionChanged ignores those programmatic changes.
        /// </summary>
        private bool _isSyncingTabSelection;

        public event EventHandler WidgetConfigChanged;

        public QuoteRangeListWidget()
        {
            _requestRecovery = new QuoteListRequestRecovery(
                ServiceLocator.TryGetService<IQuoteReconnectNotificationService>());
            _rootGrid = new Grid();
            _tabBarHost = new Border();
            // Tab bar goes in column 0 and the settings button in column 1, both Auto, so the
            // button sits right after the tabs while the star column takes the remaining width.
            _tabRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
            };
            _rangeTabBar = new FxOverflowTabBar
            {
                Variant = FxOverflowTabBarVariant.ModuleSecondaryNavigation,
                OverflowText = "更多",
                UseSelectedOverflowText = true,
                DisplayMemberPath = "Name",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            _settingsButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Ghost,
                Size = GalvaRiaControlSize.Medium,
                Width = SettingsButtonSize,
                MinWidth = SettingsButtonSize,
                Height = SettingsButtonSize,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                LeadingIconKey = IconKeys.CommonAdd,
                IconFillColorKey = "Brush.IconSecondary"
            };
            _gridHost = new ContentControl();
            _ranges = Array.Empty<QuoteRange>();
            _quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();

            // Order matters: the layout must exist before EnsureGrid fills _gridHost. Applying an
            // empty list normalizes to AllMainContract and starts the first load before the
            // catalog is ready.
            InitLayout();
            EnsureGrid();
            ApplyConfiguredRanges(Array.Empty<QuoteRange>(), notifyConfigChanged: false);
            // Fire-and-forget; RefreshCatalogAndReloadAsync catches and logs its own exceptions.
            _ = RefreshCatalogAndReloadAsync();
        }

        private void InitLayout()
        {
            _rootGrid.SetBackgroundKey("Brush.SurfaceSecondary");
            // Row 0 sizes to the tab bar, and row 1 gives all remaining height to the grid.
            _rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 范围 Tab 区域：采用模块二级页签同款 Surface，高度交给 FxTabBar / Tab item 自决。
            _tabBarHost.SetBackgroundKey("Brush.SurfaceSecondary");
            _tabBarHost.Padding = new Thickness(
                ModuleSecondaryLeftInset,
                0,
                0,
                ModuleSecondaryBottomInset);

            _rangeTabBar.SelectionChanged += OnRangeTabSelectionChanged;
            Grid.SetColumn(_rangeTabBar, 0);
            _tabRow.Children.Add(_rangeTabBar);

            // The tab bar's width cap depends on both the row width and the button width, so a
            // size change in either recomputes it.
            _tabRow.SizeChanged += (_, _) => UpdateRangeTabBarWidthBudget();
            _settingsButton.SizeChanged += (_, _) => UpdateRangeTabBarWidthBudget();

            _settingsButton.BindThemeTokens(ApplySettingsButtonAlignmentMetrics,
                ModuleSecondaryHeightMetricKey,
                ModuleSecondaryContentMarginTopMetricKey,
                ModuleSecondaryContentMarginBottomMetricKey);
            // Applied once right away, so the button has its metrics before any token change.
            ApplySettingsButtonAlignmentMetrics();

            ToolTip.SetTip(_settingsButton, "行情列表设置");
            _settingsButton.Click += (_, _) => OpenSettings();
            Grid.SetColumn(_settingsButton, 1);
            _tabRow.Children.Add(_settingsButton);

            _tabBarHost.Child = _tabRow;
            Grid.SetRow(_tabBarHost, 0);
            _rootGrid.Children.Add(_tabBarHost);

            // 行情列表区域
            Grid.SetRow(_gridHost, 1);
            _rootGrid.Children.Add(_gridHost);

            Content = _rootGrid;
            MinHeight = 60;
            MinWidth = 160;
        }

        /// <summary>
        /// Resyncs the tab bar after _ranges or _currentRange changes. FindMatchingRange hands back
        /// the instance held in _ranges, or null when the current range is not listed.
        /// </summary>
        private void RebuildTabRow()
        {
            _isSyncingTabSelection = true;
            _rangeTabBar.ItemsSource = _ranges;
            _rangeTabBar.SelectedItem = FindMatchingRange(_ranges, _currentRange);
            _isSyncingTabSelection = false;
            UpdateRangeTabBarWidthBudget();
        }

        private void ApplySettingsButtonAlignmentMetrics()
        {
            // A non-positive height falls back to SettingsButtonSize, and negative margins are
            // clamped to 0.
            var buttonSize = ThemeMetricExtension.EvaluateMetricExpression(
                ModuleSecondaryHeightMetricKey);
            var topMargin = ThemeMetricExtension.EvaluateMetricExpression(
                ModuleSecondaryContentMarginTopMetricKey);
            var bottomMargin = ThemeMetricExtension.EvaluateMetricExpression(
                ModuleSecondaryContentMarginBottomMetricKey);

            if (buttonSize <= 0)
            {
                buttonSize = SettingsButtonSize;
            }

            _settingsButton.Width = buttonSize;
            _settingsButton.MinWidth = buttonSize;
            _settingsButton.Height = buttonSize;
            _settingsButton.Margin = new Thickness(
                0,
                Math.Max(0, topMargin),
                0,
                Math.Max(0, bottomMargin));
            UpdateRangeTabBarWidthBudget();
        }

        /// <summary>
        /// Caps the tab bar at the row width minus the button width so the button stays visible.
        /// For example, a 300-wide row with an unmeasured button gives 300 − 22 = 278. Before the
        /// first layout the row width is 0 and nothing changes.
        /// </summary>
        private void UpdateRangeTabBarWidthBudget()
        {
            var availableWidth = _tabRow.Bounds.Width;
            if (availableWidth <= 0)
            {
                return;
            }

            var settingsButtonWidth = _settingsButton.Bounds.Width > 0
                ? _settingsButton.Bounds.Width
                : SettingsButtonSize;
            _rangeTabBar.MaxWidth = Math.Max(0, availableWidth - settingsButtonWidth);
        }

        private void OnRangeTabSelectionChanged(object sender, EventArgs e)
        {
            // Skips changes made during RebuildTabRow and selections that are not a QuoteRange,
            // such as null.
            if (_isSyncingTabSelection || _rangeTabBar.SelectedItem is not QuoteRange range)
            {
                return;
            }

            SelectRange(range);
        }

        /// <summary>
        /// Re-selecting a range equal to the current one does nothing. Otherwise the tab row is
        /// rebuilt so its selection matches, and a new load starts, which invalidates any load
        /// still in flight.
        /// </summary>
        private void SelectRange(QuoteRange range)
        {
            if (_currentRange != null && _currentRange.Equals(range))
            {
                return;
            }

            _currentRange = range;
            RebuildTabRow();
            _ = LoadRangeAsync(range);
        }

        /// <summary>
        /// Matches by Equals, not by reference. A null target or no match gives null.
        /// </summary>
        private static QuoteRange FindMatchingRange(
            IEnumerable<QuoteRange> ranges,
            QuoteRange target)
        {
            if (target == null)
            {
                return null;
            }

            foreach (var range in ranges)
            {
                if (range.Equals(target))
                {
                    return range;
                }
            }

            return null;
        }

        // -------------------------------------------------------------------
        // 行情列表初始化（复用自选行情同款机制）
        // -------------------------------------------------------------------
        private void EnsureGrid()
        {
            // Idempotent. The grid is set to the local_securities block, so its rows come only
            // from the lists pushed by LoadRangeAsync.
            if (_grid != null)
                return;

            var config = new SecurityGridConfigModel
            {
                ReqBlock = Blocks.local_securities,
                IsSupportOrderMenuItem = true,
                BoardType = board_type.comprehensive,
                SortField = QuoteFields.full_code,
                SortOrder = SortOrder.None,
                GridDisplayName = "行情列表",
                IsSupportColumnSet = true,
                IsSupportMarkSortMenuItem = true
            };

            var gridControl = SecurityGridHelper.CreateSecurityGridByType(config);
            // If the factory does not return an ISecurityGrid, an error text is shown and _grid
            // stays null. LoadRangeAsync then resolves securities but returns before touching any
            // grid.
            if (gridControl is ISecurityGrid grid)
            {
                _grid = grid;
                _gridHost.Content = gridControl;
            }
            else
            {
                LogHelper.Quote.LogError(
                    "[QuoteRangeListWidget] CreateSecurityGridByType returned null or non-ISecurityGrid; fallback to empty content.");
                _gridHost.Content = new FxTextBlock
                {
                    Text = "行情列表初始化失败",
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
            }
        }

        /// <summary>
        /// Replaces the tab list, picks the selection, starts a load for it and, if asked, raises
        /// WidgetConfigChanged.
        /// </summary>
        private void ApplyConfiguredRanges(
            IEnumerable<QuoteRange> ranges,
            bool notifyConfigChanged)
        {
            _ranges = NormalizeRanges(ranges);

            // Keeps the current selection only if an equal range is still present, and takes that
            // list's instance. For example, current B with new list [A, B′] where B′ equals B
            // gives B′, while [A, C] falls through to A.
            var selectedRange = _currentRange;
            if (selectedRange != null)
            {
                var matchedRange = false;
                foreach (var range in _ranges)
                {
                    if (!range.Equals(selectedRange))
                    {
                        continue;
                    }

                    selectedRange = range;
                    matchedRange = true;
                    break;
                }

                if (!matchedRange)
                {
                    selectedRange = null;
                }
            }

            selectedRange ??= _ranges.Count > 0
                ? _ranges[0]
                : QuoteRangeCatalog.AllMainContract;

            _currentRange = selectedRange;
            RebuildTabRow();
            _ = LoadRangeAsync(selectedRange);

            // Only the settings dialog passes true, so restores and catalog refreshes do not raise
            // a config change.
            if (notifyConfigChanged)
            {
                WidgetConfigChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Builds and caches the catalog, then on the UI thread turns the current ranges into
        /// Id/Name snapshots and resolves them again by Id. Ranges missing from the catalog are
        /// dropped, and if none remain, normalization falls back to AllMainContract.
        /// </summary>
        private async Task RefreshCatalogAndReloadAsync()
        {
            if (_isRefreshingCatalog)
            {
                return;
            }

            _isRefreshingCatalog = true;
            try
            {
                var catalog = await QuoteRangeCatalog.BuildAsync();
                QuoteRangeCatalog.CacheFlatLeaves(catalog);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The widget may have been disposed while the catalog was being built.
                    if (_disposed)
                    {
                        return;
                    }

                    var persistedConfig = CreatePersistentConfig(_ranges);
                    var rangesToApply = ResolvePersistedRanges(persistedConfig);
                    ApplyConfiguredRanges(rangesToApply, notifyConfigChanged: false);
                });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"QuoteRangeListWidget.RefreshCatalogAndReloadAsync failed: {ex.Message}");
            }
            finally
            {
                // Cleared in finally so a failed build does not leave the guard set.
                _isRefreshingCatalog = false;
            }
        }

        private async Task LoadRangeAsync(QuoteRange range, bool retryOnRouteRecovery = true)
        {
            // selection raced with Dispose: skip directly.
            if (_disposed)
                return;

            // unchecked lets the counter wrap past int.MaxValue instead of throwing in a checked
            // context.
            var captured = unchecked(++_loadVersion);
            // Clears recovery state left by the previous load before this request starts.
            _requestRecovery.Reset();

            try
            {
                // Only industry and variety ranges on a first attempt use the recovery helper. Its
                // callback reloads with retryOnRouteRecovery false, so a recovery reload cannot
                // start another, and it runs only if this load is still the latest, the range is
                // still selected, the UI status is ready and the widget is visible.
                var securities = retryOnRouteRecovery
                    && range.Type is QuoteRangeType.Industry
                        or QuoteRangeType.Variety
                    ? await _requestRecovery.RequestAsync(
                        () => ResolveSecuritiesAsync(range), () =>
                        {
                            if (captured == _loadVersion &&
                                range.Equals(_currentRange) &&
                                IsUIStatusReady() &&
                                IsEffectivelyVisible)
                            {
                                _ = LoadRangeAsync(range, retryOnRouteRecovery: false);
                            }
                        })
                    : await ResolveSecuritiesAsync(range);
                if (captured != _loadVersion)
                    return; // selection changed during the await — drop this result.

                if (_grid == null)
                    return;

                // The concrete paint grid receives the list and then re-requests the local block,
                // while any other ISecurityGrid gets the single OutSetLocalSecurities call.
                _grid.GridBlock = Blocks.local_securities;
                if (_grid is SecurityPaintGridBaseWidget concrete)
                {
                    concrete.OutSetLocalSecurities(securities, false);
                    concrete.RequestBlockSecurities(Blocks.local_securities);
                }
                else
                {
                    _grid.OutSetLocalSecurities(securities);
                }
                _loadedRange = range;
            }
            catch (Exception ex)
            {
                // A failure from a superseded load must not clear or flag the grid now showing a
                // newer range.
                if (captured != _loadVersion)
                {
                    return;
                }

                if (_grid is { } currentGrid)
                {
                    // Clears rows only when the failing range differs from the one last loaded, so
                    // the old range's securities do not stay under the new tab. A failed reload of
                    // the same range keeps its rows, and the grid is marked failed in both cases.
                    if (_loadedRange != null && !range.Equals(_loadedRange))
                    {
                        _loadedRange = null;
                        currentGrid.OutSetLocalSecurities(new List<Security>());
                    }
                    currentGrid.ReportSecuritiesResult(
                        SecurityListResultState.Failed);
                }
                LogHelper.Quote.LogError(
                    $"QuoteRangeListWidget.LoadRangeAsync failed for range={range.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// 按范围类型解析出证券列表。
        /// </summary>
        private async Task<List<Security>> ResolveSecuritiesAsync(QuoteRange range)
        {
            // Main contracts come from a cache; industry and variety look up range.Key; exchange
            // markets parse range.Key; exchange blocks use range.Block. An unparsable market or an
            // unknown type gives an empty list without any request.
            switch (range.Type)
            {
                case QuoteRangeType.MainContract:
                    return await MainContractClass.Getinstance().GetCacheMainContractSecutiry();

                case QuoteRangeType.Industry:
                    return await FuturesIndustryClassService.Instance
                        .GetIndustrySecuritiesAsync(range.Key);

                case QuoteRangeType.Variety:
                    return await FuturesIndustryClassService.Instance
                        .GetVarietySecuritiesAsync(range.Key);

                case QuoteRangeType.ExchangeMarket:
                    var market = Market.Parse(range.Key);
                    if (Market.IsNullOrBad(market))
                        return new List<Security>();
                    var marketReply = await _quoteDataCore.RequestMarketSecurityListV2(
                        market,
                        0,
                        0,
                        QuoteFields.security_name,
                        SortOrder.None);
                    return GetRangeSecurities(marketReply);

                case QuoteRangeType.ExchangeBlock:
                    var sortArgs = new SortArgs(0, 0, SortOrder.None, QuoteFields.full_code);
                    var blockReply = await _quoteDataCore.RequestSortedCollectionV2(range.Block, sortArgs);
                    return GetRangeSecurities(blockReply);

                default:
                    return new List<Security>();
            }
        }

        /// <summary>
        /// Turns a reply into a list or throws, so LoadRangeAsync reports failure. A null or bad
        /// reply, a missing list, or an empty list while total &gt; 0 (say total = 5, count = 0)
        /// throws, while an empty list with total 0 is a valid empty result.
        /// </summary>
        private static List<Security> GetRangeSecurities(InterfaceSortedCollectionData reply)
        {
            if (reply == null
                || reply.IsBad
                || reply.securities is not { } securities
                || securities.Count == 0 && reply.total > 0)
            {
                throw new InvalidOperationException("Invalid securities list response.");
            }

            return securities;
        }

        // -------------------------------------------------------------------
        // 设置面板
        // -------------------------------------------------------------------
        private void OpenSettings()
        {
            // The dialog starts from the current ranges, and its result is applied only if it was
            // confirmed when it closes. It opens as a modal dialog when the widget is hosted in a
            // Window and as a plain window otherwise.
            var win = new QuoteRangeSettingsWindow(_ranges);
            win.Closed += (_, _) =>
            {
                if (!win.IsConfirmed)
                    return;
                ApplyConfiguredRanges(win.Result, notifyConfigChanged: true);
            };
            if (TopLevel.GetTopLevel(this) is Window parent)
                win.ShowDialog(parent);
            else
                win.Show();
        }

        // -------------------------------------------------------------------
        // 生命周期
        // -------------------------------------------------------------------
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // After Dispose, attaching to the tree again does not re-attach the recovery helper.
            if (!_disposed)
            {
                _requestRecovery.Attach();
            }
            base.OnAttachedToVisualTree(e);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            _requestRecovery.Detach();
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Reloads the current range. The new load supersedes any earlier one by taking a fresh
        /// version.
        /// </summary>
        public override void StartDataFeed()
        {
            if (_currentRange != null)
            {
                _ = LoadRangeAsync(_currentRange);
            }
        }

        public override void StopDataFeed()
        {
            // Bumping the version makes every in-flight load and its recovery callback stale,
            // because both compare against _loadVersion.
            unchecked { _loadVersion++; }
            _requestRecovery.Reset();
        }

        /// <summary>
        /// Idempotent. _disposed is set first, so loads and the catalog callback that resume later
        /// return early.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            StopDataFeed();
            _requestRecovery.Detach();
            base.Dispose();
        }

        /// <summary>
        /// The market argument is not used here; the current range is always reloaded.
        /// </summary>
        public override void MarketInitial(string market)
        {
            if (_currentRange != null)
            {
                _ = LoadRangeAsync(_currentRange);
            }
        }

        /// <summary>
        /// Stored as Id/Name snapshots of the normalized ranges, so duplicates never reach the
        /// JSON.
        /// </summary>
        public string CaptureWidgetConfigJson()
        {
            var config = CreatePersistentConfig(_ranges);
            return JsonHelper.SerializeObjectByModel(config);
        }

        /// <summary>
        /// Blank JSON or any failure to parse or resolve falls back to the default list of
        /// AllMainContract. Snapshots whose Id is not in the catalog are skipped.
        /// </summary>
        public void RestoreWidgetConfigJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                ApplyConfiguredRanges(Array.Empty<QuoteRange>(), notifyConfigChanged: false);
                return;
            }

            try
            {
                var config = JsonHelper.DeserializeObjectByString<QuoteRangeListPersistentConfig>(json);
                var ranges = ResolvePersistedRanges(config);
                ApplyConfiguredRanges(ranges, notifyConfigChanged: false);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[QuoteRangeListWidget] RestoreWidgetConfigJson failed: {ex}");
                ApplyConfiguredRanges(Array.Empty<QuoteRange>(), notifyConfigChanged: false);
            }
        }

        /// <summary>
        /// Name is saved next to Id so ApplyNameSnapshot can restore it when the catalog only has a
        /// fallback name.
        /// </summary>
        private static QuoteRangeListPersistentConfig CreatePersistentConfig(IEnumerable<QuoteRange> ranges)
        {
            var normalizedRanges = NormalizeRanges(ranges);
            var config = new QuoteRangeListPersistentConfig();
            foreach (var range in normalizedRanges)
            {
                config.Ranges.Add(new QuoteRangeSnapshot
                {
                    Id = range.Id,
                    Name = range.Name
                });
            }

            return config;
        }

        /// <summary>
        /// Keeps snapshot order and silently drops Ids that QuoteRangeCatalog.FindById does not
        /// find.
        /// </summary>
        private static IReadOnlyList<QuoteRange> ResolvePersistedRanges(QuoteRangeListPersistentConfig config)
        {
            if (config == null)
            {
                return Array.Empty<QuoteRange>();
            }

            var resolved = new List<QuoteRange>();
            foreach (var snapshot in GetPersistentSnapshots(config))
            {
                var catalogRange = QuoteRangeCatalog.FindById(snapshot.Id);
                if (catalogRange == null)
                {
                    continue;
                }

                resolved.Add(ApplyNameSnapshot(catalogRange, snapshot.Name));
            }

            return resolved;
        }

        private static IEnumerable<QuoteRangeSnapshot> GetPersistentSnapshots(
            QuoteRangeListPersistentConfig config)
        {
            // A null or empty Ranges list yields nothing, and snapshots with blank Ids are
            // skipped.
            if (config.Ranges is { Count: > 0 } ranges)
            {
                foreach (var snapshot in ranges)
                {
                    if (!string.IsNullOrWhiteSpace(snapshot.Id))
                    {
                        yield return snapshot;
                    }
                }
            }
        }

        /// <summary>
        /// The saved name wins only when the catalog's name looks like a fallback, and the result
        /// is a new QuoteRange with the same Type, Block and Key. For example, a catalog Name equal
        /// to its Key "X" with saved name "Y" gives a copy named "Y", while a real catalog name is
        /// kept.
        /// </summary>
        private static QuoteRange ApplyNameSnapshot(QuoteRange range, string savedName)
        {
            if (string.IsNullOrWhiteSpace(savedName) || !IsFallbackName(range))
            {
                return range;
            }

            return new QuoteRange
            {
                Type = range.Type,
                Block = range.Block,
                Key = range.Key,
                Name = savedName
            };
        }

        /// <summary>
        /// A fallback name is blank, equal to Key, or the "Type:Block" text, compared ordinally.
        /// </summary>
        private static bool IsFallbackName(QuoteRange range)
        {
            return string.IsNullOrWhiteSpace(range.Name) ||
                   string.Equals(range.Name, range.Key, StringComparison.Ordinal) ||
                   string.Equals(range.Name, $"{range.Type}:{range.Block}", StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes duplicates by Id with ordinal comparison, keeping the first occurrence and the
        /// original order. An empty result becomes [AllMainContract]. For example, [A, B, A] gives
        /// [A, B] and [] gives [AllMainContract].
        /// </summary>
        private static IReadOnlyList<QuoteRange> NormalizeRanges(IEnumerable<QuoteRange> ranges)
        {
            var normalized = new List<QuoteRange>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var range in ranges)
            {
                if (seen.Add(range.Id))
                {
                    normalized.Add(range);
                }
            }

            if (normalized.Count == 0)
            {
                normalized.Add(QuoteRangeCatalog.AllMainContract);
            }

            return normalized;
        }
    }
}
