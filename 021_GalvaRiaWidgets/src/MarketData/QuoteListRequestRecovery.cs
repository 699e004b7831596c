/*
 * Wraps one quote-list request at a time so that a failed request is retried once one of the
 * routes it used reports as available again. RequestAsync records the routes captured during the
 * call in an Attempt and makes it the current one. The failure path and the route-available event
 * each set one of the attempt's two flags. TryRetry fires the retry on the UI thread only when
 * both flags are set and the attempt is still current. Before Attach, requests run straight
 * through with no tracking.
 */
using Avalonia.Threading;
using GalvaRia.Interface.Quote;
using System;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.MarketData;

/// <summary>
/// Tracks request routes that become available while one quote-list request
/// is running. Once the request has failed and one of its captured routes is
/// available again, the request is retried if quotes are connected.
/// </summary>
internal sealed class QuoteListRequestRecovery
{
    private readonly IQuoteReconnectNotificationService? _notifications;
    private bool _attached;
    /// <summary>
    /// Read in OnRouteAvailable before the hop to the UI thread. A newer request replacing it, or
    /// Reset clearing it, abandons the earlier attempt's retry.
    /// </summary>
    private volatile Attempt? _current;

    public QuoteListRequestRecovery(IQuoteReconnectNotificationService? notifications)
        => _notifications = notifications;

    public void Attach()
    {
        if (_attached || _notifications == null)
            return;
        _notifications.AuxiliaryRequestRouteAvailable += OnRouteAvailable;
        _attached = true;
    }

    public void Detach()
    {
        if (!_attached || _notifications == null)
            return;
        _notifications.AuxiliaryRequestRouteAvailable -= OnRouteAvailable;
        _attached = false;
        Reset();
    }

    public void Reset()
        => _current = null;

    public async Task<T> RequestAsync<T>(Func<Task<T>> request, Action retry)
    {
        if (!_attached)
            return await request();

        using var routes = QuoteRequestRouteCapture.Begin();
        var attempt = new Attempt(routes, retry);
        _current = attempt;
        try
        {
            var result = await request();
            // Cleared only when no newer request has taken over the slot in the meantime.
            if (ReferenceEquals(_current, attempt))
                Reset();
            return result;
        }
        catch
        {
            attempt.Failed = true;
            TryRetry(attempt);
            throw;
        }
    }

    private void OnRouteAvailable(string sessionKey)
    {
        var attempt = _current;
        // Events for routes this request never captured are ignored.
        if (attempt?.Routes.Contains(sessionKey) != true)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            attempt.RouteAvailable = true;
            TryRetry(attempt);
        });
    }

    private void TryRetry(Attempt attempt)
    {
        if (!ReferenceEquals(_current, attempt) || !attempt.Failed || !attempt.RouteAvailable)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            // Checked again on the UI thread, because Reset or a newer request may have run since
            // the post. Reset happens before Retry so the retried request starts a fresh attempt.
            if (!ReferenceEquals(_current, attempt))
                return;
            Reset();
            if (_notifications?.IsQuoteConnected == true)
                attempt.Retry();
        });
    }

    private sealed class Attempt
    {
        public Attempt(QuoteRequestRouteCapture routes, Action retry)
        {
            Routes = routes;
            Retry = retry;
        }

        public QuoteRequestRouteCapture Routes { get; }
        public Action Retry { get; }
        public bool Failed { get; set; }
        public bool RouteAvailable { get; set; }
    }
}
