using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Session, script-result and lifetime members of the browser view. A session policy
/// (<see cref="GalvaRiaBrowserOptions.SessionPolicy"/>) routes every navigation through
/// <see cref="GalvaRiaBrowserSession"/>, so no page loads before its cookies are confirmed.
/// </summary>
public sealed partial class GalvaRiaBrowserView : IDisposable, IAsyncDisposable
{
    private GalvaRiaBrowserSession? _session;
    private bool _isSessionNavigation;
    private bool _isDisposed;

    /// <summary>
    /// Raised on the UI thread when a navigation completes without success.
    /// </summary>
    public event EventHandler? DocumentNavigationFailed;

    /// <summary>
    /// State of the cookie session; a view without a session policy has nothing to prepare
    /// and reports Ready.
    /// </summary>
    public GalvaRiaBrowserSessionState SessionState => _session?.State ?? GalvaRiaBrowserSessionState.Ready;

    /// <summary>
    /// Completes with Ready, Failed or Invalidated once the session's cookies are prepared; null
    /// when the view has no session.
    /// </summary>
    public Task<GalvaRiaBrowserSessionState>? SessionPreparation => _session?.Preparation;

    /// <summary>
    /// The user agent the native view sends.
    /// </summary>
    public string? UserAgent => _webView.UserAgent;

    /// <summary>
    /// Re-syncs the native web view's bounds with its host after the host moved or was re-laid out.
    /// </summary>
    public void SynchronizeNativeHostLayout()
    {
        if (!_isDisposed)
        {
            GalvaRiaNativeWebViewHelper.SynchronizeLayoutAfterAdapterCreated(_webView);
        }
    }

    public void SetUserAgent(string? userAgent)
    {
        if (!string.IsNullOrWhiteSpace(userAgent))
        {
            _webView.UserAgent = userAgent;
        }
    }

    /// <summary>
    /// Shows a generated document whose relative addresses resolve against <paramref name="baseUri"/>.
    /// Returns false when the view is disposed, has no native adapter yet, or the web view refuses.
    /// </summary>
    public bool DisplayHtmlDocument(string html, Uri baseUri)
    {
        if (_isDisposed || !_hasNativeAdapterCreated || html is null)
        {
            return false;
        }

        try
        {
            _webView.NavigateToString(html, baseUri);
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"GalvaRiaBrowserView.DisplayHtmlDocument: failed, base={GalvaRiaWebLogSanitizer.SafeUrl(baseUri?.ToString())}, error={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs a script and reports how far it got: PermanentFailure once disposed, TransientFailure
    /// before the document is ready or when the page throws, Completed when the script returned.
    /// </summary>
    public async Task<GalvaRiaWebScriptExecutionResult> ExecuteScriptWithResultAsync(string script)
    {
        if (_isDisposed)
        {
            return new(GalvaRiaWebScriptExecutionStatus.PermanentFailure, "disposed");
        }

        if (string.IsNullOrEmpty(script))
        {
            return new(GalvaRiaWebScriptExecutionStatus.PermanentFailure, "empty-script");
        }

        if (!_hasNativeAdapterCreated || !_isDocumentReadyForScript)
        {
            return new(GalvaRiaWebScriptExecutionStatus.TransientFailure, "document-not-ready");
        }

        try
        {
            await _webView.InvokeScript(script);
            return new(GalvaRiaWebScriptExecutionStatus.Completed, string.Empty);
        }
        catch (Exception ex)
        {
            LogScriptFailure(ex);
            return new(GalvaRiaWebScriptExecutionStatus.TransientFailure, ex.Message);
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // The session is invalidated first, so its cookies are removed before the page goes away.
        _session?.Dispose();
        _session = null;
        GalvaRiaWebViewDohCoordinator.Unregister(this);
        _macFilePicker?.Dispose();
        _macFilePicker = null;
        _navigationGuard?.Dispose();
        _navigationGuard = null;
        _bridgeSession?.Dispose();
        _bridgeSession = null;
        InvalidateDocumentScripts();
        DestroyNativeView();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private static bool UsesSessionPolicy(GalvaRiaBrowserOptions options) =>
        options.SessionPolicy is not null;

    private GalvaRiaBrowserSession? CreateSession(GalvaRiaBrowserOptions options)
    {
        if (!UsesSessionPolicy(options))
        {
            return null;
        }

        return new GalvaRiaBrowserSession(
            options.SessionPolicy!,
            NavigateFromSession,
            DestroyNativeView,
            action => Dispatcher.UIThread.Post(action),
            state => LogHelper.Quote.LogInfo(
                $"GalvaRiaBrowserView.Session: scenario={_options.Scenario}, source={_options.Source}, state={state}"));
    }

    /// <summary>
    /// True when <paramref name="url"/> was handed to the session, which navigates once its
    /// cookies are confirmed; false when the view navigates directly.
    /// </summary>
    private bool TryRouteNavigationThroughSession(string url)
    {
        if (_session is not { } session || _isSessionNavigation)
        {
            return false;
        }

        session.Navigate(new Uri(url, UriKind.Absolute));
        return true;
    }

    private void NavigateFromSession(Uri uri)
    {
        _isSessionNavigation = true;
        try
        {
            Navigate(uri.AbsoluteUri);
        }
        finally
        {
            _isSessionNavigation = false;
        }
    }

    private void StartSessionPreparation()
    {
        if (_session is not { } session)
        {
            return;
        }

        var manager = _webView.TryGetCookieManager();
        _ = session.AdapterCreatedAsync(manager is null ? null : new GalvaRiaNativeBrowserCookieStore(manager));
    }

    /// <summary>
    /// Stops the native view and takes it out of the layout; a failed or invalidated session must
    /// not leave a page that could load without its cookies.
    /// </summary>
    private void DestroyNativeView()
    {
        try
        {
            _webView.Stop();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogDebug($"GalvaRiaBrowserView.DestroyNativeView: stop failed, error={ex.Message}");
        }

        _hasNativeAdapterCreated = false;
        _hasPendingNavigateAfterAdapterCreated = false;
        Children.Remove(_webView);
    }

    private void RaiseDocumentNavigationFailed()
    {
        try
        {
            DocumentNavigationFailed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"GalvaRiaBrowserView.DocumentNavigationFailed handler failed: {ex.Message}");
        }
    }
}
