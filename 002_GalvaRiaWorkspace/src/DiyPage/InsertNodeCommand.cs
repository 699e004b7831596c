namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 将已有节点插入到目标节点指定方位的命令。
    /// </summary>
    /// <param name="TargetNode">目标节点（Panel 或 Splitter）。</param>
    /// <param name="Position">插入方位。</param>
    /// <param name="NodeToInsert">要插入的节点。</param>
    public sealed record InsertNodeCommand(DiyLayoutNode TargetNode, DockPosition Position, DiyLayoutNode NodeToInsert);
}
