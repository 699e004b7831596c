/*
 * Runs a news search query object and returns its result asynchronously.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface INewsSearchPort
{
    Task<NewsSearchResult> SearchAsync(
        NewsSearchQuery query,
        CancellationToken cancellationToken = default);
}
