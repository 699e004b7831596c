/*
 * Tracks one pending route change in the Web view of a host control session, holding a viewport
 * disposable until that change is acknowledged. Send asks the session for a route tagged with the
 * account epoch and keeps the returned request id. Resolve matches an acknowledgement by that id
 * and classifies it. Present acts on a Reveal or Restored result by committing the shell route,
 * releasing the viewport, and then either recording the destination as Settings or disposing. Most
 * calls first check IsCurrent, so after an epoch change or disposal they return Ignored or false,
 * or throw.
 */
using System;
using GalvaRia.Ai.Runtime;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// A typed browser destination: a route with an optional session and
/// target.
/// </summary>
internal sealed record DshBrowserDestination(
    string Route,
    string? SessionId = null,
    string? TargetId = null);

/// <summary>
/// A not-yet-current Web route. A route request is sent for the session's
/// account epoch, and its acknowledgement decides whether the destination
/// is revealed, restored, or rolled back. The held viewport is released
/// only once an acknowledged route is presented, or when the presentation
/// is disposed. Once Settings is the presented destination, the rollback
/// destination is its route without session or target.
/// </summary>
internal sealed class DshRoutePresentation : IDisposable
{
    internal enum Result
    {
        Ignored,
        Reveal,
        Restored,
        Restore,
        RestoreFailed,
    }

    private readonly HostControlSession _session;
    private readonly long _epoch;
    private readonly DshBrowserDestination _previous;
    private IDisposable? _viewport;
    private string? _requestId;
    private DshBrowserDestination? _requested;
    private Result _resolved = Result.Ignored;
    private bool _superseded;
    private bool _disposed;

    public DshRoutePresentation(
        HostControlSession session,
        long epoch,
        DshBrowserDestination previous,
        IDisposable viewport)
    {
        _session = session;
        _epoch = epoch;
        _previous = previous;
        _viewport = viewport;
    }

    internal DshBrowserDestination Previous => _previous;

    internal DshBrowserDestination? Settings { get; private set; }

    internal bool IsCurrent => !_disposed && _session.AccountEpoch == _epoch;

    internal bool Restoring { get; private set; }

    /// <summary>
    /// True only while Settings is presented with no pending request, for a navigation that carries
    /// no request id and targets one of these four routes.
    /// </summary>
    internal bool IsLocalClose(DshBrowserDestination destination, string? requestId) =>
        IsCurrent && Settings is not null && _requestId is null && requestId is null &&
        destination.Route is "home" or "chat" or "market-watch" or "feedback";

    internal bool TrySupersedeOpening()
    {
        // Supersession is allowed once, only while the opening is in flight: viewport still held
        // and Settings not yet presented.
        if (!IsCurrent || _viewport is null || Settings is not null || _superseded)
            return false;
        CancelRequest();
        _resolved = Result.Ignored;
        _superseded = true;
        return true;
    }

    internal bool AcceptSuccessorReceipt(string requestId)
    {
        // After supersession, only the acknowledgement for the current non-restoring request can
        // mark the route as revealed, which lets Present run.
        if (!IsCurrent || !_superseded || Restoring || _requestId is null ||
            _requestId != requestId)
            return false;
        CancelRequest();
        _resolved = Result.Reveal;
        return true;
    }

    internal bool TryRefreshSettingsTarget(DshBrowserDestination destination, string? requestId)
    {
        // Only the settled Settings route can take a new session or target, and only from
        // navigation that has no request id.
        if (!IsCurrent || _requestId is not null || requestId is not null ||
            Settings?.Route != destination.Route)
            return false;
        Settings = destination;
        return true;
    }

    internal DshBrowserDestination RollbackDestination =>
        Settings is null ? _previous : Settings with { SessionId = null, TargetId = null };

    internal string Send(DshBrowserDestination target, bool restoring)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Expiring the earlier request means its late acknowledgement no longer matches _requestId
        // and Resolve ignores it.
        CancelRequest();
        _resolved = Result.Ignored;
        Restoring = restoring;
        _requested = target;
        return _requestId = _session.RequestRoute(
            target.Route,
            target.SessionId,
            target.TargetId,
            _epoch);
    }

    internal Result Resolve(string requestId, DshBrowserDestination? destination)
    {
        if (!IsCurrent || _requestId is null || requestId != _requestId ||
            _requested is not { } requested)
            return Result.Ignored;
        // Route must match exactly; session and target only when the request named them, so a
        // request for ("chat", null, null) accepts ("chat", "s9", null).
        bool success = destination is not null && destination.Route == requested.Route &&
            (requested.SessionId is null || destination.SessionId == requested.SessionId) &&
            (requested.TargetId is null || destination.TargetId == requested.TargetId);
        CancelRequest();
        // In restore mode the outcome is Restored or RestoreFailed; otherwise Reveal, or Restore
        // to tell the caller to roll back.
        return _resolved = Restoring
            ? success ? Result.Restored : Result.RestoreFailed
            : success ? Result.Reveal : Result.Restore;
    }

    internal void Present(DshBrowserDestination destination, Action commitShellRoute)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsCurrent || _resolved is not (Result.Reveal or Result.Restored))
            throw new InvalidOperationException(
                "An acknowledged Web route is required to release the viewport.");
        bool openingSettings = Settings is null;
        bool reveal = _resolved == Result.Reveal;
        // Clearing the result means one acknowledgement releases the viewport at most once.
        _resolved = Result.Ignored;
        // A Restored result while Settings is still opening skips the shell commit.
        if (reveal || !openingSettings) commitShellRoute();
        // The callback's effect on the account epoch is rechecked before the viewport is released.
        if (!IsCurrent)
            throw new InvalidOperationException(
                "The acknowledged Web route no longer belongs to the current account.");
        ReleaseViewport();
        // Settings is recorded when a reveal opens it or a restore returns to it; a superseded
        // presentation, a restore during opening, or a reveal away from Settings ends the
        // presentation.
        if (!_superseded && ((openingSettings && reveal) ||
            (!openingSettings && !reveal))) Settings = destination;
        else Dispose();
    }

    private void CancelRequest()
    {
        // With no pending request the session is not called.
        if (_requestId is not { } id) return;
        _requestId = null;
        _session.ExpireRouteRequest(id);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CancelRequest();
        ReleaseViewport();
    }

    private void ReleaseViewport()
    {
        var viewport = _viewport;
        // Clearing the field first makes the release one-shot even if Dispose re-enters.
        _viewport = null;
        viewport?.Dispose();
    }
}
