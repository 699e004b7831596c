/*
 * Turns an accumulated quote-field dictionary into a five-level bid/ask board snapshot. Each level
 * gets formatted price, volume and change texts, plus brush keys, and the board gets a buy/sell
 * volume summary. Build first gathers the positive price-to-count pairs for each side, then
 * BuildLevels compares them with the counts kept from the previous call to work out per-level
 * volume changes. The builder keeps state across calls: the previous volumes, and the latest
 * non-zero change per price, which a push recomputes and other updates replay. ClearCache resets
 * that state, and ContainsOrderBookChange reports whether an update touches any level field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvaRia.Business.Business;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Portfolio;
using GalvaRia.Business.Terminal;
using GalvaRia.Interface.Trade.Abstractions;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Integration;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Message;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.ServiceBase.Tradable;
using GalvaRia.Util;
using GalvaRia.Util.Debugging;

namespace GalvaRia.Widgets.BidAsk;

/// <summary>
/// 负责把行情快照转换为买卖盘展示快照。
/// </summary>
internal sealed class BidAskSnapshotBuilder
{
    private const int LevelCount = 5;
    /// <summary>
    /// LevelSequence gives the level shown in each row: asks run from level 5 down to 1 and bids
    /// (next line) from 1 up to 5. The price and count arrays stay in level order and are indexed
    /// by level minus one.
    /// </summary>
    private static readonly BidAskSideDefinition AskSide = new(true, new[] { QuoteFields.ask_price_1, QuoteFields.ask_price_2, QuoteFields.ask_price_3, QuoteFields.ask_price_4, QuoteFields.ask_price_5 }, new[] { QuoteFields.ask_count_1, QuoteFields.ask_count_2, QuoteFields.ask_count_3, QuoteFields.ask_count_4, QuoteFields.ask_count_5 }, new[] { 5, 4, 3, 2, 1 });
    private static readonly BidAskSideDefinition BidSide = new(false, new[] { QuoteFields.bid_price_1, QuoteFields.bid_price_2, QuoteFields.bid_price_3, QuoteFields.bid_price_4, QuoteFields.bid_price_5 }, new[] { QuoteFields.bid_count_1, QuoteFields.bid_count_2, QuoteFields.bid_count_3, QuoteFields.bid_count_4, QuoteFields.bid_count_5 }, new[] { 1, 2, 3, 4, 5 });
    /// <summary>
    /// Static initializers run in textual order, so AskSide and BidSide must stay declared above
    /// this and RequestFields; otherwise CreateOrderBookFields would read null.
    /// </summary>
    private static readonly HashSet<QuoteField> OrderBookFields = CreateOrderBookFields();
    /// <summary>
    /// Keyed by exact double price, so a change is found only when the same price value appears in
    /// both the previous and the current update.
    /// </summary>
    private readonly Dictionary<double, double> _previousBidVolumeByPrice = new(LevelCount);
    private readonly Dictionary<double, double> _previousAskVolumeByPrice = new(LevelCount);
    private readonly Dictionary<double, double> _currentBidVolumeByPrice = new(LevelCount);
    private readonly Dictionary<double, double> _currentAskVolumeByPrice = new(LevelCount);
    /// <summary>
    /// Latest non-zero change per price. It is kept between calls so non-push updates can show the
    /// change computed by the last push.
    /// </summary>
    private readonly Dictionary<double, double> _latestBidDiffByPrice = new(LevelCount);
    private readonly Dictionary<double, double> _latestAskDiffByPrice = new(LevelCount);

    /// <summary>
    /// 26 fields: six reference and summary fields, plus price and count for five levels on each
    /// side.
    /// </summary>
    internal static ICollection<QuoteField> RequestFields { get; } = CreateRequestFields();

    /// <summary>
    /// 构建买卖盘快照。
    /// </summary>
    /// <param name="security">当前证券。</param>
    /// <param name="fields">累计行情字典。</param>
    /// <param name="visibleLevels">当前可见档位数。</param>
    /// <param name="isPush">本次是否为订单簿推送。</param>
    /// <param name="suppressOrderBookChanges">是否压制本轮差分快照更新。</param>
    /// <returns>买卖盘快照。</returns>
    public BidAskBoardSnapshot Build(
        Security security,
        Dictionary<QuoteField, object>? fields,
        int visibleLevels,
        bool isPush,
        bool suppressOrderBookChanges = false)
    {
        if (Security.IsNullOrBad(security))
        {
            return BidAskBoardSnapshot.Empty;
        }

        if (fields == null)
        {
            // Without quote data the board still gets a placeholder sized to visibleLevels, with
            // NaN as the reference price.
            return BidAskBoardSnapshot.CreatePlaceholder(security, visibleLevels, CanSubmitOrder(security), double.NaN);
        }

        // The current buffers are reused on every call and cleared first so prices from the last
        // update do not leak in.
        _currentBidVolumeByPrice.Clear();
        _currentAskVolumeByPrice.Clear();
        CollectVolumes(fields, BidSide, _currentBidVolumeByPrice);
        CollectVolumes(fields, AskSide, _currentAskVolumeByPrice);

        var canSubmitOrder = CanSubmitOrder(security);
        var referencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(security, fields);
        // A push recomputes the changes from scratch and suppression drops them, so in both cases
        // the stored changes are discarded first.
        if (isPush || suppressOrderBookChanges)
        {
            _latestAskDiffByPrice.Clear();
            _latestBidDiffByPrice.Clear();
        }

        // Under suppression BuildLevels runs in replay mode against the emptied change maps, so no
        // row shows a change.
        var clearExistingAskDiff = isPush && !suppressOrderBookChanges;
        var askLevels = BuildLevels(security, fields, AskSide, visibleLevels, _currentAskVolumeByPrice, _previousAskVolumeByPrice, _latestAskDiffByPrice, clearExistingAskDiff, canSubmitOrder);
        var clearExistingBidDiff = isPush && !suppressOrderBookChanges;
        var bidLevels = BuildLevels(security, fields, BidSide, visibleLevels, _currentBidVolumeByPrice, _previousBidVolumeByPrice, _latestBidDiffByPrice, clearExistingBidDiff, canSubmitOrder);
        // Suppressed rounds also forget the previous volumes, so the next push has nothing to
        // compare with and shows no changes. Otherwise this round's volumes become the baseline
        // for the next push.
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
            referencePrice,
            canSubmitOrder,
            visibleLevels);
    }

    /// <summary>
    /// Splits traded volume into active sell (out_volume) and active buy (the remainder). Example:
    /// total 1000 and out 400 give sell 400 and buy 600; out 1200 gives buy 0 after clamping.
    /// </summary>
    private static BidAskSummarySnapshot BuildSummarySnapshot(Dictionary<QuoteField, object> fields)
    {
        var totalVolume = TryGetDouble(fields, QuoteFields.transaction_volume);
        var activeSellVolume = TryGetDouble(fields, QuoteFields.out_volume);
        if (double.IsNaN(totalVolume) || double.IsNaN(activeSellVolume) || totalVolume <= 0)
        {
            return BidAskSummarySnapshot.Empty;
        }

        activeSellVolume = Math.Max(0, activeSellVolume);
        var activeBuyVolume = Math.Max(0, totalVolume - activeSellVolume);

        return new BidAskSummarySnapshot(activeSellVolume, activeBuyVolume, true);
    }

    /// <summary>
    /// 清空影响买卖盘归类与差分缓存的相对状态。
    /// </summary>
    public void ClearCache()
    {
        _previousBidVolumeByPrice.Clear();
        _previousAskVolumeByPrice.Clear();
        _currentBidVolumeByPrice.Clear();
        _currentAskVolumeByPrice.Clear();
        _latestBidDiffByPrice.Clear();
        _latestAskDiffByPrice.Clear();
    }

    /// <summary>
    /// Records count by price for each level whose price and count are both above zero. A later
    /// level with the same price overwrites an earlier one.
    /// </summary>
    private static void CollectVolumes(Dictionary<QuoteField, object> fields, BidAskSideDefinition side, Dictionary<double, double> currentVolumes)
    {
        for (var index = 0; index < side.PriceFields.Length; index++)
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

    /// <summary>
    /// isPush here is the caller's push flag already combined with suppression.
    /// </summary>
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
        var levels = new BidAskLevelSnapshot[LevelCount];

        for (var index = 0; index < LevelCount; index++)
        {
            // Maps the row index to a level through LevelSequence; for example, ask row 0 is level
            // 5 and reads ask_price_5 and ask_count_5.
            var level = side.LevelSequence[index];
            var displayRowIndex = level - 1;
            var priceField = side.PriceFields[displayRowIndex];
            var countField = side.CountFields[displayRowIndex];
            var priceValue = TryGetDouble(fields, priceField);
            var countValue = TryGetDouble(fields, countField);
            var diffText = string.Empty;
            var diffBrushKey = "Brush.TextSecondary";
            var diffValue = 0d;
            var hasDiff = false;
            // On a push, the change is the current count minus last update's count at the same
            // price. Prices absent last time show no change, and differences within 0.00001 count
            // as none and are not stored.
            if (isPush && priceValue > 0 && countValue > 0 && previousVolumes.TryGetValue(priceValue, out var previousCount))
            {
                diffValue = countValue - previousCount;
                if (Math.Abs(diffValue) > 0.00001)
                {
                    latestDiffByPrice[priceValue] = diffValue;
                    hasDiff = true;
                }
            }
            else if (!isPush && priceValue > 0 && latestDiffByPrice.TryGetValue(priceValue, out diffValue))
            {
                hasDiff = true;
            }

            if (hasDiff)
            {
                diffText = FormatDiffText(security, countField, fields, diffValue);
                // Stored changes are never near zero, so anything not positive here is a decrease.
                diffBrushKey = diffValue > 0 ? "Brush.DataRise" : "Brush.DataFall";
            }

            var priceText = FormatPriceText(security, priceField, fields);
            var countText = FormatCountText(security, countValue);
            // The row is marked visible only when level <= visibleLevels; for example, 3 marks
            // levels 4 and 5 hidden. Ordering is allowed only for rows with a positive price.
            levels[index] = new BidAskLevelSnapshot(
                level,
                side.IsAsk,
                level <= visibleLevels,
                (side.IsAsk ? "卖" : "买") + level,
                priceText,
                countText,
                diffText,
                ResolvePriceBrushKey(security, priceField, fields, priceText),
                ResolveBrushKey(security, countField, fields, FieldValueColor.Always, "Brush.DataFieldValue", countText),
                diffBrushKey,
                priceValue,
                countValue,
                level == 1,
                canSubmitOrder && priceValue > 0);
        }

        return levels;
    }

    /// <summary>
    /// Copies the entries rather than sharing the reference, because the source buffer is cleared
    /// and refilled on the next Build.
    /// </summary>
    private static void ReplaceVolumes(Dictionary<double, double> target, Dictionary<double, double> source)
    {
        target.Clear();
        foreach (var pair in source)
        {
            target[pair.Key] = pair.Value;
        }
    }

    private static string FormatDiffText(Security security, QuoteField countField, Dictionary<QuoteField, object> fields, double diff)
    {
        // The change is shown in display units like the count. With 100 shares per unit, a change
        // of 30 rounds to "0" and is hidden, while 150 rounds to 2 and gives "+2".
        var countText = FormatCountText(security, Math.Abs(diff));
        if (string.IsNullOrWhiteSpace(countText) || countText == "--" || countText == "0")
        {
            return string.Empty;
        }

        return diff > 0 ? "+" + countText : "-" + countText;
    }

    private static string FormatPriceText(Security security, QuoteField priceField, Dictionary<QuoteField, object> fields)
    {
        var priceText = FieldTextConverter.Convert(security, priceField, fields, FieldValueFormat.Default);
        if (string.IsNullOrWhiteSpace(priceText) || priceText == "--")
        {
            return priceText;
        }

        // Only trailing zeros after a decimal point are trimmed; text without a point is returned
        // as is, so an integer price like "1200" keeps its zeros.
        if (priceText.IndexOf('.') < 0)
        {
            return priceText;
        }

        // "12.300" becomes "12.3"; "12.000" becomes "12." and the dot is then dropped to give
        // "12".
        var trimmedText = priceText.TrimEnd('0');
        if (!trimmedText.EndsWith(".", StringComparison.Ordinal))
        {
            return trimmedText;
        }

        return trimmedText[..^1];
    }

    private static string FormatCountText(Security security, double countValue)
    {
        if (double.IsNaN(countValue) || countValue <= 0)
        {
            return "--";
        }

        // Counts are divided by ShareCountPerUnit, and zero means no conversion. Example: 250 with
        // 100 per unit is 2.5, rounded away from zero to "3".
        var shareCountPerUnit = MarketEx.Info(security.Market).ShareCountPerUnit;
        var volumeValue = shareCountPerUnit == 0
            ? countValue
            : countValue / shareCountPerUnit;

        return Math.Round(volumeValue, 0, MidpointRounding.AwayFromZero).ToString("F0", CultureInfo.InvariantCulture);
    }

    private static string ResolvePriceBrushKey(Security security, QuoteField priceField, Dictionary<QuoteField, object> fields, string priceText)
    {
        return ResolveBrushKey(security, priceField, fields, FieldValueColor.PriceOnly, "Brush.TextSecondary", priceText);
    }

    private static string ResolveBrushKey(Security security, QuoteField field, Dictionary<QuoteField, object> fields, FieldValueColor mode, string fallback, string? displayText = null)
    {
        // Any exception from the converter yields the fallback key, so one bad field cannot fail
        // the whole snapshot.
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
        // Missing or bad values, NaN and double.MinValue all come back as NaN. Callers rely on NaN
        // failing every "> 0" test.
        if (!fields.TryGetValue(field, out var value) || value.IsBad())
        {
            return double.NaN;
        }

        var doubleValue = value.ValueAsDouble();
        return double.IsNaN(doubleValue) || doubleValue == double.MinValue
            ? double.NaN
            : doubleValue;
    }

    private static bool CanSubmitOrder(Security security)
    {
        // Order entry is allowed unless SecurityHelper reports the futures order as forbidden; the
        // reason it returns is discarded.
        return !SecurityHelper.IsForbidFutOrder(security, out _);
    }

    /// <summary>
    /// Returns true as soon as any key is a bid or ask price or count field; an empty dictionary
    /// gives false.
    /// </summary>
    internal static bool ContainsOrderBookChange(IReadOnlyDictionary<QuoteField, object> fields)
    {
        foreach (var field in fields.Keys)
        {
            if (OrderBookFields.Contains(field))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// PriceFields and CountFields are in level order, and LevelSequence holds the level for each
    /// display row.
    /// </summary>
    private sealed record BidAskSideDefinition(bool IsAsk, QuoteField[] PriceFields, QuoteField[] CountFields, int[] LevelSequence);

    private static HashSet<QuoteField> CreateOrderBookFields()
    {
        // Collects the 20 price and count fields of both sides so ContainsOrderBookChange can test
        // each key with one lookup.
        var fields = new HashSet<QuoteField>();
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

    private static List<QuoteField> CreateRequestFields()
    {
        var fields = new List<QuoteField>
        {
            QuoteFields.prev_close,
            QuoteFields.pre_settlement,
            QuoteFields.open,
            QuoteFields.stop_brand,
            QuoteFields.transaction_volume,
            QuoteFields.out_volume,
        };
        fields.AddRange(BidSide.PriceFields);
        fields.AddRange(BidSide.CountFields);
        fields.AddRange(AskSide.PriceFields);
        fields.AddRange(AskSide.CountFields);
        return fields;
    }
}
