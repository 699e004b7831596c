/*
 * Holds a single order preview that belongs to one active owner and reports which securities
 * changed. Activate switches ownership and drops any earlier preview. Deactivate releases
 * ownership only for the current owner, then clears its preview. Publish accepts previews only
 * from the active owner, and Clear removes the preview when it belongs to the given owner. State
 * changes happen under a lock, and Changed is raised afterward with the affected security codes.
 */
namespace GalvaRia.TradeCore.TradeLines;

public sealed class TradeOrderPreviewState : GalvaRia.Interface.TradeLines.ITradeOrderPreviewState
{
    private readonly object _sync = new();
    private GalvaRia.Interface.TradeLines.TradeOrderPreview? _current;
    /// <summary>
    /// Publish compares previews against this ordinally; it is null before the first Activate and
    /// after Deactivate.
    /// </summary>
    private string? _ownerId;
    private Action<IReadOnlyCollection<string>>? _changed;

    public event Action<IReadOnlyCollection<string>>? Changed
    {
        add
        {
            var origin = _changed;
            Action<IReadOnlyCollection<string>>? assumed;
            do
            {
                assumed = origin;
                var updated = (Action<IReadOnlyCollection<string>>?)Delegate.Combine(assumed, value);
                origin = Interlocked.CompareExchange(ref _changed, updated, assumed);
            }
            while (!ReferenceEquals(origin, assumed));
        }
        remove
        {
            var origin = _changed;
            Action<IReadOnlyCollection<string>>? assumed;
            do
            {
                assumed = origin;
                var updated = (Action<IReadOnlyCollection<string>>?)Delegate.Remove(assumed, value);
                origin = Interlocked.CompareExchange(ref _changed, updated, assumed);
            }
            while (!ReferenceEquals(origin, assumed));
        }
    }

    public GalvaRia.Interface.TradeLines.TradeOrderPreview? Current
    {
        get
        {
            lock (_sync)
            {
                return _current;
            }
        }
    }

    public void Activate(string ownerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        string? changed = null;
        lock (_sync)
        {
            // Activating the same owner again keeps the preview and raises nothing.
            if (string.Equals(_ownerId, ownerId, StringComparison.Ordinal))
            {
                return;
            }

            _ownerId = ownerId;
            changed = _current?.Security;
            _current = null;
        }

        // Nothing is raised when there was no preview or its Security was null.
        if (changed is not null)
        {
            _changed?.Invoke(new[] { changed });
        }
    }

    public void Deactivate(string ownerId)
    {
        lock (_sync)
        {
            if (!string.Equals(_ownerId, ownerId, StringComparison.Ordinal))
            {
                return;
            }

            _ownerId = null;
        }

        // Runs after the lock is released and matches on the preview's own OwnerId, so a preview
        // left by another owner stays.
        Clear(ownerId);
    }

    public void Publish(GalvaRia.Interface.TradeLines.TradeOrderPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        IReadOnlyCollection<string>? affected = null;
        lock (_sync)
        {
            if (!string.Equals(_ownerId, preview.OwnerId, StringComparison.Ordinal))
            {
                return;
            }

            // Computed before _current is replaced, while the old security is still known.
            affected = GetAffectedSecurities(_current?.Security, preview.Security);
            _current = preview;
        }

        _changed?.Invoke(affected);
    }

    public void Clear(string ownerId)
    {
        string? changed = null;
        lock (_sync)
        {
            // Nothing changes unless the current preview belongs to ownerId.
            if (_current?.OwnerId != ownerId)
            {
                return;
            }

            changed = _current.Security;
            _current = null;
        }

        _changed?.Invoke(new[] { changed });
    }

    private static IReadOnlyCollection<string> GetAffectedSecurities(string? previous, string security)
    {
        // Switching from 600000 to 000001 yields both codes, so listeners refresh the old one and
        // the new one. Republishing the same security, or having no previous one, yields only the
        // new code.
        return string.IsNullOrEmpty(previous) || string.Equals(previous, security, StringComparison.Ordinal)
            ? new[] { security }
            : new[] { previous, security };
    }
}
