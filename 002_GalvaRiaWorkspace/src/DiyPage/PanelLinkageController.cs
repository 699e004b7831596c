/*
 * Keeps dashboard panels that share a group name in step on security, time and trading account.
 * Each `Sync` call records a panel's layout node in a per-panel context and indexes the panel
 * under its group id while it has a widget. Trade widgets in a group share one `TradeContext`, and
 * other widgets get securities through selection receivers. Group state is written to
 * `LinkageStateCache`, so widgets that attach later get it through `ApplyCachedStates`. A group
 * left without a security gets a default one from a cancellable background request that is checked
 * again on the UI thread before it publishes. Most state is plain dictionaries used from the UI
 * thread, except the seed requests, which sit behind a lock.
 */
using Avalonia.Controls;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Linkage;
using GalvaRia.Business.TradeLink;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Interface.Trade;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeContext = GalvaRia.Business.TradeLink.TradeContext;

namespace GalvaRia.Workspace.DiyPage
{
    public sealed class PanelLinkageController
    {
        /// <summary>
        /// Per-panel linkage settings, kept while the panel's widget is swapped or detached and
        /// dropped only by `Release`.
        /// </summary>
        private readonly Dictionary<Guid, PanelLinkageContext> _contexts = new();
        /// <summary>
        /// The control each panel shows now. A panel counts as active, and can be in the group
        /// index, only while it has an entry here.
        /// </summary>
        private readonly Dictionary<Guid, Control> _activeWidgets = new();
        /// <summary>
        /// The trade widget each panel shows, with the handler delegates subscribed to it, kept so
        /// those same delegates can be unsubscribed later.
        /// </summary>
        private readonly Dictionary<Guid, ITradeWidget> _activeTradeWidgets = new();
        private readonly Dictionary<Guid, Action<BrokerAccount>> _tradeAccountChangedHandlers = new();
        private readonly Dictionary<Guid, Action<BrokerAccount>> _tradeAccountRemovedHandlers = new();
        /// <summary>
        /// Group id to active panels with a non-blank group name. An empty set is removed at once,
        /// and removing it releases the group's `TradeContext`.
        /// </summary>
        private readonly Dictionary<string, HashSet<Guid>> _groupPanels = new();
        /// <summary>
        /// Guards `_defaultSecuritySeedRequests`, which the seed task's continuations also read and
        /// change.
        /// </summary>
        private readonly object _defaultSecuritySeedLock = new();
        /// <summary>
        /// At most one pending default-seed request per group id. Whoever removes a request from
        /// here cancels or disposes its token source.
        /// </summary>
        private readonly Dictionary<string, DefaultSecuritySeedRequest> _defaultSecuritySeedRequests = new(StringComparer.Ordinal);
        /// <summary>
        /// The last security published, cached or synced from any group. It is not tracked per
        /// group and stays `BadSecurity` until a first publish.
        /// </summary>
        private Security _mostRecentlyPublishedSecurity = Security.BadSecurity;
        /// <summary>
        /// Per group, the security that was current before an OptionTQuote panel first switched the
        /// group to an option. It is used to restore that security when the panel leaves the option
        /// tab.
        /// </summary>
        private readonly Dictionary<string, Security> _optionTabRestoreSecurities = new(StringComparer.Ordinal);
        private readonly LinkageCapabilityResolver _capabilityResolver;
        private readonly LinkageBindingAdapter _bindingAdapter;
        private readonly LinkageStateCache _stateCache;
        private readonly DefaultSecuritySeedPolicy _defaultSecuritySeedPolicy;
        private readonly TradeContextManager _tradeContextManager = new();
        /// <summary>
        /// Raised after each security published through `PublishSecurityCore` or taken from a group
        /// trade context.
        /// </summary>
        internal event Action<Security> SecuritySelectionChanged;
        /// <summary>
        /// One shared `TradeContext` per group id that holds trade widgets. The handler maps below
        /// hold the delegates subscribed to it, so they can be removed on release.
        /// </summary>
        private readonly Dictionary<string, TradeContext> _groupTradeContexts = new();
        private readonly Dictionary<string, Action<Code_F>> _groupContractHandlers = new();
        /// <summary>
        /// Groups whose current security came from ReferenceNavigation. For these the cached
        /// security is not pushed into the trade context's contract.
        /// </summary>
        private readonly HashSet<string> _referenceNavigationGroups = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Action<BrokerAccount>> _groupAccountHandlers = new();
        /// <summary>
        /// Set while this class writes `CurrentContract`, so the contract-change handler ignores
        /// changes it caused itself instead of re-broadcasting them.
        /// </summary>
        private bool _isBroadcastingFromExternal;

        public PanelLinkageController(
            LinkageCapabilityResolver capabilityResolver,
            LinkageBindingAdapter bindingAdapter,
            LinkageStateCache stateCache,
            DefaultSecuritySeedPolicy defaultSecuritySeedPolicy = null)
        {
            _capabilityResolver = capabilityResolver;
            _bindingAdapter = bindingAdapter;
            _stateCache = stateCache;
            // Without a policy from the caller, only the main-contract fallback delegate is given.
            // It awaits the cached main-contract list and throws if cancellation was requested
            // meanwhile.
            _defaultSecuritySeedPolicy = defaultSecuritySeedPolicy ?? new DefaultSecuritySeedPolicy(
                null,
                null,
                async cancellationToken =>
                {
                    var securities = await MainContractClass.Getinstance()
                        .GetCacheMainContractSecutiry()
                        .ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    return securities;
                },
                null);
        }

