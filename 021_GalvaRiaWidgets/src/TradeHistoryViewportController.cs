/*
 * Passes every viewport call unchanged to one private ListViewportController, so all calls share
 * that controller's state. Callers give the current first visible index, the number of source
 * items and the number of rows that fit, and get back first indexes to use.
 */
namespace GalvaRia.Widgets;

internal sealed class TradeHistoryViewportController
{
    /// <summary>
    /// A single instance lives for the life of this wrapper, so state from CaptureManualAnchor or
    /// ResetToLatest carries into later resolve and move calls.
    /// </summary>
    private readonly ListViewportController _innerController = new();

    public void ResetToLatest()
    {
        _innerController.ResetToLatest();
    }

    public bool IsShowingLatest(int currentFirstIndex, int sourceCount, int visibleRowCount)
    {
        return _innerController.IsShowingLatest(currentFirstIndex, sourceCount, visibleRowCount);
    }

    public void CaptureManualAnchor(int currentFirstIndex, int sourceCount, int visibleRowCount)
    {
        _innerController.CaptureManualAnchor(currentFirstIndex, sourceCount, visibleRowCount);
    }

    public int ResolveFirstIndex(int currentFirstIndex, int sourceCount, int visibleRowCount)
    {
        return _innerController.ResolveFirstIndex(currentFirstIndex, sourceCount, visibleRowCount);
    }

    public int MoveToLatest(int sourceCount, int visibleRowCount)
    {
        return _innerController.MoveToLatest(sourceCount, visibleRowCount);
    }

    public int MoveManualBy(int currentFirstIndex, int delta, int sourceCount, int visibleRowCount)
    {
        return _innerController.MoveManualBy(currentFirstIndex, delta, sourceCount, visibleRowCount);
    }
}
