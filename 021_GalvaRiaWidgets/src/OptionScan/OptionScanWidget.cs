/*
 * Hosts an option scan view made of a navigation bar on top and, below it, either an embedded
 * browser page or a plain placeholder. On construction it loads the option kind catalog and
 * restores the preference stored under this instance's scope id. It then selects a kind, builds
 * that kind's option chains and fills the month list. Every later navigation change is saved back
 * as a preference and sent to the page: the first time as query parameters on the page URL, after
 * that through a script call into the loaded document. A shared version counter lets results from
 * older or post-dispose asynchronous selections be dropped. Linked securities, whether derived
 * from month and option type or reported by the page, are raised through SecuritySelectionChanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Collections;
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
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.OptionT;
using OptionKind = GalvaRia.ServiceBase.SecurityData.OptionKind;

namespace GalvaRia.Widgets.OptionScan;

/// <summary>
/// 市场级“期权扫描”客户端小部件。
/// <para>
/// 控件顶栏直接使用 CompositeControl.Option 的期权导航栏，下方为 H5 页面。
/// 小部件负责把品种、月份和交易参数同步给页面。
/// </para>
/// </summary>
internal sealed class OptionScanWidget : Widget, ISecuritySelectionObservable, IWidgetPersistentConfigurable
{
    #region 字段区

    /// <summary>
    /// Scan-mode navigation bar; its SelectedMonth, SelectedOptionType and SelectedTradeDirection
    /// are read directly as the widget's current navigation state.
    /// </summary>
    private readonly OptionNavigationBar _navigationBar = new(mode: OptionNavigationBarMode.Scan);
    /// <summary>
    /// LastChildFill lets the browser view or placeholder, added after the top-docked bar, take all
    /// remaining space.
    /// </summary>
    private readonly Avalonia.Controls.DockPanel _root = new() { LastChildFill = true };
    /// <summary>
    /// Normalized kind catalog, reordered by market sort; it stays empty until initialization
    /// succeeds, and RestoreWidgetConfigJson uses that emptiness to tell whether initialization has
    /// finished.
    /// </summary>
    private List<OptionKind> _optionKinds = [];
    private List<string> _marketOrder = [];
    /// <summary>
    /// Distinct market names in the order they first appear in the normalized kind list; this is
    /// the base that user sort orders are checked against.
    /// </summary>
    private IReadOnlyList<string> _defaultMarketOrder = [];
    /// <summary>
    /// Empty until the first SelectKindAsync completes; while its Chains list is empty,
    /// TryBuildNavigationContext refuses to build a context.
    /// </summary>
    private OptionChainBuildResult _currentChainResult = new();
    /// <summary>
    /// Main contract of the current kind for futures-based kinds, otherwise BadSecurity; it is used
    /// to pick the default month and to label months.
    /// </summary>
    private Security _mainSecurity = Security.BadSecurity;
    private Security _selectedSecurity = Security.BadSecurity;
    /// <summary>
    /// Stays null when no page source is configured, and every browser call checks for that.
    /// </summary>
    private GalvaRiaBrowserView? _browserView;
    private OptionKind? _currentKind;
    /// <summary>
    /// Last URL built from the navigation context, kept so the page can be reloaded with current
    /// state when the view is reattached.
    /// </summary>
    private string _currentPageUrl = string.Empty;
    /// <summary>
    /// Incremented for each kind selection and on dispose; an async selection only applies its
    /// result if the counter still equals the value it took.
    /// </summary>
    private int _navigationVersion;
    /// <summary>
    /// The first context push navigates the browser, later pushes only run a script in the loaded
    /// document.
    /// </summary>
    private bool _hasNavigated;
    private bool _isDisposed;
    private readonly OptionScanPreferenceService _preferenceService;
    /// <summary>
    /// Default scope used until RestoreWidgetConfigJson replaces it with a per-instance GUID
    /// string.
    /// </summary>
    private string _preferenceScopeId = "market-option-scan";
    /// <summary>
    /// Empty or whitespace means no browser view is created and the placeholder is shown instead.
    /// </summary>
    private readonly string _pageSource;

    #endregion

    #region 属性/索引区

    /// <summary>
    /// BadSecurity until a valid security is linked; it is only changed through
    /// UpdateSelectedSecurity, which never sets it back to BadSecurity.
    /// </summary>
    public Security SelectedSecurity => _selectedSecurity;

    #endregion

    #region 事件区

    public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;

    /// <summary>
    /// Raised when restoring config produced a new scope id or copied a preference, so the host can
    /// capture the config again.
    /// </summary>
    public event EventHandler? WidgetConfigChanged;

    #endregion

    #region 构造/析构（C#10 显式）

    public OptionScanWidget(OptionScanPreferenceService? preferenceService = null)
    {
        // With no service passed in, the shared instance is used, so widgets restored into the
        // same scope read and write the same preference.
        _preferenceService = preferenceService ?? OptionScanPreferenceService.Shared;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // The snapshot decides both whether a page exists and, through its override flags, whether
        // developer tools open.
        var pageSource = GalvaRiaWebPageSourceSettings.GetSnapshot("option-scan");
        _pageSource = pageSource.ResolvedSource;
        DockPanel.SetDock(_navigationBar, Dock.Top);
        _root.Children.Add(_navigationBar);
        if (string.IsNullOrWhiteSpace(_pageSource))
        {
            var placeholder = new FxBorder();
            BorderExtension.SetBackgroundKey(placeholder, "Brush.SurfacePrimary");
            _root.Children.Add(placeholder);
        }
        else
        {
            _browserView = CreateBrowserView(pageSource);
            _root.Children.Add(_browserView);
            // Each time a document finishes loading, the current context is pushed again so a
            // reloaded page catches up with the navigation state.
            _browserView.DocumentReady += OnBrowserDocumentReady;
            _browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
        }

        Content = _root;
        _navigationBar.SelectionChanged += OnNavigationSelectionChanged;
        _navigationBar.SortRequested += OnNavigationSortRequested;
        // Fire-and-forget; InitializeNavigationAsync catches and logs its own failures.
        _ = InitializeNavigationAsync();
    }

    /// <summary>
    /// Nothing to start: the widget holds no feed subscription of its own.
    /// </summary>
    public override void StartDataFeed()
    {
        return;
    }

    public override void StopDataFeed()
    {
        return;
    }

    /// <summary>
    /// Only the scope id is persisted; the navigation preference itself is stored by the preference
    /// service under that id.
    /// </summary>
    public string CaptureWidgetConfigJson()
    {
        var payload = new OptionScanWidgetConfig
        {
            PreferenceScopeId = _preferenceScopeId
        };

        return JsonHelper.SerializeObjectByModel(payload);
    }

    /// <summary>
    /// A missing, unreadable or non-GUID scope id is replaced by a fresh GUID; for example, a null
    /// json gives a null config, a new GUID and a WidgetConfigChanged event.
    /// </summary>
    public void RestoreWidgetConfigJson(string? json)
    {
        var config = TryReadWidgetConfig(json);
        var configChanged = !TryResolveInstanceScopeId(config, out var scopeId);
        if (configChanged)
        {
            scopeId = Guid.NewGuid().ToString("D");
        }

        var hasPreferenceCopySource = !string.IsNullOrWhiteSpace(config?.PreferenceCopySourceScopeId);
        if (hasPreferenceCopySource)
        {
            // The copy source's preference is copied only if the new scope has none yet, which
            // lets a copied widget start from the source widget's navigation.
            _preferenceService.CopyPreferenceIfMissing(config!.PreferenceCopySourceScopeId!, scopeId);
        }

        var scopeChanged = !string.Equals(_preferenceScopeId, scopeId, StringComparison.Ordinal);
        _preferenceScopeId = scopeId;
        // An empty kind list means initialization is still running; it reads _preferenceScopeId
        // itself when it reaches RestoreNavigationPreferenceAsync, so no extra restore is started.
        if (scopeChanged && _optionKinds.Count > 0)
        {
            _ = RestoreNavigationPreferenceAsync();
        }

        if (configChanged || hasPreferenceCopySource)
        {
            WidgetConfigChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Safe to call more than once; bumping the version makes any pending SelectKindAsync drop its
    /// result.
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
        if (_browserView is not null)
        {
            _browserView.DocumentReady -= OnBrowserDocumentReady;
            _browserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
        }

        base.Dispose();
    }

    #endregion

    #region 方法区

    /// <summary>
    /// 使用期权扫描桥接模式创建浏览器视图。
    /// </summary>
    private GalvaRiaBrowserView CreateBrowserView(GalvaRiaWebPageSourceSnapshot source)
    {
        var resolvedSource = source.ResolvedSource;
        // Positional browser options; the bridge mode selects the option scan bridge, and bridge
        // events are routed to OnBrowserBridgeEvent.
        var browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            resolvedSource,
            "期权扫描",
            nameof(OptionScanWidget),
            "OptionScan",
            0d,
            0d,
            0d,
            0d,
            GalvaRiaBrowserSurfaceStyle.Default,
            GalvaRiaDiscoverySkinMode.FollowClientTheme,
            GalvaRiaWebBridgeMode.OptionScan,
            true,
            true,
            new GalvaRiaBrowserBridgeCallbacks(OnBrowserBridgeEvent, null),
            null,
            source.HasOverride && source.AutoOpenDevTools));
        browserView.HorizontalAlignment = HorizontalAlignment.Stretch;
        browserView.VerticalAlignment = VerticalAlignment.Stretch;
        return browserView;
    }

    /// <summary>
    /// Loads the kind list while option metadata prewarms in parallel; both are awaited before any
    /// kind is used.
    /// </summary>
    private async Task InitializeNavigationAsync()
    {
        try
        {
            var prewarmTask = OptionSecurityCatalog.PrewarmAsync();
            var kinds = await OptionKindClass.Getinstance().GetOptionKindList() ?? [];
            await prewarmTask;
            if (_isDisposed)
            {
                return;
            }

            // Normalized kinds are kept in their original order until the user applies a market
            // sort.
            _optionKinds = OptionMarketGroupCatalog.NormalizeKinds(kinds);
            if (_optionKinds.Count == 0)
            {
                // Caught below and only logged, which leaves the navigation bar without kinds.
                throw new InvalidOperationException("客户端尚未取得期权品种目录。");
            }

            _defaultMarketOrder = [.. _optionKinds.Select(GetMarketName).Distinct(StringComparer.Ordinal)];
            _marketOrder = [.. _defaultMarketOrder];
            await RestoreNavigationPreferenceAsync();
        }
        catch (Exception e)
        {
            LogHelper.Quote.LogError($"[OptionScanWidget] InitializeNavigationAsync failed: {e}");
        }
    }

    /// <summary>
    /// Captures the scope id before the background read, and checks it again both after the read
    /// and on the UI thread; a restore superseded by a newer scope id changes nothing.
    /// </summary>
    private async Task RestoreNavigationPreferenceAsync()
    {
        var restoringScopeId = _preferenceScopeId;
        var preference = await Task.Run(() => _preferenceService.GetPreference(restoringScopeId));
        if (_isDisposed ||
            !string.Equals(restoringScopeId, _preferenceScopeId, StringComparison.Ordinal) ||
            _optionKinds.Count == 0)
        {
            return;
        }

        var preferredKind = ResolvePreferredKind(_optionKinds, preference);
        var selectedKind = preferredKind ?? _optionKinds[0];
        // The saved month is used only when the saved kind was found; with a fallback kind, that
        // kind's default month is chosen instead.
        var preferredMonth = preferredKind is null ? null : preference?.Month;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_isDisposed || !string.Equals(restoringScopeId, _preferenceScopeId, StringComparison.Ordinal))
            {
                return;
            }

            // Direction and option type are set before the kinds, so the linked security that
            // SelectKindAsync computes already uses the restored option type.
            _navigationBar.SetTradeDirection(ParseTradeDirection(preference?.TradeDirection));
            _navigationBar.SetOptionType(ParseOptionType(preference?.OptionType));
            _navigationBar.SetKinds(_optionKinds.Select(ToNavigationKindItem).ToArray(), BuildKindKey(selectedKind));
            _ = SelectKindAsync(selectedKind, preferredMonth);
        });
    }

    /// <summary>
    /// A kind change re-selects only when the key differs, case-insensitively, from the current
    /// kind; SelectKindAsync then saves and pushes after the chains load. Any other change is saved
    /// and pushed at once.
    /// </summary>
    private void OnNavigationSelectionChanged(object? sender, OptionNavigationChangedEventArgs e)
    {
        if (_isDisposed)
        {
            return;
        }

        if (e.Dimension == OptionNavigationDimension.Kind && e.Kind is not null)
        {
            var kind = _optionKinds.FirstOrDefault(kind => string.Equals(BuildKindKey(kind), e.Kind.Key, StringComparison.OrdinalIgnoreCase));
            if (kind is not null && !string.Equals(BuildKindKey(kind), BuildKindKey(_currentKind), StringComparison.OrdinalIgnoreCase))
            {
                _ = SelectKindAsync(kind);
            }

            return;
        }

        SaveNavigationPreference();
        // Trade direction does not affect which option is linked, so only month and option type
        // changes recompute it.
        if (e.Dimension is OptionNavigationDimension.Month or OptionNavigationDimension.OptionType)
        {
            UpdateSelectedSecurity(ResolveLinkedSecurity(_currentChainResult, _mainSecurity, _navigationBar.SelectedMonth, _navigationBar.SelectedOptionType));
        }

        PushNavigationContext();
    }

    private void OnNavigationSortRequested(object? sender, EventArgs e)
    {
        _ = OpenMarketSortDialogSafeAsync();
    }

    /// <summary>
    /// Shown modally over the owner window when there is one, otherwise as a plain window; failures
    /// are only logged.
    /// </summary>
    private async Task OpenMarketSortDialogSafeAsync()
    {
        try
        {
            var dialog = new OptionTMarketSortDialog(
                _marketOrder,
                _defaultMarketOrder,
                ApplyMarketSortOrder);
            if (TopLevel.GetTopLevel(this) is Window ownerWindow)
            {
                await dialog.ShowDialog(ownerWindow);
            }
            else
            {
                dialog.Show();
            }
        }
        catch (Exception e)
        {
            LogHelper.Quote.LogError($"[OptionScanWidget] open market sort dialog failed: {e}");
        }
    }

    /// <summary>
    /// Keeps only known markets, drops duplicates and appends any left-out defaults in default
    /// order. For example, defaults [A,B,C] with input [C,X,C] give [C,A,B].
    /// </summary>
    private void ApplyMarketSortOrder(IEnumerable<string> marketOrder)
    {
        var defaultMarketSet = new HashSet<string>(_defaultMarketOrder, StringComparer.Ordinal);
        var sortedMarkets = marketOrder.Where(defaultMarketSet.Contains).Distinct(StringComparer.Ordinal).ToList();
        var sortedMarketSet = new HashSet<string>(sortedMarkets, StringComparer.Ordinal);
        foreach (var marketName in _defaultMarketOrder)
        {
            if (sortedMarketSet.Add(marketName))
            {
                sortedMarkets.Add(marketName);
            }
        }

        _marketOrder = sortedMarkets;
        // OrderBy is stable, so kinds within one market keep their relative order.
        _optionKinds = [.. _optionKinds.OrderBy(kind => GetMarketOrder(GetMarketName(kind)))];
        _navigationBar.SetKinds(_optionKinds.Select(ToNavigationKindItem).ToArray(), BuildKindKey(_currentKind));
    }

    private int GetMarketOrder(string marketName)
    {
        var index = _marketOrder.FindIndex(item => string.Equals(item, marketName, StringComparison.Ordinal));
        // Unknown markets sort last.
        return index >= 0 ? index : int.MaxValue;
    }

    /// <summary>
    /// Sets the current kind at once, so later navigation events compare against it, then loads
    /// chains off the UI thread. The version is checked after the load and again on the UI thread,
    /// so only the newest selection updates state.
    /// </summary>
    private async Task SelectKindAsync(OptionKind kind, string? preferredMonth = null)
    {
        var requestVersion = Interlocked.Increment(ref _navigationVersion);
        _currentKind = kind;
        _navigationBar.SetSelectedKind(BuildKindKey(kind));
        try
        {
            var market = Market.Parse(kind.market_code ?? string.Empty);
            var chainResult = await OptionChainCatalog.BuildAsync(kind, market);
            if (_isDisposed || requestVersion != Volatile.Read(ref _navigationVersion))
            {
                return;
            }

            // Chains without a month key cannot be shown or matched, so they are dropped; if none
            // remain, the exception is logged and the months and chain state stay as they were.
            var chains = chainResult.Chains.Where(chain => !string.IsNullOrWhiteSpace(chain.MonthKey)).ToList();
            if (chains.Count == 0)
            {
                throw new InvalidOperationException($"期权品种“{kind.display_name}”没有可用月份。");
            }

            var mainSecurity = ResolveMainSecurity(kind);
            var selectedMonth = ResolvePreferredMonthKey(chains, mainSecurity, preferredMonth);
            var months = chains
                .Select(chain => new OptionNavigationMonthItem(GetMonthKey(chain), BuildMonthDisplayText(chain, mainSecurity)))
                .ToArray();

            // Uses the option type currently shown in the bar to pick the put or call that is
            // linked.
            var linkedSecurity = ResolveLinkedSecurity(chainResult, mainSecurity, selectedMonth, _navigationBar.SelectedOptionType);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_isDisposed || requestVersion != Volatile.Read(ref _navigationVersion))
                {
                    return;
                }

                _currentChainResult = chainResult;
                _mainSecurity = mainSecurity;
                _navigationBar.SetMonths(months, selectedMonth);
                UpdateSelectedSecurity(linkedSecurity);
                SaveNavigationPreference();
                PushNavigationContext();
            });
        }
        catch (Exception e)
        {
            LogHelper.Quote.LogError($"[OptionScanWidget] SelectKindAsync failed kind={kind.display_name}: {e}");
        }
    }

    /// <summary>
    /// Prefers the chain whose target is the main contract, then the first chain; with no chains
    /// the result is an empty string.
    /// </summary>
    internal static string ResolveInitialMonthKey(IReadOnlyList<OptionChainContext> chains, Security mainSecurity)
    {
        var selectedChain = chains.FirstOrDefault(chain => chain.TargetSecurity.Equals(mainSecurity))
                           ?? chains.FirstOrDefault();
        return selectedChain is null ? string.Empty : GetMonthKey(selectedChain);
    }

    /// <summary>
    /// A preferred month matches case-insensitively, but the chain's own key is returned, so the
    /// value passed to SetMonths matches a month item exactly.
    /// </summary>
    internal static string ResolvePreferredMonthKey(IReadOnlyList<OptionChainContext> chains, Security mainSecurity, string? preferredMonth)
    {
        var preferredChain = string.IsNullOrWhiteSpace(preferredMonth)
            ? null
            : chains.FirstOrDefault(chain => string.Equals(GetMonthKey(chain), preferredMonth, StringComparison.OrdinalIgnoreCase));
        return preferredChain is not null
            ? GetMonthKey(preferredChain)
            : ResolveInitialMonthKey(chains, mainSecurity);
    }

    /// <summary>
    /// Needs a market code and at least one of the futures and link codes. Candidates are filtered
    /// by market, then by futures code if one is given; an exact link code match wins, otherwise
    /// the first candidate is returned. For example, market M with only link L gives the kind in M
    /// with link L, or the first kind in M.
    /// </summary>
    internal static OptionKind? ResolvePreferredKind(IReadOnlyList<OptionKind> optionKinds, OptionScanPreference? preference)
    {
        if (preference is null ||
            string.IsNullOrWhiteSpace(preference.MarketCode) ||
            string.IsNullOrWhiteSpace(preference.FuturesCode) && string.IsNullOrWhiteSpace(preference.LinkCode))
        {
            return null;
        }

        var candidates = optionKinds.Where(kind => string.Equals(kind.market_code, preference.MarketCode, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(preference.FuturesCode))
        {
            candidates = candidates.Where(kind => string.Equals(kind.futures_code, preference.FuturesCode, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(preference.LinkCode))
        {
            var exactMatch = candidates.FirstOrDefault(kind => string.Equals(kind.link_code, preference.LinkCode, StringComparison.OrdinalIgnoreCase));
            if (exactMatch is not null)
            {
                return exactMatch;
            }
        }

        return candidates.FirstOrDefault();
    }

    internal static Security ResolveLinkedSecurity(OptionChainBuildResult chainResult, Security mainSecurity, string selectedMonth, OptionNavigationOptionType optionType)
    {
        // Month match first, then the main contract's chain, then the first chain.
        var selectedChain = chainResult.Chains.FirstOrDefault(chain => string.Equals(GetMonthKey(chain), selectedMonth, StringComparison.OrdinalIgnoreCase))
                            ?? chainResult.Chains.FirstOrDefault(chain => chain.TargetSecurity.Equals(mainSecurity))
                            ?? chainResult.Chains.FirstOrDefault();
        if (selectedChain is null)
        {
            return Security.BadSecurity;
        }

        // Anything other than Put maps to call options.
        var expectedOptionKind = optionType == OptionNavigationOptionType.Put ? "P" : "C";
        // Returns the first option, in dictionary enumeration order, that belongs to the chosen
        // chain and whose metadata has the wanted put or call kind; options without metadata are
        // skipped.
        return chainResult.ContextBySecurity
                   .Where(pair => pair.Value.Equals(selectedChain))
                   .Select(pair => pair.Key)
                   .FirstOrDefault(option =>
                       OptionSecurityCatalog.TryGetOptionMetadata(option, out var metadata) &&
                       string.Equals(metadata.OptionKind, expectedOptionKind, StringComparison.OrdinalIgnoreCase))
               ?? Security.BadSecurity;
    }

    /// <summary>
    /// Does nothing without a browser or a complete context; otherwise it refreshes the stored URL,
    /// navigates once, and afterwards sends the context to the loaded document.
    /// </summary>
    private void PushNavigationContext()
    {
        if (_browserView is not { } browserView || !TryBuildNavigationContext(out var context))
        {
            return;
        }

        // Rebuilt on every push, even when no navigation follows, so a reattach reloads the latest
        // state.
        _currentPageUrl = BuildPageUrl(_pageSource, context);
        if (!_hasNavigated)
        {
            _hasNavigated = true;
            browserView.Navigate(_currentPageUrl);
            return;
        }

        PushNavigationContextToCurrentDocument(context);
    }

    private void OnBrowserDocumentReady(object? sender, EventArgs e)
    {
        if (TryBuildNavigationContext(out var context))
        {
            PushNavigationContextToCurrentDocument(context);
        }
    }

    private bool TryBuildNavigationContext([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out OptionScanNavigationContext? context)
    {
        var selectedMonth = _navigationBar.SelectedMonth;
        // A context needs a kind, a browser, a non-empty month and loaded chains, and the widget
        // must not be disposed.
        if (_currentKind is null || _browserView is null || _isDisposed || string.IsNullOrWhiteSpace(selectedMonth) || _currentChainResult.Chains.Count == 0)
        {
            context = null;
            return false;
        }

        context = new OptionScanNavigationContext(
            MarketCode: _currentKind.market_code ?? string.Empty,
            FuturesCode: _currentKind.futures_code ?? string.Empty,
            LinkCode: _currentKind.link_code ?? string.Empty,
            DisplayName: _currentKind.display_name ?? _currentKind.link_name ?? string.Empty,
            Month: selectedMonth,
            TradeDirection: ToProtocolValue(_navigationBar.SelectedTradeDirection),
            OptionType: ToProtocolValue(_navigationBar.SelectedOptionType));
        return true;
    }

    private void PushNavigationContextToCurrentDocument(OptionScanNavigationContext context)
    {
        if (_browserView is null || _isDisposed)
        {
            return;
        }

        var payload = JsonHelper.SerializeObjectByModel(context);
        if (string.IsNullOrWhiteSpace(payload))
        {
            LogHelper.Quote.LogError("[OptionScanWidget] serialize navigation context failed.");
            return;
        }

        // The guard on the function makes the call a no-op if the page has not defined the handler
        // yet; DocumentReady pushes again once it loads.
        var script = "window.onGalvaRiaOptionScanContextChanged && window.onGalvaRiaOptionScanContextChanged(" + payload + ");";
        _browserView.ExecuteScriptAsync(script, "onGalvaRiaOptionScanContextChanged", context);
    }

    /// <summary>
    /// Only OptionScan.SelectionChanged events carrying a valid Security are handled; the callback
    /// can arrive off the UI thread, so the update is marshalled there.
    /// </summary>
    private void OnBrowserBridgeEvent(GalvaRiaBrowserBridgeEvent bridgeEvent)
    {
        if (_isDisposed || bridgeEvent.EventName != "OptionScan.SelectionChanged" ||
            bridgeEvent.Payload is not Security security || Security.IsNullOrBad(security))
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            UpdateSelectedSecurity(security);
            return;
        }

        Dispatcher.UIThread.Post(() => UpdateSelectedSecurity(security));
    }

    private void UpdateSelectedSecurity(Security security)
    {
        // Bad securities and repeats are ignored, so the event only fires on a real change.
        if (_isDisposed || Security.IsNullOrBad(security) || security.Equals(_selectedSecurity))
        {
            return;
        }

        _selectedSecurity = security;
        SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(security));
    }

    private void SaveNavigationPreference()
    {
        if (_currentKind is null || _isDisposed)
        {
            return;
        }

        // Codes and the selected month are saved from the current kind and bar state; direction
        // and option type use the same lowercase values that are sent to the page.
        _preferenceService.SavePreference(_preferenceScopeId, new OptionScanPreference
        {
            MarketCode = _currentKind.market_code ?? string.Empty,
            FuturesCode = _currentKind.futures_code ?? string.Empty,
            LinkCode = _currentKind.link_code ?? string.Empty,
            Month = _navigationBar.SelectedMonth,
            TradeDirection = ToProtocolValue(_navigationBar.SelectedTradeDirection),
            OptionType = ToProtocolValue(_navigationBar.SelectedOptionType)
        });
    }

    /// <summary>
    /// After the view is reattached, the last built URL is loaded again; nothing happens before the
    /// first navigation.
    /// </summary>
    private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
    {
        if (!_isDisposed && _browserView is not null && !string.IsNullOrWhiteSpace(_currentPageUrl))
        {
            _browserView.Navigate(_currentPageUrl);
        }
    }

    private static OptionNavigationKindItem ToNavigationKindItem(OptionKind kind)
    {
        return OptionNavigationDisplayHelper.ToNavigationKindItem(kind);
    }

    private static string GetMarketName(OptionKind kind)
    {
        return OptionNavigationDisplayHelper.GetMarketName(kind);
    }

    private static Security ResolveMainSecurity(OptionKind kind)
    {
        // Only kinds flagged is_futures "1" with a futures code have a main contract.
        if (!string.Equals(kind.is_futures, "1", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(kind.futures_code))
        {
            return Security.BadSecurity;
        }

        return MainContractClass.Getinstance().GetMainSecurityByKind(kind.futures_code);
    }

    private static string BuildKindKey(OptionKind kind)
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

    /// <summary>
    /// pageSource must be an absolute URI. Any existing query is kept in front of the seven escaped
    /// parameters; for example, a source with query a=1 becomes a=1&amp;marketCode=….
    /// </summary>
    private static string BuildPageUrl(string pageSource, OptionScanNavigationContext context)
    {
        var uriBuilder = new UriBuilder(new Uri(pageSource));
        var queryItems = new List<string>
        {
            "marketCode=" + Uri.EscapeDataString(context.MarketCode),
            "futuresCode=" + Uri.EscapeDataString(context.FuturesCode),
            "linkCode=" + Uri.EscapeDataString(context.LinkCode),
            "displayName=" + Uri.EscapeDataString(context.DisplayName),
            "month=" + Uri.EscapeDataString(context.Month),
            "tradeDirection=" + Uri.EscapeDataString(context.TradeDirection),
            "optionType=" + Uri.EscapeDataString(context.OptionType)
        };
        var existingQuery = uriBuilder.Query.TrimStart('?');
        if (!string.IsNullOrWhiteSpace(existingQuery))
        {
            queryItems.Insert(0, existingQuery);
        }

        uriBuilder.Query = string.Join("&", queryItems);
        return uriBuilder.Uri.AbsoluteUri;
    }

    private static string ToProtocolValue(OptionNavigationTradeDirection value)
    {
        // Anything other than Sell maps to buy.
        return value == OptionNavigationTradeDirection.Sell ? "sell" : "buy";
    }

    private static string ToProtocolValue(OptionNavigationOptionType value)
    {
        return value == OptionNavigationOptionType.Put ? "put" : "call";
    }

    private static OptionNavigationTradeDirection ParseTradeDirection(string? value)
    {
        // Only "sell" (trimmed, any case) reads as Sell; null or unknown values fall back to Buy,
        // as with put and call below.
        return string.Equals(value?.Trim(), "sell", StringComparison.OrdinalIgnoreCase)
            ? OptionNavigationTradeDirection.Sell
            : OptionNavigationTradeDirection.Buy;
    }

    private static OptionNavigationOptionType ParseOptionType(string? value)
    {
        return string.Equals(value?.Trim(), "put", StringComparison.OrdinalIgnoreCase)
            ? OptionNavigationOptionType.Put
            : OptionNavigationOptionType.Call;
    }

    /// <summary>
    /// Blank input gives null without logging; unreadable JSON is logged and also gives null, which
    /// leads to a fresh scope id.
    /// </summary>
    private static OptionScanWidgetConfig? TryReadWidgetConfig(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonHelper.DeserializeObjectByString<OptionScanWidgetConfig>(json);
        }
        catch (Exception e)
        {
            LogHelper.Quote.LogError($"[OptionScanWidget] RestoreWidgetConfigJson failed: {e}");
            return null;
        }
    }

    /// <summary>
    /// Normalizes any parseable GUID form to the lowercase hyphenated "D" form, so braced or
    /// upper-case ids compare equal under ordinal comparison.
    /// </summary>
    private static bool TryResolveInstanceScopeId(OptionScanWidgetConfig? config, out string scopeId)
    {
        scopeId = string.Empty;
        if (!Guid.TryParse(config?.PreferenceScopeId, out var parsedScopeId))
        {
            return false;
        }

        scopeId = parsedScopeId.ToString("D");
        return true;
    }


    /// <summary>
    /// JSON names match the URL query keys, so the page receives the same fields from the query and
    /// from the script call.
    /// </summary>
    private sealed record OptionScanNavigationContext(
        [property: JsonPropertyName("marketCode")] string MarketCode,
        [property: JsonPropertyName("futuresCode")] string FuturesCode,
        [property: JsonPropertyName("linkCode")] string LinkCode,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("month")] string Month,
        [property: JsonPropertyName("tradeDirection")] string TradeDirection,
        [property: JsonPropertyName("optionType")] string OptionType);

    #endregion
}