        /// <summary>
        /// Records the node's linkage settings and wires the panel's current widget into its group;
        /// a null widget detaches the panel. Returns the panel's updated context.
        /// </summary>
        public PanelLinkageContext Sync(int layoutScopeHashCode, DiyLayoutNode node, Control activeWidget = null)
        {
            var context = GetOrCreate(node.PanelId);
            // The old group id must be read before the context fields change. It counts only if
            // the panel had an active widget, because inactive panels are not in the group index.
            var oldGroupId = GetIndexedGroupId(context, _activeWidgets.ContainsKey(node.PanelId));

            context.LayoutScopeHashCode = layoutScopeHashCode;
            context.DiyContainerHashCode = LinkageIdentityHelper.ToDeterministicInt(node.PanelId);
            context.GroupName = node.GroupName ?? string.Empty;
            context.GroupType = node.GroupType;
            context.LinkSecurity = node.IsLinkSecurity;
            context.LinkTime = node.IsLinkTime;
            context.WidgetKey = node.WidgetKey ?? string.Empty;

            // A pending seed for this panel targets its old group, so it is cancelled when the
            // group id changes. The new id is coalesced to empty, so a null old id also counts as
            // a change.
            var nextGroupId = GetIndexedGroupId(context, activeWidget is not null) ?? string.Empty;
            if (!string.Equals(oldGroupId, nextGroupId, StringComparison.Ordinal))
            {
                CancelDefaultSecuritySeed(node.PanelId);
            }

            LinkageControlResolver.TryResolve(activeWidget, out ITradeWidget tradeWidget);
            // The trade widget is attached before the group context is assigned.
            // `AttachTradeWidget` leaves the same instance alone and detaches a replaced one, so
            // handlers are never subscribed twice.
            AttachTradeWidget(node.PanelId, tradeWidget);
            AssignGroupTradeContext(node, tradeWidget);

            if (activeWidget is not null)
            {
                _activeWidgets[node.PanelId] = activeWidget;
                // The group index is updated before cached state is applied, so the group's other
                // panels can be found while seeding.
                _bindingAdapter.Bind(activeWidget, context);
                UpdateGroupIndex(node.PanelId, oldGroupId, context, activeWidget);
                ApplyCachedStates(context, activeWidget);
            }
            else
            {
                _activeWidgets.Remove(node.PanelId);
                DetachTradeWidget(node.PanelId);
                UpdateGroupIndex(node.PanelId, oldGroupId, context, activeWidget: null);
            }

            // The panel left a non-blank group. That group may have lost the panel whose seed was
            // just cancelled, so a remaining linked panel is asked to seed it.
            if (!string.IsNullOrWhiteSpace(oldGroupId) && !string.Equals(oldGroupId, nextGroupId, StringComparison.Ordinal))
            {
                EnsureDefaultSecuritySeedForGroup(oldGroupId);
            }

            return context;
        }

        public PanelCapabilities ResolveCapabilities(Control activeWidget)
        {
            return _capabilityResolver.Resolve(activeWidget);
        }

        public bool SupportsSecuritySearch(Control activeWidget)
        {
            return _capabilityResolver.SupportsSecuritySearch(activeWidget);
        }

        /// <summary>
        /// True if any distinct selection receiver in the widget accepts this source. Nothing is
        /// applied.
        /// </summary>
        public bool CanApplySecurityToWidget(
            Control activeWidget,
            SecuritySelectionSource selectionSource = SecuritySelectionSource.All)
        {
            return LinkageControlResolver
                .ResolveAll<ISecuritySelectionReceiver>(activeWidget)
                .Distinct()
                .Any(receiver => receiver.CanApplySecuritySelection(selectionSource));
        }

