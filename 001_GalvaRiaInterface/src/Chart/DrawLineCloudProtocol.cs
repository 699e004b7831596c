/*
 * Translates chart state into the identifiers used when syncing drawn lines to the cloud. A Period
 * becomes a period code and an indicator key becomes a page id, with unknown indicators rejected.
 * Two pages can be tested for equivalence, and drawing tools are checked against a fixed supported
 * set. It also builds cloud-backed local ids and short hashed diagnostic keys. All members are
 * static and keep no mutable state; the two lookup tables are filled once at type initialization.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// Constants and helpers of the cloud line-drawing protocol.
/// </summary>
public static class DrawLineCloudProtocol
{
    public const int NewClientSource = 1;
    public const int SnowflakeBatchSize = 100;
    public const string TrendPeriod = "8192";
    /// <summary>
    /// Period code for cross-period views; under it ArePagesEquivalent treats the candle and trend
    /// main pages as the same page.
    /// </summary>
    public const string CrossPeriod = "69632";
    /// <summary>
    /// Main-panel page ids that TryResolvePage returns when no indicator key is given.
    /// </summary>
    public const string CandleMainPage = "C09C8";
    public const string TrendMainPage = "109C8";

    /// <summary>
    /// For example, 42 gives "cloud-42"; invariant culture keeps the digits free of locale
    /// formatting, and zero or negative ids throw.
    /// </summary>
    public static string CreateCloudBackedLocalId(long cloudLineId)
    {
        if (cloudLineId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cloudLineId));
        }

        return "cloud-" + cloudLineId.ToString(CultureInfo.InvariantCulture);
    }

    public static bool ArePagesEquivalent(string period, string? leftPage, string? rightPage)
    {
        // Pages match case-insensitively, and two nulls also match.
        if (string.Equals(leftPage, rightPage, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The period must equal CrossPeriod exactly, and each page must be a candle or trend main
        // page, in either order.
        return string.Equals(period, CrossPeriod, StringComparison.Ordinal)
            && IsMainPage(leftPage)
            && IsMainPage(rightPage);
    }

    public static string ResolvePeriod(Period period, bool isCrossPeriod)
    {
        ArgumentNullException.ThrowIfNull(period);
        if (isCrossPeriod) return CrossPeriod;
        // Bad periods and trend, matched either by name or by equality with Periods.trend, all map
        // to TrendPeriod.
        if (period.IsBad
            || string.Equals(period.name, "trend", StringComparison.OrdinalIgnoreCase)
            || period == Periods.trend)
        {
            return TrendPeriod;
        }

        int realId = period.GetRealId();
        // Three specific real ids are sent shifted up by one; for example, 20480 becomes "20481",
        // and any other id passes through unchanged.
        if (realId is 20480 or 24576 or 28672) realId++;
        return realId.ToString(CultureInfo.InvariantCulture);
    }

    public static bool TryResolvePage(Period period, string? indicatorKey, out string page)
    {
        ArgumentNullException.ThrowIfNull(period);
        string key = NormalizeIndicatorKey(indicatorKey);
        // An empty normalized key means the main panel: trend periods get TrendMainPage and every
        // other period gets CandleMainPage, so this branch always succeeds.
        if (key.Length == 0)
        {
            page = period == Periods.trend
                || string.Equals(period.name, "trend", StringComparison.OrdinalIgnoreCase)
                ? TrendMainPage
                : CandleMainPage;
            return true;
        }

        // For a key with no entry in IndicatorPages this returns false and page receives null.
        return IndicatorPages.TryGetValue(key, out page!);
    }

    public static bool IsSupportedLineType(DrawingToolType toolType)
    {
        return CloudSupportedLineTypes.Contains(toolType);
    }

    private static string NormalizeIndicatorKey(string? indicatorKey)
    {
        // Null becomes empty; after trimming, a leading "Candle" and a trailing "Pack" are removed
        // case-insensitively, so " CandleMACDPack " becomes "MACD".
        string key = (indicatorKey ?? string.Empty).Trim();
        if (key.StartsWith("Candle", StringComparison.OrdinalIgnoreCase)) key = key[6..];
        if (key.EndsWith("Pack", StringComparison.OrdinalIgnoreCase)) key = key[..^4];
        return key;
    }

    private static bool IsMainPage(string? page)
        => string.Equals(page, CandleMainPage, StringComparison.OrdinalIgnoreCase)
        || string.Equals(page, TrendMainPage, StringComparison.OrdinalIgnoreCase);

    internal static string CreateDiagnosticKey(DrawLineCloudScope scope)
    {
        // SHA-256 of the '|'-joined scope fields is cut to its first 6 bytes, giving 12 uppercase
        // hex characters as a compact label for the scope.
        string material = $"{scope.Market}|{scope.Code}|{scope.Period}|{scope.Page}";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(hash.AsSpan(0, 6));
    }

    /// <summary>
    /// IsSupportedLineType returns false for any tool type not listed here.
    /// </summary>
    private static readonly HashSet<DrawingToolType> CloudSupportedLineTypes = new()
    {
        DrawingToolType.Line,
        DrawingToolType.Ellipse,
        DrawingToolType.Rectangle,
        DrawingToolType.ArrowMarkUp,
        DrawingToolType.GoldenSectionLine,
        DrawingToolType.PeriodLine,
        DrawingToolType.FibPeriodLine,
        DrawingToolType.ParallelLine,
        DrawingToolType.PercentageLine,
        DrawingToolType.ArrowMarkDown,
        DrawingToolType.ChannelLine,
        DrawingToolType.HalfLine,
        DrawingToolType.StraightLine,
        DrawingToolType.HorizonLine,
        DrawingToolType.VerticalLine,
        DrawingToolType.Lang8Line,
        DrawingToolType.Lang5Line,
        DrawingToolType.Lang3Line,
        DrawingToolType.PathLine,
        DrawingToolType.ArrowLine,
        DrawingToolType.RegressionTrend,
        DrawingToolType.Text,
        DrawingToolType.Callout,
        DrawingToolType.TrueCircle,
        DrawingToolType.ResistanceArchLine,
        DrawingToolType.TimeRuler,
        DrawingToolType.SpeedResistance,
        DrawingToolType.JiangEnAngleLine,
        DrawingToolType.Triangle,
        DrawingToolType.TargetMeasureLine,
        DrawingToolType.AmplitudeRuler,
        DrawingToolType.WaveRuler,
        DrawingToolType.FenceLine,
        DrawingToolType.AndrewPichforkLine,
        DrawingToolType.NewBoxLine,
        DrawingToolType.ArrowMarker,
        DrawingToolType.Graffiti,
        DrawingToolType.BullProfitLine,
        DrawingToolType.BearProfitLine,
        DrawingToolType.FlagChannelLine
    };

    // Maps each indicator title/key to the cloud page id of its panel.
    // Titles without an entry cannot be synced to the cloud.
    private static readonly IReadOnlyDictionary<string, string> IndicatorPages =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["持仓量"] = "20A9F", ["成交额"] = "9C89DB", ["成交量"] = "3089DA",
            ["KDJ"] = "1A09C8", ["MACD"] = "3E8C93", ["RSI"] = "3009C8", ["WR"] = "3109C8",
            ["VR"] = "2C09C8", ["KD"] = "80DAF", ["BIAS"] = "3509C8", ["DMA"] = IndicatorIds.CandleDMAIndicatorId,
            ["主力买卖"] = "20C0D", ["BOLL"] = "3D09CB", ["SAR"] = "1609D3", ["CCI"] = "3189D4",
            ["DMI"] = "2609C8", ["EXPMA"] = "2809C8", ["ASI"] = "2E09C8", ["ARBR"] = "2A09C8",
            ["OBV"] = "2D09C8", ["BBI"] = "1F09CF", ["TRIX"] = "2909C8", ["DPO"] = "50CCC",
            ["ROC"] = "3309C8", ["ADTM"] = "F09CE", ["基差"] = "A0A11", ["B3612"] = "40A12",
            ["QHLSR"] = "40A11", ["RC"] = "40A15", ["ZDZB"] = "40A13", ["CR"] = "2B09C8",
            ["MICD"] = "609D0", ["RCCD"] = "809D0", ["SRDM"] = "1309D0", ["MI"] = "1409D0",
            ["PSY"] = "1489D5", ["DBCD"] = "D09D0", ["MTM"] = "E09CE", ["SHORT短线"] = "20AA7",
            ["LON长线"] = "1309CA", ["一目均衡表演示"] = "40A14", ["大单成交量"] = "40A14",
            ["新DMA"] = IndicatorIds.CandleNewDMAIndicatorId, ["ATR"] = "2109CE", ["DDI"] = "1109D0"
        };
}
