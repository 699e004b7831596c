/*
 * Async paged news query for a security, cancellable by token.
 */
using GalvaRia.Model;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.News;

internal interface INewsService
{
    Task<NewsPageResult> QueryAsync(Security security, int page, int pageSize, CancellationToken cancellationToken);
}
