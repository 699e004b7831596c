/*
 * Wraps one ListViewportController that is created with the wrapper, and forwards each call to it
 * with the same arguments, returning its result unchanged. Because that one instance is reused for
 * the wrapper's lifetime, whatever CaptureManualAnchor or ResetToLatest records stays available to
 * later calls on the same wrapper.
 */
namespace GalvaRia.Widgets
{
    internal sealed class TradeHistoryViewportController
    {
        /// <summary>
        /// There is a single instance per wrapper, and replacing it would drop any state it holds.
        /// </summary>
        private readonly ListViewportController _innerController = new();

        public void ResetToLatest()
        {
            _innerController.ResetToLatest();
        }

        public bool IsShowingLatest(
            int currentFirstIndex,
            int sourceCount,
            int visibleRowCount)
        {
            return _innerController.IsShowingLatest(currentFirstIndex, sourceCount, visibleRowCount);
        }

        public void CaptureManualAnchor(
            int currentFirstIndex,
            int sourceCount,
            int visibleRowCount)
        {
            _innerController.CaptureManualAnchor(currentFirstIndex, sourceCount, visibleRowCount);
        }

        public int ResolveFirstIndex(
            int currentFirstIndex,
            int sourceCount,
            int visibleRowCount)
        {
            return _innerController.ResolveFirstIndex(currentFirstIndex, sourceCount, visibleRowCount);
        }

        public int MoveToLatest(int sourceCount, int visibleRowCount)
        {
            return _innerController.MoveToLatest(sourceCount, visibleRowCount);
        }

        public int MoveManualBy(
            int currentFirstIndex,
            int delta,
            int sourceCount,
            int visibleRowCount)
        {
            return _innerController.MoveManualBy(currentFirstIndex, delta, sourceCount, visibleRowCount);
        }
    }
}
