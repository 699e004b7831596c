/*
 * Folds scroll preview and repaint requests into at most one pending frame. QueuePreview
 * overwrites the target begin order, so only the latest wins, and QueueRepaint sets a flag. Each
 * returns true only for the call that moves from no frame to a scheduled one, telling the caller
 * to schedule it. TakeFrame clears the scheduled flag and hands back the pending work, resetting
 * it.
 */
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;


namespace GalvaRia.Widgets.SecurityPaintGrid
{
    internal readonly struct ScrollRenderFrameWork
    {
        internal ScrollRenderFrameWork(int targetOrderBegin, bool repaintRequested)
        {
            TargetOrderBegin = targetOrderBegin;
            RepaintRequested = repaintRequested;
        }

        internal int TargetOrderBegin { get; }

        internal bool RepaintRequested { get; }

        /// <summary>
        /// -1 is the pending value for no preview target, so any negative begin means none.
        /// </summary>
        internal bool HasPreviewTarget => TargetOrderBegin >= 0;
    }

    internal sealed class ScrollRenderFrameScheduler
    {
        private int _pendingOrderBegin = -1;
        private bool _repaintRequested;
        private bool _frameScheduled;

        internal bool QueuePreview(int targetOrderBegin)
        {
            _pendingOrderBegin = targetOrderBegin;
            return EnsureFrameScheduled();
        }

        internal bool QueueRepaint()
        {
            _repaintRequested = true;
            return EnsureFrameScheduled();
        }

        internal ScrollRenderFrameWork TakeFrame()
        {
            // Cleared first, so a request queued after the take schedules a new frame.
            _frameScheduled = false;
            var work = new ScrollRenderFrameWork(_pendingOrderBegin, _repaintRequested);
            _pendingOrderBegin = -1;
            _repaintRequested = false;
            return work;
        }

        internal void ConsumePendingRepaint()
        {
            // Drops only the repaint; the preview target and the scheduled flag are kept.
            _repaintRequested = false;
        }

        internal void ResetPendingWork()
        {
            _pendingOrderBegin = -1;
            _repaintRequested = false;
            // Also clears the scheduled flag, so the next queue call returns true again.
            _frameScheduled = false;
        }

        private bool EnsureFrameScheduled()
        {
            if (_frameScheduled)
            {
                return false;
            }

            _frameScheduled = true;
            return true;
        }
    }
}
