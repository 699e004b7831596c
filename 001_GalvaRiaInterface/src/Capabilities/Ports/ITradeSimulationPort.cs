/*
 * Places a simulated order from a capability request and returns a CapabilityResult. It sits apart
 * from the trade read operations.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities.Trade;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface ITradeSimulationPort
{
    Task<CapabilityResult> PlaceSimulatedOrderAsync(PlaceSimulatedOrderCapabilityRequest request,
        CancellationToken cancellationToken = default);
}
