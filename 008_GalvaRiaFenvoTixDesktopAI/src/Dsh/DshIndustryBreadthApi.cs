/*
 * Answers a host request that maps up to 50 six-digit securities to an industry index and reports
 * that industry's breadth. HandleAsync validates the securities, asks the quote core for industry
 * names, and ParseIndustries turns the text reply into security-to-industry pairs. Each distinct
 * index is read by ReadBreadthAsync, at most three at once, which fetches the index members,
 * quotes them in batches and computes the share of rising members and the mean opening gap.
 * Results are joined back per security, with a null breadth where an index read gave nothing.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using Serilog;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshIndustryBreadthApi : IDshHostRequestApi
{
    private IQuoteDataCore quoteCore;
    private Func<bool> isOnline;
    /// <summary>
    /// Upper bound on requested securities, enforced through TryReadSecurities.
    /// </summary>
    private const int MaxCandidates = 50;
    /// <summary>
    /// Caps members requested per index and again after filtering.
    /// </summary>
    private const int MaxMembers = 400;
    /// <summary>
    /// Members per realtime quote request, so 400 members take four requests.
    /// </summary>
    private const int QuoteBatch = 100;
    private static readonly IReadOnlyList<QuoteField> BreadthFields =
    [
        QuoteFields.prev_close, QuoteFields.open, QuoteFields.rise_percentage
    ];

    public DshIndustryBreadthApi(IQuoteDataCore quote, Func<bool> online)
    {
        quoteCore = quote;
        isOnline = online;
    }

    public string Name => "RequestIndustryBreadthAsync";
    
    /// <summary>
    /// The callback is evaluated afresh on every call.
    /// </summary>
    public bool IsAvailable() => isOnline();

    public async Task<object> HandleAsync(JsonElement parameters, CancellationToken token)
    {
        // Any failed step, including a code that is not exactly six ASCII digits, gives the same
        // invalid-request error.
        if (!DshBlockParameters.Only(parameters, "securities") ||
            !DshHostApi.TryReadProperty(parameters, "securities", out var element) ||
            !DshHostApi.TryReadSecurities(element, MaxCandidates, "host_industry", out var requested, out var error) ||
            requested.Any(item => item.Code.Length != 6 || !item.Code.All(char.IsAsciiDigit)))
        {
            return DshHostApi.Fail("host_industry_invalid_request");
        }

        // Duplicate securities collapse here so each is looked up once.
        var candidates = requested.Select(item => new Security(item.Market, item.Code)).Distinct().ToArray();
        if (candidates.Any(security => !Security.IsGood(security) || !IsAShare(security)))
        {
            return DshHostApi.Fail("host_industry_invalid_security");
        }
        try
        {
            var reply = await quoteCore.RequestIndustryNameV2(candidates).WaitAsync(token).ConfigureAwait(false);
            if (reply == null || reply.IsBad || reply.IsTimeOutResponse)
            {
                return DshHostApi.Fail("host_industry_unavailable");
            }

            var industries = ParseIndustries(reply.AsString(), candidates);
            if (industries.Count == 0)
            {
                DshHostApi.LogFailure(Name, "host_industry_empty");
                return DshHostApi.Fail("host_industry_unavailable");
            }

            // Concurrent because up to three breadth reads write at once; keyed by index so
            // securities sharing an industry share one read.
            var result = new ConcurrentDictionary<Security, Breadth>();
            await Parallel.ForEachAsync(
                industries.Values.Select(item => item.Index).Distinct(),
                new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = token },
                async (index, ct) =>
                {
                    if (await ReadBreadthAsync(index, ct).ConfigureAwait(false) is { } value)
                    {
                        result[index] = value;
                    }
                }).ConfigureAwait(false);

            // Keys use Security.ToString with ordinal comparison; breadth is null for an index
            // whose read returned null.
            return DshHostApi.Ok(industries.ToDictionary(
                pair => pair.Key.ToString(),
                pair => new
                {
                    name = pair.Value.Name,
                    breadth = result.GetValueOrDefault(pair.Value.Index)
                },
                StringComparer.Ordinal));
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // A cancellation via the token skips this filter and propagates; any other exception
            // becomes a logged failure.
            DshHostApi.LogFailure(Name, "host_industry_failed");
            return DshHostApi.Fail("host_industry_failed");
        }
    }

    private static bool IsAShare(Security security) =>
        security.Market == Markets.ShanghaiStockA || security.Market == Markets.ShenzhenStockA ||
        security.Market == Markets.USTM;

    /// <summary>
    /// Records split on semicolons, line breaks or NUL must have exactly three comma parts:
    /// security, non-blank name, index. Records for unrequested securities or with an index outside
    /// the three index markets are dropped, and for duplicates TryAdd keeps the first.
    /// </summary>
    internal static Dictionary<Security, Industry> ParseIndustries(string response, IEnumerable<Security> requested)
    {
        var wanted = requested.ToHashSet();
        var result = new Dictionary<Security, Industry>();
        foreach (var line in response.Split([';', '\r', '\n', '\0'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(',', StringSplitOptions.TrimEntries);
            if (parts.Length != 3 || string.IsNullOrWhiteSpace(parts[1])) continue;
            var security = Security.FromString(parts[0]);
            if (!wanted.Contains(security)) continue;
            var index = Security.FromString(parts[2]);
            if (!Security.IsGood(index) || (index.Market != Markets.JalsavanIndex &&
                index.Market != Markets.JalsavanTreeIndustry && index.Market != Markets.ShenWanIndex)) continue;
            result.TryAdd(security, new Industry(parts[1], index));
        }
        return result;
    }

    /// <summary>
    /// Returns null when the index has no members, no member has a readable rise, or the read
    /// throws, so one bad index does not fail the whole request.
    /// </summary>
    private async Task<Breadth?> ReadBreadthAsync(Security index, CancellationToken token)
    {
        try
        {
            var reply = await quoteCore.RequestRelatedSecuritiesV2(
                    index,
                    0,
                    MaxMembers,
                    QuoteFields.rise_percentage,
                    SortOrder.Descending)
                .WaitAsync(token)
                .ConfigureAwait(false);
            if (reply?.securities is not { Count: > 0 } members) return null;
            // Members are restricted to the accepted markets, deduplicated and capped before
            // quoting.
            var bounded = members.Where(IsAShare).Distinct().Take(MaxMembers).ToArray();
            int valid = 0;
            int red = 0;
            int gaps = 0;
            double gapSum = 0;
            foreach (var batch in bounded.Chunk(QuoteBatch))
            {
                var quote = await quoteCore.RequestRealtimeV2(batch, BreadthFields).WaitAsync(token).ConfigureAwait(false);
                // A batch without data is skipped, which lowers the counts instead of failing.
                if (quote?.data is null) continue;
                foreach (var security in batch)
                {
                    if (!quote.data.TryGetValue(security, out var row)) continue;
                    if (ReadNumber(row, QuoteFields.rise_percentage) is { } rise)
                    {
                        valid += 1;
                        // Flat members count as valid but not as rising.
                        if (rise > 0) red += 1;
                    }
                    if (ReadNumber(row, QuoteFields.prev_close) is { } prev && prev > 0 &&
                        ReadNumber(row, QuoteFields.open) is { } open && open > 0)
                    {
                        gaps += 1;
                        // Opening gap in percent: prev 10 and open 10.2 add 2.0; rows with
                        // non-positive prices are excluded.
                        gapSum += (open / prev - 1) * 100;
                    }
                }
            }
            // Example: 30 rising of 40 valid gives red 75; total is never below the number of
            // members quoted.
            return valid == 0
                ? null
                : new Breadth(red * 100.0 / valid, gaps == 0 ? null : gapSum / gaps, valid, bounded.Length,
                    Math.Max(reply.total, bounded.Length));
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            DshHostApi.LogFailure(Name, "host_industry_breadth_failed");
            return null;
        }
    }

    /// <summary>
    /// Widens the listed numeric types to double; a missing field or any other type gives null.
    /// </summary>
    private static double? ReadNumber(Dictionary<QuoteField, object?> row, QuoteField field)
    {
        if (!row.TryGetValue(field, out var value)) return null;
        return DshHostApi.Scalar(value) switch
        {
            double number => number,
            float number => number,
            decimal number => (double)number,
            int number => number,
            uint number => number,
            long number => number,
            ulong number => number,
            _ => null
        };
    }

    internal sealed record Industry(string Name, Security Index);
    /// <summary>
    /// red is the percentage of valid members rising, gap the mean opening gap percent or null, n
    /// the valid count, sample the members quoted, total the larger of the reported and quoted
    /// member counts.
    /// </summary>
    private sealed record Breadth(double red, double? gap, int n, int sample, int total);
}
