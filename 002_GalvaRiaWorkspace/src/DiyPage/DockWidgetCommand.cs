namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 插入 Widget 命令。
    /// </summary>
    /// <param name="TargetNode">目标节点（Panel 或 Splitter）。</param>
    /// <param name="Position">插入位置。</param>
    /// <param name="WidgetKey">Widget 标识。</param>
    /// <param name="Title">面板标题。</param>
    public sealed record DockWidgetCommand(DiyLayoutNode TargetNode, DockPosition Position, string WidgetKey, string Title);
}
