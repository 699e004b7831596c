/*
 * A capability exposes a descriptor, the request type it expects, and an untyped ExecuteAsync. The
 * generic form adds a typed ExecuteAsync that hides the untyped one with new.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities;

public interface IClientCapability
{
    CapabilityDescriptor Descriptor { get; }

    Type RequestType { get; }

    Task<CapabilityResult> ExecuteAsync(object request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default);
}

public interface IClientCapability<in TRequest> : IClientCapability
{
    /// <summary>
    /// TRequest is contravariant (in), so an IClientCapability of object can be used where one of a
    /// more specific request type is expected.
    /// </summary>
    new Task<CapabilityResult> ExecuteAsync(TRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default);
}
