/*
 * Result of one page query. Success carries items and whether another page may follow. Failure
 * carries a message, with no items and no further pages.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets.News;

/// <summary>
/// 表示一次资讯分页查询的结果及分页状态。
/// </summary>
/// <param name="IsSuccess">是否请求成功。</param>
/// <param name="Items">当前页资讯列表。</param>
/// <param name="CanLoadMore">是否允许继续请求下一页。</param>
/// <param name="ErrorMessage">失败提示。</param>
internal sealed record NewsPageResult(bool IsSuccess, IReadOnlyList<NewsItem> Items, bool CanLoadMore, string? ErrorMessage = null)
{
    public static NewsPageResult Success(IReadOnlyList<NewsItem> items, bool canLoadMore)
    {
        return new NewsPageResult(true, items, canLoadMore);
    }

    public static NewsPageResult Failure(string message)
    {
        // An empty array keeps Items non-null, so callers can enumerate it without checks.
        return new NewsPageResult(false, Array.Empty<NewsItem>(), false, message);
    }
}
