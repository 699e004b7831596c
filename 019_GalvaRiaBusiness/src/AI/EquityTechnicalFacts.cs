/*
 * Turns a snapshot of daily candles into a technical evidence record. Build pulls parallel close,
 * high, low and validity arrays from the bars and asks the injected indicator service for MA,
 * MACD, RSI and ATR series. It then folds the daily bars into completed ISO weeks and computes
 * weekly moving averages. From these it projects trailing display windows, point facts at the last
 * valid bar, and gaps that decide the overall state. Indicator arrays are read by the same index
 * as the bar list, so bar order and indicator index must stay aligned throughout.
 * ComputeMarketSnapshotId stands apart: it hashes a canonical text form of the inputs into a
 * lowercase SHA-256 hex id.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Business.AI;

public sealed class EquityTechnicalFacts
{
    /// <summary>
    /// Only the display windows are trimmed to these counts; indicators are computed over the full
    /// series, so the first displayed values can already be past warmup.
    /// </summary>
    private const int DailyDisplayCount = 250;
    private const int WeeklyDisplayCount = 52;
    /// <summary>
    /// 15:05 Shanghai local time. On a Friday at or after this time, BuildWeeklyBars treats the
    /// current week as closed and includes it.
    /// </summary>
    private static readonly TimeSpan MarketClose = new(15, 5, 0);
    /// <summary>
    /// Resolved once, when the type is initialized, and reused by every ToShanghai call.
    /// </summary>
    private static readonly TimeZoneInfo ShanghaiTimeZone = ResolveShanghaiTimeZone();
    private readonly IndicatorCalculationService _indicatorCalculationService;

    public EquityTechnicalFacts(IndicatorCalculationService indicatorCalculationService)
    {
        _indicatorCalculationService = indicatorCalculationService;
    }

    /// <summary>
    /// Every CalculateSeries call receives the same arrays built from dailyBars, so index i of any
    /// returned series refers to dailyBars[i]. Windows, facts and gaps all depend on that
    /// alignment.
    /// </summary>
    public EquityTechnicalEvidence Build(ResearchCandleSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        IReadOnlyList<ResearchBar> dailyBars = snapshot.Bars;
        double?[] close = dailyBars.Select(bar => bar.Close).ToArray();
        double?[] high = dailyBars.Select(bar => bar.High).ToArray();
        double?[] low = dailyBars.Select(bar => bar.Low).ToArray();
        bool[] valid = dailyBars.Select(bar => bar.ValidForCalculation).ToArray();
        IndicatorSeriesSnapshot movingAverages = _indicatorCalculationService.CalculateSeries(
            "MA",
            close,
            high,
            low,
            "20,60,120",
            valid);
        IndicatorSeriesSnapshot macd = _indicatorCalculationService.CalculateSeries(
            "MACD",
            close,
            high,
            low,
            "12,26,9",
            valid);
        IndicatorSeriesSnapshot rsi = _indicatorCalculationService.CalculateSeries(
            "RSI",
            close,
            high,
            low,
            "14",
            valid);
        IndicatorSeriesSnapshot atr = _indicatorCalculationService.CalculateSeries(
            "ATR",
            close,
            high,
            low,
            "14",
            valid);
        // Weekly bars come from the same daily bars, but only for completed weeks as seen from
        // snapshot.AsOf in Shanghai time, so the weekly series can be shorter than the daily count
        // divided by five.
        IReadOnlyList<ResearchBar> weeklyBars = BuildWeeklyBars(dailyBars, snapshot.AsOf);
        double?[] weeklyClose = weeklyBars.Select(bar => bar.Close).ToArray();
        double?[] weeklyHigh = weeklyBars.Select(bar => bar.High).ToArray();
        double?[] weeklyLow = weeklyBars.Select(bar => bar.Low).ToArray();
        bool[] weeklyValid = weeklyBars.Select(bar => bar.ValidForCalculation).ToArray();
        IndicatorSeriesSnapshot weeklyMovingAverages = _indicatorCalculationService.CalculateSeries(
            "MA",
            weeklyClose,
            weeklyHigh,
            weeklyLow,
            "10,20",
            weeklyValid);

        TechnicalWindow daily = BuildDailyWindow(dailyBars, movingAverages, macd, rsi, atr);
        TechnicalWindow weekly = BuildWeeklyWindow(weeklyBars, weeklyMovingAverages);
        List<TechnicalFact> facts = BuildFacts(
            dailyBars,
            weeklyBars,
            movingAverages,
            macd,
            rsi,
            atr,
            weeklyMovingAverages);
        List<TechnicalGap> gaps = BuildGaps(snapshot, dailyBars, weeklyBars, facts);
        // An empty bar list also yields "unavailable", because All returns true on an empty
        // sequence. Otherwise the state is "complete" only when BuildGaps found nothing. Any
        // single gap, even a calendar or adjustment note, makes it "partial".
        string state = dailyBars.All(bar => !bar.ValidForCalculation)
            ? "unavailable"
            : gaps.Count == 0 ? "complete" : "partial";
        // The literal 500 matches the "500" written into the text that ComputeMarketSnapshotId
        // hashes.
        return new EquityTechnicalEvidence(
            "galvaria.equity_technical_evidence.v1",
            snapshot.CanonicalSecurityId,
            snapshot.MarketSnapshotId,
            snapshot.AsOf,
            snapshot.ObservedAt,
            snapshot.Adjustment,
            snapshot.AdjustmentVerification,
            "raw",
            false,
            new TechnicalSourceUnits("CNY", snapshot.VolumeUnit, snapshot.AmountUnit),
            500,
            dailyBars.Count,
            dailyBars.Count(bar => !bar.ValidForCalculation),
            dailyBars,
            snapshot.CalendarCoverage,
            daily,
            weekly,
            facts,
            state,
            gaps);
    }

    /// <summary>
    /// The same inputs always give the same id. A change to any bar field, the bar order, the
    /// adjustment or the instant asOf gives a different id. Any adjustment other than Forward is
    /// written as "raw". asOf is converted to UTC before formatting, so one instant expressed with
    /// different offsets hashes identically.
    /// </summary>
    public static string ComputeMarketSnapshotId(
        string canonicalSecurityId,
        DateTimeOffset asOf,
        ResearchPriceAdjustment adjustment,
        IReadOnlyList<ResearchBar> bars)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalSecurityId);
        ArgumentNullException.ThrowIfNull(bars);
        StringBuilder builder = new();
        builder.Append(canonicalSecurityId).Append('\n')
            .Append("1d\n500\n")
            .Append(adjustment == ResearchPriceAdjustment.Forward ? "forward" : "raw")
            .Append("\nraw-volume\n")
            .Append(asOf.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        foreach (ResearchBar bar in bars)
        {
            // Each bar becomes one line whose fields are separated by '|'. A missing number is
            // written as the text "null", and the quality issues are comma-joined in their given
            // order.
            builder.Append('\n').Append(bar.Date).Append('|');
            AppendNullable(builder, bar.Open).Append('|');
            AppendNullable(builder, bar.High).Append('|');
            AppendNullable(builder, bar.Low).Append('|');
            AppendNullable(builder, bar.Close).Append('|');
            AppendNullable(builder, bar.Volume).Append('|');
            AppendNullable(builder, bar.Amount).Append('|');
            builder.Append(bar.Complete ? '1' : '0').Append('|')
                .Append(bar.ValidForCalculation ? '1' : '0').Append('|')
                .Append(string.Join(',', bar.QualityIssues));
        }
        // The result is the 32-byte hash as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(builder.ToString())))
            .ToLowerInvariant();
    }

    private static TechnicalWindow BuildDailyWindow(
        IReadOnlyList<ResearchBar> bars,
        IndicatorSeriesSnapshot movingAverages,
        IndicatorSeriesSnapshot macd,
        IndicatorSeriesSnapshot rsi,
        IndicatorSeriesSnapshot atr)
    {
        // Example: with 300 bars, displayed holds the last 250 and start is 50, so indicator
        // indexes 50 to 299 map to window positions 0 to 249.
        IReadOnlyList<ResearchBar> displayed = TakeLast(bars, DailyDisplayCount);
        int start = bars.Count - displayed.Count;
        // These keys must match the keys in the service's Values dictionaries; ProjectSeries turns
        // a missing key into an all-null series. The parameter lists here are only recorded in the
        // output and are separate from the parameter strings passed to the service.
        List<NumericSeries> indicators = [
            ProjectSeries(movingAverages, "ma20", "1d", [20], "CNY", start, displayed.Count),
            ProjectSeries(movingAverages, "ma60", "1d", [60], "CNY", start, displayed.Count),
            ProjectSeries(movingAverages, "ma120", "1d", [120], "CNY", start, displayed.Count),
            ProjectSeries(macd, "macd.dif", "1d", [12, 26, 9], "CNY", start, displayed.Count),
            ProjectSeries(macd, "macd.dea", "1d", [12, 26, 9], "CNY", start, displayed.Count),
            ProjectSeries(macd, "macd.hist", "1d", [12, 26, 9], "CNY", start, displayed.Count),
            ProjectSeries(rsi, "rsi14", "1d", [14], "percent", start, displayed.Count),
            ProjectSeries(atr, "atr14", "1d", [14], "CNY", start, displayed.Count)
        ];
        return CreateWindow("1d", bars.Count, displayed, indicators);
    }

    private static TechnicalWindow BuildWeeklyWindow(
        IReadOnlyList<ResearchBar> bars,
        IndicatorSeriesSnapshot movingAverages)
    {
        IReadOnlyList<ResearchBar> displayed = TakeLast(bars, WeeklyDisplayCount);
        int start = bars.Count - displayed.Count;
        List<NumericSeries> indicators = [
            ProjectSeries(movingAverages, "ma10", "1w", [10], "CNY", start, displayed.Count),
            ProjectSeries(movingAverages, "ma20", "1w", [20], "CNY", start, displayed.Count)
        ];
        return CreateWindow("1w", bars.Count, displayed, indicators);
    }

    /// <summary>
    /// inputCount records the full series length, while the count and date range describe only the
    /// displayed bars. Both dates are null for an empty window.
    /// </summary>
    private static TechnicalWindow CreateWindow(
        string period,
        int inputCount,
        IReadOnlyList<ResearchBar> bars,
        IReadOnlyList<NumericSeries> indicators)
        => new(
            period,
            inputCount,
            bars.Count,
            bars.Count == 0 ? null : bars[0].Date,
            bars.Count == 0 ? null : bars[^1].Date,
            bars,
            indicators);

    private static NumericSeries ProjectSeries(
        IndicatorSeriesSnapshot source,
        string key,
        string period,
        IReadOnlyList<double> parameters,
        string unit,
        int displayStart,
        int displayCount)
    {
        // If the key is absent, a series of nulls is built that is just long enough for Skip and
        // Take to yield displayCount entries. A present but shorter series yields fewer values.
        if (!source.Values.TryGetValue(key, out IReadOnlyList<double?>? full))
        {
            full = Enumerable.Repeat<double?>(null, displayStart + displayCount).ToArray();
        }
        IReadOnlyList<double?> values = full.Skip(displayStart).Take(displayCount).ToArray();
        // A missing warmup entry defaults to 0, and a missing algorithm version defaults to
        // "unknown".
        int warmup = source.WarmupBars.TryGetValue(key, out int value) ? value : 0;
        string algorithm = source.AlgorithmVersions.TryGetValue(key, out string? version)
            ? version
            : "unknown";
        return new NumericSeries(key, period, algorithm, parameters, unit, warmup, values);
    }

    /// <summary>
    /// Daily facts are anchored at the last bar that is valid and has a parseable date, which need
    /// not be the final bar. If no such bar exists, no daily facts are added. The weekly block
    /// follows the same rule on its own.
    /// </summary>
    private static List<TechnicalFact> BuildFacts(
        IReadOnlyList<ResearchBar> dailyBars,
        IReadOnlyList<ResearchBar> weeklyBars,
        IndicatorSeriesSnapshot dailyMovingAverages,
        IndicatorSeriesSnapshot dailyMacd,
        IndicatorSeriesSnapshot dailyRsi,
        IndicatorSeriesSnapshot dailyAtr,
        IndicatorSeriesSnapshot weeklyMovingAverages)
    {
        List<TechnicalFact> facts = [];
        int dailyIndex = LastValidIndex(dailyBars);
        if (dailyIndex >= 0)
        {
            string date = dailyBars[dailyIndex].Date;
            AddIndicatorFact(facts, dailyMovingAverages, "ma20", "1d", dailyBars, dailyIndex, "CNY");
            AddIndicatorFact(facts, dailyMovingAverages, "ma60", "1d", dailyBars, dailyIndex, "CNY");
            AddIndicatorFact(facts, dailyMovingAverages, "ma120", "1d", dailyBars, dailyIndex, "CNY");
            AddIndicatorFact(facts, dailyMacd, "macd.dif", "1d", dailyBars, dailyIndex, "CNY");
            AddIndicatorFact(facts, dailyMacd, "macd.dea", "1d", dailyBars, dailyIndex, "CNY");
            AddIndicatorFact(facts, dailyMacd, "macd.hist", "1d", dailyBars, dailyIndex, "CNY");
            AddIndicatorFact(facts, dailyRsi, "rsi14", "1d", dailyBars, dailyIndex, "percent");
            AddIndicatorFact(facts, dailyAtr, "atr14", "1d", dailyBars, dailyIndex, "CNY");
            AddDerivedDailyFacts(facts, dailyBars, dailyMovingAverages, dailyIndex, date);
        }

        int weeklyIndex = LastValidIndex(weeklyBars);
        if (weeklyIndex >= 0)
        {
            string date = weeklyBars[weeklyIndex].Date;
            AddIndicatorFact(facts, weeklyMovingAverages, "ma10", "1w", weeklyBars, weeklyIndex, "CNY");
            AddIndicatorFact(facts, weeklyMovingAverages, "ma20", "1w", weeklyBars, weeklyIndex, "CNY");
            // The weekly trend passes no slope and requireChange false, so only the ordering of
            // close, MA10 and MA20 decides it.
            double? trend = ComputeTrend(
                weeklyBars[weeklyIndex].Close,
                ValueAt(weeklyMovingAverages, "ma10", weeklyIndex),
                ValueAt(weeklyMovingAverages, "ma20", weeklyIndex),
                null,
                requireChange: false);
            // When any input is missing, the fact is still added, with a null value and the same
            // references.
            facts.Add(new TechnicalFact(
                "weekly_trend",
                "1w",
                date,
                trend.HasValue ? TrendText(trend.Value) : null,
                null,
                [
                    BarReference("1w", date, "close"),
                    IndicatorReference("1w", "ma10", date),
                    IndicatorReference("1w", "ma20", date)
                ],
                "weekly_trend_v1"));
        }
        return facts;
    }

    /// <summary>
    /// Adds one fact per indicator key. Its value is null when the index falls inside warmup or
    /// past the end of the series.
    /// </summary>
    private static void AddIndicatorFact(
        ICollection<TechnicalFact> facts,
        IndicatorSeriesSnapshot source,
        string key,
        string period,
        IReadOnlyList<ResearchBar> bars,
        int index,
        string unit)
    {
        string date = bars[index].Date;
        string algorithm = source.AlgorithmVersions.TryGetValue(key, out string? value) ? value : "unknown";
        facts.Add(new TechnicalFact(
            key,
            period,
            date,
            ValueAt(source, key, index),
            unit,
            [BarReference(period, date, "close"), IndicatorReference(period, key, date)],
            algorithm));
    }

    /// <summary>
    /// The rolling high and low use the period bars before index and exclude index itself, so
    /// above_high20 asks whether today's close broke the prior 20-bar high. The volume ratio
    /// likewise divides today's volume by the mean of the previous 20.
    /// </summary>
    private static void AddDerivedDailyFacts(
        ICollection<TechnicalFact> facts,
        IReadOnlyList<ResearchBar> bars,
        IndicatorSeriesSnapshot movingAverages,
        int index,
        string date)
    {
        double? volumeRatio = CalculateVolumeRatio(bars, index, 20);
        double? return20 = CalculateReturn(bars, index, 20);
        double? high20 = CalculateRollingHigh(bars, index, 20);
        double? low20 = CalculateRollingLow(bars, index, 20);
        double? high60 = CalculateRollingHigh(bars, index, 60);
        double? low60 = CalculateRollingLow(bars, index, 60);
        // This is the change in MA20 over the last 5 bars, and it serves as the slope input that
        // the daily trend requires.
        double? ma20Change = CalculateMovingAverageChange(movingAverages, index, 5, "ma20");
        double? trend = ComputeTrend(
            bars[index].Close,
            ValueAt(movingAverages, "ma20", index),
            ValueAt(movingAverages, "ma60", index),
            ma20Change,
            requireChange: true);
        AddFact(facts, "volume_ratio20", date, volumeRatio, "ratio", bars, index, "volume_ratio_previous_20_v1", "volume");
        AddFact(facts, "return20_pct", date, return20, "percent", bars, index, "return_previous_20_v1", "close");
        AddFact(facts, "rolling_high20", date, high20, "CNY", bars, index, "rolling_high_excluding_current_v1", "high");
        AddFact(facts, "rolling_low20", date, low20, "CNY", bars, index, "rolling_low_excluding_current_v1", "low");
        AddFact(facts, "rolling_high60", date, high60, "CNY", bars, index, "rolling_high_excluding_current_v1", "high");
        AddFact(facts, "rolling_low60", date, low60, "CNY", bars, index, "rolling_low_excluding_current_v1", "low");
        // CompareToLevel yields a boxed bool, or null when the close or the level is missing, so
        // the fact value is true, false or null.
        AddFact(facts, "above_high20", date, CompareToLevel(bars[index].Close, high20, greater: true), null, bars, index, "above_rolling_high_v1", "close");
        AddFact(facts, "below_low20", date, CompareToLevel(bars[index].Close, low20, greater: false), null, bars, index, "below_rolling_low_v1", "close");
        AddFact(facts, "ma20_change5", date, ma20Change, "CNY", bars, index, "ma_change_v1", "close");
        facts.Add(new TechnicalFact(
            "daily_trend",
            "1d",
            date,
            trend.HasValue ? TrendText(trend.Value) : null,
            null,
            [
                BarReference("1d", date, "close"),
                IndicatorReference("1d", "ma20", date),
                IndicatorReference("1d", "ma60", date),
                IndicatorReference("1d", "ma20_change5", date)
            ],
            "daily_trend_v1"));
    }

    /// <summary>
    /// Every fact added here is daily and cites a single bar field named by inputField. bars and
    /// index are accepted but not read.
    /// </summary>
    private static void AddFact(
        ICollection<TechnicalFact> facts,
        string key,
        string date,
        object? value,
        string? unit,
        IReadOnlyList<ResearchBar> bars,
        int index,
        string algorithm,
        string inputField)
        => facts.Add(new TechnicalFact(
            key,
            "1d",
            date,
            value,
            unit,
            [BarReference("1d", date, inputField)],
            algorithm));

    /// <summary>
    /// Each check runs independently, so several gaps can be reported together.
    /// </summary>
    private static List<TechnicalGap> BuildGaps(
        ResearchCandleSnapshot snapshot,
        IReadOnlyList<ResearchBar> dailyBars,
        IReadOnlyList<ResearchBar> weeklyBars,
        IReadOnlyList<TechnicalFact> facts)
    {
        List<TechnicalGap> gaps = [];
        // This is the same condition that makes Build report "unavailable".
        if (dailyBars.Count == 0 || dailyBars.All(bar => !bar.ValidForCalculation))
        {
            gaps.Add(new TechnicalGap("no_valid_ohlc", "1d", "没有可用于技术计算的有效日线 OHLC。"));
        }
        // A gap is reported when there are fewer than 120 bars, or when no ma120 fact with a value
        // exists. The second case also covers a missing valid anchor bar or a break in validity
        // that restarts warmup.
        if (dailyBars.Count < 120 || facts.All(fact => fact.Key != "ma120" || fact.Value is null))
        {
            gaps.Add(new TechnicalGap("insufficient_ma120", "1d", "有效连续样本不足以计算 MA120。"));
        }
        // The Period filter matters because daily facts also use the key "ma20".
        if (weeklyBars.Count < 20 || facts.All(fact => fact.Key != "ma20" || fact.Period != "1w" || fact.Value is null))
        {
            gaps.Add(new TechnicalGap("insufficient_weekly_ma20", "1w", "完成周样本不足以计算周线 MA20。"));
        }
        if (dailyBars.Any(bar => bar.Volume is null))
        {
            gaps.Add(new TechnicalGap("missing_volume", "1d", "部分行情没有成交量；量比或绝对量需保持缺失。"));
        }
        if (dailyBars.Any(bar => bar.Amount is null))
        {
            gaps.Add(new TechnicalGap("missing_amount", "1d", "部分行情没有成交额；不得凭经验补值。"));
        }
        if (snapshot.InvalidBarCount > 0)
        {
            gaps.Add(new TechnicalGap("invalid_bars", "1d", "存在非法或冲突日线，指标在断点后重新预热。"));
        }
        if (snapshot.CalendarCoverage == "unknown")
        {
            gaps.Add(new TechnicalGap("calendar_unknown", null, "行情端口未提供可验证交易日历覆盖。"));
        }
        if (snapshot.AdjustmentVerification != "provider_echo")
        {
            gaps.Add(new TechnicalGap("adjustment_request_only", null, "复权口径由请求契约证明，行情回包未提供 provider echo。"));
        }
        return gaps;
    }

    /// <summary>
    /// Bars whose date does not parse as yyyy-MM-dd are dropped before grouping. Groups are ISO
    /// weeks in chronological order.
    /// </summary>
    private static IReadOnlyList<ResearchBar> BuildWeeklyBars(
        IReadOnlyList<ResearchBar> dailyBars,
        DateTimeOffset asOf)
    {
        List<(DateOnly Date, ResearchBar Bar)> valid = [];
        foreach (ResearchBar bar in dailyBars)
        {
            if (DateOnly.TryParseExact(
                    bar.Date,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateOnly date))
            {
                valid.Add((date, bar));
            }
        }
        if (valid.Count == 0)
        {
            return [];
        }
        DateTimeOffset shanghai = ToShanghai(asOf);
        (int Year, int Week) current = WeekKey(DateOnly.FromDateTime(shanghai.DateTime));
        // Saturday and Sunday always count as closed. Friday counts as closed from 15:05. Example:
        // asOf on a Friday at 14:00 Shanghai leaves the current week out, while 15:10 includes it.
        bool weekClosed = shanghai.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday || (shanghai.DayOfWeek == DayOfWeek.Friday && shanghai.TimeOfDay >= MarketClose);
        List<ResearchBar> output = [];
        IGrouping<(int Year, int Week), (DateOnly Date, ResearchBar Bar)>[] groups = valid
            .GroupBy(item => WeekKey(item.Date))
            .OrderBy(group => group.Key.Year)
            .ThenBy(group => group.Key.Week)
            .ToArray();
        for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++)
        {
            IGrouping<(int Year, int Week), (DateOnly Date, ResearchBar Bar)> group = groups[groupIndex];
            DateOnly firstDate = group.Min(item => item.Date);
            DateOnly lastDate = group.Max(item => item.Date);
            // Tuple comparison orders by ISO year and then week. Future weeks and the open current
            // week are skipped. The earliest group is also dropped when its first day is not a
            // Monday, so a series that starts mid-week, or on a Tuesday after a Monday holiday,
            // loses that leading week.
            if (group.Key.CompareTo(current) > 0
                || (group.Key == current && !weekClosed)
                || (groupIndex == 0 && firstDate.DayOfWeek != DayOfWeek.Monday))
            {
                continue;
            }
            List<(DateOnly Date, ResearchBar Bar)> ordered = group.OrderBy(item => item.Date).ToList();
            // One invalid day turns the whole week into a placeholder bar. The placeholder is
            // dated on the week's last day, has no prices, is neither complete nor valid, and is
            // tagged invalid_week.
            if (ordered.Any(item => !item.Bar.ValidForCalculation))
            {
                output.Add(new ResearchBar(
                    lastDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    false,
                    ["invalid_week"]));
                continue;
            }
            // The weekly bar takes the first day's open, the highest high, the lowest low and the
            // last day's close. The Max and Min steps rely on every valid day carrying a High and
            // a Low.
            ResearchBar[] bars = ordered.Select(item => item.Bar).ToArray();
            // Volume and amount are summed only when every day has them; otherwise they stay null
            // and an issue is recorded. The week is Complete only when both sums exist.
            double? volume = bars.All(bar => bar.Volume.HasValue)
                ? bars.Sum(bar => bar.Volume!.Value)
                : null;
            double? amount = bars.All(bar => bar.Amount.HasValue)
                ? bars.Sum(bar => bar.Amount!.Value)
                : null;
            List<string> issues = [];
            if (volume is null)
            {
                issues.Add("missing_volume");
            }
            if (amount is null)
            {
                issues.Add("missing_amount");
            }
            output.Add(new ResearchBar(
                lastDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                bars[0].Open,
                bars.Max(bar => bar.High!.Value),
                bars.Min(bar => bar.Low!.Value),
                bars[^1].Close,
                volume,
                amount,
                volume.HasValue && amount.HasValue,
                true,
                issues));
        }
        return output;
    }

    /// <summary>
    /// Uses the ISO week-numbering year, so late-December days can belong to week 1 of the next ISO
    /// year and early-January days to the last week of the prior year.
    /// </summary>
    private static (int Year, int Week) WeekKey(DateOnly date)
    {
        DateTime day = date.ToDateTime(TimeOnly.MinValue);
        return (ISOWeek.GetYear(day), ISOWeek.GetWeekOfYear(day));
    }

    /// <summary>
    /// Requires bars index minus period through index, that is 21 bars for period 20, to all be
    /// valid. Example: a previous-20 volume mean of 1000 and a current volume of 1500 give 1.5. A
    /// zero mean gives null.
    /// </summary>
    private static double? CalculateVolumeRatio(
        IReadOnlyList<ResearchBar> bars,
        int index,
        int period)
    {
        if (index < period || !HasContinuousValidBars(bars, index - period, index))
        {
            return null;
        }
        ResearchBar current = bars[index];
        if (current.Volume is not { } currentVolume)
        {
            return null;
        }
        double sum = 0;
        for (int source = index - period; source < index; source++)
        {
            if (bars[source].Volume is not { } volume)
            {
                return null;
            }
            sum += volume;
        }
        double average = sum / period;
        return average > 0 ? currentVolume / average : null;
    }

    /// <summary>
    /// The percent change from the close period bars back to the current close, with every bar
    /// between them valid. Example: 10 then 11 gives 10. A start close of zero or below gives null.
    /// </summary>
    private static double? CalculateReturn(
        IReadOnlyList<ResearchBar> bars,
        int index,
        int period)
    {
        if (index < period
            || !HasContinuousValidBars(bars, index - period, index)
            || bars[index - period].Close is not { } start
            || bars[index].Close is not { } end)
        {
            return null;
        }
        return start > 0 ? 100 * ((end / start) - 1) : null;
    }

    /// <summary>
    /// Only the prior period bars must be valid and have a High. The bar at index is not checked
    /// here, although BuildFacts passes a valid anchor.
    /// </summary>
    private static double? CalculateRollingHigh(
        IReadOnlyList<ResearchBar> bars,
        int index,
        int period)
    {
        if (index < period || !HasContinuousValidBars(bars, index - period, index - 1))
        {
            return null;
        }
        if (!bars.Skip(index - period).Take(period).All(bar => bar.High.HasValue))
        {
            return null;
        }
        return bars.Skip(index - period).Take(period).Max(bar => bar.High!.Value);
    }

    private static double? CalculateRollingLow(
        IReadOnlyList<ResearchBar> bars,
        int index,
        int period)
    {
        if (index < period || !HasContinuousValidBars(bars, index - period, index - 1))
        {
            return null;
        }
        if (!bars.Skip(index - period).Take(period).All(bar => bar.Low.HasValue))
        {
            return null;
        }
        return bars.Skip(index - period).Take(period).Min(bar => bar.Low!.Value);
    }

    /// <summary>
    /// When index minus offset is negative, ValueAt returns null, so the change is null for the
    /// first offset bars.
    /// </summary>
    private static double? CalculateMovingAverageChange(
        IndicatorSeriesSnapshot movingAverages,
        int index,
        int offset,
        string key)
    {
        double? current = ValueAt(movingAverages, key, index);
        double? previous = ValueAt(movingAverages, key, index - offset);
        return current.HasValue && previous.HasValue ? current.Value - previous.Value : null;
    }

    /// <summary>
    /// Returns 1 for up, -1 for down, 0 for mixed, and null when an input is missing. With a change
    /// value, the slope must agree in sign: close 11, short average 10.5, long average 10 and
    /// change 0.2 give 1, while change -0.1 gives 0. Without a change value, only the ordering
    /// counts.
    /// </summary>
    private static double? ComputeTrend(
        double? close,
        double? shortAverage,
        double? longAverage,
        double? change,
        bool requireChange)
    {
        if (!close.HasValue || !shortAverage.HasValue || !longAverage.HasValue
            || requireChange && !change.HasValue)
        {
            return null;
        }
        if (change.HasValue)
        {
            if (close.Value > shortAverage.Value && shortAverage.Value > longAverage.Value && change.Value > 0)
            {
                return 1;
            }
            if (close.Value < shortAverage.Value && shortAverage.Value < longAverage.Value && change.Value < 0)
            {
                return -1;
            }
            return 0;
        }
        if (close.Value > shortAverage.Value && shortAverage.Value > longAverage.Value)
        {
            return 1;
        }
        return close.Value < shortAverage.Value && shortAverage.Value < longAverage.Value ? -1 : 0;
    }

    private static object? CompareToLevel(double? close, double? level, bool greater)
        => !close.HasValue || !level.HasValue ? null : greater ? close.Value > level.Value : close.Value < level.Value;

    /// <summary>
    /// The exact comparisons work because ComputeTrend returns only the literal values 1, -1 or 0.
    /// </summary>
    private static string TrendText(double trend) => trend == 1 ? "up" : trend == -1 ? "down" : "mixed";

    /// <summary>
    /// Returns null for a negative index, an unknown key, or an index past the end of the series.
    /// </summary>
    private static double? ValueAt(IndicatorSeriesSnapshot snapshot, string key, int index)
        => index < 0 || !snapshot.Values.TryGetValue(key, out IReadOnlyList<double?>? values)
            || index >= values.Count
                ? null
                : values[index];

    /// <summary>
    /// Scans from the end and returns the first bar that is both valid and dated in yyyy-MM-dd, or
    /// -1 when there is none.
    /// </summary>
    private static int LastValidIndex(IReadOnlyList<ResearchBar> bars)
    {
        for (int index = bars.Count - 1; index >= 0; index--)
        {
            if (bars[index].ValidForCalculation
                && DateOnly.TryParseExact(
                    bars[index].Date,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out _))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// The range is inclusive at both ends. An out-of-range or reversed range returns false, which
    /// the callers treat as "not computable".
    /// </summary>
    private static bool HasContinuousValidBars(
        IReadOnlyList<ResearchBar> bars,
        int start,
        int end)
    {
        if (start < 0 || end >= bars.Count || start > end)
        {
            return false;
        }
        for (int index = start; index <= end; index++)
        {
            if (!bars[index].ValidForCalculation)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the input list itself when it is already short enough; otherwise returns a new array
    /// of the last count bars.
    /// </summary>
    private static IReadOnlyList<ResearchBar> TakeLast(
        IReadOnlyList<ResearchBar> bars,
        int count)
        => bars.Count <= count ? bars : bars.Skip(bars.Count - count).ToArray();

    private static string BarReference(string period, string date, string field)
        => $"technical.{period}.bars.{date}.{field}";

    private static string IndicatorReference(string period, string key, string date)
        => $"technical.{period}.indicators.{key}.{date}";

    /// <summary>
    /// The "R" round-trip format with invariant culture writes each double the same way on every
    /// machine, so distinct values produce distinct text in the hashed input.
    /// </summary>
    private static StringBuilder AppendNullable(StringBuilder builder, double? value)
        => value.HasValue
            ? builder.Append(value.Value.ToString("R", CultureInfo.InvariantCulture))
            : builder.Append("null");

    private static DateTimeOffset ToShanghai(DateTimeOffset value)
        => TimeZoneInfo.ConvertTime(value, ShanghaiTimeZone);

    /// <summary>
    /// Tries the IANA id first and falls back to the Windows id. If neither is found, the exception
    /// escapes the static initializer and the type cannot be used.
    /// </summary>
    private static TimeZoneInfo ResolveShanghaiTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Asia/Shanghai");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
        }
    }
}
