/*
 * Hosts one content control either embedded in the shell, inside a grid that layers a plugin
 * overlay canvas over a decorator, or moved into a popout window, and keeps the shell's layout
 * mode and detached flag in step with where it lives. `_panelWindow` is the single record of which
 * host holds the content, and every move passes through `BeginTransfer` with layout passes so the
 * control never has two parents. Favorites load off the UI thread, and a revision counter lets
 * only the newest load apply. Members that touch the UI verify the UI thread, and `Dispose`
 * unsubscribes and returns the content to the shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.Logging;
using GalvaRia.Product.Shell;
using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>富沪深京 Shell 面板的托管状态机。</summary>
internal sealed class DshShellPanel : IDisposable
{
    /// <summary>
    /// This directory id is routed to the market tab instead of client directory navigation.
    /// </summary>
    private const string HushenjingDirectoryId = "market.hs";
    private const string HushenjingTab = "沪深京";

    private readonly FxCanvas _pluginSiteOverlay;
    private readonly AiShellWindow _shell;
    private readonly Decorator _embeddedContent = new();
    private readonly Func<GalvaRiaBrowserView> _browser;
    /// <summary>
    /// Last control passed to `SetContent`, kept so it can move between hosts; `PopOutPanel`
    /// dereferences it with `!`, so `SetContent` must run first.
    /// </summary>
    private Control? _content;
    /// <summary>
    /// Non-null only while popped out; window callbacks compare against it by reference so that a
    /// window already replaced or restored is ignored.
    /// </summary>
    private DshCopilotPopoutWindow? _panelWindow;
    private volatile bool _disposed;
    /// <summary>
    /// Incremented on each favorites change; a refresh applies its result only if this still equals
    /// the value it started with.
    /// </summary>
    private int _favoritesRevision;
    private IReadOnlyList<(string Id, string Name)> _favoriteEntries = Array.Empty<(string, string)>();

    internal DshShellPanel(
        AiShellWindow shell,
        FxBorder embeddedHost,
        Func<GalvaRiaBrowserView> browser)
    {
        // Added after the decorator in the same grid cell, so it draws above the embedded content
        // and is clipped to it.
        _pluginSiteOverlay = new FxCanvas { Background = null, ClipToBounds = true };
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        ArgumentNullException.ThrowIfNull(embeddedHost);
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        var host = new FxGrid();
        host.Children.Add(_embeddedContent);
        host.Children.Add(_pluginSiteOverlay);
        embeddedHost.Child = host;
        _shell.LayoutChanged += OnShellLayoutChanged;
        _shell.ClientDirectoriesChanged += OnClientDirectoriesChanged;
        DshFavoriteStore.Shared.Changed += OnFavoritesChanged;
        // Runs once here so favorites are loaded without waiting for a store change.
        OnFavoritesChanged();
    }

    internal event EventHandler? PanelPresentationChanged;
    internal event EventHandler? WorkspaceNavigationChanged;

    /// <summary>
    /// The popout window while detached, otherwise the shell itself.
    /// </summary>
    internal Window PanelOwner => _panelWindow ?? (Window)_shell;
    internal AiShellWindow Shell => _shell;
    internal Canvas PluginSiteOverlay => _pluginSiteOverlay;
    internal bool IsVisible => _shell.IsVisible;
    internal bool IsPanelStandalone => _panelWindow is not null;

    internal bool IsPanelFullscreen =>
        _panelWindow is { WindowState: WindowState.FullScreen };

    // Overlay 清除的唯一判据：有独立窗口或未进入 nativeExpanded 都等于"已展开"。
    internal bool IsPanelExpanded =>
        _panelWindow is not null || _shell.LayoutMode != "nativeExpanded";

    internal void SetContent(Control content)
    {
        Dispatcher.UIThread.VerifyAccess();
        _content = content;
        // While popped out, new content goes straight to the window and the embedded decorator is
        // left unchanged.
        if (_panelWindow is { } window)
        {
            window.AttachBrowser(content);
            return;
        }
        _embeddedContent.Child = content;
    }

    internal void PopOutPanel()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed || _panelWindow is not null)
        {
            return;
        }
        var placement = DshCopilotPopoutWindow.ResolveFor(_shell);
        DshCopilotPopoutWindow? window = null;
        window = new DshCopilotPopoutWindow(
            placement,
            () => DshCopilotPopoutWindow.WorkAreaOf(_shell),
            () =>
            {
                // The callback acts only while this window is still current, so it does nothing
                // after a restore or a later popout.
                if (ReferenceEquals(_panelWindow, window))
                {
                    RestoreEmbeddedPanel(expanded: true);
                }
            });
        window.Refit(_shell.ClientSize.Width, true);
        // A user close with reason `WindowClosing` is cancelled and a restore is posted, so the
        // window closes only after its content is handed back. Other close reasons pass through
        // unchanged.
        window.Closing += (_, e) =>
        {
            if (!ReferenceEquals(_panelWindow, window) ||
                e.CloseReason != WindowCloseReason.WindowClosing)
            {
                return;
            }
            e.Cancel = true;
            Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(_panelWindow, window))
                {
                    RestoreEmbeddedPanel(expanded: false);
                }
            });
        };
        window.PropertyChanged += (_, e) =>
        {
            if (e.Property == Window.WindowStateProperty ||
                e.Property == Window.TopmostProperty)
            {
                RaisePresentation();
            }
        };
        // `BeginTransfer` may return null, which `using` accepts.
        using (BeginTransfer())
        {
            try
            {
                // Hiding the overlay and detaching from the decorator, each followed by a layout
                // pass, comes before attaching to the window, so the content never has two
                // parents.
                _pluginSiteOverlay.IsVisible = false;
                _shell.UpdateLayout();
                _embeddedContent.Child = null;
                _shell.UpdateLayout();
                window.AttachBrowser(_content!);
                _panelWindow = window;
                window.Show(_shell);
                window.UpdateLayout();
            }
            catch
            {
                // 宿主移交失败时必须是原子回滚，不能留下双宿主或无宿主状态。
                _panelWindow = null;
                _pluginSiteOverlay.IsVisible = true;
                window.AttachBrowser(null);
                window.Close();
                _embeddedContent.Child = _content;
                throw;
            }
        }
        // Set only after the transfer succeeds; the catch rethrows before reaching it.
        _shell.SetCopilotDetached(true);
        RaisePresentation();
    }

    internal void RestoreEmbeddedPanel(bool expanded = true)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_panelWindow is not { } window)
        {
            return;
        }
        using (BeginTransfer())
        {
            // Mirrors `PopOutPanel`: detach from the window, re-embed, then close. Clearing
            // `_panelWindow` before `Close` makes the `Closing` handler's identity check skip
            // cancelling.
            window.UpdateLayout();
            window.AttachBrowser(null);
            window.UpdateLayout();
            _panelWindow = null;
            _embeddedContent.Child = _content;
            _shell.UpdateLayout();
            window.Close();
        }
        // During `Dispose` this is skipped, so the overlay and the detached flag are not reset on
        // teardown.
        if (!_disposed)
        {
            _pluginSiteOverlay.IsVisible = true;
            _shell.SetCopilotDetached(false);
            // `expanded` also moves the shell out of `nativeExpanded` into `split`.
            if (expanded && _shell.LayoutMode == "nativeExpanded")
            {
                _shell.RequestLayoutMode("split");
            }
        }
        RaisePresentation();
    }

    internal void SetPanelFullscreen(bool fullscreen)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Fullscreen while embedded pops out first; if `PopOutPanel` returns early because the
        // panel is disposed, no window exists and only presentation is raised.
        if (fullscreen && _panelWindow is null)
        {
            PopOutPanel();
        }
        if (_panelWindow is { } window)
        {
            window.WindowState = fullscreen ? WindowState.FullScreen : WindowState.Normal;
        }
        RaisePresentation();
    }

    internal void SetPanelExpanded(bool expanded)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Collapsing restores without forcing `split`, then requests `nativeExpanded`. For
        // example, a call with false while popped out embeds the panel and ends in
        // `nativeExpanded`.
        if (!expanded)
        {
            if (_panelWindow is not null)
            {
                RestoreEmbeddedPanel(expanded: false);
            }
            _shell.RequestLayoutMode("nativeExpanded");
        }
        else if (_panelWindow is null &&
                 _shell.LayoutMode == "nativeExpanded")
        {
            _shell.RequestLayoutMode("split");
        }
        RaisePresentation();
    }

    internal void RestoreDefaultPanelWindowSize()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_panelWindow is not { } window)
        {
            return;
        }
        // Recomputes the default placement from the shell and leaves fullscreen before applying
        // size and position.
        var placement = DshCopilotPopoutWindow.ResolveFor(_shell);
        window.WindowState = WindowState.Normal;
        window.Width = placement.Width;
        window.Height = placement.Height;
        window.Position = placement.Position;
    }

    internal DshWorkspaceNavigation? GetWorkspaceNavigation()
    {
        if (!_shell.IsClientWorkspaceReady)
        {
            return null;
        }
        // Shell directories come first and favorites after, capped at 256 entries in total. The
        // current id is the first entry whose name equals the current page name, so a directory
        // wins over a favorite with the same name, and the id is null when nothing matches.
        var entries = _shell.GetClientDirectorySnapshot()
            .Select(directory => new DshWorkspaceDirectory(directory.Id, directory.Name))
            .Concat(_favoriteEntries.Select(entry =>
                new DshWorkspaceDirectory(entry.Id, entry.Name)))
            .Take(256)
            .ToArray();
        var current = _shell.GetClientCurrentPageName();
        var currentId = entries.FirstOrDefault(entry => entry.Name == current)?.Id;
        return new DshWorkspaceNavigation(entries, currentId);
    }

    internal bool TryNavigateWorkspaceDirectory(string id)
    {
        // Favorite ids go to the store and expand the panel, never to shell navigation.
        if (DshFavoriteStore.IsFavoriteEntryId(id))
        {
            return TryOpenFavorite(id);
        }
        return id == HushenjingDirectoryId
            ? _shell.TryOpenMarketTab(HushenjingTab, null)
            : _shell.TryNavigateClientDirectory(id);
    }

    private bool TryOpenFavorite(string id)
    {
        // If the store refuses, the method returns false and the layout is left unchanged.
        if (!DshFavoriteStore.Shared.TryRequestOpen(id))
        {
            return false;
        }
        SetPanelExpanded(true);
        return true;
    }

    internal bool TryOpenMarketTab(string tab)
    {
        // Unknown tab names return false without calling the shell.
        return tab switch
        {
            "plates" => _shell.TryOpenMarketTab(HushenjingTab, "A股板块"),
            "stocks" => _shell.TryOpenMarketTab(HushenjingTab, "全部A股"),
            _ => false
        };
    }

    internal void ShowNativeWorkspace()
    {
        _shell.ShowNativeWorkspace(null);
    }

    /// <summary>
    /// 只有面板加载的 IPage 实际位于原生 Host 时才暂停它。若面板已经独立成窗，
    /// 不能为了外部移交去影响同一份 IPage 的那份旧宿主副本。
    /// </summary>
    private IDisposable? BeginTransfer()
    {
        // Returns null with no content or browser. Otherwise it walks up the browser's parent
        // chain and pauses only when `_content` is the browser or one of its ancestors.
        if (_content is null || _browser() is not { } browser)
        {
            return null;
        }
        for (var p = (Control)browser; p is not null; p = p.Parent as Control)
        {
            if (ReferenceEquals(p, _content))
            {
                return browser.BeginSynchronousHostTransfer();
            }
        }
        return null;
    }

    private void OnShellLayoutChanged((string LayoutMode, double FocusRatio) _)
    {
        RaisePresentation();
    }

    private void OnFavoritesChanged()
    {
        // The task is discarded because `RefreshFavoritesAsync` logs its own failures.
        _ = RefreshFavoritesAsync(Interlocked.Increment(ref _favoritesRevision));
    }

    // 在后台载入收藏，仅把整批 UI 变更推回主线程。
    private async Task RefreshFavoritesAsync(int revision)
    {
        try
        {
            // The account is captured before loading; if it changes mid-load, the refresh restarts
            // rather than applying entries from another account.
            var account = DshFavoriteStore.Shared.CurrentAccount;
            var entries = await Task.Run(DshFavoriteStore.Shared.NavigationEntries).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_disposed || revision != Volatile.Read(ref _favoritesRevision))
                {
                    return;
                }
                if (DshFavoriteStore.Shared.CurrentAccount != account)
                {
                    OnFavoritesChanged();
                    return;
                }
                _favoriteEntries = entries;
                _shell.SetPinnedNavigationEntries(
                    entries,
                    id => DshFavoriteStore.Shared.CurrentAccount == account &&
                          TryOpenFavorite(id),
                    id => RemoveFavorite(id, account));
                // Favorites are part of `GetWorkspaceNavigation`, so listeners are told to
                // re-query.
                OnClientDirectoriesChanged();
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                "[DSH] favorites navigation refresh failed: " + ex.GetType().Name);
        }
    }

    private void RemoveFavorite(string entryId, string? account)
    {
        // With no account, nothing is removed.
        if (_disposed || account is null)
        {
            return;
        }
        _ = RemoveFavoriteAsync(entryId, account);
    }

    private async Task RemoveFavoriteAsync(string entryId, string account)
    {
        try
        {
            // Disposal during the wait yields an error result, which leads to the warning path;
            // toasts are also suppressed once disposed.
            var result = await Task.Run(() => _disposed
                ? new DshFavoriteResult("host_favorite_unavailable", null, false)
                : DshFavoriteStore.Shared.RemoveNavigationEntry(entryId, account))
                .ConfigureAwait(false);
            if (result.Error is not null)
            {
                // 所有权错误用通用文案，不让另一账号探测当前账号拥有哪些收藏。
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!_disposed)
                    {
                        ToastService.ShowWarning("取消固定失败，请重试", 3000);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                "[DSH] favorite removal failed: " + ex.GetType().Name);
        }
    }

    private void OnClientDirectoriesChanged()
    {
        WorkspaceNavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    // 任一订阅方异常都不能传回 Avalonia 布局/拖拽栈造成 Shell 崩溃。
    private void RaisePresentation()
    {
        // Subscriber exceptions are logged by type name only, and the remaining state change
        // stands.
        try { PanelPresentationChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { LogHelper.Quote.LogError(
            "[DSH] panel presentation notify failed: " + ex.GetType().Name); }
    }

    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed)
        {
            return;
        }
        // Set before unsubscribing so in-flight favorite work sees it, and before
        // `RestoreEmbeddedPanel` so the overlay and detached flag are left alone.
        _disposed = true;
        _shell.LayoutChanged -= OnShellLayoutChanged;
        _shell.ClientDirectoriesChanged -= OnClientDirectoriesChanged;
        DshFavoriteStore.Shared.Changed -= OnFavoritesChanged;
        _shell.SetPinnedNavigationEntries(Array.Empty<(string, string)>(), null, null);
        RestoreEmbeddedPanel(expanded: false);
    }
}
