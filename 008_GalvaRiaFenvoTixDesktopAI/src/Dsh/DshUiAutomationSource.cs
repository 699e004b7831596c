/*
 * Builds capped snapshots of the visible Avalonia windows and drives UI actions against them, with
 * every control access marshalled onto the UI thread. InspectAsync collects actionable elements by
 * walking each window's visual tree, appends layout components, and publishes the combined list to
 * a snapshot store. ExecuteAsync later resolves a requested index through that store, comparing
 * fingerprints, before it clicks, types, selects or scrolls. ApplyTableActionAsync works
 * separately on the single matching quote table. Every target passes a DshUiPolicy classification
 * first, and blocked controls are skipped or reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface;
using GalvaRia.Interface.SecurityPaintGrid;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Avalonia-backed UI automation source. Reads are serialized on the UI thread.
/// </summary>
internal sealed class DshUiAutomationSource : IDshUiAutomationSource, IDshQuoteTableSource
{
    /// <summary>
    /// Shared cap for element and component items together. Reaching it stops collection and sets
    /// the truncated flag.
    /// </summary>
    private const int MaxNodes = 300;
    /// <summary>
    /// Names longer than this are cut to their first 80 characters.
    /// </summary>
    private const int MaxNameLength = 80;
    /// <summary>
    /// Holds the most recently published snapshot. InspectAsync publishes to it, and Execute
    /// resolves indices against it.
    /// </summary>
    private readonly DshUiSnapshotStore _store = new();
    /// <summary>
    /// Called on every inspection. A null result means no components are listed.
    /// </summary>
    private readonly Func<IDshWidgetLayoutSource?> _resolveLayout;

    public DshUiAutomationSource(Func<IDshWidgetLayoutSource?> resolveLayout) => _resolveLayout = resolveLayout;

    /// <summary>
    /// True only when a classic desktop lifetime has a visible main window. Off the UI thread the
    /// check is invoked synchronously there, and any exception reports false.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            static bool Read()
            {
                return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
                    && lifetime.MainWindow is { } mainWindow
                    && mainWindow.IsVisible;
            }

            try
            {
                return Dispatcher.UIThread.CheckAccess() ? Read() : Dispatcher.UIThread.Invoke(Read);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    private static IClassicDesktopStyleApplicationLifetime? Lifetime
        => Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    /// <summary>
    /// The main window is always "Main". Other windows get their position in lifetime.Windows, so
    /// the third entry becomes "Window2".
    /// </summary>
    private static string WindowId(Window window, IClassicDesktopStyleApplicationLifetime lifetime)
        => ReferenceEquals(window, lifetime.MainWindow)
            ? "Main"
            : $"Window{lifetime.Windows.ToList().IndexOf(window)}";

    /// <summary>
    /// Each phase is gated on its own terms. Elements are skipped for filterType "component",
    /// components come only for "Main" or "All" when filterType is not "element", and page context
    /// only for "Main".
    /// </summary>
    public async Task<DshUiInspectResult> InspectAsync(
        string windowTarget,
        string filterType,
        Func<bool> isCurrent,
        CancellationToken token)
    {
        var elementPart = filterType == "component"
            ? null
            : await Dispatcher.UIThread.InvokeAsync(() => InspectElements(windowTarget, isCurrent, token), DispatcherPriority.Normal, token);
        // An element-phase error returns at once, and nothing is published.
        if (elementPart?.Error is { } error)
        {
            return new DshUiInspectResult(error, null, 0, false, null, null);
        }

        // Copied so that components can be appended without touching the element phase's list.
        var items = new List<(DshUiNode Node, object Target, string Fingerprint)>(
            elementPart?.Items ?? new List<(DshUiNode, object, string)>());
        var truncated = elementPart?.Truncated ?? false;

        IReadOnlyList<DshComponentNode>? components = null;
        if (filterType != "element"
            && windowTarget is "Main" or "All"
            && _resolveLayout() is { } layout)
        {
            components = await layout.ListComponentsAsync(null, isCurrent, token).ConfigureAwait(false);
        }
        if (components is not null)
        {
            foreach (var component in components)
            {
                // Components share the element cap. For example, 298 elements plus 5 components
                // admit 2 components and mark the result truncated.
                if (items.Count >= MaxNodes) { truncated = true; break; }
                // Component nodes carry a null target and a "component:" fingerprint, so Execute's
                // weak-reference lookup cannot act on them.
                items.Add((
                    new DshUiNode(
                        0, null, "component", "Component",
                        component.Name, null, true, Array.Empty<string>(),
                        0, 0, 0, 0, "Main", component.ComponentId),
                    null,
                    "component:" + component.ComponentId));
            }
        }

        var page = windowTarget == "Main"
            ? await Dispatcher.UIThread.InvokeAsync(ReadPageContext, DispatcherPriority.Normal, token)
            : null;

        // Rechecked after the awaits so that a superseded inspection is never published.
        if (!isCurrent())
        {
            return new DshUiInspectResult(
                "host_ui_unavailable", null, 0, false, null, null);
        }
        var snapshot = _store.Publish(items);
        return new DshUiInspectResult(
            null,
            snapshot,
            elementPart?.Blocked ?? 0,
            truncated,
            elementPart?.Windows ?? Array.Empty<string>(),
            page);
    }

    /// <summary>Reads the shell's visible page/security context.</summary>
    private static DshUiPageContext? ReadPageContext()
    {
        // Gives no context unless the main window is a visible AiShellWindow that the policy does
        // not block.
        if (Lifetime?.MainWindow is not GalvaRia.Product.Shell.AiShellWindow shell
            || !shell.IsVisible
            || DshUiPolicy.Classify(ProbeOf(shell, shell, Array.Empty<string>())) != DshUiBlock.None)
        {
            return null;
        }
        return shell.ReadVisiblePageContext() is { } context
            ? new DshUiPageContext(context.Item1, context.Item2, context.Item3)
            : null;
    }

    /// <summary>
    /// Runs on the UI thread. Hidden windows are dropped without counting. A blocked window fails a
    /// single-window target, but under "All" it is only counted and skipped.
    /// </summary>
    private ElementPart InspectElements(string windowTarget, Func<bool> isCurrent, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!isCurrent() || Lifetime?.MainWindow is not { } main)
        {
            return new ElementPart("host_ui_unavailable", new List<(DshUiNode, object, string)>(), 0, false, Array.Empty<string>());
        }

        // Any other target is matched against the WindowId that each window would receive.
        var roots = windowTarget switch
        {
            "Main" => new[] { main },
            "All" => Lifetime.Windows.ToArray(),
            _ => Lifetime.Windows.Where(window => WindowId(window, Lifetime) == windowTarget).ToArray()
        };
        // Only a window-id target, or "All" with no windows, can reach this.
        if (roots.Length == 0)
        {
            return new ElementPart("host_ui_window_not_found", new List<(DshUiNode, object, string)>(), 0, false, Array.Empty<string>());
        }

        var items = new List<(DshUiNode Node, object Target, string Fingerprint)>();
        var windows = new List<string>();
        var blocked = 0;
        var truncated = false;
        foreach (var window in roots.Where(window => window.IsVisible))
        {
            var domain = DshUiPolicy.Classify(ProbeOf(window, window, Array.Empty<string>()));
            if (domain != DshUiBlock.None)
            {
                if (windowTarget != "All")
                {
                    return new ElementPart(DshUiPolicy.ErrorFor(domain), new List<(DshUiNode, object, string)>(), 0, false, Array.Empty<string>());
                }

                blocked++;
                continue;
            }
            var windowId = WindowId(window, Lifetime);
            windows.Add(windowId);
            // The window's list position becomes the parent reference for its top-level actionable
            // descendants.
            var rootPosition = items.Count;
            items.Add((
                NodeOf(window, window, windowId, null),
                Weak(window),
                Fingerprint(window)));
            // Starts with an empty ancestor list, so the window's own type never appears among
            // ancestors.
            Walk(window, window, windowId, rootPosition, new List<string>(), items, ref blocked, ref truncated);
        }

        return new ElementPart(null, items, blocked, truncated, windows);
    }

    /// <summary>
    /// Depth-first walk. Non-Control visuals are passed through without being recorded. Hidden or
    /// blocked controls prune their whole subtree, and blocked ones add to the count. Actionable
    /// controls are added and become the parent of what lies below them. Other controls keep the
    /// current parent but still enter the ancestor list.
    /// </summary>
    private void Walk(
        Visual parent,
        Window window,
        string windowId,
        int parentPosition,
        List<string> ancestors,
        List<(DshUiNode Node, object Target, string Fingerprint)> items,
        ref int blocked,
        ref bool truncated)
    {
        foreach (var child in parent.GetVisualChildren())
        {
            // Such visuals reuse the same parent position and ancestors, so they stay invisible in
            // the snapshot.
            if (child is not Control control)
            {
                if (child is not null)
                {
                    Walk(child, window, windowId, parentPosition, ancestors, items, ref blocked, ref truncated);
                }
                continue;
            }
            if (!control.IsVisible)
            {
                continue;
            }
            // Blocked controls hide their descendants too.
            if (DshUiPolicy.Classify(ProbeOf(control, window, ancestors)) != DshUiBlock.None)
            {
                blocked++;
                continue;
            }
            var actions = ActionsOf(control);
            if (actions.Count > 0)
            {
                // Checked before adding, so the list never grows past MaxNodes through this path.
                if (items.Count >= MaxNodes) { truncated = true; return; }
                // The position the new item is about to take, passed down as the parent for its
                // subtree.
                var id = items.Count;
                // Children record the parent's list position plus one. For example, with the
                // window at 0, its direct actionable children get parentIndex 1.
                items.Add((NodeOf(control, window, windowId, parentPosition + 1, actions), Weak(control), Fingerprint(control)));
                // The shared ancestor list is pushed before recursing and popped after, so
                // siblings see the same chain.
                ancestors.Add(control.GetType().FullName ?? control.GetType().Name);
                Walk(control, window, windowId, id, ancestors, items, ref blocked, ref truncated);
                ancestors.RemoveAt(ancestors.Count - 1);
            }
            else
            {
                ancestors.Add(control.GetType().FullName ?? control.GetType().Name);
                Walk(control, window, windowId, parentPosition, ancestors, items, ref blocked, ref truncated);
                ancestors.RemoveAt(ancestors.Count - 1);

                // Stops this level as soon as a deeper level has hit the cap.
                if (truncated)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Weak, so a published snapshot does not keep controls alive.
    /// </summary>
    private static WeakReference<Control> Weak(Control control) => new(control);

    /// <summary>
    /// The first matching arm wins. A ScrollViewer qualifies only when its content exceeds the
    /// viewport by more than 1 px, so an extent of 500 with a viewport of 499.5 gets no actions.
    /// </summary>
    private static IReadOnlyList<string> ActionsOf(Control control) => control switch
    {
        TextBox { IsReadOnly: false } => new[] { "input_text", "clear_text" },
        ComboBox or ListBox => new[] { "select_item" },
        Button or TabItem or MenuItem => new[] { "click" },
        ScrollViewer scroll when scroll.Extent.Height > scroll.Viewport.Height + 1
            => new[] { "scroll_to_percent", "scroll_to_top", "scroll_to_bottom" },
        ISecurityGridFirstRowScroll { MaxFirstRowIndex: > 0 }
            => new[] { "scroll_to_percent", "scroll_to_top", "scroll_to_bottom" },
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// The automation peer's name comes first, and exceptions from creating the peer are swallowed.
    /// A null name falls back to string content, placeholder or text. A blank result falls back to
    /// control.Name, then to empty.
    /// </summary>
    private static string NameOf(Control control)
    {
        string? name = null;
        try
        {
            name = ControlAutomationPeer.CreatePeerForElement(control)?.GetName();
        }
        catch (Exception)
        {
        }

        // Applies only when the peer name is null. An empty peer name skips these fallbacks.
        name ??= control switch
        {
            ContentControl { Content: string s } => s,
            TextBox textBox => textBox.PlaceholderText,
            TextBlock textBlock => textBlock.Text,
            _ => null
        };
        name = !string.IsNullOrWhiteSpace(name) ? name.Trim() : control.Name ?? string.Empty;
        return name.Length > MaxNameLength ? name[..MaxNameLength] : name;
    }

    private static DshUiNode NodeOf(
        Control control,
        Window window,
        string windowId,
        int? parentIndex,
        IReadOnlyList<string>? actions = null)
    {
        // Maps the control's origin into window coordinates, defaulting to (0,0) when no
        // translation exists.
        var point = control.TranslatePoint(default, window) ?? default;
        // TextBox values are capped at 120 characters. ComboBox values are the selected item's
        // ToString.
        var value = control switch
        {
            TextBox textBox => textBox.Text is { Length: > 120 } text ? text[..120] : textBox.Text,
            ComboBox comboBox => comboBox.SelectedItem?.ToString(),
            _ => null
        };
        // Coordinates and sizes are rounded to one decimal place.
        return new DshUiNode(
            0,
            parentIndex,
            "element",
            RoleOf(control),
            NameOf(control),
            value,
            control.IsEffectivelyEnabled,
            actions ?? Array.Empty<string>(),
            Math.Round(point.X, 1),
            Math.Round(point.Y, 1),
            Math.Round(control.Bounds.Width, 1),
            Math.Round(control.Bounds.Height, 1),
            windowId,
            null);
    }

    /// <summary>
    /// Security grids always report "List". Otherwise the automation control type is used, falling
    /// back to the CLR type name when there is no peer or it throws.
    /// </summary>
    private static string RoleOf(Control control)
    {
        if (control is ISecurityGridFirstRowScroll)
        {
            return "List";
        }
        try
        {
            return ControlAutomationPeer.CreatePeerForElement(control)?.GetAutomationControlType().ToString()
                ?? control.GetType().Name;
        }
        catch (Exception)
        {
            return control.GetType().Name;
        }
    }

    /// <summary>
    /// Gathers everything the policy classifies on: type, display name, automation id, whether the
    /// control is a masked TextBox, window type and title, and the ancestor type names.
    /// </summary>
    private static DshUiProbe ProbeOf(
        Control control,
        Window window,
        IReadOnlyList<string> ancestors)
    {
        var type = control.GetType().FullName ?? control.GetType().Name;
        var name = NameOf(control);
        var id = AutomationProperties.GetAutomationId(control);
        return new DshUiProbe(
            type,
            name,
            id,
            control is TextBox { PasswordChar: not '\0' },
            window.GetType().FullName ?? window.GetType().Name,
            window.Title,
            ancestors);
    }

    /// <summary>
    /// Combines type, name, top-level identity hash, visibility and enabled state. Renaming, moving
    /// to another top level, hiding or disabling therefore changes it. Detached controls give null.
    /// </summary>
    private static string? Fingerprint(Control control)
    {
        var root = TopLevel.GetTopLevel(control);
        return root is null
            ? null
            : $"{control.GetType().FullName}|{NameOf(control)}|{RuntimeHelpers.GetHashCode(root)}|{control.IsVisible}|{control.IsEffectivelyEnabled}";
    }

    /// <summary>
    /// Gives null for non-weak targets and for collected controls. This is passed to the store's
    /// Resolve to compare against the published fingerprint.
    /// </summary>
    private static string? LiveFingerprint(object target)
        => target is WeakReference<Control> weak && weak.TryGetTarget(out var control)
            ? Fingerprint(control)
            : null;

    /// <summary>
    /// The whole action runs inside one UI-thread dispatch.
    /// </summary>
    public async Task<DshUiActionResult> ExecuteAsync(
        DshUiActionRequest request,
        Func<bool> isCurrent,
        CancellationToken token)
        => await Dispatcher.UIThread.InvokeAsync(() => Execute(request, isCurrent, token), DispatcherPriority.Normal, token);

    /// <summary>Applies a table action to the single matching quote table in the main window.</summary>
    public async Task<DshTableResult> ApplyTableActionAsync(
        DshTableAction action,
        Func<bool> isCurrent,
        CancellationToken token)
    => await Dispatcher.UIThread.InvokeAsync(() =>
    {
        // Any action requires exactly one candidate table in the visible main window that is
        // visible and enabled, optionally inside the given panel, and that passes policy with its
        // full ancestor chain.
        token.ThrowIfCancellationRequested();
        if (!isCurrent() || Lifetime?.MainWindow is not { } main || !main.IsVisible)
        {
            return new DshTableResult("host_table_unavailable", null);
        }

        var found = main.GetVisualDescendants().OfType<Control>()
            .Where(control => control is IQuoteTableActions
                && control.IsEffectivelyVisible && control.IsEffectivelyEnabled
                && ReferenceEquals(TopLevel.GetTopLevel(control), main)
                && (action.ComponentId is null || BelongsToPanel(control, action.ComponentId))
                && DshUiPolicy.Classify(ProbeOf(control, main,
                    control.GetVisualAncestors().OfType<Control>()
                        .Select(parent => parent.GetType().FullName ?? parent.GetType().Name).ToArray())) == DshUiBlock.None)
            .Take(2)
            .ToArray();
        // Take(2) is enough to tell none, one and ambiguous apart.
        if (found is not [{ } table])
        {
            return new DshTableResult(found.Length == 0 ? "host_table_not_found" : "host_table_ambiguous", null);
        }
        var interactive = (IQuoteTableActions)table;
        // Page scrolling returns the table's own result as the payload.
        if (action.Action == "scrollPage")
        {
            return new DshTableResult(null, interactive.ScrollPages(action.Pages));
        }
        // focusRow and scrollToStock share one call and differ only in the focus flag. Unknown
        // actions fall through to false and report unavailable.
        var applied = action.Action switch
        {
            "focusRow" or "scrollToStock" =>
                interactive.TryNavigateRow(action.Code, action.Market, action.Action == "focusRow"),
            "sortBy" => interactive.TrySortColumn(action.Field, action.Ascending),
            "setColumnWidth" => interactive.TrySetColumnWidth(action.Field, action.Width),
            _ => false
        };
        return new DshTableResult(applied ? null : "host_table_action_unavailable", null);
    }, DispatcherPriority.Normal, token);

    /// <summary>Whether <paramref name="control"/> lies inside the panel with this automation id.</summary>
    private static bool BelongsToPanel(Control control, string componentId)
        => control.GetVisualAncestors().OfType<Control>()
            .Any(parent => string.Equals(AutomationProperties.GetAutomationId(parent), componentId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A target comes either from a snapshot index checked by the store, or, for scroll actions
    /// without an index, from the largest visible scrollable control in the main window. Any other
    /// request without an index is invalid. The policy and enabled checks then run against the live
    /// tree.
    /// </summary>
    private DshUiActionResult Execute(
        DshUiActionRequest request,
        Func<bool> isCurrent,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!isCurrent() || Lifetime?.MainWindow is not { } main)
        {
            return new DshUiActionResult("host_ui_unavailable", null);
        }

        Control control;
        int? resolvedIndex;
        if (request.Index is { } requestedIndex)
        {
            var resolution = _store.Resolve(requestedIndex, request.Generation, LiveFingerprint);
            if (resolution.Error is { } staleError)
            {
                return new DshUiActionResult(staleError, null);
            }
            // The entry resolved, but its control has been collected or was never a control.
            if (resolution.Entry?.Target is not WeakReference<Control> weak || !weak.TryGetTarget(out control))
            {
                return new DshUiActionResult("host_ui_stale_index", null);
            }
        }
        else if (request.Action.StartsWith("scroll_", StringComparison.Ordinal))
        {
            // Area decides the choice. For example, a 400×300 viewer beats a 200×500 one.
            var candidates = main.GetVisualDescendants().OfType<Control>()
                .Where(candidate => candidate.IsEffectivelyVisible && IsScrollable(candidate)).ToList();
            resolvedIndex = DshUiScrollPlan.LargestIndex(
                candidates.Select(candidate => candidate.Bounds.Width * candidate.Bounds.Height).ToArray());
            if (resolvedIndex is not { } chosen)
            {
                return new DshUiActionResult("host_ui_not_interactive", null);
            }
            control = candidates[chosen];
        }
        else
        {
            return new DshUiActionResult("host_ui_invalid_request", null);
        }

        // A detached control, or one hosted outside a Window, is treated as stale.
        var window = TopLevel.GetTopLevel(control) as Window;
        if (window is null)
        {
            return new DshUiActionResult("host_ui_stale_index", null);
        }

        // Policy is re-evaluated on current ancestors because the tree may have changed since
        // inspection.
        var ancestors = control.GetVisualAncestors().OfType<Control>()
            .Select(ancestor => ancestor.GetType().FullName ?? ancestor.GetType().Name).ToArray();
        var block = DshUiPolicy.Classify(ProbeOf(control, window, ancestors));
        if (block != DshUiBlock.None)
        {
            return new DshUiActionResult(DshUiPolicy.ErrorFor(block), null);
        }
        if (!control.IsEffectivelyEnabled)
        {
            return new DshUiActionResult("host_ui_not_interactive", null);
        }

        // Captured before acting, since the action can change the name.
        var name = NameOf(control);
        // A missing YPercent becomes 0. How the plan uses it depends on the scroll action.
        var error = request.Action switch
        {
            "click" or "click_element" => Click(control),
            "input_text" => SetText(control, request.Text ?? string.Empty),
            "clear_text" => SetText(control, string.Empty),
            "select_item" => Select(control, request.Value ?? string.Empty),
            "scroll_to_top" or "scroll_to_bottom" or "scroll_to_percent" =>
                Scroll(control, request.Action, request.YPercent ?? 0),
            _ => "host_ui_invalid_request"
        };
        return new DshUiActionResult(error, name);
    }

    /// <summary>
    /// Tries the invoke, toggle and selection-item providers in that order, and the first one
    /// present is used.
    /// </summary>
    private static string? Click(Control control)
    {
        var peer = ControlAutomationPeer.CreatePeerForElement(control);
        if (peer?.GetProvider<IInvokeProvider>() is { } invoke)
        {
            invoke.Invoke();
            return null;
        }
        if (peer?.GetProvider<IToggleProvider>() is { } toggle)
        {
            toggle.Toggle();
            return null;
        }
        if (peer?.GetProvider<ISelectionItemProvider>() is { } selectable)
        {
            selectable.Select();
            return null;
        }
        return "host_ui_action_unsupported";
    }

    /// <summary>
    /// Only editable TextBoxes are accepted. A writable value provider is preferred, otherwise Text
    /// is assigned directly.
    /// </summary>
    private static string? SetText(Control control, string text)
    {
        if (control is not TextBox { IsReadOnly: false })
        {
            return "host_ui_action_unsupported";
        }
        var peer = ControlAutomationPeer.CreatePeerForElement(control);
        if (peer?.GetProvider<IValueProvider>() is { IsReadOnly: false } provider)
        {
            provider.SetValue(text);
            return null;
        }
        ((TextBox)control).Text = text;
        return null;
    }

    /// <summary>
    /// Matches case-sensitively on a ContentControl item's content text, otherwise on the item's
    /// ToString. Items "A", "B", "A" with value "A" report ambiguous.
    /// </summary>
    private static string? Select(Control control, string value)
    {
        if (control is not SelectingItemsControl selector)
        {
            return "host_ui_action_unsupported";
        }
        object?[] matches = selector.Items.Cast<object?>().Where(item =>
            string.Equals((item is ContentControl c ? c.Content?.ToString() : null) ?? item?.ToString(), value, StringComparison.Ordinal)).ToArray();
        return matches.Length switch
        {
            0 => "host_ui_option_not_found",
            > 1 => "host_ui_option_ambiguous",
            _ => Select(selector, matches[0])
        };
    }

    /// <summary>
    /// Always succeeds once a unique match exists.
    /// </summary>
    private static string? Select(SelectingItemsControl selector, object? match)
    {
        selector.SelectedItem = match;
        return null;
    }

    /// <summary>
    /// Uses the same thresholds as ActionsOf, so scroll targets chosen here are ones an inspection
    /// would also list as scrollable.
    /// </summary>
    private static bool IsScrollable(Control control) => control switch
    {
        ScrollViewer scroll => scroll.Extent.Height > scroll.Viewport.Height + 1,
        ISecurityGridFirstRowScroll engine => engine.MaxFirstRowIndex > 0,
        _ => false
    };

    /// <summary>
    /// A grid target is moved to the row the plan computes and checked by reading FirstRowIndex
    /// back. Otherwise the control itself, or its first descendant ScrollViewer, is scrolled and
    /// the offset verified within 1 px.
    /// </summary>
    private static string? Scroll(Control control, string action, int percent)
    {
        if (control is ISecurityGridFirstRowScroll engine)
        {
            if (engine.MaxFirstRowIndex <= 0)
            {
                return "host_ui_not_interactive";
            }
            if (DshUiScrollPlan.FirstRow(action, percent, engine.MaxFirstRowIndex) is not { } row)
            {
                return "host_ui_invalid_request";
            }
            engine.ScrollToFirstRow(row);
            return engine.FirstRowIndex == row ? null : "host_ui_scroll_not_applied";
        }

        var scrollViewer = control as ScrollViewer ?? control.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (scrollViewer is null)
        {
            return "host_ui_action_unsupported";
        }
        // For example, an extent of 1000 and a viewport of 400 give a maxOffset of 600, so 50%
        // lands at y 300.
        var maxOffset = Math.Max(0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height);
        if (maxOffset <= 1)
        {
            return "host_ui_not_interactive";
        }
        if (DshUiScrollPlan.ResolvePercent(action, percent) is not { } target)
        {
            return "host_ui_invalid_request";
        }
        var y = maxOffset * target / 100.0;
        scrollViewer.Offset = new Vector(scrollViewer.Offset.X, y);
        return Math.Abs(scrollViewer.Offset.Y - y) <= 1 ? null : "host_ui_scroll_not_applied";
    }

    /// <summary>
    /// Carries the element phase's results back from the UI-thread dispatch to InspectAsync.
    /// </summary>
    private sealed record ElementPart(
        string? Error,
        List<(DshUiNode Node, object Target, string Fingerprint)> Items,
        int Blocked,
        bool Truncated,
        IReadOnlyList<string> Windows);
}
