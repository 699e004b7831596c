/*
 * Picks how many order-book levels fit a given height and derives the row height and font scale
 * from that count, returned as one immutable value.
 */
using System;

namespace GalvaRia.Widgets.BidAsk;

/// <summary>
/// 盘口面板布局指标。
/// </summary>
internal readonly record struct BidAskBoardMetrics(
    int VisibleLevels,
    double RowHeight,
    double FontScale,
    double SeparatorHeight)
{
    private const double MinReadableRowHeight = 16.0d;
    private const double ExpandReadableRowHeight = 18.0d;

    /// <summary>
    /// 根据用户授权层数和可用高度解析布局。
    /// </summary>
    public static BidAskBoardMetrics Resolve(
        double availableHeight,
        int maxVisibleLevels,
        int? preferredVisibleLevels = null)
    {
        var maxLevelCount = Math.Clamp(maxVisibleLevels, 1, 5);
        const double separatorHeight = 0.0d;
        var listHeight = Math.Max(0.0d, availableHeight - separatorHeight);
        var visibleLevels = Math.Clamp(preferredVisibleLevels ?? maxLevelCount, 1, maxLevelCount);

        // Drop levels until each row gets at least 16; for example, height 50 with 5 levels falls
        // to 3 levels at 16.67 each.
        while (visibleLevels > 1 && listHeight / visibleLevels < MinReadableRowHeight)
        {
            --visibleLevels;
        }

        // Then add levels, even past the preferred count, while one more row would still get 18;
        // height 100 with preferred 3 grows to 5 levels at 20 each.
        while (visibleLevels < maxLevelCount && listHeight / (visibleLevels + 1.0d) >= ExpandReadableRowHeight)
        {
            ++visibleLevels;
        }

        var rowHeight = Math.Max(1.0d, listHeight / visibleLevels);
        var fontScale = Math.Clamp(rowHeight / 22.0d, 0.72d, 1.35d);

        return new BidAskBoardMetrics(visibleLevels, rowHeight, fontScale, separatorHeight);
    }
}
