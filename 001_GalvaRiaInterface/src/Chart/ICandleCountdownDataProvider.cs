/*
 * Interface that exposes the time of the last raw candle.
 */
namespace GalvaRia.Interface.Chart;

public interface ICandleCountdownDataProvider
{
    DateTime LastRawCandleTime { get; }
}
