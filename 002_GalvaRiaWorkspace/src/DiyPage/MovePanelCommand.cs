namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 移动 Panel 命令。
    /// </summary>
    /// <param name="SourceNode">源 Panel 节点（被拖拽的节点）。</param>
    /// <param name="TargetNode">目标节点（Panel 或 Splitter）。</param>
    /// <param name="Position">相对于目标的停靠位置。</param>
    public sealed record MovePanelCommand(DiyLayoutNode SourceNode, DiyLayoutNode TargetNode, DockPosition Position);
}