        /// <summary>
        /// Tries each distinct receiver in turn and stops at the first that both accepts the source
        /// and applies the security. Returns false for a null or bad security, or if no receiver
        /// took it.
        /// </summary>
        public bool TryApplySecurityToWidget(
            Control activeWidget,
            Security security,
            SecuritySelectionSource selectionSource = SecuritySelectionSource.All)
        {
            if (Security.IsNullOrBad(security))
            {
                return false;
            }

            // `ToList` takes a snapshot, so receivers that change the control tree while applying
            // do not disturb the loop.
            foreach (var receiver in LinkageControlResolver
                .ResolveAll<ISecuritySelectionReceiver>(activeWidget)
                .Distinct()
                .ToList())
            {
                if (receiver.CanApplySecuritySelection(selectionSource) &&
                    receiver.TryApplySecuritySelection(security, selectionSource))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A panel whose widget has the `None` selection role never broadcasts its security.
        /// Otherwise it needs `LinkSecurity` and a non-blank group name.
        /// </summary>
        public bool ShouldBroadcastSecurity(Guid panelId)
        {
            if (IsSecurityLinkageOptOutWidget(panelId))
            {
                return false;
            }

            return ShouldBroadcast(panelId, context => context.LinkSecurity);
        }

        /// <summary>
        /// Returns the last published security from any group, not the caller's group. It is false
        /// until a good security has been published.
        /// </summary>
        public bool TryGetCurrentSecurity(out Security security)
        {
            security = _mostRecentlyPublishedSecurity;
            return Security.IsGood(security);
        }

        private bool IsSecurityLinkageOptOutWidget(Guid panelId)
        {
            // An inactive panel is not treated as opted out here. `ShouldBroadcast` then decides
            // from its context alone.
            if (!_activeWidgets.TryGetValue(panelId, out var activeWidget))
            {
                return false;
            }

            return LinkageControlResolver
                .ResolveAll<Widget>(activeWidget)
                .Distinct()
                .Any(linkageWidget => linkageWidget.SecuritySelectionRole == SecuritySelectionRole.None);
        }

        public bool ShouldBroadcastTime(Guid panelId)
        {
            return ShouldBroadcast(panelId, context => context.LinkTime);
        }

        /// <summary>
        /// The publishing panel is excluded from the broadcast because the security came from its
        /// own widget.
        /// </summary>
        public void PublishSecurity(
            Guid panelId,
            Security security,
            SecuritySelectionSource selectionSource = SecuritySelectionSource.CodeEntryCommitted)
        {
            PublishSecurityCore(panelId, security, panelId, selectionSource);
        }

        /// <summary>
        /// Nothing is excluded, so the panel that publishes also receives the security. Page sync
        /// and default seeding use this path.
        /// </summary>
        public void PublishSecurityFromPage(
            Guid panelId,
            Security security,
            SecuritySelectionSource selectionSource = SecuritySelectionSource.PageSync)
        {
            PublishSecurityCore(panelId, security, null, selectionSource);
        }

        /// <summary>
        /// Clears the security of the source panel's group. Only non-trade widgets that can clear
        /// themselves are cleared, and the source panel is skipped because it started the clear.
        /// </summary>
        internal void ClearGroupSecurity(Guid sourcePanelId)
        {
            if (!_contexts.TryGetValue(sourcePanelId, out var context) || !context.LinkSecurity)
            {
                return;
            }

            // Every pending seed is cancelled, not only this group's, so no seed refills the group
            // just after the clear.
            CancelPendingDefaultSecuritySeeds();
            // The global last security is reset only if it is the one removed. A newer security
            // from another group is kept.
            if (_stateCache.RemoveSecurity(context.DiyGroupId, out var removedSecurity) &&
                _mostRecentlyPublishedSecurity == removedSecurity)
            {
                _mostRecentlyPublishedSecurity = Security.BadSecurity;
            }

            _optionTabRestoreSecurities.Remove(context.DiyGroupId);
            _referenceNavigationGroups.Remove(context.DiyGroupId);
            foreach (var panelId in EnumerateGroupPanelIds(context.DiyGroupId))
            {
                if (panelId == sourcePanelId ||
                    !_activeWidgets.TryGetValue(panelId, out var activeWidget) ||
                    LinkageControlResolver.TryResolve(activeWidget, out ITradeWidget _) ||
                    !LinkageControlResolver.TryResolve(activeWidget, out ISecuritySelectionClearable clearable))
                {
                    continue;
                }

                clearable.ClearSecuritySelection();
            }
        }

        /// <summary>
        /// Runs when a panel switches away from OptionTQuote to another widget. If the group still
        /// holds an option other than the one saved before the option tab took over, the saved
        /// security is published again to the whole group. Returns true only when it publishes.
        /// </summary>
        public bool RestoreSecurityAfterLeavingOptionTab(DiyLayoutNode node, string previousWidgetKey, string nextWidgetKey)
        {
            if (node is null ||
                !IsOptionTQuoteWidget(previousWidgetKey) ||
                IsOptionTQuoteWidget(nextWidgetKey) ||
                !TryGetBroadcastContext(node.PanelId, context => context.LinkSecurity, out var context))
            {
                return false;
            }

            // The saved security exists only if an OptionTQuote panel in this group switched it to
            // an option. See `CaptureOptionTabRestoreSecurity`.
            if (!_optionTabRestoreSecurities.TryGetValue(context.DiyGroupId, out var restoreSecurity) ||
                Security.IsNullOrBad(restoreSecurity))
            {
                return false;
            }

            // Only restores while the group still holds an option that differs from the saved one.
            // If the user already picked a non-option or the saved security, nothing is done.
            if (!_stateCache.TryGetSecurity(context.DiyGroupId, out var currentSecurity) ||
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
                SecuritySelectionSource.RestoreAfterLeavingOptionTab);
            return true;
        }

        /// <summary>
        /// Shared publish path. It captures the restore point, updates the cache and global last
        /// security, syncs the group's trade context, then pushes to non-trade widgets and notifies
        /// subscribers. It does nothing for a panel without security linkage or group name, or for
        /// a null or bad security.
        /// </summary>
        private void PublishSecurityCore(
            Guid panelId,
            Security security,
            Guid? excludePanelId,
            SecuritySelectionSource selectionSource)
        {
            if (!TryGetBroadcastContext(panelId, panelLinkageContext => panelLinkageContext.LinkSecurity, out var context) ||
                Security.IsNullOrBad(security))
            {
                return;
            }

            // Must run before `SetSecurity`, because it reads the group's cached security as the
            // value to restore.
            CaptureOptionTabRestoreSecurity(context, security);
            _stateCache.SetSecurity(context.DiyGroupId, security);
            _mostRecentlyPublishedSecurity = security;
            // ReferenceNavigation marks the group so that the trade context keeps its contract. The
            // group's cached security is also not pushed into the trade context later when widgets
            // attach.
            if (selectionSource == SecuritySelectionSource.ReferenceNavigation)
            {
                _referenceNavigationGroups.Add(context.DiyGroupId);
            }
            else
            {
                _referenceNavigationGroups.Remove(context.DiyGroupId);
            }

            // Trade widgets get the new security through the shared context's contract, not
            // through selection receivers. A security that does not convert to a good code leaves
            // the contract unchanged.
            if (selectionSource != SecuritySelectionSource.ReferenceNavigation &&
                _groupTradeContexts.TryGetValue(context.DiyGroupId, out var tradeContext))
            {
                var code = ConvertSecurityToCode(security);
                if (code is not null && !code.IsBad)
                {
                    _isBroadcastingFromExternal = true;
                    try
                    {
                        tradeContext.CurrentContract = code;
                    }
                    finally
                    {
                        _isBroadcastingFromExternal = false;
                    }
                }
            }

            BroadcastSecurityToNonTradeWidgets(
                context.DiyGroupId,
                security,
                selectionSource,
                excludePanelId);
            NotifySecuritySelectionChanged(security);
        }

        /// <summary>
        /// Records a restore point only when an OptionTQuote panel first moves the group from a
        /// good security to a different option. Example: cached A, then the quote panel publishes
        /// option O1, so A is saved. A later O2 keeps A because an entry already exists. A publish
        /// from any other widget key drops the entry.
        /// </summary>
        private void CaptureOptionTabRestoreSecurity(PanelLinkageContext context, Security nextSecurity)
        {
            if (!IsOptionTQuoteWidget(context.WidgetKey))
            {
                _optionTabRestoreSecurities.Remove(context.DiyGroupId);
                return;
            }

            if (Security.IsNullOrBad(nextSecurity) ||
                !nextSecurity.Market.IsOption() ||
                !_stateCache.TryGetSecurity(context.DiyGroupId, out var currentSecurity) ||
                Security.IsNullOrBad(currentSecurity) ||
                currentSecurity == nextSecurity ||
                _optionTabRestoreSecurities.ContainsKey(context.DiyGroupId))
            {
                return;
            }

            _optionTabRestoreSecurities[context.DiyGroupId] = currentSecurity;
        }

        private static bool IsOptionTQuoteWidget(string widgetKey)
        {
            return string.Equals(widgetKey, WidgetKeys.OptionTQuote, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ignored for panels without time linkage or group name, or for a null param. The
        /// converted param is cached for widgets that attach later and broadcast through
        /// `LinkageManager`.
        /// </summary>
        public void PublishTime(Guid panelId, TimeLinkageParam param)
        {
            if (TryGetBroadcastContext(panelId, panelLinkageContext => panelLinkageContext.LinkTime, out var context) && param is not null)
            {
                var timeParam = context.ToTimeParam(param);
                _stateCache.SetTime(context.DiyGroupId, timeParam);
                LinkageManager.Instance.BroadcastTimeChanged(timeParam);
            }
        }

        /// <summary>
        /// Unbinds the panel's widget but keeps its context, so a later `Sync` can reattach it with
        /// the same settings.
        /// </summary>
        public void DetachActiveWidget(Guid panelId)
        {
            CancelDefaultSecuritySeed(panelId);
            if (_activeTradeWidgets.TryGetValue(panelId, out var tradeWidget))
            {
                // The shared context is taken off the widget before it is forgotten, so a detached
                // widget no longer follows the group.
                tradeWidget.TradeContext = null;
            }

            // The group id must be read before the widget is removed. `GetIndexedGroupId` returns
            // null for inactive panels, and the panel would then stay in the index.
            var groupId = GetIndexedGroupId(panelId);
            _activeWidgets.Remove(panelId);
            DetachTradeWidget(panelId);
            RemoveFromGroupIndex(panelId, groupId);
        }

        /// <summary>
        /// Same steps as `DetachActiveWidget`, and it also drops the context, so the panel's
        /// linkage settings are forgotten.
        /// </summary>
        public void Release(Guid panelId)
        {
            CancelDefaultSecuritySeed(panelId);
            if (_activeTradeWidgets.TryGetValue(panelId, out var tradeWidget))
            {
                tradeWidget.TradeContext = null;
            }

            var groupId = GetIndexedGroupId(panelId);
            _activeWidgets.Remove(panelId);
            DetachTradeWidget(panelId);
            RemoveFromGroupIndex(panelId, groupId);
            _contexts.Remove(panelId);
        }

        /// <summary>
        /// A stored null entry is treated as missing and replaced with a new context.
        /// </summary>
        private PanelLinkageContext GetOrCreate(Guid panelId)
        {
            if (_contexts.TryGetValue(panelId, out var context) && context is not null)
            {
                return context;
            }

            context = new PanelLinkageContext(panelId);
            _contexts[panelId] = context;
            return context;
        }

        private bool ShouldBroadcast(Guid panelId, Func<PanelLinkageContext, bool> predicate)
        {
            return TryGetBroadcastContext(panelId, predicate, out _);
        }

        /// <summary>
        /// A context is usable for broadcast only if it exists, passes the predicate and has a
        /// non-blank group name. On failure `context` is set to null.
        /// </summary>
        private bool TryGetBroadcastContext(Guid panelId, Func<PanelLinkageContext, bool> predicate, out PanelLinkageContext context)
        {
            if (_contexts.TryGetValue(panelId, out context) &&
                context is not null &&
                predicate(context) &&
                !string.IsNullOrWhiteSpace(context.GroupName))
            {
                return true;
            }

            context = null;
            return false;
        }

        /// <summary>
        /// Brings a newly attached widget up to the group's cached account, security and time, or
        /// starts a default seed if linked and no security is cached.
        /// </summary>
        private void ApplyCachedStates(PanelLinkageContext context, Control activeWidget)
        {
            var groupId = context.DiyGroupId ?? string.Empty;
            _groupTradeContexts.TryGetValue(groupId, out var groupTradeContext);
            ITradeWidget tradeWidget = null;
            LinkageControlResolver.TryResolve(activeWidget, out tradeWidget);
            // The shared context is used only when the widget is a trade widget and its group
            // already has a context, which `AssignGroupTradeContext` creates earlier in `Sync`.
            var usesGroupTradeContext = tradeWidget is not null && groupTradeContext is not null;

            if (_stateCache.TryGetAccount(groupId, out var account))
            {
                if (usesGroupTradeContext)
                {
                    // A cached account is applied only if the trade service still knows it, so a
                    // removed account is not brought back.
                    if (ResolveLiveAccount(account) is not null)
                    {
                        groupTradeContext.CurrentAccount = account;
                    }
                }
                else if (tradeWidget is not null)
                {
                    // A trade widget without a group context switches its own account. This runs
                    // fire-and-forget, and the async method logs its own failures.
                    _ = ApplyCachedAccountAsync(context.PanelId, tradeWidget, account);
                }
            }

            if (context.LinkSecurity && _stateCache.TryGetSecurity(groupId, out var security))
            {
                _mostRecentlyPublishedSecurity = security;
                // In a ReferenceNavigation group the contract is left alone and the security goes
                // to the widget through its receivers in the else branch.
                if (usesGroupTradeContext && !_referenceNavigationGroups.Contains(groupId))
                {
                    var code = ConvertSecurityToCode(security);
                    if (code is not null && !code.IsBad)
                    {
                        _isBroadcastingFromExternal = true;
                        try
                        {
                            groupTradeContext.CurrentContract = code;
                        }
                        finally
                        {
                            _isBroadcastingFromExternal = false;
                        }
                    }
                }
                else
                {
                    TryApplySecurityToWidget(activeWidget, security);
                }
            }
            else if (context.LinkSecurity)
            {
                EnsureDefaultSecuritySeed(context);
            }

            // The group's cached time is converted for this receiving context before the widget
            // gets it.
            if (context.LinkTime && _stateCache.TryGetTime(groupId, out var timeParam) &&
                LinkageControlResolver.TryResolve(activeWidget, out ITimeLinkage timeLinkage))
            {
                timeLinkage.OnTimeChanged(context.ToTimeParam(timeParam));
            }
        }

        /// <summary>
        /// Takes a snapshot and clears the map under the lock, then cancels and disposes outside
        /// it. The seed tasks' `finally` blocks then find no matching entry and do not dispose
        /// again.
        /// </summary>
        public void CancelPendingDefaultSecuritySeeds()
        {
            DefaultSecuritySeedRequest[] requests;
            lock (_defaultSecuritySeedLock)
            {
                requests = _defaultSecuritySeedRequests.Values.ToArray();
                _defaultSecuritySeedRequests.Clear();
            }

            foreach (var request in requests)
            {
                request.Cancellation.Cancel();
                request.Cancellation.Dispose();
            }
        }

        /// <summary>
        /// Looks the context up again by panel id, which is also how the UI-thread retry re-enters
        /// with the current context.
        /// </summary>
        public void EnsureDefaultSecuritySeed(Guid panelId)
        {
            if (!_contexts.TryGetValue(panelId, out var context) || context is null)
            {
                return;
            }

            EnsureDefaultSecuritySeed(context);
        }

        /// <summary>
        /// Starts at most one background default-seed request for the panel's group. It returns
        /// early if the group already holds a good security, if the panel is inactive or unlinked,
        /// if the group holds an option target chart, or if the policy says the panel is not
        /// current.
        /// </summary>
        private void EnsureDefaultSecuritySeed(PanelLinkageContext context)
        {
            var groupId = context.DiyGroupId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(groupId) || HasValidGroupSecurity(groupId))
            {
                return;
            }

            // Off the UI thread the check is posted at background priority and done there, so the
            // dictionaries and widget state are read on the UI thread only.
            if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => EnsureDefaultSecuritySeed(context.PanelId),
                    Avalonia.Threading.DispatcherPriority.Background);
                return;
            }

            if (!_activeWidgets.ContainsKey(context.PanelId) ||
                !context.LinkSecurity ||
                GroupHasOptionTargetChart(groupId) ||
                !_defaultSecuritySeedPolicy.IsCurrentContext(context.PanelId, groupId))
            {
                return;
            }

            DefaultSecuritySeedRequest request;
            lock (_defaultSecuritySeedLock)
            {
                // Another panel already seeds this group, so a second request is not started.
                if (_defaultSecuritySeedRequests.ContainsKey(groupId))
                {
                    return;
                }

                request = new DefaultSecuritySeedRequest(context.PanelId, context.LayoutScopeHashCode, groupId);
                _defaultSecuritySeedRequests.Add(groupId, request);
            }

            _ = SeedDefaultSecurityAsync(request);
        }

        /// <summary>
        /// Finds a default security and publishes it to the group on the UI thread. Because group
        /// membership can change while this awaits, every precondition is checked again before
        /// writing.
        /// </summary>
        private async Task SeedDefaultSecurityAsync(DefaultSecuritySeedRequest request)
        {
            var usedMainContractFallback = false;
            var candidate = Security.BadSecurity;

            try
            {
                // Primary-list and product fallbacks are tried synchronously first. Only when both
                // fail is the slower main-contract lookup awaited.
                if (!_defaultSecuritySeedPolicy.TryGetPrimaryListSecurity(
                        request.PanelId,
                        request.GroupId,
                        out var primaryListSecurity) &&
                    !_defaultSecuritySeedPolicy.TryGetProductFallbackSecurity(out primaryListSecurity))
                {
                    usedMainContractFallback = true;
                    var fallback = await _defaultSecuritySeedPolicy.GetMainContractFallbackAsync(request.Cancellation.Token)
                        .ConfigureAwait(false);
                    candidate = fallback;
                }

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The request may have been cancelled or replaced meanwhile. The group may
                    // already hold a security, or the panel may have changed layout scope or group
                    // or dropped linkage. Any of these ends the seed quietly.
                    if (request.Cancellation.IsCancellationRequested ||
                        !IsCurrentDefaultSecuritySeedRequest(request) ||
                        HasValidGroupSecurity(request.GroupId) ||
                        !_activeWidgets.ContainsKey(request.PanelId) ||
                        !_contexts.TryGetValue(request.PanelId, out var currentContext) ||
                        currentContext is null ||
                        currentContext.LayoutScopeHashCode != request.LayoutScopeHashCode ||
                        currentContext.DiyGroupId != request.GroupId ||
                        !currentContext.LinkSecurity ||
                        GroupHasOptionTargetChart(request.GroupId) ||
                        !_defaultSecuritySeedPolicy.IsCurrentContext(request.PanelId, request.GroupId))
                    {
                        return;
                    }

                    Security securityToWrite;
                    // Primary-list and product sources are queried again because they may have
                    // changed during the await. The main-contract candidate is used only if that
                    // path was taken and gave a good security.
                    if (_defaultSecuritySeedPolicy.TryGetPrimaryListSecurity(
                            request.PanelId,
                            request.GroupId,
                            out var latestPrimaryListSecurity))
                    {
                        securityToWrite = latestPrimaryListSecurity;
                    }
                    else if (_defaultSecuritySeedPolicy.TryGetProductFallbackSecurity(out var latestProductFallbackSecurity))
                    {
                        securityToWrite = latestProductFallbackSecurity;
                    }
                    else if (usedMainContractFallback && Security.IsGood(candidate))
                    {
                        securityToWrite = candidate;
                    }
                    else
                    {
                        return;
                    }

                    PublishSecurityFromPage(
                        request.PanelId,
                        securityToWrite,
                        SecuritySelectionSource.DefaultSeed);
                });
            }
            catch (Exception ex)
            {
                // Failures after cancellation are expected and not logged.
                if (!request.Cancellation.IsCancellationRequested)
                {
                    LogHelper.Quote.LogError(
                        $"[PanelLinkageController] Seed default security failed, panelId={request.PanelId}, groupId={request.GroupId}: {ex}");
                }
            }
            finally
            {
                // Removes and disposes only if the map still holds this exact request. A cancelled
                // request was already removed and disposed by its canceller, and a newer request
                // for the same group must stay.
                lock (_defaultSecuritySeedLock)
                {
                    if (_defaultSecuritySeedRequests.TryGetValue(request.GroupId, out var currentRequest) &&
                        ReferenceEquals(currentRequest, request))
                    {
                        _defaultSecuritySeedRequests.Remove(request.GroupId);
                        request.Cancellation.Dispose();
                    }
                }
            }
        }

