/*
 * Builds text-only rows for the news list from service records. It formats date and time when the
 * publish time is plausible and shows dashes otherwise. It picks a source label from the record or
 * from the link's host.
 */
namespace GalvaRia.Widgets.News;

/// <summary>
/// 表示可直接绑定到资讯列表的文本化展示项。
/// 资讯卡片优先使用月日和时分两列，缺少发布时间时退回左右两列。
/// </summary>
/// <param name="Title">资讯标题。</param>
/// <param name="Url">跳转链接。</param>
/// <param name="PublishDateText">资讯日期。</param>
/// <param name="PublishTimeText">分信息时间。</param>
/// <param name="SourceText">资讯来源。</param>
/// <param name="HasPublishTime">是否包含发布时间。</param>
internal sealed record NewsDisplayItem(string Title, string Url, string PublishDateText, string PublishTimeText, string SourceText, bool HasPublishTime)
{
    public static NewsDisplayItem FromNewsItem(NewsItem item)
    {
        // Any time before 1971, including the default DateTime, counts as missing.
        bool hasPublishTime = item.PublishTime.Year >= 1971;
        return new NewsDisplayItem(
            item.Title,
            item.Url,
            hasPublishTime ? item.PublishTime.ToString("MM/dd") : "--",
            hasPublishTime ? item.PublishTime.ToString("HH:mm") : "--:--",
            ResolveSourceText(item.Source, item.Url),
            hasPublishTime);
    }

    /// <summary>
    /// 新闻列表的来源列优先展示真实来源。
    /// 来源为空时退到链接域名并移除 www.，仍然没有再退回通用标签。
    /// </summary>
    private static string ResolveSourceText(string source, string url)
    {
        if (!string.IsNullOrWhiteSpace(source))
            return source.Trim();

        // Relative or unparsable links fall back to the generic label.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || string.IsNullOrWhiteSpace(uri.Host))
            return "资讯";

        return uri.Host.Replace("www.", string.Empty, StringComparison.OrdinalIgnoreCase);
    }
}
