namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// Origin 模板卡片来源，固定排序为空模板、系统模板、我的模板。
/// </summary>
public enum DiyPageTemplateSource
{
    /// <summary>
    /// Declared in the documented card order: blank, then system, then user templates.
    /// </summary>
    Blank,
    System,
    User,
}
