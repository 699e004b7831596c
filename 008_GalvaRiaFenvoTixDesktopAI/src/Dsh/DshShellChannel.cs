/*
 * Connects a host-control channel to the AI shell window. Execute reads JSON commands, applies
 * them to the shell, and replies with a snapshot of the panel state. Every change, whether it
 * comes from a command or from a shell or panel event, goes through Commit. Commit rebuilds the
 * state in DshPanelStateMachine from the shell's current properties, pushes the sidebar collapsed
 * flag back to the shell, and publishes the host form of the state. The constructor, Execute and
 * Dispose assert the Avalonia UI thread, and after Dispose every command returns Conflict.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

using GalvaRia.Ai.Runtime;
using GalvaRia.Product.Shell;
using GalvaRia.Product.Shell.Copilot;
using GalvaRia.Logging;
using Avalonia.Threading;
using System.Text.Json;

internal sealed class DshShellChannel : IDisposable
{
    internal const string SurfaceId = "main";
    private readonly AiShellWindow _shell;
    private readonly DshShellPanel _panel;
    private readonly Action<HostControlShellState> _publish;
    private readonly string? _account;
    /// <summary>
    /// Holds the user's own choice to collapse the sidebar. EffectiveCollapsed can still collapse
    /// the sidebar when this is false.
    /// </summary>
    private bool _collapsedPreference;
    private bool _disposed;
    private readonly DshPanelStateMachine _state = new();

    internal DshShellChannel(AiShellWindow shell, DshShellPanel panel,
        string? account, Action<HostControlShellState> publish)
    {
        Dispatcher.UIThread.VerifyAccess();
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        // A blank or whitespace account becomes null, and a null account turns off both loading
        // and saving of the collapsed preference.
        _account = string.IsNullOrWhiteSpace(account) ? null : account;
        _collapsedPreference = _account is not null && CopilotPreferencesStore
            .LoadHistorySidebarCollapsed(_account);
        _shell.LayoutChanged += OnLayoutChanged;
        _shell.DockSideChanged += OnDockSideChanged;
        _panel.PanelPresentationChanged += OnPresentationChanged;
        _shell.WebWorkspaceCopilotVisibilityChanged += Refresh;
        _shell.HomeHistoryPeekChanged += Refresh;
        // The shell calls this delegate to report sidebar toggles, and Dispose clears it again.
        _shell.SetHistorySidebarCollapsedAction = ToggleFromShell;
        // Runs a first Commit so the state already holds the shell's current width before any
        // command arrives.
        Observe(_shell.CopilotSnapshot.EmbeddedWidthDip);
    }

    internal HostControlShellState Current => ToHost(_state.Current);

    internal HostControlDataResult Execute(JsonElement p)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed) return new HostControlDataResult(null,
            HostControlErrorCode.Conflict);
        // GetProperty throws KeyNotFoundException when the property is missing. This applies here
        // and to every later lookup.
        var action = p.GetProperty("action").GetString();
        if (action == "set-unread-sessions")
        {
            // Each session id gets a count of 1, and the total passed with them is the number of
            // ids. For example, three ids give a total of 3.
            var ids = p.GetProperty("sessionIds").EnumerateArray()
                .Select(id => new KeyValuePair<string, int>(id.GetString()!, 1)).ToArray();
            _shell.SetUnreadState(ids.Length, ids);
            return Reply();
        }

        if (action == "get-layout") return Reply();
        if (action == "declare-rail-plugins")
        {
            _shell.SetRailPlugins(p.GetProperty("plugins").EnumerateArray().Select(item =>
                new AiShellRailPlugin(
                    item.GetProperty("id").GetString()!,
                    item.GetProperty("label").GetString()!,
                    item.GetProperty("iconPath").GetString()!,
                    item.GetProperty("defaultPinned").GetBoolean())).ToArray());
            return Reply();
        }

        if (action == "declare-pages")
        {
            _shell.SetWebPageAvailability(p.GetProperty("pages").EnumerateArray()
                .Select(page => page.GetString()!).ToArray());
            return Reply();
        }

        // The four actions above skip this check. Every other action, including an unknown one,
        // must send an expectedRevision equal to the current revision before it reaches the
        // switch.
        if (p.GetProperty("expectedRevision").GetInt64() != _state.Current.Revision)
            return new HostControlDataResult(null, HostControlErrorCode.Conflict);
        switch (action)
        {
            case "set-layout":
                // "ai-expanded" maps to "aiExpanded" and "native-expanded" maps to
                // "nativeExpanded". Any other value, including null, falls back to "split".
                var layout = p.GetProperty("layout").GetString()
                    switch { "ai-expanded" => "aiExpanded", "native-expanded" => "nativeExpanded",
                        _ => "split" };
                // While the system settings page is active, only a request for the layout already
                // in place is accepted.
                if (_shell.IsSystemSettingsPageActive && layout != _shell.LayoutMode)
                    return new HostControlDataResult(null, HostControlErrorCode.Conflict);
                var isSplitToNativeExpand = _shell.LayoutMode == "split"
                    && layout == "nativeExpanded";
                _shell.SetLayoutMode(layout);
                // The shell can refuse the new mode, so LayoutMode is read again and a mismatch is
                // reported as Conflict.
                if (_shell.LayoutMode != layout)
                    return new HostControlDataResult(null, HostControlErrorCode.Conflict);
                if (isSplitToNativeExpand)
                    _shell.RememberStartupChatVisibility(false);
                // Observe runs Commit even if the width has not changed, so the new layout is
                // published.
                Observe(_shell.CopilotSnapshot.EmbeddedWidthDip);
                return Reply();
            case "set-history-sidebar-state":
                SetPreference(p.GetProperty("isCollapsed").GetBoolean());
                // The identity update still makes Commit recompute the derived fields from the new
                // preference.
                Commit(static state => state);
                return Reply();
            case "dismiss-home-history":
                if (!_shell.DismissHomeHistory(
                    p.GetProperty("revealChat").GetBoolean()))
                    return new HostControlDataResult(null, HostControlErrorCode.Conflict);
                return Reply();
            case "open-workspace-chat":
                _shell.SetWebWorkspaceCopilotVisible(true);
                if (!_shell.WebWorkspaceCopilotVisible)
                    return new HostControlDataResult(null, HostControlErrorCode.Conflict);
                return Reply();
            case "close-workspace-chat":
                _shell.SetWebWorkspaceCopilotVisible(false);
                return _shell.WebWorkspaceCopilotVisible
                    ? new HostControlDataResult(null, HostControlErrorCode.Conflict)
                    : Reply();
            case "set-workspace-copilot-width":
                if (!_shell.TrySetWebWorkspaceCopilotWidth(
                    p.GetProperty("widthDip").GetDouble()))
                    return new HostControlDataResult(null, HostControlErrorCode.Conflict);
                return Reply();
            case "reset-workspace-copilot-width":
                if (!_shell.TryResetWebWorkspaceCopilotWidth())
                    return new HostControlDataResult(null, HostControlErrorCode.Conflict);
                return Reply();
            case "set-dock-side":
                // Any side other than "right", including null, docks the panel on the left.
                _shell.SetCopilotDockSide(p.GetProperty("side").GetString() == "right"
                    ? CopilotDockSide.Right : CopilotDockSide.Left);
                return Reply();
            default:
                return new HostControlDataResult(null, HostControlErrorCode.Unsupported);
        }
    }

    /// <summary>
    /// Wraps the current host state in an anonymous object under the key shell.
    /// </summary>
    private HostControlDataResult Reply() =>
        new(new { shell = Current }, null);
    internal void Refresh() => Commit(static state => state);
    private void OnLayoutChanged(ValueTuple<string, double> change) => Observe(change.Item2);
    private void OnPresentationChanged(object? sender, EventArgs e) => Commit(static state => state);
    private void OnDockSideChanged(CopilotDockSide _) => Refresh();

    /// <summary>
    /// Clamps the width to 0..8192 DIP, so -5 becomes 0 and 10000 becomes 8192.
    /// </summary>
    private void Observe(double widthDip)
    {
        if (_disposed) return;
        Commit(state => state with { SidebarWidthDip = Math.Clamp(widthDip, 0, 8192) });
    }

    private void ToggleFromShell(bool collapsed)
    {
        if (_disposed) return;
        SetPreference(collapsed);
        Commit(static state => state);
    }

    private void SetPreference(bool collapsed)
    {
        // Repeating the same value does nothing, which avoids a redundant save.
        if (_collapsedPreference == collapsed) return;
        _collapsedPreference = collapsed;
        // If saving fails, only a warning is logged, and the in-memory preference keeps the new
        // value.
        if (_account is not null && !CopilotPreferencesStore
            .SaveHistorySidebarCollapsed(_account, collapsed))
            LogHelper.Quote.LogWarn("[SuperCode] 历史栏状态保存失败");
    }

    /// <summary>
    /// The sidebar is collapsed if the user asked for it, or if the mode is "split" and the panel
    /// is not standalone, or if the mode is "ai-expanded" and the active page is a web page other
    /// than "home". Because &amp;&amp; binds tighter than ||, each line is a separate condition.
    /// </summary>
    private bool EffectiveCollapsed(string layout) =>
        _collapsedPreference
        || layout == "split" && !_panel.IsPanelStandalone
        || layout == "ai-expanded" && _shell.ActiveShellPage is { } page
            && page != "home" && AiShellPages.IsWebPage(page);

    private void Commit(Func<DshPanelState, DshPanelState> update)
    {
        if (_disposed) return;
        var result = _state.ObserveShell(state =>
        {
            // The caller's update runs first. The assignments below then overwrite the fields
            // taken from the shell, so a caller can only change the other fields, such as
            // SidebarWidthDip.
            var updated = update(state);
            var layout = _shell.ProjectedCopilotLayoutMode;
            var mode = DshPanelStateMachine.MapMode(layout);
            updated = updated with
            {
                Layout = mode,
                AiContentVisible = layout != "nativeExpanded",
                HistorySidebar = new DshPanelSidebar(EffectiveCollapsed(mode)),
                WorkspaceCopilotVisible = _shell.WebWorkspaceCopilotVisible,
                HomeHistoryPeek = _shell.HomeHistoryPeekVisible,
            };
            var snapshot = _shell.CopilotSnapshot;
            updated = updated with { DockSide = snapshot.DockSide == CopilotDockSide.Right ? "right" : "left" };
            return updated;
        });
        // When the state machine rejects the update, nothing is pushed to the shell or published.
        if (!result.Ok) return;
        _shell.SetHistorySidebarCollapsed(result.State!.HistorySidebar.Collapsed);
        // A failing publisher is logged with only its exception type name and is not rethrown, so
        // event handlers and Execute still finish.
        try { _publish(ToHost(result.State)); }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError("[SuperCode] shell state publish failed: "
                + exception.GetType().Name);
        }
    }

    private static HostControlShellState ToHost(DshPanelState state) => new(
        state.Layout, state.SidebarWidthDip, state.Revision,
        new HostControlShellSidebar(state.HistorySidebar.Collapsed),
        state.AiContentVisible, state.WorkspaceCopilotVisible, state.DockSide,
        state.HomeHistoryPeek ? true : null);

    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Calling Dispose a second time does nothing. Setting _disposed first makes later Commit,
        // Observe and ToggleFromShell calls return early.
        if (_disposed) return;
        _disposed = true;
        _shell.LayoutChanged -= OnLayoutChanged;
        _shell.DockSideChanged -= OnDockSideChanged;
        _panel.PanelPresentationChanged -= OnPresentationChanged;
        _shell.SetHistorySidebarCollapsedAction = null;
        _shell.WebWorkspaceCopilotVisibilityChanged -= Refresh;
        _shell.HomeHistoryPeekChanged -= Refresh;
    }
}

/// <summary>
/// A workspace entry, given by its id and display name.
/// </summary>
internal sealed record DshWorkspaceDirectory(string Id, string Name);
/// <summary>
/// The list of workspace entries together with the id of the current one.
/// </summary>
internal sealed record DshWorkspaceNavigation(
    IReadOnlyList<DshWorkspaceDirectory> Entries, string CurrentId);
