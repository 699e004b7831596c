/*
 * Receives real-time ticks as a latest price paired with a reference price.
 */
namespace GalvaRia.Interface.Selection;

/// <summary>
/// 实时走势接收端。
/// </summary>
public interface IRealtimeTrendSink
{
    void OnRealtimeTick(double latestPrice, double referencePrice);
}
