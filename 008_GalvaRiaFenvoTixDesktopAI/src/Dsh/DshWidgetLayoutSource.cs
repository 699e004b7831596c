/*
 * Exposes a workspace host's page layout to callers as component lists, layout edits and
 * floating-window operations, fetching the host anew through a delegate on each call. Each public
 * operation runs its host work on the Avalonia UI thread. It checks the cancellation token and the
 * caller's isCurrent delegate before touching the host, and reports failures as short error-code
 * strings rather than exceptions. Page-targeted calls first go through EnterNamedPageAsync and
 * then confirm the activated page is still current before acting. Tab stacking and floating-window
 * closing use a prepare step that captures a plan and an apply step that rejects the plan if the
 * host state has changed since.
 */
using GalvaRia.Business.AI;
using GalvaRia.Interface.AI;
using GalvaRia.Product.AI;
using GalvaRia.Workspace.DiyPage;
using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// The host delegate is invoked afresh in every operation, so a different host, or none, may be
/// seen from one call to the next. The custom page navigator is optional and only consulted when a
/// page name does not resolve to a portal module.
/// </summary>
internal sealed class DshWidgetLayoutSource(
    Func<IAIWorkspaceHost?> resolveHost,
    IDshCustomPageNavigator? customPages = null) :
    IDshWidgetLayoutSource, IDshComponentDataSource, IDshComponentTabStackSource,
    IDshFloatingComponentSource
    {
        private Func<IAIWorkspaceHost?> _resolveHost = resolveHost;
        private IDshCustomPageNavigator? _customPages = customPages;

        /// <summary>
        /// True only when a host resolves and reports at least one page key; any exception from
        /// resolving or querying the host is swallowed and reported as false.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                try
                {
                    IAIWorkspaceHost? host = _resolveHost();
                    return host is not null && host.GetAvailablePageKeys().Count > 0;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Yields an outcome whose Error is set on failure and whose Id is the activated page's
        /// workspace id. A blank name yields neither, so callers skip the page check and act on
        /// whatever page is current.
        /// </summary>
        private async Task<DshCustomPageOutcome> EnterNamedPageAsync(
            string pageName,
            Func<bool> isCurrent,
            CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(pageName))
                return new DshCustomPageOutcome(null, null);
            // Inside the lambda, a null result means the portal lookup could not decide, either
            // because the host is not a portal host or because no module title matches; any other
            // result is final.
            var hostResult = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    token.ThrowIfCancellationRequested();
                    if (!isCurrent())
                        return new DshCustomPageOutcome("host_page_unavailable", null);
                    var host = _resolveHost();
                    if (host is not IAIPortalModuleHost portalHost)
                        return null;
                    // Titles are compared ordinally, so matching is case-sensitive. Two modules
                    // with the same title give host_page_ambiguous rather than picking one.
                    var matches = portalHost.GetPortalModules()
                        .Where(module => string.Equals(module.Title, pageName, StringComparison.Ordinal))
                        .ToArray();
                    if (matches.Length == 0)
                        return null;
                    if (matches.Length > 1)
                        return new DshCustomPageOutcome("host_page_ambiguous", null);
                    // Success requires both activation and a current layout afterwards, since the
                    // layout's page id becomes the Id that later steps verify against.
                    if (!portalHost.TryActivatePortalModule(matches[0].PageId) ||
                        host.CurrentWorkbenchLayout is not { } activatedLayout)
                        return new DshCustomPageOutcome("host_page_activate_failed", null);
                    return new DshCustomPageOutcome(null, activatedLayout.WorkspacePageId);
                }, Avalonia.Threading.DispatcherPriority.Normal, token);
            if (hostResult is not null)
                return hostResult;
            // Falls back to the custom page navigator only when the portal lookup was undecided;
            // without a navigator the name is reported as not found.
            return _customPages is null
                ? new DshCustomPageOutcome("host_page_not_found", null)
                : await _customPages.ActivateAsync(pageName, isCurrent, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Collapses every failure, including the navigation error code, into null. The second
        /// UI-thread hop re-checks isCurrent and compares the current page id with the activated
        /// one case-insensitively, because the page can change between the two dispatches.
        /// </summary>
        public async Task<IReadOnlyList<DshComponentNode>?> ListComponentsAsync(string pageName,
            Func<bool> isCurrent,
            CancellationToken token)
        {
            var target = await EnterNamedPageAsync(pageName, isCurrent, token).ConfigureAwait(false);
            if (target.Error is not null)
                return null;
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                if (!isCurrent() || _resolveHost() is not { } host)
                    return null;
                if (target.Id is { } targetPageId &&
                    !string.Equals(
                        host.CurrentWorkbenchLayout?.WorkspacePageId,
                        targetPageId, StringComparison.OrdinalIgnoreCase))
                    return null;
                return ReadComponents(host.GetDisplayedWidgetsSnapshot(host.CurrentPageKey));
            }, Avalonia.Threading.DispatcherPriority.Normal, token);
        }

        /// <summary>
        /// JsonDocument.Parse throws on malformed JSON. Only the plain nodes are kept, because the
        /// JsonElement halves of the tuples become invalid once the using block disposes the
        /// document.
        /// </summary>
        private static IReadOnlyList<DshComponentNode>? ReadComponents(string snapshot)
        {
            using var document = JsonDocument.Parse(snapshot);
            return TryReadDisplayedPanels(document.RootElement, out var widgets)
                ? ReadComponentPanels(widgets).Select(static item => item.Node).ToArray()
                : null;
        }

        /// <summary>
        /// Succeeds only when the root has a widgets property whose value is an array; an object or
        /// null under that name counts as absent.
        /// </summary>
        private static bool TryReadDisplayedPanels(JsonElement snapshot, out JsonElement panels) =>
            snapshot.TryGetProperty("widgets", out panels) &&
            panels.ValueKind == JsonValueKind.Array;

        /// <summary>
        /// Lazily yields a node paired with its source element, skipping entries that are not
        /// objects or lack a non-empty panelId or widgetKey string. The paired elements are only
        /// usable while the parsed document is alive.
        /// </summary>
        private static IEnumerable<(DshComponentNode Node, JsonElement Widget)> ReadComponentPanels(
            JsonElement widgets)
        {
            foreach (var widget in widgets.EnumerateArray())
            {
                if (widget.ValueKind != JsonValueKind.Object ||
                    !widget.TryGetProperty("panelId", out var panelId) ||
                    panelId.GetString() is not { Length: > 0 } id ||
                    !widget.TryGetProperty("widgetKey", out var widgetKey) ||
                    widgetKey.GetString() is not { Length: > 0 } typeKey)
                    continue;
                yield return (new DshComponentNode(
                    id,
                    typeKey,
                    WidgetCapabilityCatalog.GetDisplayName(typeKey)), widget);
            }
        }

        /// <summary>
        /// Expects both title and widgetKey on the element; GetProperty throws when either is
        /// missing.
        /// </summary>
        private static string ReadTabCaption(JsonElement tab) =>
            DiyWidgetCatalog.ResolveDisplayTitle(
                tab.GetProperty("title").GetString(),
                tab.GetProperty("widgetKey").GetString());

        /// <summary>
        /// Works only with a MainPageAiWorkspaceHost that has a foreground editable page and a
        /// current layout. It reads the page's own snapshot and looks up source and target ids
        /// case-insensitively. The source must carry a non-empty tabs array. The plan records the
        /// page, layout and docked panel order so that StackAsync can detect later changes.
        /// </summary>
        public async Task<DshComponentTabStackPlan?> PrepareStackAsync(string sourceId,
            string targetId,
            Func<bool> isCurrent,
            CancellationToken token)
        {
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    token.ThrowIfCancellationRequested();
                    if (!isCurrent() || _resolveHost() is not MainPageAiWorkspaceHost host ||
                        host.ForegroundEditablePage is not { } page ||
                        host.CurrentWorkbenchLayout is not { } layout)
                        return null;
                    using var snapshotDocument = JsonDocument.Parse(
                        page.GetAiDisplayedWidgetsSnapshot());
                    if (!TryReadDisplayedPanels(snapshotDocument.RootElement, out var widgets))
                        return null;
                    var components = ReadComponentPanels(widgets).ToArray();
                    // When an id is absent, FirstOrDefault on the tuple array returns a null Node
                    // and an undefined JsonElement. The null checks below therefore run before any
                    // property is read from the widget elements.
                    var (source, sourceWidget) = components.FirstOrDefault(
                        item => string.Equals(item.Node.ComponentId, sourceId,
                            StringComparison.OrdinalIgnoreCase));
                    var (target, targetWidget) = components.FirstOrDefault(
                        item => string.Equals(item.Node.ComponentId, targetId,
                            StringComparison.OrdinalIgnoreCase));
                    if (source is null ||
                        target is null ||
                        !sourceWidget.TryGetProperty("tabs", out var tabs) ||
                        tabs.ValueKind != JsonValueKind.Array ||
                        tabs.GetArrayLength() == 0)
                        return null;
                    return new DshComponentTabStackPlan(page, layout,
                        page.GetCurrentDockedPanelIds(), source.ComponentId,
                        target.ComponentId, ReadTabCaption(targetWidget),
                        tabs.EnumerateArray().Select(ReadTabCaption).ToArray());
                }, Avalonia.Threading.DispatcherPriority.Normal, token);
        }

        /// <summary>
        /// Applies a plan only if the foreground page is the same instance, the layout compares
        /// equal and the docked panel ids are in the same order; any difference gives
        /// host_layout_changed instead of editing a stale arrangement. The nulls are unused
        /// arguments of the stack-as-tabs edit.
        /// </summary>
        public async Task<DshLayoutOutcome> StackAsync(DshComponentTabStackPlan plan,
            Func<bool> isCurrent,
            CancellationToken token)
        {
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                if (!isCurrent() || _resolveHost() is not MainPageAiWorkspaceHost host)
                    return new DshLayoutOutcome("host_layout_unavailable");
                if (host.ForegroundEditablePage is not { } page ||
                    !ReferenceEquals(page, plan.Page) ||
                    host.CurrentWorkbenchLayout != plan.Layout ||
                    !page.GetCurrentDockedPanelIds().SequenceEqual(plan.PanelOrder))
                    return new DshLayoutOutcome("host_layout_changed");
                return new DshLayoutOutcome(page.TryEditAiLayout("stack-as-tabs",
                        plan.SourcePanelId,
                        null,
                        plan.TargetPanelId,
                        null, null, null, null, null,
                        out _,
                        out _)
                    ? null : "host_layout_failed");
            }, Avalonia.Threading.DispatcherPriority.Normal, token);
        }

        /// <summary>
        /// Yields nothing when the host is not a MainPageAiWorkspaceHost or has no editable page. A
        /// window is kept when it has a widget key and every tab's key has catalog metadata outside
        /// the "交易" group. A window with no tabs passes the All check vacuously.
        /// </summary>
        private IEnumerable<DiyFloatingWindow> CurrentFloatingWindows()
        {
            var page = (_resolveHost() as MainPageAiWorkspaceHost)?.ForegroundEditablePage;
            return page?.GetCurrentFloatingWindows()
                .Where(window =>
                    window.Node.WidgetKey is not null &&
                    window.Node.Tabs.All(tab =>
                    {
                        var metadata = WidgetCapabilityCatalog.Find(tab.WidgetKey);
                        return metadata is not null && metadata.GroupName != "交易";
                    })) ?? [];
        }

        /// <summary>
        /// The id is the instance Guid in hyphenated "D" form, which PrepareFloatingCloseAsync
        /// parses back. A null widget key is mapped to an empty string, though the filtered windows
        /// always carry a key.
        /// </summary>
        private static DshComponentNode FloatingComponent(DiyFloatingWindow window)
        {
            var widgetKey = window.Node.WidgetKey ?? string.Empty;
            return new DshComponentNode(
                window.FloatingInstanceId.ToString("D"),
                widgetKey,
                WidgetCapabilityCatalog.GetDisplayName(widgetKey));
        }

        /// <summary>
        /// Returns an empty array rather than null when the caller is no longer current.
        /// </summary>
        public async Task<IReadOnlyList<DshComponentNode>> ListFloatingAsync(Func<bool> isCurrent,
            CancellationToken token)
        {
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                return isCurrent()
                    ? CurrentFloatingWindows().Select(FloatingComponent).ToArray()
                    : Array.Empty<DshComponentNode>();
            }, Avalonia.Threading.DispatcherPriority.Normal, token);
        }

        /// <summary>
        /// Returns null for an id that is not a Guid or that matches no eligible window.
        /// SingleOrDefault throws if two eligible windows share an instance id. The plan snapshots
        /// the tabs and their display names for the later check.
        /// </summary>
        public async Task<DshFloatingClosePlan?> PrepareFloatingCloseAsync(string id, Func<bool> isCurrent,
            CancellationToken token)
        {
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                () =>
                {
                    token.ThrowIfCancellationRequested();
                    if (!isCurrent() || !Guid.TryParse(id, out var panelId))
                        return null;
                    var window =
                        CurrentFloatingWindows().SingleOrDefault(item => item.FloatingInstanceId == panelId);
                    return window is null
                        ? null
                        : new DshFloatingClosePlan(FloatingComponent(window), window,
                            window.Node.Tabs.ToArray(),
                            window.Node.Tabs.Select(tab =>
                                WidgetCapabilityCatalog.GetDisplayName(tab.WidgetKey)).ToArray());
                }, Avalonia.Threading.DispatcherPriority.Normal, token);
        }

        /// <summary>
        /// Closes only if the window object is still among the eligible windows, its recomputed
        /// node compares equal to the planned one and its tabs match the snapshot in order;
        /// otherwise the plan is reported stale.
        /// </summary>
        public async Task<DshLayoutOutcome> CloseFloatingAsync(DshFloatingClosePlan plan,
            Func<bool> isCurrent,
            CancellationToken token)
        {
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                if (!isCurrent() || plan.Window is not DiyFloatingWindow window ||
                    !CurrentFloatingWindows().Any(item => ReferenceEquals(item, window)) ||
                    FloatingComponent(window) != plan.Component ||
                    !window.Node.Tabs.SequenceEqual(plan.Tabs))
                    return new DshLayoutOutcome("host_layout_stale_component");
                return new DshLayoutOutcome(window.TryCloseFloatingPanel() ? null : "host_layout_failed");
            }, Avalonia.Threading.DispatcherPriority.Normal, token);
        }

        /// <summary>
        /// The name is matched exactly and case-sensitively against display names of AI-addable
        /// toolbox items and must identify one item. The item's display name is passed on so a
        /// successful outcome reports it.
        /// </summary>
        public async Task<DshLayoutOutcome> InsertAsync(string name,
            string pageName,
            string position,
            string targetId,
            Func<bool> isCurrent,
            CancellationToken token)
        {
            var matches = WidgetCapabilityCatalog.ToolboxItems
                .Where(item => item.IsAiAddable && item.DisplayName == name).ToArray();
            if (matches.Length == 0)
                return new DshLayoutOutcome("host_layout_component_not_found");
            if (matches.Length > 1)
                return new DshLayoutOutcome("host_layout_component_ambiguous");
            return await EditAsync("dock-widget", pageName, null, targetId,
                matches[0].WidgetKey, position, isCurrent, token, matches[0].DisplayName);
        }

        /// <summary>
        /// With an id, matching uses panelId case-insensitively and ignores name. Without one, name
        /// may equal either the widget key or its display name; with both null nothing matches.
        /// Take(2) is enough to tell a unique match from an ambiguous one without scanning the
        /// rest.
        /// </summary>
        public async Task<DshComponentDataResult> ReadComponentDataAsync(
            string? id, string? name, string? module, bool includeConfig, bool includeData,
            Func<bool> isCurrent, CancellationToken token)
        {
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    token.ThrowIfCancellationRequested();
                    if (!isCurrent() || _resolveHost() is not { } host)
                        return new DshComponentDataResult("host_component_unavailable");
                    using var snapshotDocument = JsonDocument.Parse(
                        host.GetDisplayedWidgetsSnapshot(host.CurrentPageKey));
                    var root = snapshotDocument.RootElement;
                    if (!root.TryGetProperty("widgets", out var widgets) ||
                        widgets.ValueKind != JsonValueKind.Array)
                        return new DshComponentDataResult("host_component_unavailable");
                    var matches = widgets.EnumerateArray().Where(widget =>
                            DshHostApi.TryReadString(widget, "widgetKey", 128, out var key) &&
                            DshHostApi.TryReadString(widget, "panelId", 64, out var widgetId) &&
                            (id is not null
                                ? string.Equals(id, widgetId, StringComparison.OrdinalIgnoreCase)
                                : string.Equals(name, key, StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(name, WidgetCapabilityCatalog.GetDisplayName(key),
                                      StringComparison.OrdinalIgnoreCase)))
                        .Take(2).ToArray();
                    if (matches.Length != 1)
                        return new DshComponentDataResult(
                            matches.Length == 0 ? "host_component_not_found" :
                            "host_component_ambiguous");
                    var widget = matches[0];
                    // The filter above already read widgetKey as a string for this element, so the
                    // null-forgiving operator holds here.
                    var typeKey = widget.GetProperty("widgetKey").GetString()!;
                    // A module is optional, but when given only "kline" on a ComboChart or
                    // CandleChart is accepted; for example "kline" on a TrendChart gives
                    // host_component_module_unsupported.
                    if (module is not null && !(module.Equals("kline",
                            StringComparison.OrdinalIgnoreCase) && typeKey is "ComboChart" or "CandleChart"))
                        return new DshComponentDataResult("host_component_module_unsupported");
                    var config = includeConfig
                        ? Project(widget,
                            ["widgetKey", "title", "groupType", "isLinkSecurity", "isLinkTime"])
                        : default(JsonElement?);
                    JsonElement? data = null;
                    // Data comes only from an object-valued aiState on the three chart types. Any
                    // other widget leaves data null even when it was requested.
                    if (includeData && typeKey is "ComboChart" or "CandleChart" or "TrendChart" &&
                        widget.TryGetProperty("aiState", out var aiState) &&
                        aiState.ValueKind == JsonValueKind.Object)
                        data = Project(aiState,
                        [
                            "widgetType",
                            "security",
                            "securityName",
                            "market",
                            "period",
                            "periodLabel",
                            "visibleRange",
                            "adjustType",
                            "activeCatalogIndicators"
                        ]);
                    // The final status tells the caller why data may be missing: not_requested
                    // when includeData was false, unsupported when it was requested but nothing
                    // could be read, available otherwise.
                    return new DshComponentDataResult(null,
                        data,
                        widget.GetProperty("panelId").GetString(),
                        WidgetCapabilityCatalog.GetDisplayName(typeKey),
                        typeKey,
                        module,
                        config,
                        !includeData
                            ? "not_requested"
                            : !data.HasValue
                                ? "unsupported"
                                : "available");
                },
                Avalonia.Threading.DispatcherPriority.Normal, token);
        }

        /// <summary>
        /// Copies only listed properties that exist in the source, omitting absent ones. For
        /// example, {widgetKey, title, panelId} projected with the config list becomes {widgetKey,
        /// title}. SerializeToElement builds a separate element, so the result outlives the
        /// disposed snapshot. ToDictionary throws if the source repeats a property name.
        /// </summary>
        private static JsonElement Project(JsonElement source, IReadOnlyList<string> fields) =>
            JsonSerializer.SerializeToElement(
                source.EnumerateObject().Where(property => fields.Contains(property.Name))
                    .ToDictionary(property => property.Name, property => property.Value,
                        StringComparer.Ordinal));

        /// <summary>
        /// No widget key or component name is passed, so a successful move reports no name.
        /// </summary>
        public Task<DshLayoutOutcome> MoveAsync(string sourceId, string targetId,
            string pageName,
            string position,
            Func<bool> isCurrent, CancellationToken token) =>
            EditAsync("move-panel", pageName, sourceId, targetId, null, position, isCurrent, token);

        /// <summary>
        /// The component being removed is passed in the target slot of the edit.
        /// </summary>
        public Task<DshLayoutOutcome> RemoveAsync(string componentId, string pageName,
            Func<bool> isCurrent, CancellationToken token) =>
            EditAsync("remove-panel", pageName, null, componentId, null, null, isCurrent, token);

        /// <summary>
        /// Navigates first and returns its error code unchanged. On the UI thread it rejects the
        /// edit with host_page_changed if the current page id no longer matches the activated one.
        /// The edit is applied to the host's current page key, and componentName is attached only
        /// to a successful outcome.
        /// </summary>
        private async Task<DshLayoutOutcome> EditAsync(string operation,
            string pageName,
            string? sourceId,
            string? targetId,
            string? widgetKey,
            string? position,
            Func<bool> isCurrent,
            CancellationToken token,
            string? componentName = null)
        {
            var target = await EnterNamedPageAsync(pageName, isCurrent, token).ConfigureAwait(false);
            if (target.Error is { } preparationError)
                return new DshLayoutOutcome(preparationError);
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                if (!isCurrent() || _resolveHost() is not { } host)
                    return new DshLayoutOutcome("host_layout_unavailable");
                if (target.Id is { } targetPageId &&
                    !string.Equals(
                        host.CurrentWorkbenchLayout?.WorkspacePageId,
                        targetPageId, StringComparison.OrdinalIgnoreCase))
                    return new DshLayoutOutcome("host_page_changed");
                return host.TryEditLayout(operation,
                    host.CurrentPageKey,
                    sourceId,
                    null,
                    targetId,
                    null,
                    widgetKey,
                    position,
                    null,
                    null,
                    out _,
                        out _)
                    ? new DshLayoutOutcome(null, componentName)
                    : new DshLayoutOutcome("host_layout_failed");
            }, Avalonia.Threading.DispatcherPriority.Normal, token);
        }
}
