/*
 * Runs a capability chosen by string id, given an untyped request object and an execution context,
 * and returns its result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities;

public interface ICapabilityInvoker
{
    Task<CapabilityResult> InvokeAsync(string capabilityId,
        object request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default);
}
