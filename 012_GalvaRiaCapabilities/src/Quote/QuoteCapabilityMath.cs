/*
 * Static helpers shared by the quote capabilities: a population standard deviation, an integer
 * clamp, null-aware formatting in invariant culture, comma-list splitting, lenient date parsing
 * and an ordinal intersection of time labels. Each formatter prints -- for a null value.
 */
using System.Globalization;

namespace GalvaRia.Capabilities.Quote;

internal static class QuoteCapabilityMath
{
    /// <summary>
    /// Divides by the count, not the count minus one. Values 99 and 101 give mean 100 and squared
    /// deviations 1 and 1, so the result is 1. An empty list gives 0 rather than the exception
    /// Average would throw.
    /// </summary>
    public static double CalculateStdDev(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0d;
        }

        var mean = values.Average();
        return Math.Sqrt(values.Select(item => Math.Pow(item - mean, 2d)).Average());
    }

    /// <summary>
    /// Clamp(600, 1, 500) gives 500. If min exceeds max, min wins.
    /// </summary>
    public static int Clamp(int value, int min, int max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    public static string FormatNumber(double? value, int decimals)
    {
        return value.HasValue
            ? value.Value.ToString($"F{decimals}", CultureInfo.InvariantCulture)
            : "--";
    }

    /// <summary>
    /// The sign comes from the unrounded value and the digits from its absolute value. So -0.001
    /// with 2 decimals prints -0.00, and zero prints +0.00.
    /// </summary>
    public static string FormatSigned(double? value, int decimals)
    {
        if (!value.HasValue)
        {
            return "--";
        }

        var text = Math.Abs(value.Value).ToString($"F{decimals}", CultureInfo.InvariantCulture);
        return value.Value >= 0 ? $"+{text}" : $"-{text}";
    }

    public static string FormatPercent(double? percent)
    {
        if (!percent.HasValue)
        {
            return "--";
        }

        return (percent.Value >= 0 ? "+" : string.Empty)
               + percent.Value.ToString("F2", CultureInfo.InvariantCulture)
               + "%";
    }

    /// <summary>
    /// " a, ,b " yields ["a", "b"], because entries are trimmed and blank ones are dropped.
    /// </summary>
    public static string[] ParseCsv(string? csv)
    {
        return string.IsNullOrWhiteSpace(csv)
            ? Array.Empty<string>()
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Reads a bar label or request date ("yyyyMMdd", "yyyy-MM-dd" or a date-time) as local time.
    /// Blank or unreadable text gives null.
    /// </summary>
    public static DateTimeOffset? ParseEvidenceTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        // The two date-only patterns are tried first, so a compact eight-digit day parses as local
        // midnight. Anything else goes to the general parser.
        if (DateTime.TryParseExact(text, ["yyyyMMdd", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date))
        {
            return new DateTimeOffset(date);
        }

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The observation labels present in every series, in ordinal order. No series gives an empty
    /// array.
    /// </summary>
    public static string[] IntersectObservationTimes(params IEnumerable<IEnumerable<string>> series)
    {
        HashSet<string>? common = null;
        foreach (var times in series)
        {
            if (common is null)
            {
                common = new HashSet<string>(times, StringComparer.Ordinal);
            }
            else
            {
                // Later series only narrow the set, and a label repeated within one series counts
                // once.
                common.IntersectWith(times);
            }
        }

        return common is null ? [] : common.Order(StringComparer.Ordinal).ToArray();
    }
}
