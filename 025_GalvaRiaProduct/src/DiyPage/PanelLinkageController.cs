/*
 * Keeps a linkage context for each layout panel, indexes the panels that have a mounted control by
 * group, and shares the group's security, time and trading account among them. Sync runs whenever
 * a panel's node or control changes. It refreshes the context, hooks a trade widget to its group's
 * shared TradeContext, moves the panel in the group index and replays cached group state onto the
 * control. Publishing a security caches it per group, pushes it into the shared TradeContext for
 * trade widgets and applies it directly to the group's other widgets. Contract changes raised by
 * the TradeContext travel the reverse path, and a flag stops the controller's own writes from
 * echoing back. DetachActiveWidget and Release drop a panel's handlers and index entry, and a
 * group's TradeContext is released when its last indexed panel leaves.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Linkage;
using GalvaRia.Business.TradeLink;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Text.Json;
using System.Collections.Concurrent;
using Avalonia;
using System.Diagnostics.CodeAnalysis;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// 面板联动控制器。
/// 负责将当前布局节点同步为标准化联动上下文，
/// 并在目标控件支持能力时发布合约与时间变化。
/// </summary>
public sealed class PanelLinkageController
{
    private readonly LinkageCapabilityResolver _capabilityResolver;
    private readonly LinkageBindingAdapter _bindingAdapter;
    private readonly LinkageStateCache _stateCache;
    /// <summary>
    /// True only while this controller itself assigns a contract to a shared TradeContext, so
    /// OnGroupTradeContextContractChanged can ignore the resulting ContractChanged instead of
    /// re-broadcasting the same security.
    /// </summary>
    private bool _isBroadcastingFromExternal;

    /// <summary>
    /// Raised after every accepted security publish or TradeContext contract change; subscriber
    /// exceptions are caught and logged in NotifySecuritySelectionChanged.
    /// </summary>
    internal event Action<Security>? SecuritySelectionChanged;

    /// <summary>
    /// 面板联动上下文缓存。
    /// </summary>
    private readonly Dictionary<Guid, PanelLinkageContext> _contexts = new();

    /// <summary>
    /// 当前正在布局中活跃的面板控件缓存。
    /// </summary>
    private readonly Dictionary<Guid, Control> _activeWidgets = new();

    /// <summary>
    /// Trade widget per panel, kept with the exact delegates subscribed to its AccountChanged and
    /// AccountRemoved events so DetachTradeWidget can unsubscribe those same instances.
    /// </summary>
    private readonly Dictionary<Guid, ITradeWidget> _activeTradeWidgets = new();
    private readonly Dictionary<Guid, Action<BrokerAccount?>> _tradeAccountChangedHandlers = new();
    private readonly Dictionary<Guid, Action<BrokerAccount>> _tradeAccountRemovedHandlers = new();

    /// <summary>
    /// Group id to the ids of panels that have a mounted control and a non-blank group name; an
    /// entry is removed as soon as its set becomes empty.
    /// </summary>
    private readonly Dictionary<string, HashSet<Guid>> _groupPanels = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _defaultSecuritySeedGroups, which is changed on the UI path and again in the finally
    /// block of SeedDefaultSecurityAsync after awaits that may resume off the UI thread.
    /// </summary>
    private readonly object _defaultSecuritySeedLock = new();
    private readonly HashSet<string> _defaultSecuritySeedGroups = new(StringComparer.Ordinal);
    /// <summary>
    /// Security the group showed before an option quote widget first published an option, replayed
    /// by RestoreSecurityAfterLeavingOptionTab once the panel switches to another widget.
    /// </summary>
    private readonly Dictionary<string, Security> _optionTabRestoreSecurities = new(StringComparer.Ordinal);
    private readonly TradeContextManager _tradeContextManager = new();
    /// <summary>
    /// One shared TradeContext per group id, created lazily when the first trade widget of a named
    /// group is synced; the two dictionaries below keep the handlers attached to it.
    /// </summary>
    private readonly Dictionary<string, TradeContext> _groupTradeContexts = new();
    private readonly Dictionary<string, Action<Code_F?>> _groupContractHandlers = new();
    private readonly Dictionary<string, Action<BrokerAccount?>> _groupAccountHandlers = new();

    public PanelLinkageController(
        LinkageCapabilityResolver capabilityResolver,
        LinkageBindingAdapter bindingAdapter,
        LinkageStateCache stateCache)
    {
        _capabilityResolver = capabilityResolver;
        _bindingAdapter = bindingAdapter;
        _stateCache = stateCache;
    }

    /// <summary>
    /// 使用当前活跃控件同步联动上下文并建立必要绑定。
    /// </summary>
    /// <param name="layoutScopeHashCode">布局作用域哈希值。</param>
    /// <param name="node">布局节点。</param>
    /// <param name="activeWidget">当前实际挂载的目标控件。</param>
    /// <returns>同步后的联动上下文。</returns>
    public PanelLinkageContext Sync(int layoutScopeHashCode, DiyLayoutNode node, Control? activeWidget = null)
    {
        // The previous indexed group is read before the context fields are overwritten. Without
        // it, UpdateGroupIndex could not remove the panel from the group it used to belong to.
        PanelLinkageContext context = GetOrCreate(node.PanelId);
        string? previousGroupId = GetIndexedGroupId(context, _activeWidgets.ContainsKey(node.PanelId));
        context.LayoutScopeHashCode = layoutScopeHashCode;
        // 先把当前布局节点映射为稳定联动标识与状态字段，
        // 后续广播和回放都只依赖这一层标准化上下文。
        context.DiyContainerHashCode = LinkageIdentityHelper.ToDeterministicInt(node.PanelId);
        context.GroupName = node.GroupName ?? string.Empty;
        context.GroupType = node.GroupType;
        context.LinkSecurity = node.IsLinkSecurity;
        context.LinkTime = node.IsLinkTime;
        context.WidgetKey = node.WidgetKey ?? string.Empty;

        // A trade widget is hooked up before the control is stored. If the control does not
        // resolve to ITradeWidget, AttachTradeWidget receives null and drops any earlier widget's
        // handlers.
        LinkageControlResolver.TryResolve<ITradeWidget>(activeWidget, out ITradeWidget? tradeWidget);
        AttachTradeWidget(node.PanelId, tradeWidget);
        AssignGroupTradeContext(node, tradeWidget);

        if (activeWidget is not null)
        {
            _activeWidgets[node.PanelId] = activeWidget;
            // Binding and indexing come before ApplyCachedStates, so the replay sees the widget
            // already in its group and the group's shared TradeContext already assigned.
            _bindingAdapter.Bind(activeWidget, context);
            UpdateGroupIndex(node.PanelId, previousGroupId, context, activeWidget);
            ApplyCachedStates(context, activeWidget);
        }
        else
        {
            // With no control mounted, the panel keeps its context but leaves the group index. If
            // it was the group's last panel, the group's TradeContext is released.
            _activeWidgets.Remove(node.PanelId);
            DetachTradeWidget(node.PanelId);
            UpdateGroupIndex(node.PanelId, previousGroupId, context, activeWidget);
        }

        return context;
    }

    public PanelCapabilities ResolveCapabilities(Control? activeWidget)
    {
        return _capabilityResolver.Resolve(activeWidget);
    }

    public bool SupportsSecuritySearch(Control? activeWidget)
    {
        return _capabilityResolver.SupportsSecuritySearch(activeWidget);
    }

    public bool CanApplySecurityToWidget(
        Control? activeWidget,
        SecuritySelectionSource selectionSource = SecuritySelectionSource.Both)
    {
        // Distinct makes each receiver count once even if the resolver yields it more than once;
        // the result is true if any receiver accepts the given source.
        IEnumerable<ISecuritySelectionReceiver> receivers =
            LinkageControlResolver.ResolveAll<ISecuritySelectionReceiver>(activeWidget)
                .Distinct();
        return receivers.Any(receiver => receiver.CanApplySecuritySelection(selectionSource));
    }

    public bool TryApplySecurityToWidget(
        Control? activeWidget,
        Security security,
        SecuritySelectionSource selectionSource = SecuritySelectionSource.Both)
    {
        // Bad securities are rejected up front. Otherwise receivers are tried in order, and the
        // first one that applies the selection ends the loop, so later receivers are not asked.
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        IEnumerable<ISecuritySelectionReceiver> receivers =
            LinkageControlResolver.ResolveAll<ISecuritySelectionReceiver>(activeWidget)
                .Distinct();

        foreach (ISecuritySelectionReceiver receiver in receivers.ToList())
        {
            if (!receiver.CanApplySecuritySelection(selectionSource))
            {
                continue;
            }

            if (receiver.TryApplySecuritySelection(security, selectionSource))
            {
                return true;
            }
        }

        return false;
    }

    public bool ShouldBroadcastSecurity(Guid panelId)
    {
        // A widget whose role is PublishOnly never broadcasts, whatever its LinkSecurity flag
        // says. Otherwise broadcasting needs LinkSecurity and a non-blank group name.
        if (IsSecurityLinkageOptOutWidget(panelId))
        {
            return false;
        }

        return ShouldBroadcast(panelId, context => context.LinkSecurity);
    }

    private bool IsSecurityLinkageOptOutWidget(Guid panelId)
    {
        if (!_activeWidgets.TryGetValue(panelId, out Control? activeWidget))
        {
            return false;
        }

        return LinkageControlResolver.ResolveAll<Widget>(activeWidget)
            .Distinct()
            .Any(linkageWidget => linkageWidget.SecuritySelectionRole == SecuritySelectionRole.PublishOnly);
    }

    public bool ShouldBroadcastTime(Guid panelId)
    {
        return ShouldBroadcast(panelId, context => context.LinkTime);
    }

    public void PublishSecurity(
        Guid panelId,
        Security security,
        SecuritySelectionSource selectionSource = SecuritySelectionSource.TradeLine)
    {
        // The publishing panel is excluded from the direct broadcast, so a widget never has its
        // own selection reapplied to it.
        PublishSecurityCore(panelId, security, panelId, selectionSource);
    }

    public void PublishSecurityFromPage(
        Guid panelId,
        Security security,
        SecuritySelectionSource selectionSource = SecuritySelectionSource.ApplicationPage)
    {
        // A null exclusion means the source panel also receives the security, because the
        // selection came from the page rather than from that panel's widget.
        PublishSecurityCore(panelId, security, null, selectionSource);
    }

    public bool RestoreSecurityAfterLeavingOptionTab(
        DiyLayoutNode? node,
        string? previousWidgetKey,
        string? nextWidgetKey)
    {
        // Restores only when the panel leaves the option quote widget for a different widget key,
        // the panel still broadcasts securities and a usable restore security is stored for its
        // group.
        if (node is null ||
            !IsOptionTQuoteWidget(previousWidgetKey) ||
            IsOptionTQuoteWidget(nextWidgetKey) ||
            !TryGetBroadcastContext(node.PanelId, context => context.LinkSecurity, out PanelLinkageContext? context) ||
            !_optionTabRestoreSecurities.TryGetValue(context!.DiyGroupId, out Security? restoreSecurity) ||
            Security.IsNullOrBad(restoreSecurity))
        {
            return false;
        }

        // Example: the group showed future F, the option quote tab published option O, and the
        // panel then switches to a chart. The cache holds O, which is an option and differs from
        // F, so F is republished. If the cache already holds F or a non-option, nothing happens.
        if (!_stateCache.TryGetSecurity(context.DiyGroupId, out Security? currentSecurity) ||
            Security.IsNullOrBad(currentSecurity) ||
            !currentSecurity.Market.IsOption() ||
            currentSecurity == restoreSecurity)
        {
            return false;
        }

        PublishSecurityCore(
            node.PanelId,
            restoreSecurity,
            null,
            SecuritySelectionSource.TradeLineTabRestore);
        return true;
    }

    private void PublishSecurityCore(
        Guid panelId,
        Security security,
        Guid? excludePanelId,
        SecuritySelectionSource selectionSource)
    {
        // Panels without a group name or with LinkSecurity off publish nothing. This covers page,
        // tab-restore and default-contract publishes as well.
        if (!TryGetBroadcastContext(panelId, panelLinkageContext => panelLinkageContext.LinkSecurity, out PanelLinkageContext? context) ||
            Security.IsNullOrBad(security))
        {
            return;
        }

        // Capture has to run before SetSecurity, because it reads the group's currently cached
        // security as the value worth restoring later.
        CaptureOptionTabRestoreSecurity(context!, security);
        _stateCache.SetSecurity(context!.DiyGroupId, security);

        // Trade widgets of the group receive the security through the shared TradeContext. A
        // security that converts to no code, or to a bad one, is not pushed there, although
        // non-trade widgets still get it.
        if (_groupTradeContexts.TryGetValue(context.DiyGroupId, out TradeContext? sharedTradeContext))
        {
            Code_F? code = ConvertSecurityToCode(security);
            if (code is not null && !code.IsBad)
            {
                // Setting the flag around the assignment lets OnGroupTradeContextContractChanged
                // ignore the contract change it triggers. The finally clears the flag even if a
                // ContractChanged subscriber throws.
                _isBroadcastingFromExternal = true;
                try
                {
                    sharedTradeContext.CurrentContract = code;
                }
                finally
                {
                    _isBroadcastingFromExternal = false;
                }
            }
        }

        BroadcastSecurityToNonTradeWidgets(context.DiyGroupId, security, selectionSource, excludePanelId);
        NotifySecuritySelectionChanged(security);
    }

    private void CaptureOptionTabRestoreSecurity(PanelLinkageContext context, Security nextSecurity)
    {
        // Only the option quote widget records a restore point; a publish from any other widget in
        // the group discards an existing one.
        if (!IsOptionTQuoteWidget(context.WidgetKey))
        {
            _optionTabRestoreSecurities.Remove(context.DiyGroupId);
            return;
        }

        bool hasCurrentSecurity = _stateCache.TryGetSecurity(context.DiyGroupId, out Security? currentSecurity);
        // Records the previously cached security only when an option replaces a different, valid
        // cached security and no restore point exists yet. Example: the cache holds F, then
        // options O1 and O2 are published. F is stored on O1 and kept on O2.
        if (Security.IsNullOrBad(nextSecurity) ||
            !nextSecurity.Market.IsOption() ||
            !hasCurrentSecurity ||
            Security.IsNullOrBad(currentSecurity) ||
            currentSecurity == nextSecurity ||
            _optionTabRestoreSecurities.ContainsKey(context.DiyGroupId))
        {
            return;
        }

        _optionTabRestoreSecurities[context.DiyGroupId] = currentSecurity;
    }

    private static bool IsOptionTQuoteWidget(string? widgetKey)
    {
        return string.Equals(widgetKey, WidgetKeys.OptionTQuote, StringComparison.OrdinalIgnoreCase);
    }

    public void PublishTime(Guid panelId, TimeLinkageParam? param)
    {
        if (TryGetBroadcastContext(panelId, panelLinkageContext => panelLinkageContext.LinkTime, out PanelLinkageContext? context) &&
            param is not null)
        {
            // The incoming parameter is standardized through the panel's context before it is
            // cached per group and broadcast through LinkageManager, so later replays use the same
            // standardized form.
            TimeLinkageParam standardizedParam = context!.ToTimeParam(param);
            _stateCache.SetTime(context.DiyGroupId, standardizedParam);
            LinkageManager.Instance.BroadcastTimeChanged(standardizedParam);
        }
    }

    public void DetachActiveWidget(Guid panelId)
    {
        // The widget is cut off from the shared TradeContext before its handlers are removed. The
        // group id is read before _activeWidgets.Remove, because GetIndexedGroupId returns null
        // once the control is gone.
        if (_activeTradeWidgets.TryGetValue(panelId, out ITradeWidget? tradeWidget))
        {
            tradeWidget.TradeContext = null;
        }

        string? groupId = GetIndexedGroupId(panelId);
        _activeWidgets.Remove(panelId);
        DetachTradeWidget(panelId);
        RemoveFromGroupIndex(panelId, groupId);
    }

    public void Release(Guid panelId)
    {
        if (_activeTradeWidgets.TryGetValue(panelId, out ITradeWidget? tradeWidget))
        {
            tradeWidget.TradeContext = null;
        }

        string? groupId = GetIndexedGroupId(panelId);
        _activeWidgets.Remove(panelId);
        DetachTradeWidget(panelId);
        RemoveFromGroupIndex(panelId, groupId);
        // Unlike DetachActiveWidget, this also drops the context, so a later Sync for the same
        // panel id starts from a fresh PanelLinkageContext.
        _contexts.Remove(panelId);
    }

    private PanelLinkageContext GetOrCreate(Guid panelId)
    {
        // A missing entry and a stored null are handled the same way, so callers always get a
        // non-null context registered under the panel id.
        if (!_contexts.TryGetValue(panelId, out PanelLinkageContext? context) || context is null)
        {
            context = new PanelLinkageContext(panelId);
            _contexts[panelId] = context;
        }

        return context;
    }

    private bool ShouldBroadcast(Guid panelId, Func<PanelLinkageContext, bool> predicate)
    {
        return TryGetBroadcastContext(panelId, predicate, out PanelLinkageContext? _);
    }

    private bool TryGetBroadcastContext(
        Guid panelId,
        Func<PanelLinkageContext, bool> predicate,
        [NotNullWhen(true)] out PanelLinkageContext? context)
    {
        // A context can broadcast only if the predicate accepts it and its group name is
        // non-blank; ungrouped panels are isolated whatever their link flags say.
        if (_contexts.TryGetValue(panelId, out PanelLinkageContext? candidate) &&
            candidate is not null &&
            predicate(candidate) &&
            !string.IsNullOrWhiteSpace(candidate.GroupName))
        {
            context = candidate;
            return true;
        }

        context = null;
        return false;
    }

    private void ApplyCachedStates(PanelLinkageContext context, Control? activeWidget)
    {
        // A null group id becomes an empty string, so the cache lookups below still run without
        // throwing.
        string groupId = context.DiyGroupId ?? string.Empty;

        _groupTradeContexts.TryGetValue(groupId, out TradeContext? sharedTradeContext);
        LinkageControlResolver.TryResolve<ITradeWidget>(activeWidget, out ITradeWidget? tradeWidget);
        // The shared TradeContext is used only when the control is a trade widget and its group
        // already has a context. Otherwise the widget is driven directly.
        bool useSharedTradeContext = tradeWidget is not null && sharedTradeContext is not null;
        if (_stateCache.TryGetAccount(groupId, out BrokerAccount? account))
        {
            if (useSharedTradeContext)
            {
                // The cached account goes into the shared context only if the trade service still
                // knows it, so a removed account is not restored.
                if (ResolveLiveAccount(account) is not null)
                {
                    sharedTradeContext!.CurrentAccount = account;
                }
            }
            else if (tradeWidget is not null)
            {
                // Without a shared context the account switch runs asynchronously and is not
                // awaited; ApplyCachedAccountAsync rechecks the widget itself.
                _ = ApplyCachedAccountAsync(context.PanelId, tradeWidget, account);
            }
        }

        if (context.LinkSecurity && _stateCache.TryGetSecurity(groupId, out Security? security))
        {
            if (useSharedTradeContext)
            {
                Code_F? code = ConvertSecurityToCode(security!);
                if (code is not null && !code.IsBad)
                {
                    _isBroadcastingFromExternal = true;
                    try
                    {
                        sharedTradeContext!.CurrentContract = code;
                    }
                    finally
                    {
                        _isBroadcastingFromExternal = false;
                    }
                }
            }
            else
            {
                TryApplySecurityToWidget(activeWidget, security!, SecuritySelectionSource.Both);
            }
        }
        else if (context.LinkSecurity)
        {
            // A security-linked group with nothing cached yet asks for a default contract to be
            // seeded.
            EnsureDefaultSecuritySeed(context);
        }

        if (context.LinkTime &&
            _stateCache.TryGetTime(groupId, out TimeLinkageParam? param) &&
            LinkageControlResolver.TryResolve<ITimeLinkage>(activeWidget, out ITimeLinkage? timeLinkage))
        {
            // Time is replayed only to controls that resolve to ITimeLinkage, converted through
            // this panel's context.
            timeLinkage!.OnTimeChanged(context.ToTimeParam(param!));
        }
    }

    private void EnsureDefaultSecuritySeed(PanelLinkageContext context)
    {
        string groupId = context.DiyGroupId ?? string.Empty;
        // Blank groups and groups that already have a cached security are never seeded.
        if (string.IsNullOrWhiteSpace(groupId) || _stateCache.TryGetSecurity(groupId, out _))
        {
            return;
        }

        lock (_defaultSecuritySeedLock)
        {
            // HashSet.Add returns false when a seed for this group is already running, so each
            // group has at most one seed in flight; SeedDefaultSecurityAsync removes the entry
            // when it finishes.
            if (!_defaultSecuritySeedGroups.Add(groupId))
            {
                return;
            }
        }

        _ = SeedDefaultSecurityAsync(context.PanelId, groupId);
    }

    private async Task SeedDefaultSecurityAsync(Guid panelId, string groupId)
    {
        Security? defaultSecurity;
        try
        {
            IReadOnlyList<Security> candidates = await MainContractClass.Getinstance()
                .GetCacheMainContractSecutiry()
                .ConfigureAwait(false);
            // The first good candidate is taken. An empty or all-bad list falls back to
            // BadSecurity, and the method then returns without publishing.
            defaultSecurity = candidates.FirstOrDefault(Security.IsGood) ?? Security.BadSecurity;
            if (Security.IsNullOrBad(defaultSecurity))
            {
                return;
            }

            // The publish runs back on the UI thread after the off-thread await. Every condition
            // is checked again there because the group, the panel or the cache may have changed
            // while the load was running.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_stateCache.TryGetSecurity(groupId, out _) ||
                    !_activeWidgets.ContainsKey(panelId) ||
                    !_contexts.TryGetValue(panelId, out PanelLinkageContext? currentContext) ||
                    currentContext is null ||
                    currentContext.DiyGroupId != groupId ||
                    !currentContext.LinkSecurity ||
                    GroupHasOptionTargetChart(groupId))
                {
                    return;
                }

                PublishSecurityFromPage(
                    panelId,
                    defaultSecurity,
                    SecuritySelectionSource.DefaultContract);
            });
        }
        catch (Exception ex)
        {
            // Failures are only logged; the finally block still clears the in-flight marker so a
            // later ApplyCachedStates can seed the group again.
            LogHelper.Quote.LogError(
                $"[{nameof(PanelLinkageController)}] Seed default security failed, panelId={panelId}, groupId={groupId}: {ex}");
        }
        finally
        {
            lock (_defaultSecuritySeedLock)
            {
                _defaultSecuritySeedGroups.Remove(groupId);
            }
        }
    }

    private bool GroupHasOptionTargetChart(string? groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId) ||
            !_groupPanels.TryGetValue(groupId, out HashSet<Guid>? panelIds))
        {
            return false;
        }

        foreach (Guid panelId in panelIds)
        {
            // Checks the widget key of every indexed panel in the group, ignoring case; panels
            // without a context are skipped.
            if (_contexts.TryGetValue(panelId, out PanelLinkageContext? context) &&
                context is not null &&
                string.Equals(
                    context.WidgetKey,
                    WidgetKeys.OptionTargetTrendChart,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private async Task ApplyCachedAccountAsync(
        Guid panelId,
        ITradeWidget tradeWidget,
        BrokerAccount? account)
    {
        if (tradeWidget is null || account is null)
        {
            return;
        }

        // Skips the switch when the widget already uses an equal account or the trade service no
        // longer knows the account.
        if (tradeWidget.CurrentAccount?.Equals(account) == true)
        {
            return;
        }

        BrokerAccount? liveAccount = ResolveLiveAccount(account);
        if (liveAccount is null)
        {
            return;
        }

        // The widget must still be the one attached to this panel; if Sync replaced it meanwhile,
        // the stale widget is left alone.
        if (!_activeTradeWidgets.TryGetValue(panelId, out ITradeWidget? currentTradeWidget) ||
            !ReferenceEquals(currentTradeWidget, tradeWidget))
        {
            return;
        }

        try
        {
            await tradeWidget.SwitchAccountAsync(liveAccount);

            if (!_activeTradeWidgets.TryGetValue(panelId, out ITradeWidget? latestTradeWidget) ||
                !ReferenceEquals(latestTradeWidget, tradeWidget))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            // Errors from the switch are logged and not rethrown, because callers discard the
            // returned task.
            LogHelper.Quote.LogError($"[{nameof(PanelLinkageController)}] Apply cached account failed, panelId={panelId}: {ex}");
        }
    }

    private void AttachTradeWidget(Guid panelId, ITradeWidget? tradeWidget)
    {
        // Syncing the same widget instance again keeps its existing subscriptions, so handlers are
        // not added twice.
        if (_activeTradeWidgets.TryGetValue(panelId, out ITradeWidget? currentTradeWidget) &&
            ReferenceEquals(currentTradeWidget, tradeWidget))
        {
            return;
        }

        DetachTradeWidget(panelId);
        if (tradeWidget is null)
        {
            return;
        }

        // The handlers capture the panel id so events can be mapped back to the panel's context;
        // they are stored so DetachTradeWidget can remove exactly these delegates.
        Action<BrokerAccount?> accountChanged = account =>
            PublishTradeAccountAsync(panelId, account);
        Action<BrokerAccount> accountRemoved = account =>
            HandleTradeAccountRemovedAsync(panelId, account);

        tradeWidget.AccountChanged += accountChanged;
        tradeWidget.AccountRemoved += accountRemoved;
        _activeTradeWidgets[panelId] = tradeWidget;
        _tradeAccountChangedHandlers[panelId] = accountChanged;
        _tradeAccountRemovedHandlers[panelId] = accountRemoved;
    }

    private void DetachTradeWidget(Guid panelId)
    {
        if (_activeTradeWidgets.TryGetValue(panelId, out ITradeWidget? tradeWidget))
        {
            if (_tradeAccountChangedHandlers.TryGetValue(panelId, out Action<BrokerAccount?>? accountChanged))
            {
                tradeWidget.AccountChanged -= accountChanged;
            }

            if (_tradeAccountRemovedHandlers.TryGetValue(panelId, out Action<BrokerAccount>? accountRemoved))
            {
                tradeWidget.AccountRemoved -= accountRemoved;
            }
        }

        // All three entries are removed even when no widget was stored, keeping the dictionaries
        // consistent with one another.
        _activeTradeWidgets.Remove(panelId);
        _tradeAccountChangedHandlers.Remove(panelId);
        _tradeAccountRemovedHandlers.Remove(panelId);
    }

    private void PublishTradeAccountAsync(Guid panelId, BrokerAccount? account)
    {
        // A widget's account change is cached for its group only when the account is non-null and
        // the panel has a named group; it is replayed by ApplyCachedStates.
        if (account is null ||
            !_contexts.TryGetValue(panelId, out PanelLinkageContext? context) ||
            context is null ||
            string.IsNullOrWhiteSpace(context.GroupName))
        {
            return;
        }

        _stateCache.SetAccount(context.DiyGroupId, account);
    }

    private void HandleTradeAccountRemovedAsync(Guid panelId, BrokerAccount removedAccount)
    {
        if (removedAccount is null ||
            !_contexts.TryGetValue(panelId, out PanelLinkageContext? context) ||
            context is null ||
            string.IsNullOrWhiteSpace(context.GroupName))
        {
            return;
        }

        // The shared context's account is cleared only when it equals the removed account; other
        // panels' accounts and the cached group account are not touched.
        if (_groupTradeContexts.TryGetValue(context.DiyGroupId, out TradeContext? sharedTradeContext) &&
            sharedTradeContext.CurrentAccount?.Equals(removedAccount) == true)
        {
            sharedTradeContext.CurrentAccount = null;
        }
    }

    private IEnumerable<Guid> EnumerateGroupPanelIds(string groupId)
    {
        // Yields lazily from the live set, so the group's membership must not change while a
        // caller is still enumerating.
        if (!_groupPanels.TryGetValue(groupId, out HashSet<Guid>? panelIds))
        {
            yield break;
        }

        foreach (Guid panelId in panelIds)
        {
            yield return panelId;
        }
    }

    private static BrokerAccount? ResolveLiveAccount(BrokerAccount? account)
    {
        if (account is null)
        {
            return null;
        }

        // The account is returned only if the trade service is registered and its caller manager
        // reports the account as existing; a missing service gives null.
        ITrade? tradeService = ServiceLocator.GetService<ITrade>();
        bool exists = tradeService?.TradeCallerManagerService?.Exists(account) == true;
        return exists ? account : null;
    }

    private IEnumerable<Control> EnumerateGroupWidgets(string groupId)
    {
        if (!_groupPanels.TryGetValue(groupId, out HashSet<Guid>? panelIds))
        {
            yield break;
        }

        foreach (Guid panelId in panelIds)
        {
            if (_activeWidgets.TryGetValue(panelId, out Control? activeWidget))
            {
                yield return activeWidget;
            }
        }
    }

    private void UpdateGroupIndex(Guid panelId, string? oldGroupId, PanelLinkageContext context, Control? activeWidget)
    {
        string? newGroupId = GetIndexedGroupId(context, activeWidget is not null);
        // The group ids are compared ordinally, and an unchanged group is a no-op. Otherwise the
        // panel leaves the old group first, which can release that group's TradeContext, and then
        // joins the new one if it has a non-blank id.
        if (string.Equals(oldGroupId, newGroupId, StringComparison.Ordinal))
        {
            return;
        }

        RemoveFromGroupIndex(panelId, oldGroupId);

        if (!string.IsNullOrWhiteSpace(newGroupId))
        {
            if (!_groupPanels.TryGetValue(newGroupId, out HashSet<Guid>? panelIds))
            {
                panelIds = new HashSet<Guid>();
                _groupPanels[newGroupId] = panelIds;
            }

            panelIds.Add(panelId);
        }
    }

    private void RemoveFromGroupIndex(Guid panelId, string? groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId) ||
            !_groupPanels.TryGetValue(groupId, out HashSet<Guid>? panelIds))
        {
            return;
        }

        panelIds.Remove(panelId);
        // The last panel leaving empties the set, which removes the group entry and tears down the
        // group's shared trading state.
        if (panelIds.Count == 0)
        {
            _groupPanels.Remove(groupId);
            ReleaseGroupTradeContext(groupId);
        }
    }

    private void ReleaseGroupTradeContext(string? groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return;
        }

        if (_groupTradeContexts.TryGetValue(groupId, out TradeContext? tradeContext))
        {
            // The stored handlers are unsubscribed before the context is removed from the manager,
            // so a released context no longer calls back into this controller.
            if (_groupContractHandlers.TryGetValue(groupId, out Action<Code_F?>? contractHandler))
            {
                tradeContext.ContractChanged -= contractHandler;
            }

            if (_groupAccountHandlers.TryGetValue(groupId, out Action<BrokerAccount?>? accountHandler))
            {
                tradeContext.AccountChanged -= accountHandler;
            }

            _tradeContextManager.RemoveGroup(tradeContext);
            _groupTradeContexts.Remove(groupId);
        }

        _groupContractHandlers.Remove(groupId);
        _groupAccountHandlers.Remove(groupId);
        // The group's account scope and the restore security are cleared as well, so a later group
        // with the same id starts empty.
        ServiceLocator
            .TryGetService<ITradeLineAccountScope>()
            ?.ClearGroup(groupId);
        _optionTabRestoreSecurities.Remove(groupId);
    }

    private string? GetIndexedGroupId(Guid panelId)
    {
        // Returns null for panels that have no context or no mounted control, which matches when
        // UpdateGroupIndex would have added them.
        return _contexts.TryGetValue(panelId, out PanelLinkageContext? context) &&
               context is not null &&
               _activeWidgets.ContainsKey(panelId)
            ? GetIndexedGroupId(context, true)
            : null;
    }

    private static string? GetIndexedGroupId(PanelLinkageContext? context, bool hasActiveWidget)
    {
        // Example: GroupName "A" with a control mounted gives DiyGroupId. A blank GroupName, or no
        // control, gives null, meaning the panel is not indexed.
        return context is not null && hasActiveWidget && !string.IsNullOrWhiteSpace(context.GroupName)
            ? context.DiyGroupId
            : null;
    }

    private void AssignGroupTradeContext(DiyLayoutNode node, ITradeWidget? tradeWidget)
    {
        if (tradeWidget is null || string.IsNullOrWhiteSpace(node.GroupName))
        {
            return;
        }

        // Reads the group id from the context that Sync has just refreshed; only named groups with
        // a non-blank id get a shared TradeContext.
        string groupId = GetOrCreate(node.PanelId).DiyGroupId;
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return;
        }

        TradeContext tradeContext = GetOrCreateGroupTradeContext(groupId, node.GroupName);
        tradeWidget.TradeContext = tradeContext;

        // The first trade widget that brings an account sets the group's account when the shared
        // context has none yet, and that account is cached for replay.
        if (tradeContext.CurrentAccount is null && tradeWidget.CurrentAccount is not null)
        {
            tradeContext.CurrentAccount = tradeWidget.CurrentAccount;
            _stateCache.SetAccount(groupId, tradeWidget.CurrentAccount);
        }
    }

    private TradeContext GetOrCreateGroupTradeContext(string groupId, string groupName)
    {
        if (_groupTradeContexts.TryGetValue(groupId, out TradeContext? tradeContext))
        {
            return tradeContext;
        }

        // A new context is created only when the group id has none. The handlers are stored so
        // ReleaseGroupTradeContext can detach them, and the initial account is published to the
        // account scope at once.
        tradeContext = _tradeContextManager.CreateGroup(groupName);
        _groupTradeContexts[groupId] = tradeContext;

        Action<Code_F?> contractHandler = code => OnGroupTradeContextContractChanged(groupId, code);
        tradeContext.ContractChanged += contractHandler;
        _groupContractHandlers[groupId] = contractHandler;

        Action<BrokerAccount?> accountHandler = account =>
            PublishGroupTradeLineAccount(groupId, account);
        tradeContext.AccountChanged += accountHandler;
        _groupAccountHandlers[groupId] = accountHandler;
        PublishGroupTradeLineAccount(groupId, tradeContext.CurrentAccount);

        return tradeContext;
    }

    private static void PublishGroupTradeLineAccount(string groupId, BrokerAccount? account)
    {
        // No call is made when no ITradeLineAccountScope service is registered.
        ServiceLocator
            .TryGetService<ITradeLineAccountScope>()
            ?.SetGroupAccount(groupId, account);
    }

    private void OnGroupTradeContextContractChanged(string groupId, Code_F? code)
    {
        // Ignores changes this controller caused itself, as well as null or bad codes; only
        // changes raised from inside the TradeContext are turned into a security broadcast.
        if (_isBroadcastingFromExternal || code is null || code.IsBad)
        {
            return;
        }

        Security security = QuerySupport.ConvertSymbolToSecurity(code.InstrumentId, code.Exchange);
        if (security is null || Security.IsNullOrBad(security))
        {
            return;
        }

        _stateCache.SetSecurity(groupId, security);
        // No panel is excluded here, and trade widgets are skipped because they already hold the
        // new contract.
        BroadcastSecurityToNonTradeWidgets(
            groupId,
            security,
            SecuritySelectionSource.TradeContext);
        NotifySecuritySelectionChanged(security);
    }

    private void NotifySecuritySelectionChanged(Security security)
    {
        try
        {
            // One failing subscriber is logged instead of interrupting the publish that raised the
            // event.
            SecuritySelectionChanged?.Invoke(security);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"[{nameof(PanelLinkageController)}] Security selection subscriber failed: security={security}, error={ex}");
        }
    }

    private void BroadcastSecurityToNonTradeWidgets(
        string groupId,
        Security security,
        SecuritySelectionSource selectionSource,
        Guid? excludePanelId = null)
    {
        foreach (Guid panelId in EnumerateGroupPanelIds(groupId))
        {
            // Inactive panels and controls that resolve to ITradeWidget are skipped; only the
            // remaining widgets get the security directly.
            if (excludePanelId.HasValue && panelId == excludePanelId.Value)
            {
                continue;
            }

            if (_activeWidgets.TryGetValue(panelId, out Control? widget) &&
                !LinkageControlResolver.TryResolve<ITradeWidget>(widget, out _))
            {
                TryApplySecurityToWidget(widget, security, selectionSource);
            }
        }
    }

    private static Code_F? ConvertSecurityToCode(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return null;
        }

        // The security is first normalized. Its code is then looked up in the quote contract infos
        // by symbol and market, ignoring case, and by symbol alone as a fallback.
        Security tradeContextSecurity = NormalizeTradeContextSecurity(security);

        string instrumentId = tradeContextSecurity.Code?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(instrumentId))
        {
            return null;
        }

        string marketCode = tradeContextSecurity.Market?.ToString() ?? string.Empty;
        ContractInfo? contract = QuerySupport.ContractInfosFromQuotes?
            .FirstOrDefault(c => string.Equals(c.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(c.MarketCode, marketCode, StringComparison.OrdinalIgnoreCase));

        contract ??= QuerySupport.ContractInfosFromQuotes?
            .FirstOrDefault(c => string.Equals(c.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase));

        // Example: code "X" on market M with no matching contract info gives Code_F("X", M). A
        // match gives Code_F built from the contract's own Symbol and Exchange.
        if (contract is null)
        {
            return new Code_F(instrumentId, tradeContextSecurity.Market);
        }

        return new Code_F(contract.Symbol, contract.Exchange);
    }

    private static Security NormalizeTradeContextSecurity(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return security;
        }

        // When IsForbidFutOrder returns true the original security is kept; otherwise the resolved
        // security it outputs is used for the trade context.
        return SecurityHelper.IsForbidFutOrder(security, out Security resolved)
            ? security
            : resolved;
    }
}
