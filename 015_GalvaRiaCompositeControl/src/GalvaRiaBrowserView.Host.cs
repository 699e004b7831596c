using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Native presentation of the view while its host moves it: stacking, hiding and stopping the
/// native web view, and keeping it alive across a synchronous move to another parent.
/// </summary>
public sealed partial class GalvaRiaBrowserView
{
    private int _synchronousHostTransferCount;

    /// <summary>
    /// Stops the page's current load. Without a native adapter there is nothing to stop.
    /// </summary>
    public void StopNavigation()
    {
        if (!_hasNativeAdapterCreated) return;
        try
        {
            _webView.Stop();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogDebug($"GalvaRiaBrowserView.StopNavigation: stop failed, error={ex.Message}");
        }
    }

    /// <summary>
    /// Stacks this view's native web view just above main's. True when it is (or already was)
    /// above; off macOS native views need no reordering and the answer is true.
    /// </summary>
    public bool TryPlaceNativeViewAbove(GalvaRiaBrowserView main)
        => !ReferenceEquals(this, main) && GalvaRiaNativeWebViewHelper.TryPlaceAbove(_webView, main._webView);

    /// <summary>
    /// Hides (true) or shows again (false) the native web view while the control keeps its place,
    /// so Avalonia content drawn over it (such as a screenshot) is not covered.
    /// </summary>
    public void SetNativePresentationSuppressed(bool suppressed)
        => GalvaRiaNativeWebViewHelper.SetNativeViewVisible(_webView, !suppressed);

    /// <summary>
    /// Marks a move of this view from one parent to another within one UI-thread turn. Until the
    /// returned token is disposed, detaching keeps the adapter, bridge and document. A view left
    /// detached when the last token is disposed is torn down as a normal detach would.
    /// </summary>
    public IDisposable BeginSynchronousHostTransfer()
    {
        Dispatcher.UIThread.VerifyAccess();
        _synchronousHostTransferCount++;
        return new SynchronousHostTransfer(this);
    }

    private void EndSynchronousHostTransfer()
    {
        if (_synchronousHostTransferCount <= 0 || --_synchronousHostTransferCount > 0) return;
        if (!this.IsAttachedToVisualTree())
        {
            OnDetachedFromVisualTree(this, null!);
        }
    }

    private sealed class SynchronousHostTransfer(GalvaRiaBrowserView owner) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            owner.EndSynchronousHostTransfer();
        }
    }
}
