/*
 * Manages browser-view tabs that show web pages, mostly news articles, inside the AI shell window.
 * Tabs are keyed by absolute URL, and publishing a new tab closes an older one once there are more
 * than eight. OpenAsync runs one open at a time through a semaphore. It reuses a ready tab of the
 * same epoch. Otherwise it checks that an unknown host resolves to a public address, stages a
 * hidden view, waits for its session and first navigation, and then publishes it. Stage and
 * Publish check that they run on the UI thread, and the cleanup paths post their work to it.
 */
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Ai.Runtime;
using GalvaRia.Business.Authentication;
using GalvaRia.CompositeControl;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Product.Shell;
using GalvaRia.Util.Net;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// owner returns the shell that currently hosts tabs. createView replaces
/// GalvaRiaBrowserService.CreateView when given.
/// </summary>
internal sealed class HostControlArticleTabs(
    Func<AiShellWindow> owner, Func<GalvaRiaBrowserOptions, GalvaRiaBrowserView>? createView = null) : IDisposable
{
    /// <summary>
    /// Once a publish leaves more than this many entries, one other tab is closed.
    /// </summary>
    private const int MaxTabs = 8;
    /// <summary>
    /// Lets only one OpenAsync run at a time, so two opens of the same URL cannot both stage a
    /// view.
    /// </summary>
    private readonly SemaphoreSlim _newTabGate = new(1);
    /// <summary>
    /// Holds one entry per absolute URL. Staging a URL that is already present closes the old entry
    /// first.
    /// </summary>
    private readonly Dictionary<string, Entry> _tabs = new(StringComparer.Ordinal);
    /// <summary>
    /// Counter stamped onto an entry each time its view becomes visible. New entries start at 0, so
    /// a tab that was never shown is evicted first.
    /// </summary>
    private long _activation;
    /// <summary>
    /// Set to 1 once, by Dispose; 0 while live.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// True only for absolute URLs that pass the known-article test.
    /// </summary>
    internal static bool Supports(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && IsKnownArticle(uri);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each host test pairs with its own path test, and the
    /// first host accepts any path. Cookie permission is required in every case. The .shtml suffix
    /// check ignores case, so a path ending ".SHTML" also passes.
    /// </summary>
    private static bool IsKnownArticle(Uri uri)
        => NewsArticleCookies.Allows(uri) && (uri.IdnHost == "news.finportal.example"
               || uri.IdnHost is "stock.finportal.example" or "fund.finportal.example" && uri.AbsolutePath.EndsWith(
                   ".shtml",
                   StringComparison.OrdinalIgnoreCase)
               || uri.IdnHost is "c.finportal.example" or "t.finportal.example" && uri.AbsolutePath is "/m/topic/index.html"
                   or "/lgt/main/frontend-main-service/topic/index.html"
               || uri.IdnHost == "t.finportal.example" && uri.AbsolutePath.StartsWith("/pid_", StringComparison.Ordinal));

    internal async Task<HostControlDataResult> OpenAsync(
        string url,
        string? title,
        long epoch,
        Func<Func<HostControlDataResult>, HostControlDataResult> commit,
        CancellationToken token)
    {
        // Rejects relative or unparsable URLs and any destination that PublicWebDestination
        // refuses.
        if (!(Uri.TryCreate(url, UriKind.Absolute, out var uri) && PublicWebDestination.Allows(uri)))
            return new HostControlDataResult(null, HostControlErrorCode.BadRequest);
        // On other operating systems, or macOS before 14, this returns Unsupported.
        if (!OperatingSystem.IsMacOSVersionAtLeast(14, 0))
            return new HostControlDataResult(null, HostControlErrorCode.Unsupported);
        // Moves an http URL on the default port to https, but only when the https form is a known
        // article. For example, port 80 becomes the default https port through Port = -1.
        if (uri.Scheme == Uri.UriSchemeHttp && uri.IsDefaultPort)
        {
            var secure = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
            if (IsKnownArticle(secure)) uri = secure;
        }

        // Computed after the upgrade. It decides whether to skip the DNS check, whether to supply
        // cookies, and which navigation policy to use.
        var knownArticle = IsKnownArticle(uri);

        await _newTabGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The key is the possibly upgraded URI, so the http and https forms of one article
            // share one entry.
            string key = uri.AbsoluteUri;
            Entry? staged = null;
            try
            {
                // On the UI thread, a disposed instance yields Unavailable. A ready tab of the
                // same epoch is activated through commit. Anything else yields null and falls
                // through, and Stage later closes a tab from another epoch.
                var activated = await Dispatcher.UIThread.InvokeAsync(() => Volatile.Read(ref _disposed) != 0
                    ? new HostControlDataResult(null, HostControlErrorCode.Unavailable)
                    : _tabs.TryGetValue(key, out var existing)
                      && existing.Epoch == epoch
                      && existing.View.SessionState == GalvaRiaBrowserSessionState.Ready
                        ? commit(() => Activate(existing))
                        : null);
                if (activated is not null) return activated;

                // Unknown hosts must resolve to a public destination within 5 seconds. Known
                // articles skip this lookup.
                if (!knownArticle)
                {
                    using var resolve = CancellationTokenSource.CreateLinkedTokenSource(token);
                    resolve.CancelAfter(TimeSpan.FromSeconds(5));
                    try
                    {
                        if (!await WebViewDohProxy.IsPublicDestinationAsync(uri, resolve.Token)
                                .ConfigureAwait(false)) return new HostControlDataResult(null, HostControlErrorCode.BadRequest);
                    }
                    catch (SocketException)
                    {
                        // Resolution failures map to Unavailable. A timeout is reported only when
                        // the 5-second limit fired; a cancelled caller token propagates.
                        return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
                    }
                    catch (HttpRequestException)
                    {
                        return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        return new HostControlDataResult(null, HostControlErrorCode.Timeout);
                    }
                }

                // staged is set inside the delegate. If commit never invokes it, staged stays null
                // and commit's own result is returned.
                var published = await Dispatcher.UIThread.InvokeAsync(() => commit(() =>
                {
                    staged = Stage(uri, title, epoch, knownArticle);
                    return staged is null ? new HostControlDataResult(null, HostControlErrorCode.Unavailable) : new(null);
                }));
                if (published.Error is not null || staged is null) return published;

                using var firstPaint = CancellationTokenSource.CreateLinkedTokenSource(token);
                firstPaint.CancelAfter(TimeSpan.FromSeconds(8));
                try
                {
                    // Allows 8 seconds for the session to become Ready and for the first
                    // navigation to report. FirstNavigation is false when navigation failed or the
                    // entry was removed.
                    if (staged.View.SessionPreparation is not { } session
                        || await session.WaitAsync(firstPaint.Token).ConfigureAwait(false)
                           != GalvaRiaBrowserSessionState.Ready
                        || !await staged.FirstNavigation.Task.WaitAsync(firstPaint.Token).ConfigureAwait(false))
                        return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    return new HostControlDataResult(null, HostControlErrorCode.Timeout);
                }

                // Copied so the lambda does not see staged being cleared below.
                var prepared = staged;
                var result = await Dispatcher.UIThread.InvokeAsync(() => commit(() => Publish(key, prepared)));
                // Only a successful publish clears staged. Every other exit, including exceptions,
                // closes the staged tab in finally.
                if (result.Error is null) staged = null;
                return result;
            }
            finally
            {
                if (staged is { } failed)
                    await Dispatcher.UIThread.InvokeAsync(() => Close(key, failed));
            }
        }
        finally
        {
            // Released even when staging or waiting throws.
            _newTabGate.Release();
        }
    }

    /// <summary>
    /// Fails with Unavailable when the shell no longer has the tab.
    /// </summary>
    private static HostControlDataResult Activate(Entry entry)
        => entry.Shell.TryActivateArticleTab(entry.Key)
            ? new HostControlDataResult(new { opened = true })
            : new HostControlDataResult(null, HostControlErrorCode.Unavailable);

    /// <summary>
    /// Returns null when disposed, when owner yields no shell, or when the shell refuses the tab.
    /// </summary>
    private Entry? Stage(Uri uri, string? title, long epoch, bool knownArticle)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (Volatile.Read(ref _disposed) != 0 || owner() is not { } shell) return null;
        var url = uri.AbsoluteUri;
        // Frees the URL key so the Add below cannot throw on a duplicate.
        if (_tabs.TryGetValue(url, out var stale)) Close(url, stale);
        // Its token switches off the navigation policy and the cookie reader once the entry is
        // removed.
        var lifetime = new CancellationTokenSource();
        GalvaRiaBrowserView view;
        try
        {
            // Captured now, so cookie reads use the user who was signed in at staging time.
            var account = CurrentUser.UserId;
            // A cookie reader is supplied only for known articles and non-guest users.
            var session = new GalvaRiaBrowserSessionPolicy(
                GalvaRiaBrowserSessionProfile.Default,
                null,
                knownArticle && !CurrentUser.isGuest
                    ? (CancellationToken ct) => NewsArticleCookies.ReadAsync(uri, account, ct, true)
                    : null,
                lifetime.Token);
            var options = new GalvaRiaBrowserOptions(
                url, title ?? "资讯原文", "AIArticle", "AIArticle", 0, 0, 0, 0,
                GalvaRiaBrowserSurfaceStyle.Default, GalvaRiaDiscoverySkinMode.Auto, GalvaRiaWebBridgeMode.None, true,
                true, null, null, false, null, null, false, null, null, null, null, null,
                GalvaRiaBrowserWindowChromeStyle.Standard, null, null, null,
                knownArticle
                    ? GalvaRiaBrowserNavigationPolicy.CreatePublicReader(uri, () => !lifetime.IsCancellationRequested, IsKnownArticle)
                    : GalvaRiaBrowserNavigationPolicy.CreatePublicNetwork(uri, () => !lifetime.IsCancellationRequested),
                null, session, null);
            view = (createView ?? GalvaRiaBrowserService.CreateView)(options);
        }
        catch
        {
            // Cancels and disposes the lifetime on every failure path before rethrowing.
            try
            {
                lifetime.Cancel();
            }
            finally
            {
                lifetime.Dispose();
            }

            throw;
        }

        // The shell is keyed by a random id, separate from the URL key of the dictionary.
        var key = $"article:{Guid.NewGuid():N}";
        // Runs continuations asynchronously, so the awaiting OpenAsync does not resume inside the
        // view's event handler.
        var firstNavigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Reapplies the theme on every DocumentReady, not only the first. Later TrySetResult calls
        // are ignored.
        EventHandler loaded = (_, _) =>
        {
            firstNavigation.TrySetResult(true);
            ApplyTheme(view);
        };
        EventHandler failed = (_, _) => firstNavigation.TrySetResult(false);
        // Stamps LastActivated only while this view is still the current entry for its URL.
        EventHandler<AvaloniaPropertyChangedEventArgs> visible = (_, args) =>
        {
            if (args.Property == Visual.IsVisibleProperty && view.IsVisible
                && _tabs.TryGetValue(url, out var current) && ReferenceEquals(current.View, view))
                current.LastActivated = ++_activation;
        };
        var entry = new Entry(epoch, shell, view, lifetime, firstNavigation, loaded, failed, visible, key);
        _tabs.Add(url, entry);
        view.DocumentReady += loaded;
        view.DocumentNavigationFailed += failed;
        view.PropertyChanged += visible;
        try
        {
            // The shell receives RemoveSafely as its close callback. If the shell refuses the tab,
            // only the local entry is removed.
            if (shell.TryStageArticleTab(
                    key,
                    string.IsNullOrWhiteSpace(title) ? $"资讯 · {uri.IdnHost}" : title,
                    view,
                    () => RemoveSafely(url, entry)))
                return entry;
            RemoveSafely(url, entry);
            return null;
        }
        catch
        {
            // Close also asks the shell to drop the tab before the exception is rethrown.
            Close(url, entry);
            throw;
        }
    }

    /// <summary>
    /// Checks again after the wait: not disposed, same shell, entry still current, session Ready,
    /// and the shell accepted the publish.
    /// </summary>
    private HostControlDataResult Publish(string url, Entry entry)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (Volatile.Read(ref _disposed) != 0 || !ReferenceEquals(owner(), entry.Shell)
            || !_tabs.TryGetValue(url, out var current)
            || !ReferenceEquals(entry, current)
            || entry.View.SessionState != GalvaRiaBrowserSessionState.Ready
            || !entry.Shell.TryPublishArticleTab(entry.Key))
            return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
        // With a limit of 8, publishing a ninth tab closes the other entry with the smallest
        // LastActivated, leaving 8.
        if (_tabs.Count > MaxTabs)
        {
            var oldest = _tabs.Where(tab => !ReferenceEquals(tab.Value, entry)).MinBy(tab => tab.Value.LastActivated);
            Close(oldest.Key, oldest.Value);
        }

        return new(new { opened = true });
    }

    /// <summary>
    /// Pushes the current theme to every open tab.
    /// </summary>
    internal void RefreshTheme()
    {
        foreach (var tab in _tabs.Values) ApplyTheme(tab.View);
    }
    private static void ApplyTheme(GalvaRiaBrowserView view)
    {
        // Any value other than "light" is treated as dark.
        var dark = HostControlTheme.Current().Supported != "light";
        view.ExecuteScriptAsync(new ArticleThemePatch(dark).BuildNavigationCompletedScript());
    }

    /// <summary>
    /// Does nothing unless the entry is still the current one, so repeated calls from Close and the
    /// shell callback have no further effect. Completing FirstNavigation with false releases an
    /// OpenAsync that is still waiting.
    /// </summary>
    private void Remove(string url, Entry entry)
    {
        if (!_tabs.TryGetValue(url, out var current) || !ReferenceEquals(current, entry)) return;
        _tabs.Remove(url);
        entry.View.DocumentReady -= entry.Loaded;
        entry.View.DocumentNavigationFailed -= entry.LoadFailed;
        entry.FirstNavigation.TrySetResult(false);
        entry.View.PropertyChanged -= entry.VisibilityChanged;
        try
        {
            // The nested finally blocks dispose the view and the lifetime even if an earlier step
            // throws.
            try
            {
                entry.Lifetime.Cancel();
            }
            finally
            {
                entry.View.Dispose();
            }
        }
        finally
        {
            entry.Lifetime.Dispose();
        }
    }

    /// <summary>
    /// Logs only the exception type, so cleanup never throws to its caller.
    /// </summary>
    private void RemoveSafely(string url, Entry entry)
    {
        try
        {
            Remove(url, entry);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[host-control] article release failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Asks the shell to close the tab, then always removes the local entry.
    /// </summary>
    private void Close(string url, Entry entry)
    {
        try
        {
            entry.Shell.CloseArticleTab(entry.Key);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[host-control] article close failed: {ex.GetType().Name}");
        }
        finally
        {
            RemoveSafely(url, entry);
        }
    }

    /// <summary>
    /// Closes every tab opened under the given epoch. The list is copied with ToArray because Close
    /// removes entries while it runs.
    /// </summary>
    internal void RevokeEpoch(long epoch)
        => OnUi(() =>
        {
            foreach (var tab in _tabs.Where(value => value.Value.Epoch == epoch).ToArray())
                Close(tab.Key, tab.Value);
        });

    public void Dispose()
    {
        // Only the first call closes tabs; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        OnUi(() =>
        {
            foreach (var tab in _tabs.ToArray()) Close(tab.Key, tab.Value);
        });
    }

    /// <summary>
    /// Runs inline when already on the UI thread and posts otherwise. Exceptions are logged by type
    /// name.
    /// </summary>
    private static void OnUi(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) Run();
        else Dispatcher.UIThread.Post(Run);

        void Run()
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"[host-control] article cleanup failed: {ex.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Key is the shell tab id. LastActivated is the only mutable field and is used for eviction.
    /// </summary>
    private sealed record Entry(
        long Epoch, AiShellWindow Shell, GalvaRiaBrowserView View, CancellationTokenSource Lifetime,
        TaskCompletionSource<bool> FirstNavigation, EventHandler Loaded, EventHandler LoadFailed,
        EventHandler<AvaloniaPropertyChangedEventArgs> VisibilityChanged, string Key)
    { public long LastActivated { get; set; } }
}
