/*
 * Turns a quote field dictionary into a bid/ask board snapshot: ask and bid rows with formatted
 * price, count and change text plus brush keys, a buy/sell volume summary and an order-entry flag.
 * Each Build first records the current volumes by price, then builds the rows, comparing pushed
 * counts with the volumes kept from the previous call, and finally stores the current volumes as
 * the new baseline. Changes found on a push are remembered per price, so a later non-push build
 * can show them again. The static field lists tell callers which quote fields to request and which
 * updates touch the order book.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvaRia.Business.Formatting;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Widgets.BidAsk;

/// <summary>
/// State carries from one Build to the next and is keyed only by price, not by security; ClearCache
/// resets all of it.
/// </summary>
internal sealed class BidAskSnapshotBuilder
{
    /// <summary>
    /// Depth recorded for diffs and the default row count; any visibleLevels above it makes
    /// BuildLevels build ten rows instead.
    /// </summary>
    private const int LevelCount = 5;

    /// <summary>
    /// Each side lists its ten price and count fields in level order, so index i is level i+1;
    /// CollectVolumes, BuildLevels and CreateRequestFields rely on that.
    /// </summary>
    private static readonly BidAskSideDefinition AskSide = new(
        IsAsk: true,
        PriceFields:
        [
            QuoteFields.ask_price_1, QuoteFields.ask_price_2, QuoteFields.ask_price_3, QuoteFields.ask_price_4, QuoteFields.ask_price_5,
            QuoteFields.ask_price_6, QuoteFields.ask_price_7, QuoteFields.ask_price_8, QuoteFields.ask_price_9, QuoteFields.ask_price_10
        ],
        CountFields:
        [
            QuoteFields.ask_count_1, QuoteFields.ask_count_2, QuoteFields.ask_count_3, QuoteFields.ask_count_4, QuoteFields.ask_count_5,
            QuoteFields.ask_count_6, QuoteFields.ask_count_7, QuoteFields.ask_count_8, QuoteFields.ask_count_9, QuoteFields.ask_count_10
        ]);

    private static readonly BidAskSideDefinition BidSide = new(
        IsAsk: false,
        PriceFields:
        [
            QuoteFields.bid_price_1, QuoteFields.bid_price_2, QuoteFields.bid_price_3, QuoteFields.bid_price_4, QuoteFields.bid_price_5,
            QuoteFields.bid_price_6, QuoteFields.bid_price_7, QuoteFields.bid_price_8, QuoteFields.bid_price_9, QuoteFields.bid_price_10
        ],
        CountFields:
        [
            QuoteFields.bid_count_1, QuoteFields.bid_count_2, QuoteFields.bid_count_3, QuoteFields.bid_count_4, QuoteFields.bid_count_5,
            QuoteFields.bid_count_6, QuoteFields.bid_count_7, QuoteFields.bid_count_8, QuoteFields.bid_count_9, QuoteFields.bid_count_10
        ]);

    /// <summary>
    /// Must stay below AskSide and BidSide, because static initializers run in textual order and
    /// CreateOrderBookFields reads both sides; holds all 40 price and count fields.
    /// </summary>
    private static readonly FrozenSet<QuoteField> OrderBookFields = CreateOrderBookFields().ToFrozenSet();

    /// <summary>
    /// Six header fields plus five levels from each of the four arrays gives 26 fields;
    /// Level2RequestFields takes ten levels for 46.
    /// </summary>
    internal static ICollection<QuoteField> RequestFields { get; } = CreateRequestFields(LevelCount);

    internal static ICollection<QuoteField> Level2RequestFields { get; } = CreateRequestFields(10);

    /// <summary>
    /// Count per price from the last Build, used as the baseline for the next push.
    /// </summary>
    private readonly Dictionary<double, double> _previousBidVolumeByPrice = new(LevelCount);
    private readonly Dictionary<double, double> _previousAskVolumeByPrice = new(LevelCount);
    /// <summary>
    /// Scratch for the current call, cleared at the start of each Build.
    /// </summary>
    private readonly Dictionary<double, double> _currentBidVolumeByPrice = new(LevelCount);
    private readonly Dictionary<double, double> _currentAskVolumeByPrice = new(LevelCount);
    /// <summary>
    /// Changes found on the most recent push, cleared on every push or suppressed build.
    /// </summary>
    private readonly Dictionary<double, double> _latestBidDiffByPrice = new(LevelCount);
    private readonly Dictionary<double, double> _latestAskDiffByPrice = new(LevelCount);

    public BidAskBoardSnapshot Build(Security? security,
        Dictionary<QuoteField, object>? fields,
        int visibleLevels,
        bool isPush,
        bool suppressOrderBookChanges = false)
    {
        if (Security.IsNullOrBad(security))
        {
            return BidAskBoardSnapshot.Empty;
        }

        // Returns before any state is touched, so the baselines from the last real build survive a
        // placeholder.
        if (fields is null)
        {
            return BidAskBoardSnapshot.CreatePlaceholder(
                security,
                visibleLevels,
                CanSubmitOrder(security),
                double.NaN);
        }

        _currentBidVolumeByPrice.Clear();
        _currentAskVolumeByPrice.Clear();
        CollectVolumes(fields, BidSide, _currentBidVolumeByPrice);
        CollectVolumes(fields, AskSide, _currentAskVolumeByPrice);

        var canSubmitOrder = CanSubmitOrder(security);
        var displayReferencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(security, fields);
        // A push starts a fresh set of diffs; a suppressed build also clears them so no stale
        // change is shown.
        if (isPush || suppressOrderBookChanges)
        {
            _latestAskDiffByPrice.Clear();
            _latestBidDiffByPrice.Clear();
        }
        // Suppression makes a push count as non-push for diffing, and with the diffs just cleared
        // such a build shows no change at all.
        var diffIsPush = isPush && !suppressOrderBookChanges;
        var askLevels = BuildLevels(
            security,
            fields,
            AskSide,
            visibleLevels,
            _currentAskVolumeByPrice,
            _previousAskVolumeByPrice,
            _latestAskDiffByPrice,
            diffIsPush,
            canSubmitOrder);
        var bidLevels = BuildLevels(
            security,
            fields,
            BidSide,
            visibleLevels,
            _currentBidVolumeByPrice,
            _previousBidVolumeByPrice,
            _latestBidDiffByPrice,
            diffIsPush,
            canSubmitOrder);
        // After suppression the next push has no baseline and shows no diffs; otherwise this
        // call's volumes become the baseline, after non-push builds too.
        if (suppressOrderBookChanges)
        {
            _previousAskVolumeByPrice.Clear();
            _previousBidVolumeByPrice.Clear();
        }
        else
        {
            ReplaceVolumes(_previousAskVolumeByPrice, _currentAskVolumeByPrice);
            ReplaceVolumes(_previousBidVolumeByPrice, _currentBidVolumeByPrice);
        }
        return new BidAskBoardSnapshot(
            security,
            askLevels,
            bidLevels,
            BuildSummarySnapshot(fields),
            displayReferencePrice,
            canSubmitOrder,
            visibleLevels);
    }

    private static BidAskSummarySnapshot BuildSummarySnapshot(Dictionary<QuoteField, object> fields)
    {
        var totalVolume = TryGetDouble(fields, QuoteFields.transaction_volume);
        var sellVolume = TryGetDouble(fields, QuoteFields.out_volume);
        // Example: total 1000 and outer 400 give sell 400, buy 600; outer 1200 gives sell 1200,
        // buy clamped to 0.
        if (double.IsNaN(totalVolume) || double.IsNaN(sellVolume) || totalVolume <= 0)
        {
            return BidAskSummarySnapshot.Empty;
        }

        sellVolume = Math.Max(0, sellVolume);
        var buyVolume = Math.Max(0, totalVolume - sellVolume);
        return new BidAskSummarySnapshot(sellVolume, buyVolume, true);
    }

    public void ClearCache()
    {
        _previousBidVolumeByPrice.Clear();
        _previousAskVolumeByPrice.Clear();
        _currentBidVolumeByPrice.Clear();
        _currentAskVolumeByPrice.Clear();
        _latestBidDiffByPrice.Clear();
        _latestAskDiffByPrice.Clear();
    }

    private static void CollectVolumes(Dictionary<QuoteField, object> fields, BidAskSideDefinition side, Dictionary<double, double> currentVolumes)
    {
        // Only the first five levels are recorded, even when ten rows are built; levels with a
        // zero or negative price or count are skipped. Keying by price lets a price that moved to
        // another level still match its old count.
        for (var index = 0; index < LevelCount; index++)
        {
            var price = TryGetDouble(fields, side.PriceFields[index]);
            var count = TryGetDouble(fields, side.CountFields[index]);
            if (price <= 0 || count <= 0)
            {
                continue;
            }

            currentVolumes[price] = count;
        }
    }

    private static BidAskLevelSnapshot[] BuildLevels(
        Security security,
        Dictionary<QuoteField, object> fields,
        BidAskSideDefinition side,
        int visibleLevels,
        Dictionary<double, double> currentVolumes,
        Dictionary<double, double> previousVolumes,
        Dictionary<double, double> latestDiffByPrice,
        bool isPush,
        bool canSubmitOrder)
    {
        // Example: visibleLevels 7 builds ten rows, with levels 8 to 10 present but flagged not
        // visible.
        var levelCount = visibleLevels > LevelCount ? 10 : LevelCount;
        var levels = new BidAskLevelSnapshot[levelCount];
        for (var slotIndex = 0; slotIndex < levelCount; slotIndex++)
        {
            // Asks run from deepest to best so both level 1 rows meet in the middle: with five
            // rows the ask slots hold levels 5, 4, 3, 2, 1 and the bid slots 1 to 5.
            var level = side.IsAsk ? levelCount - slotIndex : slotIndex + 1;
            var levelIndex = level - 1;
            var priceField = side.PriceFields[levelIndex];
            var countField = side.CountFields[levelIndex];
            var price = TryGetDouble(fields, priceField);
            var count = TryGetDouble(fields, countField);
            var diffText = string.Empty;
            var diffBrushKey = "Brush.TextSecondary";
            var diff = 0d;
            var hasDiff = false;
            // Example: baseline 10.5 → 300, push with 500 at 10.5 gives diff +200, stored for that
            // price. On a non-push build the stored diff is shown again for any row still at 10.5.
            if (isPush && price > 0 && count > 0 && previousVolumes.TryGetValue(price, out var oldCount))
            {
                diff = count - oldCount;
                if (Math.Abs(diff) > 0.00001)
                {
                    latestDiffByPrice[price] = diff;
                    hasDiff = true;
                }
            }
            else if (!isPush && price > 0 && latestDiffByPrice.TryGetValue(price, out diff))
            {
                hasDiff = true;
            }

            // A diff that rounds to zero units keeps the rise or fall brush but gets empty text
            // from FormatDiffText.
            if (hasDiff)
            {
                diffText = FormatDiffText(security, countField, fields, diff);
                diffBrushKey = diff > 0 ? "Brush.DataRise" : "Brush.DataFall";
            }

            var priceText = FormatPriceText(security, priceField, fields);
            var countText = FormatCountText(security, count);
            var priceBrushKey = ResolvePriceBrushKey(security, priceField, fields, priceText);
            var countBrushKey = ResolveBrushKey(security, countField, fields, FieldValueColor.macro, "Brush.DataFieldValue", countText);
            // The label is the side prefix plus the level number; level 1 is flagged as the best
            // quote, and order entry needs both the security flag and a positive price.
            levels[slotIndex] = new BidAskLevelSnapshot(
                level,
                side.IsAsk,
                level <= visibleLevels,
                (side.IsAsk ? "卖" : "买") + level,
                priceText,
                countText,
                diffText,
                priceBrushKey,
                countBrushKey,
                diffBrushKey,
                price,
                count,
                level == 1,
                canSubmitOrder && price > 0);
        }

        return levels;
    }

    private static void ReplaceVolumes(Dictionary<double, double> target, Dictionary<double, double> source)
    {
        // Copies entries rather than sharing the dictionary, because the current dictionary is
        // cleared at the start of the next Build.
        target.Clear();
        foreach (var item in source)
        {
            target[item.Key] = item.Value;
        }
    }

    private static string FormatDiffText(Security security, QuoteField countField, Dictionary<QuoteField, object> fields, double diff)
    {
        var value = FormatCountText(security, Math.Abs(diff));
        // A magnitude that formats as blank, "--" or "0" yields no text, so no bare sign is shown.
        if (string.IsNullOrWhiteSpace(value) || value == "--" || value == "0")
        {
            return string.Empty;
        }

        return diff > 0 ? "+" + value : "-" + value;
    }

    private static string FormatPriceText(Security security, QuoteField priceField, Dictionary<QuoteField, object> fields)
    {
        return FieldTextConverter.Convert(
            security,
            priceField,
            fields,
            FieldValueFormat.market_precise);
    }

    private static string FormatCountText(Security security, double countValue)
    {
        if (double.IsNaN(countValue) || countValue <= 0)
        {
            return "--";
        }

        // Example: 250 with a unit of 100 gives 2.5, rounded away from zero to "3"; a unit of 0
        // leaves the raw count.
        var unit = MarketEx.Info(security.Market).ShareCountPerUnit;
        var shares = unit == 0 ? countValue : countValue / unit;
        return double.Round(shares, 0, MidpointRounding.AwayFromZero).ToString("F0", CultureInfo.InvariantCulture);
    }

    private static string ResolvePriceBrushKey(
        Security security,
        QuoteField priceField,
        Dictionary<QuoteField, object> fields,
        string priceText)
    {
        return ResolveBrushKey(
            security,
            priceField,
            fields,
            FieldValueColor.plain,
            "Brush.TextSecondary",
            priceText);
    }

    private static string ResolveBrushKey(
        Security security,
        QuoteField field,
        Dictionary<QuoteField, object> fields,
        FieldValueColor mode,
        string fallback,
        string? displayText = null)
    {
        // Any exception from the converter falls back to the given key instead of failing the
        // whole snapshot.
        try
        {
            return FieldColorKeyConverter.Convert(security, field, fields, mode, displayText, false);
        }
        catch
        {
            return fallback;
        }
    }

    private static double TryGetDouble(Dictionary<QuoteField, object> fields, QuoteField field)
    {
        // Missing, bad, NaN or double.MinValue all become NaN, which fails every "> 0" check in
        // BuildLevels.
        if (!fields.TryGetValue(field, out var value) || value.IsBad())
        {
            return double.NaN;
        }

        var result = value.ValueAsDouble();
        return double.IsNaN(result) || result == double.MinValue ? double.NaN : result;
    }

    private static bool CanSubmitOrder(Security security)
    {
        // Orders are allowed only outside equity stock markets and when the futures-order check
        // does not forbid the security.
        return !security.Market.IsEquityStockMarket() && !SecurityHelper.IsForbidFutOrder(security, out _);
    }

    internal static bool ContainsOrderBookChange(IReadOnlyDictionary<QuoteField, object> fields)
    {
        // Returns on the first order-book key; an empty dictionary gives false.
        foreach (var field in fields.Keys)
        {
            if (OrderBookFields.Contains(field))
            {
                return true;
            }
        }
        return false;
    }

    private static HashSet<QuoteField> CreateOrderBookFields()
    {
        HashSet<QuoteField> fields = [];
        foreach (var field in BidSide.PriceFields)
        {
            fields.Add(field);
        }
        foreach (var field in BidSide.CountFields)
        {
            fields.Add(field);
        }
        foreach (var field in AskSide.PriceFields)
        {
            fields.Add(field);
        }
        foreach (var field in AskSide.CountFields)
        {
            fields.Add(field);
        }
        return fields;
    }

    private static List<QuoteField> CreateRequestFields(int depth)
    {
        // Reference, open, status and volume fields come first, then price and count fields up to
        // the requested depth.
        List<QuoteField> result =
        [
            QuoteFields.prev_close,
            QuoteFields.pre_settlement,
            QuoteFields.open,
            QuoteFields.stop_brand,
            QuoteFields.transaction_volume,
            QuoteFields.out_volume
        ];
        result.AddRange(BidSide.PriceFields.Take(depth));
        result.AddRange(BidSide.CountFields.Take(depth));
        result.AddRange(AskSide.PriceFields.Take(depth));
        result.AddRange(AskSide.CountFields.Take(depth));
        return result;
    }

    /// <summary>
    /// IsAsk selects row order and label prefix; both arrays are indexed by level minus one.
    /// </summary>
    private sealed record BidAskSideDefinition(bool IsAsk, QuoteField[] PriceFields, QuoteField[] CountFields);
}
