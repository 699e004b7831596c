/*
 * Values start at 1, so default(MiniAssistSegment), which is 0, matches no named segment.
 */
namespace GalvaRia.Workspace.MiniAssist;
public enum MiniAssistSegment
{
    StockWatchList = 1,
    Positions = 2
}
