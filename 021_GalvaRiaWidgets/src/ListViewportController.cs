/*
 * Tracks which row is first in a list viewport, either following the newest rows (Latest mode) or
 * holding a stored anchor (Manual mode). Callers pass the current first index, item count and
 * visible row count on every call. ResolveFirstIndex turns the mode into an index and re-clamps
 * the stored anchor as counts change. MoveManualBy and MoveToLatest switch the mode and return the
 * new index.
 */
namespace GalvaRia.Widgets;

internal sealed class ListViewportController
{
    private enum ViewportMode
    {
        Latest,
        Manual,
    }

    private ViewportMode _mode = ViewportMode.Latest;
    private int _manualFirstIndex;

    public void ResetToLatest()
    {
        _mode = ViewportMode.Latest;
        _manualFirstIndex = 0;
    }

    public bool IsShowingLatest(int currentFirstIndex, int sourceCount, int visibleRowCount)
    {
        // Latest mode, or a viewport with no rows, always counts as showing the latest.
        if (_mode == ViewportMode.Latest || visibleRowCount <= 0)
        {
            return true;
        }

        // In Manual mode the view is at the latest when the whole list fits or the index has
        // reached the last full page. For example, 100 items with 20 rows gives a latest first
        // index of 80, so an index of 80 or more returns true.
        return sourceCount <= visibleRowCount || currentFirstIndex >= GetLatestFirstIndex(sourceCount, visibleRowCount);
    }

    public void CaptureManualAnchor(int currentFirstIndex, int sourceCount, int visibleRowCount)
    {
        _mode = ViewportMode.Manual;
        _manualFirstIndex = ClampFirstIndex(currentFirstIndex, sourceCount, visibleRowCount);
    }

    public int ResolveFirstIndex(int currentFirstIndex, int sourceCount, int visibleRowCount)
    {
        if (sourceCount <= 0 || visibleRowCount <= 0)
        {
            return 0;
        }

        if (_mode == ViewportMode.Latest)
        {
            return GetLatestFirstIndex(sourceCount, visibleRowCount);
        }

        // The anchor is re-clamped on each resolve so a shrinking list keeps it in range. For
        // example, anchor 90 with 50 items and 20 rows becomes 30, and that value is stored back.
        _manualFirstIndex = ClampFirstIndex(_manualFirstIndex, sourceCount, visibleRowCount);
        return _manualFirstIndex;
    }

    public int MoveToLatest(int sourceCount, int visibleRowCount)
    {
        ResetToLatest();
        return ResolveFirstIndex(0, sourceCount, visibleRowCount);
    }

    public int MoveManualBy(int currentFirstIndex, int delta, int sourceCount, int visibleRowCount)
    {
        CaptureManualAnchor(currentFirstIndex, sourceCount, visibleRowCount);
        // For example, current index 10 with delta -15 is clamped to 0.
        _manualFirstIndex = ClampFirstIndex(_manualFirstIndex + delta, sourceCount, visibleRowCount);
        return _manualFirstIndex;
    }

    private static int GetLatestFirstIndex(int sourceCount, int visibleRowCount)
    {
        // The count minus the rows, floored at 0: 100 items and 20 rows give 80, and 5 items with
        // 20 rows give 0.
        return sourceCount <= 0 || visibleRowCount <= 0 ? 0 : Math.Max(0, sourceCount - visibleRowCount);
    }

    private static int ClampFirstIndex(int firstIndex, int sourceCount, int visibleRowCount)
    {
        if (sourceCount <= 0 || visibleRowCount <= 0)
        {
            return 0;
        }

        var maxFirstIndex = Math.Max(0, sourceCount - visibleRowCount);
        return Math.Max(0, Math.Min(firstIndex, maxFirstIndex));
    }
}
