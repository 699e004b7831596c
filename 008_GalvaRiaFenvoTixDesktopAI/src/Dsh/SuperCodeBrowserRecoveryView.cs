using GalvaRia.Logging;
using GalvaRia.Ai.Runtime;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.CompositeControl;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Observes the failure of the exact browser instance owned by SuperCode.</summary>
internal sealed class SuperCodeBrowserRecoveryView : ISuperCodeWebView, IDisposable
{
    private readonly NativeWebView _native;
    private readonly Uri _url;
    private readonly Func<bool> _active;
    private SuperCodeMacWebViewFailures? _macFailures;
    private SuperCodeMacMediaPermissions? _macMedia;
    private bool _disposed;

    internal SuperCodeBrowserRecoveryView(GalvaRiaBrowserView browser, Uri url, Func<bool> active)
    {
        // Single() throws unless the browser holds exactly one NativeWebView, so every event and
        // reload is bound to that one instance.
        _native = browser.Children.OfType<NativeWebView>().Single();
        _url = url;
        _active = active;
        _native.NavigationCompleted += OnNavigationCompleted;
        _native.AdapterCreated += OnAdapterCreated;
        _native.AdapterDestroyed += OnAdapterDestroyed;
    }

    /// <summary>Raised when the bound browser instance fails.</summary>
    public event Action? Failed;
    /// <summary>Raised on the bound browser instance's UI thread after a successful navigation.</summary>
    public event Action? Loaded;

    private void OnNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        // Events that arrive after disposal or while inactive are dropped, so an unused browser
        // never reports a load or a failure.
        if (_disposed || !_active()) return;
        if (e.IsSuccess) Loaded?.Invoke(); else Failed?.Invoke();
    }

    private void OnAdapterCreated(object? sender, WebViewAdapterEventArgs e)
    {
        try
        {
            // The adapter can be created more than once; the old subscription is disposed first so
            // only one failure callback stays attached.
            _macFailures?.Dispose();
            _macFailures = SuperCodeMacWebViewFailures.Attach(e.TryGetPlatformHandle(), () =>
            {
                if (!_disposed && _active()) Failed?.Invoke();
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[SuperCode] WebView failure subscription failed: " + ex.GetType().Name);
        }
        // A separate try block means a failed failure subscription still lets media permissions
        // attach, and the reverse.
        try
        {
            _macMedia?.Dispose();
            _macMedia = SuperCodeMacMediaPermissions.Attach(e.TryGetPlatformHandle(), _url);
        }
        catch (Exception ex) { LogHelper.Quote.LogError("[SuperCode] WebView media permission subscription failed: " + ex.GetType().Name); }
    }

    private void OnAdapterDestroyed(object? sender, WebViewAdapterEventArgs e)
    {
        _macFailures?.Dispose();
        _macFailures = null;
        _macMedia?.Dispose();
        _macMedia = null;
    }

    /// <summary>Queues one reload on this exact browser instance's UI thread.</summary>
    /// <param name="cancellationToken">Token covering queue and dispatch.</param>
    /// <returns>True when the request was accepted after the UI-thread active check.</returns>
    public async Task<bool> ReloadAsync(CancellationToken cancellationToken)
    {
        // Reload calls the same UI-owned native instance that bound its events.
        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // These checks run on the UI thread when the work is dispatched, so a cancel,
            // deactivation or dispose while the call is queued prevents navigation.
            if (_disposed || cancellationToken.IsCancellationRequested || !_active()) return false;
            _native.Navigate(_url);
            return true;
        });
    }

    public void Dispose()
    {
        // Dispose must run on the UI thread, the same thread as the event handlers, which is why
        // _disposed has no lock.
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed) return;
        _disposed = true;
        _native.NavigationCompleted -= OnNavigationCompleted;
        _native.AdapterCreated -= OnAdapterCreated;
        _native.AdapterDestroyed -= OnAdapterDestroyed;
        _macFailures?.Dispose();
        _macFailures = null;
        _macMedia?.Dispose();
        _macMedia = null;
    }
}
