/*
 * Tracks which plugin registration owns each host-control site for one account and epoch, and
 * which view is mounted there. SetAccount and Restart start a new, strictly larger epoch.
 * Reconcile swaps in a whole set of registrations, and Lookup and AttachView accept only calls
 * carrying the current epoch. When a same-account Restart happens, mounted views are hidden and
 * parked for a grace period, so that the next Reconcile can hand them to matching sites. Views
 * that are dropped, rejected or left over go into a caller-supplied Retirement, which disposes
 * them together.
 */
using GalvaRia.Ai.Runtime;
using GalvaRia.Logging;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// 账号 host-control 插件位点的 UI 线程授权与视图生命周期边界。
/// </summary>
internal sealed class HostControlPluginSiteRegistry<TView> : IDisposable
    where TView : class, IDisposable
{
    /// <summary>
    /// Marshals timer callbacks back onto the UI thread, where all other members are expected to
    /// run.
    /// </summary>
    private readonly Action<Action> _postToUi;
    private readonly TimeProvider _clock;
    /// <summary>
    /// May throw; a view whose hide fails is retired instead of being parked.
    /// </summary>
    private readonly Action<TView> _hideAndDisableInput;

    /// <summary>
    /// Registration IDs published during the current epoch; ResetActive clears it, so reuse is only
    /// checked within one epoch.
    /// </summary>
    private HashSet<string> _usedIds = new(StringComparer.Ordinal);
    private SortedDictionary<string, Entry> _active = new(StringComparer.Ordinal);
    private PendingViews? _pending;
    private ITimer? _expiryTimer;
    private string? _accountKey;
    private long? _epoch;
    /// <summary>
    /// Null until the first successful Reconcile of the epoch; BeginEpoch also uses it to detect
    /// that a snapshot arrived while views were being hidden.
    /// </summary>
    private long? _version;
    private bool _disposed;

    // 宿主隐藏旧视图后，等待插件重建并接管视图的宽限上限。
    internal static readonly TimeSpan TakeoverTimeout = TimeSpan.FromSeconds(45);

    public HostControlPluginSiteRegistry(
        Action<Action> postToUi,
        Action<TView> hideAndDisableInput,
        TimeProvider? timeProvider = null)
    {
        _postToUi = postToUi;
        _hideAndDisableInput = hideAndDisableInput;
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// 切换 UI 线程认可的 epoch，清空注册表并退休所有已挂载视图。
    /// </summary>
    internal void SetAccount(string accountKey, long epoch) =>
        BeginEpoch(accountKey, epoch, preserveViews: false);

    /// <summary>
    /// 重启控制客户端但允许同账号插件在重建时 reattach 已挂载位点。
    /// </summary>
    internal void Restart(string accountKey, long epoch) =>
        BeginEpoch(accountKey, epoch, preserveViews: true);

    /// <summary>
    /// 原子应用版本 >= 1、非 dispose、无陈旧 epoch/版本的整组 snapshot。
    /// 失败不移除视图，也不记录 snapshot；成功后原子提交，并让同 owner、同 URL 的位点接管待定视图。
    /// </summary>
    internal ReconcileResult Reconcile(
        string accountKey,
        long epoch,
        long registrationVersion,
        IReadOnlyList<Registration> sites,
        Retirement retirement)
    {
        // Checks run in order of cost, and any failure returns before state changes, so a rejected
        // snapshot leaves registrations and views untouched.
        if (CheckEpoch(epoch) is { } epochFailure)
            return new ReconcileResult(0, 0, epochFailure);
        if (_accountKey != accountKey)
            return new ReconcileResult(0, 0, HostControlErrorCode.BadRequest);
        if (registrationVersion < 1)
            return new ReconcileResult(0, 0, HostControlErrorCode.BadRequest);
        if (_version is { } activeVersion && registrationVersion < activeVersion)
            return new ReconcileResult(0, 0, HostControlErrorCode.StaleRevision);

        var next = new SortedDictionary<string, Registration>(StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var site in sites)
        {
            // Keying by site ordinal also fixes the order used by the idempotency comparison
            // below.
            if (!next.TryAdd(site.Site, site) || !ids.Add(site.RegistrationId))
                return new ReconcileResult(0, 0, HostControlErrorCode.BadRequest);
        }
        if (_version is { } currentVersion && registrationVersion == currentVersion)
        {
            // A repeated version succeeds only if it is value-equal, per the record's equality
            // over all four fields in site order, to what is already active; otherwise it is a
            // Conflict.
            return next.Values.SequenceEqual(_active.Values.Select(entry => entry.Registration))
                ? new ReconcileResult(registrationVersion, _active.Count)
                : new ReconcileResult(0, 0, HostControlErrorCode.Conflict);
        }
        // 先校验一个注册能否复用另一个已发布注册的 ID，避免半套同代际登记。
        foreach (var site in next.Values)
        {
            // An ID seen earlier in this epoch may reappear only on the same site with an
            // identical registration, i.e. an unchanged entry.
            if (_usedIds.Contains(site.RegistrationId)
                && (!_active.TryGetValue(site.Site, out var previous) || previous.Registration != site))
                return new ReconcileResult(0, 0, HostControlErrorCode.Conflict);
        }

        // Expired parked views are never taken over; ClearPending below retires them.
        var takeover = _pending is { } livePending && Remaining(livePending) > TimeSpan.Zero
            ? livePending
            : null;
        var reconciled = new SortedDictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var site in next.Values)
        {
            if (_active.TryGetValue(site.Site, out var current) && current.Registration == site)
            {
                // Unchanged entries keep the same Entry object and its view, so the retirement
                // loop below skips them by reference.
                reconciled.Add(site.Site, current);
                continue;
            }
            // Copying gives the entry a private Registration instance; AttachView compares by
            // reference, so callers must pass the instance returned by Lookup, not their own.
            var entry = new Entry(site with { });
            if (takeover is not null
                && takeover.Sites.TryGetValue(site.Site, out var moving)
                && moving.Registration.Owner == site.Owner
                && moving.Registration.Url == site.Url)
                entry.View = moving.TakeView();
            reconciled.Add(site.Site, entry);
        }

        var old = _active;
        _active = reconciled;
        _version = registrationVersion;
        _usedIds.UnionWith(ids);
        // Runs after takeover, so it retires only the parked views no site claimed, because
        // TakeView already emptied the claimed ones.
        ClearPending(retirement);
        foreach (var entry in old.Values)
        {
            // Removed sites and replaced entries both lose their views; a replaced registration
            // starts unmounted unless it took over a parked view.
            if (!reconciled.TryGetValue(entry.Registration.Site, out var current) || !ReferenceEquals(entry, current))
                Retire(entry, retirement);
        }
        return new ReconcileResult(registrationVersion, reconciled.Count);
    }

    /// <summary>
    /// UI 线程确认 epoch、site 和 registrationId 后交出 owner 拥有的视图引用。
    /// </summary>
    internal HostControlErrorCode? Lookup(
        long epoch,
        string site,
        string registrationId,
        out Registration? registration,
        out TView? view)
    {
        // Registration and view are reported only on success, since Find leaves entry null on
        // failure.
        var failure = Find(epoch, site, registrationId, out var entry);
        registration = entry?.Registration;
        view = entry?.View;
        return failure;
    }

    /// <summary>
    /// 只有当前 expected 条目可挂载；被拒绝的视图由 retirement 退休。
    /// 成功由所有权转移表达，成败都不要求调用方对传入视图再次 Dispose。
    /// </summary>
    internal HostControlErrorCode? AttachView(
        long epoch, Registration expected, TView view, Retirement retirement)
    {
        var failure = Find(epoch, expected.Site, expected.RegistrationId, out var entry);
        // A matching ID but a different Registration instance falls through with no failure set,
        // which becomes BadRequest below.
        if (entry is not null && ReferenceEquals(entry.Registration, expected))
        {
            if (entry.View is null)
            {
                entry.View = view;
                return null;
            }
            failure = HostControlErrorCode.Conflict;
        }
        // Every path that does not store the view hands it to the retirement, so the caller never
        // keeps ownership.
        retirement.Add(view);
        return failure ?? HostControlErrorCode.BadRequest;
    }

    /// <summary>
    /// UI 线程释放账号：清空注册表并释放所有持有的视图。
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        using var retirement = new Retirement();
        // ResetActive nulls the epoch and account, but CheckEpoch already reports Cancelled once
        // _disposed is set.
        var active = ResetActive(accountKey: null, epoch: null);
        foreach (var entry in active.Values)
            Retire(entry, retirement);
        ClearPending(retirement);
    }

    private HostControlErrorCode? Find(long epoch, string site, string registrationId, out Entry? entry)
    {
        entry = null;
        if (CheckEpoch(epoch) is { } failure)
            return failure;
        if (!_active.TryGetValue(site, out var current))
            return HostControlErrorCode.NotFound;
        if (current.Registration.RegistrationId != registrationId)
            return HostControlErrorCode.BadRequest;
        entry = current;
        return null;
    }

    private HostControlErrorCode? CheckEpoch(long epoch)
    {
        // Disposal is checked first, so a disposed registry reports Cancelled instead of a stale
        // epoch.
        if (_disposed)
            return HostControlErrorCode.Cancelled;
        if (_epoch != epoch)
            return HostControlErrorCode.StaleEpoch;
        return _accountKey is not null ? null : HostControlErrorCode.BadRequest;
    }

    private void BeginEpoch(string accountKey, long epoch, bool preserveViews)
    {
        // When no epoch has been set yet, `epoch <= null` is false, so the first call always
        // proceeds.
        if (_disposed || epoch <= _epoch)
            return;
        var requestingReattach = preserveViews && accountKey == _accountKey;
        var old = ResetActive(accountKey, epoch);
        using var retirement = new Retirement();
        if (!requestingReattach)
        {
            ClearPending(retirement);
            foreach (var entry in old.Values)
                Retire(entry, retirement);
            return;
        }
        // The old timer is cancelled unconditionally; ScheduleExpiry at the end creates a new one
        // for whatever is still parked.
        CancelTimer(retirement);
        if (_pending is { } pending && Remaining(pending) <= TimeSpan.Zero)
            ClearPending(retirement);
        // Taken before the hide callbacks, so time spent hiding counts against the 45-second
        // grace.
        var timestamp = _clock.GetTimestamp();
        var hidden = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var entry in old.Values)
        {
            var view = entry.TakeView();
            if (view is null)
                continue;
            try
            {
                _hideAndDisableInput(view);
                // 保持原注册代际；新 epoch 已阻止旧系统 control id 被接受。
                hidden.Add(
                    entry.Registration.Site,
                    new Entry(entry.Registration) { View = view });
            }
            catch (Exception exception)
            {
                retirement.Add(view);
                LogFailure("hide", exception);
            }
        }
        // hide 期间可能已释放、进入下一 epoch 或已提交新注册；此时必须退休隐藏的视图。
        if (_disposed || _epoch != epoch || _version is not null)
        {
            foreach (var entry in hidden.Values)
                Retire(entry, retirement);
            return;
        }
        if (hidden.Count > 0)
            _pending = new PendingViews(timestamp, hidden);
        ScheduleExpiry(epoch, retirement);
    }

    /// <summary>
    /// Returns the previous map so the caller decides whether its views are retired or parked.
    /// </summary>
    private SortedDictionary<string, Entry> ResetActive(string? accountKey, long? epoch)
    {
        var old = _active;
        _active = new SortedDictionary<string, Entry>(StringComparer.Ordinal);
        _epoch = epoch;
        _accountKey = accountKey;
        _version = null;
        _usedIds = new HashSet<string>(StringComparer.Ordinal);
        return old;
    }

    private void ScheduleExpiry(long epoch, Retirement retirement)
    {
        if (_pending is not { } pending)
            return;
        // 至少延迟 1 毫秒，避免零延迟计时器同步递归过期。
        var remaining = Remaining(pending);
        if (remaining <= TimeSpan.Zero)
        {
            ClearPending(retirement);
            return;
        }
        try
        {
            // Example: a timer firing at 44.9995 seconds leaves 0.5 ms, which is raised to 1 ms.
            var delay = remaining < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : remaining;
            _expiryTimer = _clock.CreateTimer(
                _ => _postToUi(() => Expire(epoch)), null, delay, Timeout.InfiniteTimeSpan);
        }
        catch (Exception exception)
        {
            // If no timer can be created, parked views are retired at once rather than held
            // indefinitely.
            ClearPending(retirement);
            LogFailure("schedule expiry", exception);
        }
    }

    private void Expire(long epoch)
    {
        if (_disposed || _epoch != epoch || _pending is null)
            return;
        using var retirement = new Retirement();
        CancelTimer(retirement);
        // Re-evaluating rather than clearing directly handles early callbacks: if time remains a
        // new timer is set, otherwise ScheduleExpiry clears the pending views.
        ScheduleExpiry(epoch, retirement);
    }

    private TimeSpan Remaining(PendingViews pending) =>
        TakeoverTimeout - _clock.GetElapsedTime(pending.StartedAt);

    private void CancelTimer(Retirement retirement)
    {
        // The timer is disposed later with the retirement rather than here, together with the
        // other resources.
        if (_expiryTimer is { } timer)
            retirement.Add(timer);
        _expiryTimer = null;
    }

    private void ClearPending(Retirement retirement)
    {
        var pending = _pending;
        // Cleared before retiring, so nothing can observe a half-retired pending set.
        _pending = null;
        CancelTimer(retirement);
        if (pending is null)
            return;
        foreach (var entry in pending.Sites.Values)
            Retire(entry, retirement);
    }

    private static void Retire(Entry entry, Retirement retirement)
    {
        // TakeView empties the entry, so a view is retired at most once through it.
        var view = entry.TakeView();
        if (view is not null)
            retirement.Add(view);
    }

    private static void LogFailure(string operation, Exception exception)
    {
        // Only the exception type name is logged, not its message.
        LogHelper.Quote.LogError(
            $"[host-control] plugin site {operation} failed: {exception.GetType().Name}");
    }

    internal sealed record Registration(
        string Owner,
        string Site,
        string RegistrationId,
        string Url);

    internal readonly record struct ReconcileResult(
        long RegistrationVersion,
        int ActiveCount,
        HostControlErrorCode? Error = null);

    /// <summary>
    /// StartedAt is a TimeProvider timestamp, read back through GetElapsedTime.
    /// </summary>
    private sealed record PendingViews(long StartedAt, Dictionary<string, Entry> Sites);

    private sealed class Entry
    {
        public Entry(Registration registration)
        {
            Registration = registration;
        }

        internal Registration Registration { get; }

        internal TView? View { get; set; }

        /// <summary>
        /// Move semantics: after this call the entry no longer owns the view.
        /// </summary>
        internal TView? TakeView()
        {
            var view = View;
            View = default;
            return view;
        }
    }

    internal sealed class Retirement : IDisposable
    {
        /// <summary>
        /// Set to null on disposal; later Add calls throw ObjectDisposedException instead of
        /// silently leaking.
        /// </summary>
        private List<IDisposable>? _resources = new();

        internal void Add(IDisposable resource) =>
            (_resources ?? throw new ObjectDisposedException(nameof(Retirement))).Add(resource);

        public void Dispose()
        {
            var resources = _resources;
            _resources = null;
            if (resources is null)
                return;
            foreach (var resource in resources)
            {
                try
                {
                    // Each resource is disposed independently; one failure is logged and does not
                    // stop the rest, and a second Dispose does nothing.
                    resource.Dispose();
                }
                catch (Exception exception)
                {
                    LogFailure("retire", exception);
                }
            }
        }
    }
}
