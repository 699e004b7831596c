namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 删除 Panel 命令。
    /// </summary>
    /// <param name="Node">要删除的面板节点。</param>
    public sealed record RemovePanelCommand(DiyLayoutNode Node);
}
