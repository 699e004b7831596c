/// <summary>
/// Implementations return a value that changes whenever any option affecting the page layout
/// changes.
/// </summary>
public interface IDiyPage
{
    /// <summary>
    /// 获取影响当前页面 XAML 布局的自定义选项整数 Hash 值。
    /// </summary>
    int GetLayoutScopeHashCode();
}
