/*
 * Async lookup of one news page for a security by page number and page size; the optional
 * continuation defaults to null.
 */
using GalvaRia.Model;
using GalvaRia.Http;
using GalvaRia.Util;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.News;

internal interface INewsService
{
    Task<NewsPageResult> QueryAsync(Security security, int page, int pageSize, CancellationToken cancellationToken, NewsContinuation continuation = null);
}
