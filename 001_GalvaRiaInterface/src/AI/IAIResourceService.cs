/*
 * Lists AI resource descriptors synchronously and reads one resource's content by URI
 * asynchronously. Both calls take a cancellation token.
 */
namespace GalvaRia.Interface.AI;

public interface IAIResourceService
{
    Task<AIResourceContent> ReadResourceAsync(
        string resourceUri,
        CancellationToken cancellationToken = default);

    IReadOnlyList<AIResourceDescriptor> ListResources(CancellationToken cancellationToken = default);
}
