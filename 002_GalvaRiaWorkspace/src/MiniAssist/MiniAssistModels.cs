/*
 * Enums naming three list segments and three account connection states for positions.
 */
namespace GalvaRia.Workspace.MiniAssist
{
    public enum MiniAssistSegment
    {
        FuturesWatchList,
        StockWatchList,
        Positions
    }

    internal enum MiniAssistPositionAccountState
    {
        Connected,
        NoAccount,
        Disconnected
    }
}
