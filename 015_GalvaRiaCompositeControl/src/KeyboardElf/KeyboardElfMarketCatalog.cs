/*
 * Keeps an in-memory directory of securities for keyboard lookup, covering every market key that
 * passes the six market filters, and builds it from the quote service. GetAsync returns the last
 * snapshot at once, or the pending load while no snapshot exists yet, and starts LoadAsync when no
 * load has run or the refresh time has passed. LoadAsync tries one batch request for all markets,
 * fills gaps with per-market requests four at a time, then asks realtime quotes for names not yet
 * verified. It merges the result with the previous snapshot under the shared lock. Dispose cancels
 * the lifetime token that every pending request waits on.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// When utcNow is null, DateTime.UtcNow is used to schedule refreshes.
/// </summary>
internal sealed class KeyboardElfMarketCatalog(IQuoteDataCore quotes, Func<DateTime>? utcNow = null) : IDisposable
{
    private IQuoteDataCore? bcq = quotes;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The latest load task. A completed task is reused until _refreshAfter passes, and a running
    /// one is never duplicated.
    /// </summary>
    private Task<IReadOnlyList<KeyboardElfItem>>? _loading;
    private DateTime _refreshAfter;
    private int _disposed;
    private readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);
    /// <summary>
    /// Replaced as a whole by each finished load and never changed in place, so callers can hold a
    /// returned list safely.
    /// </summary>
    private IReadOnlyList<KeyboardElfItem> _snapshot = Array.Empty<KeyboardElfItem>();

    internal Task<IReadOnlyList<KeyboardElfItem>> GetAsync()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            // A load that throws leaves _refreshAfter as it was, so the next call retries once the
            // earlier deadline has passed, or at once if no load ever finished.
            if (_loading == null || (_loading.IsCompleted && _utcNow() >= _refreshAfter))
            {
                _loading = LoadAsync();
                // Keep the last directory visible while a refresh runs.
                if (_snapshot.Count > 0)
                {
                    // Nobody awaits the refresh task here, so this observer logs its failure
                    // instead of leaving the exception unobserved.
                    _ = ObserveRefreshAsync(_loading);
                }
            }

            // The first caller awaits the real load. Once the snapshot holds, say, 800 rows, every
            // caller gets those 800 immediately, even while a refresh runs.
            return _snapshot.Count > 0
                ? Task.FromResult(_snapshot)
                : _loading;
        }
    }

    private async Task<IReadOnlyList<KeyboardElfItem>> LoadAsync()
    {
        CancellationToken token = _lifetime.Token;
        // After Dispose cancels the source, a load started afterwards stops here.
        token.ThrowIfCancellationRequested();
        bool complete = true;
        var markets = DataModelConstants.MarketDictionary.Keys
            .Where(market =>
                market.IsEquityStockMarket()
                || market.IsOneOfHongkong()
                || market.IsOneOfUsa()
                || market.IsOneOfFund()
                || market.IsOneofBonds()
                || market.IsOneOfNewThreeOrBeiJing())
            .ToArray();
        var items = new Dictionary<Security, KeyboardElfItem>();
        var loadedMarkets = new HashSet<Market>();

        // One non-paginated request for all markets.
        try
        {
            var batch = await bcq!.RequestMarketsSecurityListV2Async(
                    markets.ToList(),
                    0,
                    -1,
                    QuoteFields.security_name,
                    SortOrder.Ascending)
                .WaitAsync(token)
                .ConfigureAwait(false);
            if (batch != null && !batch.IsBad)
            {
                foreach (KeyValuePair<Security, Dictionary<QuoteField, object>> entry in batch.AsSecurityDic())
                {
                    // Rows for markets outside the filtered set are dropped. A market counts as
                    // loaded only if the batch returned at least one row for it.
                    if (markets.Contains(entry.Key.Market))
                    {
                        items.TryAdd(entry.Key, CreateItem(entry.Key, entry.Value));
                        loadedMarkets.Add(entry.Key.Market);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // A failed batch does not mark the load incomplete, because the per-market pass below
            // covers every market that ended up with no rows.
            LogHelper.Quote.LogWarn($"KeyboardElf market directory batch unavailable: {exception.GetType().Name}");
        }

        // At most four per-market requests are in flight at once.
        using var concurrency = new SemaphoreSlim(4);
        var missing = markets
            .Where(market => !items.Keys.Any(security => security.Market == market))
            .ToArray();
        KeyboardElfItem[]?[] batches = await Task.WhenAll(missing.Select(async market =>
        {
            await concurrency.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var batch = await bcq!
                    .RequestMarketSecurityListV2(market, 0, -1, QuoteFields.security_name, SortOrder.Ascending)
                    .WaitAsync(token)
                    .ConfigureAwait(false);
                if (batch != null && batch.IsBad)
                {
                    LogHelper.Quote.LogWarn(
                        $"KeyboardElf market directory unavailable: market={market}, error=bad-response");
                    return null;
                }

                // A null response becomes an empty list, so that market still counts as loaded.
                // These rows carry no name values, so they start with the code as name and
                // unverified.
                return (batch?.securities ?? new ())
                    .Where(Security.IsGood)
                    .Where(security => security.Market == market)
                    .Select(security => CreateItem(security, null))
                    .ToArray();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogWarn(
                    $"KeyboardElf market directory unavailable: market={market}, error={exception.GetType().Name}");
                return null;
            }
            finally
            {
                concurrency.Release();
            }
        })).ConfigureAwait(false);
        // Task.WhenAll keeps input order, so batches[index] belongs to missing[index].
        for (int index = 0; index < batches.Length; index++)
        {
            KeyboardElfItem[]? batch = batches[index];
            if (batch == null)
            {
                // A market that failed marks the load incomplete, which shortens the next refresh
                // to two minutes.
                complete = false;
                continue;
            }

            loadedMarkets.Add(missing[index]);
            foreach (KeyboardElfItem item in batch)
            {
                // TryAdd keeps the first row for a security and ignores duplicates.
                items.TryAdd(item.Security, item);
            }
        }

        // Verify names only for rows that do not carry a verified one yet.
        Security[] unknownNames = items.Values
            .Where(item => !item.IsCurrentNameVerified)
            .Select(item => item.Security)
            .ToArray();
        if (unknownNames.Length > 0)
        {
            try
            {
                var names = await bcq!
                    .RequestRealtimeV2(unknownNames, new[] { QuoteFields.security_name })
                    .WaitAsync(token)
                    .ConfigureAwait(false);
                foreach (KeyValuePair<Security, Dictionary<QuoteField, object>> entry in names.data)
                {
                    // Only rows that were requested and are still unverified are considered.
                    if (!items.TryGetValue(entry.Key, out KeyboardElfItem? current)
                        || current.IsCurrentNameVerified)
                    {
                        continue;
                    }

                    KeyboardElfItem verified = CreateItem(entry.Key, entry.Value);
                    // A response that still yields no visible name keeps the existing row.
                    if (verified.IsCurrentNameVerified)
                    {
                        items[entry.Key] = verified;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                complete = false;
                LogHelper.Quote.LogWarn($"KeyboardElf market names unavailable: {exception.GetType().Name}");
            }
        }

        lock (_gate)
        {
            // One healthy market may replace only its own rows. Rows from
            // markets that were not loaded are kept from the previous snapshot.
            foreach (KeyboardElfItem stale in _snapshot)
            {
                if (!loadedMarkets.Contains(stale.Market))
                {
                    // A market that failed this time keeps its previous rows instead of
                    // disappearing from the directory.
                    items.TryAdd(stale.Security, stale);
                }
                else if (stale.IsCurrentNameVerified
                         && items.TryGetValue(stale.Security, out KeyboardElfItem? updated)
                         && !updated.IsCurrentNameVerified)
                {
                    // Recover names when optional realtime report temporarily fails.
                    items[stale.Security] = stale;
                }
            }

            _snapshot = items.Values.ToArray();
            // A load that is complete and has rows, for example 500, waits 30 minutes before the
            // next refresh. Any failed market, failed name lookup or empty result retries after 2
            // minutes.
            _refreshAfter = _utcNow().Add(complete && items.Count > 0
                ? TimeSpan.FromMinutes(30)
                : TimeSpan.FromMinutes(2));
            return _snapshot;
        }
    }

    private static async Task ObserveRefreshAsync(Task<IReadOnlyList<KeyboardElfItem>> refresh)
    {
        try
        {
            await refresh.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Disposal is expected while a background directory refresh is in flight.
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn($"KeyboardElf directory refresh failed: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first call cancel and dispose. Pending loads then end
    /// with OperationCanceledException, which ObserveRefreshAsync ignores.
    /// </summary>
    public void Dispose()
    {
        // Never signal a disposed cancellation source.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    private static KeyboardElfItem CreateItem(
        Security security,
        IReadOnlyDictionary<QuoteField, object?>? values)
    {
        // The security code is the name of last resort.
        string fallback = security.Code.ToString();
        string raw = fallback;
        if (values != null
            && values.TryGetValue(QuoteFields.security_name, out object? value))
        {
            // FieldValue values use ValueAsString and other values use ToString. A null value
            // falls back to the code.
            raw = value is FieldValue field ? field.ValueAsString() : value?.ToString() ?? fallback;
        }
        // Stop at the first embedded NUL; bytes after it are not part of the name.
        int nulIndex = raw.IndexOf('\0');
        // A name is verified only when it has no NUL, differs from the code, is not the bad-string
        // marker and is not blank. For example, "Alpha\0xx" shows as "Alpha" but stays unverified,
        // so a later lookup may replace it.
        bool hadVisibleName = nulIndex < 0 && raw != fallback
            && raw != FieldValue.bad_String
            && !string.IsNullOrWhiteSpace(raw);
        if (nulIndex >= 0)
        {
            raw = raw[..nulIndex].TrimEnd();
        }
        if (string.IsNullOrWhiteSpace(raw) || raw == FieldValue.bad_String)
        {
            raw = fallback;
        }

        (string displayName, string allPinyin) = KeyboardElfPresentation
            .ResolveNameSpelling(raw);
        // The presentation helper turns the name into a display form plus its full spelling, and
        // both are stored on the item.
        KeyboardElfItem item = KeyboardElfPresentation.CreateFromSecurity(
            security, raw, displayName);
        item.AllPinyin = allPinyin;
        item.IsCurrentNameVerified = hadVisibleName;
        return item;
    }
}
