/*
 * Immutable records carry news from page queries to the list display. NewsDisplayItem turns a
 * NewsItem into a display title and a short time text. NewsPageResult reports a page fetch as
 * success or failure, with an optional continuation for the next page. NewsViewUpdate bundles view
 * state with items, insert results and a replace flag.
 */
using System;
using System.Collections.Generic;

using GalvaRia.Widgets.News;

namespace GalvaRia.Widgets.News;

/// <summary>
/// 研究报告展示模型
/// </summary>
internal sealed record ResearchReportMetadata(
    string Institution,
    string Researcher,
    string Rating,
    string RatingChange,
    string Honor);

internal sealed record NewsDisplayItem(string Title, string Url, string PublishTimeText)
{
    public static NewsDisplayItem FromNewsItem(NewsItem item)
    {
        // Years before 1971 give null, so unset times show no text; 5 March 14:07 gives "03/05
        // 14:07" where the culture's date separator is a slash.
        string publishTimeText = item.PublishTime.Year >= 1971 ? item.PublishTime.ToString("MM/dd HH:mm") : null;
        // Category "Market" and title "X" give "【Market】X".
        return new NewsDisplayItem(string.IsNullOrEmpty(item.Category) ? item.Title : "【" + item.Category + "】" + item.Title, item.Url, publishTimeText);
    }
}

/// <summary>
/// 新闻列表页查询结果
/// </summary>
internal sealed record NewsPageResult(
    bool IsSuccess,
    IReadOnlyList<NewsItem> Items,
    bool CanLoadMore,
    string ErrorMessage = null)
{
    /// <summary>
    /// Set only through Success; null means no continuation.
    /// </summary>
    public NewsContinuation Continuation { get; init; }

    public static NewsPageResult Success(
        IReadOnlyList<NewsItem> items,
        bool canLoadMore,
        NewsContinuation continuation = null)
    {
        return new NewsPageResult(true, items, canLoadMore)
        {
            Continuation = continuation
        };
    }

    public static NewsPageResult Failure(string message)
    {
        // A failure carries an empty list rather than null, so callers can enumerate Items without
        // a check.
        return new NewsPageResult(false, Array.Empty<NewsItem>(), false, message);
    }
}

/// <summary>
/// Maps each key to its offset string.
/// </summary>
internal sealed record NewsContinuation(IReadOnlyDictionary<string, string> Offsets);

/// <summary>
/// 新闻视图共享状态
/// </summary>
internal sealed record NewsViewState(string StatusMessage, bool CanLoadMore, bool HasItems);

/// <summary>
/// 页面可直接应用到列表控件上的更新结果
/// </summary>
internal sealed record NewsViewUpdate(
    NewsViewState State,
    bool ReplaceItems,
    IReadOnlyList<NewsItem> Items,
    IReadOnlyList<NewsInsertResult> InsertedItems);
