/*
 * Keeps a shared, lock-guarded snapshot of quotes for the basic, cross and reverse forex markets,
 * which callers refresh in full or patch with real-time pushes. RefreshSnapshotAsync lists each
 * market's securities, filters them by the requested currencies, reads their real-time fields and
 * publishes the resulting instruments into a static cache. ApplyPush merges pushed rows into that
 * cached snapshot and returns the securities that changed, and GetDelta turns those securities
 * into a revision-tagged partial payload. GetSnapshot and IsKnownSelection only read the cache, so
 * before the first publish they see no instruments. The cache is static, so every instance of the
 * service shares one state.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.Forex;

public sealed class ForexOverviewDataService
{
    /// <summary>
    /// Upper bound on the currency list once it has been normalized and de-duplicated; any extra
    /// entries are dropped.
    /// </summary>
    private const int MaxCurrencies = 32;
    private static readonly Market[] ForexMarkets =
    [
        Markets.BasicForeignExchange,
        Markets.CrossForeignExchange,
        Markets.ReverseForeignExchange
    ];
    /// <summary>
    /// SubscriptionFields adds full_code in front of these fields because ApplyPush identifies each
    /// pushed row by the Security stored under full_code.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> QuoteFieldsToRead =
        [QuoteFields.security_name, QuoteFields.latest, QuoteFields.prev_close, QuoteFields.rise_amount];
    /// <summary>
    /// Static, so refreshes, pushes and reads from every service instance go through this one
    /// cache.
    /// </summary>
    private static readonly ForexOverviewSnapshotCache SnapshotCache = new();

    public static IReadOnlyList<QuoteField> SubscriptionFields { get; } =
        [QuoteFields.full_code, .. QuoteFieldsToRead];

    /// <summary>
    /// isActive is called once, before the cache is read. Until the first publish, updateTime and
    /// instruments are null. stale, resubscribing and failureCount are fixed values. currencies
    /// echoes the normalized list, or null when none was passed.
    /// </summary>
    public object GetSnapshot(Func<bool> isActive, IReadOnlyList<string>? currencies)
    {
        var active = isActive();
        var state = SnapshotCache.Read();
        return new
        {
            version = "1.0",
            revision = state.Revision,
            updateTime = state.Value?.UpdateTime,
            instruments = state.Value?.Instruments,
            currencies = NormalizeCurrencies(currencies),
            screen = new
            {
                active,
                refreshing = state.IsRefreshing,
                stale = false,
                resubscribing = false,
                failureCount = 0,
                error = state.Error
            }
        };
    }

    /// <summary>
    /// If another refresh begins before this one ends, this one's Publish is ignored, but its
    /// securities are still returned. On failure the error is recorded only if this is still the
    /// latest refresh, and the exception is then rethrown.
    /// </summary>
    public async Task<IReadOnlyList<Security>> RefreshSnapshotAsync(IReadOnlyList<string>? currencies)
    {
        var refreshId = SnapshotCache.BeginRefresh();
        try
        {
            var (snapshot, securities) = await BuildSnapshotAsync(currencies).ConfigureAwait(false);
            SnapshotCache.Publish(snapshot, refreshId);
            return securities;
        }
        catch (Exception ex)
        {
            SnapshotCache.Fail(refreshId);
            LogHelper.Quote.LogWarn($"[ForexOverview] Initial refresh failed: {ex.Message}");
            throw;
        }
    }

    public IReadOnlyList<Security> ApplyPush(IRealTimePushData? pushData) =>
        SnapshotCache.ApplyPush(pushData);

    public object? GetDelta(IReadOnlyCollection<Security> securities) => SnapshotCache.GetDelta(securities);

    public void ReportSubscriptionFailure() => SnapshotCache.Fail();

    public bool IsKnownSelection(
        Security security,
        string baseCurrency,
        string quoteCurrency,
        bool inverted)
    {
        // Markets and codes match case-insensitively. This returns false when there is no snapshot
        // yet or the security is not in it.
        var instrument = SnapshotCache.Peek()?.Instruments.FirstOrDefault(item =>
            string.Equals(item.Market, security.Market.ToString(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.Code, security.Code.ToString(), StringComparison.OrdinalIgnoreCase));
        if (instrument is null)
        {
            return false;
        }

        // Currency comparison is ordinal, so it is case-sensitive. For an instrument with base EUR
        // and quote USD, inverted=true matches baseCurrency "USD" and quoteCurrency "EUR".
        return inverted
            ? string.Equals(instrument.Base, quoteCurrency, StringComparison.Ordinal) &&
              string.Equals(instrument.Quote, baseCurrency, StringComparison.Ordinal)
            : string.Equals(instrument.Base, baseCurrency, StringComparison.Ordinal) &&
              string.Equals(instrument.Quote, quoteCurrency, StringComparison.Ordinal);
    }

    private static async Task<(ForexOverviewSnapshot Snapshot, Security[] Securities)> BuildSnapshotAsync(
        IReadOnlyList<string>? currencies)
    {
        var core = ServiceLocator.GetService<IQuoteDataCore>();
        // The three market list requests run concurrently, and each is sorted ascending by
        // full_code.
        var pages = await Task.WhenAll(ForexMarkets.Select(market =>
            core.RequestMarketSecurityListV2(
                market,
                0,
                0,
                QuoteFields.full_code,
                SortOrder.Ascending))).ConfigureAwait(false);
        // wanted is null only when currencies is null, and then nothing is filtered out. If
        // currencies holds only invalid entries, wanted is an empty set, so no pair passes.
        var wanted = NormalizeCurrencies(currencies)?.ToHashSet(StringComparer.Ordinal);
        // Distinct depends on Security equality to drop a security that appears in more than one
        // market page.
        var securities = pages
            .SelectMany(item => item.securities ?? new List<Security>())
            .Where(security => wanted is null || IsWantedPair(security.Code.ToString(), wanted))
            .Distinct()
            .ToArray();
        // The real-time request is skipped when no security is left.
        var rows = securities.Length == 0
            ? new Dictionary<Security, Dictionary<QuoteField, object>>()
            : (await core.RequestRealtimeV2(securities, SubscriptionFields).ConfigureAwait(false)).data;

        // A security with no real-time row still gets an instrument, with null prices. Instruments
        // are sorted by market and then code, while the returned securities keep page order.
        var instruments = securities
            .Select(security =>
                CreateInstrument(security, rows.TryGetValue(security, out var values) ? values! : new Dictionary<QuoteField, object>()))
            .Where(item => item is not null)
            .Cast<ForexOverviewInstrument>()
            .OrderBy(item => item.Market, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return (
            new ForexOverviewSnapshot(
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                instruments),
            securities);
    }

    /// <summary>
    /// Only six-character codes can match, and both halves must be wanted. For example, "EURUSD"
    /// with {EUR, USD} matches, but "EURJPY" does not match unless JPY is in the set.
    /// </summary>
    private static bool IsWantedPair(string code, HashSet<string> wanted) =>
        code.Length == 6 &&
        wanted.Contains(code[..3].ToUpperInvariant()) &&
        wanted.Contains(code[3..].ToUpperInvariant());

    internal static ForexOverviewInstrument CreateInstrument(
        Security security,
        IReadOnlyDictionary<QuoteField, object> values)
    {
        // A latest value of zero or less becomes null. prevClose and change keep any finite value,
        // including negatives.
        double? latest = ReadNumber(values, QuoteFields.latest) is > 0 and var item ? item : null;
        var prevClose = ReadNumber(values, QuoteFields.prev_close);
        var change = ReadNumber(values, QuoteFields.rise_amount);
        var code = security.Code.ToString().ToUpperInvariant();
        var name = ReadString(values, QuoteFields.security_name);
        // The code is split only when it is exactly six letters A–Z, so "USDCNH" gives USD and
        // CNH. Any other code gives null for both base and quote.
        var (@base, quote) = code.Length == 6 && code.All(c => c is >= 'A' and <= 'Z')
            ? (code[..3], code[3..])
            : ((string?)null, (string?)null);
        // Display digits are capped at 10. The name falls back to the upper-cased code.
        return new ForexOverviewInstrument(
            security.Market.ToString(),
            code,
            name ?? code,
            @base,
            quote,
            latest,
            prevClose,
            change,
            (int)Math.Min(10, CodeDecimalHelper.ResolveDisplayDigits(security)),
            ResolveQuoteUnit(security, code));
    }

    /// <summary>
    /// A field missing from the push keeps its old value. A field that is present but unreadable
    /// becomes null. The name changes only when the push carries a non-blank one. Market, Code,
    /// Base, Quote, Digits and Unit are never changed.
    /// </summary>
    internal static ForexOverviewInstrument MergeInstrument(
        ForexOverviewInstrument old,
        IReadOnlyDictionary<QuoteField, object> fields)
    {
        double? latest = fields.ContainsKey(QuoteFields.latest)
            ? ReadNumber(fields, QuoteFields.latest) is > 0 and var item ? item : null
            : old.Latest;
        var prevClose = fields.ContainsKey(QuoteFields.prev_close)
            ? ReadNumber(fields, QuoteFields.prev_close)
            : old.PreClose;
        var change = fields.ContainsKey(QuoteFields.rise_amount)
            ? ReadNumber(fields, QuoteFields.rise_amount)
            : old.Change;
        var name = ReadString(fields, QuoteFields.security_name);
        return old with
        {
            Latest = latest,
            PreClose = prevClose,
            Change = change,
            Name = string.IsNullOrWhiteSpace(name) ? old.Name : name
        };
    }

    /// <summary>
    /// The key is "market:code", matched case-insensitively. Pairs not listed get null, and
    /// serialization then omits the unit.
    /// </summary>
    internal static int? ResolveQuoteUnit(Security security, string code)
    {
        var key = $"{security.Market}:{code}";
        return VerifiedQuoteUnits.TryGetValue(key, out var unit) ? unit : null;
    }

    private static readonly IReadOnlyDictionary<string, int> VerifiedQuoteUnits =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["UFXR:JPYUSD"] = 100
        };

    /// <summary>
    /// Entries are trimmed and upper-cased before being checked, so " usd" is accepted. For
    /// example, [" usd", "EUR", "usd", "EURO", null] becomes ["USD", "EUR"]. Null input returns
    /// null, and input with no valid entries returns an empty array.
    /// </summary>
    internal static IReadOnlyList<string>? NormalizeCurrencies(IReadOnlyList<string>? currencies) =>
        currencies?
            .Select(item => item?.Trim().ToUpperInvariant())
            .Where(item => item is { Length: 3 } value && value.All(c => c is >= 'A' and <= 'Z'))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxCurrencies)
            .Cast<string>()
            .ToArray();

    /// <summary>
    /// Returns null when the field is missing, null, not IConvertible, fails to convert, or
    /// converts to NaN or infinity. Strings are parsed with the invariant culture.
    /// </summary>
    private static double? ReadNumber(
        IReadOnlyDictionary<QuoteField, object> values,
        QuoteField field)
    {
        if (!values.TryGetValue(field, out var raw) || raw is null)
        {
            return null;
        }

        if (raw is not IConvertible convertible)
        {
            return null;
        }

        try
        {
            var value = convertible.ToDouble(CultureInfo.InvariantCulture);
            return double.IsFinite(value) ? value : null;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    private static string? ReadString(
        IReadOnlyDictionary<QuoteField, object> values,
        QuoteField field) =>
        values.TryGetValue(field, out var raw) ? raw?.ToString() : null;

    /// <summary>
    /// Every field is read and written under _gate. _revision rises on each publish and on each
    /// push that changes something. _refreshId rises on each BeginRefresh, so only the newest
    /// refresh can publish.
    /// </summary>
    private sealed class ForexOverviewSnapshotCache
    {
        private readonly object _gate = new();
        /// <summary>
        /// Maps each Security to its position in _value.Instruments. It is rebuilt from the
        /// instruments' Market and Code strings, so push lookups find an entry only when the pushed
        /// Security equals one built from those strings.
        /// </summary>
        private Dictionary<Security, int> _indexes = new();
        private ForexOverviewSnapshot? _value;
        private bool _refreshing;
        private long _refreshId;
        private long _revision;
        private string? _error;

        internal ForexOverviewSnapshot? Peek()
        {
            lock (_gate)
            {
                return _value;
            }
        }

        internal CacheRead Read()
        {
            lock (_gate)
            {
                return new CacheRead(_value, _revision, _refreshing, _error);
            }
        }

        internal long BeginRefresh()
        {
            lock (_gate)
            {
                _refreshing = true;
                _error = null;
                return ++_refreshId;
            }
        }

        internal void Publish(ForexOverviewSnapshot snapshot, long refreshId)
        {
            lock (_gate)
            {
                // A result from a superseded refresh is discarded. _refreshing stays true because
                // the newer refresh is still running.
                if (refreshId != _refreshId)
                {
                    return;
                }

                _value = snapshot;
                _indexes = new Dictionary<Security, int>();
                for (var index = 0; index < snapshot.Instruments.Count; index++)
                {
                    var item = snapshot.Instruments[index];
                    _indexes[new Security(item.Market, item.Code)] = index;
                }

                _revision++;
                _refreshing = false;
                _error = null;
            }
        }

        internal void Fail(long? refreshId = null)
        {
            lock (_gate)
            {
                // With no id, as in a subscription failure, the error is always recorded. With an
                // id, it is recorded only for the latest refresh.
                if (refreshId is not null && refreshId.Value != _refreshId)
                {
                    return;
                }

                _refreshing = false;
                // The message is fixed and is cleared by the next BeginRefresh or Publish.
                _error = "本轮数据更新未完成，请稍后重试";
            }
        }

        internal IReadOnlyList<Security> ApplyPush(IRealTimePushData? pushData)
        {
            // An empty or null push returns without taking the lock.
            if (pushData?.data is not { Count: > 0 })
            {
                return Array.Empty<Security>();
            }

            lock (_gate)
            {
                if (_value is null)
                {
                    return Array.Empty<Security>();
                }

                // Changes go into a copy, so readers that already hold the previous snapshot never
                // see it modified.
                var updated = _value.Instruments.ToArray();
                var changed = new List<Security>();
                foreach (var row in pushData.data)
                {
                    // A row is skipped when it lacks a Security under full_code or refers to a
                    // security that is not in the snapshot.
                    if (!row.TryGetValue(QuoteFields.full_code, out var raw) ||
                        raw is not Security security ||
                        !_indexes.TryGetValue(security, out var position))
                    {
                        continue;
                    }

                    var current = updated[position];
                    var next = MergeInstrument(current, row);
                    // Record equality compares every field, so a row that changes nothing is not
                    // reported.
                    if (next == current)
                    {
                        continue;
                    }

                    updated[position] = next;
                    changed.Add(security);
                }

                if (changed.Count == 0)
                {
                    return Array.Empty<Security>();
                }

                // Positions are unchanged, so _indexes stays valid for the new snapshot. Only the
                // timestamp and the instruments are replaced.
                _value = new ForexOverviewSnapshot(
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    updated);
                _revision++;
                return changed;
            }
        }

        internal object? GetDelta(IReadOnlyCollection<Security> securities)
        {
            lock (_gate)
            {
                // Returns null when there is no snapshot or no securities, and also when none of
                // the securities is known. Otherwise the payload carries the current revision.
                if (_value is null || securities.Count == 0)
                {
                    return null;
                }

                var snapshot = _value;
                var instruments = securities
                    .Where(_indexes.ContainsKey)
                    .Select(security => snapshot.Instruments[_indexes[security]])
                    .ToArray();
                return instruments.Length == 0
                    ? null
                    : new { revision = _revision, instruments };
            }
        }

        internal sealed record CacheRead(
            ForexOverviewSnapshot? Value,
            long Revision,
            bool IsRefreshing,
            string? Error);
    }

    /// <summary>
    /// Unit is left out of the JSON when it is null, and every other property is always written.
    /// </summary>
    internal sealed record ForexOverviewInstrument(
        string Market,
        string Code,
        string Name,
        string? Base,
        string? Quote,
        double? Latest,
        double? PreClose,
        double? Change,
        int Digits,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        int? Unit);

    private sealed record ForexOverviewSnapshot(
        string UpdateTime,
        IReadOnlyList<ForexOverviewInstrument> Instruments);
}
