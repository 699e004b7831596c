/*
 * Immutable snapshots describe a five-level bid/ask board: ask rows run from level 5 down to level
 * 1, bid rows from level 1 up to 5, and a buy/sell summary sits alongside them. CreatePlaceholder
 * builds a full board of "--" rows for use before quotes arrive, and marks rows beyond
 * visibleLevels as hidden. Row lookups never throw: an out-of-range index yields a hidden
 * placeholder with the level number that row would have.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Widgets.BidAsk;

internal sealed record BidAskBoardSnapshot(
    Security Security,
    IReadOnlyList<BidAskLevelSnapshot> AskLevels,
    IReadOnlyList<BidAskLevelSnapshot> BidLevels,
    BidAskSummarySnapshot SummarySnapshot,
    double ReferencePrice,
    bool CanSubmitOrder,
    int VisibleLevels)
{
    public static readonly BidAskBoardSnapshot Empty = new(
        Security.BadSecurity,
        Array.Empty<BidAskLevelSnapshot>(),
        Array.Empty<BidAskLevelSnapshot>(),
        BidAskSummarySnapshot.Empty,
        double.NaN,
        false,
        0);

    /// <summary>
    /// HasContent needs a real security and at least one row on each side. Placeholder boards pass
    /// this check because they hold five rows per side.
    /// </summary>
    public bool HasContent => !Security.IsNullOrBad(Security) && AskLevels.Count > 0 && BidLevels.Count > 0;

    /// <summary>
    /// BestAsk is the last ask row (index 4) because asks are stored level 5 first. In a
    /// placeholder board that row is level 1.
    /// </summary>
    public BidAskLevelSnapshot BestAsk => GetAskRow(5 - 1);

    public BidAskLevelSnapshot BestBid => GetBidRow(0);

    public static BidAskBoardSnapshot CreatePlaceholder(
        Security security,
        int visibleLevels,
        bool canSubmitOrder,
        double referencePrice)
    {
        var askLevels = new List<BidAskLevelSnapshot>(5);
        var bidLevels = new List<BidAskLevelSnapshot>(5);
        // Asks are added from level 5 down to 1, so index 0 is level 5 and index 4 is level 1.
        // GetAskRow's fallback level, 5 - rowIndex, follows this same order.
        for (var level = 5; level >= 1; level--)
        {
            askLevels.Add(BidAskLevelSnapshot.Placeholder(level, true, level <= visibleLevels));
        }

        for (var level = 1; level <= 5; level++)
        {
            bidLevels.Add(BidAskLevelSnapshot.Placeholder(level, false, level <= visibleLevels));
        }

        return new BidAskBoardSnapshot(
            security,
            askLevels,
            bidLevels,
            BidAskSummarySnapshot.Empty,
            referencePrice,
            canSubmitOrder,
            visibleLevels);
    }

    public BidAskLevelSnapshot GetAskRow(int rowIndex)
        => GetLevelOrPlaceholder(AskLevels, rowIndex, 5 - rowIndex, true);

    public BidAskLevelSnapshot GetBidRow(int rowIndex)
        => GetLevelOrPlaceholder(BidLevels, rowIndex, rowIndex + 1, false);

    private static BidAskLevelSnapshot GetLevelOrPlaceholder(
        IReadOnlyList<BidAskLevelSnapshot> levels,
        int rowIndex,
        int fallbackLevel,
        bool isAsk)
    {
        // The unsigned cast also rejects negative indices in the same comparison, because -1
        // becomes a huge value and fails the check. For example, rowIndex 3 on an empty ask list
        // returns a hidden placeholder for ask level 2.
        if ((uint)rowIndex < (uint)levels.Count)
        {
            return levels[rowIndex];
        }

        return BidAskLevelSnapshot.Placeholder(fallbackLevel, isAsk, false);
    }
}

internal readonly record struct BidAskSummarySnapshot(
    double BuyVolume,
    double SellVolume,
    bool HasDistributionVolume)
{
    public static BidAskSummarySnapshot Empty => new(0.0d, 0.0d, false);
}

internal readonly record struct BidAskLevelSnapshot(
    int Level,
    bool IsAsk,
    bool IsVisible,
    string LevelText,
    string PriceText,
    string CountText,
    string DiffText,
    string PriceBrushKey,
    string CountBrushKey,
    string DiffBrushKey,
    double PriceValue,
    double CountValue,
    bool IsPrimaryLevel,
    bool CanSubmitOrder)
{
    /// <summary>
    /// A level counts as quoted only if both its price and its count are positive. NaN placeholder
    /// values and zero volumes both compare false here, so those rows read as placeholders.
    /// </summary>
    public bool HasQuote => PriceValue > 0.0d && CountValue > 0.0d;

    public bool IsPlaceholder => !HasQuote;

    /// <summary>
    /// The placeholder label joins the side character to the level number. Level 1 is flagged as
    /// primary, and order submission is always disabled on a placeholder.
    /// </summary>
    public static BidAskLevelSnapshot Placeholder(int level, bool isAsk, bool isVisible)
        => new(
            level,
            isAsk,
            isVisible,
            (isAsk ? "卖" : "买") + level.ToString(),
            "--",
            "--",
            string.Empty,
            "Brush.TextSecondary",
            "Brush.TextSecondary",
            "Brush.TextSecondary",
            double.NaN,
            double.NaN,
            level == 1,
            false);
}
