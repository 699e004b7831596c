/*
 * Accumulates volume, open interest, turnover and open-interest change over option rows, with call
 * and put sides kept apart. The totals are then used for put/call ratios.
 */
namespace GalvaRia.Business.Options;

internal sealed class OptionOverviewTotals
{
    private double _volume, _openInterest;
    internal int Count { get; private set; }
    internal double Volume => _volume;
    internal double OpenInterest => _openInterest;
    internal double CallVolume { get; private set; }
    internal double PutVolume { get; private set; }
    internal double CallOpenInterest { get; private set; }
    internal double PutOpenInterest { get; private set; }
    private double _turnover, _change;
    internal double Turnover => _turnover;
    internal double OpenInterestChange => _change;
    /// <summary>
    /// This is null when there is no call volume. For example, put 300 against call 200 gives 1.5.
    /// </summary>
    internal double? VolumePcr =>
        CallVolume > 0 ? PutVolume / CallVolume : null;
    internal double? OpenInterestPcr =>
        CallOpenInterest > 0 ? PutOpenInterest / CallOpenInterest : null;

    internal void Add(double? volume, double? position, double? turnover,
        double? previousPosition, string side)
    {
        // Negative, NaN or infinite inputs become null and add nothing.
        volume = NonNegative(volume);
        position = NonNegative(position);
        turnover = NonNegative(turnover);
        previousPosition = NonNegative(previousPosition);
        // Count goes up for every row, even one whose values are all invalid.
        Count++;
        _volume += volume ?? 0;
        _openInterest += position ?? 0;
        _turnover += turnover ?? 0;
        // The change needs both positions. For example, 120 now against 100 before adds 20.
        _change += position is { } now && previousPosition is { } prior
            ? now - prior
            : 0;
        // The side must match exactly; any other side adds to the totals only.
        if (side == "call")
        {
            CallVolume += volume ?? 0;
            CallOpenInterest += position ?? 0;
        }
        else if (side == "put")
        {
            PutVolume += volume ?? 0;
            PutOpenInterest += position ?? 0;
        }
    }

    internal static double? NonNegative(double? value)
    {
        return value is >= 0 && double.IsFinite(value.Value)
            ? value
            : null;
    }
}
