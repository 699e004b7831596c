/*
 * Holds one session's cookies, taken either from the policy or from an asynchronous preparation
 * callback, and writes them to the native store once the adapter reports it was created. It then
 * reads the store back to confirm each cookie, and only after that sets Ready and issues the
 * queued navigation. Owner cancellation is dispatched into Invalidate. Invalidation, failure and
 * disposal all run CancelAndClean, which cancels the linked lifetime, deletes the cookies written
 * so far and destroys the view once. Preparation completes with Ready, Failed or Invalidated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Owns one human-session lifetime: cookies are written to the native store and confirmed
/// before any navigation, and are removed again when the session fails or is invalidated.
/// </summary>
internal sealed class GalvaRiaBrowserSession : IDisposable
{
    private readonly GalvaRiaBrowserSessionPolicy _policy;
    private readonly CancellationTokenSource _lifetime;
    private readonly CancellationToken _token;
    private readonly CancellationTokenRegistration _ownerRegistration;
    private readonly Action<Uri> _navigate;
    private readonly Action _destroyView;
    private readonly Action<GalvaRiaBrowserSessionState> _stateChanged;
    /// <summary>
    /// Validated copy of the policy cookies, or empty when none are given; used only when
    /// PrepareCookiesAsync is null.
    /// </summary>
    private readonly IReadOnlyList<Cookie> _cookies;
    /// <summary>
    /// Continuations run asynchronously, so awaiting callers do not run inline inside TrySetResult
    /// during cleanup.
    /// </summary>
    private readonly TaskCompletionSource<GalvaRiaBrowserSessionState> _preparation = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Each cookie is recorded before the store call, so cleanup also deletes a cookie whose add
    /// threw.
    /// </summary>
    private readonly List<Cookie> _written = [];
    private CalreVioBrowserCookieStore? _store;
    private Uri? _pending;
    private bool _disposed;
    /// <summary>
    /// Keeps the destroyView callback to at most one call.
    /// </summary>
    private bool _destroyed;
    /// <summary>
    /// Ensures the lifetime source is cancelled and disposed only once; later cleanups only clear
    /// cookies and the pending URI.
    /// </summary>
    private bool _lifetimeDisposed;

    public GalvaRiaBrowserSession(
        GalvaRiaBrowserSessionPolicy policy,
        Action<Uri> navigate,
        Action destroyView,
        Action<Action> dispatch,
        Action<GalvaRiaBrowserSessionState> stateChanged)
    {
        // Every session profile is prepared the same way; only an undefined profile is rejected,
        // before any state is set up.
        if (!Enum.IsDefined(policy.Profile))
        {
            throw new ArgumentOutOfRangeException(nameof(policy));
        }

        // At most one cookie source is allowed; when both are null the session prepares an empty
        // set.
        if (policy.Cookies is not null && policy.PrepareCookiesAsync is not null)
        {
            throw new ArgumentException("Provide either cookies or asynchronous preparation.", nameof(policy));
        }

        _policy = policy;
        _cookies = Snapshot(policy.Cookies ?? []);
        _navigate = navigate;
        _destroyView = destroyView;
        _stateChanged = stateChanged;
        // The source is linked, so owner cancellation also cancels _token, and CancelAndClean can
        // cancel without touching the owner's token.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(policy.OwnerCancellation);
        _token = _lifetime.Token;
        // The callback runs on whatever thread cancels the owner token, so dispatch routes
        // Invalidate to the caller's context.
        _ownerRegistration = policy.OwnerCancellation.Register(() => dispatch(Invalidate));
    }

    public GalvaRiaBrowserSessionState State { get; private set; }
    public Task<GalvaRiaBrowserSessionState> Preparation => _preparation.Task;
    public bool CanNavigate => State == GalvaRiaBrowserSessionState.Ready && !_token.IsCancellationRequested;

    public void Navigate(Uri uri)
    {
        // Before Ready the URI is only stored, and a later call replaces an earlier one, so only
        // the last URI is navigated once preparation completes.
        if (_token.IsCancellationRequested || State is GalvaRiaBrowserSessionState.Failed or GalvaRiaBrowserSessionState.Invalidated)
        {
            return;
        }

        _pending = uri;
        if (CanNavigate)
        {
            NavigatePending();
        }
    }

    public async Task AdapterCreatedAsync(CalreVioBrowserCookieStore? store)
    {
        // Runs only from the Created state, so repeated adapter notifications are ignored.
        if (State != GalvaRiaBrowserSessionState.Created || _token.IsCancellationRequested)
        {
            return;
        }

        _store = store;
        SetState(GalvaRiaBrowserSessionState.Preparing);
        try
        {
            if (store is null)
            {
                // Thrown inside the try so a missing store takes the Failed path and still
                // completes Preparation.
                throw new InvalidOperationException("Native cookie store is unavailable.");
            }

            var cookies = _policy.PrepareCookiesAsync is null
                ? _cookies
                : Snapshot(await _policy.PrepareCookiesAsync(_token).WaitAsync(_token));
            _token.ThrowIfCancellationRequested();
            foreach (var cookie in cookies)
            {
                _token.ThrowIfCancellationRequested();
                _written.Add(cookie);
                store.AddOrUpdateCookie(cookie);
                // If cancellation arrives during the add, that cookie is deleted at once before
                // throwing.
                if (_token.IsCancellationRequested)
                {
                    try { store.DeleteCookie(cookie); } catch { /* best-effort cleanup */ }
                    _token.ThrowIfCancellationRequested();
                }
            }

            // No navigation is issued until all cookies have been confirmed.
            var stored = await store.GetCookiesAsync().WaitAsync(_token);
            _token.ThrowIfCancellationRequested();
            foreach (var expected in cookies)
            {
                // Each expected cookie must match some stored cookie on name, value, path, Secure,
                // HttpOnly and domain, ignoring a leading dot and case; expiry is not compared and
                // extra stored cookies are ignored.
                if (!stored.Any(cookie => Matches(cookie, expected)))
                {
                    throw new InvalidOperationException("Native cookie preparation was not confirmed.");
                }
            }

            SetState(GalvaRiaBrowserSessionState.Ready);
            // NavigatePending throws if cancellation arrived after the confirmation check, which
            // sends control to the invalidation handler.
            NavigatePending();
            _preparation.TrySetResult(State);
        }
        catch (Exception) when (_token.IsCancellationRequested)
        {
            Invalidate();
            CancelAndClean();
        }
        catch
        {
            // Once Failed, a later Invalidate or Dispose leaves the state unchanged.
            SetState(GalvaRiaBrowserSessionState.Failed);
            CancelAndClean();
            _preparation.TrySetResult(State);
        }
    }

    private void NavigatePending()
    {
        _token.ThrowIfCancellationRequested();
        var uri = _pending;
        if (uri is null)
        {
            return;
        }

        // Cleared before the callback so the same URI is not navigated twice.
        _pending = null;
        _navigate(uri);
    }

    public void Invalidate()
    {
        if (State is GalvaRiaBrowserSessionState.Invalidated or GalvaRiaBrowserSessionState.Failed)
        {
            return;
        }

        SetState(GalvaRiaBrowserSessionState.Invalidated);
        CancelAndClean();
        _preparation.TrySetResult(State);
    }

    private void CancelAndClean()
    {
        if (!_lifetimeDisposed)
        {
            try { _lifetime.Cancel(); } catch { /* best-effort cancellation */ }
            // Stops a later owner cancellation from dispatching Invalidate.
            _ownerRegistration.Unregister();
            _lifetime.Dispose();
            _lifetimeDisposed = true;
        }

        _pending = null;
        foreach (var cookie in _written)
        {
            try { _store?.DeleteCookie(cookie); } catch { /* best-effort cleanup */ }
        }

        _written.Clear();
        _store = null;
        if (!_destroyed)
        {
            _destroyed = true;
            _destroyView();
        }
    }

    private void SetState(GalvaRiaBrowserSessionState state)
    {
        State = state;
        _stateChanged(state);
    }

    private static Uri GetCookieUri(Cookie cookie) => new UriBuilder(cookie.Secure ? "https" : "http", cookie.Domain.TrimStart('.')) { Path = cookie.Path }.Uri;

    private static bool Matches(Cookie actual, Cookie expected) =>
        actual.Name == expected.Name && actual.Value == expected.Value && actual.Path == expected.Path
        && actual.Domain.TrimStart('.').Equals(expected.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase)
        && actual.Secure == expected.Secure && actual.HttpOnly == expected.HttpOnly;

    /// <summary>
    /// ToArray validates and copies eagerly, so later changes to the caller's cookies do not affect
    /// what is written or compared.
    /// </summary>
    private static IReadOnlyList<Cookie> Snapshot(IReadOnlyList<Cookie> cookies) => cookies.Select(cookie =>
    {
        ArgumentNullException.ThrowIfNull(cookie);
        if (string.IsNullOrWhiteSpace(cookie.Domain) || string.IsNullOrWhiteSpace(cookie.Path) || cookie.Expired)
        {
            throw new ArgumentException("Cookies require an active explicit domain and path.");
        }

        var copy = new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain) { Secure = cookie.Secure, HttpOnly = cookie.HttpOnly, Expires = cookie.Expires, Version = cookie.Version, Discard = cookie.Discard };
        // A domain or path that cannot form a URI throws here, during the snapshot.
        _ = GetCookieUri(copy); // Ensure adapters can build the transport authority before navigation.
        return copy;
    }).ToArray();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Invalidate does nothing if the session already ended as Failed or Invalidated.
        Invalidate();
        _ownerRegistration.Dispose();
        _disposed = true;
    }
}
