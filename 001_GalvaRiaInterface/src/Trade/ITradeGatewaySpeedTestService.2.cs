/*
 * Tests a Counter asynchronously, reporting results through an (int, int, bool) callback.
 */
using GalvaRia.Model;
using System;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

public interface ITradeGatewaySpeedTestService
{
    Task TestAsync(Counter counter, Action<int, int, bool> connectResultCallback);
}
