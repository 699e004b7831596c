/*
 * Tracks cloud drawing-line subscriptions, with at most one binding per scope; each binding holds
 * a target, its subscription from the sync service and the last applied revision. RegisterTarget
 * reserves the scope under the lock and subscribes outside it. AttachSubscription then checks
 * again that the binding is still current before keeping the subscription. Snapshots from the
 * service pass through OnSnapshot, which looks up the scope's current target and forwards both to
 * the constructor callback. Callers use TryGetLastAppliedRevision and MarkApplied to ignore stale
 * revisions. Removal, Clear and Dispose collect subscriptions under the lock and dispose them
 * after releasing it.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Plugin;

/// <summary>
/// 云端订阅绑定状态：每个作用域绑定一个目标对象，并记录已应用的修订号。
/// </summary>
internal sealed class DrawLineCloudBindingRegistry : IDisposable
{
    /// <summary>
    /// Guards _bindings, _disposed and every mutable ScopeBinding property.
    /// </summary>
    private readonly object _gate = new();
    private readonly IDrawLineCloudSyncService _service;
    private readonly Action<DrawLineCloudSnapshot, DrawLineCloudBindingTarget> _onSnapshot;
    private readonly Dictionary<DrawLineCloudScope, ScopeBinding> _bindings = new();
    private bool _disposed;

    internal DrawLineCloudBindingRegistry(
        IDrawLineCloudSyncService service,
        Action<DrawLineCloudSnapshot, DrawLineCloudBindingTarget> onSnapshot)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _onSnapshot = onSnapshot ?? throw new ArgumentNullException(nameof(onSnapshot));
    }

    internal int ScopeCount
    {
        get { lock (_gate) return _bindings.Count; }
    }

    /// <summary>
    /// Always equals ScopeCount, because each scope holds exactly one target.
    /// </summary>
    internal int TargetCount
    {
        get { lock (_gate) return _bindings.Count; }
    }

    internal bool RegisterTarget(DrawLineCloudScope scope, DrawLineCloudBindingTarget target)
    {
        var shouldSubscribe = false;
        ScopeBinding? plannedBinding = null;
        var shouldLogCollision = false;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_bindings.TryGetValue(scope, out var existing))
            {
                // Registering the same target again is a no-op: it returns false and logs nothing.
                if (existing.Target == target) return false;
                // A different target for an already bound scope is rejected, and the collision is
                // logged only the first time for that binding.
                shouldLogCollision = !existing.HasLoggedScopeCollision;
                existing.HasLoggedScopeCollision = true;
            }
            else
            {
                plannedBinding = new ScopeBinding(target);
                // The binding is inserted before subscribing, so a concurrent registration for the
                // same scope is treated as a duplicate or collision rather than subscribing twice.
                _bindings.Add(scope, plannedBinding);
                shouldSubscribe = true;
            }
        }

        if (!shouldSubscribe)
        {
            if (shouldLogCollision)
            {
                LogHelper.Quote.LogError(
                    $"[DrawLineSync][CloudBindingScopeCollision] scope={scope.DiagnosticKey}, page={scope.Page}");
            }
            return false;
        }

        AttachSubscription(scope, plannedBinding!);
        return true;
    }

    internal int RemoveIndicator(string indicatorId)
    {
        // Null becomes an empty id and the argument is trimmed, but stored target ids are compared
        // untrimmed and case-insensitively.
        var targetIndicatorId = indicatorId?.Trim() ?? string.Empty;
        var subscriptions = new List<IDisposable>();
        var removed = 0;
        lock (_gate)
        {
            // Enumerates a copy so entries can be removed inside the loop.
            foreach (var (scope, binding) in _bindings.ToArray())
            {
                if (!string.Equals(
                        binding.Target.IndicatorId,
                        targetIndicatorId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                _bindings.Remove(scope);
                removed++;
                if (binding.Subscription is not null) subscriptions.Add(binding.Subscription);
            }
        }

        // Disposed after the lock is released, so any work Dispose does never runs while _gate is
        // held.
        foreach (var subscription in subscriptions) subscription.Dispose();
        return removed;
    }

    internal bool TryGetLastAppliedRevision(
        DrawLineCloudScope scope,
        DrawLineCloudBindingTarget target,
        out long revision)
    {
        lock (_gate)
        {
            // A revision is reported only while the scope is still bound to an equal target;
            // record struct equality compares all three fields.
            if (_bindings.TryGetValue(scope, out var binding) && binding.Target == target)
            {
                revision = binding.LastAppliedRevision;
                return true;
            }
        }

        revision = 0;
        return false;
    }

    internal bool MarkApplied(
        DrawLineCloudScope scope,
        DrawLineCloudBindingTarget target,
        long revision)
    {
        lock (_gate)
        {
            // Revisions must strictly increase: with 5 applied, 5 is rejected and 6 accepted. A
            // new binding starts at 0, so 0 or negative values are never accepted.
            if (!_bindings.TryGetValue(scope, out var binding) ||
                binding.Target != target ||
                revision <= binding.LastAppliedRevision)
            {
                return false;
            }

            binding.LastAppliedRevision = revision;
            return true;
        }
    }

    internal void Clear()
    {
        IDisposable[] allSubscriptions;
        lock (_gate)
        {
            // Bindings whose subscription is not attached yet are dropped without disposal;
            // AttachSubscription disposes that late subscription when it finds the binding gone.
            allSubscriptions = _bindings.Values
                .Select(binding => binding.Subscription)
                .Where(subscription => subscription is not null)
                .Cast<IDisposable>()
                .ToArray();
            _bindings.Clear();
        }

        foreach (var subscription in allSubscriptions) subscription.Dispose();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated calls return early.
            if (_disposed) return;
            _disposed = true;
        }

        // The flag is set first, so registrations racing with Clear throw instead of adding new
        // bindings.
        Clear();
    }

    private void AttachSubscription(DrawLineCloudScope scope, ScopeBinding binding)
    {
        IDisposable subscription;
        try
        {
            subscription = _service.Subscribe(scope, snapshot => OnSnapshot(scope, snapshot));
        }
        catch
        {
            lock (_gate)
            {
                // Only the reserved placeholder is removed, in case the scope has since been
                // rebound to another binding; the exception is then rethrown.
                if (_bindings.TryGetValue(scope, out var current) && ReferenceEquals(current, binding))
                    _bindings.Remove(scope);
            }

            throw;
        }

        bool attached;
        lock (_gate)
        {
            // If the registry was disposed, or the binding was removed or replaced while
            // subscribing, the new subscription is disposed at once instead of being kept.
            attached = !_disposed &&
                       _bindings.TryGetValue(scope, out var current) &&
                       ReferenceEquals(current, binding);
            if (attached) binding.Subscription = subscription;
        }

        if (!attached) subscription.Dispose();
    }

    private void OnSnapshot(DrawLineCloudScope scope, DrawLineCloudSnapshot snapshot)
    {
        DrawLineCloudBindingTarget target;
        lock (_gate)
        {
            // Snapshots that arrive after disposal or removal are dropped; the target is read
            // under the lock, but the callback runs outside it.
            if (_disposed || !_bindings.TryGetValue(scope, out var binding)) return;
            target = binding.Target;
        }

        DispatchSnapshot(snapshot, target);
    }

    private void DispatchSnapshot(DrawLineCloudSnapshot snapshot, DrawLineCloudBindingTarget target)
    {
        try
        {
            // Callback exceptions are logged with their type name only and are not passed back to
            // the service's delivery call.
            _onSnapshot(snapshot, target);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"[DrawLineSync][CloudBindingDispatchFailed] scope={snapshot.Scope.DiagnosticKey}, revision={snapshot.Revision}, error={ex.GetType().Name}");
        }
    }

    private sealed class ScopeBinding
    {
        public ScopeBinding(DrawLineCloudBindingTarget target) => Target = target;

        internal DrawLineCloudBindingTarget Target { get; }
        internal IDisposable? Subscription { get; set; }
        internal long LastAppliedRevision { get; set; }
        internal bool HasLoggedScopeCollision { get; set; }
    }
}

/// <summary>
/// 云端回调目标对象身份。
/// </summary>
internal readonly record struct DrawLineCloudBindingTarget(
    string IndicatorId,
    string IndicatorKey,
    bool IsCrossPeriod);
