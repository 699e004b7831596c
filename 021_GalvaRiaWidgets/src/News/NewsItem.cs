namespace GalvaRia.Widgets.News;

/// <summary>资讯台条目</summary>
internal sealed record NewsItem(
    string Id,
    string Title,
    string Url,
    string Source,
    DateTime PublishTime,
    string Category = "")
{
    /// <summary>来源方提供的行业或研究类别。</summary>
    public string Category { get; init; } = Category;

    /// <summary>研究报告资讯的元数据；非研报资讯为空。</summary>
    public ResearchReportMetadata? Research { get; init; }
}
