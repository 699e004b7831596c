/*
 * Maps each page kind to its displayed title and says whether the header gets a search box. Title
 * throws ArgumentOutOfRangeException for any value outside the listed kinds, and HasSearch returns
 * true for every kind.
 */
namespace GalvaRia.Product.Pages.Feature;

public static class AiFeaturePageKinds
{
    public static string Title(AiFeaturePageKind kind) => kind switch
    {
        AiFeaturePageKind.Catalog => "商城",
        AiFeaturePageKind.Documents => "文件",
        AiFeaturePageKind.Tasks => "自动任务",
        AiFeaturePageKind.Projects => "项目",
        AiFeaturePageKind.Backtest => "量化回测",
        AiFeaturePageKind.News => "资讯",
        AiFeaturePageKind.Funds => "基金/ETF",
        AiFeaturePageKind.Feedback => "反馈",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>所有 AI 功能页标题右侧均带搜索。</summary>
    public static bool HasSearch(AiFeaturePageKind kind) => true;
}