        private bool IsCurrentDefaultSecuritySeedRequest(DefaultSecuritySeedRequest request)
        {
            lock (_defaultSecuritySeedLock)
            {
                // Identity, not group id, decides: a new request for the same group makes an older
                // one stale.
                return _defaultSecuritySeedRequests.TryGetValue(request.GroupId, out var currentRequest) &&
                       ReferenceEquals(currentRequest, request);
            }
        }

        private bool HasValidGroupSecurity(string groupId)
        {
            return _stateCache.TryGetSecurity(groupId, out var security) && Security.IsGood(security);
        }

        /// <summary>
        /// Seeds through the first linked active panel found. One request per group suffices, so
        /// the loop stops there.
        /// </summary>
        private void EnsureDefaultSecuritySeedForGroup(string groupId)
        {
            if (HasValidGroupSecurity(groupId))
            {
                return;
            }

            foreach (var panelId in EnumerateGroupPanelIds(groupId))
            {
                if (_contexts.TryGetValue(panelId, out var context) &&
                    context is not null &&
                    context.LinkSecurity &&
                    _activeWidgets.ContainsKey(panelId))
                {
                    EnsureDefaultSecuritySeed(context);
                    return;
                }
            }
        }

        /// <summary>
        /// Cancels every pending request started by this panel, in any group. Removal happens under
        /// the lock and cancel and dispose happen outside it, as in
        /// `CancelPendingDefaultSecuritySeeds`.
        /// </summary>
        private void CancelDefaultSecuritySeed(Guid panelId)
        {
            DefaultSecuritySeedRequest[] requestsToCancel;
            lock (_defaultSecuritySeedLock)
            {
                requestsToCancel = _defaultSecuritySeedRequests.Values
                    .Where(request => request.PanelId == panelId)
                    .ToArray();
                foreach (var request in requestsToCancel)
                {
                    _defaultSecuritySeedRequests.Remove(request.GroupId);
                }
            }

            foreach (var request in requestsToCancel)
            {
                request.Cancellation.Cancel();
                request.Cancellation.Dispose();
            }
        }

