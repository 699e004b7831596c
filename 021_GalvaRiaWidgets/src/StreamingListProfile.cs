/*
 * Abstract per-list strategy whose subclasses turn items into rows and build column layouts. The
 * defaults for state capture, restore and reply normalization return a placeholder object, do
 * nothing, and yield no items.
 */
using GalvaRia.Widgets.TradeHistory;

namespace GalvaRia.Widgets;

internal abstract class StreamingListProfile<TReply, TItem, TRow, TLayout>
{
    public abstract TRow CreateRow(TItem item, StreamingListBase.KeyAction action, string priceFormat, double preClose);

    public abstract TLayout BuildColumnLayout(double availableWidth, bool isMultiStockPage, WidgetMode mode);

    public virtual object CaptureState()
    {
        return new object();
    }

    public virtual void RestoreState(object state)
    {
    }

    public virtual IEnumerable<TItem> NormalizeReply(TReply reply, StreamingListBase.KeyAction action, int requestCount)
    {
        return Enumerable.Empty<TItem>();
    }
}
