/*
 * Converts a normalized snapshot into five ask rows and five bid rows. Each row gets a progress
 * ratio that scales its count against the largest visible positive count found on either side, so
 * bars on both sides share one scale.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.BidAsk;

/// <summary>
/// 盘口面板绑定数据。
/// </summary>
internal sealed record BidAskBoardViewData(
    IReadOnlyList<BidAskLevelViewData> AskRows,
    IReadOnlyList<BidAskLevelViewData> BidRows)
{
    /// <summary>
    /// 将归一化快照转换为面板绑定数据。
    /// </summary>
    public static BidAskBoardViewData FromSnapshot(BidAskBoardSnapshot snapshot)
    {
        // Both sides are fixed at five rows, read from the snapshot at indexes 0 to 4.
        var askSnapshots = new BidAskLevelSnapshot[5];
        var bidSnapshots = new BidAskLevelSnapshot[5];
        var askRows = new BidAskLevelViewData[5];
        var bidRows = new BidAskLevelViewData[5];

        for (var index = 0; index < askSnapshots.Length; ++index)
        {
            askSnapshots[index] = snapshot.GetAskRow(index);
            bidSnapshots[index] = snapshot.GetBidRow(index);
        }

        var maxVisibleCount = ResolveMaxVisibleCount(askSnapshots, bidSnapshots);
        for (var index = 0; index < askRows.Length; ++index)
        {
            askRows[index] = BidAskLevelViewData.FromSnapshot(askSnapshots[index], ResolveProgressRatio(askSnapshots[index], maxVisibleCount));
            bidRows[index] = BidAskLevelViewData.FromSnapshot(bidSnapshots[index], ResolveProgressRatio(bidSnapshots[index], maxVisibleCount));
        }

        return new BidAskBoardViewData(askRows, bidRows);
    }

    private static double ResolveMaxVisibleCount(
        BidAskLevelSnapshot[] askSnapshots,
        BidAskLevelSnapshot[] bidSnapshots)
    {
        // Starting at zero means that if no row is both visible and positive, the result stays 0,
        // and ResolveProgressRatio then returns 0 for every row.
        var maxVisibleCount = 0.0d;
        for (var index = 0; index < askSnapshots.Length; ++index)
        {
            maxVisibleCount = Math.Max(maxVisibleCount, GetVisibleCountValue(askSnapshots[index]));
            maxVisibleCount = Math.Max(maxVisibleCount, GetVisibleCountValue(bidSnapshots[index]));
        }

        return maxVisibleCount;
    }

    private static double GetVisibleCountValue(BidAskLevelSnapshot snapshot)
    {
        return snapshot.IsVisible && snapshot.CountValue > 0.0d ? snapshot.CountValue : 0.0d;
    }

    private static double ResolveProgressRatio(
        BidAskLevelSnapshot snapshot,
        double maxVisibleCount)
    {
        // Hidden rows, non-positive counts and an all-zero board produce an empty bar rather than
        // a division by zero.
        if (!snapshot.IsVisible || snapshot.CountValue <= 0.0d || maxVisibleCount <= 0.0d)
        {
            return 0.0d;
        }

        // For example, a count of 30 against a maximum of 120 gives 0.25, and the row holding the
        // maximum gets 1.
        return Math.Clamp(snapshot.CountValue / maxVisibleCount, 0.0d, 1.0d);
    }
}