        /// <summary>
        /// True if any indexed panel of the group shows the option target trend chart. Seeding is
        /// then suppressed.
        /// </summary>
        private bool GroupHasOptionTargetChart(string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId) || !_groupPanels.TryGetValue(groupId, out var panelIds))
            {
                return false;
            }

            foreach (var panelId in panelIds)
            {
                if (_contexts.TryGetValue(panelId, out var context) &&
                    context is not null &&
                    string.Equals(context.WidgetKey, WidgetKeys.OptionTargetTrendChart, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Switches a trade widget without a group context to the cached account. It skips a null
        /// widget or account, an account already current, an account the trade service no longer
        /// knows, or a widget already replaced for this panel.
        /// </summary>
        private async Task ApplyCachedAccountAsync(Guid panelId, ITradeWidget tradeWidget, BrokerAccount account)
        {
            if (tradeWidget is null || account is null)
            {
                return;
            }

            if (tradeWidget.CurrentAccount?.Equals(account) == true)
            {
                return;
            }

            var targetAccount = ResolveLiveAccount(account);
            if (targetAccount is null)
            {
                return;
            }

            if (!_activeTradeWidgets.TryGetValue(panelId, out var currentWidget) || !ReferenceEquals(currentWidget, tradeWidget))
            {
                return;
            }

            try
            {
                // Failures of the switch are logged, not thrown, since the caller discards the
                // task.
                await tradeWidget.SwitchAccountAsync(targetAccount);

                if (!_activeTradeWidgets.TryGetValue(panelId, out currentWidget) || !ReferenceEquals(currentWidget, tradeWidget))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PanelLinkageController] Apply cached account failed, panelId={panelId}: {ex}");
            }
        }

        private void AttachTradeWidget(Guid panelId, ITradeWidget tradeWidget)
        {
            if (_activeTradeWidgets.TryGetValue(panelId, out var currentWidget) && ReferenceEquals(currentWidget, tradeWidget))
            {
                return;
            }

            DetachTradeWidget(panelId);

            if (tradeWidget is null)
            {
                return;
            }

            // Local functions capture the panel id. The same delegate instances are stored so
            // `DetachTradeWidget` can unsubscribe them.
            void OnAccountChanged(BrokerAccount account) => PublishTradeAccountAsync(panelId, account);
            void OnAccountRemoved(BrokerAccount account) => HandleTradeAccountRemovedAsync(panelId, account);

            tradeWidget.AccountChanged += OnAccountChanged;
            tradeWidget.AccountRemoved += OnAccountRemoved;
            _activeTradeWidgets[panelId] = tradeWidget;
            _tradeAccountChangedHandlers[panelId] = OnAccountChanged;
            _tradeAccountRemovedHandlers[panelId] = OnAccountRemoved;
        }

        /// <summary>
        /// Unsubscribes the stored handlers, then clears all three per-panel entries even when no
        /// widget was present.
        /// </summary>
        private void DetachTradeWidget(Guid panelId)
        {
            if (_activeTradeWidgets.TryGetValue(panelId, out var tradeWidget))
            {
                if (_tradeAccountChangedHandlers.TryGetValue(panelId, out var accountChangedHandler))
                {
                    tradeWidget.AccountChanged -= accountChangedHandler;
                }

                if (_tradeAccountRemovedHandlers.TryGetValue(panelId, out var accountRemovedHandler))
                {
                    tradeWidget.AccountRemoved -= accountRemovedHandler;
                }
            }

            _activeTradeWidgets.Remove(panelId);
            _tradeAccountChangedHandlers.Remove(panelId);
            _tradeAccountRemovedHandlers.Remove(panelId);
        }

        /// <summary>
        /// Saves a trade widget's new account as its group's cached account, if the panel is
        /// grouped. The group trade context is not updated here.
        /// </summary>
        private void PublishTradeAccountAsync(Guid panelId, BrokerAccount account)
        {
            if (account is null ||
                !_contexts.TryGetValue(panelId, out var context) ||
                context is null ||
                string.IsNullOrWhiteSpace(context.GroupName))
            {
                return;
            }

            _stateCache.SetAccount(context.DiyGroupId, account);
        }

        /// <summary>
        /// When a trade widget reports an account removed, the group context drops it only if it is
        /// the current account. The cached account in `_stateCache` is left as is, and
        /// `ResolveLiveAccount` filters it out on later reuse.
        /// </summary>
        private void HandleTradeAccountRemovedAsync(Guid panelId, BrokerAccount removedAccount)
        {
            if (removedAccount is null ||
                !_contexts.TryGetValue(panelId, out var context) ||
                context is null ||
                string.IsNullOrWhiteSpace(context.GroupName))
            {
                return;
            }

            if (_groupTradeContexts.TryGetValue(context.DiyGroupId, out var tradeContext))
            {
                if (tradeContext.CurrentAccount?.Equals(removedAccount) == true)
                {
                    tradeContext.CurrentAccount = null;
                }
            }
        }

        /// <summary>
        /// Lazily yields from the live set. An unknown group yields nothing.
        /// </summary>
        private IEnumerable<Guid> EnumerateGroupPanelIds(string groupId)
        {
            if (!_groupPanels.TryGetValue(groupId, out var panelIds))
            {
                yield break;
            }

            foreach (var panelId in panelIds)
            {
                yield return panelId;
            }
        }

        /// <summary>
        /// Returns the account only if the trade service reports it still exists. If the service or
        /// its caller manager is missing, the result is null.
        /// </summary>
        private static BrokerAccount ResolveLiveAccount(BrokerAccount account)
        {
            if (account is null)
            {
                return null;
            }

            var tradeService = ServiceLocator.GetService<ITrade>();
            return tradeService?.TradeCallerManagerService?.Exists(account) == true
                ? account
                : null;
        }

        private IEnumerable<Control> EnumerateGroupWidgets(string groupId)
        {
            if (!_groupPanels.TryGetValue(groupId, out var panelIds))
            {
                yield break;
            }

            foreach (var panelId in panelIds)
            {
                if (_activeWidgets.TryGetValue(panelId, out var widget))
                {
                    yield return widget;
                }
            }
        }

        /// <summary>
        /// Moves the panel between group sets when its indexed group id changes. An inactive panel
        /// or one with a blank group name goes to no set.
        /// </summary>
        private void UpdateGroupIndex(Guid panelId, string oldGroupId, PanelLinkageContext context, Control activeWidget)
        {
            var newGroupId = GetIndexedGroupId(context, activeWidget is not null);
            if (oldGroupId == newGroupId)
            {
                return;
            }

            // Removing from the old group may empty it and release that group's trade context. The
            // new group's context was already made by `AssignGroupTradeContext`, so it is not
            // affected.
            RemoveFromGroupIndex(panelId, oldGroupId);

            if (string.IsNullOrWhiteSpace(newGroupId))
            {
                return;
            }

            if (!_groupPanels.TryGetValue(newGroupId, out var panelIds))
            {
                panelIds = new HashSet<Guid>();
                _groupPanels[newGroupId] = panelIds;
            }

            panelIds.Add(panelId);
        }

        /// <summary>
        /// When the last panel leaves, the group's trade context and per-group flags are released.
        /// Cached security, account and time in `_stateCache` are kept for panels that join later.
        /// </summary>
        private void RemoveFromGroupIndex(Guid panelId, string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return;
            }

            if (_groupPanels.TryGetValue(groupId, out var panelIds))
            {
                panelIds.Remove(panelId);
                if (panelIds.Count == 0)
                {
                    _groupPanels.Remove(groupId);
                    ReleaseGroupTradeContext(groupId);
                }
            }
        }

        /// <summary>
        /// Unsubscribes this class's handlers from the shared context and removes it from the
        /// manager. It then clears the group's reference-navigation flag, trade-line account scope
        /// and option-tab restore point.
        /// </summary>
        private void ReleaseGroupTradeContext(string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return;
            }

            if (_groupTradeContexts.TryGetValue(groupId, out var ctx))
            {
                if (_groupContractHandlers.TryGetValue(groupId, out var handler))
                {
                    ctx.ContractChanged -= handler;
                }

                if (_groupAccountHandlers.TryGetValue(groupId, out var accountHandler))
                {
                    ctx.AccountChanged -= accountHandler;
                }

                _tradeContextManager.RemoveGroup(ctx);
                _groupTradeContexts.Remove(groupId);
            }

            _groupContractHandlers.Remove(groupId);
            _groupAccountHandlers.Remove(groupId);
            _referenceNavigationGroups.Remove(groupId);
            ServiceLocator.TryGetService<ITradeLineAccountScope>()?.ClearGroup(groupId);
            _optionTabRestoreSecurities.Remove(groupId);
        }

        private string GetIndexedGroupId(Guid panelId)
        {
            if (!_contexts.TryGetValue(panelId, out var context) ||
                context is null ||
                !_activeWidgets.ContainsKey(panelId))
            {
                return null;
            }

            return GetIndexedGroupId(context, hasActiveWidget: true);
        }

        /// <summary>
        /// Null for a missing context, no active widget or a blank group name. Otherwise the
        /// context's `DiyGroupId`, the key used for the index, cache and trade contexts.
        /// </summary>
        private static string GetIndexedGroupId(PanelLinkageContext context, bool hasActiveWidget)
        {
            if (context is null || !hasActiveWidget || string.IsNullOrWhiteSpace(context.GroupName))
            {
                return null;
            }

            return context.DiyGroupId;
        }

        /// <summary>
        /// Gives a trade widget in a named group the group's shared `TradeContext`. If the group
        /// has no account yet, the widget's current account becomes the group account and is
        /// cached.
        /// </summary>
        private void AssignGroupTradeContext(DiyLayoutNode node, ITradeWidget tradeWidget)
        {
            if (tradeWidget is null || string.IsNullOrWhiteSpace(node.GroupName))
            {
                return;
            }

            // The context already holds this node's settings from `Sync`, so the group id is the
            // new one.
            var groupId = GetOrCreate(node.PanelId).DiyGroupId;
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return;
            }

            var ctx = GetOrCreateGroupTradeContext(groupId, node.GroupName);
            tradeWidget.TradeContext = ctx;

            if (ctx.CurrentAccount == null && tradeWidget.CurrentAccount != null)
            {
                ctx.CurrentAccount = tradeWidget.CurrentAccount;
                _stateCache.SetAccount(groupId, tradeWidget.CurrentAccount);
            }
        }

        /// <summary>
        /// Creates a group's context on first use and subscribes to contract and account changes.
        /// The current account, possibly null, is passed to the trade-line scope at once.
        /// </summary>
        private TradeContext GetOrCreateGroupTradeContext(string groupId, string groupName)
        {
            if (_groupTradeContexts.TryGetValue(groupId, out var existing))
            {
                return existing;
            }

            var ctx = _tradeContextManager.CreateGroup(groupName);
            _groupTradeContexts[groupId] = ctx;

            void OnContractChanged(Code_F code) => OnGroupTradeContextContractChanged(groupId, code);
            ctx.ContractChanged += OnContractChanged;
            _groupContractHandlers[groupId] = OnContractChanged;

            void OnAccountChanged(BrokerAccount account) => PublishGroupTradeLineAccount(groupId, account);
            ctx.AccountChanged += OnAccountChanged;
            _groupAccountHandlers[groupId] = OnAccountChanged;
            PublishGroupTradeLineAccount(groupId, ctx.CurrentAccount);

            return ctx;
        }

        private static void PublishGroupTradeLineAccount(string groupId, BrokerAccount account)
        {
            ServiceLocator.TryGetService<ITradeLineAccountScope>()?.SetGroupAccount(groupId, account);
        }

        /// <summary>
        /// A contract picked in a group trade widget becomes the group security, cached and pushed
        /// to non-trade widgets. Changes made by this class, null or bad codes, and codes with no
        /// good security are ignored.
        /// </summary>
        private void OnGroupTradeContextContractChanged(string groupId, Code_F code)
        {
            if (_isBroadcastingFromExternal || code is null || code.IsBad)
            {
                return;
            }

            var security = QuerySupport.ConvertSymbolToSecurity(code.InstrumentId, code.Exchange);
            if (security is null || Security.IsNullOrBad(security))
            {
                return;
            }

            // A contract chosen in trading replaces any ReferenceNavigation security, so the
            // group's flag is cleared.
            _referenceNavigationGroups.Remove(groupId);
            _stateCache.SetSecurity(groupId, security);
            _mostRecentlyPublishedSecurity = security;
            BroadcastSecurityToNonTradeWidgets(
                groupId,
                security,
                SecuritySelectionSource.TradeContextSync);
            NotifySecuritySelectionChanged(security);
        }

        /// <summary>
        /// Subscriber exceptions are logged so that publishing still completes after the cache and
        /// widgets were updated.
        /// </summary>
        private void NotifySecuritySelectionChanged(Security security)
        {
            try
            {
                SecuritySelectionChanged?.Invoke(security);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[PanelLinkageController] Security selection subscriber failed: security={security}, error={ex}");
            }
        }

        /// <summary>
        /// Trade widgets are skipped because they follow the group through the shared trade
        /// context's contract. Inactive panels and the excluded panel are skipped too.
        /// </summary>
        private void BroadcastSecurityToNonTradeWidgets(
            string groupId,
            Security security,
            SecuritySelectionSource selectionSource,
            Guid? excludePanelId = null)
        {
            foreach (var panelId in EnumerateGroupPanelIds(groupId))
            {
                if (excludePanelId.HasValue && panelId == excludePanelId.Value)
                {
                    continue;
                }

                if (_activeWidgets.TryGetValue(panelId, out var widget) &&
                    !LinkageControlResolver.TryResolve(widget, out ITradeWidget _))
                {
                    TryApplySecurityToWidget(widget, security, selectionSource);
                }
            }
        }

        /// <summary>
        /// Builds the trade-side code for a security. It prefers a quote contract entry matching
        /// symbol and market, then one matching symbol only, both case-insensitive. Example: code X
        /// in market M with an entry (x, M) uses that entry's symbol and exchange. With only (x, N)
        /// it uses that one. With none it uses X and M directly.
        /// </summary>
        private static Code_F ConvertSecurityToCode(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return null;
            }

            var tradeSecurity = NormalizeTradeContextSecurity(security);
            var instrumentId = tradeSecurity.Code?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(instrumentId))
            {
                return null;
            }

            var marketCode = tradeSecurity.Market?.ToString() ?? string.Empty;
            var contractInfos = QuerySupport.ContractInfosFromQuotes;
            var contractInfo = contractInfos?.FirstOrDefault(c =>
                string.Equals(c.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.MarketCode, marketCode, StringComparison.OrdinalIgnoreCase))
                ?? contractInfos?.FirstOrDefault(c =>
                string.Equals(c.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase));

            if (contractInfo is null)
            {
                return new Code_F(instrumentId, tradeSecurity.Market);
            }

            return new Code_F(contractInfo.Symbol, contractInfo.Exchange);
        }

        /// <summary>
        /// When `IsForbidFutOrder` returns false its out value replaces the security. When it
        /// returns true the original security is kept.
        /// </summary>
        private static Security NormalizeTradeContextSecurity(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return security;
            }

            return !SecurityHelper.IsForbidFutOrder(security, out var normalized)
                ? normalized
                : security;
        }

        /// <summary>
        /// Returns the group's cached good security only if the panel is grouped under exactly this
        /// name, compared ordinally. Otherwise it is false and `security` is `BadSecurity`.
        /// </summary>
        public bool TryGetGroupSecurity(Guid panelId, string expectedGroupName, out Security security)
        {
            security = Security.BadSecurity;

            if (!_contexts.TryGetValue(panelId, out var context) ||
                context is null ||
                string.IsNullOrWhiteSpace(context.GroupName) ||
                !string.Equals(context.GroupName, expectedGroupName, StringComparison.Ordinal))
            {
                return false;
            }

            return _stateCache.TryGetSecurity(context.DiyGroupId, out security) && Security.IsGood(security);
        }

        /// <summary>
        /// Records which panel, layout scope and group a seed started for, so the UI-thread step
        /// can reject the seed if any of them changed.
        /// </summary>
        private sealed class DefaultSecuritySeedRequest
        {
            public Guid PanelId { get; }
            public int LayoutScopeHashCode { get; }
            public string GroupId { get; }
            public CancellationTokenSource Cancellation { get; } = new();

            public DefaultSecuritySeedRequest(Guid panelId, int layoutScopeHashCode, string groupId)
            {
                PanelId = panelId;
                LayoutScopeHashCode = layoutScopeHashCode;
                GroupId = groupId;
            }
        }
    }
}
