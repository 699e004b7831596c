/*
 * Converts period text into Model.Period values and back again. TryParse first matches lower-cased
 * English and Chinese aliases against the built-in periods. If none match, TryParseDynamicPeriod
 * handles the text: it hands codec-style keys to PeriodCodec, and otherwise reads a positive count
 * followed by a unit suffix. Parse falls back to the day period, while Format writes built-ins as
 * short codes and custom periods as a count plus a unit suffix.
 */
using System;
using System.Text.Json;

namespace GalvaRia.Business.AI;

public static class PeriodParser
{
    public static bool TryParse(string? period, out Model.Period parsedPeriod)
    {
        // A null input becomes empty, matches no alias, and is then rejected by the whitespace
        // check in the dynamic parser, so TryParse returns false.
        var text = (period ?? string.Empty).Trim();
        var normalized = text.ToLowerInvariant();
        var builtin = normalized switch
        {
            "trend" or "time" or "timeline" or "分时" => Model.Periods.trend,
            "tick" or "逐笔" => Model.Periods.tick,
            "1m" or "m1" or "1分" => Model.Periods.one_min,
            "3m" or "m3" or "3分" => Model.Periods.three_min,
            "5m" or "m5" or "5分" => Model.Periods.five_min,
            "15m" or "m15" or "15分" => Model.Periods.fifteen_min,
            "30m" or "m30" or "30分" => Model.Periods.thirty_min,
            "60m" or "m60" or "60分" => Model.Periods.sixty_min,
            "1w" or "w1" or "week" or "周线" => Model.Periods.week,
            "1mo" or "mo1" or "month" or "月线" => Model.Periods.month,
            "1d" or "d1" or "day" or "日线" or "日k" => Model.Periods.day,
            "1q" or "q1" or "seas" or "season" or "季线" => Model.Periods.season,
            "1y" or "y1" or "year" or "年线" => Model.Periods.year,
            _ => Model.Period._bad_value
        };
        parsedPeriod = builtin;
        // A built-in match short-circuits, so the dynamic parser never runs for it. Otherwise the
        // dynamic parser gets the trimmed text in its original casing and overwrites parsedPeriod.
        return !Model.Period.IsNullOrBad(parsedPeriod) || TryParseDynamicPeriod(text, out parsedPeriod);
    }

    public static Model.Period Parse(string? period)
    {
        // Any failure, including null or unrecognised text, yields the day period rather than an
        // error.
        return TryParse(period, out var parsed) ? parsed : Model.Periods.day;
    }

    public static string Format(Model.Period period)
    {
        if (period == Model.Periods.trend)
        {
            return "TREND";
        }

        if (period == Model.Periods.tick)
        {
            return "TICK";
        }

        if (period == Model.Periods.one_min)
        {
            return "1m";
        }

        if (period == Model.Periods.three_min)
        {
            return "3m";
        }

        if (period == Model.Periods.five_min)
        {
            return "5m";
        }

        if (period == Model.Periods.fifteen_min)
        {
            return "15m";
        }

        if (period == Model.Periods.thirty_min)
        {
            return "30m";
        }

        if (period == Model.Periods.sixty_min)
        {
            return "60m";
        }

        if (period == Model.Periods.week)
        {
            return "1w";
        }

        if (period == Model.Periods.month)
        {
            return "1mo";
        }

        if (period == Model.Periods.season)
        {
            return "1q";
        }

        if (period == Model.Periods.year)
        {
            return "1y";
        }

        if (period == Model.Periods.day)
        {
            return "1d";
        }

        // A period that is neither a listed built-in nor custom is written as day.
        if (!period.IsCustom)
        {
            return "1d";
        }

        var count = period.GetCount();
        // A custom period whose type has no suffix here is written as its raw Key.
        return period.PeriodType switch
        {
            Model.PeriodTypes.Minute => $"{count}m",
            Model.PeriodTypes.Day => $"{count}d",
            Model.PeriodTypes.Week => $"{count}w",
            Model.PeriodTypes.Month => $"{count}mo",
            Model.PeriodTypes.Year => $"{count}y",
            _ => period.Key
        };
    }

    private static bool TryParseDynamicPeriod(string? text, out Model.Period parsed)
    {
        parsed = Model.Period._bad_value;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim().ToUpperInvariant();
        // Text starting with a letter, such as "M5" or "MO2", is first offered to the codec as a
        // custom key. If the codec rejects it, suffix parsing below still gets a chance.
        if (trimmed.StartsWith("MO", StringComparison.Ordinal) ||
            (trimmed.Length > 0 && trimmed[0] is 'D' or 'M' or 'W' or 'Y'))
        {
            if (Model.PeriodCodec.TryCreateCustomPeriod(trimmed, out parsed))
            {
                return true;
            }
        }

        var normalized = text.Trim().ToLowerInvariant();
        // The two-letter month suffix is checked before the single-letter units, since for "3mo"
        // the single-letter path would try to read "3m" as a number and fail.
        if (normalized.EndsWith("mo", StringComparison.Ordinal) &&
            TryParsePositiveInt(normalized[..^2], out var countValueMonth))
        {
            return Model.PeriodCodec.TryCreateCustomPeriod(
                Model.PeriodCodec.CreateCustomKey(Model.PeriodTypes.Month, countValueMonth),
                out parsed);
        }

        // A bare unit such as "d" is rejected. For "10d" the count is 10 and the unit is taken
        // from the last character; "2q" fails because quarter has no suffix here.
        if (normalized.Length <= 1 || !TryParsePositiveInt(normalized[..^1], out var countValue))
        {
            return false;
        }

        var unit = normalized[^1] switch
        {
            'm' => Model.PeriodTypes.Minute,
            'd' => Model.PeriodTypes.Day,
            'w' => Model.PeriodTypes.Week,
            'y' => Model.PeriodTypes.Year,
            _ => Model.PeriodTypes.Defalt
        };

        return unit != Model.PeriodTypes.Defalt &&
               Model.PeriodCodec.TryCreateCustomPeriod(
                   Model.PeriodCodec.CreateCustomKey(unit, countValue),
                   out parsed);
    }

    private static bool TryParsePositiveInt(string? text, out int value)
    {
        // NumberStyles.None rejects signs, spaces and separators, overflow makes TryParse return
        // false, and the value > 0 check rejects zero.
        return int.TryParse(
                   text,
                   System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out value) &&
               value > 0;
    }
}
