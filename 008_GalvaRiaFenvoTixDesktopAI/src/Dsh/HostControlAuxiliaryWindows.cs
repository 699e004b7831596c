/*
 * Manages auxiliary browser windows and the main panel for host-control requests, tied to an
 * account epoch. Execute validates a request on the UI thread, then hands a closure to the
 * caller's commit delegate. That closure dispatches by request type to main-panel actions, to
 * actions on the standalone panel window, or to creating, inspecting and acting on owned auxiliary
 * windows kept in _owned. Each owned window is an Entry whose Closed handler removes it and tells
 * the session. RevokeEpoch, Discard and Dispose close windows for one epoch, for one created
 * window, or for all of them. Panel state is pushed to the attached session through ProjectPanel,
 * both after actions and when the attached panel raises its change events.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Ai.Runtime;
using GalvaRia.CompositeControl;
using GalvaRia.Logging;
using GalvaRia.Product;
using GalvaRia.Product.Shell;
using GalvaRia.UI;
using System.Globalization;
using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Dispose may run on any thread and uses an interlocked flag. Every other member reads and writes
/// state on the UI thread, either by checking access or by running through OnUi.
/// </summary>
internal sealed class HostControlAuxiliaryWindows : IDisposable
{
    /// <summary>
    /// One owned auxiliary window. Epoch is the account epoch at creation. Closed is the exact
    /// delegate subscribed to Window.Closed, so Remove can unsubscribe it. A non-null InstanceKey
    /// lets Create bring back an existing window of the same role and epoch instead of opening
    /// another one.
    /// </summary>
    private sealed record Entry(
        string Id,
        string Role,
        long Epoch,
        GalvaRiaWindow Window,
        EventHandler Closed,
        string? InstanceKey = null)
    {
        /// <summary>
        /// Close sets this before calling Window.Close, so the assistant's Closing handler lets the
        /// close go ahead instead of cancelling it.
        /// </summary>
        internal bool ClosingByOwner { get; set; }
        /// <summary>
        /// Set by activate-assistant to the shell it switched into floating-assistant mode. Remove
        /// switches that mode off again.
        /// </summary>
        internal AiShellWindow? AssistantShell { get; set; }
    }

    /// <summary>
    /// Called on each request for the current root lease. A null, non-live or epoch-mismatched
    /// result makes requests return Unsupported.
    /// </summary>
    private Func<HostControlAuxiliaryRoot?> _rootProvider;
    private Func<DshShellPanel?>? _panelProvider;
    /// <summary>
    /// Owned windows keyed by window id with ordinal comparison. Create caps this at 32 entries.
    /// </summary>
    private readonly Dictionary<string, Entry> _owned = new(StringComparer.Ordinal);
    /// <summary>
    /// A random GUID in 32-hex-digit form, created per instance. It is embedded in every window id,
    /// so ids from separate instances do not collide.
    /// </summary>
    private readonly string _idNamespace = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Pre-incremented when an id is built, so the first id ends in "-1". Create refuses new
    /// windows once this reaches long.MaxValue.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// The epoch whose panel request last left the panel standalone, or 0. RevokeEpoch of that
    /// epoch re-embeds the panel.
    /// </summary>
    private long _panelEpoch;
    private HostControlSession? _session;
    private DshShellPanel? _attachedPanel;
    /// <summary>
    /// 0 while live and 1 after Dispose. It is set atomically and read with Volatile.Read inside
    /// the commit closure.
    /// </summary>
    private int _disposed;
    public HostControlAuxiliaryWindows(
        Func<HostControlAuxiliaryRoot?> root,
        Func<DshShellPanel?>? panelHost = null)
    {
        _rootProvider = root;
        _panelProvider = panelHost;
    }

    internal int Count
    {
        get
        {
            Dispatcher.UIThread.VerifyAccess();
            return _owned.Count;
        }
    }

    /// <summary>
    /// Without a session, Execute answers Unsupported and OnPanelPresentationChanged does nothing.
    /// </summary>
    internal void AttachSession(HostControlSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Moves both event subscriptions from the previously attached panel to the new one.
    /// Re-attaching the same panel unsubscribes first, so its handler is never registered twice.
    /// </summary>
    internal void AttachMainPanel(DshShellPanel shell)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_attachedPanel is not null)
        {
            _attachedPanel.PanelPresentationChanged -= OnPanelPresentationChanged;
            _attachedPanel.WorkspaceNavigationChanged -= OnPanelPresentationChanged;
        }
        _attachedPanel = shell;
        shell.PanelPresentationChanged += OnPanelPresentationChanged;
        shell.WorkspaceNavigationChanged += OnPanelPresentationChanged;
    }

    /// <summary>
    /// Drops events from any panel other than the attached one, and events arriving with no
    /// session. It also drops them unless the root lease is live, matches the session's current
    /// account epoch and is owned by this panel's shell, so stale events never overwrite state.
    /// </summary>
    private void OnPanelPresentationChanged(object? sender, EventArgs e)
    {
        var shell = _attachedPanel;
        if (shell is null || sender != shell || _session is null)
        {
            return;
        }
        var root = _rootProvider();
        if (root is null || !root.IsLive() || root.Epoch != _session.AccountEpoch || root.Owner != shell.Shell)
        {
            return;
        }
        ProjectPanel(shell);
    }

    /// <summary>
    /// Validation and initial-data admission run before commit and touch no state. The inner
    /// closure is passed to commit, and commit's return value is returned unchanged, including
    /// null. Cancellation is checked before commit and again at several points inside the closure.
    /// </summary>
    internal HostControlDataResult Execute(string type,
        JsonElement p,
        long epoch,
        Func<Func<HostControlDataResult?>, HostControlDataResult?> commit,
        CancellationToken token)
    {
        Dispatcher.UIThread.VerifyAccess();
        HostControlErrorCode ec = default;
        if (!HostControlWindowContract.Validate(type, p, out ec))
        {
            return new(null, ec);
        }
        // Filled by the role definition's TryAdmitInitialData. A role with no definition skips
        // admission here and later fails in Create with InternalError.
        string? instanceKey = null;
        if (type == "window.create")
        {
            var definition = AiAuxiliaryWindowDefinition.Find(p.GetProperty("role").GetString());
            if (definition is not null &&
                !definition.TryAdmitInitialData(
                    p.TryGetProperty("initialData", out var data) ? data : null,
                    out instanceKey))
            {
                return new(null, HostControlErrorCode.BadRequest);
            }
        }
        // Checked before commit so that a request already cancelled changes nothing.
        token.ThrowIfCancellationRequested();
        return commit(() =>
        {
            // Checked inside the closure because Dispose can set the flag from another thread at
            // any time. Requests on a disposed instance, without a session, or aimed at a surface
            // other than "main" are Unsupported.
            if (Volatile.Read(ref _disposed) != 0 ||
                _session is null || p.GetProperty("surfaceId").GetString() != "main") return new(
                null,
                HostControlErrorCode.Unsupported);

            // These four types act on the main panel rather than an owned window. They need the
            // panel provider's shell to own the lease, a lease epoch equal to the request epoch, a
            // live lease, and a visible panel.
            if (type is "window.panel" or "window.control" or "window.workspace" or "window.personal-center")
            {
                var lease = _rootProvider();
                var shell = _panelProvider?.Invoke();
                if (lease is null || shell is null || lease.Owner != shell.Shell || lease.Epoch != epoch ||
                    !lease.IsLive() || !shell.IsVisible)
                {
                    return new(null, HostControlErrorCode.Unsupported);
                }
                token.ThrowIfCancellationRequested();
                if (type == "window.personal-center")
                {
                    // Any action other than "switchAccount" runs the exit action.
                    var invoked = p.GetProperty("action").GetString() == "switchAccount"
                        ? shell.Shell.SwitchAccountAction : shell.Shell.ExitApplicationAction;
                    if (invoked is null)
                    {
                        return new(null, HostControlErrorCode.InternalError);
                    }
                    invoked();
                    return new(new { Accepted = true }, null);
                }
                if (type == "window.workspace")
                {
                    // Workspace requests need workspace navigation to exist.
                    if (shell.GetWorkspaceNavigation() is null)
                    {
                        return new(null, HostControlErrorCode.Unsupported);
                    }
                    var action = p.GetProperty("action").GetString();
                    // Navigating to an unknown directory gives NotFound, and an unknown market tab
                    // gives Unsupported. Any other action leaves the shell as it is and only
                    // republishes its state.
                    if (action == "navigate" &&
                        !shell.TryNavigateWorkspaceDirectory(p.GetProperty("directoryId").GetString()!))
                    {
                        return new(null, HostControlErrorCode.NotFound);
                    }
                    if (action == "open-market-tab" &&
                        !shell.TryOpenMarketTab(p.GetProperty("tab").GetString()!))
                    {
                        return new(null, HostControlErrorCode.Unsupported);
                    }
                    ProjectPanel(shell);
                    return new(new { Accepted = true }, null);
                }
                // window.panel goes to PanelAction, and window.control goes to ControlPanelWindow.
                return type == "window.panel"
                    ? PanelAction(shell, p, epoch, token)
                    : ControlPanelWindow(shell, p);
            }

            // For every type except create, the window must be in _owned with the request's epoch.
            // An id from an older epoch is NotFound even if that window is still open. Inspect and
            // close return before the live-root check, so a window can still be closed after its
            // root stops being live.
            Entry? existing = null;
            if (type != "window.create")
            {
                var id = p.GetProperty("windowId").GetString()!;
                if (!_owned.TryGetValue(id, out existing) || existing.Epoch != epoch)
                {
                    return new(null, HostControlErrorCode.NotFound);
                }
                if (type == "window.inspect")
                {
                    return new(Snapshot(existing), null);
                }
                if (p.GetProperty("action").GetString() == "close")
                {
                    Close(existing);
                    return new(new { WindowId = id, Closed = true }, null);
                }
            }
            // Create and all other window actions need the root for this epoch to be live with a
            // visible owner.
            var root = _rootProvider();
            if (root is null || root.Epoch != epoch || !root.IsLive() || !root.Owner.IsVisible)
            {
                return new(null, HostControlErrorCode.Unsupported);
            }
            token.ThrowIfCancellationRequested();
            if (type == "window.create")
            {
                return Create(p, root, epoch, instanceKey, token);
            }
            // Every non-create path above either found an entry or returned, so existing is set
            // here.
            var target = existing!;
            // An action that matches no case changes nothing, and the current snapshot is still
            // returned.
            switch (p.GetProperty("action").GetString())
            {
                // Only an assistant window whose root owner is an AiShellWindow qualifies. The
                // shell is recorded so that Remove can turn floating mode off.
                case "activate-assistant":
                    if (target.Role != "assistant" ||
                        root.Owner is not AiShellWindow shell)
                    {
                        return new(null, HostControlErrorCode.InternalError);
                    }
                    target.AssistantShell = shell;
                    shell.SetAssistantFloating(true);
                    break;
                case "show":
                    target.Window.Show(root.Owner);
                    break;
                case "hide":
                    target.Window.Hide();
                    break;
                case "focus":
                    target.Window.Show(root.Owner);
                    target.Window.Activate();
                    break;
                case "minimize":
                    target.Window.WindowState = WindowState.Minimized;
                    break;
                case "restore":
                    target.Window.WindowState = WindowState.Normal;
                    target.Window.Show(root.Owner);
                    break;
                // Width and height are assigned directly. The window's minimum and maximum of 64
                // and 4096, set in Create, bound the result.
                case "resize":
                    target.Window.Width = p.GetProperty("width").GetInt32();
                    target.Window.Height = p.GetProperty("height").GetInt32();
                    break;
                // Maximize is refused while in full screen. When enabled is false the state goes
                // back to Normal.
                case "maximize":
                    if (target.Window.WindowState == WindowState.FullScreen)
                    {
                        return new(null, HostControlErrorCode.InternalError);
                    }
                    target.Window.WindowState = p.GetProperty("enabled").GetBoolean()
                        ? WindowState.Maximized : WindowState.Normal;
                    break;
                case "topmost":
                    target.Window.Topmost = p.GetProperty("enabled").GetBoolean();
                    break;
                // MoveBy fails, and the request returns Unsupported, when the window is hidden,
                // not in Normal state, or has no screen.
                case "moveBy":
                    if (!MoveBy(target.Window, p.GetProperty("dx").GetInt32(), p.GetProperty("dy").GetInt32()))
                    {
                        return new(null, HostControlErrorCode.Unsupported);
                    }
                    break;
            }
            // The result is the window's state after the action.
            return new(Snapshot(target), null);
        });
    }

    /// <summary>
    /// Callers check _session for null first. Window state and topmost come from the panel owner
    /// only when the panel is standalone. An embedded panel reports "normal" and false. The
    /// workspace snapshot is null without navigation; otherwise it copies the entries into an array
    /// along with the current id.
    /// </summary>
    private void ProjectPanel(DshShellPanel shell)
    {
        var owner = shell.PanelOwner;
        var nav = shell.GetWorkspaceNavigation();
        _session!.SetMainPanelState(
            "main",
            "main",
            shell.IsPanelStandalone,
            shell.IsPanelFullscreen,
            shell.IsPanelStandalone ? WindowStateName(owner.WindowState) : "normal",
            shell.IsPanelStandalone && owner.Topmost,
            nav is null ? null : new HostControlWorkspaceSnapshot(
                nav.Entries.Select(
                    entry => new HostControlWorkspaceEntry(entry.Id, entry.Name)).ToArray(),
                nav.CurrentId));
    }

    /// <summary>
    /// Records whether the panel was standalone before the action. If the action or the
    /// cancellation check throws after the panel became standalone, the catch re-embeds it before
    /// rethrowing, so a failed request leaves no new standalone panel.
    /// </summary>
    private HostControlDataResult PanelAction(
        DshShellPanel shell,
        JsonElement p,
        long epoch,
        CancellationToken token)
    {
        var action = p.GetProperty("action").GetString();
        var wasStandalone = shell.IsPanelStandalone;
        try
        {
            switch (action)
            {
                case "popout":
                    shell.PopOutPanel();
                    break;
                case "restore":
                    shell.RestoreEmbeddedPanel(true);
                    break;
                case "collapse":
                // Both collapse and close only collapse the panel.
                case "close":
                    shell.SetPanelExpanded(false);
                    break;
                case "fullscreen":
                    shell.SetPanelFullscreen(true);
                    break;
                case "fullscreen-restore":
                    // Leaving full screen is only allowed for a standalone panel.
                    if (!shell.IsPanelStandalone)
                    {
                        return new(null, HostControlErrorCode.InternalError);
                    }
                    shell.SetPanelFullscreen(false);
                    break;
            }
            token.ThrowIfCancellationRequested();
            // Keeps the request epoch only while the panel is standalone, so that RevokeEpoch can
            // later re-embed it. An embedded result resets this to 0.
            _panelEpoch = shell.IsPanelStandalone ? epoch : 0;
        }
        catch
        {
            if (!wasStandalone && shell.IsPanelStandalone)
            {
                shell.RestoreEmbeddedPanel(false);
            }
            throw;
        }
        ProjectPanel(shell);
        return new(new
            {
                Surface = shell.IsPanelStandalone ? "standalone" : "embedded-panel",
                Fullscreen = shell.IsPanelFullscreen,
                Expanded = shell.IsPanelExpanded
            },
            null);
    }

    /// <summary>
    /// Acts on the standalone panel's own window. An embedded or hidden panel gives InternalError.
    /// While the window is in full screen, only topmost is accepted.
    /// </summary>
    private HostControlDataResult ControlPanelWindow(DshShellPanel shell, JsonElement p)
    {
        if (!shell.IsPanelStandalone || shell.PanelOwner is not GalvaRiaWindow window || !window.IsVisible)
        {
            return new(null, HostControlErrorCode.InternalError);
        }
        var action = p.GetProperty("action").GetString();
        if (window.WindowState == WindowState.FullScreen && action != "topmost")
        {
            return new(null, HostControlErrorCode.InternalError);
        }
        switch (action)
        {
            case "minimize":
                window.WindowState = WindowState.Minimized;
                break;
            case "restore":
                window.WindowState = WindowState.Normal;
                // Unlike restore on an owned window, this shows the window without an owner.
                window.Show();
                break;
            case "maximize":
                window.WindowState = p.GetProperty("enabled").GetBoolean()
                    ? WindowState.Maximized
                    : WindowState.Normal;
                break;
            case "topmost":
                window.Topmost = p.GetProperty("enabled").GetBoolean();
                break;
            case "moveBy":
                if (!MoveBy(window, p.GetProperty("dx").GetInt32(), p.GetProperty("dy").GetInt32()))
                {
                    return new(null, HostControlErrorCode.Unsupported);
                }
                break;
            case "restoreDefaultSize":
                shell.RestoreDefaultPanelWindowSize();
                break;
        }
        ProjectPanel(shell);
        // The snapshot reports id and role "main" rather than an aux- id.
        return new(SnapshotMain(window), null);
    }

    private static HostControlWindowSnapshot SnapshotMain(Window window) => new(
        "main",
        "main",
        window.IsVisible,
        window.IsActive,
        WindowStateName(window.WindowState),
        window.Width,
        window.Height,
        window.Topmost);

    /// <summary>
    /// Uses the screen that holds the window, falling back to the primary screen, and fails if
    /// neither exists. The new position is clamped into that screen's working area.
    /// </summary>
    private static bool MoveBy(Window window, int dx, int dy)
    {
        if (!window.IsVisible || window.WindowState != WindowState.Normal)
        {
            return false;
        }
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen is null)
        {
            return false;
        }
        var area = screen.WorkingArea;
        window.Position = ConstrainWindowMove(
            window.Position,
            window.Bounds.Size,
            area,
            screen.Scaling,
            dx,
            dy);
        return true;
    }

    // Bounds.Size is in DIPs while Screen.WorkingArea is in device pixels.  Scaling exactly
    // converts its ceiled DIP requirement before clamping the new top-left position. (代码审计1)
    internal static PixelPoint ConstrainWindowMove(
        PixelPoint position,
        Size size,
        PixelRect area,
        double scaling,
        int dx,
        int dy)
    {
        // Example: 800x600 DIPs at scaling 1.25 needs 1000x750 pixels, and dx 10 becomes 12.5,
        // rounded away from zero to 13 pixels. In an area from X 0 to Right 1920, x is clamped to
        // 0..920. If the window is wider than the area, Math.Max keeps the upper bound at area.X,
        // so the window pins to the left or top edge. Long arithmetic keeps the sum from
        // overflowing int before the clamp.
        var width = (long)Math.Ceiling(size.Width * scaling);
        var height = (long)Math.Ceiling(size.Height * scaling);
        var pixelDx = (long)Math.Round(dx * scaling, MidpointRounding.AwayFromZero);
        var pixelDy = (long)Math.Round(dy * scaling, MidpointRounding.AwayFromZero);
        var x = (int)Math.Clamp(position.X + pixelDx, area.X, Math.Max(area.X, area.Right - width));
        var y = (int)Math.Clamp(position.Y + pixelDy, area.Y, Math.Max(area.Y, area.Bottom - height));
        return new PixelPoint(x, y);
    }

    /// <summary>
    /// Normal and any state not listed map to "normal".
    /// </summary>
    private static string WindowStateName(WindowState state) => state switch
    {
        WindowState.Minimized => "minimized",
        WindowState.Maximized => "maximized",
        WindowState.FullScreen => "fullscreen",
        _ => "normal"
    };

    /// <summary>
    /// Reached from Execute only after the live-root check. A matching InstanceKey brings back the
    /// existing window: it is un-minimized, shown and activated, and a plain snapshot is returned
    /// instead of a creation result. MaxPerEpoch counts windows of this role in this epoch. The
    /// overall cap of 32 counts every epoch. Both limits give Unavailable.
    /// </summary>
    private HostControlDataResult Create(
        JsonElement p,
        HostControlAuxiliaryRoot lease,
        long epoch,
        string? instanceKey,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var role = p.GetProperty("role").GetString()!;
        var definition = AiAuxiliaryWindowDefinition.Find(role);
        if (definition is null)
        {
            return new(null, HostControlErrorCode.InternalError);
        }
        if (instanceKey is not null)
        {
            var existing = _owned.Values.FirstOrDefault(e =>
                e.Epoch == epoch && e.Role == role && e.InstanceKey == instanceKey);
            if (existing is not null)
            {
                if (existing.Window.WindowState == WindowState.Minimized)
                {
                    existing.Window.WindowState = WindowState.Normal;
                }
                existing.Window.Show(lease.Owner);
                existing.Window.Activate();
                return new(Snapshot(existing), null);
            }
        }
        if (definition.MaxPerEpoch is { } limit &&
            _owned.Values.Count(e => e.Epoch == epoch && e.Role == role) >= limit)
        {
            return new(null, HostControlErrorCode.Unavailable);
        }
        if (_owned.Count >= 32 ||
            _nextId == long.MaxValue)
        {
            return new(null, HostControlErrorCode.Unavailable);
        }
        // For example, the third window of an instance gets "aux-", the 32-hex namespace, and
        // "-3".
        var id = "aux-" + _idNamespace + "-" + (++_nextId).ToString(CultureInfo.InvariantCulture);
        // Title, width and height fall back to the role definition. Missing initialData becomes an
        // empty JSON object.
        var title = p.TryGetProperty("title", out var titleValue) ? titleValue.GetString()! : definition.DefaultTitle ?? "Lumora AI";
        var width = p.TryGetProperty("width", out var widthValue) ? widthValue.GetInt32() : definition.Width;
        var height = p.TryGetProperty("height", out var heightValue) ? heightValue.GetInt32() : definition.Height;
        var initialData = p.TryGetProperty("initialData", out var initialValue)
            ? initialValue
            : JsonSerializer.SerializeToElement(new { });
        // The view loads the lease's ready URL, with a navigation policy anchored to the same URL.
        // Its user script comes from CreateGlobals, carrying this window's id, role and data.
        var browser = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            lease.Ready.Url.AbsoluteUri,
            title,
            "SuperCode",
            "SuperCode",
            0d,
            0d,
            0d,
            0d,
            default(GalvaRiaBrowserSurfaceStyle),
            default(GalvaRiaDiscoverySkinMode),
            GalvaRiaWebBridgeMode.None,
            true,
            true,
            null,
            null,
            false,
            null,
            null,
            false,
            null,
            null,
            null,
            null,
            null,
            default(GalvaRiaBrowserWindowChromeStyle),
            null,
            null,
            null,
            new GalvaRiaBrowserNavigationPolicy(lease.Ready.Url, _ => { }, null, null, true),
            new GalvaRiaBrowserUserScript(
                CreateGlobals(
                    lease.Ready.Url,
                    id,
                    role,
                    initialData,
                    definition.WorkbenchPageId),
                "galvariaAuxiliaryShell",
                _ => { },
                16384),
            null,
            null));
        var window = new GalvaRiaWindow(title, browser, width, height)
        {
            ShowActivated = definition.ShowActivated,
            Topmost = role == "notification-popup",
            MinWidth = 64,
            MinHeight = 64,
            MaxWidth = 4096,
            MaxHeight = 4096
        };
        AutomationProperties.SetAutomationId(window, "supercode-auxiliary-" + role);
        if (role == "assistant")
        {
            AddAssistantTopmostButton(window);
        }
        // The closed handler captures the variable entry, which is assigned on the next line. This
        // lets the delegate stored in Entry refer to the Entry that holds it.
        Entry? entry = null;
        EventHandler closed = (_, _) => { if (entry is not null) Remove(entry); };
        entry = new Entry(id, role, epoch, window, closed, instanceKey);
        // A user close of the assistant window (reason WindowClosing) is cancelled and forwarded
        // to the session as a close request. Closes started by Close, and closes for other
        // reasons, go ahead.
        window.Closing += (_, args) =>
        {
            if (role != "assistant" || entry.ClosingByOwner ||
                args.CloseReason != WindowCloseReason.WindowClosing)
            {
                return;
            }
            args.Cancel = true;
            _session?.RequestSurfaceClose(id, epoch);
        };
        window.Closed += closed;
        // The entry is registered before the window is shown. From here on, failure, cancellation,
        // a non-live lease or a session refusal all close and remove it again.
        _owned.Add(id, entry);
        try
        {
            token.ThrowIfCancellationRequested();
            AppIconProvider.ApplyTo(window);
            if (!lease.IsLive() ||
                !_session!.SetStandaloneWindowState(id, role, epoch, Array.Empty<string>()))
            {
                Close(entry);
                return new(null, HostControlErrorCode.Unsupported);
            }
            window.Show(lease.Owner);
            token.ThrowIfCancellationRequested();
            var snapshot = Snapshot(entry);
            // The result reflects the snapshot taken after Show.
            return new(new HostControlWindowCreated(
                id, role, snapshot.Visible, snapshot.Focused, snapshot.State,
                snapshot.Width, snapshot.Height, epoch, false), null);
        }
        catch
        {
            Close(entry);
            throw;
        }
    }

    /// <summary>
    /// The button toggles Topmost. Refresh updates the accessible name, tooltip and icon whenever
    /// TopmostProperty changes, whether the change came from this button or from a topmost request.
    /// The handler is removed on Closed. The first Refresh sets the labels before the button is
    /// added.
    /// </summary>
    private static void AddAssistantTopmostButton(GalvaRiaWindow window)
    {
        var button = GalvaRiaWindow.CreateTitleBarIconButton(IconKeys.CommonPin);
        button.Click += (_, _) => window.Topmost = !window.Topmost;
        void Refresh()
        {
            var label = window.Topmost ? "取消置顶" : "始终置顶";
            AutomationProperties.SetName(button, label);
            ToolTip.SetTip(button, label);
            if (button.Content is GalvaRiaIcon icon)
            {
                icon.IconKey = window.Topmost ? IconKeys.FillPin : IconKeys.CommonPin;
            }
        }
        void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property == Window.TopmostProperty)
            {
                Refresh();
            }
        }
        window.PropertyChanged += OnPropertyChanged;
        window.Closed += (_, _) => window.PropertyChanged -= OnPropertyChanged;
        Refresh();
        window.AddTitleBarButton(button);
    }

    /// <summary>
    /// Popup roles require data to hold a presentationId string. The workbench object is built from
    /// the original role and is included only when workbenchPageId is set. For example, role
    /// "assistant" with data holding sessionId "s1" and other fields yields role "secondary" and
    /// data holding only sessionId "s1" and assistant true.
    /// </summary>
    internal static string CreateGlobals(Uri readyUrl, string id, string role, JsonElement data, string? workbenchPageId = null)
    {
        object workbench = role is "widget-popup" or "notification-popup"
            ? (object)new
            {
                version = 1,
                pageId = workbenchPageId,
                presentationId = data.GetProperty("presentationId").GetString()
            }
            : new { version = 1, pageId = workbenchPageId };
        if (role == "assistant")
        {
            role = "secondary";
            data = JsonSerializer.SerializeToElement(new
            {
                sessionId = data.GetProperty("sessionId").GetString(),
                assistant = true
            });
        }
        object globals = workbenchPageId is not null
            ? (object)new { role, id, data, workbench }
            : new { role, id, data };
        // The last argument is true only for role "settings", checked after the assistant rewrite.
        return SuperCodeWindowGlobals.Create(readyUrl, globals, role == "settings");
    }

    private static HostControlWindowSnapshot Snapshot(Entry entry) => new(
        entry.Id,
        entry.Role,
        entry.Window.IsVisible,
        entry.Window.IsActive,
        WindowStateName(entry.Window.WindowState),
        entry.Window.Width,
        entry.Window.Height,
        entry.Window.Topmost);

    /// <summary>
    /// Remove can run twice for one entry, from Close's finally and from the Closed handler. The
    /// Remove result makes the second call return early. It unsubscribes Closed, ends
    /// floating-assistant mode, detaches the window content and tells the session.
    /// </summary>
    private void Remove(Entry entry)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!_owned.Remove(entry.Id))
        {
            return;
        }
        entry.Window.Closed -= entry.Closed;
        entry.AssistantShell?.SetAssistantFloating(false);
        entry.Window.WindowContent = null;
        _session?.RemoveSurface(entry.Id, entry.Epoch);
    }

    /// <summary>
    /// The flag is set before Close so the assistant's Closing handler will not cancel it. The
    /// finally block removes the entry even if Window.Close throws. Any exception still propagates.
    /// </summary>
    private void Close(Entry entry)
    {
        entry.ClosingByOwner = true;
        try
        {
            entry.Window.Close();
        }
        finally
        {
            Remove(entry);
        }
    }

    // Native cleanup must not make a successfully revoked/closed account look failed.
    private void CloseSafely(Entry entry)
    {
        try
        {
            Close(entry);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError("[host-control] auxiliary close failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Runs inline on the UI thread; otherwise it posts the work, so callers off the UI thread
    /// return before cleanup runs. Exceptions are logged by type name and not rethrown.
    /// </summary>
    private static void OnUi(Action action)
    {
        void CleanupSafely()
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError("[host-control] auxiliary cleanup failed: " + exception.GetType().Name);
            }
        }
        if (Dispatcher.UIThread.CheckAccess())
        {
            CleanupSafely();
        }
        else
        {
            Dispatcher.UIThread.Post(CleanupSafely);
        }
    }

    internal void RevokeEpoch(long epoch)
    {
        OnUi(() =>
        {
            // The matching entries are copied to an array because CloseSafely removes entries from
            // _owned during the loop.
            foreach (var entry in _owned.Values.Where(e => e.Epoch == epoch).ToArray())
            {
                CloseSafely(entry);
            }
            if (_panelEpoch == epoch)
            {
                _panelEpoch = 0;
                var shell = _panelProvider?.Invoke();
                if (shell is not null && shell.IsPanelStandalone)
                {
                    shell.RestoreEmbeddedPanel(false);
                }
            }
        });
    }

    /// <summary>
    /// Only HostControlWindowCreated payloads are handled. The window is closed only if it is still
    /// owned with the same epoch; other payloads are ignored.
    /// </summary>
    internal void Discard(object? payload)
    {
        if (payload is HostControlWindowCreated created)
        {
            OnUi(() =>
            {
                if (_owned.TryGetValue(created.WindowId, out var entry) && entry.Epoch == created.AccountEpoch)
                {
                    CloseSafely(entry);
                }
            });
        }
    }

    /// <summary>
    /// Only the first call does anything. Because the flag is set before cleanup, commit closures
    /// that run later return Unsupported. Cleanup closes every window, unsubscribes from the
    /// attached panel, re-embeds a standalone panel and drops the session.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        OnUi(() =>
        {
            foreach (var entry in _owned.Values.ToArray())
            {
                CloseSafely(entry);
            }
            _panelEpoch = 0;
            if (_attachedPanel is not null)
            {
                _attachedPanel.PanelPresentationChanged -= OnPanelPresentationChanged;
                _attachedPanel.WorkspaceNavigationChanged -= OnPanelPresentationChanged;
            }
            _attachedPanel = null;
            var shell = _panelProvider?.Invoke();
            if (shell is not null && shell.IsPanelStandalone)
            {
                shell.RestoreEmbeddedPanel(false);
            }
            _session = null;
        });
    }
}
