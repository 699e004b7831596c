namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 将已有节点插入到 Splitter 末尾子节点的命令。
    /// </summary>
    /// <param name="SplitNode">目标 Splitter。</param>
    /// <param name="NodeToInsert">要插入的节点。</param>
    public sealed record InsertNodeToSplitterCommand(DiyLayoutNode SplitNode, DiyLayoutNode NodeToInsert);
}
