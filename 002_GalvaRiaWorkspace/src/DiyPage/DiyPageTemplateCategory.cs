namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// 模板选择器左侧分类列表。分类枚举值与 LayoutStorage.Template.Category 字符串一一对应，
/// 通过 CategoryEqualsFilter 辅助函数桥接，避免在数据库层用 CASE 表达式。
/// </summary>
public enum DiyPageTemplateCategory
{
    /// <summary>
    /// All is zero, so an unset category value means All.
    /// </summary>
    All,
    System,
    Mine,
}
