/*
 * Hosts an option-analysis web page under a navigation bar for kind, month, call/put and
 * moneyness, and keeps the page, a saved per-instance preference and the linked option security in
 * step with the bar. Startup loads and normalizes the kind list, then restores the preference for
 * the current scope id, and that restore selects a kind. Selecting a kind builds its option chains
 * asynchronously. A UI-thread block then fills the months, picks a linked security, saves the
 * preference and pushes the context to the page. A shared counter, _navigationVersion, is bumped
 * by every kind load, every month refresh and Dispose, so an async result whose version is no
 * longer current is dropped. The first push navigates the browser to a URL carrying the context in
 * its query; later pushes call a page script and only record the URL for re-navigation after
 * reattachment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Options;
using GalvaRia.CompositeControl;
using GalvaRia.CompositeControl.Option;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Util;
using GalvaRia.Widgets.OptionT;
using OptionKind = GalvaRia.ServiceBase.SecurityData.OptionKind;

namespace GalvaRia.Widgets.OptionAnalysis
{
    /// <summary>
    /// Publishes the linked option contract as its selected security. As widget config it persists
    /// only a preference scope id; the navigation choices are stored by the preference service
    /// under that id.
    /// </summary>
    internal sealed class OptionAnalysisWidget : Widget, ISecuritySelectionObservable, IWidgetPersistentConfigurable
    {
        /// <summary>
        /// Holds one OptionAnalysisPreference per scope id. RestoreNavigationPreferenceAsync reads
        /// it and SaveNavigationPreference writes it.
        /// </summary>
        private readonly OptionAnalysisPreferenceService _preferenceService;
        private readonly OptionNavigationBar _navigationBar = new OptionNavigationBar();
        private readonly DockPanel _root = new DockPanel { LastChildFill = true };
        /// <summary>
        /// Assigned only in the constructor through CreateBrowserView; handlers are attached there
        /// and detached in Dispose on this same instance.
        /// </summary>
        private GalvaRia.CompositeControl.GalvaRiaBrowserView _browserView;
        /// <summary>
        /// Kinds in display order. Empty until InitializeNavigationAsync succeeds and reordered by
        /// ApplyMarketSortOrder; a non-empty list is what marks navigation as ready.
        /// </summary>
        private List<OptionKind> _optionKinds = [];
        /// <summary>
        /// The user's order of market names, always a permutation of _defaultMarketOrder after
        /// ApplyMarketSortOrder.
        /// </summary>
        private List<string> _marketOrder = [];
        /// <summary>
        /// Market names in order of first appearance in the normalized kinds; serves both as the
        /// default sort and as the set of allowed names.
        /// </summary>
        private IReadOnlyList<string> _defaultMarketOrder = Array.Empty<string>();
        /// <summary>
        /// Set as soon as a kind is requested, before its chains exist.
        /// </summary>
        private GalvaRia.ServiceBase.SecurityData.OptionKind? _currentKind;
        /// <summary>
        /// Set only when that kind's chains are committed on the UI thread; while it differs from
        /// _currentKind, the bar's months belong to the earlier kind.
        /// </summary>
        private GalvaRia.ServiceBase.SecurityData.OptionKind? _loadedKind;
        /// <summary>
        /// Chains of _loadedKind, reused by RefreshLinkedSecurityAsync so a month change needs no
        /// rebuild.
        /// </summary>
        private OptionChainBuildResult _currentChainResult = new OptionChainBuildResult();
        /// <summary>
        /// Main futures contract of _loadedKind, or BadSecurity for a kind that is not
        /// futures-based; it steers the default month and chain.
        /// </summary>
        private Security _mainSecurity = Security.BadSecurity;
        private Security _selectedSecurity = Security.BadSecurity;
        /// <summary>
        /// Last URL navigated to, or the URL implied by the last pushed context; replayed when the
        /// browser is reattached.
        /// </summary>
        private string _currentPageUrl = string.Empty;
        /// <summary>
        /// Until RestoreWidgetConfigJson runs, preferences are read and saved under this fixed id;
        /// afterwards it holds a GUID string.
        /// </summary>
        private string _preferenceScopeId = "market-option-analysis";
        /// <summary>
        /// Request counter. Each kind load or month refresh claims a new value, and later stages
        /// compare against it to see whether a newer request or Dispose has superseded them.
        /// </summary>
        private int _navigationVersion;
        /// <summary>
        /// False until NavigatePage first runs; it decides between full navigation and a script
        /// update in PushNavigationContext.
        /// </summary>
        private bool _hasNavigated;
        private bool _isDisposed;

        /// <summary>
        /// Hides the base member and reports the option picked by ResolveLinkedSecurity, not the
        /// kind's underlying contract.
        /// </summary>
        public new Security SelectedSecurity => _selectedSecurity;
        public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;
        public event EventHandler? WidgetConfigChanged;

        /// <summary>
        /// Builds the view tree and starts initialization without awaiting it.
        /// InitializeNavigationAsync logs its own failures, and the constructor returns before any
        /// kinds are loaded.
        /// </summary>
        public OptionAnalysisWidget(OptionAnalysisPreferenceService? preferenceService = null)
        {
            _preferenceService = preferenceService ?? OptionAnalysisPreferenceService.Shared;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;

            _browserView = CreateBrowserView();
            // The bar is docked on top and added first, so the browser, as the last child, fills
            // the remaining space.
            DockPanel.SetDock(_navigationBar, Dock.Top);
            _root.Children.Add(_navigationBar);
            _root.Children.Add(_browserView);
            Content = _root;

            _navigationBar.SelectionChanged += OnNavigationSelectionChanged;
            _navigationBar.SortRequested += OnNavigationSortRequested;
            _browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
            InitializeNavigationAsync();
        }

        /// <summary>
        /// Seeds _currentPageUrl with the bare page source, so a reattach before the first context
        /// push still loads the page. Dev tools open only when the source is overridden and that
        /// override asks for them.
        /// </summary>
        private GalvaRia.CompositeControl.GalvaRiaBrowserView CreateBrowserView()
        {
            GalvaRia.CompositeControl.GalvaRiaWebPageSourceSnapshot source =
                GalvaRia.CompositeControl.GalvaRiaWebPageSourceSettings.GetSnapshot("option-analysis");
            _currentPageUrl = source.ResolvedSource;

            var options = new GalvaRia.CompositeControl.GalvaRiaBrowserOptions(
                source.ResolvedSource,
                "期权分析",
                "OptionAnalysisWidget",
                "OptionAnalysis",
                SurfaceStyle: GalvaRia.CompositeControl.GalvaRiaBrowserSurfaceStyle.Default,
                DiscoverySkinMode: GalvaRia.CompositeControl.GalvaRiaDiscoverySkinMode.Auto,
                BridgeMode: GalvaRia.CompositeControl.GalvaRiaWebBridgeMode.OptionAnalysis,
                AutoOpenDevTools: source.HasOverride && source.AutoOpenDevTools);

            GalvaRia.CompositeControl.GalvaRiaBrowserView view = GalvaRia.CompositeControl.GalvaRiaBrowserService.CreateView(options);
            view.HorizontalAlignment = HorizontalAlignment.Left;
            view.VerticalAlignment = VerticalAlignment.Top;
            return view;
        }

        /// <summary>
        /// Both feed hooks are empty; this widget runs no feed of its own.
        /// </summary>
        public override void StartDataFeed()
        {
        }

        public override void StopDataFeed()
        {
        }

        /// <summary>
        /// Only the scope id goes into widget config; navigation choices live in the preference
        /// service under that id.
        /// </summary>
        public string CaptureWidgetConfigJson()
        {
            return JsonHelper.SerializeObjectByModel(new OptionAnalysisWidgetConfig
            {
                PreferenceScopeId = _preferenceScopeId
            });
        }

        /// <summary>
        /// Accepts a config only when its PreferenceScopeId parses as a GUID. Otherwise, including
        /// null, blank or unreadable JSON, a fresh GUID is used. For example, the default id
        /// "market-option-analysis" does not parse, so the instance gets a new GUID and raises
        /// WidgetConfigChanged so the host stores it.
        /// </summary>
        public void RestoreWidgetConfigJson(string? json)
        {
            OptionAnalysisWidgetConfig? config = TryReadWidgetConfig(json);
            bool resolvedInstance = TryResolveInstanceScopeId(config, out string scopeId);
            if (!resolvedInstance)
            {
                scopeId = Guid.NewGuid().ToString("D");
            }

            // When a copy source is named, that scope's preference is copied into the resolved
            // scope unless the resolved scope already has one. This lets a duplicated widget start
            // with the source's choices.
            bool copiedLayoutPreference = !string.IsNullOrWhiteSpace(config?.PreferenceCopySourceScopeId);
            if (copiedLayoutPreference)
            {
                _preferenceService.CopyPreferenceIfMissing(config!.PreferenceCopySourceScopeId!, scopeId);
            }

            // A changed scope reloads preferences only if kinds are already loaded; otherwise
            // InitializeNavigationAsync reads the new scope when it finishes.
            bool scopeChanged = !string.Equals(_preferenceScopeId, scopeId, StringComparison.Ordinal);
            _preferenceScopeId = scopeId;
            if (scopeChanged && _optionKinds.Count > 0)
            {
                _ = RestoreNavigationPreferenceAsync();
            }

            // The host is told to re-capture config when a new id was generated or a preference
            // was copied.
            if (!resolvedInstance || copiedLayoutPreference)
            {
                WidgetConfigChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Idempotent. Bumping the version makes every pending kind load or month refresh discard
        /// its result at its next version check.
        /// </summary>
        public override void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            Interlocked.Increment(ref _navigationVersion);
            _navigationBar.SelectionChanged -= OnNavigationSelectionChanged;
            _navigationBar.SortRequested -= OnNavigationSortRequested;
            _browserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
            base.Dispose();
        }

        /// <summary>
        /// The catalog prewarm and the kind download run concurrently, and both finish before the
        /// kinds are used. An empty normalized list is thrown and logged, which leaves _optionKinds
        /// empty, so later config restores skip preference loading.
        /// </summary>
        private async Task InitializeNavigationAsync()
        {
            try
            {
                Task prewarmTask = OptionSecurityCatalog.PrewarmAsync();
                List<OptionKind> kinds = await OptionKindClass.Getinstance().GetOptionKindList() ?? [];
                await prewarmTask;
                if (_isDisposed)
                {
                    return;
                }

                // Disposal is checked only after both awaits, because either await can outlast the
                // widget.
                _optionKinds = NormalizeOptionKindsForNavigation(kinds);
                if (_optionKinds.Count == 0)
                {
                    throw new InvalidOperationException("客户端尚未取得期权品种目录。");
                }

                // Distinct keeps the first occurrence, so markets appear in the order their first
                // kind appears.
                _defaultMarketOrder = _optionKinds
                    .Select(GetMarketName)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                _marketOrder = _defaultMarketOrder.ToList();

                await RestoreNavigationPreferenceAsync();
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"[OptionAnalysisWidget] InitializeNavigationAsync failed: {exception}");
            }
        }

        /// <summary>
        /// Captures the scope id and reads the preference off the UI thread. It bails out if the
        /// widget is disposed, if the scope changed meanwhile (a newer restore owns it) or if no
        /// kinds are loaded. The scope check is repeated inside the dispatch because the scope can
        /// change again before it runs.
        /// </summary>
        private async Task RestoreNavigationPreferenceAsync()
        {
            string restoringScopeId = _preferenceScopeId;
            OptionAnalysisPreference preference = await Task.Run(() => _preferenceService.GetPreference(restoringScopeId));
            if (_isDisposed
                || !string.Equals(restoringScopeId, _preferenceScopeId, StringComparison.Ordinal)
                || _optionKinds.Count == 0)
            {
                return;
            }

            OptionKind? preferredKind = ResolvePreferredKind(_optionKinds, preference);
            // With no usable preference, the first kind in display order is selected.
            OptionKind selectedKind = preferredKind ?? _optionKinds[0];
            // A saved month applies only to the saved kind; when the kind falls back, the month is
            // left to the default choice in ResolvePreferredMonthKey.
            string? preferredMonth = preferredKind == null ? null : preference?.Month;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_isDisposed || !string.Equals(restoringScopeId, _preferenceScopeId, StringComparison.Ordinal))
                {
                    return;
                }

                // Option type and moneyness are set before the kind load starts, so the save and
                // push at the end of that load carry the restored values.
                _navigationBar.SetOptionType(ParseOptionType(preference?.OptionType));
                _navigationBar.SetMoneyness(ParseMoneyness(preference?.Moneyness));
                _navigationBar.SetKinds(_optionKinds.Select(ToNavigationKindItem).ToArray(), BuildKindKey(selectedKind));
                // Started without awaiting; SelectKindAsync guards itself with the version counter
                // and logs its own failures.
                _ = SelectKindAsync(selectedKind, preferredMonth);
            });
        }

        private void OnNavigationSelectionChanged(object? sender, OptionNavigationChangedEventArgs e)
        {
            if (_isDisposed)
            {
                return;
            }

            // A kind pick starts a load only when it differs from _currentKind, compared
            // case-insensitively by key; picking the current kind again does nothing.
            if (e.Dimension == OptionNavigationDimension.Kind && e.Kind != null)
            {
                OptionKind? kind = _optionKinds.FirstOrDefault(item =>
                    string.Equals(BuildKindKey(item), e.Kind.Key, StringComparison.OrdinalIgnoreCase));
                if (kind != null && !string.Equals(BuildKindKey(kind), BuildKindKey(_currentKind), StringComparison.OrdinalIgnoreCase))
                {
                    _ = SelectKindAsync(kind);
                }

                return;
            }

            // While the picked kind's chains are still loading, the months shown belong to the
            // earlier kind. The kind load is restarted with the current month instead.
            if (!string.Equals(BuildKindKey(_loadedKind), BuildKindKey(_currentKind), StringComparison.OrdinalIgnoreCase)
                && _currentKind != null)
            {
                _ = SelectKindAsync(_currentKind, _navigationBar.SelectedMonth);
                return;
            }

            // Covers month, option type and moneyness changes on a loaded kind. The choice is
            // saved and pushed, and only a month change re-picks the linked security from the
            // cached chains.
            SaveNavigationPreference();
            PushNavigationContext();
            if (e.Dimension == OptionNavigationDimension.Month)
            {
                _ = RefreshLinkedSecurityAsync();
            }
        }

        private void OnNavigationSortRequested(object? sender, EventArgs e)
        {
            _ = OpenMarketSortDialogSafeAsync();
        }

        /// <summary>
        /// Shows the dialog modally over the owning window when there is one, otherwise as a free
        /// window. The chosen order reaches ApplyMarketSortOrder through the callback.
        /// </summary>
        private async Task OpenMarketSortDialogSafeAsync()
        {
            try
            {
                var dialog = new OptionTMarketSortDialog(_marketOrder, _defaultMarketOrder, ApplyMarketSortOrder);
                if (TopLevel.GetTopLevel(this) is Window window)
                {
                    await dialog.ShowDialog(window);
                }
                else
                {
                    dialog.Show();
                }
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"[OptionAnalysisWidget] open market sort dialog failed: {exception}");
            }
        }

        /// <summary>
        /// Keeps only known market names and drops duplicates, then appends the default markets the
        /// input left out, so every market gets a slot. For example, default [A, B, C] with input
        /// [C, X, C] gives [C, A, B]. OrderBy is stable, so kinds keep their relative order within
        /// a market.
        /// </summary>
        private void ApplyMarketSortOrder(IEnumerable<string> marketOrder)
        {
            var allowed = new HashSet<string>(_defaultMarketOrder, StringComparer.Ordinal);
            List<string> ordered = marketOrder
                .Where(allowed.Contains)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var orderedSet = new HashSet<string>(ordered, StringComparer.Ordinal);
            foreach (string market in _defaultMarketOrder)
            {
                if (orderedSet.Add(market))
                {
                    ordered.Add(market);
                }
            }

            _marketOrder = ordered;
            _optionKinds = _optionKinds
                .OrderBy(kind => GetMarketOrder(GetMarketName(kind)))
                .ToList();
            // The current kind stays selected after re-sorting.
            _navigationBar.SetKinds(
                _optionKinds.Select(ToNavigationKindItem).ToArray(),
                BuildKindKey(_currentKind));
        }

        /// <summary>
        /// A market name not in the order sorts after every known one.
        /// </summary>
        private int GetMarketOrder(string marketName)
        {
            int index = _marketOrder.FindIndex(item => string.Equals(item, marketName, StringComparison.Ordinal));
            return index < 0 ? int.MaxValue : index;
        }

        /// <summary>
        /// Claims a new version and marks the kind current at once, so the bar reflects the pick
        /// while chains load. After the build, and again inside the UI dispatch, a newer version or
        /// disposal discards the result. Only the UI-thread block commits the chains, loaded kind,
        /// main security and months, and then saves and pushes.
        /// </summary>
        private async Task SelectKindAsync(OptionKind kind, string? preferredMonth = null)
        {
            int requestVersion = Interlocked.Increment(ref _navigationVersion);
            _currentKind = kind;
            _navigationBar.SetSelectedKind(BuildKindKey(kind));

            try
            {
                // A null market code is parsed as an empty string.
                Market market = Market.Parse(kind.market_code ?? string.Empty);
                OptionChainBuildResult chainResult = await OptionChainCatalog.BuildAsync(kind, market);
                if (_isDisposed || requestVersion != Volatile.Read(ref _navigationVersion))
                {
                    return;
                }

                Security mainSecurity = ResolveMainSecurity(kind);
                // The month, linked security and month list are all computed before dispatching,
                // so the UI block only assigns.
                string selectedMonth = ResolvePreferredMonthKey(chainResult.Chains, mainSecurity, preferredMonth);
                Security linkedSecurity = ResolveLinkedSecurity(chainResult, mainSecurity, selectedMonth);
                // The list always starts with the all entry. Chains with a blank MonthKey are left
                // off the bar but can still be linked when all is selected.
                OptionNavigationMonthItem[] months =
                [
                    new OptionNavigationMonthItem("all", "所有月份")
                ];
                months = months.Concat(chainResult.Chains
                    .Where(chain => !string.IsNullOrWhiteSpace(chain.MonthKey))
                    .Select(chain => new OptionNavigationMonthItem(
                        GetMonthKey(chain),
                        BuildMonthDisplayText(chain, mainSecurity))))
                    .ToArray();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_isDisposed || requestVersion != Volatile.Read(ref _navigationVersion))
                    {
                        return;
                    }

                    // _loadedKind is assigned together with the chains, which ends the mismatch
                    // that OnNavigationSelectionChanged checks for.
                    _currentChainResult = chainResult;
                    _loadedKind = kind;
                    _mainSecurity = mainSecurity;
                    _navigationBar.SetMonths(months, selectedMonth);
                    UpdateSelectedSecurity(linkedSecurity);
                    SaveNavigationPreference();
                    PushNavigationContext();
                });
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"[OptionAnalysisWidget] SelectKindAsync failed kind={kind.display_name}: {exception}");
            }
        }

        private async Task RefreshLinkedSecurityAsync()
        {
            // Claims its own version, so a month refresh and a kind load in flight supersede each
            // other.
            int requestVersion = Interlocked.Increment(ref _navigationVersion);
            try
            {
                Security linkedSecurity =
                    ResolveLinkedSecurity(_currentChainResult, _mainSecurity, _navigationBar.SelectedMonth);
                if (_isDisposed || requestVersion != Volatile.Read(ref _navigationVersion))
                {
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!_isDisposed && requestVersion == Volatile.Read(ref _navigationVersion))
                    {
                        UpdateSelectedSecurity(linkedSecurity);
                    }
                });
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"[OptionAnalysisWidget] RefreshLinkedSecurityAsync failed: {exception}");
            }
        }

        /// <summary>
        /// Finds the chain for the month, then looks among the options mapped to that chain. It
        /// prefers the first whose metadata marks it as a call (kind "C"), then any first option,
        /// then BadSecurity.
        /// </summary>
        private static Security ResolveLinkedSecurity(OptionChainBuildResult chainResult, Security mainSecurity, string selectedMonth)
        {
            OptionChainContext? selectedChain = SelectLinkedChain(chainResult.Chains, mainSecurity, selectedMonth);
            if (selectedChain == null)
            {
                return Security.BadSecurity;
            }

            List<Security> options = chainResult.ContextBySecurity
                .Where(pair => pair.Value.Equals(selectedChain))
                .Select(pair => pair.Key)
                .ToList();
            return options.FirstOrDefault(option =>
                       OptionSecurityCatalog.TryGetOptionMetadata(option, out OptionSecurityMetadata metadata)
                       && string.Equals(metadata.OptionKind, "C", StringComparison.OrdinalIgnoreCase))
                   ?? options.FirstOrDefault()
                   ?? Security.BadSecurity;
        }

        /// <summary>
        /// A specific month picks the chain with that month key, or null when none matches, with no
        /// fallback. For all or a blank month, the main contract's chain wins, then the first
        /// non-serial chain, then the first chain.
        /// </summary>
        internal static OptionChainContext? SelectLinkedChain(
            IReadOnlyList<OptionChainContext> chains,
            Security mainSecurity,
            string selectedMonth)
        {
            if (chains.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(selectedMonth)
                && !string.Equals(selectedMonth, "all", StringComparison.OrdinalIgnoreCase))
            {
                return chains.FirstOrDefault(chain => string.Equals(
                    GetMonthKey(chain),
                    selectedMonth,
                    StringComparison.OrdinalIgnoreCase));
            }

            return chains.FirstOrDefault(chain => chain.TargetSecurity.Equals(mainSecurity))
                   ?? chains.FirstOrDefault(chain => !chain.IsSerialOption)
                   ?? chains[0];
        }

        /// <summary>
        /// Defaults to the main contract's month, or to all when no chain targets the main
        /// security.
        /// </summary>
        internal static string ResolveInitialMonthKey(IReadOnlyList<OptionChainContext> chains, Security mainSecurity)
        {
            OptionChainContext? mainContract = chains.FirstOrDefault(chain => chain.TargetSecurity.Equals(mainSecurity));
            return mainContract == null ? "all" : GetMonthKey(mainContract);
        }

        /// <summary>
        /// A saved all is kept. A saved month is kept only if some chain still has it, and the
        /// chain's own key is returned. Anything else falls back to ResolveInitialMonthKey; for
        /// example, a saved month with no chain left falls back to the main contract's month.
        /// </summary>
        internal static string ResolvePreferredMonthKey(
            IReadOnlyList<OptionChainContext> chains,
            Security mainSecurity,
            string? preferredMonth)
        {
            if (string.Equals(preferredMonth, "all", StringComparison.OrdinalIgnoreCase))
            {
                return "all";
            }

            OptionChainContext? preferredChain = string.IsNullOrWhiteSpace(preferredMonth)
                ? null
                : chains.FirstOrDefault(chain => string.Equals(
                    GetMonthKey(chain),
                    preferredMonth,
                    StringComparison.OrdinalIgnoreCase));
            return preferredChain == null
                ? ResolveInitialMonthKey(chains, mainSecurity)
                : GetMonthKey(preferredChain);
        }

        /// <summary>
        /// Requires both a market code and a futures code, matched case-insensitively. Within that
        /// series it prefers the exact link code, otherwise the series' first kind. It returns null
        /// when nothing matches, so the caller falls back to the first kind.
        /// </summary>
        internal static OptionKind? ResolvePreferredKind(
            IReadOnlyList<OptionKind> optionKinds,
            OptionAnalysisPreference? preference)
        {
            if (preference == null
                || string.IsNullOrWhiteSpace(preference.MarketCode)
                || string.IsNullOrWhiteSpace(preference.FuturesCode))
            {
                return null;
            }

            IEnumerable<OptionKind> sameSeries = optionKinds.Where(kind =>
                string.Equals(kind.market_code, preference.MarketCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(kind.futures_code, preference.FuturesCode, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(preference.LinkCode))
            {
                OptionKind? exact = sameSeries.FirstOrDefault(kind =>
                    string.Equals(kind.link_code, preference.LinkCode, StringComparison.OrdinalIgnoreCase));
                if (exact != null)
                {
                    return exact;
                }
            }

            return sameSeries.FirstOrDefault();
        }

        /// <summary>
        /// Ignores bad securities and repeats, so listeners see only real changes. A bad result
        /// leaves the previous selection in place.
        /// </summary>
        private void UpdateSelectedSecurity(Security security)
        {
            if (Security.IsNullOrBad(security) || security.Equals(_selectedSecurity))
            {
                return;
            }

            _selectedSecurity = security;
            SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(security));
        }

        /// <summary>
        /// A blank month is stored as all. Option type and moneyness are stored as the same
        /// protocol strings that ParseOptionType and ParseMoneyness read back.
        /// </summary>
        private void SaveNavigationPreference()
        {
            if (_currentKind == null || _isDisposed)
            {
                return;
            }

            _preferenceService.SavePreference(_preferenceScopeId, new OptionAnalysisPreference
            {
                MarketCode = _currentKind.market_code ?? string.Empty,
                FuturesCode = _currentKind.futures_code ?? string.Empty,
                LinkCode = _currentKind.link_code ?? string.Empty,
                Month = string.IsNullOrWhiteSpace(_navigationBar.SelectedMonth) ? "all" : _navigationBar.SelectedMonth,
                OptionType = ToProtocolValue(_navigationBar.SelectedOptionType),
                Moneyness = ToProtocolValue(_navigationBar.SelectedMoneyness)
            });
        }

        /// <summary>
        /// The first push navigates with the context in the URL query. Later pushes call the page
        /// hook with the context as JSON and only update _currentPageUrl, so a reattach reloads the
        /// page at the latest context.
        /// </summary>
        private void PushNavigationContext()
        {
            if (!TryBuildNavigationContext(out OptionAnalysisNavigationContext? context))
            {
                return;
            }

            if (!_hasNavigated)
            {
                // The page source is read fresh on each push rather than taken from the snapshot
                // used at construction.
                NavigatePage(GalvaRia.CompositeControl.GalvaRiaWebPageSourceSettings.GetSnapshot("option-analysis"), context);
                return;
            }

            string contextJson = JsonHelper.SerializeObjectByModel(context);
            if (string.IsNullOrWhiteSpace(contextJson))
            {
                LogHelper.Quote.LogError("[OptionAnalysisWidget] serialize navigation context failed.");
                return;
            }

            _currentPageUrl = BuildPageUrl(
                GalvaRia.CompositeControl.GalvaRiaWebPageSourceSettings.GetSnapshot("option-analysis").ResolvedSource,
                context);
            // The guard turns the script into a no-op when the page has not defined the hook.
            string script =
                "window.onGalvaRiaOptionAnalysisContextChanged && window.onGalvaRiaOptionAnalysisContextChanged("
                + contextJson
                + ");";
            _browserView.ExecuteScriptAsync(
                            script,
                            "onGalvaRiaOptionAnalysisContextChanged",
                            context);
        }

        /// <summary>
        /// Restores the page after the browser returns to the visual tree, using the URL of the
        /// latest context.
        /// </summary>
        private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_currentPageUrl))
            {
                _browserView.Navigate(_currentPageUrl);
            }
        }

        private bool TryBuildNavigationContext(out OptionAnalysisNavigationContext? context)
        {
            if (_currentKind == null || _isDisposed)
            {
                context = null;
                return false;
            }

            // The display name falls back to the link name, then to empty. The month uses the same
            // all default as the saved preference.
            context = new OptionAnalysisNavigationContext(
                _currentKind.market_code ?? string.Empty,
                _currentKind.futures_code ?? string.Empty,
                _currentKind.link_code ?? string.Empty,
                _currentKind.display_name ?? _currentKind.link_name ?? string.Empty,
                string.IsNullOrWhiteSpace(_navigationBar.SelectedMonth) ? "all" : _navigationBar.SelectedMonth,
                ToProtocolValue(_navigationBar.SelectedOptionType),
                ToProtocolValue(_navigationBar.SelectedMoneyness));
            return true;
        }

        /// <summary>
        /// A missing local page file is only logged; the flag, URL and navigation are still
        /// applied.
        /// </summary>
        private void NavigatePage(GalvaRia.CompositeControl.GalvaRiaWebPageSourceSnapshot source, OptionAnalysisNavigationContext context)
        {
            if (Uri.TryCreate(source.ResolvedSource, UriKind.Absolute, out Uri? uri)
                && uri.IsFile
                && !File.Exists(uri.LocalPath))
            {
                LogHelper.Quote.LogError($"[OptionAnalysisWidget] page source missing, fileName={Path.GetFileName(uri.LocalPath)}");
            }

            _hasNavigated = true;
            _currentPageUrl = BuildPageUrl(source.ResolvedSource, context);
            _browserView.Navigate(_currentPageUrl);
        }

        private static OptionNavigationKindItem ToNavigationKindItem(OptionKind kind)
        {
            return OptionNavigationDisplayHelper.ToNavigationKindItem(kind);
        }

        private static string GetMarketName(OptionKind kind)
        {
            return OptionNavigationDisplayHelper.GetMarketName(kind);
        }

        internal static List<OptionKind> NormalizeOptionKindsForNavigation(IEnumerable<OptionKind> kinds)
        {
            return OptionMarketGroupCatalog.NormalizeKinds(kinds);
        }

        /// <summary>
        /// Only kinds with is_futures equal to "1" and a non-blank futures code get a main
        /// contract; all others get BadSecurity.
        /// </summary>
        private static Security ResolveMainSecurity(OptionKind kind)
        {
            if (!string.Equals(kind.is_futures, "1", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(kind.futures_code))
            {
                return Security.BadSecurity;
            }

            return MainContractClass.Getinstance().GetMainSecurityByKind(kind.futures_code);
        }

        private static string BuildKindKey(OptionKind? kind)
        {
            return OptionNavigationDisplayHelper.BuildKindKey(kind);
        }

        private static string GetMonthKey(OptionChainContext chain)
        {
            return OptionAnalysisProtocol.GetMonthKey(chain.MonthKey, chain.IsSerialOption);
        }

        private static string BuildMonthDisplayText(OptionChainContext chain, Security mainSecurity)
        {
            return OptionNavigationDisplayHelper.BuildMonthDisplayText(chain, mainSecurity);
        }

        private static string BuildPageUrl(string pageSource, OptionAnalysisNavigationContext context)
        {
            var uriBuilder = new UriBuilder(new Uri(pageSource));
            var queryParts = new List<string>
            {
                $"marketCode={Uri.EscapeDataString(context.MarketCode)}",
                $"futuresCode={Uri.EscapeDataString(context.FuturesCode)}",
                $"linkCode={Uri.EscapeDataString(context.LinkCode)}",
                $"displayName={Uri.EscapeDataString(context.DisplayName)}",
                $"month={Uri.EscapeDataString(context.Month)}",
                $"optionType={Uri.EscapeDataString(context.OptionType)}",
                $"moneyness={Uri.EscapeDataString(context.Moneyness)}"
            };

            string existingQuery = uriBuilder.Query.TrimStart('?');
            if (!string.IsNullOrWhiteSpace(existingQuery))
            {
                queryParts.Insert(0, existingQuery);
            }

            uriBuilder.Query = string.Join("&", queryParts);
            return uriBuilder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Anything other than Call or Put, including All, maps to "all".
        /// </summary>
        private static string ToProtocolValue(OptionNavigationOptionType value)
        {
            return value switch
            {
                OptionNavigationOptionType.Call => "call",
                OptionNavigationOptionType.Put => "put",
                _ => "all"
            };
        }

        /// <summary>
        /// Anything other than InTheMoney or OutOfTheMoney maps to "all".
        /// </summary>
        private static string ToProtocolValue(OptionNavigationMoneyness value)
        {
            return value switch
            {
                OptionNavigationMoneyness.InTheMoney => "itm",
                OptionNavigationMoneyness.OutOfTheMoney => "otm",
                _ => "all"
            };
        }

        /// <summary>
        /// Trimmed and case-insensitive; null or unknown text becomes All.
        /// </summary>
        private static OptionNavigationOptionType ParseOptionType(string? value)
        {
            return value?.Trim().ToLowerInvariant() switch
            {
                "call" => OptionNavigationOptionType.Call,
                "put" => OptionNavigationOptionType.Put,
                _ => OptionNavigationOptionType.All
            };
        }

        /// <summary>
        /// Trimmed and case-insensitive; null or unknown text becomes All.
        /// </summary>
        private static OptionNavigationMoneyness ParseMoneyness(string? value)
        {
            return value?.Trim().ToLowerInvariant() switch
            {
                "itm" => OptionNavigationMoneyness.InTheMoney,
                "otm" => OptionNavigationMoneyness.OutOfTheMoney,
                _ => OptionNavigationMoneyness.All
            };
        }

        /// <summary>
        /// Malformed JSON is logged and treated the same as having no config.
        /// </summary>
        private static OptionAnalysisWidgetConfig? TryReadWidgetConfig(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonHelper.DeserializeObjectByString<OptionAnalysisWidgetConfig>(json);
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"[OptionAnalysisWidget] RestoreWidgetConfigJson failed: {exception}");
                return null;
            }
        }

        /// <summary>
        /// Any parseable GUID form is normalized to the lowercase hyphenated D format, so brace or
        /// case differences give the same scope id.
        /// </summary>
        private static bool TryResolveInstanceScopeId(OptionAnalysisWidgetConfig? config, out string scopeId)
        {
            scopeId = string.Empty;
            if (!Guid.TryParse(config?.PreferenceScopeId, out Guid instanceId))
            {
                return false;
            }

            scopeId = instanceId.ToString("D");
            return true;
        }

        /// <summary>
        /// Serialized with camelCase names, which match the query keys that BuildPageUrl writes.
        /// </summary>
        private sealed record OptionAnalysisNavigationContext(
            [property: JsonPropertyName("marketCode")] string MarketCode,
            [property: JsonPropertyName("futuresCode")] string FuturesCode,
            [property: JsonPropertyName("linkCode")] string LinkCode,
            [property: JsonPropertyName("displayName")] string DisplayName,
            [property: JsonPropertyName("month")] string Month,
            [property: JsonPropertyName("optionType")] string OptionType,
            [property: JsonPropertyName("moneyness")] string Moneyness);
    }
}
