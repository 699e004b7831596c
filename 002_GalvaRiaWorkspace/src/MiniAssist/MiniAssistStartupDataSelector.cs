/*
 * Picks the startup segment from per-segment content counts. The preferred segment is kept when it
 * has content. Otherwise the first non-empty segment in the order futures, stock, positions is
 * used. When all are empty, the preferred segment is returned anyway.
 */
namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 将登录后恢复的启动数据映射为悬浮条初始页签。
/// </summary>
public static class MiniAssistStartupDataSelector
{
    public static bool HasAnyContent(int futuresCount, int stockCount, int positionCount)
    {
        return futuresCount > 0 || stockCount > 0 || positionCount > 0;
    }

    public static MiniAssistSegment ResolveInitialSegment(
        MiniAssistSegment preferredSegment,
        int futuresCount,
        int stockCount,
        int positionCount)
    {
        if (GetCount(preferredSegment, futuresCount, stockCount, positionCount) > 0)
        {
            // For example, with preferred Positions and counts (3, 0, 2), Positions is kept.
            return preferredSegment;
        }

        if (futuresCount > 0)
        {
            return MiniAssistSegment.FuturesWatchList;
        }

        if (stockCount > 0)
        {
            return MiniAssistSegment.StockWatchList;
        }

        // All counts zero returns the preferred segment even though it is empty.
        return positionCount > 0 ? MiniAssistSegment.Positions : preferredSegment;
    }

    private static int GetCount(
        MiniAssistSegment segment,
        int futuresCount,
        int stockCount,
        int positionCount)
    {
        // Unknown segments count as empty, so the fallback order decides.
        return segment switch
        {
            MiniAssistSegment.FuturesWatchList => futuresCount,
            MiniAssistSegment.StockWatchList => stockCount,
            MiniAssistSegment.Positions => positionCount,
            _ => 0
        };
    }
}
