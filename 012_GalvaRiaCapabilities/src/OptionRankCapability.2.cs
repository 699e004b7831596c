/*
 * Ranks option contracts across the market by volume and by position, keeping only contracts whose
 * days to expiry are below a limit. ExecuteAsync validates the request, gets the option universe
 * from one port and realtime snapshots for those securities from another. It then joins each
 * snapshot back to its universe entry by security string and filters by expiry window and call/put
 * direction. From that one eligible set it builds up to TopN rows per enabled metric. An empty
 * ranking adds a warning instead of failing the call, and every date check uses one captured
 * "today".
 */
using System.Globalization;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities;

/// <summary>
/// 期权筛选排行业务能力。
/// </summary>
public sealed class OptionRankCapability(
    IMarketUniversePort marketUniversePort,
    IMarketRealtimeQuotePort marketRealtimeQuotePort) : ClientCapabilityBase<OptionRankCapabilityRequest>
{
    /// <summary>
    /// Tried in order by the exact-parse step of TryParseOptionDate; the single-digit month and day
    /// patterns accept slash dates without zero padding.
    /// </summary>
    private static readonly string[] OptionDateFormats = ["yyyyMMdd", "yyyy-MM-dd", "yyyy/M/d", "yyyy/M/dd", "yyyy/MM/dd"];

    private readonly IMarketUniversePort _marketUniversePort = marketUniversePort;
    private readonly IMarketRealtimeQuotePort _marketRealtimeQuotePort = marketRealtimeQuotePort;
    /// <summary>能力契约。</summary>
    public override CapabilityDescriptor Descriptor { get; } = OptionRankDescriptors.Rank;

    /// <summary>执行能力。</summary>
    public override async Task<CapabilityResult> ExecuteAsync(
        OptionRankCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Besides rejecting bad input, validation yields the normalized direction ("all", "call"
        // or "put") that the filter and the echoed criteria use; failure is non-null whenever it
        // returns false.
        if (!TryValidateRequest(request, out var optionType, out var failure)) return failure!;
        IReadOnlyList<MarketSecuritySnapshot> securities = await _marketUniversePort.ResolveOptionUniverseAsync(
            request.MaxContracts,
            request.Exchange,
            cancellationToken).ConfigureAwait(false);
        // An empty universe ends the call before any realtime quote is requested.
        if (securities.Count == 0) return CapabilityResult.Fail("option_universe_empty", "行情中心没有返回可筛选的期权合约。");

        IReadOnlyList<MarketRealtimeSnapshot> snapshots = await _marketRealtimeQuotePort.GetSnapshotsAsync(
            securities,
            cancellationToken).ConfigureAwait(false);
        if (snapshots.Count == 0) return CapabilityResult.Fail("option_realtime_unavailable", "无法取得期权的成交量、持仓量和到期日行情。");

        // Read once so the expiry filter, each LeftDays value and AsOfDate all agree even if
        // execution runs past midnight.
        DateTime today = DateTime.Today;
        List<OptionRankCandidate> eligible = BuildEligibleCandidates(
            securities,
            snapshots,
            optionType,
            request.MaxExpireDaysExclusive,
            today);
        // Both rankings draw from the same eligible list; a disabled metric yields an empty array,
        // which BuildWarnings does not count as missing data.
        OptionRankCandidate[] volumeRank = RankCandidates(
            eligible,
            request.IncludeVolumeRanking,
            request.TopN,
            item => item.Volume);
        OptionRankCandidate[] positionRank = RankCandidates(
            eligible,
            request.IncludePositionRanking,
            request.TopN,
            item => item.Position);
        // Warnings change only the message; the result is still Ok, so callers must inspect
        // Warnings to tell an empty ranking from a full one.
        string[] warnings = BuildWarnings(request, volumeRank, positionRank);
        return CapabilityResult.Ok(
            warnings.Length == 0 ? $"已返回到期剩余天数小于 {request.MaxExpireDaysExclusive} 天的期权成交量和持仓量排行" : "已返回期权排行，但部分指标行情缺失",
            new
            {
                AsOfDate = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Market = "options",
                CandidateCount = securities.Count,
                EligibleCount = eligible.Count,
                Criteria = new
                {
                    MaxExpireDaysExclusive = request.MaxExpireDaysExclusive,
                    OptionType = optionType,
                    Exchange = string.IsNullOrWhiteSpace(request.Exchange) ? null : request.Exchange.Trim()
                },
                VolumeTop = volumeRank.Select((item, index) => Project(item, "transactionVolume", index + 1)).ToArray(),
                PositionTop = positionRank.Select((item, index) => Project(item, "position", index + 1)).ToArray(),
                Warnings = warnings
            });
    }

    /// <summary>
    /// Checks run in a fixed order and only the first failure is reported; optionType stays empty
    /// when any check fails.
    /// </summary>
    private static bool TryValidateRequest(
        OptionRankCapabilityRequest request,
        out string optionType,
        out CapabilityResult? failure)
    {
        optionType = string.Empty;
        failure = null;
        if (request.MaxExpireDaysExclusive <= 0)
        {
            failure = CapabilityResult.Fail("invalid_expire_days", "到期剩余天数上限必须大于 0。");
            return false;
        }

        // Accepts 1 to 50 inclusive, so 0 and 51 are both rejected.
        if (request.TopN is <= 0 or > 50)
        {
            failure = CapabilityResult.Fail("invalid_top_n", "TopN 必须在 1 到 50 之间。");
            return false;
        }

        if (!request.IncludeVolumeRanking && !request.IncludePositionRanking)
        {
            failure = CapabilityResult.Fail("ranking_metric_required", "至少需要返回成交量榜或持仓量榜中的一个。");
            return false;
        }

        if (!TryNormalizeOptionType(request.OptionType, out optionType))
        {
            failure = CapabilityResult.Fail("invalid_option_type", "期权方向只支持 all、call、put、认购或认沽。");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Universe entries with the same security string (case-insensitive) keep the first; snapshots
    /// with no matching entry or an unparsable expiry are skipped rather than failing the call.
    /// </summary>
    private static List<OptionRankCandidate> BuildEligibleCandidates(
        IReadOnlyList<MarketSecuritySnapshot> securities,
        IReadOnlyList<MarketRealtimeSnapshot> snapshots,
        string optionType,
        int maxExpireDaysExclusive,
        DateTime today)
    {
        var securityByCode = securities
            .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var result = new List<OptionRankCandidate>();
        foreach (MarketRealtimeSnapshot snapshot in snapshots)
        {
            if (!securityByCode.TryGetValue(snapshot.Security.ToString(), out MarketSecuritySnapshot? info)
                || !TryParseOptionDate(snapshot.ExpireDate, out DateTime expireDate))
            {
                continue;
            }

            // Both operands are midnight values, so the difference is whole days. With a limit of
            // 5, expiry today gives 0 and is kept, expiry in 4 days is kept, and expiry in 5 days
            // is dropped.
            int leftDays = (int)(expireDate.Date - today).TotalDays;
            if (leftDays < 0 || leftDays >= maxExpireDaysExclusive) continue;
            // Under "call" or "put", a snapshot is kept only if its OptionType text equals that
            // word case-insensitively; "all" skips the check.
            if (optionType != "all" && !string.Equals(snapshot.OptionType, optionType, StringComparison.OrdinalIgnoreCase)) continue;
            result.Add(new OptionRankCandidate(info, snapshot, expireDate.Date, leftDays));
        }

        return result;
    }

    /// <summary>
    /// Candidates whose metric is null, NaN or infinite are removed before sorting. Ties on the
    /// metric are broken by security string ascending, case-insensitive, so equal values always
    /// come out in the same order.
    /// </summary>
    private static OptionRankCandidate[] RankCandidates(
        IReadOnlyList<OptionRankCandidate> eligible,
        bool enabled,
        int topN,
        Func<MarketRealtimeSnapshot, double?> valueSelector)
    {
        if (!enabled) return [];
        return [.. eligible
            .Where(item => HasValue(valueSelector(item.Snapshot)))
            .OrderByDescending(item => valueSelector(item.Snapshot)!.Value)
            .ThenBy(item => item.Snapshot.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .Take(topN)];
    }

    private static string[] BuildWarnings(
        OptionRankCapabilityRequest request,
        IReadOnlyList<OptionRankCandidate> volumeRank,
        IReadOnlyList<OptionRankCandidate> positionRank)
    {
        var warnings = new List<string>();
        if (request.IncludeVolumeRanking && volumeRank.Count == 0) warnings.Add("没有可用的成交量行情");
        if (request.IncludePositionRanking && positionRank.Count == 0) warnings.Add("没有可用的持仓量行情");
        return [.. warnings];
    }

    /// <summary>
    /// Returns object so the anonymous payload can hold it. The name falls back to the universe
    /// entry when the snapshot's name is blank. The rank passed in is 1-based.
    /// </summary>
    private static object Project(OptionRankCandidate candidate, string metric, int rank)
    {
        MarketRealtimeSnapshot snapshot = candidate.Snapshot;
        return new OptionRankItem
        {
            Rank = rank,
            RankMetric = metric,
            Code = snapshot.Security.Code.ToString(),
            Name = string.IsNullOrWhiteSpace(snapshot.Name) ? candidate.Info.Name : snapshot.Name,
            Market = snapshot.Security.Market.ToString(),
            OptionType = snapshot.OptionType,
            ExercisePrice = snapshot.ExercisePrice,
            ExpireDate = candidate.ExpireDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            LeftDays = candidate.LeftDays,
            Volume = snapshot.Volume,
            Position = snapshot.Position
        };
    }

    private static bool HasValue(double? value)
        => value is not null && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);

    /// <summary>
    /// Lower-cases after trimming, so "CALL" and " C " both map to "call". Null or blank maps to
    /// "all". An unknown word yields an empty string and false.
    /// </summary>
    private static bool TryNormalizeOptionType(string? value, out string normalized)
    {
        normalized = value?.Trim().ToLowerInvariant() ?? "all";
        normalized = normalized switch
        {
            "all" or "全部" or "" => "all",
            "call" or "c" or "认购" or "看涨" => "call",
            "put" or "p" or "认沽" or "看跌" => "put",
            _ => string.Empty
        };
        return normalized.Length > 0;
    }

    /// <summary>
    /// Blank input and the "-" or "--" placeholders fail at once. Otherwise it tries the fixed
    /// formats first, then an integer whose first eight digits read as yyyyMMdd, and last a general
    /// invariant-culture parse.
    /// </summary>
    private static bool TryParseOptionDate(string? text, out DateTime result)
    {
        result = default;
        string value = text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value) || value is "--" or "-") return false;
        if (DateTime.TryParseExact(value, OptionDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
        {
            return true;
        }

        // Any integer of eight or more digits works here: a value with time digits appended has
        // only its leading eight parsed as the date.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long rawTime))
        {
            string digits = rawTime.ToString(CultureInfo.InvariantCulture);
            if (digits.Length >= 8
                && DateTime.TryParseExact(
                    digits[..8],
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out result))
            {
                return true;
            }
        }

        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result);
    }

    /// <summary>
    /// Keeps the universe entry, for the name fallback, beside the snapshot. It also stores the
    /// already-computed expiry date and day count, so projection does not parse the date again.
    /// </summary>
    private sealed record OptionRankCandidate(
        MarketSecuritySnapshot Info,
        MarketRealtimeSnapshot Snapshot,
        DateTime ExpireDate,
        int LeftDays);

    /// <summary>
    /// Output row; the JsonPropertyName attributes fix camelCase keys for System.Text.Json whatever
    /// the property names.
    /// </summary>
    private sealed class OptionRankItem
    {
        [JsonPropertyName("rank")]
        public int Rank { get; init; }

        [JsonPropertyName("rankMetric")]
        public string RankMetric { get; init; } = string.Empty;

        [JsonPropertyName("code")]
        public string Code { get; init; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; init; } = string.Empty;

        [JsonPropertyName("market")]
        public string Market { get; init; } = string.Empty;

        [JsonPropertyName("optionType")]
        public string? OptionType { get; init; }

        [JsonPropertyName("exercisePrice")]
        public double? ExercisePrice { get; init; }

        [JsonPropertyName("expireDate")]
        public string ExpireDate { get; init; } = string.Empty;

        [JsonPropertyName("leftDays")]
        public int LeftDays { get; init; }

        [JsonPropertyName("volume")]
        public double? Volume { get; init; }

        [JsonPropertyName("position")]
        public double? Position { get; init; }
    }
}

internal static class OptionRankDescriptors
{
    /// <summary>
    /// Marked read-only with no confirmation; the description tells callers to use option.get-chain
    /// for a single underlying's chain.
    /// </summary>
    public static CapabilityDescriptor Rank { get; } = new(
        Name: "option.rank",
        Title: "期权筛选排行",
        Domain: "market",
        Risk: CapabilityRisk.Read,
        ConfirmationRequired: false,
        Description: "跨全市场期权合约按到期剩余天数严格小于指定值筛选，并同时返回成交量和持仓量 TopN；不需要当前聚焦标的。不要用它查询指定标的的 T 型期权链，指定标的期权链请使用 option.get-chain。",
        Examples: ["筛选到期日小于5天、成交量和持仓量前10的期权合约", "看一下所有临期期权的成交量排名"],
        OutputSchemaJson: OutputSchema);

    private const string OutputSchema = """{"type":"object","properties":{"asOfDate":{"type":"string"},"candidateCount":{"type":"integer"},"eligibleCount":{"type":"integer"},"volumeTop":{"type":"array"},"positionTop":{"type":"array"},"warnings":{"type":"array"}}}""";
}
