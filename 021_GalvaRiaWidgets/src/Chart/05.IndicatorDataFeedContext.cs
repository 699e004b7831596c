/*
 * Bundles one chart's security, period and bar buffers for indicator data feeders. It adds a
 * helper that runs an action on the Avalonia UI thread and a flag a feeder can set to ask for a
 * redraw. Each factory fills the typed list that matches its buffer, sets TimeSeriesItems to that
 * same list, and leaves the other typed list null.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Shares the current chart's immutable market frame and UI-affine indicator operations.
/// </summary>
internal sealed class IndicatorDataFeedContext : IIndicatorDataFeedContext
{
    /// <summary>
    /// 1 once RequestRedraw has been called; nothing in this class clears it, so it stays set for
    /// the instance's lifetime.
    /// </summary>
    private int _redrawRequested;

    private IndicatorDataFeedContext(
        Security? security,
        Period? period,
        IReadOnlyList<ITimeSeriesItem>? timeSeriesItems,
        IReadOnlyList<CandleItem>? candles,
        IReadOnlyList<TrendItem>? trendItems)
    {
        Security = security;
        Period = period;
        TimeSeriesItems = timeSeriesItems;
        Candles = candles;
        TrendItems = trendItems;
    }

    /// <summary>
    /// Creates a context from CandleItem buffers.
    /// </summary>
    public static IndicatorDataFeedContext FromCandles(
        Security? security,
        Period? period,
        IReadOnlyList<CandleItem>? candles) =>
        new(security, period, candles, candles, null);

    /// <summary>
    /// Creates a context from TrendItem buffers.
    /// </summary>
    public static IndicatorDataFeedContext FromTrendItems(
        Security? security,
        Period? period,
        IReadOnlyList<TrendItem>? trendItems) =>
        new(security, period, trendItems, null, trendItems);

    /// <summary>
    /// Creates a context from a generic time-series buffer.
    /// </summary>
    public static IndicatorDataFeedContext FromTimeSeries(
        Security? security,
        Period? period,
        IReadOnlyList<ITimeSeriesItem>? timeSeriesItems) =>
        new(security, period, timeSeriesItems, null, null);

    /// <inheritdoc />
    public Security? Security { get; }

    /// <inheritdoc />
    public Period? Period { get; }

    /// <inheritdoc />
    public IReadOnlyList<ITimeSeriesItem>? TimeSeriesItems { get; }

    /// <inheritdoc />
    public IReadOnlyList<CandleItem>? Candles { get; }

    /// <inheritdoc />
    public IReadOnlyList<TrendItem>? TrendItems { get; }

    /// <inheritdoc />
    public async Task InvokeOnUIThreadAsync(Action action, CancellationToken cancellationToken = default)
    {
        // A null action is a no-op, not an error.
        if (action is null)
            return;

        // On the UI thread the action runs inline. Otherwise it is queued through the dispatcher
        // without the token, so it still runs to completion. Cancellation is then only observed
        // afterwards, as an OperationCanceledException.
        cancellationToken.ThrowIfCancellationRequested();
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(action);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <inheritdoc />
    public void RequestRedraw() => Interlocked.Exchange(ref _redrawRequested, 1);

    /// <summary>
    /// The volatile read pairs with the interlocked write, so a thread other than the requester
    /// sees the flag.
    /// </summary>
    public bool IsRedrawRequested => Volatile.Read(in _redrawRequested) != 0;
}
