/*
 * Tests a Counter asynchronously, reporting connect results through an (int, int, bool) callback.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ITradeGatewaySpeedTestService
{
    Task TestAsync(Counter counter, Action<int, int, bool> connectResultCallback);
}
