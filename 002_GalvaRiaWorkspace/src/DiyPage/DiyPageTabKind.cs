namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// Origin 上页签的固定职责。
/// </summary>
internal enum DiyPageTabKind
{
    /// <summary>
    /// 用户个人 workspace 页面。
    /// </summary>
    Workspace,

    /// <summary>
    /// 固定模板中心页面。
    /// </summary>
    TemplateSelector,

    /// <summary>
    /// Declared last, so Workspace stays zero and the default tab kind.
    /// </summary>
    ContentHost,
}
