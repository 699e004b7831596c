using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.AI;

/// <summary>
/// Reads and lists the resources the assistant can reference by URI.
/// </summary>
public interface IAIResourceService
{
    Task<AIResourceContent> ReadResourceAsync(string resourceUri, CancellationToken cancellationToken = default);

    /// <summary>
    /// Listing is synchronous even though it accepts a cancellation token.
    /// </summary>
    IReadOnlyList<AIResourceDescriptor> ListResources(CancellationToken cancellationToken = default);
}
