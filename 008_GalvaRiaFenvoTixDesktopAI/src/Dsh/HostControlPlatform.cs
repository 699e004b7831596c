/*
 * Routes host-control requests from a web page to native desktop features, among them external
 * sites, plugin overlays, auxiliary windows, the shell panel, article tabs, share capture,
 * previews, project forms, preferences, theme, clipboard, context menus and file picking. The
 * constructor builds optional sub-handlers from the supplied factories. It also derives
 * Capabilities by keeping only the contract request types that something backs. ExecuteOnUiAsync
 * dispatches on the type string and runs each side-effecting step through the caller's commit
 * callback, returning any error from commit unchanged. RevokeEpoch, Discard and Dispose fan out to
 * the sub-handlers, so state tied to an epoch can be dropped as a group.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Ai.Runtime;
using GalvaRia.Business.Appearance;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Product.Shell;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>宿主能力门面。</summary>
internal sealed class HostControlPlatform : IHostControlPlatform, IDisposable
{
    internal const string MicrophoneSettingsUri = "x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone";
    private readonly Func<Window> _window;
    private readonly Func<Control> _webView;
    private readonly Func<Control, CancellationToken, Task<Size>>? _readViewport;
    private readonly Func<(string Code, string Name)?>? _previewAccount;
    private readonly Func<string, bool>? _openSystem;
    private readonly Func<HostControlAuxiliaryRoot?>? _auxiliaryRoot;
    private readonly Func<JsonElement, HostControlDataResult>? _shellPanel;
    private readonly HostControlFileHandles _files = new();
    private readonly HostControlArticleTabs _articles;
    private readonly HostControlGeneralPreferences? _preferences;
    private int _interactive;
    private Task<IReadOnlyList<IStorageFile>?>? _pendingPicker;

    /// <summary>
    /// Only window and webView are required; each optional factory turns on the sub-handler and
    /// capability that depends on it.
    /// </summary>
    public HostControlPlatform(
        Func<Window> window,
        Func<Control> webView,
        Func<Control, CancellationToken, Task<Size>>? readViewport = null,
        Func<(string Code, string Name)?>? previewAccount = null,
        Func<string, bool>? openSystem = null,
        Func<HostControlAuxiliaryRoot?>? auxiliaryRoot = null,
        Func<HostControlExternalSiteRoot?>? externalSiteRoot = null,
        IHostControlCookie? externalSiteCookie = null,
        Func<string, CancellationToken, Task<bool>>? externalSiteStock = null,
        Func<DshShellPanel?>? mainPanel = null,
        Func<JsonElement, HostControlDataResult>? shellPanel = null,
        Func<AiShellWindow?>? articleShell = null,
        Func<GalvaRiaBrowserOptions, GalvaRiaBrowserView?>? createArticleView = null)
    {
        _window = window;
        _webView = webView;
        _readViewport = readViewport;
        _previewAccount = previewAccount;
        _openSystem = openSystem;
        _auxiliaryRoot = auxiliaryRoot;
        _shellPanel = shellPanel;
        // Wrapping articleShell in a lambda lets a null factory simply yield a null shell.
        _articles = new(() => articleShell?.Invoke(), createArticleView);
        // A missing auxiliaryRoot factory is replaced by one that returns null, so
        // AuxiliaryWindows always gets a callable factory.
        AuxiliaryWindows = new(auxiliaryRoot ?? (() => null), mainPanel);
        // Preferences exist only when a main panel factory is given; otherwise app.preference is
        // answered with Denied.
        _preferences = mainPanel is null ? null : new();
        // External sites need both a root and a cookie store; without a viewport reader the
        // default HostControlMenuPlacement reader is used.
        ExternalSite = externalSiteRoot is not null && externalSiteCookie is not null
            ? new(externalSiteRoot, externalSiteCookie, readViewport ?? HostControlMenuPlacement.ReadViewportAsync,
                externalSiteStock, openSystem)
            : null;
        // Plugin sites exist only on macOS with a main panel. The web view is offered only while
        // the panel is known not to be standalone, and a null panel yields null.
        PluginSites = OperatingSystem.IsMacOS() && mainPanel is not null
            ? new(
                () => mainPanel()?.PluginSiteOverlay,
                () => mainPanel()?.IsPanelStandalone == false ? webView() : null,
                readViewport ?? HostControlMenuPlacement.ReadViewportAsync)
            : null;
        // The filter mirrors the sub-handlers built above. For example, on Windows with no
        // mainPanel, external-site.plugin, app.preference and the four window.* panel types are
        // dropped. article.open additionally needs macOS 14 or later and an article shell.
        Capabilities = Array.AsReadOnly(HostControlPlatformContract.Requests
            .Where(type => (type != "external-site.plugin" || (OperatingSystem.IsMacOS() && mainPanel is not null))
                && (type != "article.open" || (OperatingSystem.IsMacOSVersionAtLeast(14) && articleShell is not null))
                && (type != "external-site.request" || (externalSiteRoot is not null && externalSiteCookie is not null))
                && (type != "app.preference" || mainPanel is not null)
                && (type != "preview.openSystem" || previewAccount is not null)
                && (type != "preview.saveAs" || previewAccount is not null)
                && (type is not ("share.capturePreview" or "share.qr") || auxiliaryRoot is not null)
                && (!HostControlWindowContract.IsRequest(type) || auxiliaryRoot is not null)
                && (type is not ("window.panel" or "window.control" or "window.workspace" or "window.personal-center") || mainPanel is not null)
                && (type != "shell.panel" || shellPanel is not null))
            .ToArray());
    }

    internal HostControlAuxiliaryWindows AuxiliaryWindows { get; }
    internal void AttachSession(HostControlSession session) => AuxiliaryWindows.AttachSession(session);
    internal void RefreshArticleTheme() => _articles.RefreshTheme();
    internal void ToggleQuickHide() => _preferences?.ToggleQuickHide();
    /// <summary>
    /// Attaching a main panel also binds preferences to the panel owner, when preferences exist.
    /// </summary>
    internal void AttachMainPanel(DshShellPanel shell)
    {
        AuxiliaryWindows.AttachMainPanel(shell);
        _preferences?.Attach(shell.PanelOwner);
    }

    internal HostControlExternalSite? ExternalSite { get; }
    internal HostControlExternalSite.PluginSites? PluginSites { get; }
    public IReadOnlyList<string> Capabilities { get; }
    /// <summary>
    /// Revocation is passed to every sub-handler. Ending shortcut recording is posted to the UI
    /// thread rather than run inline.
    /// </summary>
    public void RevokeEpoch(long epoch)
    {
        PluginSites?.RevokeEpoch(epoch);
        _files.RevokeEpoch(epoch);
        AuxiliaryWindows.RevokeEpoch(epoch);
        ExternalSite?.RevokeEpoch(epoch);
        _articles.RevokeEpoch(epoch);
        Dispatcher.UIThread.Post(() => _preferences?.EndShortcutRecording());
    }

    /// <summary>
    /// Only file handles and auxiliary windows hold discardable payloads.
    /// </summary>
    public void Discard(object? payload)
    {
        _files.Discard(payload);
        AuxiliaryWindows.Discard(payload);
    }

    public void Dispose()
    {
        PluginSites?.Dispose();
        _files.Dispose();
        AuxiliaryWindows.Dispose();
        ExternalSite?.Dispose();
        _articles.Dispose();
        _preferences?.Dispose();
    }

    public Task<HostControlDataResult> ExecuteAsync(
        string type,
        JsonElement p,
        long epoch,
        Func<Func<HostControlDataResult>, HostControlDataResult> commit,
        CancellationToken token) => ExecuteOnUiAsync(type, p, epoch, commit, token);
    /// <summary>
    /// Requests are checked in a fixed order. External-site, plugin, window, shell-panel and
    /// article requests are routed before the main-surface check, so they do not need the main
    /// window to be visible.
    /// </summary>
    private async Task<HostControlDataResult> ExecuteOnUiAsync(
        string type,
        JsonElement p,
        long epoch,
        Func<Func<HostControlDataResult>, HostControlDataResult> commit,
        CancellationToken token)
    {
        // A token cancelled before dispatch throws instead of returning an error result.
        token.ThrowIfCancellationRequested();
        if (type == "external-site.request")
            return ExternalSite is null
                ? new(null, HostControlErrorCode.Denied)
                : await ExternalSite.ExecuteAsync(p, epoch, commit, token);
        if (type == "external-site.plugin")
            return PluginSites is null ? new(null, HostControlErrorCode.Denied) : await PluginSites.ExecutePluginAsync(p, epoch, commit, token);
        if (HostControlWindowContract.IsRequest(type))
            return AuxiliaryWindows.Execute(type, p, epoch, commit, token);
        if (type == "shell.panel")
            return _shellPanel is null ? new(null, HostControlErrorCode.Denied) : commit(() => _shellPanel(p));
        if (type == "article.open")
            return await _articles.OpenAsync(p.GetProperty("url").GetString()!, p.GetProperty("title").GetString(), epoch, commit, token);
        // Every request type below needs a visible owner window, a web view and surfaceId "main";
        // anything else gets Unsupported.
        var owner = _window();
        var view = _webView();
        if (owner is null || view is null || !owner.IsVisible || p.GetProperty("surfaceId").GetString() != "main")
            return new(null, HostControlErrorCode.Unsupported);
        if (type is "share.capturePreview" or "share.qr")
        {
            HostControlAuxiliaryRoot? root = _auxiliaryRoot?.Invoke();
            // A missing auxiliary root, or one from a different epoch, yields ConnectionFailed
            // before any capture starts.
            if (root?.Epoch != epoch)
                return new(null, HostControlErrorCode.ConnectionFailed);
            // Current re-checks that the captured view and window are still the live ones and
            // still visible, so share work that outlasts a surface swap can detect it.
            bool Current()
                => ReferenceEquals(_webView(), view) && ReferenceEquals(_window(), owner) && owner.IsVisible;
            return type == "share.capturePreview"
                ? await HostControlSharePreview.CaptureAsync(view, root, p, Current, commit, token)
                : await HostControlSharePreview.QrAsync(
                    owner,
                    p,
                    () => HostControlSharePreview.Current(view, root, Current),
                    commit,
                    token);
        }
        // Opening in the system viewer completes synchronously and is not awaited.
        if (type == "preview.openSystem")
            return _openSystem is null ? new(null, HostControlErrorCode.Denied)
                : HostControlPreview.Open(p.GetProperty("path").GetString()!, _previewAccount?.Invoke(), _openSystem, commit, token);
        if (type == "preview.saveAs")
            return await HostControlPreview.SaveAsync(
                owner,
                p.GetProperty("path").GetString(),
                p.GetProperty("sha256").GetString(),
                _previewAccount?.Invoke(),
                commit,
                token);
        if (type == "project.form")
            return p.GetProperty("mode").GetString() switch
            {
                "pick-directory" => await HostControlProjectForm.PickDirectoryAsync(owner, commit, token),
                "pick-files" => await HostControlProjectForm.PickFilesAsync(owner, commit, token),
                _ => await HostControlProjectForm.ShowAsync(owner, p, commit, token),
            };
        if (type == "app.preference")
            return _preferences is null ? new(null, HostControlErrorCode.Denied)
                : await _preferences.ExecuteAsync(
                    p,
                    ServiceLocator.TryGetService<IUpdateService>()?.IsSupported ?? false,
                    commit,
                    token);
        if (type == "theme.select")
        {
            // NativeId maps the page's theme id to a native one; null means an unknown id, which
            // gives BadRequest and saves nothing.
            string? native = HostControlTheme.NativeId(p.GetProperty("id").GetString());
            return native is null ? new(null, HostControlErrorCode.BadRequest)
                : commit(() =>
                {
                    AppearanceSettingsManager.Instance.SaveAndApplyTheme(native);
                    return new(new { }, null);
                });
        }
        if (type is "clipboard.read" or "clipboard.write")
        {
            var clipboard = owner.Clipboard;
            if (clipboard is null)
                return new(null, HostControlErrorCode.Denied);
            // Reading needs the user's consent; a declined or closed dialog yields
            // ConnectionFailed, and commit is never called.
            if (type == "clipboard.read" && !await ConfirmClipboardAsync(owner, token))
                return new(null, HostControlErrorCode.ConnectionFailed);
            // commit only starts the clipboard operation and returns the task as payload. The task
            // is awaited afterwards, outside the committed step.
            var prepared = commit(() =>
                new(type == "clipboard.read"
                    ? clipboard.TryGetTextAsync()
                    : clipboard.SetTextAsync(p.GetProperty("text").GetString()!), null));
            if (prepared.Error is not null)
                return prepared;
            if (type == "clipboard.write")
            {
                await ((Task)prepared.Payload!).WaitAsync(token);
                return new(new { }, null);
            }
            // A null clipboard text is treated as empty.
            string text = await ((Task<string?>)prepared.Payload!).WaitAsync(token) ?? string.Empty;
            // The 1 MiB limit counts UTF-8 bytes, not characters. For example, 400,000 CJK
            // characters at 3 bytes each make 1,200,000 bytes, which exceeds 1,048,576 and returns
            // TooLarge.
            return System.Text.Encoding.UTF8.GetByteCount(text) <= 1048576
                ? new(new { text }, null)
                : new(null, HostControlErrorCode.TooLarge);
        }
        if (type == "menu.show")
            return await ShowMenuAsync(view, p, commit, token);
        // Any type not matched above is denied.
        if (type != "file.select")
            return new(null, HostControlErrorCode.Denied);
        if (!owner.StorageProvider.CanOpen)
            return new(null, HostControlErrorCode.Denied);
        // accept holds extensions with their leading dot; it also drives the per-file check in
        // GrantSelectedFiles.
        string[] accept = p.GetProperty("accept").EnumerateArray().Select(a => a.GetString()!).ToArray();
        var picked = commit(() =>
        {
            var options = new FilePickerOpenOptions
            {
                Title = p.GetProperty("purpose").GetString() == "attachment" ? "选择附件" : "选择导入文件",
                AllowMultiple = p.GetProperty("multiple").GetBoolean(),
                FileTypeFilter = accept.Length == 0 ? null :
                [
                    new("所选文件类型")
                    {
                        // Each extension becomes a glob, so ".pdf" turns into "*.pdf". An empty
                        // accept array sets no filter at all.
                        Patterns = accept.Select(e => "*" + e).ToArray()
                    },
                ],
            };
            return new(owner.StorageProvider.OpenFilePickerAsync(options), null);
        });
        if (picked.Error is not null)
            return picked;
        // The running picker task is recorded in _pendingPicker before awaiting it.
        Task<IReadOnlyList<IStorageFile>?> picker = (Task<IReadOnlyList<IStorageFile>?>)picked.Payload!;
        Volatile.Write(ref _pendingPicker, picker);
        IReadOnlyList<IStorageFile>? selected;
        try
        {
            selected = await picker.WaitAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Cancelling the wait does not stop the picker. Files it returns later are disposed in
            // the background, and the cancellation still propagates.
            _ = DisposeLateSelectionAsync(picker);
            throw;
        }
        // Opening and sizing the chosen files runs on the thread pool rather than the UI thread.
        return await Task.Run(() => GrantSelectedFiles(selected!, accept, epoch, commit, token));
    }

    /// <summary>
    /// Turns picked storage files into epoch-bound handles. It stops at the first invalid file and
    /// releases every handle granted so far unless all succeed.
    /// </summary>
    internal HostControlDataResult GrantSelectedFiles(
        IReadOnlyList<IStorageFile> selected,
        string[] accept,
        long epoch,
        Func<Func<HostControlDataResult>, HostControlDataResult> commit,
        CancellationToken token)
    {
        var handles = new List<HostControlFileHandle>(selected.Count);
        bool committed = false;
        try
        {
            // More than 50 files is rejected before any file is opened.
            if (selected.Count > 50)
                return new(null, HostControlErrorCode.TooLarge);
            long total = 0;
            foreach (var file in selected)
            {
                token.ThrowIfCancellationRequested();
                string name = file.Name;
                // A name must be 1 to 255 characters long, with no control characters and no path
                // separators.
                if (name.Length is < 1 or > 255 || name.Any(char.IsControl)
                    || name.Contains('/') || name.Contains('\\'))
                    return new(null, HostControlErrorCode.BadRequest);
                // Path.GetExtension keeps the dot and the comparison ignores case, so "Scan.PDF"
                // matches ".pdf". A mismatch returns ConnectionFailed.
                if (accept.Length != 0 && !accept.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
                    return new(null, HostControlErrorCode.ConnectionFailed);
                string? path = file.TryGetLocalPath();
                if (path is null)
                    return new(null, HostControlErrorCode.Denied);
                // OpenSource is given a per-file limit of 50 MiB (50 << 20 = 52,428,800 bytes).
                var stream = HostControlFiles.OpenSource(path, 50 << 20);
                try
                {
                    // The limit also applies to the sum across all files. For example, files of
                    // 20, 20 and 15 MiB reach 55 MiB on the third file and return TooLarge; the
                    // first two handles are then discarded in the finally block.
                    total += stream.Length;
                    if (total > 50L << 20)
                        return new(null, HostControlErrorCode.TooLarge);
                    // Ownership of the stream moves to _files; clearing the local reference stops
                    // the inner finally from disposing it.
                    var prepared = commit(() => new(_files.Add(stream, name, epoch), null));
                    if (prepared.Error is not null)
                        return prepared;
                    handles.Add((HostControlFileHandle)prepared.Payload!);
                    stream = null;
                }
                finally { stream?.Dispose(); }
            }
            token.ThrowIfCancellationRequested();
            committed = true;
            return new(new HostControlSelectedFiles(handles), null);
        }
        finally
        {
            // Storage items are always disposed. Without a successful commit, handles already
            // added are discarded, so a partial selection leaves nothing behind.
            foreach (var file in selected)
                file.Dispose();
            if (!committed)
                _files.Discard(new HostControlSelectedFiles(handles));
        }
    }

    /// <summary>
    /// Disposes files from a picker whose caller stopped waiting. Any failure, including the
    /// picker's own cancellation, is logged as a cancelled selection.
    /// </summary>
    private static async Task DisposeLateSelectionAsync(Task<IReadOnlyList<IStorageFile>?> picker)
    {
        try { foreach (var file in await picker) file.Dispose(); }
        catch (Exception) { LogHelper.Quote.LogInfo("[host-control] type=file.select result=cancelled"); }
    }

    /// <summary>
    /// Shows a modal consent dialog that returns true only when the allow button is clicked.
    /// </summary>
    private static async Task<bool> ConfirmClipboardAsync(Window owner, CancellationToken token)
    {
        var dialog = new GalvaRiaDialogWindow { HeaderText = "读取剪贴板" };
        dialog.Title = "读取剪贴板";
        dialog.Width = 320;
        dialog.SizeToContent = SizeToContent.Height;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.DialogContent = new FxTextBlock
        {
            Text = "允许页面读取当前剪贴板文字？",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        var allow = new FxButton { Content = "读取剪贴板" };
        var cancel = new FxButton { Content = "取消" };
        dialog.FooterContent = new FxStackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { cancel, allow } };
        AutomationProperties.SetAutomationId(dialog, "HostControl.ClipboardConsent");
        AutomationProperties.SetAutomationId(allow, "HostControl.ClipboardAllow");
        allow.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        // Cancellation closes the dialog with false on the UI thread, while WaitAsync makes the
        // await throw at the same time.
        using var registration = token.Register(() => Dispatcher.UIThread.Post(() => dialog.Close(false)));
        // The finally Close makes sure the dialog is gone even when the wait throws.
        try { return await dialog.ShowDialog<bool>(owner).WaitAsync(token); }
        finally { dialog.Close(); }
    }
    /// <summary>
    /// Shows a native context menu at a page point and resolves with the clicked item's id, or with
    /// null when the menu closes without a choice.
    /// </summary>
    private async Task<HostControlDataResult> ShowMenuAsync(
        Control view,
        JsonElement p,
        Func<Func<HostControlDataResult>, HostControlDataResult> commit,
        CancellationToken token)
    {
        JsonElement items = p.GetProperty("items");
        // An empty item list answers with a null action and shows nothing.
        if (items.GetArrayLength() == 0)
            return new(new Dictionary<string, object?> { ["action"] = null }, null);
        JsonElement point = p.GetProperty("point");
        double x = point.GetProperty("x").GetDouble();
        double y = point.GetProperty("y").GetDouble();
        // The viewport is read asynchronously, so cancellation and the view's attachment and
        // visibility are checked again after the await.
        Size viewport = await (_readViewport ?? HostControlMenuPlacement.ReadViewportAsync)(view, token);
        token.ThrowIfCancellationRequested();
        if (TopLevel.GetTopLevel(view) is null || !view.IsEffectivelyVisible)
            return new(null, HostControlErrorCode.Unsupported);
        // A point that cannot be anchored within the viewport and view size is a BadRequest.
        if (!HostControlMenuPlacement.TryCreateAnchor(new(x, y), viewport, view.Bounds.Size, out var anchor))
            return new(null, HostControlErrorCode.BadRequest);
        // Continuations run asynchronously so awaiting code does not run inline inside the Click
        // or Closed handlers.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var menu = new FxContextMenu
        {
            Placement = PlacementMode.AnchorAndGravity,
            PlacementRect = anchor,
            PlacementTarget = view,
            PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.TopLeft,
            PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomRight,
        };
        // The menu temporarily replaces the view's own context menu. The finally block restores it
        // only if nothing else replaced it meanwhile.
        var originalMenu = view.ContextMenu;
        view.ContextMenu = menu;
        // A click sets the id before closing, so the null from Closed is ignored because the first
        // TrySetResult wins.
        menu.Closed += (_, _) => completion.TrySetResult(null);
        using var registration = token.Register(() => Dispatcher.UIThread.Post(() => menu.Close()));
        foreach (var item in items.EnumerateArray())
        {
            // Separator entries need no id or label.
            if (item.TryGetProperty("separator", out var separator) && separator.GetBoolean())
            {
                menu.Items.Add(new FxContextMenuSeparator());
                continue;
            }
            string id = item.GetProperty("id").GetString()!;
            var native = new FxMenuItem
            {
                Header = item.GetProperty("label").GetString(),
                IsEnabled = !item.TryGetProperty("disabled", out var disabled) || !disabled.GetBoolean(),
            };
            AutomationProperties.SetAutomationId(native, "HostControl.Menu." + id);
            // Items marked danger use the error brush for their text.
            if (item.TryGetProperty("danger", out var danger) && danger.GetBoolean())
                native.SetForegroundKey("Brush.StatusError100");
            native.Click += (_, _) =>
            {
                completion.TrySetResult(id);
                menu.Close();
            };
            menu.Items.Add(native);
        }
        try
        {
            // Opening the menu is the committed step; a commit error is returned without waiting
            // for a choice.
            var opened = commit(() =>
            {
                menu.Open(view);
                return new(new { }, null);
            });
            if (opened.Error is not null)
                return opened;
            // Waiting ends on a click, on close, or by throwing when the token is cancelled.
            return new(new Dictionary<string, object?> { ["action"] = await completion.Task.WaitAsync(token) }, null);
        }
        finally
        {
            // The menu is closed on every exit path, including cancellation and a commit error.
            menu.Close();
            if (ReferenceEquals(view.ContextMenu, menu))
                view.ContextMenu = originalMenu;
        }
    }
}
