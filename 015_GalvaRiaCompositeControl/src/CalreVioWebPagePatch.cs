namespace GalvaRia.CompositeControl;

/// <summary>内嵌 WebView 页面补丁契约：按 URL 匹配页面，并在导航边界提供要注入的 JavaScript。</summary>
/// <remarks>
/// 宿主在文档开始与导航完成两个时机分别取脚本执行。
/// 两个钩子默认返回空串，故不要求实现方为每个钩子都提供非空逻辑。
/// </remarks>
public interface CalreVioWebPagePatch
{
    /// <summary>
    /// Identifies the patch; the implementations here use fixed dotted names.
    /// </summary>
    string Name
    {
        get;
    }

    /// <summary>
    /// Called with null as well; every implementation here returns false for null.
    /// </summary>
    bool Matches(Uri? uri);

    /// <summary>文档开始时注入的脚本，早于页面自身脚本执行。</summary>
    public string BuildDocumentStartScript() => string.Empty;

    /// <summary>导航完成后注入的脚本，适合 DOM 操作。</summary>
    public string BuildNavigationCompletedScript() => string.Empty;
}
