namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// 模块面板尚未合成市场快照前的临时内容来源。
/// </summary>
public enum DiyPanelContentKind
{
    /// <summary>
    /// 同进程 Avalonia 模块组件页。
    /// </summary>
    Component,

    /// <summary>
    /// 模块 HTML 资源或文本。
    /// </summary>
    Html,

    /// <summary>
    /// 本地 Web 前端组件编译产物。
    /// </summary>
    WebComponent,
}
