/*
 * Tracks which account key each group should use: a per-group override map falls back to a default
 * key taken from the caller manager's current account. Setting or clearing a group raises Changed
 * with that group id, while a current-account switch refreshes the default and raises Changed with
 * an empty string. Dispose detaches from the manager's event.
 */
using System;
using System.Collections.Concurrent;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Model;

namespace GalvaRia.TradeCore.TradeLines;

/// <summary>委托层显式注入的监视器账户会话。</summary>
public sealed class TradeLineAccountScope : ITradeLineAccountScope, IDisposable
{
    private readonly ITradeCallerManager _callers;
    /// <summary>
    /// Maps group id to account key, compared ordinally; groups absent here use _defaultKey.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _groupAccounts = new(StringComparer.Ordinal);
    private volatile string? _defaultKey;
    private Action<string>? _changed;

    public TradeLineAccountScope(ITradeCallerManager callers)
    {
        _callers = callers;
        _defaultKey = DefaultKey();
        _callers.CurrentAccountChanged += OnCurrentChanged;
    }

    public event Action<string>? Changed
    {
        // Lock-free subscribe: retries Delegate.Combine until CompareExchange finds _changed
        // unchanged by another thread.
        add { var snapshot = _changed; Action<string>? next; do { next = snapshot; var combined = (Action<string>?)Delegate.Combine(next, value); snapshot = System.Threading.Interlocked.CompareExchange(ref _changed, combined, next); } while (!ReferenceEquals(snapshot, next)); }
        remove { var snapshot = _changed; Action<string>? next; do { next = snapshot; var removed = (Action<string>?)Delegate.Remove(next, value); snapshot = System.Threading.Interlocked.CompareExchange(ref _changed, removed, next); } while (!ReferenceEquals(snapshot, next)); }
    }

    public void Dispose() => _callers.CurrentAccountChanged -= OnCurrentChanged;
    /// <summary>
    /// An empty string signals that the default changed, which affects every group without its own
    /// override.
    /// </summary>
    private void OnCurrentChanged(BrokerAccount? _) { _defaultKey = DefaultKey(); _changed?.Invoke(string.Empty); }
    private string? DefaultKey()
    {
        var account = _callers.CurrentAccount;
        return account is null ? null : TradeLineDataSource.AccountKey(account);
    }

    public void SetGroupAccount(string groupId, BrokerAccount? account)
    {
        if (string.IsNullOrWhiteSpace(groupId)) return;
        if (account is null)
        {
            if (_groupAccounts.TryRemove(groupId, out _)) _changed?.Invoke(groupId);
            return;
        }
        var key = TradeLineDataSource.AccountKey(account);
        // Re-assigning the same key returns early, so listeners are not notified when nothing
        // changed.
        if (_groupAccounts.TryGetValue(groupId, out var previous) && string.Equals(previous, key, StringComparison.Ordinal)) return;
        _groupAccounts[groupId] = key;
        _changed?.Invoke(groupId);
    }

    public void ClearGroup(string groupId)
    {
        if (!string.IsNullOrWhiteSpace(groupId) && _groupAccounts.TryRemove(groupId, out _)) _changed?.Invoke(groupId);
    }

    /// <summary>
    /// Blank and unmapped group ids both resolve to the default key, which is null while there is
    /// no current account.
    /// </summary>
    public string? GetEffectiveAccountKey(string groupId) => !string.IsNullOrWhiteSpace(groupId) && _groupAccounts.TryGetValue(groupId, out var key) ? key : _defaultKey;
}
